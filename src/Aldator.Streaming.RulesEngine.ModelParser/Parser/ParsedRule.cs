using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Parser
{
    /// <summary>
    /// Class to hold the parsed rule.
    /// This format is used as an interim type that the runtime expects.
    /// </summary>
    public class ParsedRule
    {
        /// <summary>
        /// Gets or sets the rule name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the orignal text of the rule.
        /// </summary>
        public string OriginalRuleText { get; set; }

        /// <summary>
        /// Gets or sets the condition portion of the rule.
        /// </summary>
        public Expression Condition { get; set; }

        /// <summary>
        /// Gets or sets the actions portion of the rule.
        /// </summary>
        public List<Expression> Actions { get; set; } 
    }
}
