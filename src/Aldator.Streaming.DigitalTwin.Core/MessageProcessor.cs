using System;
using System.Collections.Generic;

namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// Processes the incoming messages of a twin instance; the hosting environment calls it.
    /// </summary>
    public abstract class MessageProcessor
    {
        /// <summary>
        /// Processes the incoming messages that the factory gives for the twin instance.
        /// </summary>
        /// <param name="context">The processing context.</param>
        /// <param name="digitalTwin">The twin instance.</param>
        /// <param name="messageListFactory">Gives the incoming messages.</param>
        /// <returns>Whether the instance state is to be stored.</returns>
        public abstract ProcessingResult ProcessMessages(ProcessingContext context, DigitalTwinBase digitalTwin, IMessageListFactory messageListFactory);
    }

    /// <summary>
    /// Processes typed messages for a typed twin instance.
    /// </summary>
    /// <typeparam name="TDigitalTwin">The twin type.</typeparam>
    /// <typeparam name="TMessage">The message type.</typeparam>
    public abstract class MessageProcessor<TDigitalTwin, TMessage> : MessageProcessor where TDigitalTwin : DigitalTwinBase
    {
        /// <summary>
        /// Processes the incoming messages for the twin instance.
        /// </summary>
        /// <param name="context">The processing context.</param>
        /// <param name="digitalTwin">The twin instance.</param>
        /// <param name="newMessages">The incoming messages.</param>
        /// <returns>Whether the instance state is to be stored.</returns>
        public abstract ProcessingResult ProcessMessages(ProcessingContext context, TDigitalTwin digitalTwin, IEnumerable<TMessage> newMessages);

        /// <inheritdoc/>
        public override ProcessingResult ProcessMessages(ProcessingContext context, DigitalTwinBase digitalTwin, IMessageListFactory messageListFactory)
        {
            return ProcessMessages(context, (TDigitalTwin)digitalTwin, messageListFactory.GetIncomingMessageList<TMessage>());
        }
    }

    /// <summary>
    /// Runs a simulation step for a typed twin instance.
    /// </summary>
    /// <typeparam name="TDigitalTwin">The twin type.</typeparam>
    public abstract class SimulationProcessor<TDigitalTwin> where TDigitalTwin : DigitalTwinBase
    {
        /// <summary>
        /// Runs one simulation step for the twin instance.
        /// </summary>
        /// <param name="context">The processing context.</param>
        /// <param name="digitalTwin">The twin instance.</param>
        /// <param name="currentTime">The simulation time of the step.</param>
        /// <returns>Whether the instance state is to be stored.</returns>
        public abstract ProcessingResult ProcessModel(ProcessingContext context, TDigitalTwin digitalTwin, DateTimeOffset currentTime);
    }
}
