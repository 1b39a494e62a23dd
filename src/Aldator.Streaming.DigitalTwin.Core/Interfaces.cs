using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Aldator.Streaming.DigitalTwin.Common;

namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// Creates message processors.
    /// </summary>
    /// <typeparam name="TMessageProcessor">The message processor type.</typeparam>
    public interface IMessageProcessorFactory<TMessageProcessor>
    {
        /// <summary>
        /// Returns the message processor.
        /// </summary>
        TMessageProcessor CreateMessageProcessor();
    }

    /// <summary>
    /// Gives the incoming messages of one call as typed objects.
    /// </summary>
    public interface IMessageListFactory
    {
        /// <summary>
        /// Returns the incoming messages as objects of the given type.
        /// </summary>
        /// <typeparam name="TMessage">The message type.</typeparam>
        IEnumerable<TMessage> GetIncomingMessageList<TMessage>();
    }

    /// <summary>
    /// Sends messages to twin instances.
    /// </summary>
    public interface IMessageSender
    {
        /// <summary>
        /// The identifier of the sending application.
        /// </summary>
        uint SourceAppId { get; }

        /// <summary>
        /// Sends serialized messages to a twin instance.
        /// </summary>
        SendingResult Send(string digitalTwinId, string messageInfo, IEnumerable<byte[]> messages);
    }

    /// <summary>
    /// Controls a running simulation from the rules of a twin.
    /// </summary>
    public interface ISimulationController
    {
        /// <summary>Delays the calling twin's next simulation step.</summary>
        SendingResult Delay(TimeSpan delay);

        /// <summary>Returns the simulation's time increment.</summary>
        TimeSpan GetSimulationTimeIncrement();

        /// <summary>Creates a twin instance from the given instance.</summary>
        SendingResult CreateTwin(string modelName, string twinId, object newInstance);

        /// <summary>Creates a twin instance from the persistence store.</summary>
        SendingResult CreateTwinFromPersistenceStore(string modelName, string twinId);

        /// <summary>Creates a twin instance from the persistence store, or from the default instance.</summary>
        SendingResult CreateTwinFromPersistenceStore(string modelName, string twinId, object defaultInstance);

        /// <summary>Deletes a twin instance.</summary>
        SendingResult DeleteTwin(string modelName, string twinId);

        /// <summary>Deletes the calling twin instance.</summary>
        SendingResult DeleteThisTwin();

        /// <summary>Emits a telemetry message to a model.</summary>
        SendingResult EmitTelemetry(string modelName, object message);
    }

    /// <summary>
    /// A persistence provider that rules can reach through the processing context.
    /// </summary>
    public interface IPersistenceProvider
    {
        /// <summary>Whether the provider is configured and initialized.</summary>
        bool IsActive { get; }

        /// <summary>The kind of provider.</summary>
        PersistenceProviderType ProviderType { get; }
    }

    /// <summary>
    /// Loads and saves twin state in an outside store.
    /// </summary>
    public interface IPersistenceStorage
    {
        /// <summary>Whether the storage is configured and initialized.</summary>
        bool IsActive { get; }

        /// <summary>How the store and the twins are kept in step.</summary>
        IntegrationPolicy Policy { get; }

        /// <summary>Initializes the storage.</summary>
        void Initialize<T>(T parameters);

        /// <summary>Loads data from the store.</summary>
        Task<R> LoadAsync<T, R>(T parameters);

        /// <summary>Saves data to the store.</summary>
        Task SaveAsync<P>(P dataToPersist);
    }

    /// <summary>
    /// Maps twin instances to and from the objects a store keeps.
    /// </summary>
    public interface IPersistenceSerializer
    {
        /// <summary>Builds the store's object of a twin instance.</summary>
        T SerializeToPersistenceDTO<T>(DigitalTwinBase rtdt, string modelId, string instanceId, PropertyInfo[] dtTypeProperties);

        /// <summary>Updates a twin instance from the store's object.</summary>
        void UpdateRTDTFromPersistenceDTO<T>(DigitalTwinBase rtdt, T persistenceDTO, PropertyInfo[] dtTypeProperties);
    }
}
