/*
 * Holds the identity and legacy services websites linked to one API site.
 */
using Setup.Common.IIS.Models;

namespace CalviRel.Library.Models
{
    public class GarvaTecAPIEcosystem
    {
        public Website GarvaTecIdentity { get; set; }
        public Website GarvaTecLegacyServices { get; set; }        
    }
}
