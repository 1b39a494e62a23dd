using Aldator.Streaming.DigitalTwin.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Aldator.Streaming.DigitalTwin.Common
{
	/// <summary>
	/// Default JSON (de)serializer to be used for serializing and deserializing digital twin instances.
	/// </summary>
	[Serializable]
	public class TwinInstanceSerializer
	{
		/// <summary>
		/// Declared twin type, passed to Json.NET for both serialization and deserialization.
		/// </summary>
		Type _dtType;

		/// <summary>
		/// Ctor
		/// </summary>
		public TwinInstanceSerializer(Type dtType)
		{
			_dtType = dtType;
		}

		/// <summary>
		/// Serialize method. Right now assumes the obj is a digital twin wrapper (not just digital twin) - the 
		/// reason for this is that we use the wrapper to store metadata
		/// header 8 bytes: 4 for source appid, 4 for length of message after header
		/// </summary>
		/// <param name="stream">Output stream for writing serialized data</param>
		/// <param name="obj">The object to serialize</param>
 		public void Serialize(Stream stream, object obj)
		{
			var dtw = obj as DigitalTwinWrapper;
			if (dtw == null)
				throw new ArgumentException("Object is not a DigitalTwinWrapper instance", nameof(obj));
			int originalDigitalTwinSizeAsJson = dtw.InstanceSizeAsJson;

			// header - 8 bytes set to zero upfront, handle source namespace appid, set size after serialization done
			var binaryWriter = new BinaryWriter(stream);
			var streamWriter = new StreamWriter(stream);
			binaryWriter.Write(BitConverter.GetBytes(dtw.SourceNamespaceAppId)); // assumes 4 bytes
			binaryWriter.Write(new byte[4]); // next 4 bytes should be message size (set size after serialization is done)

			var jsonTextWriter = new JsonTextWriter(streamWriter) { CloseOutput = false };
			new JsonSerializer().Serialize(jsonTextWriter, dtw.DigitalTwinInstance, _dtType);
			jsonTextWriter.Flush();

			// The length arithmetic assumes the stream started at position 0. A wrapper written at
			// offset 100 gives a wrong length, and the header patch at position 4 lands in the
			// wrong place.
			int dtLen = (int)stream.Position - 8;
			stream.Position = 4;
			binaryWriter.Write(BitConverter.GetBytes(dtLen)); // 4 bytes

			stream.Position = stream.Length;
			// Adjusts the running total by the change in this instance's JSON size, e.g. 300 to
			// 340 adds 40.
			Interlocked.Add(ref ProcessorStats.DigitalTwinSizeTotal, dtLen - originalDigitalTwinSizeAsJson);
			dtw.InstanceSizeAsJson = dtLen;

		}
		/// <summary>
		/// Serialize method with the argument order swapped; forwards to <see cref="Serialize(Stream, object)"/>.
		/// </summary>
		/// <param name="obj">The digital twin wrapper to serialize</param>
		/// <param name="stream">Output stream to serialize the object to</param>
		public void Serialize(object obj, Stream stream)
        {
			Serialize(stream, obj);
		}

		/// <summary>
		/// Serialize method. Right now assumes the obj is a digital twin wrapper (not just digital twin) - the 
		/// reason for this is that we use the wrapper to store metadata
		/// header 8 bytes: 4 for source appid, 4 for length of message after header
		/// </summary>
		/// <param name="stream">Output stream for writing serialized data</param>
		/// <param name="obj">The object to serialize</param>
		public void SerializeNew(Stream stream, object obj)
		{
			var dtw = obj as DigitalTwinWrapper;
			if (dtw == null)
				throw new ArgumentException("Object is not a DigitalTwinWrapper instance", nameof(obj));
			int originalDigitalTwinSizeAsJson = dtw.InstanceSizeAsJson;

			var serializer = new JsonSerializer();

			// The true arguments leave the caller's stream open when these writers are disposed.
			using (var binaryWriter = new BinaryWriter(stream, Encoding.UTF8, true))
			using (var streamWriter = new StreamWriter(stream, Encoding.UTF8, 1024, true))
			using (var jsonTextWriter = new JsonTextWriter(streamWriter))
			{
				// header - 8 bytes set to zero upfront, handle source namespace appid, set size after serialization done
				binaryWriter.Write(BitConverter.GetBytes(dtw.SourceNamespaceAppId)); // assumes 4 bytes
				binaryWriter.Write(new byte[4]); // next 4 bytes should be message size (set size after serialization is done)

				serializer.Serialize(jsonTextWriter, dtw.DigitalTwinInstance, _dtType);
				jsonTextWriter.Flush();

				// Length of the JSON body only: the stream position minus the 8 header bytes.
				int dtLen = (int)stream.Position - 8;
				stream.Position = 4;
				binaryWriter.Write(BitConverter.GetBytes(dtLen)); // 4 bytes

				// Moves back to the end so that later writes append after the body.
				stream.Position = stream.Length;
				Interlocked.Add(ref ProcessorStats.DigitalTwinSizeTotal, dtLen - originalDigitalTwinSizeAsJson);
				dtw.InstanceSizeAsJson = dtLen;
			}
		}

		/// <summary>
		/// Handles Deserialization. Reads the 8 byte header and the JSON body and
		/// generates a DigitalTwinWrapper
		/// </summary>
		/// <param name="stream">Input stream containing serialized object</param>
		/// <returns>Deserialized object; declared type is DigitalTwinWrapper</returns>
		public object Deserialize(Stream stream)
		{
			var serializer = new JsonSerializer();

			// The BinaryReader must not read past the header. The StreamReader then sees only the
			// JSON that follows.
			using (var binaryReader = new BinaryReader(stream, Encoding.UTF8, true))
			using (var streamReader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
			using (var jsonTextReader = new JsonTextReader(streamReader))
			{

				// first 4 bytes are source appid, next 4 are the message size after header
				uint sourceNamespaceAppId = BitConverter.ToUInt32(binaryReader.ReadBytes(4),0);
				// The stored size is passed to the wrapper so that later serializations can
				// compute the size change.
				int serializedObjectSize = BitConverter.ToInt32(binaryReader.ReadBytes(4), 0);
				// The result is null if the JSON does not produce a DigitalTwinBase.
				DigitalTwinBase dtBase = serializer.Deserialize(jsonTextReader, _dtType) as DigitalTwinBase;

				return new DigitalTwinWrapper(dtBase, sourceNamespaceAppId, serializedObjectSize);
			}
		}
	}
}
