using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// Ties a data collection to a periodic anomaly detection run and to where its alerts go; every
    /// member is required and marked read-only.
    /// </summary>
    public class DataCollectionAnomalyDetectionDefinition
    {
        /// <summary>
        /// The name of the Data Collection to generate the anomaly detection definition from,
        /// The json properties are taken from the Data Collection
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string DataCollectionName { get; set; }

        /// <summary>
        /// The file name to save the anomaly detection configurations json
        /// For example: AnomalyDetection.json
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string FileName { get; set; }

        /// <summary>
        /// A mapping between the MachineLearning models to the the data collection's properties.
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public List<ColumnMapping> ColumnMappings { get; set; }

        /// <summary>
        /// Interval in seconds to run anomaly detection on the Data Analytics 
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public int IntervalInSeconds { get; set; }

        /// <summary>
        /// AlertProvider name
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string AlertProviderName { get; set; }

        /// <summary>
        /// Severity to write to the alert provider
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string Severity { get; set; }

        /// <summary>
        /// Event Name to write to the alert provider
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string EventListName { get; set; }
    }
}
