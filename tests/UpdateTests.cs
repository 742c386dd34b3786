/*
 * The update run and its IIS, package and file steps, on the applicationHost.config stand-in.
 */
using System.IO;
using System.Linq;
using TorbeTec.Library.Models;
using TorbeTec.Library.Models.Steps;
using Xunit;

namespace Tests
{
    public class UpdateTests
    {
        [Fact]
        public void RunsTheEightStepsInOrderAndAgainAfterReset()
        {
            using (var lab = new Lab())
            {
                // The settings table exists but has no rows, which gives the compatibility step
                // its table. Only the API updater script is created. The identity updater folder
                // is absent, and an absent updater counts as success.
                lab.Seed("Api", "CREATE TABLE APISettingValue (Domain, GroupStructure, Property, Value);");
                var apiArguments = lab.Tool(Lab.Settings.CalviRelFolderName);
                var calviRel = new TorbeTec.Library.Models.CalviRel(lab.Tools);

                var names = calviRel.Execute(Lab.Options(), lab.Feedback).Select(x => x.Name).ToList();

                Assert.Equal(new[] { "Stop IIS website", "Execute GarvaTecAPI updater", "Execute GarvaTecIdentity updater", "Set GarvaTecAPI website to always running",
                    "Set GarvaTecIdentity compatibility to latest version", "Rollover GarvaTecIdentity certificate", "Copy files to website folder", "Start IIS website" }, names);
                Assert.True(calviRel.AllStepsCompleted);
                // The Identity site started at Lab's 1.9.0.0. After the copy step it carries the
                // package's 2.0.0.0.
                Assert.Equal("2.0.0.0", lab.Tools.IISTool.GetGarvaTecIdentityWebsiteByName("Identity").Version);
                Assert.All(lab.Feedback, x => Assert.Equal("Api | Identity | Legacy", x.EcosystemWebsites));
                // Deleting args.txt makes it possible to detect whether the second run launches
                // the updater again.
                File.Delete(apiArguments);
                lab.Feedback.Clear();

                // All eight steps are returned again, but completed steps do nothing: there is no
                // feedback and no new args.txt. After Reset they run again, and args.txt
                // reappears.
                Assert.Equal(8, calviRel.Execute(Lab.Options(), lab.Feedback).Count());
                Assert.Empty(lab.Feedback);
                Assert.False(File.Exists(apiArguments));

                calviRel.Reset();
                Assert.False(calviRel.AllStepsCompleted);
                Assert.All(calviRel.Execute(Lab.Options(), lab.Feedback), x => Assert.True(x.IsCompleted));
                Assert.True(File.Exists(apiArguments));
            }
        }

        [Fact]
        public void StopsAndStartsThePoolsAndTheLegacyWebsite()
        {
            using (var lab = new Lab())
            {
                Assert.True(lab.Run(x => new StopIISWebsitesStep(x)).IsCompleted);
                // The Api and Identity pools and the Legacy site are stopped, while LegacyPool
                // stays Started. Legacy is therefore stopped through its site rather than its
                // pool.
                Assert.Equal(new[] { "Stopped", "Started", "Stopped", "Stopped" }, new[] { lab.Attribute("add", "ApiPool", "state"), lab.Attribute("add", "LegacyPool", "state"), lab.Attribute("site", "Legacy", "state"), lab.Attribute("add", "IdentityPool", "state") });

                Assert.True(lab.Run(x => new StartIISWebsiteStep(x)).IsCompleted);
                Assert.Equal(new[] { "Started", "Started", "Started" }, new[] { lab.Attribute("add", "ApiPool", "state"), lab.Attribute("site", "Legacy", "state"), lab.Attribute("add", "IdentityPool", "state") });
            }
        }

