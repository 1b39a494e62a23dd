using System.Collections.Concurrent;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The Processor Stats.
    /// </summary>
    public static class ProcessorStats
    {
        /// <summary>
        /// Represents the name of DigitalTwin.
        /// </summary>
        public static string EntityName;
        
        /// <summary>
        /// Represents the digital twins statuses.
        /// </summary>
        public static string Status;

        /// <summary>
        /// Represents the processors.
        /// </summary>
        public static ConcurrentDictionary<string, string> ObservedTwinKeys = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Gets the number of the message count.
        /// </summary>
        public static int MessageCount = 0;

        /// <summary>
        /// Gets the total messages size.
        /// </summary>
        public static long MessageSizeTotal = 0;

        /// <summary>
        /// Gets the total number of digital twins.
        /// </summary>
        public static long TotalDigitalTwinCount = 0;

        /// <summary>
        /// Gets the total number of active digital twin.
        /// </summary>
        public static long TotalActiveDigitalTwinCount = 0;

        /// <summary>
        /// Gets the total size of digital twins.
        /// </summary>
        public static long DigitalTwinSizeTotal = 0;

        /// <summary>
        /// Gets the total length number of the send to twin and data source queue length.
        /// </summary>
        public static long SendToTwinAndDatasourceQueueLength = 0;
    }
}
