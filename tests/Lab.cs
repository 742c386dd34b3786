/*
 * One test's server: an applicationHost.config with an API, an identity and a legacy services site,
 * their folders at older component versions, a package folder at newer ones that is the current
 * directory, the SQL Server stand-in over the test's own database folder, and the tools wired as a
 * caller wires them. Tests run serially, since the steps read the process's current directory.
 */
using AutoMapper;
using CalviRel.Library.Helpers;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Setup.Common.Certificates;
using Setup.Common.FileManager;
using Setup.Common.JsonLoader;
using Setup.Common.Zip;
using SqlServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using TorbeTec.Library.Helpers;
using TorbeTec.Library.Models;
using TorbeTec.Library.Models.Steps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Builds one test's server and undoes it on Dispose. The constructor changes the process-wide
    /// current directory and the APPLICATIONHOST_CONFIG environment variable. That global state is
    /// why the assembly attribute turns off parallel test runs.
    /// </summary>
    public class Lab : IDisposable
    {
        /// <summary>
        /// Folder names that the tools resolve inside the package folder. The constructor makes
        /// that folder the current directory.
        /// </summary>
        public static readonly UpdaterSettings Settings = new UpdaterSettings
        {
            GarvaTecAPIFolderName = "GarvaTecAPI",
            GarvaTecLegacyServicesFolderName = "GarvaTecLegacyServices",
            GarvaTecIdentityFolderName = "GarvaTecIdentity",
            CalviRelFolderName = "CalviRel",
            GarvaTecIdentityUpdaterFolderName = "GarvaTecIdentityUpdater",
            GarvaTecIdentityCertificateRolloverPath = "GarvaTecIdentityCertificateRollover"
        };

        /// <summary>
        /// A fresh temporary folder for each Lab. Sites, package, db and applicationHost.config all
        /// live beneath it, and Dispose deletes it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;

        public readonly Recorder Feedback = new Recorder();

        /// <summary>
        /// Receives every formatted message that CustomIISTool logs, through the Logger class
        /// below.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// The same instance is passed into ToolsCollection, so a test can switch cleaning on and
        /// set keep lists before running the copy step.
        /// </summary>
        public readonly CleanDestinationFolderStep Clean = new CleanDestinationFolderStep();

        public readonly ToolsCollection Tools;

        /// <summary>
        /// Captured during field initialisation, before the constructor changes the current
        /// directory, so that Dispose can put it back.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        private readonly TdsServer server;

        public Lab(string identityVersion = "1.9.0.0")
        {
            // The server is started first because its Port is written into the connection strings.
            // Each database name in those strings (Api, Identity) maps to files of that name in
            // the db folder.
            server = new TdsServer(Directory.CreateDirectory(Path.Combine(Root, "db")).FullName);
            server.Start();
            Site("Api", "GarvaTec.API.dll", "3.0.0.0", "appsettings.json", $"{{\"ConnectionStrings\":{{\"GarvaTec\":\"Server=127.0.0.1,{server.Port};Database=Api;User Id=sa;Password=sa\"}}}}");
            Site("Identity", "GarvaTec.Identity.dll", identityVersion, "appsettings.json", $"{{\"ConnectionStrings\":{{\"GarvaTecIdentity\":\"Server=127.0.0.1,{server.Port};Database=Identity;User Id=sa;Password=sa\"}}}}");
            Site("Legacy", "GarvaTec.LegacyServices.dll", "5.0.0.0", "web.config", "<configuration />");
            Package(Settings.GarvaTecAPIFolderName, "GarvaTec.API.dll", "3.1.0.0", "appsettings.json");
            Package(Settings.GarvaTecIdentityFolderName, "GarvaTec.Identity.dll", "2.0.0.0", "appsettings.json");
            Package(Settings.GarvaTecLegacyServicesFolderName, "GarvaTec.LegacyServices.dll", "5.1.0.0", "web.config");
            // Must be set before WriteConfig, which reads this variable to find where to write.
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", Path.Combine(Root, "applicationHost.config"));
            WriteConfig(Sites("Api", "https", "*:443:api.local") + Sites("Identity", "https", "*:443:id.local") + Sites("Legacy", "http", "*:8080:", "/Legacy"));
            Directory.SetCurrentDirectory(Path.Combine(Root, "package"));
            var iisTool = new CustomIISTool(new Logger(Log));
            // The same CustomIISTool instance fills both IIS slots, so both see one set of state
            // and one log.
            Tools = new ToolsCollection(new SetupTool(Settings), Settings, iisTool, new MapperConfiguration(x => { }).CreateMapper(),
                new JsonLoaderTool(), new ZipTool(), new FileManagerTool(), Clean, new CertificateTool(), iisTool);
        }

        /// <summary>
        /// Emits an assembly that holds no types, only an AssemblyFileVersion attribute carrying
        /// `version`. Each site and package version check reads this file.
        /// </summary>
        public static void WriteAssembly(string path, string version)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            assembly.DefineDynamicModule(name);
            assembly.Save(path);
        }

        public static UpdateOptions Options(string api = "Api", string identity = "Identity", string legacy = "Legacy", string target = "2.0", string certificate = "", bool skipUpdaters = false, bool skipRollover = false)
        {
            // The defaults name Lab's three sites and target "2.0", with an empty certificate
            // path. The password contains a space, which the rollover import test expects to
            // arrive as a single argument.
            return new UpdateOptions(api, identity, legacy, target, new GarvaTecIdentityCertificate(certificate, "pass word"), skipUpdaters, skipRollover);
        }

        public BaseStep Run(Func<ToolsCollection, BaseStep> create, UpdateOptions options = null)
        {
            var step = create(Tools);
            // Passes Options() when no options are given. The step is returned so tests can check
            // IsCompleted and ErrorMessage.
            step.PerformStep(options ?? Options(), Feedback);
            return step;
        }

        public string Under(params string[] parts) => Path.Combine(Root, Path.Combine(parts));

        public void WriteConfig(string sites)
        {
            var pools = "<add name=\"ApiPool\" state=\"Started\" startMode=\"OnDemand\" /><add name=\"IdentityPool\" state=\"Started\" /><add name=\"LegacyPool\" state=\"Started\" />";
            // ApiPool starts as OnDemand, and the always-running step is expected to change it to
            // AlwaysRunning. The whole file is rewritten, so a call replaces any sites written
            // earlier.
            File.WriteAllText(Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG"), $"<configuration><system.applicationHost><applicationPools>{pools}</applicationPools><sites>{sites}</sites></system.applicationHost></configuration>");
        }

        public string Sites(string name, string protocol, string binding, string application = null)
        {
            var extra = application == null ? "" : $"<application path=\"{application}\" applicationPool=\"{name}Pool\"><virtualDirectory path=\"/\" physicalPath=\"{Under("sites", name)}\" /></application>";
            // The root application starts with preloadEnabled="false", which the always-running
            // step is expected to flip to "true".
            return $"<site name=\"{name}\" state=\"Started\"><application path=\"/\" applicationPool=\"{name}Pool\" preloadEnabled=\"false\"><virtualDirectory path=\"/\" physicalPath=\"{Under("sites", name)}\" /></application>{extra}<bindings><binding protocol=\"{protocol}\" bindingInformation=\"{binding}\" /></bindings></site>";
        }

        /// <summary>
        /// Writes an executable script named tool.exe into a package folder; it records its
        /// arguments one a line in args.txt beside it and exits with the given code.
        /// </summary>
        public string Tool(string folder, int exitCode = 0)
        {
            var path = Under("package", folder, "tool.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A POSIX shell script behind an .exe name, so it needs a Unix host with sh. printf
            // writes each argument on its own line, which keeps quoted arguments and arguments
            // with spaces intact. The `>` redirection overwrites args.txt on every run.
            File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\nexit {exitCode}\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // args.txt exists only after the script has run, so tests use its presence to tell
            // whether a step launched the tool.
            return Under("package", folder, "args.txt");
        }

        /// <summary>
        /// Writes db/&lt;database&gt;.sql and overwrites any earlier seed. An empty string still
        /// creates the file, just with no statements.
        /// </summary>
        public void Seed(string database, string sql) => File.WriteAllText(Under("db", database + ".sql"), sql);

        public string SettingValue(string database, string property)
        {
            // Opens db/<database>.db directly with SQLite rather than going through the server.
            // The query has no schema prefix and returns null when no row matches.
            using (var connection = new SqliteConnection("Data Source=" + Under("db", database + ".db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Value FROM APISettingValue WHERE Property = $property";
                command.Parameters.AddWithValue("$property", property);
                return (string)command.ExecuteScalar();
            }
        }

        public string Attribute(string element, string name, string attribute)
        {
            // Reloads the file on every call, so it sees edits made by the steps. It returns the
            // attribute of the first element with a matching name, or null if there is none.
            var config = System.Xml.Linq.XDocument.Load(Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG"));
            foreach (var node in config.Descendants(element))
            {
                if ((string)node.Attribute("name") == name) return (string)node.Attribute(attribute);
            }
            return null;
        }

        public void Dispose()
        {
            // Restores the current directory before deleting Root, which is an ancestor of the
            // package folder that was current. Pooled SQLite connections are cleared so that no
            // file under db stays open during the delete.
            Directory.SetCurrentDirectory(previousDirectory);
            server.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.Delete(Root, true);
        }

        private void Site(string name, string component, string version, string settingsFile, string settings)
        {
            Directory.CreateDirectory(Under("sites", name, "logs"));
            WriteAssembly(Under("sites", name, component), version);
            File.WriteAllText(Under("sites", name, settingsFile), settings);
            // old.txt marks content that the copy step is expected to remove when cleaning is
            // active.
            File.WriteAllText(Under("sites", name, "old.txt"), "old");
        }

        private void Package(string folder, string component, string version, string settingsFile)
        {
            Directory.CreateDirectory(Under("package", folder, "bin"));
            WriteAssembly(Under("package", folder, component), version);
            // The packaged settings file contains just "packaged". A site file that still holds
            // ConnectionStrings afterwards therefore shows that it was kept rather than
            // overwritten.
            File.WriteAllText(Under("package", folder, settingsFile), "packaged");
            // bin/new.txt shows which site folders the copy step reached.
            File.WriteAllText(Under("package", folder, "bin", "new.txt"), "new");
        }

        private class Logger : ILogger<CustomIISTool>
        {
            private readonly List<string> log;

            public Logger(List<string> log)
            {
                this.log = log;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            /// <summary>
            /// IsEnabled returns true, so messages at every level are recorded through the supplied
            /// formatter.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => log.Add(formatter(state, exception));
        }
    }

    /// <summary>
    /// Adds each report to the list at the moment Report is called. Feedback can therefore be
    /// asserted as soon as a step returns, with no callbacks left pending.
    /// </summary>
    public class Recorder : List<FeedbackEventHandler>, IProgress<FeedbackEventHandler>
    {
        public void Report(FeedbackEventHandler value) => Add(value);
    }
}
