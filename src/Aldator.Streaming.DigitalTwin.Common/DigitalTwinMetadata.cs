/*
 * Records the CLR types used for a twin's message processor, model and messages, and writes or
 * reads any object as UTF-8 JSON on a stream.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace Aldator.Streaming.DigitalTwin.Common
{
	[Serializable]
	[JsonObject]
	public sealed class DigitalTwinMetadata
	{
		public Type MessageProcessorType { get; set; }

		public Type DigitalTwinType { get; set; }

		public Type MessageType { get; set; }

		public static void ToJson(Stream stream, object obj)
		{
			byte[] output = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
			stream.Write(output, 0, output.Length);
		}

		public static object FromJson(Stream stream)
		{
			// Reads Length bytes from the current position, so the stream must be seekable and at
			// its start. Without a type argument, Json.NET returns a JToken rather than a
			// DigitalTwinMetadata.
			byte[] input = new byte[stream.Length];
			stream.Read(input, 0, (int)stream.Length);
			return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(input));
		}
	}
}
