using System.Collections.Generic;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;

namespace Aldator.Streaming.RulesEngine.ModelParser.Parser
{
    /// <summary>
    /// The base class for the rule that is extended to create a custom dsl parser.
    /// </summary>
    public abstract class ParserBase
    {
        /// <summary>
        /// Starts empty, so until InitializeProperties runs, every instance property reference
        /// fails with "Use a valid instance property name".
        /// </summary>
        private Dictionary<string, ModelPropertyType> _modelProperties = new Dictionary<string, ModelPropertyType>();
        private Dictionary<string, ModelPropertyType> _incomingProperties = new Dictionary<string, ModelPropertyType>();

        /// <summary>
        /// Gets or sets the current rule name.
        /// </summary>
        protected string CurrentRuleName { get; set; } = string.Empty;

        /// <summary>
        /// Method to parse tokens to create a dsl intermediary model.
        /// </summary>
        /// <param name="ruleName">The rule name.</param>
        /// <param name="tokens">The tokens to parse.</param>
        /// <returns>The DSL intermediary model.</returns>
        public abstract ParsedRule Parse(string ruleName, List<DslToken> tokens);

        /// <summary>
        /// Method to parse tokens to create a timer rule.
        /// </summary>
        /// <param name="ruleName">The rule name.</param>
        /// <param name="tokens">The execution rule tokens to parse.</param>
        /// <returns>The parsed rule object.</returns>
        public abstract ParsedRule ParseTimerRule(string ruleName, List<DslToken> tokens);

        /// <summary>
        /// Method to parse tokens to create a simulation rule.
        /// </summary>
        /// <param name="ruleName">The rule name.</param>
        /// <param name="tokens">The execution rule tokens to parse.</param>
        /// <returns>The parsed rule object.</returns>
        public abstract ParsedRule ParseSimulationRule(string ruleName, List<DslToken> tokens);

        /// <summary>
        /// This method exposes the schema definition for the shema version the parser is constructed inherits from.
        /// </summary>
        /// <returns>The schema definition object.</returns>
        public abstract SchemaDefinition GetSchemaDefinition();

        /// <summary>
        /// This method initializes the properties based on the rules data model.
        /// </summary>
        /// <param name="model">The model containing the built-in properties.</param>
        public void InitializeProperties(RulesEngineModel model)
        {
            // Both lookups are replaced rather than merged, so properties from a model used
            // earlier on this parser never carry over to the next model.
            _modelProperties = BuildDictionaryFromProperties(model.InstanceProperties);
            _incomingProperties = BuildDictionaryFromProperties(model.MessageProperties.Incoming);
        }

        /// <summary>
        /// Names are matched by exact, case-sensitive key, so "temperature" and "Temperature" count
        /// as different properties. A duplicate name in the list makes Add throw ArgumentException,
        /// and a null list throws before any property is added.
        /// </summary>
        private Dictionary<string, ModelPropertyType> BuildDictionaryFromProperties(List<ModelProperty> propertyCollection)
        {
            var buffer = new Dictionary<string, ModelPropertyType>();

            foreach (var modelProperty in propertyCollection)
            {
                buffer.Add(modelProperty.Name, modelProperty.Type);
            }

            return buffer;
        }

        /// <summary>
        /// Method that gets a dsl actions for a type name.
        /// </summary>
        /// <param name="token">The token</param>
        /// <returns>The action type.</returns>
        protected static DslAction GetActionType(DslToken token)
        {
            if (token == null)
            {
                return DslAction.Undefined;
            }

            // Matching ignores case, so "SendToTwin" and "SENDTOTWIN" map to the same action.
            // ToLower uses the current culture, and any unknown name yields Undefined instead of
            // throwing.
            switch (token.Value.ToLower())
            {
                case "sendtosource":
                    return DslAction.SendToSource;
                case "sendtotwin":
                    return DslAction.SendToTwin;
                case "logmessage":
                    return DslAction.LogMessage;
                case "starttimer":
                    return DslAction.StartTimer;
                case "stoptimer":
                    return DslAction.StopTimer;
                default:
                    return DslAction.Undefined;
            }
        }

