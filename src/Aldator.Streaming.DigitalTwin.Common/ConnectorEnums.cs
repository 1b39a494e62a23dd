using System;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// State of a connector, as bit flags: a running connector is both started and enabled.
    /// </summary>
    [Flags]
    public enum ConnectorState
    {
        /// <summary>Neither started nor enabled.</summary>
        None = 0x00,

        /// <summary>The connector has been started.</summary>
        Started = 0x01,

        /// <summary>The connector is enabled.</summary>
        Enabled = 0x02
    }

    /// <summary>
    /// How twin state is kept in step with an outside store, as bit flags.
    /// </summary>
    [Flags]
    public enum IntegrationPolicy
    {
        /// <summary>No integration.</summary>
        None = 0x00,

        /// <summary>A twin that the store lacks is created there when it is saved.</summary>
        AldatorToAzureDigitalTwins_WriteThrough = 0x01
    }

    /// <summary>
    /// Kind of SQL server a SQL connector targets.
    /// </summary>
    public enum SqlConnectionType
    {
        /// <summary>Microsoft SQL Server.</summary>
        SqlServer
    }
}
