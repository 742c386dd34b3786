/*
 * Sets the GarvaTecAPI site to always running through IISTool, by site name. Any exception becomes
 * a failed step carrying the innermost message. In CalviRel this step runs after the sites are
 * stopped and before files are copied.
 */
using TorbeTec.Library.Helpers;
using System;

namespace TorbeTec.Library.Models.Steps
{
    public class SetGarvaTecAPIWebsiteToAlwaysRunningStep : BaseStep
    {
        public SetGarvaTecAPIWebsiteToAlwaysRunningStep(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Set GarvaTecAPI website to always running";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            Feedback("Setting GarvaTecAPI website to always running...", FeedbackType.Information);

            try
            {
                toolsCollection.IISTool.SetWebsiteToAlwaysRunning(updateOptions.GarvaTecAPI);

                return (true, null);
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error setting GarvaTecAPI website to always running: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }
        }
    }
}
