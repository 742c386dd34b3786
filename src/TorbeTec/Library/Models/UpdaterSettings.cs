/*
 * Folder names that the steps join to the process's current working directory to find the packaged
 * site files, the two updaters and the certificate tool.
 */
namespace TorbeTec.Library.Models
{
    public class UpdaterSettings
    {
        public string GarvaTecAPIFolderName { get; set; }

        public string GarvaTecLegacyServicesFolderName { get; set; }

        public string GarvaTecIdentityFolderName { get; set; }

        public string CalviRelFolderName { get; set; }

        public string GarvaTecIdentityUpdaterFolderName { get; set; }

        public string GarvaTecIdentityCertificateRolloverPath { get; set; }
    }
}
