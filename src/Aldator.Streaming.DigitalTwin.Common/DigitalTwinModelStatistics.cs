using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The object returns statistics related to the current DigitalTwin Model.
    /// </summary>
    [JsonObject]
    [DataContract]
    public class DigitalTwinModelStatistics
    {
        /// <summary>
        /// The name of the DigitalTwin Model
        /// </summary>
        [Required]
        [JsonProperty(PropertyName = "name")]
        [DataMember(Name = "name")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Current status of the D igitalTwin Model registration
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        [DataMember(Name = "status")]
        public string? Status { get; set; }

        /// <summary>
        /// The Size of the all messages sent received by the DigitalTwin Model in bytes
        /// </summary>
        [JsonProperty(PropertyName = "averageSize")]
        [DataMember(Name = "averageSize")]
        public decimal? AverageSize { get; set; }


        /// <summary>
        /// The Number of Messages received by the DigitalTwin Model per second
        /// </summary>
        [JsonProperty(PropertyName = "messagesPerSecond")]
        [DataMember(Name = "messagesPerSecond")]
        public decimal? MessagesPerSecond { get; set; }

        /// <summary>
        /// The Total number of messages received by the DigitalTwin Model
        /// </summary>
        [JsonProperty(PropertyName = "totalMessages")]
        [DataMember(Name = "totalMessages")]
        public long? TotalMessages { get; set; }

        /// <summary>
        /// The total number of DigitalTwinInstances
        /// </summary>
        [JsonProperty(PropertyName = "totalInstances")]
        [DataMember(Name = "totalInstances")]
        public long? TotalInstances { get; set; }

        /// <summary>
        /// The total number of active DigitalTwinInstances
        /// </summary>
        [JsonProperty(PropertyName = "totalActiveInstances")]
        [DataMember(Name = "totalActiveInstances")]
        public long? TotalActiveInstances { get; set; }

        /// <summary>
        /// The average size of of total messages to be sent or received by the DigitalTwin Model in KB
        /// </summary>
        [JsonProperty(PropertyName = "averageMessageSize")]
        [DataMember(Name = "averageMessageSize")]
        public decimal? AverageMessageSize { get; set; }

        /// <summary>
        /// The total number of messages sent to Twins and DataSources
        /// </summary>
        [JsonProperty(PropertyName = "sendToTwinAndDatasourceRequests")]
        [DataMember(Name = "sendToTwinAndDatasourceRequests")]
        public long? NumberOfSendToTwinAndDatasourceRequests { get; set; }

        /// <summary>
        /// The Constructor to create the DigitalTwin Model Statistics Object
        /// </summary>
        /// <param name="name">The Name of the DigitalTwin Model</param>
        /// <param name="status">The status of the DigitalTwin Model</param>
        /// <param name="totalMessages">The Total Messages received</param>
        /// <param name="ams">The average size of of total messages to be sent or received by the DigitalTwin Model in KB</param>
        /// <param name="mps">The Number of Messages received by the DigitalTwin Model per second</param>
        /// <param name="avs">The Size of the all messages sent received by the DigitalTwin Model in bytes</param>
        /// <param name="totalDts">The total number of DigitalTwin Instances</param>
        /// <param name="totalActiveDts">The total number of active DigitalTwin Instances</param>
        /// <param name="sendToTwinAndDatasourceRequests">The total number of messages sent to Twins and DataSources</param>
        public DigitalTwinModelStatistics(
            string name,
            string status,
            long totalMessages,
            decimal? ams,
            decimal? mps,
            decimal? avs,
            long totalDts,
            long totalActiveDts,
            long sendToTwinAndDatasourceRequests)
        {
            // Name is the only field marked Required. The other properties are nullable, but this
            // constructor always fills them from its arguments.
            Name = name;
            Status = status;
            // The counters passed here are non-nullable longs, so a value built through this
            // constructor never serializes these counts as null.
            TotalMessages = totalMessages;
            // ams, mps and avs are assigned to differently named properties. ams sets
            // AverageMessageSize, described in KB. avs sets AverageSize, described in bytes. Keep
            // this mapping when reordering the arguments.
            AverageMessageSize = ams;
            MessagesPerSecond = mps;
            AverageSize = avs;
            TotalInstances = totalDts;
            TotalActiveInstances = totalActiveDts;
            NumberOfSendToTwinAndDatasourceRequests = sendToTwinAndDatasourceRequests;
        }
    }
}
