using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Provides management information about persistence connector instances used to write data to SQL instances.
    /// </summary>
    [JsonObject]
    public sealed class SqlConnectorMetadata : PersistenceConnectorMetadata
    {
        /// <summary>
        /// Gets or sets the connection string used to access the SQL instance.
        /// Example: "Server=.;Database=DataSink;Trusted_Connection=True;"
        /// </summary>
        [JsonProperty(PropertyName = "connectionString")]
        public string ConnectionString { get; set; }

        /// <summary>
        /// The target SQL connection type of this connector instance. 
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public SqlConnectionType Type { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlConnectorMetadata"/> class.
        /// </summary>
        public SqlConnectorMetadata()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlConnectorMetadata"/> class, with the specified connection parameter details.
        /// </summary>
        /// <param name="connectorState">State of the sql connector.</param>
        /// <param name="sqlConnectionType">Type of the SQL connection.</param>
        /// <param name="connectionString">Connection string used to access the SQL instance.</param>
        /// <param name="policy">Behavior for unprocessed events at the time of entity deactivation.</param>
        /// <param name="persistenceIntervalInMilliseconds">Output persistence interval in milliseconds.</param>
        [JsonConstructor]
        public SqlConnectorMetadata(ConnectorState connectorState, SqlConnectionType sqlConnectionType, string connectionString, IntegrationPolicy policy, int persistenceIntervalInMilliseconds)
            : base(connectorState)
        {
            // The JSON constructor fills these from the JSON values whose names match its
            // parameters, case-insensitively. Renaming a parameter changes which JSON field feeds
            // it.
            ConnectionString = connectionString;
            DigitalTwinIntegrationPolicy = policy;
            // The interval is in milliseconds.
            PersistenceIntervalMilliseconds = persistenceIntervalInMilliseconds;
            // Type is the SQL connection type, which is serialized as "type".
            Type = sqlConnectionType;
        }
    }
}
