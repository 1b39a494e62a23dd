using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.Common;
using System;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Controller that allows Role Definitions to send messages and create new rule-based twins from DevTest.
    /// </summary>
    class DevTestSimulationController : ISimulationController
    {
        private string _modelName;
        private string _twinId;
        private ProcessingContext _processingContext;
        private DevTestEnvironment _devTestEnvironment;

        /// <summary>
        /// Create a controller that allows processors to send messages or create new Twins from within the development tool.
        /// </summary>
        /// <param name="modelName">Name of this model, so that processors can detect if they are targeting their own model.</param>
        public DevTestSimulationController(string modelName, string twinId, DevTestEnvironment devTestEnvironment, ProcessingContext processingContext)
        {
            _modelName = modelName;
            _twinId = twinId;
            _devTestEnvironment = devTestEnvironment;
            _processingContext = processingContext;
        }

        /// <summary>
        /// Creates a new rule-based twin to be inserted in the dev test environment
        /// </summary>
        /// <param name="modelName">The name of the model for the twin to create.</param>
        /// <param name="twinId">The ID for the new twin.</param>
        /// <param name="newInstance">The twin to insert.</param>
        /// <returns></returns>
        public SendingResult CreateTwin(string modelName, string twinId, object newInstance)
        {
            // Only a RuleBasedTwinModel is accepted. Anything else returns ErrorMessageInvalid and
            // leaves the environment unchanged.
            if (newInstance is RuleBasedTwinModel ti)
            {
                _devTestEnvironment.AddOrUpdateInstance(ti, _modelName);
                return SendingResult.Success;
            }
            return SendingResult.ErrorMessageInvalid;
        }

        /// <summary>
        /// A function for processors to set the next time this twin should be processed. Note that this time is relative to the simulated time and not to the wallclock time.
        /// </summary>
        /// <param name="delay">The delay in the processing of the next time step.</param>
        public SendingResult Delay(TimeSpan delay)
        {
            // TimeSpan.MaxValue is taken as "never again", so the twin is retired instead of
            // scheduled.
            if (delay == TimeSpan.MaxValue)
            {
                _devTestEnvironment.SimulationManager.RetireInstance(_modelName, _twinId);
            }
            else
            {
                // The next step is relative to simulated time, not the wall clock. Simulated time
                // T with a delay of 5 s schedules the step at T + 5 s.
                var simulatedTimeOfLastMessage = _processingContext.GetCurrentTime();
                _devTestEnvironment.SingleModelSimulationManager.SetNextTimeStep(_modelName, _twinId, simulatedTimeOfLastMessage.Add(delay));
                // Both managers get the same time, so single-model and full simulation stay in
                // step.
                _devTestEnvironment.SimulationManager.SetNextTimeStep(_modelName, _twinId, simulatedTimeOfLastMessage.Add(delay));
            }

            return SendingResult.Success;
        }

        /// <summary>
        /// Remove a twin with the given target model name and twin ID. Deletes all the data associated with the twin.
        /// </summary>
        /// <param name="modelName">Model containing the twin to delete.</param>
        /// <param name="twinId">Id of the twin to delete.</param>
        public SendingResult DeleteTwin(string modelName, string twinId)
        {
            // DeleteInstance takes the twin ID first and the model name second, the reverse of
            // this method's parameters.
            _devTestEnvironment.DeleteInstance(twinId, modelName);
            return SendingResult.Success;
        }

        /// <summary>
        /// Remove the twin handled by this processor. Deletes all the data associated with the twin.
        /// </summary>
        public SendingResult DeleteThisTwin()
        {
            _devTestEnvironment.DeleteInstance(_twinId, _modelName);
            return SendingResult.Success;
        }

        /// <summary>
        /// Return the number of seconds per iteration that have elapsed since last iteration. In DevTest, that number is predetermined.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetSimulationTimeIncrement()
        {
            // The step is fixed by the manager. A setting of 1000 ms returns one second.
            // The manager is chosen by mode, as in DevTestProcessingContext.GetCurrentTime: the
            // single-model simulation in Test mode, else the multi-model one.
            return TimeSpan.FromMilliseconds(_devTestEnvironment.Mode == DevTestMode.Test
                ? _devTestEnvironment.SingleModelSimulationManager.TimeStepDurationInMilliseconds
                : _devTestEnvironment.SimulationManager.TimeStepDurationInMilliseconds);
        }

        /// <summary>
        /// Emit a telemetry message as if it was sent from an external IoT hub. This is used if a twin emits messages that other twins of the same model can process.
        /// </summary>
        /// <param name="modelName">Name of the twin model of the twins to receive this message.</param>
        /// <param name="message">The message to process by the twins of the given model name. May be cloned as it is passed to different twins, so make sure to do a copy by value instead of by reference if the message is updated.</param>
        public SendingResult EmitTelemetry(string modelName, byte[] message)
        {
            // In the tool this overload only writes a log entry, and no twin processes the bytes.
            _processingContext.LogMessage(LogSeverity.Info, $"A telemetry message was sent to the twin {_twinId} of model {modelName}");
            return SendingResult.Success;
        }

        /// <summary>
        /// Emit a telemetry message as if it was sent from an external IoT hub. This is used if a twin emits messages that other twins of the same model can process.
        /// </summary>
        /// <param name="modelName">Name of the twin model of the twins to receive this message.</param>
        /// <param name="message">The message to process by the twins of the given model name. May be cloned as it is passed to different twins, so make sure to do a copy by value instead of by reference if the message is updated.</param>
        public SendingResult EmitTelemetry(string modelName, object message)
        {

            RuleBasedTwinMessage twinMessage = message as RuleBasedTwinMessage;
            // The target is the twin with this twin's ID inside the target model. It is created if
            // absent.
            var targetTwin = _devTestEnvironment.GetTwinInstance(_twinId, modelName);
            if(targetTwin == null)
            {
                targetTwin = new RuleBasedTwinModel() { Model = modelName, Id = _twinId };
                targetTwin.Init(_twinId, modelName);
                _devTestEnvironment.AddOrUpdateInstance(targetTwin, _modelName);
            }
            // Looked up only after a missing target twin has been added.
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(_twinId, modelName);

            // The target model must be open and have a registered message processor. Otherwise
            // this throws rather than returning a SendingResult.
            if (_devTestEnvironment.Models.Any(m => m.ModelName == modelName) && _devTestEnvironment.MessageProcessors.ContainsKey(modelName))
            {
                _devTestEnvironment.MessageProcessors[modelName].ProcessMessages(instanceInfo.ProcessingContext, targetTwin, new List<RuleBasedTwinMessage>() { twinMessage });
            }
            else
            {
                throw new Exception($"The provided target model {modelName} is not open. Please make sure to open the model definition.");
            }
            return SendingResult.Success;
        }


        /// <summary>
        /// Creates a twin from the permanent store
        /// </summary>
        /// <param name="defaultInstance">The default values to store</param>
        public SendingResult CreateTwinFromPersistenceStore(string modelName, string twinId, object defaultInstance)
        {
            // No store is read in the tool, so the default instance follows the same rules as
            // CreateTwin.
            return CreateTwin(modelName, twinId, defaultInstance);
        }

        public SendingResult CreateTwinFromPersistenceStore(string modelName, string twinId)
        {
            // The overload without a default instance always throws here.
            throw new Exception("This functionality is not available in the Development tool.");
        }

    }
}
