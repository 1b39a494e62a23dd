using System;

namespace Aldator.Streaming.DigitalTwin.Common
{
    public static class Constants
    {
		/// <summary>
		/// The namespace(s) for Digital Twin Statistics objects maintained in the "TimerMetadata" named cache.
		/// The statistics for a twin instance are are stored with the same object key as the twin in the 
		/// namespace all for that twin (twin type).  But there will be no TTL.
		/// </summary>
		public static readonly string StatsMetadataNamespace = "__aldator_stats_metadata";

		/// <summary>
		/// The namespace(s) object synchronization metadata maintained in the "TimerMetadata" named cache.
		/// The synchronization object for a twin instance is stored with the same object key as the twin in the 
		/// namespace all for that twin (twin type).  But there will be no TTL.
		/// </summary>
		public static readonly string StatsMetadataSyncObjectNamespace = "__aldator_stats_metadata_sync";

		/// <summary>
		/// The key used to store the metadata in the statistics namespace.
		/// </summary>
		public static readonly string StatsMetadataKey = "__stats_metadata";

		/// <summary>
		/// The namespace where digital twin statistics are stored.
		/// </summary>
		public static readonly string DigitalTwinStatsNamespace = "__aldator_twin_statistics";

		/// <summary>
		/// The namespace for the rule engine digital twin model configuration metadata.
		/// </summary>
		public static readonly string RulesEngineModelDefinitionsNamespace = "__aldator_rulesengine_models";

		/// <summary>
		/// The namespace for digital twin ML models.
		/// </summary>
		public static readonly string MachineLearningModelsNamespace = "__aldator_machinelearning_models";

		/// <summary>
		/// The namespace for connection statistics
		/// </summary>
		public static readonly string ConnectorStatsNamespace = "__aldator_connection_statistics";

		/// <summary>
		/// The default special target namespace for sending internal messages, acting as a NOOP in most cases.
		/// </summary>
		public const string DefaultTargetEventNamespace = "__aldator_default";

        /// <summary>
        /// Namespace for logging messages.
        /// </summary>
        public const string LogMessagesNamespace = "__aldator_logging";

        /// <summary>
        /// The name of the SXS-developed server IG that belongs to ServerInvokable
        /// </summary>
        public const string BuiltInServerIG = "__aldator_svr_inv_IG";

        /// <summary>
        /// Metadata named cache for Connetor Metadata and Digital Twin Meta-data (config)
        /// </summary>
        public static readonly string MetadataNamedCache = "__digital_twin_metadata";

        /// <summary>
        /// The namespace for a connector 
        /// </summary>
        public const string MessagingRESTServiceNamespace = "__aldator_RESTConnector";


        /// <summary>
        /// The suffix for the connector's Azure IoT Hub Invokable
        /// </summary>
        public static readonly string AzureIoTHubConnectorIGSuffix = "AzureConnector_IG";

        /// <summary>
        /// Base namespace for all one-shot timers. The namespace can be used to 
        /// create a unique namespace for each timer.
        /// </summary>
        public const string TimerBaseNamespace = "__aldator_timer";

        /// <summary>
        /// Fixed namespace for updating simulation state.
        /// </summary>
        public const string SimulationControlNamespace = "__aldator_simulation_control";

		/// <summary>
		/// Fixed namespace for simulation merge.
		/// </summary>
		public const string SimulationMergeNamespace = "__aldator_simulation_merge";

		/// <summary>
		/// The object key used to store simulation timer states.
		/// </summary>
		public const string SimulationObjectsKey = "DT_simulation";

        /// <summary>
        /// The suffix for the connector's Azure IoT Hub namespace, which has a serevr invokable with the "AzureConnector_IG" suffix that handles batches
        /// </summary>
        public static readonly string AzureIoTHubConnectorNamespaceSuffix = "azure_connector";

        /// <summary>
        /// The InvokableGroup for Rest Connector
        /// </summary>
        public const string MessagingRESTServiceConnectorIG = "__aldator_RESTConnector_IG";

        /// <summary>
        /// Appid representing the REST server invokable group.
        /// </summary>
        public const uint MessagingRESTServiceIGId = 381594613u;

