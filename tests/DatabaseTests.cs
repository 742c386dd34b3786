/*
 * The jobs that read or write the product's databases, on the SQL Server stand-in: the ecosystem
 * lookup, the identity compatibility switch and the rollover's certificate check.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TorbeTec.Library.Models.Steps;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        internal const string Addresses = @"CREATE TABLE m1system.ServicesAddress (Property TEXT, Value TEXT);
            INSERT INTO StoredProcedures VALUES ('SpGetAPIServicesAddresses', 'SELECT Property, Value FROM m1system.ServicesAddress');
            INSERT INTO m1system.ServicesAddress VALUES ('GarvaTecIdentityUrl', 'https://id.local/')";

        /// <summary>
        /// A single row with UseLegacyGarvaTecIdentity set to 'true'. The switch tests expect this
        /// value to become "false" (or "procedure"), and they read it back with Lab.SettingValue.
        /// </summary>
        internal const string Settings = @"CREATE TABLE m1system.APISettingValue (Domain TEXT, GroupStructure TEXT, Property TEXT, Value TEXT);
            INSERT INTO m1system.APISettingValue VALUES ('COMMON', 'GarvaTecIdentitySettings', 'UseLegacyGarvaTecIdentity', 'true');";

        /// <summary>
        /// Creates a self-signed ECDSA certificate, valid from yesterday until `days` from now, and
        /// adds it to the current user's personal store. It then hands the certificate's thumbprint
        /// to `test`. The removal sits in finally, so a failing assertion still takes the
        /// certificate out of the store. For example, 20 days falls inside the one-month rollover
        /// window, while 90 days falls outside it.
        /// </summary>
        private static void WithCertificate(int days, Action<string> test)
        {
            using (var key = ECDsa.Create())
            using (var certificate = new CertificateRequest("CN=Identity signing", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(days)))
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                try
                {
                    test(certificate.Thumbprint);
                }
                finally
                {
                    store.Remove(certificate);
                }
            }
        }

        /// <summary>
        /// Builds SQL that creates a SettingValue table holding one row: group 'Certificate',
        /// property 'SigningCertificateThumbprint', with the given thumbprint concatenated straight
        /// into the string literal.
        /// </summary>
        private static string Thumbprint(string thumbprint) => "CREATE TABLE SettingValue ([Group], Property, Value); INSERT INTO SettingValue VALUES ('Certificate', 'SigningCertificateThumbprint', '" + thumbprint + "');";

        [Fact]
        public void FindsTheSitesLinkedToAnApiSite()
        {
            using (var lab = new Lab())
            {
                lab.Seed("Api", Addresses + ", ('GarvaTecLegacyServicesUrl', 'http://localhost:8080/Legacy');");

                var ecosystem = lab.Tools.CustomIISTool.GetGarvaTecAPIEcosystem("Api");

                Assert.Equal("Identity", ecosystem.GarvaTecIdentity.Name);
                Assert.Equal("1.9.0.0", ecosystem.GarvaTecIdentity.Version);
                Assert.Equal("Legacy", ecosystem.GarvaTecLegacyServices.Name);
                Assert.Empty(lab.Log);
            }
        }

        [Fact]
        public void LogsAMissingOrUnmatchedAddress()
        {
            using (var lab = new Lab())
            {
                // Closing Addresses with ";" leaves no legacy URL row. The ecosystem then comes
                // back without an identity entry, and exactly one message names the missing URL.
                lab.Seed("Api", Addresses + ";");

                var ecosystem = lab.Tools.CustomIISTool.GetGarvaTecAPIEcosystem("Api");
                Assert.Null(ecosystem.GarvaTecIdentity);
                Assert.Equal("Api is misconfigured: GarvaTecLegacyServices Url is not configured in the database", Assert.Single(lab.Log));

                // Cleared so that Assert.Single below sees only the message from the second
                // lookup.
                lab.Log.Clear();
                // The Other database stores its addresses without the schema prefix. Its legacy
                // URL is on port 8081, which no site in applicationHost.config binds.
                lab.Seed("Other", Addresses.Replace("m1system.", "") + ", ('GarvaTecLegacyServicesUrl', 'http://localhost:8081/Legacy');");
                // Points the Api site's connection string at the Other database, so the next
                // lookup reads Other's addresses instead of Api's.
                File.WriteAllText(lab.Under("sites", "Api", "appsettings.json"), File.ReadAllText(lab.Under("sites", "Api", "appsettings.json")).Replace("Database=Api", "Database=Other"));
                ecosystem = lab.Tools.CustomIISTool.GetGarvaTecAPIEcosystem("Api");
                Assert.Equal("Identity", ecosystem.GarvaTecIdentity.Name);
                Assert.Null(ecosystem.GarvaTecLegacyServices);
                Assert.Equal("Api is misconfigured: garvaTecLegacyServices with Url http://localhost:8081/Legacy could not be found in IIS", Assert.Single(lab.Log));
            }
        }

        [Fact]
        public void SwitchesIdentityCompatibilityToLatest()
        {
            using (var lab = new Lab())
            {
                lab.Seed("Api", Settings);

                Assert.True(lab.Run(x => new UpdateToLatestGarvaTecIdentity(x)).IsCompleted);

                Assert.Equal("false", lab.SettingValue("Api", "UseLegacyGarvaTecIdentity"));
            }
        }

        [Fact]
        public void SwitchesThroughTheProcedureAndOnlyFromBelowTwoToTwo()
        {
            // Registers a procedure that sets every setting value to 'procedure'. A read-back of
            // "procedure" rather than "false" therefore shows that the step went through the
            // procedure.
            var procedure = Settings + "INSERT INTO StoredProcedures VALUES ('SpDisableLegacyGarvaTecIdentityLegacy', 'UPDATE m1system.APISettingValue SET Value = ''procedure''');";
            using (var lab = new Lab())
            {
                lab.Seed("Api", procedure);
                // With target "1.9" the switch is skipped. The missing Api.db is the evidence that
                // the database was never written.
                lab.Run(x => new UpdateToLatestGarvaTecIdentity(x), Lab.Options(target: "1.9"));
                Assert.False(File.Exists(lab.Under("db", "Api.db")));

                lab.Run(x => new UpdateToLatestGarvaTecIdentity(x));
                Assert.Equal("procedure", lab.SettingValue("Api", "UseLegacyGarvaTecIdentity"));
            }
            using (var lab = new Lab("2.0.0.0"))
            {
                lab.Seed("Api", Settings);
                Assert.True(lab.Run(x => new UpdateToLatestGarvaTecIdentity(x)).IsCompleted);
                Assert.False(File.Exists(lab.Under("db", "Api.db")));
            }
        }

        [Fact]
        public void ADatabaseErrorFailsTheSwitch()
        {
            using (var lab = new Lab())
            {
                // Seeding an empty script leaves no APISettingValue table. The step catches the
                // database error, puts the database's own message after its fixed prefix, and
                // reports itself as not completed.
                lab.Seed("Api", "");

                var step = lab.Run(x => new UpdateToLatestGarvaTecIdentity(x));

                Assert.False(step.IsCompleted);
                Assert.StartsWith("There was an error while setting GarvaTecIdentity compatibility to latest version: ", step.ErrorMessage);
                Assert.Contains("no such table: APISettingValue", step.ErrorMessage);
            }
        }

        [Fact]
        public void RollsOverACertificateThatExpiresWithinAMonth()
        {
            WithCertificate(20, thumbprint =>
            {
                using (var lab = new Lab("2.1.0.0"))
                {
                    lab.Seed("Identity", Thumbprint(thumbprint));
                    // Returns the path of args.txt, which the rollover script writes only when it
                    // is actually run.
                    var arguments = lab.Tool(Lab.Settings.GarvaTecIdentityCertificateRolloverPath);

                    Assert.True(lab.Run(x => new RolloverGarvaTecIdentityCertificate(x)).IsCompleted);

                    // The tool is run for the Identity site only, with the arguments "-i
                    // Identity".
                    Assert.Equal(new[] { "-i", "Identity" }, File.ReadAllLines(arguments));
                }
            });
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void ReadsTheThumbprintFromEachSourceInTurnAndSkipsAValidCertificate(int source)
        {
            WithCertificate(90, thumbprint =>
            {
                using (var lab = new Lab("2.1.0.0"))
                {
                    // The three places a thumbprint can come from, in the order the step consults
                    // them. Skip(source) drops the earlier ones. With source 0, all three are
                    // seeded: the procedure returns the real thumbprint while the APISettingValue
                    // row holds "00", so the test passes only if the procedure's value wins. With
                    // source 2, only the SettingValue table is left. Whichever source is found
                    // must lead to the valid 90-day certificate.
                    var sources = new[]
                    {
                        $"INSERT INTO StoredProcedures VALUES ('SpGetCertificate', 'SELECT ''{(source == 0 ? thumbprint : "00")}''');",
                        $"CREATE TABLE APISettingValue (Domain, GroupStructure, Property, Value); INSERT INTO APISettingValue VALUES ('IDENTITY', 'CertificateConfiguration', 'SigningCertificateThumbprint', '{(source == 1 ? thumbprint : "00")}');",
                        Thumbprint(thumbprint)
                    };
                    lab.Seed("Identity", string.Concat(sources.Skip(source)));
                    var arguments = lab.Tool(Lab.Settings.GarvaTecIdentityCertificateRolloverPath);

                    lab.Run(x => new RolloverGarvaTecIdentityCertificate(x));

                    // A certificate still valid for 90 days is left alone: the tool never runs and
                    // no feedback is reported.
                    Assert.False(File.Exists(arguments));
                    Assert.Empty(lab.Feedback);
                }
            });
        }

        [Fact]
        public void RollsOverAMissingCertificateAndWarnsWithoutAThumbprint()
        {
            using (var lab = new Lab("2.1.0.0"))
            {
                // This thumbprint is not in the store, so the step rolls over and reports that the
                // certificate could not be found.
                lab.Seed("Identity", Thumbprint("0123456789ABCDEF0123456789ABCDEF01234567"));
                var arguments = lab.Tool(Lab.Settings.GarvaTecIdentityCertificateRolloverPath);
                lab.Run(x => new RolloverGarvaTecIdentityCertificate(x));
                Assert.True(File.Exists(arguments));
                Assert.Equal("GarvaTecIdentity certificate could not be found...", lab.Feedback[0].FeedbackMessage);
            }
            using (var lab = new Lab("2.1.0.0"))
            {
                // The table exists but has no thumbprint row. The step still completes, skips the
                // tool, and reports exactly one warning.
                lab.Seed("Identity", "CREATE TABLE SettingValue ([Group], Property, Value);");
                var arguments = lab.Tool(Lab.Settings.GarvaTecIdentityCertificateRolloverPath);

                Assert.True(lab.Run(x => new RolloverGarvaTecIdentityCertificate(x)).IsCompleted);

                Assert.False(File.Exists(arguments));
                Assert.Equal(TorbeTec.Library.Models.FeedbackType.Warning, Assert.Single(lab.Feedback).FeedbackType);
            }
        }
    }
}
