/*
 * Walks through a list of parsed rules with an index that callers advance. CurrentRule returns the
 * rule at CurrentIndex until the index reaches the count, then null. For example, with 3 rules,
 * index 3 gives null.
 */
using Aldator.Streaming.RulesEngine.ModelParser;
using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;

namespace AldaTor.Streaming.RulesEngine.ModelRuntime
{
    public class RuleTracker
    {
        public List<ParsedRule> Rules { get; set; } = new List<ParsedRule>();
        public int CurrentIndex { get; set; }

        public bool IsDoneWithRules { get { return this.CurrentIndex >= this.Rules.Count;  } }

        public ParsedRule CurrentRule
        {
            get
            {
                if(!this.IsDoneWithRules)
                {
                    return this.Rules[this.CurrentIndex];
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
