using System;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// Limits how often one kind of service error is logged: every occurrence is counted, and the
    /// error is logged at most once per interval together with the count since the last log entry.
    /// </summary>
    public class ErrorLogThrottlingStats
    {
        private readonly object _lock = new object();
        private long _numberOfRetries;

        /// <summary>
        /// Creates the statistics for one error.
        /// </summary>
        /// <param name="errorCode">The HTTP status code of the error counted.</param>
        public ErrorLogThrottlingStats(int errorCode)
        {
        }

        /// <summary>
        /// The least time between two log entries.
        /// </summary>
        public TimeSpan IntervalBetweenLoggings { get; set; }

        /// <summary>
        /// When the error was last logged (UTC).
        /// </summary>
        public DateTime LastTimeLogged { get; set; }

        /// <summary>
        /// Counts one occurrence and tells whether it is to be logged; when it is, the time of the
        /// log entry is recorded.
        /// </summary>
        /// <returns>True when at least IntervalBetweenLoggings has passed since the last log entry.</returns>
        public bool IsReadyToLog()
        {
            lock (_lock)
            {
                _numberOfRetries++;
                DateTime now = DateTime.UtcNow;
                if (now - LastTimeLogged < IntervalBetweenLoggings)
                {
                    return false;
                }
                LastTimeLogged = now;
                return true;
            }
        }

        /// <summary>
        /// Returns the number of occurrences counted since the last call and starts counting anew.
        /// </summary>
        /// <returns>The number of occurrences.</returns>
        public long GetAndResetNumberOfRetries()
        {
            lock (_lock)
            {
                long result = _numberOfRetries;
                _numberOfRetries = 0;
                return result;
            }
        }
    }
}
