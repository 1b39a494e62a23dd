using System;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// MessageProcessorFactory.
    /// </summary>
    /// <typeparam name="TMessageProcessor">TMessageProcessor type.</typeparam>
    public sealed class MessageProcessorFactory<TMessageProcessor> : IMessageProcessorFactory<TMessageProcessor>
    {
        /// <summary>
        /// Represents MessageProcessor instance.
        /// </summary>
        private TMessageProcessor _messageProcessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageProcessorFactory{TMessageProcessor}"/> class.
        /// </summary>
        public MessageProcessorFactory()
        {
            // Empty constructor added to be able to init fields before this constructor call.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageProcessorFactory{TMessageProcessor}"/> class.
        /// </summary>
        /// <param name="messageProcessor">Message processor instance.</param>
        public MessageProcessorFactory(TMessageProcessor messageProcessor)
        {
            _messageProcessor = messageProcessor;
        }

        /// <summary>
        /// Creates <see cref="IMessageProcessor"/> object.
        /// </summary>
        /// <returns>New <see cref="IMessageProcessor"/> instance.</returns>
        public TMessageProcessor CreateMessageProcessor()
        {
            // The processor is created once on first use and then reused. Every call returns the
            // same instance, not a new one.
            if (_messageProcessor == null)
            {
                // Creating the processor requires a public parameterless constructor and throws
                // otherwise. Concurrent first calls may each create one.
                _messageProcessor = Activator.CreateInstance<TMessageProcessor>();
            }

            return _messageProcessor;
        }
    }
}
