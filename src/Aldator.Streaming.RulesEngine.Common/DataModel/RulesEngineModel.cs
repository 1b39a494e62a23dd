/*
 * Describes a whole rules-engine model as deserialised from JSON: its instance and
 * incoming-message properties, message and simulation rules, timers, event lists, alert providers,
 * data collections and anomaly-detection settings. The static helpers parse a JSON model and
 * reduce its instance or incoming properties to a name-to-type-string map. Date-time and undefined
 * properties are dropped from that map.
 */
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Streaming.RulesEngine.Common.Tokens;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class RulesEngineModel
    {
        public string ModelName { get; set; }
        public string LanguageVersion { get; set; }

        public bool EnablePersistence  { get; set; }

        public string AzureDigitalTwinModelName { get; set; }

        /// <summary>
        /// Lists start empty, so sections missing from the JSON stay empty. An explicit JSON null
        /// still replaces them with null, which the helpers below guard against with ?. and a null
        /// check.
        /// </summary>
        public List<ModelProperty> InstanceProperties { get; set; } = new List<ModelProperty>();

        public MessageDefinition MessageProperties { get; set; } = new MessageDefinition();

        public List<ModelRule> MessageRules { get; set; } = new List<ModelRule>();

        public List<ModelRule> SimulationRules { get; set; } = new List<ModelRule>();

        public List<RulesEngineTimer> Timers { get; set; } = new List<RulesEngineTimer>();

        public List<EventListDefinition> EventListDefinitions { get; set; } = new List<EventListDefinition>();

        public List<AlertProviderDefinition> AlertProviders { get; set; } = new List<AlertProviderDefinition>();

        public List<DataCollection> DataCollectionDefinitions { get; set; } = new List<DataCollection>();

        public List<PropertyAnomalyDetectionDefinition> PropertyAnomalyDetectionDefinitions { get; set; } = new List<PropertyAnomalyDetectionDefinition>();

        public List<DataCollectionAnomalyDetectionDefinition> DataCollectionAnomalyDetectionDefinitions { get; set; } = new List<DataCollectionAnomalyDetectionDefinition>();

        public string PersistenceProviderName { get; set; } = string.Empty;

        /// <summary>
        /// JSON that deserialises to null yields an empty dictionary instead of throwing.
        /// </summary>
        public static Dictionary<string, string> GetRulesEngineProperties(string jsonModel)
        {
            var rulesEngineModel = JsonConvert.DeserializeObject<RulesEngineModel>(jsonModel);
            return GetProperties(rulesEngineModel?.InstanceProperties);
        }

        public static Dictionary<string, string> GetRulesEngineMessageProperties(string jsonModel)
        {
            var rulesEngineModel = JsonConvert.DeserializeObject<RulesEngineModel>(jsonModel);
            return GetProperties(rulesEngineModel?.MessageProperties?.Incoming);
        }

        /// <summary>
        /// Maps Number to "double", Boolean to "boolean" and String to "string". For example, Temp
        /// (Number) and At (DateTimeString) produce {"Temp": "double"}. Duplicate property names
        /// make Add throw.
        /// </summary>
        private static Dictionary<string, string> GetProperties(List<ModelProperty> properties)
        {
            var output = new Dictionary<string, string>();
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    string monitoredPropertyType = null;
                    switch (property.Type)
                    {
                        case ModelPropertyType.Number:
                            monitoredPropertyType = "double";
                            break;
                        case ModelPropertyType.Boolean:
                            monitoredPropertyType = "boolean";
                            break;
                        case ModelPropertyType.String:
                            monitoredPropertyType = "string";
                            break;
                        case ModelPropertyType.DateTimeString:
                            break;
                    }
                    if (monitoredPropertyType != null)
                    {
                        output.Add(property.Name, monitoredPropertyType);
                    }
                }
            }
            return output;
        }
    }

    public class ModelProperty
    {
        public string Name { get; set; }
        public ModelPropertyType Type { get; set; }
        public Object InitialValue { get; set; }
    }

    public class MessageDefinition
    {
        [DataMember(Name = "incoming")]
        public List<ModelProperty> Incoming { get; set; } = new List<ModelProperty>();
    }

    public class ModelRule
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public RuleType Type { get; set; }

    }

    /// <summary>
    /// A named group of rules with its own interval and auto-start flag, kept separately from the
    /// message rules.
    /// </summary>
    public class RulesEngineTimer
    {
        public string Name { get; set; }
        public TimerType TimerType { get; set; }
        public int IntervalInSeconds { get; set; }
        public bool AutoStart { get; set; }
        public List<ModelRule> Rules { get; set; } = new List<ModelRule>();
    }

    /// <summary>
    /// Per-property anomaly settings with two independent groups. The Spike fields cover spike
    /// detection, and the Trend fields add a threshold, a time frame in seconds and a throttling
    /// frequency. Each group names its own alert provider, severity and event list.
    /// </summary>
    [Serializable]
    public class PropertyAnomalyDetectionDefinition
    {
        public string PropertyName { get; set; }
        public string SpikeAlertProviderName { get; set; }
        public string SpikeSeverity { get; set; }
        public string SpikeEventListName { get; set; }
        public bool SpikeDetectionEnabled { get; set; }
        public bool TrendDetectionEnabled { get; set; }
        public string TrendSeverity { get; set; }
        public string TrendEventListName { get; set; }
        public string TrendAlertProviderName { get; set; }
        public double TrendDetectionThreshold { get; set; }
        public int TrendDetectionTimeFrameInSeconds { get; set; }
        public double TrendThrottlingFrequency { get; set; }
        public int Size { get; set; }
    }
}
