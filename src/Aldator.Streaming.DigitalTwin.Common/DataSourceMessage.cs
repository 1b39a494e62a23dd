/*
 * Represents one device message, made of an instance id, a JSON payload and a timestamp, and
 * converts it to and from JSON. DeserializeMessages walks a byte buffer of framed records and
 * checks each header's version and code against LogMessageHelper. It turns each non-empty body
 * into a message whose timestamp is built from the header's seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Aldator.Streaming.DigitalTwin.Common
{
	[DataContract]
	public class DataSourceMessage
	{
		[DataMember(Name = "instanceId")]
		[Required]
		public string InstanceId { get; set; }

		[DataMember(Name = "payload")]
		[Required]
		public JObject Payload { get; set; }

		[DataMember(Name = "timestamp")]
		[Required]
		public DateTime Timestamp { get; set; } = DateTime.MinValue;

		public static string ToJson(DataSourceMessage obj)
		{
			var settings = new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() };
			return JsonConvert.SerializeObject(obj, settings);
		}

		public static DataSourceMessage FromJson(string jsonObject)
		{
			return JsonConvert.DeserializeObject<DataSourceMessage>(jsonObject);
		}

		public static IEnumerable<DataSourceMessage> DeserializeMessages(byte[] serverResult)
		{
			// An empty buffer returns an empty sequence; a null buffer makes Any throw
			// ArgumentNullException.
			if (!serverResult.Any())
			{
				return Enumerable.Empty<DataSourceMessage>();
			}

			var messages = new LinkedList<DataSourceMessage>();
			var totalBytesRead = 0;
			using (var memoryStream = new MemoryStream(serverResult))
			using (var reader = new BinaryReader(memoryStream))
			{
				// Each record has a 12-byte header (version byte, ignored byte, UInt16 code,
				// UInt32 seconds, UInt32 body size) followed by that many bytes of UTF-8 JSON.
				// totalBytesRead mirrors the stream position, so a record with a 20-byte body
				// advances it by 32.
				while (totalBytesRead < memoryStream.Length)
				{
					// Message version
					var messageVersion = reader.ReadByte();
					if (messageVersion != LogMessageHelper.MessageVersion)
					{
						throw new System.Net.ProtocolViolationException("Unexpected version in log message header.");
					}
					totalBytesRead += sizeof(byte);

					// Ignored
					var sender = reader.ReadByte();
					totalBytesRead += sizeof(byte);

					// Message code
					var messageCode = reader.ReadUInt16();
					if (messageCode != LogMessageHelper.MessageCode)
					{
						throw new System.Net.ProtocolViolationException("Unexpected code in log message header.");
					}
					totalBytesRead += sizeof(UInt16);

					// Time stamp seconds
					var seconds = reader.ReadUInt32();
					totalBytesRead += sizeof(UInt32);

					// Message size
					var size = reader.ReadUInt32();
					totalBytesRead += sizeof(UInt32);

					// A zero-size record uses only its header and adds no message.
					if (size > 0)
					{
						// Message payload
						var data = new byte[size];
						memoryStream.Read(data, 0, (int)size);
						totalBytesRead += (int)size;

						// Convert to DataSourceMessage
						var dataSourceMessage = JsonConvert.DeserializeObject<DataSourceMessage>(new UTF8Encoding(false, true).GetString(data));
						// Use middleware timestamp (not the device timestamp)
						dataSourceMessage.Timestamp = LogMessageHelper.Epoch.AddSeconds(seconds);
						messages.AddLast(dataSourceMessage);
					}
				}
			}
			return messages;
		}
	}
}
