using System;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// The DigitalTwinTimer.
    /// </summary>
    public class DigitalTwinTimer
    {
        /// <summary>
        /// Timer id - unique within a given DigitalTwinModel.
        /// </summary>
        public int Id { get;  set; }

        /// <summary>
        /// Timer name.
        /// </summary>
        public string Name { get;  set; }

        /// <summary>
        /// Digital Twin Model name associated with the timer.
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Digital Twin Timer interval.
        /// </summary>
        public TimeSpan Interval { get; set; }

        /// <summary>
        /// Digital Twin Timer Type.
        /// </summary>
        public Core.TimerType Type { get;  set; }
    }
}
