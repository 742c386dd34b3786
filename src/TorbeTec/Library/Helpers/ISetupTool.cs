/*
 * Reports installed versions of the API, identity and legacy services components.
 */
namespace TorbeTec.Library.Helpers
{
    public interface ISetupTool
    {
        string GetGarvaTecAPIVersion();
        string GetGarvaTecIdentityVersion();
        string GetGarvaTecLegacyServicesVersion();
    }
}