        /// <summary>
        /// Shared metadata namespace for connector meata-data 
        /// </summary>
        public static readonly string SharedConnectorMetadataNamespace = "__connector_metadata";

		/// <summary>
		/// Key for the Azure Digital Twin connector
		/// </summary>
		public const string AzureDigitalTwinConnectorObjectKey = "__ADTConnector";

        /// <summary>
        /// Key for the Azure Digital Twins model name property
        /// </summary>
		public const string ADTModelName = "AzureDigitalTwinModelName";

		/// <summary>
		/// Key for the SQLite connector
		/// </summary>
		public const string SQLiteConnectorObjectKey = "__SQLiteConnector";

		/// <summary>
		/// Key for the SQLServer connector
		/// </summary>
		public const string SQLServerConnectorObjectKey = "__SQLServerConnector";

		/// <summary>
		/// Key for the ‘EnablePersistence’ property
		/// </summary>
		public const string EnablePersistenceKey = "EnablePersistence";

		/// <summary>
		/// Key for the ‘PersistenceProvider’ property
		/// </summary>
		public const string PersistenceProviderKey = "PersistenceProvider";

		/// <summary>
		/// The namespace for the default persistence provider definition
		/// </summary>
		public static readonly string DefaultPersistenceProividerNamespace = "__default_persistence_provider";

		/// <summary>
		/// The key for the default persistence provider definition metadata
		/// </summary>
		public static readonly string DefaultPersistenceProividerObjKey = "default";

		/// <summary>
		/// The maximum list size for azure messages per batch
		/// </summary>
		public const int MAX_LIST_SIZE = 1000;

		/// <summary>
		/// Virtual appid
		/// </summary>
		public const uint NO_LISTENER_APPID = 0xFFFFFFFF;

		/// <summary>
		/// For printing out timer id.
		/// </summary>
		public const uint TIMER_VIRTUAL_APPID = 0xFEFEFEFE;

		/// <summary>
		/// Twin simulator virtual appid.
		/// </summary>
		public const uint TWIN_SIMULATOR_APPID = 0xEEFFEEFF;

		/// <summary>
		/// Client virtual appid for the twin API service.
		/// </summary>
		public const uint TWIN_API_CLIENT_APPID = 0xFFEEFFEE;

		/// <summary>
		/// Char value 91.
		/// </summary>
		public const byte LEFT_SQUARE_BRACKET = 0x5B;

		/// <summary>
		/// Char value 93.
		/// </summary>
		public const byte RIGHT_SQUARE_BRACKET = 0x5D;

		/// <summary>
		/// Char value 44.
		/// </summary>
		public const byte COMMA = 0x2C;

		/// <summary>
		/// The duration between each time message list is trimmed
		/// </summary>
		public static TimeSpan FREQ_TIME_INTERVAL_FOR_MSG_LIST_TRIMMING = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Value in seconds; 4194000 seconds is about 48.5 days.
        /// </summary>
        public static int MAX_TIMEOUT_SECONDS = 4194000;

		/// <summary>
		/// Upper limit of the minimum allowed batch size for uploading metered readings in a single request to the connector.
		/// </summary>
		public const int AZURE_IOT_CONN_MIN_ALLOWED_BATCH_SIZE_UPPER_LIMIT = 10;

		/// <summary>
		/// Maximum supported batch size for uploading metered readings in a single request to the connector.
		/// </summary>
		public const int AZURE_IOT_CONN_MAX_ALLOWED_BATCH_SIZE_UPPER_LIMIT = 1000;

		/// <summary>
		/// The Namespace value used to store the Rest properties to csv (and vice versa) generator
		/// by the widget
		/// </summary>
		public static readonly string CsvPropertyInfoNamespace = "__aldator_csv_info";

		/// <summary>
		/// The deafult namespace in Sxs where we store all the created widget models
		/// </summary>
		public static readonly string WidgetModelsNamespace = "__aldator_widget_models";

		/// <summary>
		/// The maximum number of times timer supported per instance of digital twin model
		/// </summary>
		public static int MAX_NUMBER_OF_TIMERS = 5;
    }
}
