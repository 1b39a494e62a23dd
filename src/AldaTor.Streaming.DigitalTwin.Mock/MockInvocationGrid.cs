using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    /// <summary>
    /// Represents a queued message.
    /// </summary>
    internal class QueuedMessage
    {
        /// <summary>
        /// Initializes an instance of the <see cref="QueuedMessage"/> class.
        /// </summary>
        public QueuedMessage()
        {}

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Date time of message.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Tracks the current status of targeted messages to the current digital twin instance.
    /// </summary>
    internal class TwinSourceMessageQueue
    {
        /// <summary>
        /// Starts at MinValue so every message counts as unacknowledged until the first
        /// AckReceivedMessages call.
        /// </summary>
        public DateTime DataSourceLastAckTimestamp = DateTime.MinValue;
        /// <summary>
        /// Gets or sets the list of messages queued between the acknowledgements from the twin
        /// </summary>
        public ConcurrentQueue<QueuedMessage> Queue { get; set; } = new ConcurrentQueue<QueuedMessage>();
    }

    /// <summary>
    /// Simulates an in memory invocation grid container for an instantiated digital twin.
    /// </summary>
    internal class MockInvocationGrid
    {
        public string DigitalTwinModel { get; set; }
        public string IgName { get; set; }
        public MockMessageObserver MockMessageObserver { get; set; }
        /// <summary>
        /// Only Unload changes this, and only to false.
        /// </summary>
        public bool IsLoaded { get; private set; } = false;

        // This will hold the messages sent from the datasource/clients
        // to the names digital twin instances - it is Key = DigitalTwinInstanceId, Value = Messages (not the dictionary)
        public ConcurrentDictionary<string, TwinSourceMessageQueue> DataSourceTargetedMessages = new ConcurrentDictionary<string, TwinSourceMessageQueue>();

        public object _synchObj = new object();
        public void Unload(bool removeInstances)
        {
            // Dropping the queued data-source messages first means Receive returns null for every
            // instance after an unload.
            DataSourceTargetedMessages.Clear();
            // removeInstances is passed on so the observer decides whether twin instances survive
            // the unload.
            MockMessageObserver.Cleanup(removeInstances);
            IsLoaded = false;
        }
    }
}
