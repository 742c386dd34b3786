/*
 * The jobs that read or write the product's databases, on the SQL Server stand-in: the ecosystem
 * lookup, the identity compatibility switch and the rollover's certificate check.
 */
using System.Linq;
using TorbeTec.Library.Models;
using TorbeTec.Library.Models.Steps;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        private const string Addresses = @"CREATE TABLE m1system.ServicesAddress (Property TEXT, Value TEXT);
            INSERT INTO StoredProcedures VALUES ('SpGetAPIServicesAddresses', 'SELECT Property, Value FROM m1system.ServicesAddress');
            INSERT INTO m1system.ServicesAddress VALUES ('GarvaTecIdentityUrl', 'https://id.local/'), ('GarvaTecLegacyServicesUrl', '";

        [Fact]
        public void FindsTheSitesLinkedToAnApiSite()
        {
            using (var lab = new Lab())
            {
                lab.Seed("Api", Addresses + "http://localhost:8080/Legacy');");

                var ecosystem = lab.Tools.CustomIISTool.GetGarvaTecAPIEcosystem("Api");

                Assert.Equal("Identity", ecosystem.GarvaTecIdentity.Name);
                Assert.Equal("1.9.0.0", ecosystem.GarvaTecIdentity.Version);
                Assert.Equal("Legacy", ecosystem.GarvaTecLegacyServices.Name);
                Assert.Empty(lab.Log);
            }
        }
    }
}
