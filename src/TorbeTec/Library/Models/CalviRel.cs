/*
 * Runs eight update steps that share one ToolsCollection, in a fixed order: stop the sites, run
 * both updaters, set the API site to always running, switch identity compatibility, renew the
 * certificate, copy files, then start the sites. Execute is lazy, so each step runs only when the
 * caller pulls it. The loop never checks results, so a caller that must stop on failure has to
 * inspect IsCompleted on each step it gets back.
 */
using System.Collections.Generic;
using System;
using TorbeTec.Library.Models.Steps;
using TorbeTec.Library.Helpers;

namespace TorbeTec.Library.Models
{
    public class CalviRel
    {
        public int NumberOfSteps => garvaTecUpdateSteps.Count;

        private readonly List<IBaseStep> garvaTecUpdateSteps = new List<IBaseStep>();

        public CalviRel(
            ToolsCollection toolsCollection
        )
        {
            garvaTecUpdateSteps.Add(new StopIISWebsitesStep(toolsCollection));
            garvaTecUpdateSteps.Add(new ExecuteCalviRelStep(toolsCollection));
            garvaTecUpdateSteps.Add(new ExecuteGarvaTecIdentityUpdaterStep(toolsCollection));
            garvaTecUpdateSteps.Add(new SetGarvaTecAPIWebsiteToAlwaysRunningStep(toolsCollection));
            garvaTecUpdateSteps.Add(new UpdateToLatestGarvaTecIdentity(toolsCollection));
            garvaTecUpdateSteps.Add(new RolloverGarvaTecIdentityCertificate(toolsCollection));
            garvaTecUpdateSteps.Add(new CopyFilesToWebsitesFoldersStep(toolsCollection));
            garvaTecUpdateSteps.Add(new StartIISWebsiteStep(toolsCollection));
        }

        public bool AllStepsCompleted => garvaTecUpdateSteps.TrueForAll(x => x.IsCompleted);

        public IEnumerable<IBaseStep> Execute(
            UpdateOptions updateOptions, 
            IProgress<FeedbackEventHandler> feedbackHandler
        )
        {
            foreach (IBaseStep step in garvaTecUpdateSteps)
            {
                step.PerformStep(updateOptions, feedbackHandler);
                yield return step;
            }
        }

        /// <summary>
        /// Clears every step's completion so the next Execute runs all of them again. Without this
        /// call, a second pass runs only the steps that have not completed, because PerformStep
        /// returns early for the others.
        /// </summary>
        public void Reset()
        {
            garvaTecUpdateSteps.ForEach(x => x.Reset());
        }
    }
}
