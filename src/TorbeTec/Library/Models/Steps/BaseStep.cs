/*
 * Shared run logic for update steps. PerformStep stores the options and the progress sink, skips a
 * step that has already completed, calls the subclass Execute, and records its success flag and
 * error text. Feedback relies on those stored values, so it works only during Execute.
 */
using System;
using System.Text.RegularExpressions;
using TorbeTec.Library.Helpers;

namespace TorbeTec.Library.Models.Steps
{
    public abstract class BaseStep : IBaseStep
    {
        protected UpdateOptions updateOptions;

        private IProgress<FeedbackEventHandler> feedbackHandler;

        public abstract string Name { get; }

        protected readonly ToolsCollection toolsCollection;

        protected abstract (bool Success, string ErrorMessage) Execute();

        public BaseStep(ToolsCollection toolsCollection)
        {
            this.toolsCollection = toolsCollection;
        }

        public string ErrorMessage { get; private set; }

        public bool IsCompleted { get; private set; }

        protected void Feedback(string feedbackMessage, FeedbackType feedbackType)
            => feedbackHandler.Report(new FeedbackEventHandler(feedbackMessage, feedbackType, updateOptions.EcosystemWebsites));

        /// <summary>
        /// Escapes a value for the Windows argument parser. Backslashes before a quote are doubled
        /// and the quote is escaped, so a"b becomes "a\"b". Trailing backslashes are doubled, so
        /// C:\x\ becomes "C:\x\\" and does not escape the closing quote. Null or empty yields "",
        /// which keeps the argument slot.
        /// </summary>
        protected static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";

            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");

            return $"\"{escaped}\"";
        }

        public void PerformStep(
            UpdateOptions updateOptions,
            IProgress<FeedbackEventHandler> feedbackHandler
        )
        {
            // Stored before the completion check, so Feedback and Execute always use the options
            // and sink from the current call.
            this.updateOptions = updateOptions;

            this.feedbackHandler = feedbackHandler;

            if (IsCompleted) return;

            var (success, errorMessage) = Execute();

            IsCompleted = success;

            ErrorMessage = errorMessage;
        }

        public void Reset()
        {
            IsCompleted = false;

            ErrorMessage = null;
        }
    }
}
