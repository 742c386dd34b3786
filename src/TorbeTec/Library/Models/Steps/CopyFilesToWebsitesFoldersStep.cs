/*
 * Replaces the files of the three IIS sites with the packaged folders found under the current
 * working directory, in the order API, legacy services, identity. Each site's physical path comes
 * from IISTool by site name. When cleaning is active, the folder is emptied first, except for its
 * keep lists. The package is then copied with one configuration file name excluded. The first
 * failure reports an error and returns, so later sites stay untouched while earlier ones are
 * already replaced; a retry redoes all three.
 */
using TorbeTec.Library.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace TorbeTec.Library.Models.Steps
{
    public class CopyFilesToWebsitesFoldersStep : BaseStep
    {
        public CopyFilesToWebsitesFoldersStep(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Copy files to website folder";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            // These names are passed to CopyFolder as exclusions: appsettings.json for the API and
            // identity sites, and web.config for the legacy site.
            var appSettingsFileName = "appsettings.json";
            var garvaTecLegacyServicesWebConfigFileName = "web.config";

            #region Copy GarvaTecAPI

            Feedback("Copying GarvaTecAPI contents to IIS folder...", FeedbackType.Information);

            try
            {
                var garvaTecAPIWebsite = toolsCollection.IISTool.GetGarvaTecAPIWebsiteByName(updateOptions.GarvaTecAPI);

                // The exclusion list is used only for copying and is not passed to CleanFolder.
                // Keeping an existing configuration file through a clean therefore depends on the
                // matching FilesToKeep list alone.
                if (toolsCollection.CleanDestinationFolderStep.IsActive)
                {
                    toolsCollection.FileManagerTool.CleanFolder(
                        garvaTecAPIWebsite.Path, 
                        toolsCollection.CleanDestinationFolderStep.FilesToKeepGarvaTecAPI,
                        toolsCollection.CleanDestinationFolderStep.FoldersToKeepGarvaTecAPI
                    );
                }

                // The source is resolved against Directory.GetCurrentDirectory(), not the
                // executable's folder, so a different working directory points at a different
                // source.
                toolsCollection.FileManagerTool.CopyFolder(
                    Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.GarvaTecAPIFolderName),
                    garvaTecAPIWebsite.Path,
                    filesNamesToExcludeFromCopy: new List<string>() { appSettingsFileName }
                );
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception's message, such as the underlying
                // IO error rather than a wrapper around it.
                var errorMessage = $"There was an error copying GarvaTecAPI contents to IIS folder: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            #endregion

            #region Copy GarvaTecLegacyServices

            Feedback("Copying GarvaTecLegacyServices contents to IIS folder...", FeedbackType.Information);

            try
            {
                var garvaTecLegacyServicesWebsite = toolsCollection.IISTool.GetGarvaTecLegacyServicesWebsiteByName(updateOptions.GarvaTecLegacyServices);
                
                if (toolsCollection.CleanDestinationFolderStep.IsActive)
                {
                    toolsCollection.FileManagerTool.CleanFolder(
                        garvaTecLegacyServicesWebsite.Path, 
                        toolsCollection.CleanDestinationFolderStep.FilesToKeepGarvaTecLegacyServices,
                        toolsCollection.CleanDestinationFolderStep.FoldersToKeepGarvaTecLegacyServices
                    );
                }

                toolsCollection.FileManagerTool.CopyFolder(
                    Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.GarvaTecLegacyServicesFolderName),
                    garvaTecLegacyServicesWebsite.Path,
                    filesNamesToExcludeFromCopy: new List<string>() { garvaTecLegacyServicesWebConfigFileName }
                );
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error copying GarvaTecLegacyServices contents to IIS folder: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            #endregion

            #region Copy GarvaTecIdentity

            Feedback("Copying GarvaTecIdentity contents to IIS folder...", FeedbackType.Information);

            try
            {
                var garvaTecIdentityWebsite = toolsCollection.IISTool.GetGarvaTecIdentityWebsiteByName(updateOptions.GarvaTecIdentity);
                
                if (toolsCollection.CleanDestinationFolderStep.IsActive)
                {
                    toolsCollection.FileManagerTool.CleanFolder(
                        garvaTecIdentityWebsite.Path, 
                        toolsCollection.CleanDestinationFolderStep.FilesToKeepGarvaTecIdentity,
                        toolsCollection.CleanDestinationFolderStep.FoldersToKeepGarvaTecIdentity
                    );
                }

                toolsCollection.FileManagerTool.CopyFolder(
                    Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.GarvaTecIdentityFolderName),
                    garvaTecIdentityWebsite.Path,
                    filesNamesToExcludeFromCopy: new List<string>() { appSettingsFileName }
                );
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error copying GarvaTecIdentity contents to IIS folder: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            #endregion

            // Success is returned only after all three sites have been copied.
            return (true, null);
        }
    }
}
