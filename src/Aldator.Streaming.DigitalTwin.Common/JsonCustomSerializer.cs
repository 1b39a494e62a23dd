/*
 * Writes and reads a value as JSON on a caller-owned stream. The leaveOpen flag on the
 * StreamWriter and StreamReader keeps that stream open after both are disposed.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Common
{
	public static class JsonCustomSerializer
	{
		/// <summary>
		/// Writes without a byte-order mark and throws on characters it cannot encode.
		/// </summary>
		private static readonly UTF8Encoding UTF8NoBom = new UTF8Encoding(false, true);

		public static void Serialize<T>(T obj, Stream stream)
		{
			using (var sw = new StreamWriter(stream, UTF8NoBom, 1024, true))
			using (var jtw = new JsonTextWriter(sw) { CloseOutput = false })
			{
				new JsonSerializer().Serialize(jtw, obj);
				jtw.Flush();
			}
		}

		public static void Serialize<T>(Stream stream, T obj)
		{
			Serialize(obj, stream);
		}

		public static T Deserialize<T>(Stream stream)
		{
			var serializer = new JsonSerializer();

			using (var sr = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
			using (var jtr = new JsonTextReader(sr) { CloseInput = false })
			{
				return serializer.Deserialize<T>(jtr);
			}
		}

	}
}
