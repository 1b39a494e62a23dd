/*
 * Names the default persistence provider and its PersistenceProviderType, using the same "name"
 * and "type" keys for data-contract and Json.NET serialization. Both members are marked Required
 * for validation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.DigitalTwin.Common
{
	[DataContract]
	[JsonObject]

	public class DefaultPersistenceProvider
	{
		[DataMember(Name = "name")]
		[JsonProperty(PropertyName = "name")]
		[Required]
		public string Name { get; set; }

		[DataMember(Name = "type")]
		[JsonProperty(PropertyName = "type")]
		[Required]
		public PersistenceProviderType Type { get; set; }
	}
}
