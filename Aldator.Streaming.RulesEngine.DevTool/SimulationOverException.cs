/*
 * Exception whose Message property returns the text given to its constructor, kept in its own
 * field.
 */
using System;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class SimulationOverException : Exception
    {
        private string _message = string.Empty;

        public SimulationOverException(string message)
        {
            _message = message;
        }
        public override string Message => _message;

    }
}
