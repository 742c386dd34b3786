/*
 * Stand-in for Setup.Common's file, certificate, JSON and zip tools: a folder is cleaned but for
 * its keep lists and copied whole but for excluded file names, and a certificate is looked up by
 * thumbprint in the machine's My store (the user's on Linux, where .NET opens no machine store).
 * No member of the JSON or zip tool is called, so those are empty.
 */
using Setup.Common.Certificates.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Setup.Common.FileManager
{
    public interface IFileManagerTool
    {
        void CleanFolder(string path, List<string> filesToKeep, List<string> foldersToKeep);

        void CopyFolder(string source, string destination, List<string> filesNamesToExcludeFromCopy);
    }

    public class FileManagerTool : IFileManagerTool
    {
        public void CleanFolder(string path, List<string> filesToKeep, List<string> foldersToKeep)
        {
            foreach (var file in Directory.GetFiles(path))
            {
                if (filesToKeep == null || !filesToKeep.Contains(Path.GetFileName(file))) File.Delete(file);
            }
            foreach (var folder in Directory.GetDirectories(path))
            {
                if (foldersToKeep == null || !foldersToKeep.Contains(Path.GetFileName(folder))) Directory.Delete(folder, true);
            }
        }

        public void CopyFolder(string source, string destination, List<string> filesNamesToExcludeFromCopy)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                var name = Path.GetFileName(file);
                if (filesNamesToExcludeFromCopy == null || !filesNamesToExcludeFromCopy.Contains(name)) File.Copy(file, Path.Combine(destination, name), true);
            }
            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)), filesNamesToExcludeFromCopy);
            }
        }
    }
}

namespace Setup.Common.Certificates
{
    public interface ICertificateTool
    {
        Certificate GetLocalMachineCertificateByThumbprint(string thumbprint);
    }

    public class CertificateTool : ICertificateTool
    {
        public Certificate GetLocalMachineCertificateByThumbprint(string thumbprint)
        {
            var location = OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            using (var store = new X509Store(StoreName.My, location))
            {
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                return found.Count == 0 ? null : new Certificate { ExpirationDate = found[0].NotAfter };
            }
        }
    }
}

namespace Setup.Common.JsonLoader
{
    public interface IJsonLoaderTool
    {
    }

    public class JsonLoaderTool : IJsonLoaderTool
    {
    }
}

namespace Setup.Common.Zip
{
    public interface IZipTool
    {
    }

    public class ZipTool : IZipTool
    {
    }
}
