/*
 * Severity of a progress message passed to a step's Feedback call.
 */
namespace TorbeTec.Library.Models
{
    public enum FeedbackType
    {
        Information,
        Error,
        Success,
        Warning
    }
}
