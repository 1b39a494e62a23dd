/*
 * Delivers one batch of messages within the mock environment by looking up the target namespace's
 * MockInvocationGrid in the shared MockGridCollection, and throws when none is registered. When
 * the target grid id equals MockEnvironmentIGId, the batch is appended as text to that grid's
 * per-twin queue of data-source-targeted messages and Success is returned. Otherwise it is packed
 * as a JSON array and handed to the grid observer's MessageHandler, whose result is returned.
 * SourceAppId is a hash of the source namespace's UTF-8 bytes and is sent as the event's source.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Aldator.Streaming.DigitalTwin.Common;
using static Aldator.Streaming.DigitalTwin.Common.Toolbox;
using Aldator.Streaming.DigitalTwin.Core;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    internal sealed class MockMessageSender : IMessageSender
    {
        private uint _targetGridId;
        private string _targetNamespace;
        private string _sourceNamespace;

        /// <summary>
        /// _targetGridId stays 0 here, so Send takes the device branch only if MockEnvironmentIGId
        /// is 0.
        /// </summary>
        public MockMessageSender(string targetNamespace, string sourceNamespace)
        {
            _targetNamespace = targetNamespace;
            _sourceNamespace = sourceNamespace;
            SourceAppId = HashImpl.GetHash(Encoding.UTF8.GetBytes(sourceNamespace));
        }

        public MockMessageSender(uint targetGridId, string targetNamespace, string sourceNamespace)
        {
            _targetGridId = targetGridId;
            _targetNamespace = targetNamespace;
            _sourceNamespace = sourceNamespace;
            SourceAppId = HashImpl.GetHash(Encoding.UTF8.GetBytes(sourceNamespace));
        }

        public MockMessageSender(uint targetGridId, string sourceNamespace)
        {
            _targetGridId = targetGridId;
            // Without a target namespace, the messages go to the source's own grid, as device
            // messages do.
            _targetNamespace = sourceNamespace;
            _sourceNamespace = sourceNamespace;
            SourceAppId = HashImpl.GetHash(Encoding.UTF8.GetBytes(sourceNamespace));
        }

        public uint SourceAppId { get; }

        public SendingResult Send(string digitalTwinId, string messageInfo, IEnumerable<byte[]> messages)
        {
            SendingResult returnValue = SendingResult.Success;

            MockInvocationGrid mockGrid;
            // An unknown target namespace leaves mockGrid null, which ends in the exception below.
            MockEnvironmentBuilder.MockGridCollection.TryGetValue(_targetNamespace, out mockGrid);

            if (null != mockGrid)
            {
                // device related message
                if (_targetGridId == MockEnvironmentBuilder.MockEnvironmentIGId)
                {
                    TwinSourceMessageQueue msgQueue = null;
                    // The lookup, enqueue and store run under the grid's lock. Two sends for the
                    // same twin therefore cannot each create a queue and have one overwrite the
                    // other.
                    lock (mockGrid._synchObj)
                    {
                        if (!mockGrid.DataSourceTargetedMessages.TryGetValue(digitalTwinId, out msgQueue))
                        {
                            msgQueue = new TwinSourceMessageQueue();
                        }
                        foreach (var msg in messages)
                        {
                            // Each byte array is stored as UTF-8 text with a local-time timestamp.
                            msgQueue.Queue.Enqueue(new QueuedMessage() { Message = Encoding.UTF8.GetString(msg), Timestamp = DateTime.Now });
                        }
                        // For an existing twin this stores the same queue object again; for a new
                        // twin it adds the fresh queue.
                        mockGrid.DataSourceTargetedMessages.AddOrUpdate(digitalTwinId, msgQueue, (k, v) => { return msgQueue; });
                    }
                    returnValue = SendingResult.Success;
                }
                else
                {
                    // The observer's result becomes this call's result; the uint SourceAppId is
                    // cast to int for the event's Source.
                    returnValue = mockGrid.MockMessageObserver.MessageHandler(new EventInfoParameter() { Id = digitalTwinId, Model = _targetNamespace, Source = (int)SourceAppId }, MessageSenderService.PackAsJsonArray(messages));
                }
            }
            else
            {
                throw new Exception("Could not send message(s) to digital twin instance '" + digitalTwinId + "': failed to retrieve the corresponding MockInvocationGrid instance.");
            }

            return returnValue;
        }

        /// <summary>
        /// Only the batch overload is supported, so a single message must be sent as a one-item
        /// list.
        /// </summary>
        public SendingResult Send(string digitalTwinId, string messageInfo, byte[] message)
        {
            throw new NotSupportedException();
        }
    }
}
