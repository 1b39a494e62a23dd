using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Aldator.Streaming.DigitalTwin.Common
{
	/// <summary>
	/// Base class for all Connector metadata
	/// </summary>
	public class ConnectorMetadata
    {
		/// <summary>
		/// Get the current state of the connector
		/// </summary>
		[JsonProperty(PropertyName = "connectorState")]
		public ConnectorState ConnectorState { get; set; }

		public ConnectorMetadata() { }

		[JsonConstructor]
		public ConnectorMetadata(ConnectorState connectorState)
		{
			ConnectorState = connectorState;
		}

		/// <summary>
		/// A convenience method to convert the ConnectorState property into a string.
		/// </summary>
		/// <returns></returns>
		public string GetConnectorStateAsString()
        {
			// ConnectorState is tested as a bit set. Started without Enabled reports "Disabled",
			// and any state lacking Started reports "Stopped" whatever other bits are set.
			if ((ConnectorState & ConnectorState.Started) != 0x00)
			{
				if ((ConnectorState & ConnectorState.Enabled) != 0x00)
				{
					return "Running";
				}
				else
				{
					return "Disabled";
				}
			}
			else
			{
				return "Stopped";
			}
		}

		/// <summary>
		/// Method that creates a JSON representation of given metadata object
		/// </summary>
		/// <param name="obj">Connector metadata object of any type</param>
		/// <returns>Serialized JSON</returns>
		public static string ToJson(ConnectorMetadata obj)
		{
			// Serializes with the runtime type, so a derived metadata object keeps its extra
			// properties in the output.
			return JsonConvert.SerializeObject(obj);
		}

		/// <summary>
		/// Method that converts a JSON string into an ConnectorMetadata instance
		/// </summary>
		/// <param name="jsonObject">JSON string</param>
		/// <returns>Connector metadata object</returns>
		public static ConnectorMetadata FromJson(string jsonObject)
		{
			// Always builds the base type, so properties of derived metadata in the JSON are
			// dropped.
			return JsonConvert.DeserializeObject<ConnectorMetadata>(jsonObject);
		}

		/// <summary>
		/// Method that serializes given object to JSON byte array
		/// </summary>
		/// <param name="stream">Output stream for writing serialized data</param>
		/// <param name="obj">The object to serialize</param>
		public static void SerializeToByteArrayUsingJson(Stream stream, object obj)
		{
			byte[] output = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
			stream.Write(output, 0, output.Length);
		}

		/// <summary>
		/// Method that deserializes given object from JSON byte array
		/// </summary>
		/// <param name="stream">Input byte stream containing serialized form of object</param>
		/// <returns></returns>
		public static object DeserializeFromByteArrayUsingJson(Stream stream)
		{
			// Needs a seekable stream with its position at zero, since the buffer is sized from
			// Length and a single Read call fills it.
			byte[] input = new byte[stream.Length];
			stream.Read(input, 0, (int)stream.Length);
			// With no target type the result is a Json.NET token such as a JObject, not a
			// ConnectorMetadata.
			return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(input));
		}
	}

	/// <summary>
	/// Connector metadata that adds a persistence interval and an integration policy to the base
	/// connector state.
	/// </summary>
	public class PersistenceConnectorMetadata : ConnectorMetadata
	{
		public PersistenceConnectorMetadata()
		{ }

		public PersistenceConnectorMetadata(ConnectorState connectorState) : base(connectorState)
		{ }

		[JsonProperty(PropertyName = "persistenceIntervalMilliseconds")]
		public int PersistenceIntervalMilliseconds { get; set; }

		/// <summary>
		/// The ‘get request replies’ response strategy of the DT.
		/// </summary>
		[JsonProperty(PropertyName = "persistenceIntegrationPolicy")]
		public IntegrationPolicy DigitalTwinIntegrationPolicy { get; set; }

		/// <summary>
		/// Serializes an object ‘obj’ to a JSON object and writes it to the output ‘stream’.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="obj">The object which need to be serialized</param>
		/// <param name="stream">The output object to which serialized object is written</param>
		public static void SCSerialize<T>(T obj, Stream stream)
		{
			// The encoder writes no byte order mark and does not throw on invalid characters. The
			// final true on the writer leaves the caller's stream open after disposal.
			var encoding = new UTF8Encoding(false, false);
			using (var sw = new StreamWriter(stream, encoding, 1024, true))
			using (var jtw = new JsonTextWriter(sw))
			{
				new JsonSerializer().Serialize(jtw, obj);
				// Flushing before disposal pushes the buffered JSON into the caller's stream.
				jtw.Flush();
			}
		}

		/// <summary>
		/// Deserializes a JSON object from the input 'stream'.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="stream">The stream from which the object should be deserialized</param>
		/// <returns>The deserialized object</returns>
		public static T SCDeserialize<T>(Stream stream)
		{
			var encoding = new UTF8Encoding(false, false);
			using (var sr = new StreamReader(stream, encoding, false, 1024, true))
			using (var jtr = new JsonTextReader(sr))
			{
				return new JsonSerializer().Deserialize<T>(jtr);
			}
		}

	}

	/// <summary>
	/// This is the configuration used with UI to configure the Agent/Twins via PUT
	/// NOTE: All properties are optional. If not specified then the default configuration is used.
	///       assembly-name, model-type, message-processor-type, message-content-type are recommended together for custom configuration
	/// </summary>
	[Serializable]
	[JsonObject]
	public sealed class DigitalTwinConfiguration
	{
#pragma warning disable CA2227
		/// <summary>
		/// When the list is empty, ShouldSerializeAlertProviders leaves it out of the output.
		/// </summary>
		[JsonProperty("alertProviders", NullValueHandling = NullValueHandling.Ignore)]
		public List<AlertProviderDefinition> AlertProviders { get; set; } = new List<AlertProviderDefinition>();
#pragma warning restore CA2227


        [JsonProperty("assemblyName")]
		public string AssemblyName { get; set; }

		[JsonProperty("modelType")]
		public string ModelType { get; set; }

		[JsonProperty("messageProcessorType")]
		public string MessageProcessorType { get; set; }

		[JsonProperty("messageType")]
		public string MessageType { get; set; }

		[JsonProperty("azureDigitalTwinModelName")]
		public string AzureDigitalTwinModelName { get; set; }

		/// <summary>
		/// Persistence stays on unless the JSON gives false explicitly.
		/// </summary>
		[JsonProperty("EnablePersistence")]
		public bool EnablePersistence { get; set; } = true;


		[JsonProperty("PersistenceProvider")]
		public string PersistenceProviderName { get; set; }


		/// <summary>
		/// Determine if AlertProviders property should be serialized. 
		/// Used by json.net serializer when called 'SerializeObject'
		/// </summary>
		/// <returns></returns>
		public bool ShouldSerializeAlertProviders()
		{
			// Json.NET finds this method by its ShouldSerialize prefix. It throws if
			// AlertProviders has been set to null.
			return AlertProviders.Count > 0;
		}

		public static void ToJson(Stream stream, DigitalTwinConfiguration obj)
		{
			byte[] output = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
			stream.Write(output, 0, output.Length);
		}

		public static DigitalTwinConfiguration FromJson(Stream stream)
		{
			// Reads the whole stream in one call, so it expects a seekable stream positioned at
			// zero.
			byte[] input = new byte[stream.Length];
			stream.Read(input, 0, (int)stream.Length);
			return JsonConvert.DeserializeObject<DigitalTwinConfiguration>(Encoding.UTF8.GetString(input));
		}
	}
}
