using System;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Encapsulate the simulation time information.
    /// </summary>
    public class SimulationTimeWrapper
    {
        /// <summary>
        /// A zero here means "not set yet". It is filled in from the DateTimeOffset when that is
        /// known.
        /// </summary>
        private ulong _currentSimulationUnixTimeMsec = default;
        
        private ulong _nextSimulationUnixTimeMsec = default;

        /// <summary>
        /// MinValue means "not set yet". It is filled in from the Unix time when that is known.
        /// </summary>
        private System.DateTimeOffset _currentSimulationDateTime = System.DateTimeOffset.MinValue;
        
        private System.DateTimeOffset _nextSimulationDateTime = System.DateTimeOffset.MinValue;

        /// <summary>
        /// Gets the current unix time millisecond.
        /// </summary>
        public ulong CurrentSimulationUnixTimeMsec
        {
            get 
            {
                // Each constructor sets only one form of the current time. The other form is
                // derived on first read and then cached.
                if (_currentSimulationUnixTimeMsec == 0 && _currentSimulationDateTime != System.DateTimeOffset.MinValue)
                {
                    _currentSimulationUnixTimeMsec = (ulong)this.CurrentSimulationDateTime.ToUnixTimeMilliseconds();
                }
                
                return _currentSimulationUnixTimeMsec;
            }
        }

        /// <summary>
        /// Gets the next unix time millisecond.
        /// </summary>
        public ulong NextSimulationUnixTimeMsec
        {
            get 
            {
                // A result of exactly 0 is recalculated on each read, because 0 is also the
                // "unset" marker.
                if (_nextSimulationUnixTimeMsec == 0)
                {
                    // Example: a current time of 1000 ms with an interval of 5 s gives 6000 ms.
                    // The result is cached and never recomputed.
                    _nextSimulationUnixTimeMsec = this.CurrentSimulationUnixTimeMsec + (ulong)this.SimulationInterval.TotalMilliseconds;
                }

                return _nextSimulationUnixTimeMsec;
            }
        }

        /// <summary>
        /// Gets the current date and time.
        /// </summary>
        public System.DateTimeOffset CurrentSimulationDateTime
        {
            get 
            {
                // A current time of 0 ms stays at MinValue and is not converted to the epoch.
                if(_currentSimulationDateTime == System.DateTimeOffset.MinValue && _currentSimulationUnixTimeMsec != 0)
                {
                    _currentSimulationDateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)this.CurrentSimulationUnixTimeMsec);
                }
                
                return _currentSimulationDateTime;
            }
        }

        /// <summary>
        /// Gets the next date and time.
        /// </summary>
        public System.DateTimeOffset NextSimulationDateTime
        {
            get
            {
                if (_nextSimulationDateTime == System.DateTimeOffset.MinValue)
                {
                    // Derived from the Unix value, so this returns a UTC offset whatever offset
                    // the current time was given with.
                    _nextSimulationDateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)this.NextSimulationUnixTimeMsec);
                }

                return _nextSimulationDateTime;
            }
        }

        /// <summary>
        /// Gets the simulation interval.
        /// </summary>
        public TimeSpan SimulationInterval { get; private set; }

        /// <summary>
        /// Constructor for internal simulation time. 
        /// </summary>
        /// <param name="currentUnixTimeMsec">The Simulation Unix Time.</param>
        /// <param name="simulationInterval">The Simulation Interval.</param>
        public SimulationTimeWrapper(ulong currentUnixTimeMsec, TimeSpan simulationInterval)
        {
            // Creating the wrapper with 0 leaves the current time unset.
            _currentSimulationUnixTimeMsec = currentUnixTimeMsec;
            SimulationInterval = simulationInterval;
        }

        /// <summary>
        /// Constructor for internal simulation time.
        /// </summary>
        /// <param name="currentDateTime">The Simulation DateTime.</param>
        /// <param name="simulationInterval">The Simulation Interval.</param>
        public SimulationTimeWrapper(DateTimeOffset currentDateTime, TimeSpan simulationInterval)
        {
            // The offset of this value is kept for CurrentSimulationDateTime, but the Unix values
            // are offset-independent.
            _currentSimulationDateTime = currentDateTime;
            SimulationInterval = simulationInterval;
        }
    }
}
