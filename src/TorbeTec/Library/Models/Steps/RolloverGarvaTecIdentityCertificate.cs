/*
 * Renews the identity signing certificate by running a packaged rollover tool, but only when the
 * target identity version has a major of 2 or above. If the identity site's current version is also
 * 2 or above, the tool runs only when the stored certificate cannot be found or expires within a
 * month; below that, the tool always runs. Every failure after the version checks is reported as a
 * warning and the step still returns success, so it never blocks the copy and start steps.
 */
using Dapper;
using TorbeTec.Library.Helpers;
using Setup.Common.Certificates.Models;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorbeTec.Library.Models.Steps
{
    public class RolloverGarvaTecIdentityCertificate : BaseStep
    {
        public RolloverGarvaTecIdentityCertificate(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Rollover GarvaTecIdentity certificate";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            if (updateOptions.SkipExecutionOfGarvaTecIdentityCertificateRollover) return (true, null);

            // Parsed outside the try and after the skip flag. A target such as 1.4 ends the step
            // here as successful.
            var newGarvaTecIdentityVersion = new Version(updateOptions.GarvaTecIdentityVersionToBeInstalled);
            if (newGarvaTecIdentityVersion.Major < 2) return (true, null);

            try
            {
                var currentGarvaTecIdentityVersion = new Version(toolsCollection.IISTool.GetGarvaTecIdentityWebsiteByName(updateOptions.GarvaTecIdentity).Version);

                if (currentGarvaTecIdentityVersion.Major >= 2)
                {
                    // The thumbprint is read through the identity site's own connection string,
                    // not the API database used by the compatibility step.
                    var currentGarvaTecIdentityConnectionString = toolsCollection.IISTool.GetGarvaTecIdentityConnectionString(updateOptions.GarvaTecIdentity);
                    
                    var currentGarvaTecIdentityCertificate = GetGarvaTecIdentityCertificate(currentGarvaTecIdentityConnectionString);

                    if (currentGarvaTecIdentityCertificate == null)
                    {
                        Feedback("GarvaTecIdentity certificate could not be found...", FeedbackType.Information);
                    }
                    else if (DateTime.Now.AddMonths(1).Date >= currentGarvaTecIdentityCertificate.ExpirationDate.Date)
                    {
                        Feedback($"GarvaTecIdentity certificate will expire in less than a month ({currentGarvaTecIdentityCertificate.ExpirationDate.ToShortDateString()})...", FeedbackType.Information);
                    }
                    else
                    {
                        return (true, null);
                    }
                }

                var garvaTecIdentityCertificateRolloverPath = Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.GarvaTecIdentityCertificateRolloverPath);

                // A missing tool folder or executable is only a warning, and the rollover is left
                // to be done by hand.
                if (!Directory.Exists(garvaTecIdentityCertificateRolloverPath))
                {
                    Feedback("Certificate rollover tool could not be found (ensure that the process is completed manually)", FeedbackType.Warning);

                    return (true, null);
                }

                var garvaTecIdentityCertificateRollover = Directory.GetFiles(garvaTecIdentityCertificateRolloverPath, "*.exe").FirstOrDefault();

                if (garvaTecIdentityCertificateRollover == null)
                {
                    Feedback("Certificate rollover tool could not be found (ensure that the process is completed manually)", FeedbackType.Warning);

                    return (true, null);
                }

                Feedback("Executing GarvaTecIdentity certificate rollover application...", FeedbackType.Information);

                var startInfo = new ProcessStartInfo
                {
                    FileName = garvaTecIdentityCertificateRollover
                };

                // Without a certificate file, the tool runs with -i only. With one, it runs import
                // with -i, -f and -p, each value quoted by QuoteArgument.
                if (string.IsNullOrEmpty(updateOptions.GarvaTecIdentityCertificate.CertificateFilePath))
                {
                    startInfo.Arguments = $"-i {QuoteArgument(updateOptions.GarvaTecIdentity)}";
                }
                else
                {
                    startInfo.Arguments = $"import -i {QuoteArgument(updateOptions.GarvaTecIdentity)} -f {QuoteArgument(updateOptions.GarvaTecIdentityCertificate.CertificateFilePath)} -p {QuoteArgument(updateOptions.GarvaTecIdentityCertificate.CertificatePassword)}";
                }

                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();

                    // A non-zero exit is reported as a warning, not a failure.
                    if (process.ExitCode != 0)
                    {
                        Feedback("GarvaTecIdentity certificate rollover application could not be executed with success (ensure that the process is completed manually)", FeedbackType.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also covers the database lookup. For example, when the thumbprint
                // query returns no row, Dapper's QueryFirst throws, and the step ends with a
                // warning without running the tool.
                Feedback($"There was an error while executing GarvaTecIdentity certificate rollover application (ensure that the process is completed manually): {ex.GetBaseException().Message}", FeedbackType.Warning);
            }

            return (true, null);
        }

        /// <summary>
        /// Reads the signing certificate thumbprint from the identity database. It tries
        /// SpGetCertificate first, then the IDENTITY CertificateConfiguration row in
        /// APISettingValue, then the Certificate row in SettingValue. It then looks the thumbprint
        /// up in the local machine store through CertificateTool; a null result makes Execute run
        /// the rollover.
        /// </summary>
        private Certificate GetGarvaTecIdentityCertificate(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                var garvaTecIdentityCertificateThumbprint = connection.QueryFirst<string>(
                    @"IF EXISTS (
		                    SELECT *
		                    FROM sys.objects
		                    WHERE OBJECT_ID = OBJECT_ID(N'[SpGetCertificate]')
			                    AND TYPE IN (
			                    N'P'
			                    ,N'PC'
			                    )
		                    )
	                    EXEC ('exec SpGetCertificate')
                    ELSE
                    BEGIN
	                    IF EXISTS (
			                    SELECT *
			                    FROM sys.objects
			                    WHERE object_id = OBJECT_ID(N'APISettingValue')
				                    AND type IN (N'U')
			                    )
	                    BEGIN
		                    EXEC ('SELECT Value FROM APISettingValue WHERE domain = ''IDENTITY'' AND GroupStructure = ''CertificateConfiguration'' AND Property = ''SigningCertificateThumbprint''')
	                    END
	                    ELSE
	                    BEGIN
		                    EXEC ('SELECT Value FROM SettingValue WHERE [Group] = ''Certificate'' AND Property = ''SigningCertificateThumbprint''')
	                    END
                    END"
                );

                return toolsCollection.CertificateTool.GetLocalMachineCertificateByThumbprint(garvaTecIdentityCertificateThumbprint);
            }
        }
    }
}
