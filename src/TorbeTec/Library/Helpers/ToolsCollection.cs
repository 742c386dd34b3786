/*
 * Bundles the services every update step needs, so a step receives one object instead of ten
 * dependencies; StopIISWebsitesStep, for instance, passes it to BaseStep and reaches IIS through
 * its IISTool. All members are set once in the constructor and are read-only afterwards.
 */
using AutoMapper;
using TorbeTec.Library.Models;
using Setup.Common.Certificates;
using Setup.Common.FileManager;
using Setup.Common.IIS;
using Setup.Common.JsonLoader;
using Setup.Common.Zip;
using CalviRel.Library.Helpers;

namespace TorbeTec.Library.Helpers
{
    public class ToolsCollection
    {
        public ToolsCollection(ISetupTool setupTool,
            UpdaterSettings updaterSettings,
            IIISTool iisTool,
            IMapper mapper,
            IJsonLoaderTool jsonLoaderTool,
            IZipTool zipTool,
            IFileManagerTool fileManagerTool,
            CleanDestinationFolderStep cleanDestinationFolderStep,
            ICertificateTool certificateTool,
            CustomIISTool customIISTool)
        {
            SetupTool = setupTool;
            UpdaterSettings = updaterSettings;
            IISTool = iisTool;
            Mapper = mapper;
            JsonLoaderTool = jsonLoaderTool;
            ZipTool = zipTool;
            FileManagerTool = fileManagerTool;
            CleanDestinationFolderStep = cleanDestinationFolderStep;
            CertificateTool = certificateTool;
            CustomIISTool = customIISTool;
        }
        public ISetupTool SetupTool { get; }
        public UpdaterSettings UpdaterSettings { get; }
        public IIISTool IISTool { get; }
        public IMapper Mapper { get; }
        public IJsonLoaderTool JsonLoaderTool { get; }
        public IZipTool ZipTool { get; }
        public IFileManagerTool FileManagerTool { get; }
        /// <summary>
        /// A step kept in the collection, so a step can reach and run another step through the same
        /// object.
        /// </summary>
        public CleanDestinationFolderStep CleanDestinationFolderStep { get; }
        public ICertificateTool CertificateTool { get; }
        /// <summary>
        /// Exposed as the concrete type so callers can reach GetGarvaTecAPIEcosystem, which it
        /// adds to IISTool.
        /// </summary>
        public CustomIISTool CustomIISTool { get; }
    }
}
