/*
 * Drives rule-based twins through their processors: message rules over a batch of readings, an
 * invalid rule, a model loaded from the grid, JSON messages typed through the mock environment,
 * timer rules, simulation rules, and spike and trend detection over a series. Most tests build the
 * thermostat model with rules, a RuleBasedTwinMessageProcessor for it, an instance, and a
 * RulesProcessingContext whose Alerts, TwinMessages, Logs, Timers and Now record what the rules
 * did. Tests that change RulesEngineEnvironmentStatics restore the previous host environment in a
 * finally block.
 */
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using AldaTor.Streaming.DigitalTwin.Mock;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// Runs apart from the other tests: the grid test switches the process-wide host environment.
    /// </summary>
    [CollectionDefinition(nameof(RulesRuntimeTests), DisableParallelization = true)]
    [Collection(nameof(RulesRuntimeTests))]
    public class RulesRuntimeTests
    {
        /// <summary>
        /// The Temp property is typed Number, but its text comes from ToString, so a non-numeric
        /// value such as warm can be sent; Reading(90) carries "90".
        /// </summary>
        private static RuleBasedTwinMessage Reading(object temp)
        {
            return new RuleBasedTwinMessage(DateTimeOffset.MinValue) { Properties = { ["Temp"] = new ModelPropertyObject { Type = ModelPropertyType.Number, Value = temp.ToString() } } };
        }

        [Fact]
        public void MessageRulesChangeTheInstanceAlertAndMessageAnotherTwin()
        {
            var model = RulesTestModels.Thermostat(
                "IF Incoming.Temp > 80 THEN Hot = true AND Temp = Incoming.Temp AND SEND_ALERT(\"Ops\", \"critical\", \"Too hot\", Name) AND SEND_TO_TWIN(\"Building\", \"b1\", \"Reading\")");
            var processor = new RuleBasedTwinMessageProcessor(model);
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();

            // 20 fails the condition, 90 fires the rule, and warm is not a number. The processor
            // is expected to log a Warn counting it as invalid instead of failing the batch.
            var result = processor.ProcessMessages(context, twin, new[] { Reading(20), Reading(90), Reading("warm") });

            Assert.Equal(ProcessingResult.DoUpdate, result);
            Assert.Equal("True", twin.InstanceProperties["Hot"].Value);
            Assert.Equal("90", twin.InstanceProperties["Temp"].Value);
            // The arguments map to provider, severity, title and message, and Name evaluates to
            // Boiler.
            var (provider, alert) = Assert.Single(context.Alerts);
            Assert.Equal(("Ops", "critical", "Too hot", "Boiler"), (provider, alert.Severity, alert.Title, alert.Message));
            var (targetModel, targetId, message) = Assert.Single(context.TwinMessages);
            // The message sent to the other twin carries the incoming Temp.
            Assert.Equal(("Building", "b1", "90"), (targetModel, targetId, ((RuleBasedTwinMessage)message).Properties["Temp"].Value));
            Assert.Contains(context.Logs, l => l.StartsWith("Warn:") && l.Contains("1 of those were invalid"));
        }

        [Fact]
        public void InvalidRuleIsReportedOnEveryMessage_AndAModelWithoutMessageRulesStepsToTheEnd()
        {
            // The second rule starts with WHEN, which the parser rejects.
            var model = RulesTestModels.Thermostat("IF Incoming.Temp > 80 THEN Hot = true", "WHEN Incoming.Temp > 1 THEN Hot = true");
            var processor = new RuleBasedTwinMessageProcessor(model);
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();

            // This is asserted twice, so the error must come back on a later batch too.
            Assert.Throws<Exception>(() => processor.ProcessMessages(context, twin, new[] { Reading(90) }));
            Assert.Throws<Exception>(() => processor.ProcessMessages(context, twin, new[] { Reading(90) }));

            var empty = RulesTestModels.Thermostat();
            // With no message rules, the first step already reports done and has no result.
            var (done, _, result) = new RuleBasedTwinMessageProcessor(empty).ExecuteNextMessageRule(context, RulesTestModels.Instance(empty), Reading(90));
            Assert.True(done);
            Assert.Null(result);
        }

        [Fact]
        public void ProcessorWithoutModelReadsItFromTheGrid()
        {
            var model = RulesTestModels.Thermostat("IF Incoming.Temp > 80 THEN Hot = true");
            // Stores the model in the grid cache under its name, with the serializer and key
            // encoder the processor is expected to read it with.
            new CacheBuilder<string, RulesEngineModel>(Constants.RulesEngineModelDefinitionsNamespace, GridConnection.Connect("grid://rules-tests"))
                .SetSerialization(JsonCustomSerializer.Serialize, JsonCustomSerializer.Deserialize<RulesEngineModel>)
                .SetKeyEncoder(new LegacyStringKeyEncoder()).Build().AddOrUpdate(model.ModelName, model);
            var previousHost = RulesEngineEnvironmentStatics.HostEnvironment;
            // With this host environment, the parameterless constructor loads the model named
            // below from the grid at the connection string.
            RulesEngineEnvironmentStatics.HostEnvironment = RulesEngineHostEnvironment.AldatorClientInvocationGrid;
            RulesEngineEnvironmentStatics.ConnectionStringToCache = "grid://rules-tests";
            RulesEngineEnvironmentStatics.ModelName = model.ModelName;
            try
            {
                var processor = new RuleBasedTwinMessageProcessor();
                var twin = new RuleBasedTwinModel();
                twin.Init("t1", model.ModelName);

                // 95 is above 80, so Hot becoming True shows that the loaded model's rule ran.
                processor.ProcessMessages(new RulesProcessingContext(), twin, new[] { Reading(95) });

                Assert.Equal("True", twin.InstanceProperties["Hot"].Value);
                RulesEngineEnvironmentStatics.ModelName = "NotInTheGrid";
                // A name missing from the grid makes the constructor throw.
                Assert.Throws<Exception>(() => new RuleBasedTwinMessageProcessor());
            }
            finally
            {
                RulesEngineEnvironmentStatics.HostEnvironment = previousHost;
            }
        }

        [Fact]
        public async Task JsonMessagesInTheMockAreTypedByTheModel()
        {
            var model = RulesTestModels.Thermostat("DO ADD_EVENT(\"Temps\", GET_CURRENT_TIME()) AND Temp = LAST_AVERAGE(\"Temps\", \"Incoming.Temp\", \"PT1H\")");
            // Tracking Incoming.Temp makes the events store the message's value, which
            // LAST_AVERAGE then reads.
            model.DataCollectionDefinitions[0].PropertiesToTrack[0] = "Incoming.Temp";
            RulesEngineEnvironmentStatics.RulesEngineModelDefinition = model;
            var previousHost = RulesEngineEnvironmentStatics.HostEnvironment;
            RulesEngineEnvironmentStatics.HostEnvironment = RulesEngineHostEnvironment.DevEnvironment;
            try
            {
                var env = await new MockEnvironmentBuilder().AddDigitalTwin<RuleBasedTwinModel, RuleBasedTwinMessageProcessor, RuleBasedTwinMessage>(model.ModelName).BuildAsync();

                // The raw JSON carries Temp 90. The model types it, ADD_EVENT records 90, and the
                // average of that one event, 90, is assigned to Temp.
                MockEndpoint.Send(model.ModelName, "t1", "{\"Temp\": 90}");

                Assert.Equal("90", ((RuleBasedTwinModel)env.GetInstances(model.ModelName)["t1"]).InstanceProperties["Temp"].Value);
                await env.ShutdownAsync();
            }
            finally
            {
                RulesEngineEnvironmentStatics.HostEnvironment = previousHost;
            }
        }

        [Fact]
        public void TimersStartAndRunTheirRules()
        {
            var model = RulesTestModels.Thermostat("IF Incoming.Temp > 80 THEN START_TIMER(\"Cool\")");
            // Tick recurs every 5 s and starts automatically; Cool runs once after 60 s and is
            // started by the message rule.
            model.Timers.Add(new RulesEngineTimer { Name = "Tick", TimerType = TimerType.Recurring, IntervalInSeconds = 5, AutoStart = true, Rules = { new ModelRule { Name = "Inc", Text = "DO Count = Count + 1" } } });
            model.Timers.Add(new RulesEngineTimer { Name = "Cool", TimerType = TimerType.OneTime, IntervalInSeconds = 60, Rules = { new ModelRule { Name = "Off", Text = "DO Hot = false" } } });
            var processor = new RuleBasedTwinMessageProcessor(model);
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();

            // Processing reading 90 must register both timers in the context: Tick by auto-start,
            // Cool by the rule.
            processor.ProcessMessages(context, twin, new[] { Reading(90) });
            var tick = context.Timers["Tick"];
            // A handler called with a timer name the model does not have returns NoUpdate. Two
            // Tick runs add 1 each, so the expected 12 means Count starts at 10.
            var results = new[] { tick.Handler("Tick", twin, context), tick.Handler("Tick", twin, context), tick.Handler("Nope", twin, context) };

            Assert.Equal(TimeSpan.FromSeconds(5), tick.Interval);
            Assert.Equal(TimeSpan.FromSeconds(60), context.Timers["Cool"].Interval);
            Assert.Equal(new[] { ProcessingResult.DoUpdate, ProcessingResult.DoUpdate, ProcessingResult.NoUpdate }, results);
            Assert.Equal("12", twin.InstanceProperties["Count"].Value);
        }

        [Fact]
        public void SimulationStepRunsTheSimulationRules()
        {
            var model = RulesTestModels.Thermostat();
            // The rules run in order: Count goes from 10 to 12.5, which is above 12, so Heat sets
            // Hot. If Heat ran first, Hot would stay False.
            model.SimulationRules.Add(new ModelRule { Name = "Grow", Text = "DO Count = Count + 2.5" });
            model.SimulationRules.Add(new ModelRule { Name = "Heat", Text = "IF Count > 12 THEN Hot = true" });
            var twin = RulesTestModels.Instance(model);
            var failing = RulesTestModels.Thermostat();
            // This model's simulation rule sends to its own model and instance, and that run is
            // expected to end in NoUpdate.
            failing.SimulationRules.Add(new ModelRule { Name = "Self", Text = "DO SEND_TO_TWIN(\"Thermostat\", \"t1\", \"Reading\")" });
            var processor = new RuleBasedTwinSimulationProcessor();

            var result = processor.ProcessModel(new RulesProcessingContext(), twin, DateTimeOffset.UtcNow);

            Assert.Equal(ProcessingResult.DoUpdate, result);
            Assert.Equal(("12.5", "True"), (twin.InstanceProperties["Count"].Value, twin.InstanceProperties["Hot"].Value));
            Assert.Equal(ProcessingResult.NoUpdate, processor.ProcessModel(new RulesProcessingContext(), RulesTestModels.Instance(failing), DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Trend alerts without throttling, then with 30 seconds of throttling.
        /// </summary>
        [Theory]
        [InlineData(0, 2)]
        [InlineData(30, 1)]
        public void SpikeAndTrendInADataSeriesAreAlerted(double trendThrottlingSeconds, int trendAlerts)
        {
            var model = RulesTestModels.Thermostat();
            model.PropertyAnomalyDetectionDefinitions.Add(new PropertyAnomalyDetectionDefinition
            {
                PropertyName = "Incoming.Temp", Size = 50,
                SpikeDetectionEnabled = true, SpikeAlertProviderName = "Ops", SpikeSeverity = "warning",
                TrendDetectionEnabled = true, TrendAlertProviderName = "Ops", TrendSeverity = "info",
                TrendDetectionThreshold = 0.1, TrendDetectionTimeFrameInSeconds = 10, TrendThrottlingFrequency = trendThrottlingSeconds
            });
            var processor = new RuleBasedTwinMessageProcessor(model);
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();
            // Flat readings with a single spike at 200, then a steady climb of 5 per second.
            var series = Enumerable.Range(0, 120).Select(i => i < 60 ? 100 + i % 3 * 0.1 : i == 60 ? 200 : i < 80 ? 100 : 100 + (i - 80) * 5.0);

            // The first 60 readings cycle through 100, 100.1 and 100.2. Reading 60 is 200,
            // readings 61 to 79 are 100, and from reading 80 on each reading adds 5, up to 295 at
            // reading 119.
            foreach (var value in series)
            {
                // The clock advances one second per reading, so the 10-second trend frame spans
                // ten readings, a rise of 50 during the climb.
                context.Now = context.Now.AddSeconds(1);
                processor.ProcessMessages(context, twin, new[] { Reading(value) });
            }

            // Only the 200 must raise a spike warning; the flat stretch and the climb must not.
            var spike = Assert.Single(context.Alerts, a => a.Alert.Severity == "warning").Alert;
            Assert.StartsWith("Possible spike detected for property 'Incoming.Temp' with value '200'", spike.Message);
            var trends = context.Alerts.Where(a => a.Alert.Severity == "info").Select(a => a.Alert.Message).ToList();
            // Throttling at 30 seconds is expected to cut the two trend alerts of the climb to
            // one.
            Assert.Equal(trendAlerts, trends.Count);
            Assert.All(trends, m => Assert.EndsWith("The values appear to be going Up.", m));
        }

        [Fact]
        public void SpikeEventsKeepTheIncomingValue()
        {
            var model = RulesTestModels.Thermostat();
            model.DataCollectionDefinitions[0].PropertiesToTrack[0] = "Incoming.Temp";
            model.PropertyAnomalyDetectionDefinitions.Add(new PropertyAnomalyDetectionDefinition { PropertyName = "Incoming.Temp", Size = 50, SpikeDetectionEnabled = true, SpikeEventListName = "Temps" });
            var processor = new RuleBasedTwinMessageProcessor(model);
            var twin = RulesTestModels.Instance(model);
            var context = new RulesProcessingContext();

            // Sixty near-flat readings and then 200.
            foreach (var value in Enumerable.Range(0, 61).Select(i => i < 60 ? 100 + i % 3 * 0.1 : 200))
            {
                context.Now = context.Now.AddSeconds(1);
                processor.ProcessMessages(context, twin, new[] { Reading(value) });
            }

            // The spike event list gets exactly one event, and it keeps the incoming 200 under
            // Incoming.Temp.
            Assert.Equal("200", Assert.Single(twin.EventLists["Temps"]).Properties["Incoming.Temp"].Value);
        }
    }
}
