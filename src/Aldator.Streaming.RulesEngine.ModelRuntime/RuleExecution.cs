namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Aldator.Streaming.DigitalTwin.Common;
    using Aldator.Streaming.DigitalTwin.Core;
    using Aldator.Streaming.RulesEngine.Common;
    using Aldator.Streaming.RulesEngine.Common.DataModel;
    using Aldator.Streaming.RulesEngine.ModelParser.Parser;

    using Newtonsoft.Json;

    /// <summary>
    /// Status of a RuleExecution instance.
    /// </summary>
    public enum RuleExecutionStatus : int
    {
        /// <summary>
        /// A condition within the rule did not evaluate to True.
        /// </summary>
        ConditionNotMet,

        /// <summary>
        /// The condition within the rule could not be evaluated.
        /// </summary>
        ConditionNotEvaluated,

        /// <summary>
        /// The actions in the rule could not be completed successfully.
        /// </summary>
        /// <remarks>
        /// The condition within the Rule resolved successfully.
        /// </remarks>
        ActionFailed,

        /// <summary>
        /// The rule executed successfully.
        /// </summary>
        RuleExecutionCompletedSuccessfully,

        /// <summary>
        /// An async action was made within this rule, and the thread is unblocked while the rule waits for a callback or a timeout.
        /// </summary>
        /// <remarks>
        /// This status will not hold the return value for rules just containing sync actions.
        /// </remarks>
        WaitingForResult,

        /// <summary>
        /// The rule is queued, but hasn't been executed yet.
        /// </summary>
        NotYetRun
    }

    /// <summary>
    /// Helper methods to execute rules and actions depending on the current state.
    /// </summary>
    public class RuleExecution
    {
        /// <summary>
        /// Executes a rule, by first checking if the optional condition is met, and if so executing the actions.
        /// </summary>
        /// <param name="rule">Rule to invoke.</param>
        /// <param name="digitalTwin">Current state of the digital twin instance.</param>
        /// <param name="context">Processing context associated to the message.</param>
        /// <param name="incomingMessage">The incoming message that is responsible for triggering the rule execution.</param>
        /// <returns>The status of the rule execution.</returns>
        public static RuleExecutionResult ExecuteRule(ParsedRule rule, RuleBasedTwinModel digitalTwin, ProcessingContext context, RuleBasedTwinMessage incomingMessage = null)
        {
            RuleExecutionResult retVal = new RuleExecutionResult { RuleName = rule.Name, Status = RuleExecutionStatus.RuleExecutionCompletedSuccessfully };
            // Overrides are cleared at the start of every rule execution, so none carry over from
            // one rule to the next.
            digitalTwin.InstancePropertyOverrides = new Dictionary<string, Dictionary<string, ModelPropertyObject>>();
            // incomingMessage is null for timer-driven rules, in which case Properties is null as
            // well.
            ModelPropertyCollection inputPayload = new ModelPropertyCollection { Properties = incomingMessage?.Properties };

            // Start evaluating the expression here
            if (rule.Condition != null)
            {
                // set the depth to All Tables Message Children, we want to get all the state properties for all tables so we can compare with a record set of incoming values.
                Resolution conditionResolution;

                // Any exception thrown while resolving the condition is turned into an
                // unsuccessful resolution, so it is reported as ConditionNotEvaluated instead of
                // propagating.
                try
                {
                    conditionResolution = rule.Condition.ResolveExpression(ResolutionDepth.ToValue, new ContextDescriptor { InstanceDetails = digitalTwin, ProcessingContext = context, IncomingProperties = inputPayload });
                }
                catch (Exception e)
                {
                    conditionResolution = new Resolution();
                    conditionResolution.ResolutionCompletedSuccessfully = false;
                    conditionResolution.ErrorMessages.Add("Exception thrown when evaluating condition: " + e.Message);
                }

                // A condition that resolved cleanly to false ends the rule as ConditionNotMet. Any
                // messages produced during resolution are still passed on with it.
                if (conditionResolution.ResolutionCompletedSuccessfully && !conditionResolution.BoolResolution)
                {
                    retVal.Status = RuleExecutionStatus.ConditionNotMet;
                    if (conditionResolution.ErrorMessages.Count > 0)
                    {
                        retVal.Messages.AddRange(conditionResolution.ErrorMessages);
                    }

                    return retVal;
                }

                // Reached only when resolution failed; a successful true result falls through to
                // the actions.
                if (!conditionResolution.ResolutionCompletedSuccessfully)
                {
                    retVal.Status = RuleExecutionStatus.ConditionNotEvaluated;
                    retVal.Messages.Add("The condition could not be fully evaluated because of internal errors.");
                    if (conditionResolution.ErrorMessages.Count > 0)
                    {
                        retVal.Messages.AddRange(conditionResolution.ErrorMessages);
                    }

                    return retVal;
                }
            }

            // Evaluate the action
            if (rule.Actions != null && rule.Actions.Count > 0)
            {
                foreach (var action in rule.Actions)
                {
                    // Actions whose kind is Undefined are assignments or functions that act by
                    // themselves (e.g. ADD_EVENT). They are resolved here, which performs them, and
                    // are never passed to ExecuteDslAction.
                    if (action.Action == DslAction.Undefined)
                    {
                        // this is an assignment or a function resolving to an action
                        if ((action.ExpressionType == ExpressionType.Action && action.OperatorType == OperatorType.AssignmentOperator) ||
                            (action.ExpressionType == ExpressionType.Function && action.ResolutionType == ResolutionType.Action))
                        {
                            // this resolution makes sure that the embedded MESSAGE_PROPERTY's are validated correctly.
                            Resolution resolution;
                            // As with the condition, an exception here becomes a failed resolution
                            // and ends the rule as ActionFailed.
                            try
                            {
                                resolution = action.ResolveExpression(ResolutionDepth.ToValue, new ContextDescriptor { InstanceDetails = digitalTwin, ProcessingContext = context, IncomingProperties = inputPayload });
                            }
                            catch (Exception e)
                            {
                                resolution = new Resolution();
                                resolution.ResolutionCompletedSuccessfully = false;
                                resolution.ErrorMessages.Add(e.Message);
                            }

                            if (!resolution.ResolutionCompletedSuccessfully)
                            {
                                retVal.Status = RuleExecutionStatus.ActionFailed;
                                retVal.Messages.Add("Failed to resolve the action.");
                                if (resolution.ErrorMessages.Count > 0)
                                {
                                    retVal.Messages.AddRange(resolution.ErrorMessages);
                                }

                                context.LogMessage(DigitalTwin.Core.LogSeverity.Error, string.Join(" ", retVal.Messages));
                                return retVal;
                            }
                        }

                        // An Undefined action that is neither an assignment nor an action-typed
                        // function is skipped with no check at all.
                        continue;
                    }

                    RuleExecutionResult actionExecution;
                    try
                    {
                        // Only function-style actions are run. Any other expression type throws
                        // and ends up as ActionFailed through the catch below.
                        if (action.ExpressionType == ExpressionType.Function)
                        {
                            Resolution resolution = action.ResolveExpression(ResolutionDepth.ToValue, new ContextDescriptor { InstanceDetails = digitalTwin, ProcessingContext = context, IncomingProperties = inputPayload });
                            if (resolution.ResolutionCompletedSuccessfully)
                            {
                                actionExecution = ExecuteDslAction(context, digitalTwin, rule.Name, action.Action, resolution.ActionResolution);
                            }
                            else
                            {
                                // Resolution errors are rethrown as one exception so they share
                                // the failure reporting in the catch block.
                                throw new Exception(string.Join(", ", resolution.ErrorMessages));
                            }
                        }
                        else
                        {
                            throw new Exception("This is not supported anymore, please use the functions for SendToSource, SendToTwin, LogMessage");
                        }
                    }
                    catch (Exception e)
                    {
                        retVal.Status = RuleExecutionStatus.ActionFailed;
                        // The failure is both returned in the result and logged at ERROR severity.
                        retVal.Messages.Add(string.Format("In rule '{0}', action {1} failed.", rule.Name, action.Action));
                        retVal.Messages.Add(e.Message);

                        context.LogMessage(DigitalTwin.Core.LogSeverity.Error, string.Join(" ", retVal.Messages));
                        return retVal;
                    }

                    // The first failing action stops the loop. Actions that ran before it have
                    // already sent, logged or started timers, and those effects are not undone.
                    if (actionExecution.Status == RuleExecutionStatus.ActionFailed)
                    {
                        retVal.Status = RuleExecutionStatus.ActionFailed;
                        retVal.Messages.Add(string.Format("In rule '{0}', action {1} failed.", rule.Name, action.Action));
                        retVal.Messages.AddRange(actionExecution.Messages);

                        context.LogMessage(DigitalTwin.Core.LogSeverity.Error, string.Join(" ", retVal.Messages));
                        return retVal;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Executes a DSL action, as the specified models have already evaluated conclusively.
        /// </summary>
        /// <param name="context">The processing context the action belongs to.</param>
        /// <param name="digitalTwin">Current digital twin instance where the action originates.</param>
        /// <param name="currentRuleName">The rule name for the in-progress execution.</param>
        /// <param name="action">The string indicating the action to be used. (ex. LogMessage, SendAlert, EnableTimer, etc.)</param>
        /// <param name="actionResolution">The parameters for the above DSL action keyword.</param>
        /// <returns>The status of the action. <see cref="RuleExecutionStatus"/>"/></returns>
        public static RuleExecutionResult ExecuteDslAction(ProcessingContext context, RuleBasedTwinModel digitalTwin, string currentRuleName, DslAction action, object actionResolution)
        {
            RuleExecutionResult retVal = new RuleExecutionResult() { RuleName = currentRuleName, Status = RuleExecutionStatus.RuleExecutionCompletedSuccessfully };
            switch (action)
            {
                // Undefined is normally filtered out by ExecuteRule; this branch covers direct calls.
                case DslAction.Undefined:
                    {
                        retVal.Status = RuleExecutionStatus.ActionFailed;
                        retVal.Messages.Add("The type of action was not defined.");

                        return retVal;
                    }

                case DslAction.SendToSource:
                    {
                        // A resolution of any other type does nothing here and still reports
                        // success.
                        if (actionResolution is ModelPropertyCollection simpleValues)
                        {
                            RuleBasedTwinMessage twinMessage = new RuleBasedTwinMessage(null, context.GetCurrentTime(), false);
                            foreach (var kvp in simpleValues.Properties)
                            {
                                // The routing keys are removed so the outgoing message carries
                                // only payload properties. The same filter is used for SendToTwin
                                // and EmitTelemetry.
                                if (kvp.Key != BuiltInPropertyNames.TargetTwinId && kvp.Key != BuiltInPropertyNames.TargetModel)
                                {
                                    twinMessage.Properties[kvp.Key] = kvp.Value;
                                }
                            }

                            // The message is serialized to JSON and sent as UTF-8 bytes back to
                            // the data source.
                            context.SendToDataSource(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(twinMessage)));
                        }

                        break;
                    }

                case DslAction.SendToTwin:
                    {
                        if (actionResolution is ModelPropertyCollection simpleValues)
                        {
                            string instanceId = string.Empty;
                            string modelName = string.Empty;

                            // Both the target model and the twin ID must be present as keys. A key
                            // whose value is null still passes this check.
                            if (!simpleValues.Properties.ContainsKey(BuiltInPropertyNames.TargetTwinId) ||
                                !simpleValues.Properties.ContainsKey(BuiltInPropertyNames.TargetModel))
                            {
                                retVal.Status = RuleExecutionStatus.ActionFailed;
                                retVal.Messages.Add("Missing property for SendToTwin. A target model name and instance ID are required.");
                                return retVal;
                            }

                            // A null property object yields a null model name or ID, which is
                            // passed on as is.
                            modelName = simpleValues.Properties[BuiltInPropertyNames.TargetModel]?.Value;
                            instanceId = simpleValues.Properties[BuiltInPropertyNames.TargetTwinId]?.Value;

                            // This exception is thrown inside ExecuteRule's try block, so there it
                            // becomes an ActionFailed result rather than escaping the rule.
                            if (instanceId == digitalTwin.Id)
                            {
                                throw new Exception("To avoid circular dependencies, a digital twin instance is not allowed to send a message to itself.");
                            }

                            RuleBasedTwinMessage twinMessage = new RuleBasedTwinMessage(null, context.GetCurrentTime(), false);
                            foreach (var kvp in simpleValues.Properties)
                            {
                                if (kvp.Key != BuiltInPropertyNames.TargetTwinId && kvp.Key != BuiltInPropertyNames.TargetModel)
                                {
                                    twinMessage.Properties[kvp.Key] = kvp.Value;
                                }
                            }

                            context.SendToTwin(modelName, instanceId, twinMessage);
                        }

                        break;
                    }

                case DslAction.LogMessage:
                    {
                        // The as-cast yields null when the resolution is not a
                        // ModelPropertyCollection.
                        ModelPropertyCollection simpleValues = actionResolution as ModelPropertyCollection;

                        // default to Info severity level, if one was not provided
                        DigitalTwin.Core.LogSeverity severity = DigitalTwin.Core.LogSeverity.Info;
                        // A severity that is missing or not an integer leaves Info in
                        // place. Enum.ToObject does not check the range, so an integer with no
                        // matching member is kept as that raw value.
                        if (simpleValues.Properties.ContainsKey(BuiltInPropertyNames.Severity) &&
                            int.TryParse(simpleValues.Properties[BuiltInPropertyNames.Severity].Value, out int parsedSeverity))
                        {
                            severity = (DigitalTwin.Core.LogSeverity)Enum.ToObject(typeof(DigitalTwin.Core.LogSeverity), parsedSeverity);
                        }

                        string message = string.Empty;
                        // An empty property set throws. A set holding only a severity passes this
                        // check and logs the fallback text below.
                        if (simpleValues.Properties.Count == 0)
                        {
                            throw new Exception("Rule: '" + currentRuleName + "' - The LogMessage cannot log an empty message");
                        }

                        if (simpleValues.Properties.ContainsKey(BuiltInPropertyNames.Message))
                        {
                            message = simpleValues.Properties[BuiltInPropertyNames.Message].Value;
                        }
                        else
                        {
                            message = "The message to log is missing.";
                        }

                        foreach (var kvp in simpleValues.Properties)
                        {
                            if (kvp.Key != BuiltInPropertyNames.Message && kvp.Key != BuiltInPropertyNames.Severity)
                            {
                                // Every property other than message and severity is appended on
                                // its own line. For example, a property Temp with value 21 adds
                                // "\n - Temp : 21".
                                message += "\n - " + kvp.Key + " : " + kvp.Value.Value;
                            }
                        }

                        if (!string.IsNullOrEmpty(message))
                        {
                            // Each entry is prefixed with the model name and data source ID of the
                            // processing context.
                            context.LogMessage(severity, context.DigitalTwinModel + " - " + context.DataSourceId + ": " + message);
                        }

                        break;
                    }

                case DslAction.SendAlert:
                    {
                        // Any other resolution type is ignored, and success is still reported.
                        if (actionResolution is AlertMessageWrapper alertCommand)
                        {
                            context.SendAlert(alertCommand.ProviderName, alertCommand.AlertMessage);
                        }

                        break;
                    }

                case DslAction.StartTimer:
                    {
                        if (actionResolution is string timerName)
                        {
                            // A timer name not defined in the model is ignored, and the action
                            // still reports success.
                            RulesEngineTimer timer = digitalTwin.ModelDefinition.Timers.FirstOrDefault(t => t.Name == timerName);
                            if (timer != null)
                            {
                                // The interval is given in whole seconds; for example,
                                // IntervalInSeconds 30 gives a 30-second TimeSpan. Each firing
                                // calls back into ExecuteAllTimerRulesAtOnce with the timer name.
                                context.StartTimer(timerName, TimeSpan.FromSeconds(timer.IntervalInSeconds), timer.TimerType, ExecuteAllTimerRulesAtOnce);
                            }
                        }

                        break;
                    }

                case DslAction.StopTimer:
                    {
                        if (actionResolution is string timerName)
                        {
                            // As with EnableTimer, an unknown timer name does nothing and is not
                            // reported as a failure.
                            if (digitalTwin.ModelDefinition.Timers.FirstOrDefault(t => t.Name == timerName) != null)
                            {
                                context.StopTimer(timerName);
                            }
                        }

                        break;
                    }

                case DslAction.EmitTelemetry:
                    {
                        if (actionResolution is ModelPropertyCollection simpleValues)
                        {
                            string modelName = string.Empty;

                            // Only the target model is required here. A target twin ID, if
                            // present, is stripped out like the model key.
                            if (!simpleValues.Properties.ContainsKey(BuiltInPropertyNames.TargetModel))
                            {
                                retVal.Status = RuleExecutionStatus.ActionFailed;
                                retVal.Messages.Add("Missing property for EmitTelemetry. A target model name is required.");
                                return retVal;
                            }

                            modelName = simpleValues.Properties[BuiltInPropertyNames.TargetModel]?.Value;

                            RuleBasedTwinMessage twinMessage = new RuleBasedTwinMessage(null, context.GetCurrentTime(), false);
                            foreach (var kvp in simpleValues.Properties)
                            {
                                if (kvp.Key != BuiltInPropertyNames.TargetTwinId && kvp.Key != BuiltInPropertyNames.TargetModel)
                                {
                                    twinMessage.Properties[kvp.Key] = kvp.Value;
                                }
                            }

                            var result = context.SimulationController.EmitTelemetry(modelName, twinMessage);
                            // A failed emit sets ActionFailed and leaves the switch normally, so
                            // the result is returned rather than thrown.
                            if (result != SendingResult.Success)
                            {
                                retVal.Status = RuleExecutionStatus.ActionFailed;
                                retVal.Messages.Add("The call to EMIT_TELEMETRY failed.");
                            }
                        }

                        break;
                    }

                default:
                    // Action kinds not listed above throw. In ExecuteRule this lands in the catch
                    // block and becomes ActionFailed.
                    throw new ArgumentException(string.Format("Rule: '{0}' - The action type {1} is not supported at this time.", currentRuleName, action));
            }

            return retVal;
        }

        /// <summary>
        /// Run timer rules.
        /// </summary>
        /// <param name="timerName">The timer name.</param>
        /// <param name="instance">The twin model instance.</param>
        /// <param name="context">The processing context.</param>
        /// <returns>The processing result.</returns>
        public static ProcessingResult ExecuteAllTimerRulesAtOnce(string timerName, DigitalTwinBase instance, ProcessingContext context)
        {
            if (instance is RuleBasedTwinModel digitalTwin)
            {
                RulesEngineModel dtDefinition = digitalTwin.ModelDefinition;
                RulesEngineTimer targetTimer = dtDefinition.Timers.FirstOrDefault(t => t.Name == timerName);

                if (targetTimer != null)
                {
                    foreach (ModelRule rule in targetTimer.Rules)
                    {
                        // Timer rules are parsed again from the model definition each time the
                        // timer fires.
                        ParsedRule dtRule = ParserStatics.Parse(rule, dtDefinition, RuleType.TimerRule);
                        // A timer has no incoming message, so a null message is passed, and the
                        // condition sees a payload whose Properties is null.
                        RuleExecutionResult ruleExecutionResult = ExecuteRule(dtRule, digitalTwin, context, null);

                        // ConditionNotMet is not treated as a failure, so the next rule still
                        // runs. The first ActionFailed or ConditionNotEvaluated stops the
                        // remaining timer rules.
                        if (ruleExecutionResult.Status == RuleExecutionStatus.ActionFailed ||
                            ruleExecutionResult.Status == RuleExecutionStatus.ConditionNotEvaluated)
                        {
                            ruleExecutionResult.Messages.Insert(0, "Execution of rule " + dtRule.Name + " failed while running timer " + targetTimer.Name + ".");
                            return ProcessingResult.NoUpdate;
                        }
                    }

                    return ProcessingResult.DoUpdate;
                }
            }

            // This is reached when the instance is not a RuleBasedTwinModel, or when no timer with
            // this name exists in its definition.
            return ProcessingResult.NoUpdate;
        }
    }
}
