using System;
using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.Common.Tokens;

namespace Aldator.Streaming.RulesEngine.ModelParser.Parser
{
    /// <summary>
    /// The static class that can be used to generate the intermediary ParsedRule object from the rule text and
    /// the data model of the rule. This helper methods of the class aid in breaking up the rule into tokens and then
    /// creating the parsed object from them based on the language version.
    /// </summary>
    public class ParserStatics
    {
        /// <summary>
        /// Gets or sets the current language version supported by the Rules Engine.
        /// </summary>
        public static int CurrentLanguageVersion = 2;

        /// <summary>
        /// This is a helper method to generate the intermediary ParsedRule object from the rule text and
        /// the data model of the rule.
        /// </summary>
        /// <param name="rule">The rule text.</param>
        /// <param name="modelDefinition">The data model definition.</param>
        /// <param name="ruleType">The type of rule being parsed. </param>
        /// <returns>The Parsed rule.</returns>
        public static ParsedRule Parse(ModelRule rule, RulesEngineModel modelDefinition, RuleType ruleType = RuleType.MessageRule)
        {
            // The parser is built for each call, so parsers are never shared across calls.
            return ParseRule(rule, modelDefinition, ruleType);
        }

        /// <summary>
        /// This mehtod breaks up the rule into tokens. This helper method instantiates the right tokenizer using the language version.
        ///  and then tokenizes the text.
        /// </summary>
        /// <param name="text">The rule text.</param>
        /// <param name="languageVersion">The language version.</param>
        /// <returns>The tokenized rule, which is a list of DslTokens.</returns>
        public static List<DslToken> GetTokens(string text, string languageVersion)
        {
            if (string.IsNullOrEmpty(languageVersion))
            {
                // The single string goes to the paramName argument, not the message, so the text
                // shows up as the parameter name.
                throw new ArgumentNullException("Language Version is required to parse the rule");
            }

            var tokenizer = new Tokenizer();
            // Token definitions are chosen by language version, so the same text can produce
            // different tokens under different versions.
            tokenizer.InitializeTokenDefinitions(TokenDefinitionProvider.GetTokenDefinitions(languageVersion));
            return tokenizer.Tokenize(text);
        }

        /// <summary>
        /// This helper method returns the schema definition for a given language version.
        /// </summary>
        /// <param name="languageVersion">The langauge version.</param>
        /// <returns>The schema definition to use for tokenizing and parsing the rule.</returns>
        public static SchemaDefinition GetSchemaDefinition(string languageVersion)
        {
            return GetParser(languageVersion).GetSchemaDefinition();
        }

        private static ParsedRule ParseRule(ModelRule rule, RulesEngineModel modelDefinition, RuleType ruleType)
        {
            if (string.IsNullOrEmpty(modelDefinition.LanguageVersion))
            {
                throw new ArgumentNullException("Language Version is required to parse the rule");
            }

            var tokenizer = new Tokenizer();
            tokenizer.InitializeTokenDefinitions(TokenDefinitionProvider.GetTokenDefinitions(modelDefinition.LanguageVersion));
            // The parser is created before the text is tokenized, so an unsupported version fails
            // with ArgumentException ahead of any tokenizing error.
            var parser = GetParser(modelDefinition.LanguageVersion);
            // This must run before parsing, or else every property lookup in the parser fails.
            parser.InitializeProperties(modelDefinition);
            var tokens = tokenizer.Tokenize(rule.Text);
            ParsedRule returnValue = null;
            // Any ruleType not listed below leaves returnValue null, and null is what gets
            // returned.
            switch (ruleType)
            {
                case RuleType.MessageRule:
                    returnValue = parser.Parse(rule.Name, tokens);
                    break;
                case RuleType.TimerRule:
                    returnValue = parser.ParseTimerRule(rule.Name, tokens);
                    break;
                case RuleType.SimulationRule:
                    returnValue = parser.ParseSimulationRule(rule.Name, tokens);
                    break;
            }

            if (returnValue != null)
            {
                // The unmodified rule text is attached after parsing, so the parser itself never
                // has to carry it.
                returnValue.OriginalRuleText = rule.Text;
            }

            return returnValue;
        }

        private static ParserBase GetParser(string languageVersion)
        {
            if (string.IsNullOrEmpty(languageVersion))
            {
                throw new ArgumentNullException("Language Version is required to parse the rule");
            }

            ParserBase parser = null;
            // Any integer up to CurrentLanguageVersion, including zero and negative numbers,
            // selects Parser_V2. For example, "1" and "2" both work, while "3" or "2.0" throws
            // ArgumentException.
            if (int.TryParse(languageVersion, out int requestedVersion) && requestedVersion <= CurrentLanguageVersion)
            {
                parser = new Parser_V2();
            }

            if (parser == null)
            {
                throw new ArgumentException("We do not support the provided language version");
            }

            return parser;
        }
    }
}
