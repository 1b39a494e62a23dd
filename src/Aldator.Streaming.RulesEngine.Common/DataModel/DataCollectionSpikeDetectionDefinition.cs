/*
 * A serializable settings record for spike detection on one data collection, identified by Name
 * and DataCollectionName. It holds an on/off flag, a severity string, and the names of the alert
 * provider and event list definition to use. It carries no logic.
 */
using Newtonsoft.Json;
using Aldator.Streaming.DigitalTwin.Common;
using System;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    [Serializable]
    public class DataCollectionSpikeDetectionDefinition
    {
        public string Name { get; set; }
        public string SpikeAlertProviderName { get; set; }
        public string Severity { get; set; }
        public string EventListDefinitionName { get; set; }
        public bool SpikeDetectionEnabled { get; set; }
        public string DataCollectionName { get; set; }
    }
}
