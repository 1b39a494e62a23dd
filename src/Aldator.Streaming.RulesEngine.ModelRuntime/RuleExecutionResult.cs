/*
 * Holds the outcome of running one rule: its status, its name and any messages, starting empty.
 */
using System.Collections.Generic;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    public class RuleExecutionResult
    {
        public RuleExecutionStatus Status { get; set; }
        public string RuleName { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
    }
}
