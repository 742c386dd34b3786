/*
 * Reads installed component versions from the file version resource of a known file inside each
 * component's folder, with the folder names taken from UpdaterSettings.
 */
using TorbeTec.Library.Models;
using Setup.Common.IIS.Models;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TorbeTec.Library.Helpers
{
    public class SetupTool : ISetupTool
    {
        private readonly UpdaterSettings updaterSettings;
        public SetupTool(UpdaterSettings updaterSettings)
        {
            this.updaterSettings = updaterSettings;
        }

        public string GetGarvaTecAPIVersion()
        {
            return GetFileVersion(updaterSettings.GarvaTecAPIFolderName, ConstantWebsiteUniqueFile.GarvaTecAPIUniqueFile);
        }

        public string GetGarvaTecIdentityVersion()
        {
            return GetFileVersion(updaterSettings.GarvaTecIdentityFolderName, ConstantWebsiteUniqueFile.GarvaTecIdentityUniqueFile);
        }

        public string GetGarvaTecLegacyServicesVersion()
        {
            // Legacy services has a single candidate, its version file, wrapped in a list so it
            // can use the same search.
            return GetFileVersion(updaterSettings.GarvaTecLegacyServicesFolderName, new List<string> { ConstantWebsiteVersionFile.GarvaTecLegacyServicesVersionFile});
        }

        /// <summary>
        /// Checks each candidate file in list order under the current working directory, not the
        /// executable's folder, and returns the FileVersion of the first one that exists; returns
        /// null when none exists or the list is empty.
        /// </summary>
        private string GetFileVersion(string folderName, List<string> uniqueFiles)
        {
            foreach (var uniqueFile in uniqueFiles)
            {
                var filePathToSearch = Path.Combine(Directory.GetCurrentDirectory(), folderName, uniqueFile);
                if (File.Exists(filePathToSearch))
                {
                    return FileVersionInfo.GetVersionInfo(filePathToSearch).FileVersion;
                }
            }
            return null;
        }
    }
}
