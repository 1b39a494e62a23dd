/*
 * Executes a rule-based twin's simulation rules. ProcessModel parses and runs every rule in order
 * on each call and stops at the first failure. ExecuteNextRule steps through the rules one at a
 * time, keeping its position in a RuleTracker field between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using AldaTor.Streaming.RulesEngine.ModelRuntime;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    public class RuleBasedTwinSimulationProcessor :
        SimulationProcessor<RuleBasedTwinModel>
    {
        /// <summary>
        /// This field is null until ExecuteNextRule is called with reset true. It is shared across
        /// calls on this processor.
        /// </summary>
        RuleTracker _ruleTracker;

        public override ProcessingResult ProcessModel(
            ProcessingContext context,
            RuleBasedTwinModel digitalTwin,
            DateTimeOffset currentTime)
        {
            if (digitalTwin != null)
            {
                if (digitalTwin.ModelDefinition.SimulationRules != null &&
                    digitalTwin.ModelDefinition.SimulationRules.Count > 0)
                {
                    foreach (var rule in digitalTwin.ModelDefinition.SimulationRules)
                    {
                        // Rules are parsed again on every call.
                        var parsedRule = ParserStatics.Parse(rule, digitalTwin.ModelDefinition, Common.DataModel.RuleType.SimulationRule);

                        var ruleResult = RuleExecution.ExecuteRule(parsedRule, digitalTwin, context);

                        // A failed action or an unevaluated condition stops the remaining rules
                        // and yields NoUpdate. The note is inserted at the head of that result's
                        // messages.
                        if (ruleResult.Status == RuleExecutionStatus.ActionFailed ||
                            ruleResult.Status == RuleExecutionStatus.ConditionNotEvaluated)
                        {
                            ruleResult.Messages.Insert(0, $"Execution of rule {parsedRule.Name} failed while running Simulation.");

                            return ProcessingResult.NoUpdate;
                        }
                    }

                    // Any status other than the two failure statuses lets processing continue, so
                    // DoUpdate means no rule hit either of them.
                    return ProcessingResult.DoUpdate;
                }
                else
                {
                    return ProcessingResult.NoUpdate;
                }
            }
            else
            {
                return ProcessingResult.NoUpdate;
            }
        }

        /// <summary>
        /// Returns whether all rules are done, the index of the next rule, and the result of the
        /// rule just run. The result is null when no current rule exists.
        /// </summary>
        public (bool, int, RuleExecutionResult) ExecuteNextRule(
            DigitalTwinBase instance,
            ProcessingContext context,
            bool reset = false)
        {
            var model = instance as RuleBasedTwinModel;

            if (model == null)
            {
                throw new ArgumentNullException("An instance must be selected in order to run a timer.");
            }

            // Reset parses every rule up front and restarts at index 0. Without a prior reset the
            // tracker is null.
            if (reset)
            {
                _ruleTracker = new RuleTracker();

                _ruleTracker.Rules = model.ModelDefinition.SimulationRules.Select( 
                    (r) =>
                    {
                        return ParserStatics.Parse(r, model.ModelDefinition, Common.DataModel.RuleType.SimulationRule);
                    }).ToList();

                _ruleTracker.CurrentIndex = 0;
            }

            RuleExecutionResult ruleResult = null;
            var currentRule = _ruleTracker.CurrentRule;
            if ( currentRule != null)
            {
                ruleResult = RuleExecution.ExecuteRule(
                    currentRule,
                    model,
                    context);

                // The index advances whatever the rule's status, so a failed rule is not retried.
                ++_ruleTracker.CurrentIndex;
            }

            return (_ruleTracker.IsDoneWithRules, _ruleTracker.CurrentIndex, ruleResult);
        }
    }
}
