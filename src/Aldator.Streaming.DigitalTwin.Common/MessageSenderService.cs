using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Aldator.Streaming.DigitalTwin.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// MessageSenderService.
    /// </summary>
    public abstract class MessageSenderService
    {
        /// <summary>
        /// The log category.
        /// </summary>
        protected static readonly string LogCategory = $"Aldator.Streaming.DigitalTwin.Messaging.{nameof(MessageSenderService)}";

        /// <summary>
        /// The target namespace for MessageSenderObject
        /// </summary>
        private ConcurrentDictionary<string, IMessageSender> _targetNamespaces = new ConcurrentDictionary<string, Core.IMessageSender>();

        /// <summary>
        /// The Logger Service
        /// </summary>
        protected ILogger _logger = NullLogger.Instance;

        /// <summary>
        /// Create a message sender.
        /// </summary>
        /// <param name="targetDigitalTwinModel">The target digital twin model.</param>
        /// <returns>The message sender loaded in memory.</returns>
        public abstract IMessageSender CreateMessageSender(string targetDigitalTwinModel);

        /// <summary>
        /// Sends the collection of messages to the target digital twin.
        /// </summary>
        /// <param name="digitalTwinModel">The digital twin model name.</param>
        /// <param name="digitalTwinId">The digital twin id.</param>
        /// <param name="messages">The collection of messages.</param>
        /// <returns>The result of the messages being sent.</returns>
        public SendingResult Send(string digitalTwinModel, string digitalTwinId, IEnumerable<byte[]> messages)
        {
            SendingResult result = SendingResult.Success;
            try
            {
                // One sender is cached per model name. A model is created by CreateMessageSender
                // the first time it is seen and reused after that.
                var sender = _targetNamespaces.GetOrAdd(digitalTwinModel, ns => CreateMessageSender(ns));

                // The parameter JSON names the target id and model, and gives the sender's
                // SourceAppId as Source.
                sender.Send(digitalTwinId, JsonifyParameters(digitalTwinId, digitalTwinModel, sender.SourceAppId), messages);
            }
            catch (Exception exception)
            {
                // Failures are logged and reported as SendingResult.Error. Exceptions never leave
                // this method.
                _logger.LogError("Exception occurred during the MessageSender.Send() method: {exception}", Toolbox.GetNestedExceptionList(exception));
                result = SendingResult.Error;
            }

            return result;
        }

        /// <summary>
        /// Jsonify the Twin parameters.
        /// </summary>
        /// <param name="dtId">The digital twin id.</param>
        /// <param name="dtModel">The digital twin model name.</param>
        /// <param name="source">The source digital twin model index.</param>
        /// <returns>The string that represents the messages then jsonified.</returns>
        public static string JsonifyParameters(string dtId, string dtModel, uint source)
        {
            EventInfoParameter param = new EventInfoParameter
            {
                Id = dtId,
                Model = dtModel,
                Source = (int)source
            };

            // Verb is not set here, so the JSON contains "Verb":null under default settings.
            return JsonConvert.SerializeObject(param);
        }

        /// <summary>
        /// To Jsonify the twin.
        /// </summary>
        /// <param name="dtId">The Digital Twin Id.</param>
        /// <param name="dtModel">The Digital Twin Model.</param>
        /// <param name="source">The Source digital twin index.</param>
        /// <param name="verb">The verb of the message.</param>
        /// <returns>The string that represents the messages then jsonified.</returns>
        public static string JsonifyParameters(string dtId, string dtModel, uint source, string verb)
        {
            EventInfoParameter param = new EventInfoParameter
            {
                Id = dtId,
                Model = dtModel,
                Source = (int)source,
                Verb = verb
            };

            return JsonConvert.SerializeObject(param);
        }

        /// <summary>
        /// The Pack as JSON Array.
        /// </summary>
        /// <param name="messages">The messages to pack.</param>
        /// <returns>the packed bytes.</returns>
        public static byte[] PackAsJsonArray(IEnumerable<byte[]> messages)
        {
            // Each message must already be a complete JSON value. The bytes are copied unchanged
            // between the brackets and commas.
            byte[] packedMessage;

            using (var writer = new BinaryWriter(new MemoryStream()))
            {
                bool firstIteration = true;

                // begin array
                writer.Write((byte)'[');

                // No messages yields "[]". Two messages a and b yield "[a,b]".
                foreach (var msg in messages)
                {
                    if (!firstIteration)
                    {
                        writer.Write((byte)',');
                    }

                    writer.Write(msg);

                    if (firstIteration)
                    {
                        firstIteration = false;
                    }
                }

                // end array
                writer.Write((byte)']');

                // The whole memory stream is converted after the closing bracket is written.
                packedMessage = Toolbox.StreamToBytes(writer.BaseStream);
            }

            return packedMessage;
        }
    }
}
