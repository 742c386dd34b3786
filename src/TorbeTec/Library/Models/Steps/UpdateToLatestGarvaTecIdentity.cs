/*
 * Turns off legacy identity compatibility in the product database, but only when the identity site
 * moves from a major version below 2 to one of 2 or above. The current version comes from the
 * identity site found through IISTool. The connection string is read from the API site's
 * configuration. Any database error fails the step with the innermost message.
 */
using Dapper;
using TorbeTec.Library.Helpers;
using System;
using System.Data.SqlClient;

namespace TorbeTec.Library.Models.Steps
{
    public class UpdateToLatestGarvaTecIdentity : BaseStep
    {
        public UpdateToLatestGarvaTecIdentity(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Set GarvaTecIdentity compatibility to latest version";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            var currentGarvaTecIdentityVersion = new Version(toolsCollection.IISTool.GetGarvaTecIdentityWebsiteByName(updateOptions.GarvaTecIdentity).Version);

            var newGarvaTecIdentityVersion = new Version(updateOptions.GarvaTecIdentityVersionToBeInstalled);

            // Example: current 1.9 with target 2.0 runs the update. Current 2.1, or a target of
            // 1.9, returns success without touching the database.
            if (currentGarvaTecIdentityVersion.Major >= 2 || newGarvaTecIdentityVersion.Major < 2)
            {
                return (true, null);
            }

            try
            {
                Feedback("Setting GarvaTecIdentity compatibility to latest version...", FeedbackType.Information);

                // Dapper's Execute opens the connection if it is closed, and the using block
                // disposes it afterwards.
                using (var connection = new SqlConnection(toolsCollection.IISTool.GetGarvaTecConnectionStringFromGarvaTecAPIWebsite(updateOptions.GarvaTecAPI)))
                {
                    // If the M1SYSTEM procedure exists, it is called. Otherwise the
                    // UseLegacyGarvaTecIdentity row under COMMON and GarvaTecIdentitySettings is
                    // set to 'false' directly; matching no row raises no error.
                    connection.Execute(@"IF EXISTS (
		                                            SELECT *
		                                            FROM sys.objects
		                                            WHERE OBJECT_ID = OBJECT_ID(N'[M1SYSTEM].[SpDisableLegacyGarvaTecIdentityLegacy]')
			                                            AND TYPE IN (
			                                            N'P'
			                                            ,N'PC'
			                                            )
		                                            )
	                                            EXEC ('exec M1SYSTEM.SpDisableLegacyGarvaTecIdentityLegacy')
                                            ELSE
	                                            UPDATE m1system.APISettingValue
	                                            SET Value = 'false'
	                                            WHERE Domain = 'COMMON'
		                                            AND GroupStructure = 'GarvaTecIdentitySettings'
		                                            AND Property = 'UseLegacyGarvaTecIdentity'"
                    );
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error while setting GarvaTecIdentity compatibility to latest version: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            return (true, null);
        }
    }
}
