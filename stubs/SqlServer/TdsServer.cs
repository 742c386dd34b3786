/*
 * Stand-in for SQL Server, written from the TDS protocol's published documentation (MS-TDS). It
 * listens on 127.0.0.1 and speaks TDS 7.4 unencrypted: PRELOGIN, LOGIN7, SQL batches and RPC calls
 * by procedure name. Each database NAME is the SQLite file FOLDER/NAME.db, made from FOLDER/NAME.sql
 * where no file exists yet; what a request runs goes through TSqlReader, and its results come back
 * as NVARCHAR columns, its failures as ERROR tokens.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;

        private static readonly object creationLock = new object();

        private readonly string folder;

        private readonly TcpListener listener;

        public TdsServer(string folder, int port = 0)
        {
            this.folder = folder;
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Dispose() => listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string database = null;
                try
                {
                    while (true)
                    {
                        var (type, data) = ReadMessage(stream);
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if (type == 0x12)
                        {
                            reply.Write(new byte[] { 0x00, 0x00, 11, 0x00, 6, 0x01, 0x00, 17, 0x00, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // Only the database is taken from the login, and the user name and
                            // password are never checked, unlike SQL Server, which rejects a
                            // failed authentication.
                            database = Read(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70));
                            if (!Login(reply, database))
                            {
                                Send(stream, reply);
                                return;
                            }
                        }
                        else if (type == 0x01 || type == 0x03)
                        {
                            Run(reply, database, data, type == 0x03);
                        }
                        else if (type == 0x06)
                        {
                            Done(reply, 0xFD, 0x0020, 0);
                        }
                        Send(stream, reply);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private bool Login(BinaryWriter reply, string database)
        {
            var path = Path.Combine(folder, database + ".db");
            var seed = Path.Combine(folder, database + ".sql");
            lock (creationLock)
            {
                if (!File.Exists(path) && !File.Exists(seed))
                {
                    Error(reply, 18456, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                    Done(reply, 0xFD, 0x0002, 0);
                    return false;
                }
                if (!File.Exists(path))
                {
                    using (var connection = Open(database))
                    {
                        new TSqlReader(connection, new List<Result>()).Run(File.ReadAllText(seed));
                    }
                }
            }
            reply.Write((byte)0xAD);
            reply.Write((ushort)(10 + "SQL Server".Length * 2));
            reply.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(reply, "SQL Server");
            reply.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            EnvChange(reply, 1, database, "master");
            // The packet size is always 4096, whatever the client asked for, whereas SQL Server
            // grants the size the client requests.
            EnvChange(reply, 4, PacketSize.ToString(), PacketSize.ToString());
            Done(reply, 0xFD, 0, 0);
            return true;
        }

        private void Run(BinaryWriter reply, string database, byte[] data, bool procedure)
        {
            var position = BitConverter.ToInt32(data, 0);
            var results = new List<Result>();
            Exception failure = null;
            try
            {
                // Each batch or RPC opens its own SQLite connection, so temporary tables and other
                // session state don't last from one request to the next, as they do within a SQL
                // Server session.
                using (var connection = Open(database))
                {
                    var reader = new TSqlReader(connection, results);
                    if (procedure)
                    {
                        // Only the procedure name is read, and parameters sent with the call are
                        // ignored, unlike SQL Server, which binds them.
                        reader.RunProcedure(Read(data, position + 2, BitConverter.ToUInt16(data, position)));
                    }
                    else
                    {
                        reader.Run(Encoding.Unicode.GetString(data, position, data.Length - position));
                    }
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            foreach (var result in results)
            {
                if (result.Columns != null) Rows(reply, result);
                Done(reply, procedure ? (byte)0xFF : (byte)0xFD, result.Count < 0 ? 0x0001 : 0x0011, result.Count);
            }
            // Every failure is reported under number 50000 with the exception's message, whereas
            // SQL Server reports the actual error's own number.
            if (failure != null) Error(reply, 50000, failure.GetBaseException().Message);
            Done(reply, procedure ? (byte)0xFE : (byte)0xFD, failure == null ? 0 : 0x0002, 0);
        }

        private SqliteConnection Open(string database)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, database + ".db") }.ToString());
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS StoredProcedures (Name TEXT PRIMARY KEY COLLATE NOCASE, Body TEXT)";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        private static void Rows(BinaryWriter reply, Result result)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)result.Columns.Length);
            foreach (var column in result.Columns)
            {
                reply.Write(0u);
                reply.Write((ushort)0x0001);
                reply.Write((byte)0xE7);
                reply.Write((ushort)8000);
                reply.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(reply, column);
            }
            foreach (var row in result.Rows)
            {
                reply.Write((byte)0xD1);
                foreach (var value in row)
                {
                    reply.Write(value == null ? (ushort)0xFFFF : (ushort)(value.Length * 2));
                    if (value != null) reply.Write(Encoding.Unicode.GetBytes(value));
                }
            }
        }

        private static void Error(BinaryWriter reply, int number, string message)
        {
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write((byte)0);
            reply.Write((byte)0);
            reply.Write(1);
        }

        private static void EnvChange(BinaryWriter reply, byte type, string newValue, string oldValue)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            reply.Write(type);
            BVarChar(reply, newValue);
            BVarChar(reply, oldValue);
        }

        private static void Done(BinaryWriter reply, byte token, int status, long count)
        {
            reply.Write(token);
            reply.Write((ushort)status);
            reply.Write((ushort)0xC1);
            reply.Write(Math.Max(count, 0));
        }

        private static void BVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static string Read(byte[] data, int offset, int characters) => Encoding.Unicode.GetString(data, offset, characters * 2);

        private static (byte Type, byte[] Data) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            byte type;
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (type, message.ToArray());
        }

        private static void Send(Stream stream, BinaryWriter reply)
        {
            var data = ((MemoryStream)reply.BaseStream).ToArray();
            byte packet = 1;
            for (var offset = 0; offset == 0 || offset < data.Length; offset += PacketSize - 8)
            {
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x34, packet++, 0 });
                stream.Write(data, offset, length);
            }
        }
    }
}