        /// <summary>
        /// Method to convert a token object into a Dsl operand object.
        /// </summary>
        /// <param name="token">The operand token.</param>
        /// <param name="ruleType">The rule type.</param>
        /// <returns>The resulting operand object,</returns>
        protected DslOperand GetSimpleOperand(DslToken token, RuleType ruleType)
        {
            // A null token gives a null operand rather than an error, so callers must handle a
            // missing operand themselves.
            if (token == null)
            {
                return null;
            }

            var operand = new DslOperand();

            if (token.TokenType == TokenType.PropertyNameOrAction)
            {
                // The model property is looked up by the token's value, and that lookup is
                // case-sensitive.
                if (_modelProperties.ContainsKey(token.Value))
                {
                    operand.PropertyName = token.Value;
                    operand.Type = this.GetDslSupportedType(_modelProperties[token.Value], token.Position);
                }
                else
                {
                    throw new ParsingException("Use a valid instance property name.") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = token.Value };
                }
            }
            else if (token.TokenType == TokenType.MessageProperty)
            {
                // Simulation rules are rejected here as well, though the message names only Timer
                // rules. This exception carries no Position, RuleName or TokenValue, so those keep
                // their defaults (0 and null).
                if (ruleType == RuleType.SimulationRule || ruleType == RuleType.TimerRule)
                {
                    throw new ParsingException($"{token.Value}: Message properties are not valid for Timer rules.");
                }

                var (dslType, modelType) = this.GetTypeOfMessageProperty(token);
                // NotDefined here means the message type was valid but the property name was not
                // found for it. Unsupported model types have already thrown inside
                // GetTypeOfMessageProperty.
                if (dslType != DslSupportedType.NotDefined)
                {
                    operand.PropertyName = token.Value;
                    operand.Type = dslType;
                }
                else
                {
                    throw new ParsingException("Use a valid Message property name.") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = token.Value };
                }
            }
            else if (token.TokenType != TokenType.BooleanValueTrue && token.TokenType != TokenType.BooleanValueFalse && string.IsNullOrEmpty(token.Value))
            {
                throw new ParsingException("Missing operand. Use an instance or message property.") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = string.Empty };
            }
            else
            {
                // Any remaining token is kept as its raw text, and its literal type comes from the
                // token type. Token types other than booleans, strings and numbers throw
                // "Unexpected type".
                operand.LiteralValue = token.Value;
                operand.Type = this.GetDslSupportedType(token);
            }

            return operand;
        }

        /// <summary>
        /// Method to convert a token from message properties into a DSL supported type.
        /// </summary>
        /// <param name="token">The token object.</param>
        /// <returns>The dsl supported type.</returns>
        internal (DslSupportedType dslType, ModelPropertyType modelType) GetTypeOfMessageProperty(DslToken token)
        {
            var dslType = DslSupportedType.NotDefined;
            var modelType = ModelPropertyType.NotDefined;
            // The name must contain exactly one dot. "Incoming.Temp" splits into 2 parts and
            // passes, while "Temp" (1 part) and "Incoming.A.B" (3 parts) are rejected.
            var propertyTokens = token.Value.Split('.');

            if (propertyTokens.Length != 2)
            {
                throw new ParsingException(@"Use a valid Message property name. It should have the format <MessageType>.<PropertyName>") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = token.Value };
            }

            // The message type is matched without regard to case, but the property name keeps its
            // case for the case-sensitive lookup.
            var messageType = propertyTokens[0].ToLower();
            var property = propertyTokens[1];

            // Incoming is the only message type accepted, and every other prefix throws.
            if (string.Compare(messageType, MessageTypes.Incoming, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (_incomingProperties.ContainsKey(property))
                {
                    dslType = GetDslSupportedType(_incomingProperties[property], token.Position);
                    modelType = _incomingProperties[property];
                }
            }
            else
            {
                throw new ParsingException("Use a valid Message property name. It should match one of the message properties") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = token.Value };
            }

            // An unknown property under a valid prefix returns (NotDefined, NotDefined) instead of
            // throwing, so the caller decides which error to raise.
            return (dslType, modelType);
        }

        /// <summary>
        /// Methoid to convert a model property type to assoicated DSL type.
        /// </summary>
        /// <param name="modelPropertyType">The data model property type.</param>
        /// <param name="position">The position where this property is being used.</param>
        /// <returns>The dsl supported type.</returns>
        internal DslSupportedType GetDslSupportedType(ModelPropertyType modelPropertyType, int position)
        {
            // Only Boolean, Number, String and DateTimeString are supported, and any other model
            // type (NotDefined included) fails parsing at the position where it is used.
            switch (modelPropertyType)
            {
                case ModelPropertyType.Boolean:
                    return DslSupportedType.BooleanProperty;
                case ModelPropertyType.Number:
                    return DslSupportedType.NumberProperty;
                case ModelPropertyType.String:
                    return DslSupportedType.StringProperty;
                case ModelPropertyType.DateTimeString:
                    return DslSupportedType.DateProperty;
                default:
                    throw new ParsingException("Unsupported property type") { Position = position, RuleName = CurrentRuleName, TokenValue = modelPropertyType.ToString() };
            }
        }

        /// <summary>
        /// Method to convert a token type to a dsl supported data type.
        /// </summary>
        /// <param name="token">The token object.</param>
        /// <returns>The DSL supported type.</returns>
        internal DslSupportedType GetDslSupportedType(DslToken token)
        {
            // Literal tokens map to the *Literal types, which keeps them distinct from the types
            // of property operands.
            var tokenType = token.TokenType;
            switch (tokenType)
            {
                case TokenType.BooleanValueTrue:
                case TokenType.BooleanValueFalse:
                    return DslSupportedType.BooleanLiteral;
                case TokenType.StringValue:
                    return DslSupportedType.StringLiteral;
                case TokenType.NumberValue:
                case TokenType.IntegerValue:
                    return DslSupportedType.NumberLiteral;
                default:
                    throw new ParsingException("Unexpected type") { Position = token.Position, RuleName = CurrentRuleName, TokenValue = tokenType.ToString() };
            }
        }
    }
}
