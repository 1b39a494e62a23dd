/*
 * Declares three status severity levels: information, warning and error.
 */
namespace Aldator.Streaming.RulesEngine.DevTool
{
    public enum StatusSeverity
    {
        Information,
        Warning,
        Error,
    }
}
