using System;

namespace Aldator.Streaming.RulesEngine.ModelParser.Parser
{
    /// <summary>
    /// Exception thrown if DSL cannot be parsed.
    /// </summary>
    public class ParsingException : Exception
    {
        /// <summary>
        /// Initializes new ParsingException.
        /// </summary>
        public ParsingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Gets or sets the position of error in the rule.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the rule for error.
        /// </summary>
        public string RuleName { get; set; }

        /// <summary>
        /// Gets or sets the token this exception was triggered by.
        /// </summary>
        public string TokenValue { get; set; }
    }
}
