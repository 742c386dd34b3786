/*
 * Progress payload reported by every step. It carries the message, its severity and the "API |
 * Identity | Legacy" site string from UpdateOptions, so listeners can tell which sites a message
 * is about.
 */
using System;

namespace TorbeTec.Library.Models
{
    public class FeedbackEventHandler : EventArgs
    {
        public string FeedbackMessage { get; }

        public FeedbackType FeedbackType { get; }

        public string EcosystemWebsites { get; set; }

        public FeedbackEventHandler(string feedbackMessage, FeedbackType feedbackType, string ecosystemWebsites = null)
        {
            FeedbackMessage = feedbackMessage;
            FeedbackType = feedbackType;
            EcosystemWebsites = ecosystemWebsites;
        }
    }
}