        [Fact]
        public void RunsTheUpdatersWithTheSiteNamesQuoted()
        {
            using (var lab = new Lab())
            {
                var apiArguments = lab.Tool(Lab.Settings.CalviRelFolderName);
                var identityArguments = lab.Tool(Lab.Settings.GarvaTecIdentityUpdaterFolderName);

                // Options takes the API and identity names positionally, so "My \"Api\"" is the
                // API site and "Id 1" is the identity site.
                Assert.True(lab.Run(x => new ExecuteCalviRelStep(x), Lab.Options("My \"Api\"", "Id 1")).IsCompleted);
                Assert.True(lab.Run(x => new ExecuteGarvaTecIdentityUpdaterStep(x), Lab.Options(identity: "Id 1")).IsCompleted);

                // Quotes and spaces survive as whole arguments. The API updater receives "api",
                // then -a with the API name and -i with the identity name.
                Assert.Equal(new[] { "api", "-a", "My \"Api\"", "-i", "Id 1" }, File.ReadAllLines(apiArguments));
                Assert.Equal(new[] { "identity", "-i", "Id 1" }, File.ReadAllLines(identityArguments));
            }
        }

        [Fact]
        public void UpdatersSkippedOrAbsentSucceedWithoutRunning()
        {
            using (var lab = new Lab())
            {
                // Runs before any updater script exists and still completes, because a missing
                // updater folder is not an error.
                Assert.True(lab.Run(x => new ExecuteCalviRelStep(x)).IsCompleted);
                var apiArguments = lab.Tool(Lab.Settings.CalviRelFolderName);
                var identityArguments = lab.Tool(Lab.Settings.GarvaTecIdentityUpdaterFolderName);

                // Now that both scripts exist, skipUpdaters keeps either of them from running. No
                // args.txt is written and no feedback is reported.
                Assert.True(lab.Run(x => new ExecuteCalviRelStep(x), Lab.Options(skipUpdaters: true)).IsCompleted);
                Assert.True(lab.Run(x => new ExecuteGarvaTecIdentityUpdaterStep(x), Lab.Options(skipUpdaters: true)).IsCompleted);

                Assert.False(File.Exists(apiArguments) || File.Exists(identityArguments));
                Assert.Empty(lab.Feedback);
            }
        }

        [Fact]
        public void UpdatersWithoutExecutableOrWithAFailingExitFail()
        {
            using (var lab = new Lab())
            {
                // The folder exists without tool.exe, which gives a different message from a
                // folder that is missing entirely.
                Directory.CreateDirectory(lab.Under("package", Lab.Settings.CalviRelFolderName));
                // The identity script exits with code 3, and any failing exit fails its step.
                lab.Tool(Lab.Settings.GarvaTecIdentityUpdaterFolderName, 3);

                var api = lab.Run(x => new ExecuteCalviRelStep(x));
                var identity = lab.Run(x => new ExecuteGarvaTecIdentityUpdaterStep(x));

                Assert.False(api.IsCompleted);
                Assert.Equal("Could not find GarvaTecAPI updater", api.ErrorMessage);
                Assert.False(identity.IsCompleted);
                Assert.Equal("GarvaTecIdentity updater could not be executed with success", identity.ErrorMessage);
                Assert.Equal(FeedbackType.Error, lab.Feedback.Last().FeedbackType);
            }
        }

        [Fact]
        public void SetsTheApiWebsiteToAlwaysRunning()
        {
            using (var lab = new Lab())
            {
                Assert.True(lab.Run(x => new SetGarvaTecAPIWebsiteToAlwaysRunningStep(x)).IsCompleted);

                Assert.Equal("AlwaysRunning", lab.Attribute("add", "ApiPool", "startMode"));
                Assert.Contains("preloadEnabled=\"true\"", File.ReadAllText(lab.Under("applicationHost.config")));
            }
        }

        [Fact]
        public void CopiesThePackageAfterCleaningWithTheKeepLists()
        {
            using (var lab = new Lab())
            {
                // Keep lists are set only for the API site. In the API folder, logs and
                // appsettings.json survive while old.txt is removed. The Identity site loses its
                // logs folder because it has no keep list.
                lab.Clean.IsActive = true;
                lab.Clean.FilesToKeepGarvaTecAPI = new() { "appsettings.json" };
                lab.Clean.FoldersToKeepGarvaTecAPI = new() { "logs" };

                Assert.True(lab.Run(x => new CopyFilesToWebsitesFoldersStep(x)).IsCompleted);

                Assert.True(Directory.Exists(lab.Under("sites", "Api", "logs")));
                Assert.False(File.Exists(lab.Under("sites", "Api", "old.txt")));
                Assert.False(Directory.Exists(lab.Under("sites", "Identity", "logs")));
                Assert.Contains("ConnectionStrings", File.ReadAllText(lab.Under("sites", "Api", "appsettings.json")));
                // The Legacy site's web.config is absent after the copy, while the package's
                // bin/new.txt has arrived.
                Assert.False(File.Exists(lab.Under("sites", "Legacy", "web.config")));
                Assert.True(File.Exists(lab.Under("sites", "Legacy", "bin", "new.txt")));
                Assert.Equal("3.1.0.0", lab.Tools.IISTool.GetGarvaTecAPIWebsiteByName("Api").Version);
            }
        }

