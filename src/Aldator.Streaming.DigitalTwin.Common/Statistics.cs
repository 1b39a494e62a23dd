namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The statistics of one interval.
    /// </summary>
    public class StatisticsIntervalBucket
    {
    }

    /// <summary>
    /// Keeps the statistics of the current interval.
    /// </summary>
    public static class StatisticsTimerService
    {
        private static StatisticsIntervalBucket _latest = new StatisticsIntervalBucket();

        /// <summary>
        /// Returns the bucket of the latest interval.
        /// </summary>
        public static StatisticsIntervalBucket GetLatest()
        {
            return _latest;
        }
    }
}
