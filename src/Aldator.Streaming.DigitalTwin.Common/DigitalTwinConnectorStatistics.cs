/*
 * Reports one connector's name, status, messages per second and average message size, with
 * matching JSON and data-contract names.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Common

{
    [JsonObject]
    [DataContract]
    public class DigitalTwinConnectorStatistics
    {
		[JsonProperty(PropertyName = "name")]
		[DataMember(Name="name")]
		[Required]
		public string Name { get; set; }
		[JsonProperty(PropertyName = "status")]
		[DataMember(Name="status")]
		public string Status { get; set; }
		[JsonProperty(PropertyName = "messagesPerSecond")]
		[DataMember(Name="messagesPerSecond")]
		public decimal? MessagesPerSecond { get; set; }
		[JsonProperty(PropertyName = "averageMessageSize")]
		[DataMember(Name="averageMessageSize")]
		public decimal? AverageMessageSize { get; set; }

		/// <summary>
		/// The two rates are decimal?, so either can be passed as null when no figure is available.
		/// </summary>
		public DigitalTwinConnectorStatistics(string name, string status, decimal? mps, decimal? ams)
		{
			Name = name;
			Status = status;
			MessagesPerSecond = mps;
			AverageMessageSize = ams;
		}

	}
}
