/*
 * PerformStep runs one update step and sends progress to the handler; IsCompleted and ErrorMessage
 * then describe its outcome.
 */
using System;

namespace TorbeTec.Library.Models.Steps
{
    public interface IBaseStep
    {
        void PerformStep(UpdateOptions updateOptions, IProgress<FeedbackEventHandler> feedbackHandler);
        bool IsCompleted { get; }
        string ErrorMessage { get; }
        string Name { get; }
        void Reset();
    }
}
