/*
 * Test doubles for rules-engine tests. RulesProcessingContext records alerts, twin messages, log
 * lines and timers in public collections so that assertions can inspect what rules did, and its
 * clock only moves when a test sets it. RulesTestModels builds a thermostat model with a fresh
 * name on each call. Its instance helper assigns that model to a static definition before calling
 * Init. AlertListener gives alert posts a real loopback HTTP endpoint and keeps each request body.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// A processing context that records what the rules send, log and start, with a settable clock
    /// and persistence provider.
    /// </summary>
    internal sealed class RulesProcessingContext : ProcessingContext
    {
        /// <summary>
        /// Fixed starting instant. GetCurrentTime returns whatever Now holds, so tests move time
        /// forward by assigning Now.
        /// </summary>
        public DateTimeOffset Now { get; set; } = new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public List<string> Logs { get; } = new List<string>();
        public List<(string Provider, AlertMessage Alert)> Alerts { get; } = new List<(string, AlertMessage)>();
        public List<(string Model, string Id, object Message)> TwinMessages { get; } = new List<(string, string, object)>();
        /// <summary>
        /// Keyed by timer name. Starting a name that is already present replaces its interval and
        /// handler instead of adding a second entry. The TimerType argument is not stored.
        /// </summary>
        public Dictionary<string, (TimeSpan Interval, TimerHandler Handler)> Timers { get; } = new Dictionary<string, (TimeSpan, TimerHandler)>();
        /// <summary>
        /// Null until a test assigns it. PersistenceProvider hands back this value unchanged.
        /// </summary>
        public IPersistenceProvider Provider { get; set; }

        public override string DataSourceId => "t1";
        public override string DigitalTwinModel => "Thermostat";
        public override IPersistenceProvider PersistenceProvider => Provider;
        public override ISimulationController SimulationController => null;
        public override DateTimeOffset GetCurrentTime() => Now;
        /// <summary>
        /// Each entry reads "severity: message", so a test can match on the severity prefix or on
        /// the text.
        /// </summary>
        public override void LogMessage(LogSeverity severity, string message) => Logs.Add($"{severity}: {message}");

        public override SendingResult SendAlert(string providerName, AlertMessage alertMessage)
        {
            // The alert is recorded and Success is always returned, so rules never see a failed
            // send from this context.
            Alerts.Add((providerName, alertMessage));
            return SendingResult.Success;
        }

        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, object message)
        {
            TwinMessages.Add((targetTwinModel, targetTwinId, message));
            return SendingResult.Success;
        }

        public override TimerActionResult StartTimer(string timerName, TimeSpan interval, TimerType type, TimerHandler timerCallback)
        {
            // The indexer assigns rather than adds, so a repeated name does not throw.
            Timers[timerName] = (interval, timerCallback);
            return TimerActionResult.Success;
        }

        /// <summary>
        /// Stopping a timer twice gives Success and then TimerNotFound, because the first call
        /// already removed the entry.
        /// </summary>
        public override TimerActionResult StopTimer(string timerName) => Timers.Remove(timerName) ? TimerActionResult.Success : TimerActionResult.TimerNotFound;
        /// <summary>
        /// Only the single-object SendToTwin overload is recorded. Every byte-array, batch and
        /// data-source send throws NotSupportedException, so a rule that uses one of them makes the
        /// test fail.
        /// </summary>
        public override SendingResult SendToDataSource(byte[] message) => throw new NotSupportedException();
        public override SendingResult SendToDataSource(IEnumerable<byte[]> messages) => throw new NotSupportedException();
        public override SendingResult SendToDataSource(object message) => throw new NotSupportedException();
        public override SendingResult SendToDataSource(IEnumerable<object> messages) => throw new NotSupportedException();
        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, byte[] message) => throw new NotSupportedException();
        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<byte[]> messages) => throw new NotSupportedException();
        public override SendingResult SendToTwin(string targetTwinModel, string targetTwinId, IEnumerable<object> messages) => throw new NotSupportedException();
    }

    internal static class RulesTestModels
    {
        /// <summary>
        /// A thermostat model: instance properties Temp, Name, Hot, Count, an incoming Temp, the
        /// data collection "Reading" (Temp), the event list "Temps" over it and the alert provider
        /// "Ops"; the model name is unique per call, so tests do not share definitions.
        /// </summary>
        public static RulesEngineModel Thermostat(params string[] messageRules)
        {
            // Guid format "N" adds 32 hex digits without hyphens, so no two calls share a model
            // name.
            return new RulesEngineModel
            {
                ModelName = "Thermostat" + Guid.NewGuid().ToString("N"),
                LanguageVersion = "2",
                InstanceProperties =
                {
                    new ModelProperty { Name = BuiltInPropertyNames.InstanceId, Type = ModelPropertyType.String },
                    new ModelProperty { Name = "Temp", Type = ModelPropertyType.Number, InitialValue = 21.5 },
                    new ModelProperty { Name = "Name", Type = ModelPropertyType.String, InitialValue = "Boiler" },
                    new ModelProperty { Name = "Hot", Type = ModelPropertyType.Boolean, InitialValue = false },
                    new ModelProperty { Name = "Count", Type = ModelPropertyType.Number, InitialValue = 10 },
                },
                MessageProperties = new MessageDefinition { Incoming = { new ModelProperty { Name = "Temp", Type = ModelPropertyType.Number } } },
                MessageRules = messageRules.Select((text, i) => new ModelRule { Name = "R" + i, Text = text }).ToList(),
                DataCollectionDefinitions = { new DataCollection { Name = "Reading", PropertiesToTrack = { "Temp" } } },
                EventListDefinitions = { new EventListDefinition { Name = "Temps", DataCollectionName = "Reading", RetentionPolicy = new EventRetentionPolicy { MaxCount = 10, ExpirationInDays = 1 } } },
                AlertProviders = { new AlertProviderDefinition { Name = "Ops", AlertProviderType = "Slack", Url = "http://127.0.0.1:1/" } },
            };
        }

        /// <summary>
        /// Registers the model (as a processor built from it does) and returns an initialised instance.
        /// </summary>
        public static RuleBasedTwinModel Instance(RulesEngineModel model, string id = "t1")
        {
            // This is a process-wide static assignment made before Init. A later call replaces the
            // definition for every test that reads it.
            RulesEngineEnvironmentStatics.RulesEngineModelDefinition = model;
            var twin = new RuleBasedTwinModel();
            twin.Init(id, model.ModelName);
            return twin;
        }
    }

    /// <summary>
    /// An alert provider endpoint on 127.0.0.1 that keeps the body of every post.
    /// </summary>
    internal sealed class AlertListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();

        public AlertListener()
        {
            // Binding to port 0 makes the OS choose a free port. The probe is stopped right after
            // its port is read, and that number is reused in the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end with "/", so the path ends with a trailing slash.
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/alerts/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // This runs on a thread-pool task so the constructor returns while requests are still
            // being accepted.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        // Once Dispose closes the listener, this await throws. The catch below
                        // then ends the loop.
                        var context = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            _received.Enqueue(reader.ReadToEnd());
                        }
                        // Closing the response without setting a status sends an empty reply with
                        // the default 200.
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// ToArray returns a snapshot in arrival order. Posts that arrive later do not change an
        /// array that has already been returned.
        /// </summary>
        public IReadOnlyCollection<string> Received => _received.ToArray();

        public void Dispose()
        {
            // Closing stops the listener and makes the pending GetContextAsync fail, which ends
            // the background task.
            _listener.Close();
        }
    }
}
