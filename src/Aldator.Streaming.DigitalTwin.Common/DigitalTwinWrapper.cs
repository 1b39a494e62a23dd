using Aldator.Streaming.DigitalTwin.Core;
using System.Collections.Concurrent;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The Digital twin wrapper.
    /// </summary>
    public class DigitalTwinWrapper
    {
        /// <summary>
        /// The source namespace app id.
        /// </summary>
        public uint SourceNamespaceAppId { get; set; }

        /// <summary>
        /// Gets the digital twin instance.
        /// </summary>
        public DigitalTwinBase DigitalTwinInstance { get; }

        /// <summary>
        /// The instance size as json.
        /// </summary>
        public int InstanceSizeAsJson { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalTwinWrapper"/> class.
        /// </summary>
        /// <param name="dtInstance">The Digital Twin Instance.</param>
        /// <param name="sourceNamespaceAppId">The source namespace app id.</param>
        /// <param name="instanceSizeAsJson">The digital twin instance size as json.</param>
        public DigitalTwinWrapper(DigitalTwinBase dtInstance, uint sourceNamespaceAppId, int instanceSizeAsJson)
        {
            // The wrapped instance is fixed for the lifetime of the wrapper. The source app id and
            // the JSON size can be updated later.
            DigitalTwinInstance = dtInstance;
            SourceNamespaceAppId = sourceNamespaceAppId;
            // The JSON size is whatever the caller measured. This class does not recompute it when
            // the instance changes.
            InstanceSizeAsJson = instanceSizeAsJson;
        }
    }
}
