/*
 * Read-only inputs for one update run: the three IIS site names, the target identity version, the
 * certificate, and two skip switches. Every step reads them through BaseStep.
 */
namespace TorbeTec.Library.Models
{
    public class UpdateOptions
    {
        public UpdateOptions(
            string garvaTecAPI,
            string garvaTecIdentity,
            string garvaTecLegacyServices,
            string garvaTecIdentityVersionToBeInstalled,
            GarvaTecIdentityCertificate garvaTecIdentityCertificate,
            bool skipExecutionOfUpdaters = false,
            bool skipExecutionOfGarvaTecIdentityCertificateRollover = false
        )
        {
            GarvaTecAPI = garvaTecAPI;
            GarvaTecIdentity = garvaTecIdentity;
            GarvaTecLegacyServices = garvaTecLegacyServices;
            GarvaTecIdentityVersionToBeInstalled = garvaTecIdentityVersionToBeInstalled;
            GarvaTecIdentityCertificate = garvaTecIdentityCertificate;
            SkipExecutionOfUpdaters = skipExecutionOfUpdaters;
            SkipExecutionOfGarvaTecIdentityCertificateRollover = skipExecutionOfGarvaTecIdentityCertificateRollover;
        }

        public string GarvaTecAPI { get; }

        public string GarvaTecIdentity { get; }

        public string GarvaTecLegacyServices { get; }

        /// <summary>
        /// Two steps parse this with System.Version, so it needs at least a major and a minor part,
        /// such as "2.0"; a bare "2" throws.
        /// </summary>
        public string GarvaTecIdentityVersionToBeInstalled { get; }

        public GarvaTecIdentityCertificate GarvaTecIdentityCertificate { get; }

        public bool SkipExecutionOfUpdaters { get; }

        public bool SkipExecutionOfGarvaTecIdentityCertificateRollover { get; }

        /// <summary>
        /// For sites "Api1", "Id1" and "Leg1" this yields "Api1 | Id1 | Leg1", which is attached to
        /// every feedback message.
        /// </summary>
        public string EcosystemWebsites => $"{GarvaTecAPI} | {GarvaTecIdentity} | {GarvaTecLegacyServices}";
    }
}
