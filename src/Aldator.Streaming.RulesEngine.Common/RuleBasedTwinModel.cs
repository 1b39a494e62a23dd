using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.Common
{
    /// <summary>
    /// A twin instance of a rules engine model: its property values, event lists and the anomaly
    /// detection state, with the model's definitions keyed by name for the rules to use.
    /// </summary>
    public class RuleBasedTwinModel : DigitalTwinBase
    {
        #region Properties
        /// <summary>
        /// The definition of the instance's model.
        /// </summary>
        public RulesEngineModel ModelDefinition { get; set; }

        /// <summary>
        /// Whether the model's auto-start timers were started for this instance.
        /// </summary>
        public bool AutoTimersHaveStarted { get; set; }

        /// <summary>
        /// The instance's property values, keyed by property name.
        /// </summary>
        public Dictionary<string, ModelPropertyObject> InstanceProperties { get; set; } = new Dictionary<string, ModelPropertyObject>();

        /// <summary>
        /// Values that replace instance properties for one rule execution, keyed by data collection
        /// and then by property name.
        /// </summary>
        public Dictionary<string, Dictionary<string, ModelPropertyObject>> InstancePropertyOverrides { get; set; } = new Dictionary<string, Dictionary<string, ModelPropertyObject>>();

        /// <summary>
        /// The model's event list definitions, keyed by name.
        /// </summary>
        public Dictionary<string, EventListDefinition> EventListDefinitions { get; set; } = new Dictionary<string, EventListDefinition>();

        /// <summary>
        /// The instance's events, keyed by event list name.
        /// </summary>
        public Dictionary<string, List<RulesEngineEvent>> EventLists { get; set; } = new Dictionary<string, List<RulesEngineEvent>>();

        /// <summary>
        /// The model's alert providers, keyed by name.
        /// </summary>
        public Dictionary<string, AlertProviderDefinition> AlertProviders { get; set; } = new Dictionary<string, AlertProviderDefinition>();

        /// <summary>
        /// The model's data collections, keyed by name.
        /// </summary>
        public Dictionary<string, DataCollection> DataCollectionDefinitions { get; set; } = new Dictionary<string, DataCollection>();

        /// <summary>
        /// The model's property anomaly detection settings, keyed by property name.
        /// </summary>
        public Dictionary<string, PropertyAnomalyDetectionDefinition> PropertyAnomalyDetectionDefinitions { get; set; } = new Dictionary<string, PropertyAnomalyDetectionDefinition>();

        /// <summary>
        /// The model's data collection anomaly detection settings, keyed by data collection name.
        /// </summary>
        public Dictionary<string, DataCollectionAnomalyDetectionDefinition> DataCollectionAnomalyDetectionDefinitions { get; set; } = new Dictionary<string, DataCollectionAnomalyDetectionDefinition>();

        /// <summary>
        /// The recent values of each property under anomaly detection, keyed by property name.
        /// </summary>
        public Dictionary<string, ManagedList<AnomalyDetectionDataPoint>> AnomalyDetectionDataPoints { get; set; } = new Dictionary<string, ManagedList<AnomalyDetectionDataPoint>>();

        /// <summary>
        /// The anomaly detector of each property under anomaly detection, keyed by property name.
        /// </summary>
        public Dictionary<string, AnomalyDetector> AnomalyDetectors { get; set; } = new Dictionary<string, AnomalyDetector>();

        /// <summary>
        /// Trend changes reported and not yet taken by <see cref="GetChangePoints"/>.
        /// </summary>
        public List<AnomalyDetails> CurrentChangePoints { get; set; } = new List<AnomalyDetails>();

        /// <summary>
        /// Data collection anomalies reported and not yet taken by <see cref="GetDataCollectionAnomalies"/>.
        /// </summary>
        public List<AnomalyDetails> CurrentDataCollectionAnomalies { get; set; } = new List<AnomalyDetails>();

        /// <summary>
        /// Data collection anomalies gathered over their collection's interval, keyed by data
        /// collection name.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentBag<AnomalyDetails>> AllDataCollectionAnomalies { get; set; } = new ConcurrentDictionary<string, ConcurrentBag<AnomalyDetails>>();
        #endregion

        #region Methods
        /// <summary>
        /// Returns the loaded definition of the named model, or null when none was loaded.
        /// </summary>
        /// <param name="modelName">The model name.</param>
        public static RulesEngineModel GetRulesEngineModelDefinition(string modelName)
        {
            return RulesEngineEnvironmentStatics.GetModelDefinition(modelName);
        }

        /// <summary>
        /// Sets the instance's identity and builds its state from the model definition: the
        /// initial property values (the built-in InstanceId and ModelName properties take the
        /// instance's own), the definitions keyed by name and one anomaly detector per property
        /// under anomaly detection.
        /// </summary>
        /// <param name="id">The identifier of the twin instance.</param>
        /// <param name="model">The model name.</param>
        public override void Init(string id, string model)
        {
            base.Init(id, model);
            ModelDefinition = GetRulesEngineModelDefinition(model) ?? throw new Exception($"The model definition for {model} could not be retrieved successfully.");

            InstanceProperties = ModelDefinition.InstanceProperties.ToDictionary(p => p.Name, p => p.InitialValue == null ?
                ModelPropertyObject.CreateNewPropertyObject(p.Type) : ModelPropertyObject.CreateNewPropertyObject(p.Type, p.InitialValue));
            if (InstanceProperties.ContainsKey(BuiltInPropertyNames.InstanceId))
            {
                InstanceProperties[BuiltInPropertyNames.InstanceId].Value = id;
            }
            if (InstanceProperties.ContainsKey(BuiltInPropertyNames.ModelName))
            {
                InstanceProperties[BuiltInPropertyNames.ModelName].Value = model;
            }

            EventListDefinitions = ModelDefinition.EventListDefinitions.ToDictionary(d => d.Name);
            EventLists = new Dictionary<string, List<RulesEngineEvent>>();
            AlertProviders = ModelDefinition.AlertProviders.ToDictionary(p => p.Name);
            DataCollectionDefinitions = ModelDefinition.DataCollectionDefinitions.ToDictionary(d => d.Name);
            PropertyAnomalyDetectionDefinitions = ModelDefinition.PropertyAnomalyDetectionDefinitions.ToDictionary(d => d.PropertyName);
            DataCollectionAnomalyDetectionDefinitions = ModelDefinition.DataCollectionAnomalyDetectionDefinitions.ToDictionary(d => d.DataCollectionName);
            AnomalyDetectors = ModelDefinition.PropertyAnomalyDetectionDefinitions.ToDictionary(d => d.PropertyName, d =>
                new AnomalyDetector(d.PropertyName, d.Size, d.SpikeDetectionEnabled, d.TrendDetectionEnabled, d.TrendDetectionThreshold, d.TrendDetectionTimeFrameInSeconds));
        }

        /// <summary>
        /// Takes the trend changes reported since the last call.
        /// </summary>
        public List<AnomalyDetails> GetChangePoints()
        {
            var changePoints = CurrentChangePoints.ToList();
            CurrentChangePoints.Clear();
            return changePoints;
        }

        /// <summary>
        /// Takes the data collection anomalies reported since the last call, plus one anomaly for
        /// each collection whose gathered anomalies span at least its interval (which empties that
        /// collection's gathering).
        /// </summary>
        public List<AnomalyDetails> GetDataCollectionAnomalies()
        {
            var anomalies = CurrentDataCollectionAnomalies.ToList();
            CurrentDataCollectionAnomalies.Clear();

            foreach (var kvp in AllDataCollectionAnomalies)
            {
                var gathered = kvp.Value.OrderBy(a => a.Timestamp).ToList();
                if (gathered.Count > 0 && DataCollectionAnomalyDetectionDefinitions.TryGetValue(kvp.Key, out var definition) &&
                    (gathered[gathered.Count - 1].Timestamp - gathered[0].Timestamp).TotalSeconds >= definition.IntervalInSeconds &&
                    AllDataCollectionAnomalies.TryRemove(kvp.Key, out _))
                {
                    var last = gathered[gathered.Count - 1];
                    anomalies.Add(new AnomalyDetails()
                    {
                        PropertyName = kvp.Key,
                        Type = AnomalyType.DataCollection,
                        Timestamp = last.Timestamp,
                        Value = last.Value,
                        Details = $"{gathered.Count} anomalies between {gathered[0].Timestamp:G} and {last.Timestamp:G}. Last: {last.Details}"
                    });
                }
            }

            return anomalies;
        }
        #endregion
    }
}
