using System;
using System.Collections.Generic;

namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// What a twin's processing can reach while it runs: its data source, other twins, alerts,
    /// timers, logging, time, persistence and simulation. The hosting environment implements it.
    /// </summary>
    public abstract class ProcessingContext
    {
        /// <summary>The identifier of the data source (the twin instance) being processed.</summary>
        public abstract string DataSourceId { get; }

        /// <summary>The name of the twin model being processed.</summary>
        public abstract string DigitalTwinModel { get; }

        /// <summary>The persistence provider, or null when none is configured.</summary>
        public abstract IPersistenceProvider PersistenceProvider { get; }

        /// <summary>The simulation controller, or null outside a simulation.</summary>
        public abstract ISimulationController SimulationController { get; }

        /// <summary>Returns the current time (the simulation time in a simulation).</summary>
        public abstract DateTimeOffset GetCurrentTime();

        /// <summary>Logs a message.</summary>
        public abstract void LogMessage(LogSeverity severity, string message);

        /// <summary>Sends an alert through the named alert provider.</summary>
        public abstract SendingResult SendAlert(string providerName, AlertMessage alertMessage);

        /// <summary>Sends a serialized message to the data source.</summary>
        public abstract SendingResult SendToDataSource(byte[] message);

        /// <summary>Sends serialized messages to the data source.</summary>
        public abstract SendingResult SendToDataSource(IEnumerable<byte[]> messages);

        /// <summary>Sends a message to the data source.</summary>
        public abstract SendingResult SendToDataSource(object message);

        /// <summary>Sends messages to the data source.</summary>
        public abstract SendingResult SendToDataSource(IEnumerable<object> messages);

        /// <summary>Sends a serialized message to another twin instance.</summary>
        public abstract SendingResult SendToTwin(string targetTwinModel, string targetTwinId, byte[] message);

        /// <summary>Sends serialized messages to another twin instance.</summary>
        public abstract SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<byte[]> messages);

        /// <summary>Sends a message to another twin instance.</summary>
        public abstract SendingResult SendToTwin(string targetTwinModel, string targetTwinId, object message);

        /// <summary>Sends messages to another twin instance.</summary>
        public abstract SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<object> messages);

        /// <summary>Starts a timer for the twin instance.</summary>
        public abstract TimerActionResult StartTimer(string timerName, TimeSpan interval, TimerType type, TimerHandler timerCallback);

        /// <summary>Stops a timer of the twin instance.</summary>
        public abstract TimerActionResult StopTimer(string timerName);
    }
}
