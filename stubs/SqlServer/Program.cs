/*
 * Starts the SQL Server stand-in: dotnet run --project stubs/SqlServer -- PORT FOLDER. It listens
 * on 127.0.0.1 at PORT and serves each database NAME from FOLDER/NAME.db until it is stopped.
 */
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(args[1], int.Parse(args[0]));
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, databases in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
