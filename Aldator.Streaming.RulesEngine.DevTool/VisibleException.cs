using System;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// An error meant to be shown to the user as is: its message names what failed (for example
    /// the model and the rule of a simulated rule execution).
    /// </summary>
    public class VisibleException : Exception
    {
        /// <summary>
        /// Creates the exception with the message to show and the exception behind it.
        /// </summary>
        public VisibleException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
