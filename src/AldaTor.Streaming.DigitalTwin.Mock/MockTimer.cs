/*
 * Drives one user timer of a twin instance on a System.Threading.Timer. Start schedules the first
 * tick at once and then one every Interval. Each tick looks up the twin model's grid in
 * MockGridCollection and hands the metadata to its observer's ProcessTimer, or logs an error when
 * no observer is found. A lock taken without waiting keeps ticks from overlapping, and
 * MockTimerMetadata serves as the timer's state object carrying what each tick needs.
 */
using Microsoft.Extensions.Logging;

using Aldator.Streaming.DigitalTwin.Core;

using System;
using System.Threading;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    public class MockTimer
    {
        private object _locker = new object();

        private Timer _timer;

        public void Start(MockTimerMetadata timerMetadata)
        {
            _timer = new Timer(Callback, timerMetadata, Timeout.Infinite, Timeout.Infinite);
            // Interval is cut to whole milliseconds, so 1.5 ms becomes 1. A zero interval gives a
            // period of 0, which System.Threading.Timer treats as firing only once.
            _timer.Change(0L, (long)timerMetadata.Interval.TotalMilliseconds);
        }

        public void Stop()
        {
            _timer.Dispose();
        }

        public void Callback(object state)
        {
            if (!(state is MockTimerMetadata timerMetadata)) { return; }

            bool lockTaken = false;
            try
            {
                // TryEnter returns at once, so a tick that overlaps a still-running one is skipped
                // rather than queued.
                Monitor.TryEnter(_locker, ref lockTaken);
                if (!lockTaken) { return; }

                MockInvocationGrid mockGrid;
                MockEnvironmentBuilder.MockGridCollection.TryGetValue(timerMetadata.TwinModel, out mockGrid);
                MockMessageObserver mockMO = mockGrid?.MockMessageObserver;

                // context inside the twin instance
                if (mockMO != null)
                {
                    mockMO.ProcessTimer(timerMetadata);

                    return;
                }

                if (null != timerMetadata)
                {
                    timerMetadata.Logger.LogError("Internal error: unable to retrieve the context object to run a user specified timer for the twin instance Id '{key}'.", timerMetadata.TwinKey);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_locker);

                    // This runs in finally, so a one-time timer is disposed after its tick even if
                    // ProcessTimer threw. A tick that was skipped for the lock never stops it.
                    if (timerMetadata.Type == TimerType.OneTime)
                    {
                        Stop();
                    }
                }
            }
        }
    }

    [Serializable]
    public sealed class MockTimerMetadata
    {
        public string TwinModel { get; set; }
        public string TwinKey { get; set; }
        public string TimerName { get; set; }
        public TimeSpan Interval { get; set; }
        public TimerType Type { get; set; }
        public TimerHandler TimerHandler { get; set; }
        public Microsoft.Extensions.Logging.ILogger Logger { get; set; }
    }
}
