/*
 * Property names matched against rows from the address stored procedure to find each service URL.
 */
namespace CalviRel.Library.Models
{
    public static class InstallationSettingsConstants
    {
        public const string PropertyGarvaTecIdentityUrl = "GarvaTecIdentityUrl";
        public const string PropertyGarvaTecLegacyServicesUrl = "GarvaTecLegacyServicesUrl";
    }
}
