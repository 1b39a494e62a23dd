using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Contains methods to serialize and deserialize log messages.
    /// </summary>
    public class LogMessageHelper
    {
        // Verify that the deserialization methods knows how to read
        // the binary format that was written by the serializer methods.
        internal static readonly byte MessageVersion = 1;
        /// <summary>
        /// The version byte and this code are the header checks done by the reader. Both sides must
        /// use the same values.
        /// </summary>
        internal static readonly ushort MessageCode = 0xA5A5;
        /// <summary>
        /// Timestamps are stored as whole seconds after the Unix epoch in UTC.
        /// </summary>
        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Serializes a log message to the specified stream.
        /// </summary>
        /// <param name="stream">The stream where the serialized bytes should be written.</param>
        /// <param name="obj">The log message object to serialize.</param>
        /// <exception cref="ArgumentException">Thrown if an invalid argument exception occurred.</exception>
        public static void Serialize(Stream stream, object obj)
        {
            // Only LogMessage is accepted. Any other object, including null, throws
            // ArgumentException.
            if (!(obj is LogMessage logMessage))
            {
                throw new ArgumentException("The logging message has unexpected data type.");
            }

            // NOTE!
            // Many IG tasks use different versions of this code.
            // If you change the serialization format/behaviour
            // then you must review all of their corresponding changes.

            BinaryWriter wrtr = new BinaryWriter(stream);
            // The header is 1 byte of version, 1 byte of severity and 2 bytes of code, written in
            // this order.
            wrtr.Write(MessageVersion);
            wrtr.Write((byte)logMessage.Severity);
            wrtr.Write(MessageCode);

            // The timestamp follows as whole seconds after the epoch, then the text length.
            wrtr.Write((uint)(logMessage.Timestamp.ToUniversalTime() - Epoch).TotalSeconds);

            // A null or empty text writes a zero length and no text bytes.
            // Encoding is UTF-8 without a BOM, and invalid characters throw instead of being
            // replaced.
            UTF8Encoding enc = new UTF8Encoding(false, true);
            byte[] text = string.IsNullOrEmpty(logMessage.Text) ? new byte[0] : enc.GetBytes(logMessage.Text);
            wrtr.Write((uint)text.Length);
            wrtr.Write(text);
        }
        
        /// <summary>
        /// Deserializes a number of log message objects from the provided stream.
        /// This stream is the concatenation of the serialized bytes for the object instances.
        /// </summary>
        /// <param name="stream">The stream containing the serialized data.</param>
        /// <returns>The deserialized log messages, if any.</returns>
        /// <exception cref="ProtocolViolationException">Thrown if violation of protocol exception occurred.</exception>
        public static IEnumerable<LogMessage> DeserializeMessages(Stream stream)
        {
            // A null or empty stream gives an empty sequence instead of an error.
            if (stream == null || stream.Length == 0)
            {
                return Enumerable.Empty<LogMessage>();
            }

            // pos counts the bytes consumed so far, and the loop runs until it reaches the stream
            // length. Every read below must add its size to pos.
            int pos = 0;
            byte[] buffer = new byte[4];

            LinkedList<LogMessage> messages = new LinkedList<LogMessage>();

            using (BinaryReader rdr = new BinaryReader(stream))
            {
                while (pos < stream.Length)
                {
                    LogMessage logMessage = new LogMessage();

                    // Protocol version
                    if (rdr.ReadByte() != MessageVersion)
                    {
                        // A wrong version byte aborts the whole batch. Messages already read are
                        // not returned.
                        throw new ProtocolViolationException("Unexpected version in log message header.");
                    }

                    pos += 1;
                    logMessage.Severity = (LogSeverity)stream.ReadByte();
                    pos += 1;

                    if (rdr.ReadUInt16() != MessageCode)
                    {
                        throw new ProtocolViolationException("Unexpected code in log message header.");
                    }

                    pos += 2;

                    uint seconds = rdr.ReadUInt32();
                    pos += 4;

                    // Example: a stored value of 60 gives 1970-01-01 00:01:00 UTC.
                    logMessage.Timestamp = Epoch.AddSeconds(seconds);

                    // This 4-byte field gives the text length in bytes. Zero leaves Text null.
                    uint textSpaceNeeded = rdr.ReadUInt32();
                    pos += 4;

                    if (textSpaceNeeded > 0)
                    {
                        buffer = new byte[textSpaceNeeded];
                        stream.Read(buffer, 0, (int)textSpaceNeeded);
                        pos += (int)textSpaceNeeded;

                        UTF8Encoding enc = new UTF8Encoding(false, true);
                        // Decoding is strict UTF-8, so malformed bytes throw.
                        logMessage.Text = enc.GetString(buffer);
                    }

                    messages.AddLast(logMessage);
                }
            }

            return messages;
        }

        /// <summary>
        /// Deserializes log message objects from the provided bytes.
        /// </summary>
        /// <param name="serializedMessages">Concatenation of serialized log messages.</param>
        /// <returns>The deserialized log messages, if any.</returns>
        public static IEnumerable<LogMessage> DeserializeMessages(byte[] serializedMessages)
        {
            if (serializedMessages == null || serializedMessages.Length == 0)
            {
                return Enumerable.Empty<LogMessage>();
            }
      
            // The reader disposes this memory stream when it finishes.
            return DeserializeMessages(new MemoryStream(serializedMessages));
        }

        /// <summary>
        /// Converts the MSFT Logging Extensions log level to a DigitalTwin LogSeverity.
        /// </summary>
        /// <param name="level">The log level to convert.</param>
        /// <returns>The matching log severity value.</returns>
        public static LogSeverity LogLevelToLogSeverity(LogLevel level)
        {
            // The two conversions are inverses for every named value. LogLevel.None pairs with
            // Debug, and LogLevel.Debug pairs with Verbose.
            switch (level)
            {
                case LogLevel.Critical:
                    return LogSeverity.Fatal;

                case LogLevel.Debug:
                    return LogSeverity.Verbose;

                case LogLevel.Error:
                    return LogSeverity.Error;

                case LogLevel.Information:
                    return LogSeverity.Info;

                case LogLevel.None:
                    return LogSeverity.Debug;

                case LogLevel.Warning:
                    return LogSeverity.Warn;

                // Levels not listed, such as Trace, map to Info.
                default:
                    return LogSeverity.Info;
            }
        }

        /// <summary>
        /// Converts a DigitalTwin LogSeverity to the MSFT Logging Extensions log level.
        /// </summary>
        /// <param name="severity">The severity to convert.</param>
        /// <returns>The matching log level value.</returns>
        public static LogLevel LogSeverityToLogLevel(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Fatal:
                    return LogLevel.Critical;

                case LogSeverity.Verbose:
                    return LogLevel.Debug;

                case LogSeverity.Error:
                    return LogLevel.Error;

                case LogSeverity.Info:
                    return LogLevel.Information;

                case LogSeverity.Debug:
                    return LogLevel.None;

                case LogSeverity.Warn:
                    return LogLevel.Warning;

                default:
                    return LogLevel.Information;
            }
        }
    }
}
