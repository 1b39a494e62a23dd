/*
 * Describes one alert provider by type, name, url, keys and entity id, using camel-case JSON
 * names. Callers can read, set or clear any public property by name through reflection. Name
 * lookups ignore case and throw KeyNotFoundException when no property matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Common
{
	[Serializable]
	public class AlertProviderDefinition
	{
		[JsonProperty(PropertyName = "alertProviderType")]
		public string AlertProviderType { get; set; }
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }
		[JsonProperty(PropertyName = "url")]

		public string Url { get; set; }
		[JsonProperty(PropertyName = "integrationKey")]
		public string IntegrationKey { get; set; }
		[JsonProperty(PropertyName = "routingKey")]
		public string RoutingKey { get; set; }
		[JsonProperty(PropertyName = "entityId")]
		public string EntityId { get; set; }


		public string LookupPropertyByName(string propertyName)
		{
			// Searches every public instance property of the runtime type, so a subclass's
			// properties are reachable too; for example "routingkey" finds RoutingKey. A null
			// property value comes back as null.
			var property = this.GetType().GetProperties().FirstOrDefault((PropertyInfo p) => { return string.Compare(p.Name, propertyName, true) == 0; });

			if (property == null)
			{
				throw new KeyNotFoundException($"There is no supported property named {propertyName}");
			}

			return property.GetValue(this)?.ToString();
		}

		/// <summary>
		/// Copies all six string properties one by one; the argument must not be null.
		/// </summary>
		public void CopyFromOtherProvider(AlertProviderDefinition providerDefinition)
		{
			this.Name = providerDefinition.Name;
			this.AlertProviderType = providerDefinition.AlertProviderType;
			this.Url = providerDefinition.Url;
			this.EntityId = providerDefinition.EntityId;
			this.RoutingKey = providerDefinition.RoutingKey;
			this.IntegrationKey = providerDefinition.IntegrationKey;
		}

		public void ResetPropertyByName(string propertyName)
		{
			this.SetPropertyByName(propertyName, null);
		}

		public void SetPropertyByName(string propertyName, string newValue)
		{
			var property = this.GetType().GetProperties().FirstOrDefault((PropertyInfo p) => { return string.Compare(p.Name, propertyName, true) == 0; });

			if (property == null)
			{
				throw new KeyNotFoundException($"There is no supported property named {propertyName}");
			}

			// ResetPropertyByName reaches this with null, which clears the property.
			property.SetValue(this, newValue);
		}
	}
}
