/*
 * Steps a simulation for the environment's current model only, using that model's TestInstances
 * and a sorted queue, NextToRun, keyed by Unix milliseconds. StartSimulation checks that a current
 * model exists, supports simulation and has test instances, then seeds the start slot and runs one
 * step. Later steps come from RunNextSimulationStep, which takes a tree selection; the selected
 * instance is neither run nor requeued. ProcessSelectedInstance puts an instance back on the queue
 * at NextTimeStep or at its requested time. Times requested through SetNextTimeStep are rounded up
 * to the step grid, and there is no end time: only an empty queue stops stepping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class SingleModelSimulationManager
    {
        private Helpers.DevTestEnvironment _devTestEnvironment;
        /// <summary>
        /// Set by StartSimulation from the current model; every later queue operation uses only
        /// this model's instances.
        /// </summary>
        private string _modelName;

        /// <summary>
        /// Stays MinValue until the constructor assigns the current time.
        /// </summary>
        private DateTimeOffset _startTime = DateTimeOffset.MinValue;
        /// <summary>
        /// Requested next run times by model and twin id, written by SetNextTimeStep and read both
        /// during rescheduling and by ProcessSelectedInstance.
        /// </summary>
        private Dictionary<string, Dictionary<string, DateTimeOffset>> _mapModelTwinNextTime =
             new Dictionary<string, Dictionary<string, DateTimeOffset>>();

        public DateTimeOffset StartTime
        {
            get => _startTime;
            // Setting the start time rebuilds the queue for the model named in _modelName and
            // resets both times.
            set
            {
                _startTime = value;
                InitializeSimulation();
            }
        }

        public int TimeStepDurationInMilliseconds { get; set; }

        public SimulationStatus SimulationStatus { get; set; }

        public ProgressUpdate UIUpdateCallback { get; set; }

        public DateTimeOffset CurrentSimulationTime { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset NextTimeStep { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Sorted ascending by Unix-millisecond key, so the first element is the earliest pending
        /// time.
        /// </summary>
        public SortedList<long, List<Helpers.InstanceInfo>> NextToRun = new SortedList<long, List<Helpers.InstanceInfo>>();

        public SingleModelSimulationManager(Helpers.DevTestEnvironment devTestEnvironment)
        {
            _devTestEnvironment = devTestEnvironment;
            // _modelName is not yet set when this triggers InitializeSimulation; StartSimulation
            // sets it and initialises again.
            StartTime = DateTimeOffset.Now;
        }

        public void SetNextTimeStep(string modelName, string twinId, DateTimeOffset nextTime)
        {
            // Overwrites any earlier request for the twin.
            if(!_mapModelTwinNextTime.ContainsKey(modelName)) { _mapModelTwinNextTime[modelName] = new Dictionary<string, DateTimeOffset>(); }
            _mapModelTwinNextTime[modelName][twinId] = nextTime;
        }

        private void InitializeSimulation()
        {
            CurrentSimulationTime = _startTime;
            NextTimeStep = _startTime;

            var startTimeInMilliseconds = _startTime.ToUnixTimeMilliseconds();
            NextToRun.Clear();
            NextToRun.Add(startTimeInMilliseconds, new List<Helpers.InstanceInfo>());

            // Only the model named by _modelName is seeded, and only when it has at least one
            // simulation rule and an entry in TestInstances.
            var model = _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == _modelName);
            if (model != null && model.SimulationRules.Count > 0 && _devTestEnvironment.TestInstances.ContainsKey(_modelName))
            {
                var instances = _devTestEnvironment.TestInstances[_modelName];
                if (instances?.Count > 0)
                {
                    foreach (var instance in instances)
                    {
                        NextToRun[startTimeInMilliseconds].Add(instance.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without touching the queue when there is no current model, the model does
        /// not support simulation or it has no test instances. Otherwise it runs the first step at
        /// StartTime and returns true.
        /// </summary>
        public bool StartSimulation(TreeDataContext context)
        {
            if (_devTestEnvironment.CurrentModel == null)
            {
                return false;
            }

            this._modelName = _devTestEnvironment.CurrentModel.ModelName;
            if (!_devTestEnvironment.ModelSupportsSimulation(_modelName))
            {
                return false;
            }

            var instances = _devTestEnvironment.TestInstances.ContainsKey(_modelName) ? _devTestEnvironment.TestInstances[_modelName] : null;
            if (instances == null || instances.Count == 0)
            {
                return false;
            }

            // Resets CurrentSimulationTime and NextTimeStep to StartTime, so the step below runs
            // the start slot.
            InitializeSimulation();

            // The start slot is then refilled with every test instance of the model, whether or
            // not InitializeSimulation added them because of simulation rules.
            var startTimeInMilliseconds = StartTime.ToUnixTimeMilliseconds();
            if (!NextToRun.ContainsKey(startTimeInMilliseconds))
            {
                NextToRun.Add(startTimeInMilliseconds, new List<Helpers.InstanceInfo>());
            }
            else
            {
                NextToRun[startTimeInMilliseconds].Clear();
            }

            foreach (var instance in instances)
            {
                NextToRun[startTimeInMilliseconds].Add(instance.Value);
            }

            this.SimulationStatus = SimulationStatus.StepMode;
            RunNextSimulationStep(context);

            return true;
        }

        /// <summary>
        /// Shows a dash before the simulation starts; otherwise shows the time elapsed since
        /// StartTime as hh:mm:ss:fff, with a day suffix.
        /// </summary>
        public string GetCurrentTimeAsString()
        {
            if (SimulationStatus == SimulationStatus.NotStarted)
            {
                return "-";
            }

            var startTimeInMilliseconds = StartTime.ToUnixTimeMilliseconds();
            var timeSpan = TimeSpan.FromMilliseconds(CurrentSimulationTime.ToUnixTimeMilliseconds() - startTimeInMilliseconds);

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

        /// <summary>
        /// Formats the earliest queued time relative to StartTime. When the queue is empty or its
        /// front is the start slot, it falls back to NextTimeStep, which stays one fixed step ahead
        /// while an instance is selected.
        /// </summary>
        public string GetNextTimeAsString()
        {
            if (NextToRun.Count > 0)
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

            // Example: with NextTimeStep 1,500 ms after StartTime, this gives 00:00:01:500.
            TimeSpan nextTimeSpan = NextTimeStep.Subtract(StartTime);
            string strNextTime = nextTimeSpan.ToString(@"hh\:mm\:ss\:fff");
            if (nextTimeSpan.Days == 1)
            {
                strNextTime += " (+1 day)";
            }
            else if (nextTimeSpan.Days > 1)
            {
                strNextTime += String.Format(" (+ {0} days)", nextTimeSpan.Days);
            }

            return strNextTime;
        }

        /// <summary>
        /// Returns to NotStarted with both times at StartTime and an empty queue. Unlike
        /// InitializeSimulation it does not reseed the start slot, and stored requested times are
        /// kept.
        /// </summary>
        internal void ResetSimulation()
        {
            SimulationStatus = SimulationStatus.NotStarted;
            CurrentSimulationTime = DateTimeOffset.MinValue;
            CurrentSimulationTime = StartTime;
            NextTimeStep = StartTime;
            NextToRun.Clear();
        }

        /// <summary>
        /// An unknown model or twin name is ignored.
        /// </summary>
        public void ResetTimeSteps(string modelName, string twinId)
        {
            if (_mapModelTwinNextTime.ContainsKey(modelName) && _mapModelTwinNextTime[modelName].ContainsKey(twinId))
            {
                _mapModelTwinNextTime[modelName].Remove(twinId);
            }
        }

        /// <summary>
        /// Runs the slot at NextTimeStep, then requeues the model's test instances. The instance
        /// selected in the tree, if any, is left out of both.
        /// </summary>
        internal void RunNextSimulationStep(TreeDataContext context)
        {
            string selectedInstanceId = null;
            // An instance counts as selected only when the tree node is an instance that carries a
            // ModelName metadata entry.
            if (context.Id != null && context.Type == DataType.Instance)
            {
                if (context.Metadata?.ContainsKey("ModelName") ?? false)
                {
                    selectedInstanceId = context.Id;
                }
            }

            CurrentSimulationTime = NextTimeStep;
            var currentTimeInMilliseconds = CurrentSimulationTime.ToUnixTimeMilliseconds();

            // CurrentSimulationTime is already updated when this throws, so it shows the attempted
            // time.
            if (NextToRun.Count == 0)
            {
                throw new SimulationOverException("There is no more work to do.");
            }

            List<Helpers.InstanceInfo> dueToRun = NextToRun.ContainsKey(currentTimeInMilliseconds) ? NextToRun[currentTimeInMilliseconds] : null;

            if (dueToRun?.Count > 0)
            {
                foreach (var instance in dueToRun)
                {
                    // The selected instance is skipped before its requested time is reset, so that
                    // request stays available to ProcessSelectedInstance.
                    if (selectedInstanceId != null && instance.Instance.Id == selectedInstanceId)
                    {
                        continue; // Go to the next instance.
                    }

                    // Make sure no old time-steps are preventing this instance from running.
                    _devTestEnvironment.SingleModelSimulationManager.ResetTimeSteps(instance.ModelName, instance.Instance.Id);

                    _devTestEnvironment.SimulationProcessor.ProcessModel(instance.ProcessingContext, instance.Instance, CurrentSimulationTime);
                }
            }

            // Update the timesteps and put in the next queue.
            NextTimeStep = CurrentSimulationTime.AddMilliseconds(TimeStepDurationInMilliseconds);
            var nextTimeInMilliseconds = NextTimeStep.ToUnixTimeMilliseconds();

            // Put all instances scheduled for nextTimeInMilliseconds
            if (_devTestEnvironment.TestInstances.ContainsKey(_modelName) && _devTestEnvironment.ModelSupportsSimulation(_modelName))
            {
                var haveMapModelTwinNextTime = _mapModelTwinNextTime.ContainsKey(_modelName);

                // Requeuing walks the full test-instance list rather than the slot just run, so
                // instances added to the model between steps join the schedule.
                foreach (var instance in _devTestEnvironment.TestInstances[_modelName])
                {
                    string instanceId = instance.Key;
                    if (instanceId == selectedInstanceId)
                    {
                        continue; // Go to the next instance.
                    }

                    if (haveMapModelTwinNextTime && _mapModelTwinNextTime[_modelName].ContainsKey(instanceId))
                    {
                        var twinNextTime = _mapModelTwinNextTime[_modelName][instanceId];
                        TimeSpan difference = twinNextTime.Subtract(StartTime);
                        // Rounds the request up to the grid that starts at StartTime. Example: a
                        // 1000 ms step and a request 2500 ms after StartTime give ceiling(2.5) =
                        // 3, so the instance is queued 3000 ms after StartTime.
                        long timeStepBasedOnDelay = Convert.ToInt64(Math.Ceiling(difference.TotalMilliseconds / TimeStepDurationInMilliseconds));
                        var futureTime = StartTime.ToUnixTimeMilliseconds() + (timeStepBasedOnDelay * TimeStepDurationInMilliseconds);
                        // A request at or before the current step moves to the next regular step,
                        // the earliest time still to come.
                        futureTime = Math.Max(futureTime, nextTimeInMilliseconds);
                        if (!NextToRun.ContainsKey(futureTime))
                        {
                            NextToRun.Add(futureTime, new List<Helpers.InstanceInfo>());
                        }

                        // Keeps an instance from appearing twice in the same slot.
                        if (!NextToRun[futureTime].Any(i => i.Instance.Id == instanceId))
                        {
                            NextToRun[futureTime].Add(instance.Value);
                        }
                    }
                    else
                    {
                        // Put instance back on the future NextToRun queue.
                        if (!NextToRun.ContainsKey(nextTimeInMilliseconds))
                        {
                            NextToRun.Add(nextTimeInMilliseconds, new List<Helpers.InstanceInfo>());
                        }
                        NextToRun[nextTimeInMilliseconds].Add(instance.Value);
                    }
                }
            }

            // Dropping the finished slot leaves the next pending time at the front of the queue.
            if (NextToRun.ContainsKey(currentTimeInMilliseconds))
            {
                NextToRun[currentTimeInMilliseconds].Clear();
                NextToRun.Remove(currentTimeInMilliseconds);
            }

            // While an instance is selected, NextTimeStep stays exactly one fixed step ahead
            // instead of jumping to the earliest queued time.
            if (NextToRun.Count > 0 && selectedInstanceId == null)
            {
                NextTimeStep = DateTimeOffset.FromUnixTimeMilliseconds(NextToRun.ElementAt(0).Key);
            }

            if (UIUpdateCallback != null)
            {
                UIUpdateCallback();
            }
        }

        /// <summary>
        /// Only queues the instance; it runs when a later RunNextSimulationStep reaches that slot.
        /// Nothing happens if the model has no test instances or does not support simulation, or if
        /// the id is unknown.
        /// </summary>
        public void ProcessSelectedInstance(string instanceId)
        {
            // The slot used here is NextTimeStep, the time the next RunNextSimulationStep runs.
            var currentTimeInMilliseconds = NextTimeStep.ToUnixTimeMilliseconds();
            if (_devTestEnvironment.TestInstances.ContainsKey(_modelName) && _devTestEnvironment.ModelSupportsSimulation(_modelName))
            {
                var haveMapModelTwinNextTime = _mapModelTwinNextTime.ContainsKey(_modelName);
                Helpers.InstanceInfo instanceInfo = _devTestEnvironment.TestInstances[_modelName].ContainsKey(instanceId) ? _devTestEnvironment.TestInstances[_modelName][instanceId] : null;

                if (instanceInfo != null)
                {
                    if (haveMapModelTwinNextTime && _mapModelTwinNextTime[_modelName].ContainsKey(instanceId))
                    {
                        var twinNextTime = _mapModelTwinNextTime[_modelName][instanceId];
                        TimeSpan difference = twinNextTime.Subtract(StartTime);
                        long timeStepBasedOnDelay = Convert.ToInt64(Math.Ceiling(difference.TotalMilliseconds / TimeStepDurationInMilliseconds));
                        var futureTime = StartTime.ToUnixTimeMilliseconds() + (timeStepBasedOnDelay * TimeStepDurationInMilliseconds);
                        // A request already in the past is clamped to NextTimeStep, so the
                        // instance joins the very next step rather than an earlier slot.
                        futureTime = Math.Max(futureTime, currentTimeInMilliseconds);
                        if (!NextToRun.ContainsKey(futureTime))
                        {
                            NextToRun.Add(futureTime, new List<Helpers.InstanceInfo>());
                        }

                        if (!NextToRun[futureTime].Any(i => i.Instance.Id == instanceId))
                        {
                            NextToRun[futureTime].Add(instanceInfo);
                        }
                    }
                    else
                    {
                        // Put instance back on the future NextToRun queue.
                        if (!NextToRun.ContainsKey(currentTimeInMilliseconds))
                        {
                            NextToRun.Add(currentTimeInMilliseconds, new List<Helpers.InstanceInfo>());
                        }
                        // Without a request, the instance joins the slot at NextTimeStep.
                        NextToRun[currentTimeInMilliseconds].Add(instanceInfo);
                    }
                }
            }
        }
    }
}
