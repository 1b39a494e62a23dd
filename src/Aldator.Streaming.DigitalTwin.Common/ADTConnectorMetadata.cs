/*
 * Holds settings for a persistence connector that reaches an endpoint with tenant id, client id
 * and client secret, along with the inherited connector state, persistence interval and
 * integration policy. It converts them to and from JSON with Newtonsoft.Json. ToJson and FromJson
 * work on strings, while NCSerialize and NCDeserialize write to and read from a caller's stream
 * and leave it open.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Aldator.Streaming.DigitalTwin.Common
{
	[JsonObject]
	public sealed class ADTConnectorMetadata : PersistenceConnectorMetadata
	{

		[JsonProperty(PropertyName = "endpointUrl")]
		public Uri EndpointUrl { get; set; }

		[JsonProperty(PropertyName = "tenantId")]
		public string TenantId { get; set; }

		[JsonProperty(PropertyName = "clientId")]
		public string ClientId { get; set; }

		[JsonProperty(PropertyName = "clientSecret")]
		public string ClientSecret { get; set; }

		public ADTConnectorMetadata() { }

		/// <summary>
		/// Json.NET picks this constructor when deserializing; any JSON value that matches no
		/// parameter is assigned afterwards through the property setters.
		/// </summary>
		[JsonConstructor]
		public ADTConnectorMetadata(ConnectorState connectorState, Uri endpointUrl, string tenantId, string clientId, string clientSecret,
			IntegrationPolicy policy, int persistenceIntervalInMilliseconds) : base(connectorState)
		{
			EndpointUrl = endpointUrl;
			TenantId = tenantId;
			ClientId = clientId;
			ClientSecret = clientSecret;
			DigitalTwinIntegrationPolicy = policy;
			PersistenceIntervalMilliseconds = persistenceIntervalInMilliseconds;
		}

		/// <summary>
		/// Method that creates a JSON representation of given metadata object
		/// </summary>
		/// <param name="obj">Connector metadata object of any type</param>
		/// <returns>Serialized JSON</returns>
		public static string ToJson(ADTConnectorMetadata obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		/// <summary>
		/// Method that converts a JSON string into an ConnectorMetadata instance
		/// </summary>
		/// <param name="jsonObject">JSON string</param>
		/// <returns>Connector metadata object</returns>
		public static ADTConnectorMetadata FromJson(string jsonObject)
		{
			return JsonConvert.DeserializeObject<ADTConnectorMetadata>(jsonObject);
		}

		public static void NCSerialize(Stream outputStream, object obj)
		{
			// CloseOutput = false keeps the caller's stream open. Neither writer is disposed, so
			// Flush is what pushes the buffered text through the StreamWriter into the stream
			// before returning.
			var jtw = new JsonTextWriter(new StreamWriter(outputStream)) { CloseOutput = false };
			new JsonSerializer().Serialize(jtw, obj);
			jtw.Flush();
		}

		public static object NCDeserialize(Stream inputStream)
		{
			var jtr = new JsonTextReader(new StreamReader(inputStream)) { CloseInput = false };
			// The StreamReader is not disposed, so the input stream stays open; the result is an
			// ADTConnectorMetadata returned as object.
			return new JsonSerializer().Deserialize(jtr, typeof(ADTConnectorMetadata));
		}
	}
}
