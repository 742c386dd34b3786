/*
 * The example's entry point: the JSON site lists it reads and the failed sites it reports.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// Writes the sites JSON under the lab root and redirects Console.Out into a StringWriter
        /// while Example.Program.Main runs. It returns the exit code together with everything
        /// printed. The finally block restores the previous writer even if Main throws, so later
        /// tests write to the real console again.
        /// </summary>
        private static (int ExitCode, string Output) RunExample(Lab lab, string sites)
        {
            File.WriteAllText(lab.Under("sites.json"), sites);
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                return (Example.Program.Main(new[] { lab.Under("sites.json") }), output.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void UpdatesACloudListAndReportsTheSiteWithAnIncompleteEcosystem()
        {
            using (var lab = new Lab())
            {
                // Api receives both the settings row and a legacy URL that resolves, so its whole
                // update can succeed.
                lab.Seed("Api", DatabaseTests.Settings + DatabaseTests.Addresses + ", ('GarvaTecLegacyServicesUrl', 'http://localhost:8080/Legacy');");
                // Api2's legacy URL uses port 9999, which no site binds, so its ecosystem lookup
                // fails.
                lab.Seed("Api2", DatabaseTests.Addresses + ", ('GarvaTecLegacyServicesUrl', 'http://localhost:9999/None');");
                Directory.CreateDirectory(lab.Under("sites", "Api2"));
                File.WriteAllText(lab.Under("sites", "Api2", "appsettings.json"), File.ReadAllText(lab.Under("sites", "Api", "appsettings.json")).Replace("Database=Api", "Database=Api2"));
                // Adds an Api2 site to applicationHost.config, bound to api2.local. Api2 uses the
                // same folder layout as Api but has its own copied appsettings.json.
                File.WriteAllText(lab.Under("applicationHost.config"), File.ReadAllText(lab.Under("applicationHost.config")).Replace("</sites>", lab.Sites("Api2", "https", "*:443:api2.local") + "</sites>"));

                var (exitCode, output) = RunExample(lab, "{ \"GarvaTecAPIWebsites\": [ \"Api2\", \"Api\" ] }");

                Assert.Equal(1, exitCode);
                Assert.Contains("[\n  {\n    \"Name\": \"Api2\",\n    \"Step\": \"Find GarvaTecAPI ecosystem\",", output.Replace("\r", ""));
                Assert.DoesNotContain("\"Name\": \"Api\"", output);
                Assert.Equal("3.1.0.0", lab.Tools.IISTool.GetGarvaTecAPIWebsiteByName("Api").Version);
                Assert.Equal("false", lab.SettingValue("Api", "UseLegacyGarvaTecIdentity"));
            }
        }

        [Fact]
        public void RefusesASitesFileWithoutTheIdentitySite()
        {
            using (var lab = new Lab())
            {
                // This JSON uses a different shape with no GarvaTecIdentity property. Main reports
                // the read error, exits with 1, and leaves Api at its original 3.0.0.0.
                var (exitCode, output) = RunExample(lab, "{ \"GarvaTecAPI\": \"Api\", \"GarvaTecLegacyServices\": \"Legacy\" }");

                Assert.Equal(1, exitCode);
                Assert.StartsWith("The sites file could not be read: Required property 'GarvaTecIdentity' not found in JSON.", output);
                Assert.Equal("3.0.0.0", lab.Tools.IISTool.GetGarvaTecAPIWebsiteByName("Api").Version);
            }
        }
    }
}
