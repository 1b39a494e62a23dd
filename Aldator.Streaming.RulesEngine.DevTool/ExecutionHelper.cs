/*
 * Checks rule text against a rules engine model by running the parser and turning the outcome into
 * either a pass/fail flag with a user-facing message or a list of errors. It also builds an
 * NLog-backed logger factory. The two ValidateRule overloads catch every exception and return its
 * message instead of throwing. ValidateModel parses each message rule and collects one error per
 * failing rule rather than stopping at the first.
 */
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using System;
using System.Collections.Generic;


namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class ExecutionHelper
    {
        #region Properties

        public DevTestEnvironment TestEnvironment { get; set; } = null;

        #endregion Properties

        #region Methods

        /// <summary>
        /// The name is checked before parsing, so an empty name never reaches the parser; any
        /// exception thrown while parsing becomes (false, its message).
        /// </summary>
        public (bool,string) ValidateRule(RulesEngineModel model, string ruleName, string ruleText)
        {
            try
            {
                if (String.IsNullOrEmpty(ruleName))
                {
                    return (false, "The rule must have a valid name.");
                }
                ParsedRule rule = ParserStatics.Parse(new ModelRule() { Name = ruleName, Text = ruleText }, model);
                if (rule == null)
                {
                    return (false, "Something went wrong");
                }
                else
                {

                    // A rule that parses but has no actions is still refused, so a condition-only
                    // rule reports invalid.
                    if (rule.Actions.Count == 0)
                    {
                        return (false, "A rule must have at least one action");
                    }
                    return (true, "The rule is valid, you can now save it.");
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Unlike the overload above, this one passes the rule type to the parser and checks
        /// neither the name nor the action count; only a null parse result fails.
        /// </summary>
        public (bool,string) ValidateRule(RulesEngineModel model, string ruleName, string ruleText, RuleType ruleType)
        {
            try
            {
                ModelRule modelRule = new ModelRule() { Name = ruleName, Text = ruleText, Type = ruleType};
                ParsedRule rule = ParserStatics.Parse(modelRule, model, ruleType);
                if (rule == null)
                {
                    return (false, "Something went wrong");
                }
                return (true, "The rule is valid, you can now save it.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public static List<ValidationError> ValidateModel(RulesEngineModel modelToValidate)
        {
            List<ValidationError> validationErrors = new List<ValidationError>();

             // Each failing rule adds one entry and the loop moves on, so an empty result means
             // every message rule parsed.
             foreach (ModelRule rule in modelToValidate.MessageRules)
            {
                try
                {
                    ParsedRule parsedRule = ParserStatics.Parse(rule, modelToValidate);

                    if (parsedRule == null)
                    {
                        // Position 0 is used because a null result carries no location.
                        validationErrors.Add(new ValidationError { ErrorMessage = $"Rule could not be parsed correctly.", RuleName = rule.Name, Position = 0 });
                    }

                }
                catch (ParsingException parsingException)
                {
                    // Only ParsingException is caught here; any other exception leaves the method
                    // and discards the errors gathered so far.
                    validationErrors.Add(new ValidationError { ErrorMessage = parsingException.Message, RuleName = rule.Name, Position = parsingException.Position });
                }

            }
            return validationErrors;
        }

        #endregion Methods

        internal static ILoggerFactory CreateLoggerFactoryForNLog()
        {
            return LoggerFactory.Create(builder =>
            {
                // These options make NLog keep message templates and their arguments as named
                // properties.
                var nloggerOptions = new NLogProviderOptions
                {
                    CaptureMessageTemplates = true,
                    CaptureMessageProperties = true
                };
                builder.AddNLog(nloggerOptions);
            });
        }
    }
}
