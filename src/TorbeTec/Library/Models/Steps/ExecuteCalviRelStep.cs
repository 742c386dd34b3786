/*
 * Runs the packaged GarvaTecAPI updater from the CalviRel folder under the current working
 * directory, passes it the API and identity site names, and waits for it to finish. The skip flag
 * or a missing folder counts as success. A folder without an executable, a non-zero exit code or a
 * start failure fails the step.
 */
using TorbeTec.Library.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorbeTec.Library.Models.Steps
{
    public class ExecuteCalviRelStep : BaseStep
    {
        public ExecuteCalviRelStep(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Execute GarvaTecAPI updater";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            if (updateOptions.SkipExecutionOfUpdaters) return (true, null);

            var calviRelPath = Path.Combine(Directory.GetCurrentDirectory(), toolsCollection.UpdaterSettings.CalviRelFolderName);
            
            if (!Directory.Exists(calviRelPath)) return (true, null);

            // If the folder holds several .exe files, the one that runs is whichever
            // Directory.GetFiles lists first.
            var calviRel = Directory.GetFiles(calviRelPath, "*.exe").FirstOrDefault();

            if (calviRel == null)
            {
                var errorMessage = "Could not find GarvaTecAPI updater";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            Feedback("Executing GarvaTecAPI updater...", FeedbackType.Information);

            // For sites My Api and Id1 the arguments are api -a "My Api" -i "Id1"; the quoting
            // keeps a name with spaces as one argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = calviRel,
                Arguments = $"api -a {QuoteArgument(updateOptions.GarvaTecAPI)} -i {QuoteArgument(updateOptions.GarvaTecIdentity)}"
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    // Waits with no timeout, so the step returns only when the updater process
                    // ends.
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        var errorMessage = "GarvaTecAPI updater could not be executed with success";

                        Feedback(errorMessage, FeedbackType.Error);

                        return (false, errorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error while executing GarvaTecAPI updater: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            return (true, null);
        }
    }
}
