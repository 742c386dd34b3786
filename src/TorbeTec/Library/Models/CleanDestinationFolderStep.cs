/*
 * Holds the on/off switch and the per-site keep lists that the copy step reads before it refills
 * each site folder. When IsActive is false, none of the lists are read.
 */
using System.Collections.Generic;

namespace TorbeTec.Library.Models
{
    public class CleanDestinationFolderStep
    {
        public bool IsActive { get; set; }

        public List<string> FilesToKeepGarvaTecAPI { get; set; }

        public List<string> FoldersToKeepGarvaTecAPI { get; set; }

        public List<string> FilesToKeepGarvaTecLegacyServices { get; set; }

        public List<string> FoldersToKeepGarvaTecLegacyServices { get; set; }

        public List<string> FilesToKeepGarvaTecIdentity { get; set; }

        public List<string> FoldersToKeepGarvaTecIdentity { get; set; }
    }
}
