/*
 * Runs the packaged GarvaTecIdentity updater from its folder under the current working directory,
 * passing the identity site name, and waits for it to exit. The skip flag or an absent folder ends
 * the step as successful without running anything. A folder with no executable, a non-zero exit
 * code or an exception fails the step, and the error is also sent as feedback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TorbeTec.Library.Helpers;

namespace TorbeTec.Library.Models.Steps
{
    public class ExecuteGarvaTecIdentityUpdaterStep : BaseStep
    {
        public ExecuteGarvaTecIdentityUpdaterStep(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Execute GarvaTecIdentity updater";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            if (updateOptions.SkipExecutionOfUpdaters) return (true, null);

            var garvaTecIdentityUpdaterPath = Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.GarvaTecIdentityUpdaterFolderName);
            
            if (!Directory.Exists(garvaTecIdentityUpdaterPath)) return (true, null);

            // If the folder holds several executables, the first one Directory.GetFiles returns is
            // the one that runs.
            var garvaTecIdentityUpdater = Directory.GetFiles(garvaTecIdentityUpdaterPath, "*.exe").FirstOrDefault();

            if (garvaTecIdentityUpdater == null)
            {
                var errorMessage = "Could not find GarvaTecIdentity updater";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            Feedback("Executing GarvaTecIdentity updater...", FeedbackType.Information);

            // For an identity site named Id Site, the arguments become identity -i "Id Site".
            var startInfo = new ProcessStartInfo
            {
                FileName = garvaTecIdentityUpdater,
                Arguments = $"identity -i {QuoteArgument(updateOptions.GarvaTecIdentity)}"
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    // Blocks until the process ends. ExitCode is read only after that, because
                    // reading it while the process is still running throws.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        var errorMessage = "GarvaTecIdentity updater could not be executed with success";

                        Feedback(errorMessage, FeedbackType.Error);

                        return (false, errorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error while executing GarvaTecIdentity updater: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            return (true, null);
        }
    }
}
