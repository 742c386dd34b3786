/*
 * Brings the three sites back after the update by starting, in this order and through IISTool by
 * site name, the API application pool, the legacy services website and the identity application
 * pool. The first exception ends the step with an error and leaves the remaining ones unstarted. A
 * retry starts again from the API pool.
 */
using TorbeTec.Library.Helpers;
using System;

namespace TorbeTec.Library.Models.Steps
{
    public class StartIISWebsiteStep : BaseStep
    {
        public StartIISWebsiteStep(ToolsCollection toolsCollection) : base(toolsCollection) { }

        public override string Name => "Start IIS website";

        protected override (bool Success, string ErrorMessage) Execute()
        {
            try
            {
                Feedback("Starting GarvaTecAPI application pool...", FeedbackType.Information);

                toolsCollection.IISTool.StartApplicationPoolByWebsite(updateOptions.GarvaTecAPI);
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error starting GarvaTecAPI application pool: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            // Reached only when the API pool has started. For legacy services, the website itself
            // is started rather than an application pool.
            try
            {
                Feedback("Starting GarvaTecLegacyServices website...", FeedbackType.Information);

                toolsCollection.IISTool.StartWebsite(updateOptions.GarvaTecLegacyServices);
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error starting GarvaTecLegacyServices website: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            try
            {
                Feedback("Starting GarvaTecIdentity application pool...", FeedbackType.Information);

                toolsCollection.IISTool.StartApplicationPoolByWebsite(updateOptions.GarvaTecIdentity);
            }
            catch (Exception ex)
            {
                var errorMessage = $"There was an error starting GarvaTecIdentity application pool: {ex.GetBaseException().Message}";

                Feedback(errorMessage, FeedbackType.Error);

                return (false, errorMessage);
            }

            // Success is returned only after all three start calls have completed without an
            // exception.
            return (true, null);
        }
    }
}
