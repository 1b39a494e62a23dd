/*
 * Steps a time-based simulation over every instance of each model that supports simulation, using
 * a sorted queue, NextToRun, that maps a Unix-millisecond time to the instances due then. Each
 * RunNextSimulationStep runs the slot at NextTimeStep through the environment's
 * SimulationProcessor. It then requeues each instance either on the next fixed step or on a time
 * requested through SetNextTimeStep, rounded up to the step grid, drops the finished slot and
 * moves NextTimeStep to the earliest queued time. StartSimulation seeds the start slot and then
 * runs one step, or loops in continuous mode until paused or until a SimulationOverException
 * reports an empty queue or a passed EndTime. RetireInstance takes instances out of later steps.
 */
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class SimulationManager
    {
        private DevTestEnvironment _devTestEnvironment;
        /// <summary>
        /// Requested next run time per model name and twin id, written by SetNextTimeStep and read
        /// when rescheduling. Each due instance's entry is removed through the environment's
        /// SimulationManager right before that instance is processed.
        /// </summary>
        private Dictionary<string, Dictionary<string, DateTimeOffset>> _mapModelTwinNextTime = 
            new Dictionary<string, Dictionary<string, DateTimeOffset>>();

        /// <summary>
        /// Overwritten by the constructor, whose assignment to StartTime also seeds the queue.
        /// </summary>
        private DateTimeOffset _startTime = DateTimeOffset.Now;
        /// <summary>
        /// Model name to the ids retired by RetireInstance. These are skipped when due and are not
        /// placed on the next regular step. Only ResetSimulation clears this.
        /// </summary>
        private Dictionary<string, HashSet<string>> _retiredInstances = new Dictionary<string, HashSet<string>>();

        public DateTimeOffset StartTime 
        { 
            get => _startTime;
            // Setting the start time rebuilds the queue and resets the current and next times, so
            // any queued work is discarded.
            set 
            { 
                _startTime = value;
                InitializeSimulation();
            }
        }
        public DateTimeOffset EndTime { get; set; }
        /// <summary>
        /// Creates the model's set on first use; retiring the same twin twice has no further
        /// effect.
        /// </summary>
        internal void RetireInstance(string modelName, string twinId)
        {
            if(!_retiredInstances.ContainsKey(modelName))
            {
                _retiredInstances.Add(modelName, new HashSet<string>());
            }
            _retiredInstances[modelName].Add(twinId);
        }

        public int TimeStepDurationInMilliseconds { get; set; }
        public SimulationStatus SimulationStatus { get; set; }
        public int DelayBetweenStepsInSeconds { get; set; }
        public ProgressUpdate UIUpdateCallback { get; set; }

        public DateTimeOffset CurrentSimulationTime { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset NextTimeStep { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Keys are Unix milliseconds kept in ascending order, so ElementAt(0) is the earliest
        /// pending time and each list holds the instances due at that time.
        /// </summary>
        public SortedList<long, List<InstanceInfo>> NextToRun = new SortedList<long, List<InstanceInfo>>();

        public SimulationManager(DevTestEnvironment devTestEnvironment)
        {
            _devTestEnvironment = devTestEnvironment;
            // Must follow the assignment of _devTestEnvironment, because the StartTime setter
            // calls InitializeSimulation, which reads the environment's models and instances.
            StartTime = DateTimeOffset.Now;
        }

        public async Task StartSimulation(bool continuousMode)
        {
            var startTimeInMilliseconds = StartTime.ToUnixTimeMilliseconds();
            // Rebuilds the start slot from scratch. Unlike InitializeSimulation, which picks
            // models with simulation rules, this keeps the instances of every model for which
            // ModelSupportsSimulation is true.
            if(!NextToRun.ContainsKey(startTimeInMilliseconds))
            {
                NextToRun.Add(startTimeInMilliseconds, new List<InstanceInfo>());
            }
            else
            {
                NextToRun[startTimeInMilliseconds].Clear();
            }

            foreach (var modelInstances in _devTestEnvironment.SimulationInstances)
            {
                var modelName = modelInstances.Key;
                if (_devTestEnvironment.ModelSupportsSimulation(modelName))
                {
                    foreach (var instance in modelInstances.Value)
                    {
                        NextToRun[startTimeInMilliseconds].Add(instance.Value);
                    }
                }
            }

            // Continuous mode returns only when its loop ends; step mode runs one step and
            // returns, leaving the rest to further RunNextSimulationStep calls.
            if(continuousMode)
            {
                this.SimulationStatus = SimulationStatus.ContinuousModeRunning;
                await RunContinuousSimulation();
            }
            else
            {
                this.SimulationStatus = SimulationStatus.StepMode;
                RunNextSimulationStep();
            }
        }

        /// <summary>
        /// Continues from the queue as it stands after PauseSimulation, without reseeding it.
        /// </summary>
        public async Task ResumeSimulation()
        {
            this.SimulationStatus = SimulationStatus.ContinuousModeRunning;
            await RunContinuousSimulation();
        }

        public async Task RunContinuousSimulation()
        {
            // The status is checked before each step, so PauseSimulation stops the loop only after
            // the current step and its delay finish. A SimulationOverException from a step leaves
            // this method without changing the status.
            while(this.SimulationStatus == SimulationStatus.ContinuousModeRunning)
            {
                RunNextSimulationStep();
         
                if (DelayBetweenStepsInSeconds > 0)
                {
                    await Task.Delay(DelayBetweenStepsInSeconds * 1000);
                }
                else
                {
                    // With no configured delay, a 10 ms pause still yields between steps.
                    await Task.Delay(10);
                }
            }
        }

        public void RunNextSimulationStep()
        {
            // The step time comes from NextTimeStep, which the previous step set to the earliest
            // queued time.
            CurrentSimulationTime = NextTimeStep;
            var currentTimeInMilliseconds = CurrentSimulationTime.ToUnixTimeMilliseconds();

            // CurrentSimulationTime is already updated when either exception is thrown, so the
            // reported time shows the attempted step.
            if(NextToRun.Count == 0)
            {
                throw new SimulationOverException("There is no more work to do.");
            }
            else if(CurrentSimulationTime > EndTime)
            {
                throw new SimulationOverException("The end time has been reached.");
            }

            // If NextTimeStep matches no key, nothing runs, but the rescheduling below still
            // happens.
            List<InstanceInfo> dueToRun = NextToRun.ContainsKey(currentTimeInMilliseconds) ? NextToRun[currentTimeInMilliseconds] : null;

            if (dueToRun?.Count > 0)
            {             
                foreach (var instance in dueToRun)
                {
                    // Make sure no old time-steps are preventing this instance from running.
                    _devTestEnvironment.SimulationManager.ResetTimeSteps(instance.ModelName, instance.Instance.Id);

                    // The time-step reset above comes before this check, so a retired instance
                    // also loses any requested time.
                    if(_retiredInstances.ContainsKey(instance.ModelName) && _retiredInstances[instance.ModelName].Contains(instance.Instance.Id)) 
                    {
                        // Previously ignore this instance.
                        continue; // Go to the next instance.
                    }

                    _devTestEnvironment.SimulationProcessor.ProcessModel(instance.ProcessingContext, instance.Instance, CurrentSimulationTime);
                }
            }

            // Default next step, one fixed duration after the current time; it is replaced below
            // by the earliest queued time when the queue is not empty.
            NextTimeStep = CurrentSimulationTime.AddMilliseconds(TimeStepDurationInMilliseconds);
            var nextTimeInMilliseconds = NextTimeStep.ToUnixTimeMilliseconds();

            // Put the other models having the same next time onto the nextTime list.
            foreach (var modelInstances in _devTestEnvironment.SimulationInstances)
            {
                var modelName = modelInstances.Key;
                if (_devTestEnvironment.ModelSupportsSimulation(modelName))
                {
                    var haveMapModelTwinNextTime = _mapModelTwinNextTime.ContainsKey(modelName);
                    foreach (var instance in modelInstances.Value)
                    {
                        string instanceId = instance.Key;
                        // The requested-time map is checked before retirement, so a retired
                        // instance with a pending request is still queued at that time and is then
                        // skipped when due.
                        if (haveMapModelTwinNextTime && _mapModelTwinNextTime[modelName].ContainsKey(instanceId))
                        {
                            var twinNextTime = _mapModelTwinNextTime[modelName][instanceId];
                            TimeSpan difference = twinNextTime.Subtract(StartTime);
                            // Rounds the requested time up to the step grid that starts at
                            // StartTime. Example: StartTime at 0 ms, 1000 ms steps and a request
                            // at 2500 ms give 2500 / 1000 = 2.5, rounded up to 3, so the instance
                            // is queued at 3000 ms.
                            long timeStepBasedOnDelay = Convert.ToInt64(Math.Ceiling(difference.TotalMilliseconds / TimeStepDurationInMilliseconds));
                            var futureTime = StartTime.ToUnixTimeMilliseconds() + (timeStepBasedOnDelay * TimeStepDurationInMilliseconds);
                            // A request at or before the step just run cannot be met in the past,
                            // so it is moved to the next regular step.
                            if (futureTime <= currentTimeInMilliseconds)
                            {
                                futureTime = nextTimeInMilliseconds;
                            }
                            if (!NextToRun.ContainsKey(futureTime))
                            {
                                NextToRun.Add(futureTime, new List<InstanceInfo>());
                            }

                            // Keeps an instance from appearing twice in the same slot.
                            if (!NextToRun[futureTime].Any(i => i.Instance.Id == instanceId))
                            {
                                NextToRun[futureTime].Add(instance.Value);
                            }

                        }
                        else if(_retiredInstances.ContainsKey(modelName) && _retiredInstances[modelName].Contains(instanceId))
                        {
                            continue; // Ignore this instance.
                        }
                        else
                        {
                            if (!NextToRun.ContainsKey(nextTimeInMilliseconds))
                            {
                                NextToRun.Add(nextTimeInMilliseconds, new List<InstanceInfo>());
                            }
                            // Instances with no request and not retired run again on the next
                            // regular step.
                            NextToRun[nextTimeInMilliseconds].Add(instance.Value);
                        }
                    }
                }
            }

            // The slot just run is removed only after rescheduling. A requested time at or before
            // the current step is queued on the next regular step instead.
            if (NextToRun.ContainsKey(currentTimeInMilliseconds))
            {
                NextToRun[currentTimeInMilliseconds].Clear();
                NextToRun.Remove(currentTimeInMilliseconds);
            }

            if (NextToRun.Count > 0)
            {
                // Jumps to the earliest queued time, so if every remaining instance asked for a
                // later time, the empty steps in between are skipped. With an empty queue,
                // NextTimeStep keeps the default and the next call throws SimulationOverException.
                NextTimeStep = DateTimeOffset.FromUnixTimeMilliseconds(NextToRun.ElementAt(0).Key);
            }

            // Lets the UI refresh after every step.
            if(UIUpdateCallback != null)
            {
                UIUpdateCallback();
            }
        }

        /// <summary>
        /// Only changes the status; a running continuous loop sees it at its next check.
        /// </summary>
        public void PauseSimulation()
        {
            this.SimulationStatus = SimulationStatus.ContinuousModePaused;
            if (UIUpdateCallback != null)
            {
                UIUpdateCallback();
            }
        }

        /// <summary>
        /// Clears the queue and the retirements, then reseeds the start slot; requested times
        /// stored by SetNextTimeStep are kept.
        /// </summary>
        public void ResetSimulation()
        {
            NextToRun.Clear();
            _retiredInstances.Clear();
            InitializeSimulation();
            this.SimulationStatus = SimulationStatus.NotStarted;
        }

        /// <summary>
        /// Seeds the start slot with every instance of each model that has at least one simulation
        /// rule and an entry in SimulationInstances. A model with a null or empty instance
        /// collection adds nothing.
        /// </summary>
        private void InitializeSimulation()
        { 
            CurrentSimulationTime = _startTime;
            NextTimeStep = _startTime;

            var startTimeInMilliseconds = _startTime.ToUnixTimeMilliseconds();
            NextToRun.Clear();
            NextToRun.Add(startTimeInMilliseconds, new List<InstanceInfo>());
            foreach (var model in _devTestEnvironment.Models)
            {
                if(model.SimulationRules.Count > 0 && _devTestEnvironment.SimulationInstances.ContainsKey(model.ModelName))
                {
                    var instances = _devTestEnvironment.SimulationInstances[model.ModelName];
                    if (instances?.Count > 0)
                    {
                        foreach (var instance in instances)
                        {
                            NextToRun[startTimeInMilliseconds].Add(instance.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores or overwrites a twin's requested next run time; RunNextSimulationStep rounds it
        /// up to the step grid when rescheduling.
        /// </summary>
        public void SetNextTimeStep(string modelName, string twinId, DateTimeOffset nextTime)
        {
            if(!_mapModelTwinNextTime.ContainsKey(modelName)) { _mapModelTwinNextTime[modelName] = new Dictionary<string, DateTimeOffset>(); }
            _mapModelTwinNextTime[modelName][twinId] = nextTime;
        }

        /// <summary>
        /// Removes the request if present; an unknown model or twin name is ignored.
        /// </summary>
        public void ResetTimeSteps(string modelName, string twinId)
        {
            if(_mapModelTwinNextTime.ContainsKey(modelName) && _mapModelTwinNextTime[modelName].ContainsKey(twinId))
            {
                _mapModelTwinNextTime[modelName].Remove(twinId);
            }
        }

        /// <summary>
        /// Formats the simulated time elapsed since StartTime. Example: 90,061,001 ms is 1 day, 1
        /// h, 1 min, 1 s and 1 ms, giving 01:01:01:001 (+1 day).
        /// </summary>
        internal string GetCurrentTimeAsString()
        {
            if(SimulationStatus == SimulationStatus.NotStarted)
            {
                return "-";
            }

            var startTimeInMilliseconds = StartTime.ToUnixTimeMilliseconds();
            var timeSpan = TimeSpan.FromMilliseconds(CurrentSimulationTime.ToUnixTimeMilliseconds() - startTimeInMilliseconds);

            string strTime = timeSpan.ToString(@"hh\:mm\:ss\:fff");
            // The format string shows only hours and lower units, so whole days are added as a
            // suffix.
            if(timeSpan.Days == 1)
            {
                strTime += " (+1 day)";
            }
            else if(timeSpan.Days > 1)
            {
                strTime += String.Format(" (+ {0} days)", timeSpan.Days);
            }

            return strTime;
        }

        /// <summary>
        /// Formats the earliest queued time relative to StartTime with the same day suffix. An
        /// empty queue, or the start slot at the front, shows 00:00:00:000.
        /// </summary>
        internal string GetNextTimeAsString()
        {
            if(NextToRun.Count > 0)
            {
                if (NextToRun.ElementAt(0).Key != StartTime.ToUnixTimeMilliseconds())
                {
                    var dtOffset = DateTimeOffset.FromUnixTimeMilliseconds(NextToRun.ElementAt(0).Key);

                    var startTimeInMilliseconds = StartTime.ToUnixTimeMilliseconds();
                    var timeSpan = TimeSpan.FromMilliseconds(NextToRun.ElementAt(0).Key - startTimeInMilliseconds);

                    string strTime = timeSpan.ToString(@"hh\:mm\:ss\:fff");
                    if (timeSpan.Days == 1)
                    {
                        strTime += " (+1 day)";
                    }
                    else if (timeSpan.Days > 1)
                    {
                        strTime += String.Format(" (+ {0} days)", timeSpan.Days);
                    }

                    return strTime;
                }
            }

            return "00:00:00:000";
        }
    }
}