        [Fact]
        public void TheFirstFailingSiteEndsItsStepWithTheRestUntouched()
        {
            using (var lab = new Lab())
            {
                // The legacy site name "Missing" is not in applicationHost.config, so each of the
                // three steps fails when it reaches legacy.
                var stop = lab.Run(x => new StopIISWebsitesStep(x), Lab.Options(legacy: "Missing"));
                var copy = lab.Run(x => new CopyFilesToWebsitesFoldersStep(x), Lab.Options(legacy: "Missing"));
                var start = lab.Run(x => new StartIISWebsiteStep(x), Lab.Options(legacy: "Missing"));

                Assert.Equal("There was an error stopping GarvaTecLegacyServices website: Website Missing could not be found", stop.ErrorMessage);
                Assert.StartsWith("There was an error copying GarvaTecLegacyServices", copy.ErrorMessage);
                Assert.StartsWith("There was an error starting GarvaTecLegacyServices", start.ErrorMessage);
                Assert.False(stop.IsCompleted || copy.IsCompleted || start.IsCompleted);
                Assert.Equal("Started", lab.Attribute("add", "ApiPool", "state"));
                Assert.Equal("Started", lab.Attribute("add", "IdentityPool", "state"));
                // The copy reached the API site before failing on legacy, and never reached
                // Identity. This shows the per-site order and that the step stops at the first
                // failing site.
                Assert.True(File.Exists(lab.Under("sites", "Api", "bin", "new.txt")));
                Assert.False(File.Exists(lab.Under("sites", "Identity", "bin", "new.txt")));
            }
        }

        [Fact]
        public void ReadsThePackagedVersions()
        {
            using (var lab = new Lab())
            {
                var setupTool = lab.Tools.SetupTool;

                // These values are the file versions that the Lab constructor wrote into the
                // package assemblies.
                Assert.Equal(new[] { "3.1.0.0", "2.0.0.0", "5.1.0.0" }, new[] { setupTool.GetGarvaTecAPIVersion(), setupTool.GetGarvaTecIdentityVersion(), setupTool.GetGarvaTecLegacyServicesVersion() });
            }
        }

        [Fact]
        public void RollsOverAnIdentityBelowTwoOnlyForATargetOfTwo()
        {
            using (var lab = new Lab())
            {
                var arguments = lab.Tool(Lab.Settings.GarvaTecIdentityCertificateRolloverPath);

                // A target of "1.9" and skipRollover each prevent the rollover, so args.txt is
                // never written.
                lab.Run(x => new RolloverGarvaTecIdentityCertificate(x), Lab.Options(target: "1.9"));
                lab.Run(x => new RolloverGarvaTecIdentityCertificate(x), Lab.Options(skipRollover: true));
                Assert.False(File.Exists(arguments));

                Assert.True(lab.Run(x => new RolloverGarvaTecIdentityCertificate(x)).IsCompleted);
                Assert.Equal(new[] { "-i", "Identity" }, File.ReadAllLines(arguments));

                // When a certificate path is given, the tool is called with "import" plus the file
                // and password. The script overwrites args.txt, so only this run's arguments
                // remain.
                lab.Run(x => new RolloverGarvaTecIdentityCertificate(x), Lab.Options(certificate: "/certs/id.pfx"));
                Assert.Equal(new[] { "import", "-i", "Identity", "-f", "/certs/id.pfx", "-p", "pass word" }, File.ReadAllLines(arguments));
            }
        }
    }
}
