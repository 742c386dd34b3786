/*
 * Finds the identity and legacy services websites linked to one API website. It builds a database
 * connection from that site's settings, reads address rows from a stored procedure and resolves
 * each address to an IIS website. Missing rows or unmatched addresses are logged as errors rather
 * than thrown, so the caller must check each site for null.
 */
using Microsoft.Extensions.Logging;
using CalviRel.Library.Models;
using Setup.Common.IIS;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace CalviRel.Library.Helpers
{
    public class CustomIISTool : IISTool
    {
        private ILogger<CustomIISTool> logger;

        public CustomIISTool(ILogger<CustomIISTool> logger) 
        {
            this.logger = logger;
        }

        public GarvaTecAPIEcosystem GetGarvaTecAPIEcosystem(string garvaTecAPI)
        {
            using (var connection = new SqlConnection(GetGarvaTecConnectionStringFromGarvaTecAPIWebsite(garvaTecAPI)))
            {
                // Dapper opens the connection itself and, buffering by default, returns a list, so
                // settings can be searched twice without rerunning the procedure.
                var settings = connection.Query<InstallationSettings>("M1SYSTEM.SpGetAPIServicesAddresses", commandType: CommandType.StoredProcedure);
                var garvaTecIdentityUrl = settings.FirstOrDefault(x => x.Property == InstallationSettingsConstants.PropertyGarvaTecIdentityUrl)?.Value;
                if (garvaTecIdentityUrl == null) logger.LogError(garvaTecAPI + " is misconfigured: GarvaTecIdentity Url is not configured in the database");
                var garvaTecLegacyServicesUrl = settings.FirstOrDefault(x => x.Property == InstallationSettingsConstants.PropertyGarvaTecLegacyServicesUrl)?.Value;
                if (garvaTecLegacyServicesUrl == null) logger.LogError(garvaTecAPI + " is misconfigured: GarvaTecLegacyServices Url is not configured in the database");

                // If either address is absent, both sites stay null, even when the other address
                // is configured.
                if (string.IsNullOrEmpty(garvaTecIdentityUrl) || string.IsNullOrWhiteSpace(garvaTecLegacyServicesUrl))
                {
                    return new GarvaTecAPIEcosystem();
                }
                var garvaTecIdentity = GetGarvaTecIdentityByAddress(garvaTecIdentityUrl);
                if (garvaTecIdentity == null) logger.LogError(garvaTecAPI + $" is misconfigured: GarvaTecIdentity with Url {garvaTecIdentityUrl} could not be found in IIS");
                var garvaTecLegacyServices = GetGarvaTecLegacyServiceByAddress(garvaTecLegacyServicesUrl);
                if (garvaTecLegacyServices == null) logger.LogError(garvaTecAPI + $" is misconfigured: garvaTecLegacyServices with Url {garvaTecLegacyServicesUrl} could not be found in IIS");
                // Either member can still be null when its address matched no IIS site.
                return new GarvaTecAPIEcosystem { GarvaTecIdentity = garvaTecIdentity, GarvaTecLegacyServices = garvaTecLegacyServices };
            }
        }
    }
}
