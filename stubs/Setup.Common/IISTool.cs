/*
 * Stand-in for Setup.Common's IIS tool. IIS can't run here, so it works on an applicationHost.config
 * file in IIS's own shape, whose path the environment variable APPLICATIONHOST_CONFIG gives: it
 * reads the file at each call and saves what it changes. Sites are found by name or by an address
 * that one of their bindings serves; a site's version is the file version of its component's
 * unique file, and its connection strings come from the appsettings.json in its folder.
 */
using Setup.Common.IIS.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Setup.Common.IIS
{
    public interface IIISTool
    {
        void StopApplicationPoolByWebsite(string websiteName);

        void StartApplicationPoolByWebsite(string websiteName);

        void StopWebsite(string websiteName);

        void StartWebsite(string websiteName);

        void SetWebsiteToAlwaysRunning(string websiteName);

        Website GetGarvaTecAPIWebsiteByName(string websiteName);

        Website GetGarvaTecIdentityWebsiteByName(string websiteName);

        Website GetGarvaTecLegacyServicesWebsiteByName(string websiteName);

        string GetGarvaTecConnectionStringFromGarvaTecAPIWebsite(string websiteName);

        string GetGarvaTecIdentityConnectionString(string websiteName);
    }

    public class IISTool : IIISTool
    {
        private static string ConfigPath => Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");

        public void StopApplicationPoolByWebsite(string websiteName) => Change(websiteName, (site, pool) => pool.SetAttributeValue("state", "Stopped"));

        public void StartApplicationPoolByWebsite(string websiteName) => Change(websiteName, (site, pool) => pool.SetAttributeValue("state", "Started"));

        public void StopWebsite(string websiteName) => Change(websiteName, (site, pool) => site.SetAttributeValue("state", "Stopped"));

        public void StartWebsite(string websiteName) => Change(websiteName, (site, pool) => site.SetAttributeValue("state", "Started"));

        public void SetWebsiteToAlwaysRunning(string websiteName) => Change(websiteName, (site, pool) =>
        {
            pool.SetAttributeValue("startMode", "AlwaysRunning");
            RootApplication(site).SetAttributeValue("preloadEnabled", "true");
        });

        public Website GetGarvaTecAPIWebsiteByName(string websiteName) => ToWebsite(FindSite(XDocument.Load(ConfigPath), websiteName), "/", ConstantWebsiteUniqueFile.GarvaTecAPIUniqueFile);

        public Website GetGarvaTecIdentityWebsiteByName(string websiteName) => ToWebsite(FindSite(XDocument.Load(ConfigPath), websiteName), "/", ConstantWebsiteUniqueFile.GarvaTecIdentityUniqueFile);

        public Website GetGarvaTecLegacyServicesWebsiteByName(string websiteName) => ToWebsite(FindSite(XDocument.Load(ConfigPath), websiteName), "/", new List<string> { ConstantWebsiteVersionFile.GarvaTecLegacyServicesVersionFile });

        public Website GetGarvaTecIdentityByAddress(string url) => FindByAddress(url, ConstantWebsiteUniqueFile.GarvaTecIdentityUniqueFile);

        public Website GetGarvaTecLegacyServiceByAddress(string url) => FindByAddress(url, new List<string> { ConstantWebsiteVersionFile.GarvaTecLegacyServicesVersionFile });

        public string GetGarvaTecConnectionStringFromGarvaTecAPIWebsite(string websiteName) => ReadConnectionString(websiteName, "GarvaTec");

        public string GetGarvaTecIdentityConnectionString(string websiteName) => ReadConnectionString(websiteName, "GarvaTecIdentity");

        private static void Change(string websiteName, Action<XElement, XElement> change)
        {
            var document = XDocument.Load(ConfigPath);
            var site = FindSite(document, websiteName);
            var poolName = (string)RootApplication(site).Attribute("applicationPool");
            var pool = document.Descendants("applicationPools").Elements("add").FirstOrDefault(x => (string)x.Attribute("name") == poolName)
                ?? throw new InvalidOperationException($"Application pool {poolName} could not be found");
            change(site, pool);
            document.Save(ConfigPath);
        }

        private static XElement FindSite(XDocument document, string websiteName)
        {
            return document.Descendants("sites").Elements("site").FirstOrDefault(x => (string)x.Attribute("name") == websiteName)
                ?? throw new InvalidOperationException($"Website {websiteName} could not be found");
        }

        private static XElement RootApplication(XElement site) => Application(site, "/");

        private static XElement Application(XElement site, string path)
        {
            return site.Elements("application").FirstOrDefault(x => string.Equals(((string)x.Attribute("path")).TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        }

        private static Website FindByAddress(string url, List<string> uniqueFiles)
        {
            var address = new Uri(url);
            foreach (var site in XDocument.Load(ConfigPath).Descendants("sites").Elements("site"))
            {
                var served = site.Descendants("binding").Any(binding =>
                {
                    var information = ((string)binding.Attribute("bindingInformation")).Split(':');
                    var host = information[information.Length - 1];
                    return string.Equals((string)binding.Attribute("protocol"), address.Scheme, StringComparison.OrdinalIgnoreCase)
                        && information[information.Length - 2] == address.Port.ToString()
                        && (host == "" || string.Equals(host, address.Host, StringComparison.OrdinalIgnoreCase));
                });
                if (served && Application(site, address.AbsolutePath) != null) return ToWebsite(site, address.AbsolutePath, uniqueFiles);
            }
            return null;
        }

        private static Website ToWebsite(XElement site, string applicationPath, List<string> uniqueFiles)
        {
            var path = (string)Application(site, applicationPath).Element("virtualDirectory").Attribute("physicalPath");
            var versionFile = uniqueFiles.Select(x => Path.Combine(path, x)).FirstOrDefault(File.Exists);
            return new Website
            {
                Name = (string)site.Attribute("name"),
                Path = path,
                Version = versionFile == null ? null : FileVersionInfo.GetVersionInfo(versionFile).FileVersion
            };
        }

        private string ReadConnectionString(string websiteName, string name)
        {
            var settings = Path.Combine(GetGarvaTecAPIWebsiteByName(websiteName).Path, "appsettings.json");
            using (var document = JsonDocument.Parse(File.ReadAllText(settings)))
            {
                return document.RootElement.GetProperty("ConnectionStrings").GetProperty(name).GetString();
            }
        }
    }
}
