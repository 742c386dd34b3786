/*
 * Stops, in a fixed order, the API application pool, the legacy services website and the identity
 * application pool named in updateOptions, and announces each action through Feedback. Each stop
 * has its own try block, so the first failure is reported as an error and ends the step without
 * touching the services after it.
 */
using TorbeTec.Library.Helpers;
using System;

namespace TorbeTec.Library.Models.Steps
{
    public class StopIISWebsitesStep : BaseStep
    {
        public StopIISWebsitesStep(ToolsCollection toolsCollection)
            : base(toolsCollection) { }

        public override string Name => "Stop IIS website";

        /// <summary>
        /// Returns (true, null) only when all three stops succeed; otherwise the tuple carries the
        /// same text that was sent as error feedback.
        /// </summary>
        protected override (bool Success, string ErrorMessage) Execute()
        {
            try
            {
                Feedback("Stopping GarvaTecAPI application pool...", FeedbackType.Information);
                toolsCollection.IISTool.StopApplicationPoolByWebsite(updateOptions.GarvaTecAPI);
            }
            catch (Exception ex)
            {
                // GetBaseException takes the innermost exception's message, so wrapped IIS errors
                // show their root cause.
                var message = "There was an error stopping GarvaTecAPI application pool: " + ex.GetBaseException().Message;
                Feedback(message, FeedbackType.Error);
                return (false, message);
            }

            try
            {
                Feedback("Stopping GarvaTecLegacyServices website...", FeedbackType.Information);
                // Legacy services are stopped as a website, not through an application pool like
                // the other two.
                toolsCollection.IISTool.StopWebsite(updateOptions.GarvaTecLegacyServices);
            }
            catch (Exception ex)
            {
                var message = "There was an error stopping GarvaTecLegacyServices website: " + ex.GetBaseException().Message;
                Feedback(message, FeedbackType.Error);
                return (false, message);
            }

            try
            {
                Feedback("Stopping GarvaTecIdentity application pool...", FeedbackType.Information);
                toolsCollection.IISTool.StopApplicationPoolByWebsite(updateOptions.GarvaTecIdentity);
            }
            catch (Exception ex)
            {
                var message = "There was an error stopping GarvaTecIdentity application pool: " + ex.GetBaseException().Message;
                Feedback(message, FeedbackType.Error);
                return (false, message);
            }

            return (true, null);
        }
    }
}
