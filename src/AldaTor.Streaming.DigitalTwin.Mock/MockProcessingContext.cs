/*
 * Acts as the per-twin ProcessingContext in the mock environment. Sends to a data source or to
 * another twin are wrapped in MockMessageWrapper and posted to the WorkerActionBlock of the
 * observer registered for this twin's model. The static SendMsgTo later turns such a wrapper into
 * a MockMessageSender call. Log messages and undelivered alerts go to shared queues on
 * MockEnvironmentBuilder, and timers go to the observer's ModelTimers, keyed by instance id and
 * timer name. GetCurrentTime switches between UTC and a settable simulation time.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Newtonsoft.Json.Linq;

using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Alerting;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    internal sealed class MockProcessingContext: ProcessingContext
    {
        private string _dataSourceId;
        private string _digitalTwinModel;
        private uint _dataSourceNamespaceAppId;
        private MockMessageObserver _mockMO;
        private Microsoft.Extensions.Logging.ILogger _logger = NullLogger.Instance;
        private Dictionary<string, AlertProviderDefinition> _alertProviders = new Dictionary<string, AlertProviderDefinition>();

        /// <summary>
        /// GetCurrentTime returns this only while SimulationMode is true; it starts at
        /// DateTimeOffset.MinValue until set.
        /// </summary>
        public DateTimeOffset SimulationTime { get; set; } = DateTimeOffset.MinValue;

        internal MockProcessingContext(string dataSourceId, string digitalTwinModel, uint dataSourceAppId, ILogger logger = null)
        {
            _dataSourceId = dataSourceId;
            _digitalTwinModel = digitalTwinModel;
            _dataSourceNamespaceAppId = dataSourceAppId;

            // for data source

            MockInvocationGrid mockGrid;
            // The observer is looked up once by twin model. If no grid is registered for the
            // model, _mockMO stays null: the send methods then queue nothing yet report Success,
            // while the timer methods need it to be set.
            MockEnvironmentBuilder.MockGridCollection.TryGetValue(digitalTwinModel, out mockGrid);
            _mockMO = mockGrid?.MockMessageObserver;

            if (null != logger)
            {
                _logger = logger;
            }
        }

        public override string DataSourceId => _dataSourceId;

        public override string DigitalTwinModel => _digitalTwinModel;

        public ISimulationController MockSimulationController { get; set; }

        public bool SimulationMode { get; set; }

        public override SendingResult SendToDataSource(byte[] message)
        {
            return this.SendToDataSource(new List<byte[]>() { message });
        }

        public override SendingResult SendToDataSource(IEnumerable<byte[]> messages)
        {
            SendingResult returnValue = SendingResult.Success;

            // JSON validation applies only when the data source belongs to the mock environment's
            // own grid; batches for other app ids are queued unchecked. ToList here and again
            // below enumerates the caller's sequence twice.
            if (_dataSourceNamespaceAppId == MockEnvironmentBuilder.MockEnvironmentIGId)
            {
                // validate that the user provided messages to sent (to data source) are encoded in JSON
                if (!ValidateMsgs(messages.ToList()))
                {
                    // A single message that fails validation rejects the whole batch; nothing is
                    // queued, and ValidateMsgs has already logged why.
                    return SendingResult.Error;
                }
            }

            // uint.MaxValue marks a twin without a data source. The batch is dropped with a
            // warning and the result is still Success.
            if (_dataSourceNamespaceAppId != uint.MaxValue)
            {
                // ToList enumerates the caller's sequence now, so the worker gets a fixed list.
                // Success here only means the batch was queued.
                _mockMO?.WorkerActionBlock.Post(new MockMessageWrapper(_dataSourceNamespaceAppId, _digitalTwinModel, _digitalTwinModel, _dataSourceId, messages.ToList()));
            }
            else
            {
                LogMessage(LogSeverity.Warn, "Could not send message(s) to data source (device) since it is not defined for digital twin '" + _dataSourceId + "'.");
            }

            return returnValue;
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, byte[] message)
        {
            return SendToTwin(targetTwinModel, targetTwinId, new List<byte[]>() { message });
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<byte[]> messages)
        {
            SendingResult returnValue = SendingResult.Success;

            // messages are user specified so they are already encoded into appropriate byte array

            if (string.IsNullOrEmpty(targetTwinModel))
            {
                // if not defined, it's targetted at the current model
                targetTwinModel = _digitalTwinModel;
            }

            // Grid id 0 makes SendMsgTo use the sender constructor without a grid id. Success is
            // returned once the batch is posted, and also when _mockMO is null and nothing is
            // posted.
            _mockMO?.WorkerActionBlock.Post(new MockMessageWrapper(0, targetTwinModel, _digitalTwinModel, targetTwinId, messages.ToList()));

            return returnValue;
        }

        public override void LogMessage(LogSeverity severity, string message)
        {
            // Each message goes both to the injected logger and to the shared LoggedMessages
            // queue, timestamped in local time.
            _logger.Log(LogMessageHelper.LogSeverityToLogLevel(severity), message);

            LogMessage logMessage = new LogMessage { Severity = severity, Text = message, Timestamp = DateTime.Now };
            MockEnvironmentBuilder.LoggedMessages.Enqueue(logMessage);
        }

        /// <summary>
        /// Returns true for a null or empty list. Each message is decoded as UTF-8 and parsed with
        /// JObject.Parse, so its text must be a JSON object. The first failure stops the loop, is
        /// logged as an error and makes the result false; for example, the messages {"a":1} and not
        /// json give one JsonReaderException and false.
        /// </summary>
        private bool ValidateMsgs(List<byte[]> messages)
        {
            bool success = true;
            try
            {
                if (messages != null && messages.Count > 0)
                {
                    foreach (var msg in messages)
                    {
                        JObject.Parse(Encoding.UTF8.GetString(msg));
                    }
                }
            }
            catch (DecoderFallbackException ef)
            {
                success = false;
                string invalidBytes = "Unable to decode byte(s) ";
                foreach (byte b in ef.BytesUnknown)
                {
                    // Each undecodable byte is listed as two-digit hex, so bytes 0xC3 and 0x28 at
                    // index 4 read "0xC3 0x28 at index 4".
                    invalidBytes += String.Format("0x{0:X2} ", b);
                }
                invalidBytes += String.Format("at index {0}", ef.Index);

                LogMessage(LogSeverity.Error, "Could not send message(s) to a data source via AldaTor Messaging Rest service due to the following reason: " + invalidBytes + ". Each message must be JSON encoded.");
            }
            catch (Newtonsoft.Json.JsonReaderException je)
            {
                success = false;
                string errmsg = "Unable to parse the JSON user message. Error: " + je.Message;
                LogMessage(LogSeverity.Error, "Could not send message(s) to a data source via AldaTor Messaging Rest service due to the following reason: " + errmsg + ". Each message must be JSON encoded.");
            }
            catch (Exception e)
            {
                success = false;
                LogMessage(LogSeverity.Error, "Could not send message(s) to a data source via AldaTor Messaging Rest service due to the following reason: " + e.Message + ".");
            }

            return success;
        }

        /// <summary>
        /// Static entry point that turns a queued wrapper into a MockMessageSender call. A non-zero
        /// TargetInvocationGridId selects the constructor that keeps it, so the sender can compare
        /// it with MockEnvironmentIGId; zero selects the one that leaves the id at 0. The message
        /// info is built with uint.MaxValue, and an exception from Send for an unknown target model
        /// is not caught here.
        /// </summary>
        public static SendingResult SendMsgTo(MockMessageWrapper messageWrapper)
        {
            MockMessageSender mockMessageSender = null;
            SendingResult retValue = SendingResult.Success;

            if (messageWrapper.TargetInvocationGridId != 0)
            {
                mockMessageSender = new MockMessageSender(messageWrapper.TargetInvocationGridId, messageWrapper.TargetTwinModel, messageWrapper.SourceTwinModel);
            }
            else
            {
                mockMessageSender = new MockMessageSender(messageWrapper.TargetTwinModel, messageWrapper.SourceTwinModel);
            }

            if (null != mockMessageSender)
            {
                retValue = mockMessageSender.Send(messageWrapper.TargetTwinOrDeviceId, MessageSenderService.JsonifyParameters(messageWrapper.TargetTwinOrDeviceId, messageWrapper.TargetTwinModel, uint.MaxValue), messageWrapper.Messages);
            }

            return retValue;
        }

        /// <summary>
        /// With a registered provider, the alert is sent on a background task and Success is
        /// returned at once; a failed send is only logged as a warning. With no provider, the alert
        /// is kept per provider name and Error is returned.
        /// </summary>
        public override SendingResult SendAlert(string providerName, AlertMessage alertMessage)
        {
            if (alertMessage == null)
            {
                // A null alert is logged only to the injected logger, not to LoggedMessages.
                _logger.LogError("Invalid alert message. It cannot be null.");
                return SendingResult.Error;
            }

            AlertProviderDefinition alertProviderDefinition = LookupAlertProvider(providerName);

            if (alertProviderDefinition != null)
            {
                // The task is not awaited, so its outcome shows only as a warning logged when the
                // returned status is not a success code.
                Task.Run((() => {
                    HttpStatusCode alertingResult = AlertingManager.SendAlert(alertProviderDefinition, alertMessage);

                    if (!AlertingManager.IsSuccessStatusCode(alertingResult))
                    {
                        LogMessage(LogSeverity.Warn, $"The alert was not sent successfully. The alert provider {providerName} returned the status: {alertingResult}");
                    }
                }));
                return SendingResult.Success;
            }

            // The first alert for an unknown provider name creates its queue in the shared
            // AlertMessagesPerProvider, where undelivered alerts collect by provider name.
            if (!MockEnvironmentBuilder.AlertMessagesPerProvider.ContainsKey(providerName))
            {
                MockEnvironmentBuilder.AlertMessagesPerProvider[providerName] = new ConcurrentQueue<AlertMessage>();
            }

            MockEnvironmentBuilder.AlertMessagesPerProvider[providerName].Enqueue(alertMessage);

            LogMessage(LogSeverity.Error, "No alerting provider named " + providerName + " could be found.");
            return SendingResult.Error;
        }

        /// <summary>
        /// Providers come from the static AlertProviders on MockMessageObserver, so every context
        /// sees the same registrations; an unknown name yields null.
        /// </summary>
        private AlertProviderDefinition LookupAlertProvider(string providerName)
        {
            if (MockMessageObserver.AlertProviders.ContainsKey(providerName))
            {
                return MockMessageObserver.AlertProviders[providerName];
            }

            // Not found
            return null;
        }

        public override IPersistenceProvider PersistenceProvider
        {
            // The registered provider is read from the shared PersistenceProviders by
            // RegisteredPersistenceProvider. Null comes back when no collection is set or the
            // provider is inactive. It also comes back when the stored object does not implement
            // IPersistenceProvider, because the as cast yields null.
            get
            {
                if (null != MockMessageObserver.PersistenceProviders)
                {
                    IPersistenceStorage persistenceProvider = MockMessageObserver.PersistenceProviders[MockMessageObserver.RegisteredPersistenceProvider];
                    if (!persistenceProvider.IsActive)
                    {
                        return null;
                    }

                    return persistenceProvider as IPersistenceProvider;
                }
                return null;
            }
        }

        /// <summary>
        /// Names are case-insensitive because they are lowered: "Tick" and "tick" collide. The
        /// limit and the names apply per twin instance: the observer's ModelTimers keys are the
        /// instance id, a NUL character and the lowered name.
        /// </summary>
        public override TimerActionResult StartTimer(string timerName, TimeSpan interval, TimerType type, TimerHandler timerCallback)
        {
            // Only keys starting with this instance id and a NUL count toward the limit; the NUL
            // keeps instance "dev1" from counting the timers of "dev10", whose keys start
            // "dev10\0". The limit is checked before the name, so a context at the limit gets
            // MaxNumberOfTimersReached even for an existing name.
            if (_mockMO.ModelTimers.Keys.Count(k => k.StartsWith(_dataSourceId + "\0", StringComparison.Ordinal)) >= Constants.MAX_NUMBER_OF_TIMERS)
            {
                return TimerActionResult.MaxNumberOfTimersReached;
            }

            // ToLower uses the current culture, so the key for a name can depend on the culture in
            // effect.
            string loweredCaseTimerName = _dataSourceId + "\0" + timerName.ToLower();
            if (_mockMO.ModelTimers.ContainsKey(loweredCaseTimerName))
            {
                return TimerActionResult.NameAlreadyExists;
            }

            MockTimerMetadata timerMetadata = new MockTimerMetadata()
            {
                TwinModel = _digitalTwinModel,
                TwinKey = _dataSourceId,
                TimerName = timerName,
                TimerHandler = timerCallback,
                Interval = interval,
                Type = type,
                Logger = _logger
            };
            MockTimer mockTimer = new MockTimer();
            // Start fires the first tick immediately, so the callback can run before the timer is
            // stored in ModelTimers below.
            mockTimer.Start(timerMetadata);

            // add the new timer
            if (!_mockMO.ModelTimers.ContainsKey(loweredCaseTimerName))
            {
                _mockMO.ModelTimers.Add(loweredCaseTimerName, mockTimer);
            }
            else
            {
                _mockMO.ModelTimers[loweredCaseTimerName] = mockTimer;
            }

            return TimerActionResult.Success;
        }

        public override TimerActionResult StopTimer(string timerName)
        {
            TimerActionResult retValue = TimerActionResult.TimerNotFound;
            // The key is built as in StartTimer, so stopping is case-insensitive too; the timer is
            // disposed before its entry is removed, and an unknown name returns TimerNotFound.
            string loweredCaseTimerName = _dataSourceId + "\0" + timerName.ToLower();

            // Delete the timer if exists
            if (_mockMO.ModelTimers.ContainsKey(loweredCaseTimerName))
            {
                _mockMO.ModelTimers[loweredCaseTimerName].Stop();
                _mockMO.ModelTimers.Remove(loweredCaseTimerName);

                retValue = TimerActionResult.Success;
            }

            return retValue;
        }

        public override ISimulationController SimulationController => MockSimulationController;

        public override DateTimeOffset GetCurrentTime()
        {
            // Outside simulation mode this is wall-clock UTC; in simulation mode it is whatever
            // SimulationTime was last set to.
            if (this.SimulationMode)
            {
                return this.SimulationTime;
            }

            return DateTimeOffset.UtcNow;
        }
        /// <summary>
        /// All object-typed send overloads throw, so only byte-array messages can be sent through
        /// this context.
        /// </summary>
        public override SendingResult SendToDataSource(object message)
        {
            throw new NotSupportedException();
        }

        public override SendingResult SendToDataSource(IEnumerable<object> messages)
        {
            throw new NotSupportedException();
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, object message)
        {
            throw new NotSupportedException();
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<object> messages)
        {
            throw new NotSupportedException();
        }
    }
}
