using System.Collections.Generic;
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System.Runtime.Serialization;

namespace Aldator.Streaming.RulesEngine.ModelParser
{
    /// <summary>
    ///  This contains all the schema definiton(required language version) for StreamRules data model
    /// </summary>
    public class SchemaDefinition
    {
        /// <summary>
        /// Version of the StreamRules DSL language.
        /// </summary>
        public string LanguageVersion { get; set; }

        /// <summary>
        /// A collection of all the support comparison operators that can be used to create conditions with instance and internal properties. 
        /// This list is used by the UI components to provide suggestions to the user.
        /// e.g.:  '==', '!=', '>', '<', '>=', '<='.
        /// </summary>
        public List<string> ComparisonOperators { get; set; }

        /// <summary>
        /// A collection of all the support arithmetic operators that can be used with the data model properties. 
        /// This lis is used by the UI components to provide suggestions to the user when defining conditions involving data model properties.
        /// e.g.:  '+', '-', '*', '/'.
        /// </summary>
        public List<string> ArithmeticOperators { get; set; }

        /// <summary>
        /// A list of all the actions supported by the DSL. 
        /// This list is used by the UI components to provide suggestions to the user.
        /// e.g. "SendToSource", "SendToTwin", etc.
        /// </summary>
        public List<string> Actions { get; set; }

        /// <summary>
        /// A list of the keywords (reserved words) of the DSL. 
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// A lists of all the built in property types, and their structure, supported by the DSL rules. 
        /// The types are: instance, incoming.
        /// </summary>
        public BuiltInProperties BuiltInProperties { get; set; }
    }

    /// <summary>
    /// A container for different types of properties supported by the DSL rule.
    /// At the moment, we are supporting two types: instance and Incoming.
    /// </summary>
    public class BuiltInProperties
    {
        /// <summary>
        /// A list of the built in properties of type "instance".
        /// These properties represent the agents defined as instances of models created from StreamRules DSL models.
        /// e.g.: Instance.Temperature refers to the temperature property within each agent type that a rule was provisioned against. Think of it as a "self" reference for the agent.
        /// </summary>
        [JsonProperty(PropertyName = "instance")]
        [DataMember(Name = "instance")]
        public List<ModelProperty> InstanceProperties { get; set; }

        /// <summary>
        /// A list of the built in properties of type "incoming".
        /// These properties represent the telemetry properties of incoming StreamRules events.
        /// </summary>
        [JsonProperty(PropertyName = "incoming")]
        [DataMember(Name = "incoming")]
        public List<ModelProperty> IncomingProperties { get; set; }
    }

    /// <summary>
    /// Represents the validation error object that holds the errors and the position.
    /// </summary>
    public class ValidationError
    {
        /// <summary>
        /// Gets or sets the rule name.
        /// </summary>
        public string RuleName { get; set; }

        /// <summary>
        /// Gets or sets the validation errors.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the position of the error.
        /// </summary>
        public int Position { get; set; }
    }
}
