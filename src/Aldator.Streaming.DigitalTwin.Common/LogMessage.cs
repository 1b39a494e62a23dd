using System;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Log messages are collected in instances of this class.
    /// </summary>
    [Serializable]
    public class LogMessage
    {
        /// <summary>
        /// The severity of the message.
        /// </summary>
        public LogSeverity Severity { get; set; }

        /// <summary>
        /// The timestamp of when the message was created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The message.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        /// Converts the message to a printable string.
        /// </summary>
        /// <returns>String representation of the message.</returns>
        public override string ToString()
        {
            // The timestamp is converted to local time and uses the "G" pattern of the current
            // culture, so the text differs between machines.
            return $"{Timestamp.ToLocalTime():G} [{Severity}]: {Text}";
        }
    }
}
