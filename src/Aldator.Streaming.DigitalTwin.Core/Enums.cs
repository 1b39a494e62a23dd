namespace Aldator.Streaming.DigitalTwin.Core
{
    /// <summary>
    /// Severity of a log message. The numeric values are the levels 0..5 that the LOG_MESSAGE
    /// rule function documents (Verbose, Informational, Warning, Error, Critical, None).
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>Lengthy, detailed messages.</summary>
        Verbose = 0,

        /// <summary>Informational messages.</summary>
        Info = 1,

        /// <summary>Application warnings.</summary>
        Warn = 2,

        /// <summary>Application errors.</summary>
        Error = 3,

        /// <summary>Critical errors that caused a major failure.</summary>
        Fatal = 4,

        /// <summary>Messages that are not stored.</summary>
        Debug = 5
    }

    /// <summary>
    /// Result of sending a message, an alert or a simulation request.
    /// </summary>
    public enum SendingResult
    {
        /// <summary>The operation completed successfully.</summary>
        Success,

        /// <summary>The operation failed.</summary>
        Error,

        /// <summary>The message handed in is not valid.</summary>
        ErrorMessageInvalid
    }

    /// <summary>
    /// Result of processing messages, a timer or a simulation step for a twin instance.
    /// </summary>
    public enum ProcessingResult
    {
        /// <summary>The instance state is to be stored.</summary>
        DoUpdate,

        /// <summary>The instance state is not to be stored.</summary>
        NoUpdate
    }

    /// <summary>
    /// Result of starting or stopping a timer.
    /// </summary>
    public enum TimerActionResult
    {
        /// <summary>The timer action succeeded.</summary>
        Success,

        /// <summary>No more timers may be started.</summary>
        MaxNumberOfTimersReached,

        /// <summary>A timer with this name already runs.</summary>
        NameAlreadyExists,

        /// <summary>No timer with this name was found.</summary>
        TimerNotFound
    }

    /// <summary>
    /// Kind of timer.
    /// </summary>
    public enum TimerType
    {
        /// <summary>The timer fires at every interval until it is stopped.</summary>
        Recurring,

        /// <summary>The timer fires once.</summary>
        OneTime
    }

    /// <summary>
    /// Kind of persistence provider.
    /// </summary>
    public enum PersistenceProviderType
    {
        /// <summary>No persistence provider.</summary>
        None,

        /// <summary>Azure Digital Twins.</summary>
        AzureDT
    }
}
