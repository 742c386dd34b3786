/*
 * Stand-in for Setup.Common's website and certificate models: a website's name, folder and
 * component version, the file names that tell each component's version, and a certificate's expiry.
 */
using System;
using System.Collections.Generic;

namespace Setup.Common.IIS.Models
{
    public class Website
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Version { get; set; }
    }

    public static class ConstantWebsiteUniqueFile
    {
        public static List<string> GarvaTecAPIUniqueFile = new List<string> { "GarvaTec.API.dll" };

        public static List<string> GarvaTecIdentityUniqueFile = new List<string> { "GarvaTec.Identity.dll" };
    }

    public static class ConstantWebsiteVersionFile
    {
        public const string GarvaTecLegacyServicesVersionFile = "GarvaTec.LegacyServices.dll";
    }
}

namespace Setup.Common.Certificates.Models
{
    public class Certificate
    {
        public DateTime ExpirationDate { get; set; }
    }
}
