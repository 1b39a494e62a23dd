using System.Collections.Generic;

namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// An alert to send to an alert provider.
    /// </summary>
    public class AlertMessage
    {
        /// <summary>
        /// The alert's title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The alert's text.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The alert's severity.
        /// </summary>
        public string Severity { get; set; }

        /// <summary>
        /// Properties of the twin instance sent along with the alert.
        /// </summary>
        public Dictionary<string, string> OptionalTwinInstanceProperties { get; set; } = new Dictionary<string, string>();
    }
}
