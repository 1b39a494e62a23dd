/*
 * Stands in for the rules runtime's ProcessingContext inside the dev tool, passing time, logging,
 * alerts and outgoing messages to a shared DevTestEnvironment. The current time comes from
 * whichever simulation manager fits the environment's mode, and every send stamps its messages
 * with it. Messages for twins are turned into RuleBasedTwinMessage objects and handed straight to
 * a new RuleBasedTwinMessageProcessor that gets this same context, so any sends made while those
 * messages are processed come back through here. Persistence throws MockEnvironmentException, and
 * timer calls do nothing but report success.
 */
using Newtonsoft.Json;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using System;
using System.Collections.Generic;
using System.Text;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    internal class DevTestProcessingContext : ProcessingContext
    {
        string _dataSourceId;
        string _digitalTwinModel;
        string _dataSourceModel;
        DevTestEnvironment _devTestEnvironment;
        /// <summary>
        /// twinId becomes DataSourceId, and sourceModelName is only used as the model name given to
        /// SendToSource.
        /// </summary>
        public DevTestProcessingContext(string modelName, string sourceModelName, string twinId, DevTestEnvironment devTestEnvironment) 
        {
            _digitalTwinModel = modelName;
            _dataSourceId = twinId;
            _dataSourceModel = sourceModelName;
            _devTestEnvironment = devTestEnvironment;
        }

        public override string DataSourceId
        {
            get
            {
                return _dataSourceId;
            }
        }

        public override string DigitalTwinModel
        {
            get
            {
                return _digitalTwinModel;
            }
        }

        /// <summary>
        /// Set from outside after construction; SimulationController returns it as is, so it stays
        /// null until assigned.
        /// </summary>
        public ISimulationController DevTestSimulationController { get; set; }

        public override IPersistenceProvider PersistenceProvider
        {
            get
            {
                // The persistence functions turn this into their test placeholders.
                throw new MockEnvironmentException();
            }
        }
        public override ISimulationController SimulationController
        {
            get
            {
                return DevTestSimulationController;
            }
        }

        /// <summary>
        /// In Test mode the single-model simulation's time is used once it has left NotStarted, and
        /// wall-clock time is used before that. In any other mode the main SimulationManager's time
        /// is always used.
        /// </summary>
        public override DateTimeOffset GetCurrentTime()
        {
            if(_devTestEnvironment.Mode == DevTestMode.Test)
            {
                if (_devTestEnvironment.SingleModelSimulationManager.SimulationStatus != SimulationStatus.NotStarted)
                {
                    return _devTestEnvironment.SingleModelSimulationManager.CurrentSimulationTime;
                }                
                return DateTimeOffset.Now;
            }
            return _devTestEnvironment.SimulationManager.CurrentSimulationTime;
        }

        public override void LogMessage(LogSeverity severity, string message)
        {
            _devTestEnvironment.LogMessage(severity, message);
        }

        public override SendingResult SendAlert(string providerName, AlertMessage alertMessage)
        {
            if(_devTestEnvironment.SendAlert(providerName, alertMessage))
            {
                return SendingResult.Success;
            }
            return SendingResult.Error;
        }

        public override SendingResult SendToDataSource(byte[] message)
        {
            // The time is read once per call, so every message sent in one call gets the same
            // timestamp.
            var dateTime = GetCurrentTime();
            // The bytes are decoded as UTF-8 text before being passed on to the environment.
            _devTestEnvironment.SendToSource(_dataSourceModel, _dataSourceId, dateTime, Encoding.UTF8.GetString(message));
            return SendingResult.Success;
        }

        public override SendingResult SendToDataSource(IEnumerable<byte[]> messages)
        {
            var dateTime = GetCurrentTime();
            foreach (var message in messages)
            {
                _devTestEnvironment.SendToSource(_dataSourceModel, _dataSourceId, dateTime, Encoding.UTF8.GetString(message));
            }
            return SendingResult.Success;
        }

        public override SendingResult SendToDataSource(object message)
        {
            // Wraps the single object in a list so it goes through the same JSON path as a batch.
            return SendToDataSource(new List<Object>() { message });
        }

        public override SendingResult SendToDataSource(IEnumerable<object> messages)
        {
            IList<byte[]> encodedMessages = new List<byte[]>();
            string json;
            foreach (var message in messages)
            {
                // Each object is serialized to JSON and encoded as UTF-8, then the byte overload
                // decodes it back, so SendToSource always receives JSON text.
                json = Newtonsoft.Json.JsonConvert.SerializeObject(message);
                encodedMessages.Add(Encoding.UTF8.GetBytes(json));
            }
            return SendToDataSource(encodedMessages);
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, byte[] message)
        {
            return SendToTwin(targetTwinModel, targetTwinId, new List<byte[]>() { message });
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<byte[]> messages)
        {
            // In Test mode only messages addressed to this context's own model are delivered; in
            // Simulation mode any model can be targeted.
            if(_devTestEnvironment.Mode == DevTestMode.Simulation || targetTwinModel == _digitalTwinModel)
            {
                var instance = _devTestEnvironment.GetInstanceInfo(targetTwinId, targetTwinModel);
                // An unknown twin id or model returns Error, and none of the messages are
                // processed.
                if(instance != null)
                {
                    RuleBasedTwinMessage message;
                    var list = new List<RuleBasedTwinMessage>();
                    foreach (var binaryMessage in messages)
                    {
                        // A payload that deserializes to null, such as the JSON literal null, is
                        // skipped; JSON that doesn't parse makes JsonConvert throw out of this
                        // method.
                        message = JsonConvert.DeserializeObject<RuleBasedTwinMessage>(Encoding.UTF8.GetString(binaryMessage));
                        if (message != null)
                        {
                            list.Add(message);
                        }
                    }

                    RuleBasedTwinMessageProcessor processor = new RuleBasedTwinMessageProcessor();
                    // Processing runs synchronously on this thread and uses this context, so a
                    // rule that sends again re-enters SendToTwin before this call returns.
                    processor.ProcessMessages(this, instance.Instance, list);
                    return SendingResult.Success;
                }
                else
                {
                    return SendingResult.Error;
                }               
            }
            else
            {
                // A message sent to another model in Test mode is only logged, and control then
                // falls through to return Success.
                LogMessage(LogSeverity.Error, "A message was sent to instance " + targetTwinId + " of model " + targetTwinModel + ".");
            }
            return SendingResult.Success;
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, object message)
        {
            return SendToTwin(targetTwinModel, targetTwinId, new List<object>() { message });
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<object> messages)
        {
            if (_devTestEnvironment.Mode == DevTestMode.Simulation || targetTwinModel == _digitalTwinModel)
            {
                var instance = _devTestEnvironment.GetInstanceInfo(targetTwinId, targetTwinModel);
                if (instance != null)
                {
                    var list = new List<RuleBasedTwinMessage>();
                    RuleBasedTwinMessage ruleMessage;
                    foreach (var message in messages)
                    {
                        // Unlike the byte overload, no conversion is done here: objects that
                        // aren't already RuleBasedTwinMessage are dropped without any log entry.
                        ruleMessage = message as RuleBasedTwinMessage;
                        if (ruleMessage != null)
                        {
                            list.Add(ruleMessage);
                        }
                    }

                    RuleBasedTwinMessageProcessor processor = new RuleBasedTwinMessageProcessor();
                    processor.ProcessMessages(this, instance.Instance, list);
                    return SendingResult.Success;
                }
                else
                {
                    return SendingResult.Error;
                }
            }
            else
            {
                LogMessage(LogSeverity.Error, "A message was sent to instance " + targetTwinId + " of model " + targetTwinModel + ".");
            }
            return SendingResult.Success;
        }

        public override TimerActionResult StartTimer(string timerName, TimeSpan interval, TimerType type, TimerHandler timerCallback)
        {
            // Nothing is scheduled, so timerCallback is never invoked in this environment.
            return TimerActionResult.Success;
        }

        /// <summary>
        /// Reports Success even for a timer name that was never started.
        /// </summary>
        public override TimerActionResult StopTimer(string timerName)
        {
            return TimerActionResult.Success;
        }
    }
}
