using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    /// <summary>
    /// Simulates end point methods (Send, Receive) for a digital twin instance.
    /// </summary>
    public class MockEndpoint
    {
        /// <summary>
        /// Initializes an instance of the <see cref="MockEndpoint"/> class.
        /// </summary>
        public MockEndpoint()
        { }

        /// <summary>
        /// Routes a message to a target digital twin instance directly in the same
        /// environment without going through a Streaming Grid messaging system.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The identifier for the target instance.</param>
        /// <param name="messages">The messages to be sent.</param>
        /// <returns>An instance of <c>SendingResult</c> indicating whether the call succeeded or not.</returns>
        public static SendingResult Send(string digitalTwinModel, string digitalTwinId, IEnumerable<byte[]> messages)
        {
            // The sender is bound to the model and a fixed mock grid name, so every send from this
            // helper goes through the same in-process grid rather than a real messaging system.
            MockMessageSender sender = new MockMessageSender(digitalTwinModel, MockEnvironmentBuilder.MockEnvironmentIGName);
            // The payload carries the target id, the model and the mock grid id; the grid id must
            // match MockEnvironmentBuilder.MockEnvironmentIGId so the mock grid accepts the call.
            string payload = MessageSenderService.JsonifyParameters(digitalTwinId, digitalTwinModel, 
                             MockEnvironmentBuilder.MockEnvironmentIGId);
            
            return sender.Send(digitalTwinId, payload, messages);
        }

        /// <summary>
        /// Returns a collection of string messages sent to the specified digital twin instance.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The Id of the digital twin instance.</param>
        /// <returns>An <c>IEnumerable<string></c> containing the messages.</returns>
        public static IEnumerable<string> Receive(string digitalTwinModel, string digitalTwinId)
        {
            // An unknown model leaves mockGrid null, and the method then returns null rather than
            // an empty sequence.
            MockEnvironmentBuilder.MockGridCollection.TryGetValue(digitalTwinModel, out MockInvocationGrid mockGrid);
            TwinSourceMessageQueue sourceQueue = null;

            if (mockGrid != null)
            {
                // An unknown instance id leaves sourceQueue null, so callers must handle a null
                // result as well as an empty one.
                mockGrid.DataSourceTargetedMessages?.TryGetValue(digitalTwinId, out sourceQueue);
            }

            // Only messages stamped at or after the last acknowledgement are returned; the query
            // is lazy, so it reads the queue and the ack time when enumerated, not when this
            // method returns.
            return sourceQueue?.Queue.Where(x => x.Timestamp >= sourceQueue.DataSourceLastAckTimestamp).Select(x => x.Message);
        }

        /// <summary>
        /// Returns a collection of string messages with their original timestamps sent to the specified digital twin instance.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The Id of the digital twin instance.</param>
        /// <returns>An <c>IEnumerable<Tuple<DateTime, string>></c> containing the messages with timestamps.</returns>
        public static IEnumerable<Tuple<DateTime, string>> ReceiveWithTimeStamps(string digitalTwinModel, string digitalTwinId)
        {
            MockEnvironmentBuilder.MockGridCollection.TryGetValue(digitalTwinModel, out MockInvocationGrid mockGrid);
            TwinSourceMessageQueue sourceQueue = null;

            if (mockGrid != null)
            {
                mockGrid.DataSourceTargetedMessages?.TryGetValue(digitalTwinId, out sourceQueue);
            }

            // Same filter as Receive, but each message keeps the timestamp it was queued with.
            return sourceQueue?.Queue.Where(x => x.Timestamp >= sourceQueue.DataSourceLastAckTimestamp).Select(x => new Tuple<DateTime, string>(x.Timestamp, x.Message));
        }

        /// <summary>
        /// Acknowledges receipt of all messages in the queue to the digital twin instance.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The Id of the digital twin instance.</param>
        public static void AckReceivedMessages(string digitalTwinModel, string digitalTwinId)
        {
            // An unknown model or instance makes this a no-op.
            MockEnvironmentBuilder.MockGridCollection.TryGetValue(digitalTwinModel, out MockInvocationGrid mockGrid);
            if (mockGrid != null)
            {
                TwinSourceMessageQueue sourceQueue = null;
                mockGrid.DataSourceTargetedMessages?.TryGetValue(digitalTwinId, out sourceQueue);

                if (sourceQueue != null)
                {
                    // Set time stamp for last ACK, then check if this time stamp can result in flushing other messages in the queue.
                    sourceQueue.DataSourceLastAckTimestamp = DateTime.Now;
                    // The queue is in arrival order, so the loop stops at the first message not
                    // older than the ack time; anything queued after that point stays for the next
                    // Receive.
                    while (sourceQueue.Queue.TryPeek(out QueuedMessage result))
                    {
                        // Strictly older only: a message stamped exactly at the ack time is kept
                        // and still returned by Receive, which uses >=.
                        if (result.Timestamp < sourceQueue.DataSourceLastAckTimestamp)
                        {
                            sourceQueue.Queue.TryDequeue(out result);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Routes a single message to the digital twin instance directly in the same
        /// environment without going through a Streaming Grid messaging system.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The identifier of the target instance.</param>
        /// <param name="message">The serialized message bytes.</param>
        /// <returns>An instance of <c>SendingResult</c> indicating whether the call succeeded or not.</returns>
        public static SendingResult Send(string digitalTwinModel, string digitalTwinId, byte[] message)
        {
            // Wraps the single message in a one-item list so all overloads share one send path.
            return Send(digitalTwinModel, digitalTwinId, new List<byte[]> { message });
        }

        /// <summary>
        /// Routes a string message to the target digital twin instance directly in the same
        /// environment without going through a Streaming Grid messaging system.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The identifier of the target instance.</param>
        /// <param name="message">A string message.</param> 
        /// <returns>An instance of <c>SendingResult</c> indicating whether the call succeeded or not.</returns>
        public static SendingResult Send(string digitalTwinModel, string digitalTwinId, string message)
        {
            // Strings are sent as UTF-8 bytes.
            return Send(digitalTwinModel, digitalTwinId, new List<byte[]> { System.Text.Encoding.UTF8.GetBytes(message) });
        }
    }
}
