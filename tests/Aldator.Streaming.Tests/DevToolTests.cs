/*
 * Drives the rules engine's developer tool without its window, through DevTestEnvironment and the
 * processors, simulation managers, validator and exporter it reaches, in the same call order as
 * the window's handlers. Each test builds a pump model with Pump, opens it in a fresh environment
 * (usually via OpenWithInstance), picks Test or Simulation mode before adding instances, and then
 * sends messages, fires timers or steps simulations. Instances added in Test mode land in
 * TestInstances and those added in Simulation mode land in SimulationInstances. Alerts raised by
 * rules are posted to the AlertListener held by the class, and CSV and HTML files are written to a
 * temporary directory that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Newtonsoft.Json;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// The dev tool's jobs, driven through DevTestEnvironment and the classes it hands out the way
    /// the WPF window's handlers use them.
    /// </summary>
    public class DevToolTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per test class instance, so the CSV and HTML files of one test never
        /// meet another's.
        /// </summary>
        private readonly string _tempDir = Directory.CreateTempSubdirectory("devtool-tests").FullName;
        /// <summary>
        /// Shared with Pump, whose alert provider posts to this listener's Url; assertions read its
        /// Received list.
        /// </summary>
        private readonly AlertListener _alerts = new AlertListener();

        /// <summary>
        /// xUnit disposes each test's class instance, so the listener is closed and the files are
        /// removed after every test.
        /// </summary>
        public void Dispose()
        {
            _alerts.Dispose();
            // Recursive delete, because the directory still holds the CSV or HTML files a test
            // wrote.
            Directory.Delete(_tempDir, true);
        }

        [Fact]
        public async Task OpenModel_AddsInstancesByHandAndFromCsv_AndACsvWithAnUnknownPropertyAddsNothing()
        {
            // Covers both instance sets: one twin added by hand in Test mode and two from a CSV
            // file in Simulation mode.
            var environment = new DevTestEnvironment();
            // Opened from its JSON, as the window's "Open model" does.
            var model = JsonConvert.DeserializeObject<RulesEngineModel>(JsonConvert.SerializeObject(Pump()));
            // AddModel is expected to make the model current; the assertion on CurrentModel checks
            // that it is the same object, not a copy.
            environment.AddModel(model);
            // The mode must be set before AddOrUpdateInstance, because it decides which instance
            // set receives the twin.
            environment.Mode = DevTestMode.Test;
            environment.AddOrUpdateInstance(NewTwin(model, "twin-a"));

            environment.Mode = DevTestMode.Simulation;
            string csv = Path.Combine(_tempDir, "pumps.csv");
            // The header spells "temp" in lower case, yet the value is read back under "Temp", so
            // columns are matched to model properties without regard to case.
            File.WriteAllText(csv, "Id,temp,Status\npump-1,31.5,ok\npump-2,90,hot\n");
            await environment.LoadInstancesFromCsv(model.ModelName, csv);
            string badCsv = Path.Combine(_tempDir, "bad.csv");
            // Pressure is not a property of the pump, so loading this file must throw, and pump-3
            // must not appear among the simulation instances afterwards.
            File.WriteAllText(badCsv, "Id,Pressure\npump-3,2\n");
            var error = await Assert.ThrowsAsync<Exception>(() => environment.LoadInstancesFromCsv(model.ModelName, badCsv));

            Assert.Same(model, environment.CurrentModel);
            // The CSV rows went only to the simulation set, so the test set still holds only the
            // hand-made twin.
            Assert.Equal(new[] { "twin-a" }, environment.TestInstances[model.ModelName].Keys);
            // Ordered before comparing, because the dictionary's key order is not asserted.
            Assert.Equal(new[] { "pump-1", "pump-2" }, environment.SimulationInstances[model.ModelName].Keys.OrderBy(k => k));
            Assert.Equal("31.5", environment.GetTwinInstance("pump-1", model.ModelName).InstanceProperties["Temp"].Value);
            Assert.Equal("hot", environment.GetTwinInstance("pump-2", model.ModelName).InstanceProperties["Status"].Value);
            Assert.Contains("Pressure", error.Message);
        }

        [Fact]
        public void SendTestMessage_ChangesThePropertiesAndRaisesTheAlert()
        {
            // OpenWithInstance also registers the model's alert providers, without which
            // SEND_ALERT in TooHot would have no target.
            var (environment, model, info) = OpenWithInstance(DevTestMode.Test);

            // The first message (42) runs Normal and sets Status to "ok"; it is sent so that the
            // second one has a snapshot to differ from.
            RunAllMessageRules(environment, model, info, 42);
            // At 95.5, StoreTemp and TooHot run and Normal's condition fails, giving the three
            // statuses asserted below.
            var results = RunAllMessageRules(environment, model, info, 95.5);

            Assert.Equal(new[] { ("StoreTemp", RuleExecutionStatus.RuleExecutionCompletedSuccessfully), ("TooHot", RuleExecutionStatus.RuleExecutionCompletedSuccessfully), ("Normal", RuleExecutionStatus.ConditionNotMet) },
                results.Select(r => (r.RuleName, r.Status)));
            // Compared with the snapshot after the first message (Temp 42, Status "ok", Overheats
            // 0), the second changes all three: 95.5, "hot" and 1.
            Assert.Equal(new[] { "Overheats", "Status", "Temp" }, info.UpdatedProperties.OrderBy(p => p));
            Assert.Equal("95.5", info.Instance.InstanceProperties["Temp"].Value);
            Assert.Equal("hot", info.Instance.InstanceProperties["Status"].Value);
            // Only the second message exceeds 80, so exactly one alert is posted.
            string alert = Assert.Single(_alerts.Received);
            Assert.Contains("Pump too hot", alert);
            // The rule logs at level 2, which the assertion expects to be recorded with Warn
            // severity.
            Assert.Contains(environment.GetLogMessages(), l => l.Severity == DigitalTwin.Core.LogSeverity.Warn && l.Text.EndsWith("The pump is too hot"));
        }

        [Fact]
        public void PersistenceFunctions_InATestRun_GiveTheirPlaceholders()
        {
            var model = Pump();
            // Added after Normal, so it runs last and its placeholder overwrites the Overheats
            // value that TooHot just raised.
            model.MessageRules.Add(new ModelRule { Name = "Persisted", Text = "DO Overheats = GET_NUMBER_PROPERTY(\"AzureDT\", \"dtmi:com:example:pump;1\", \"pump-7\", \"/meter/reading\")" });
            var (environment, _, info) = OpenWithInstance(DevTestMode.Test, model);

            // At 95, TooHot sets Overheats to 1; the persisted rule then replaces it with "0",
            // since a Test run gives the persistence function's placeholder instead of reaching a
            // provider.
            var results = RunAllMessageRules(environment, model, info, 95);

            Assert.Equal(RuleExecutionStatus.RuleExecutionCompletedSuccessfully, results.Last().Status);
            Assert.Equal("0", info.Instance.InstanceProperties["Overheats"].Value);
        }

        [Fact]
        public void TriggerTimer_RunsTheTimersRules()
        {
            // Timer rules are run one per call with the instance's own processing context, as the
            // window does.
            var (environment, model, info) = OpenWithInstance(DevTestMode.Test);
            var processor = environment.MessageProcessors[model.ModelName];
            var timer = model.Timers.Single();

            // As the window's ExecuteTimerRules: one call per rule, resetting on the first.
            var results = timer.Rules.Select((r, i) => processor.ExecuteNextTimerRule(timer.Name, info.Instance, info.ProcessingContext, reset: i == 0)).ToList();

            // After the first rule the first tuple element is false, and after the second (last)
            // rule it is true.
            Assert.Equal(new[] { false, true }, results.Select(r => r.Item1));
            Assert.All(results, r => Assert.Equal(RuleExecutionStatus.RuleExecutionCompletedSuccessfully, r.Item3.Status));
            // Cool takes Temp from 20 to 10, and since 10 < 20, Cold sets Status to "cold".
            Assert.Equal("10", info.Instance.InstanceProperties["Temp"].Value);
            Assert.Equal("cold", info.Instance.InstanceProperties["Status"].Value);
        }

        [Fact]
        public void SingleModelSimulation_StepsTheTestInstancesByItsOwnTimeStepButLeavesTheSelectedOneToTheUser()
        {
            var model = Pump();
            // GET_TIME_INCREMENT writes the step length into Overheats, which lets the test see
            // the step duration that was applied.
            model.SimulationRules.Add(new ModelRule { Name = "Step", Text = "DO Overheats = GET_TIME_INCREMENT()" });
            var (environment, _, info) = OpenWithInstance(DevTestMode.Test, model);
            environment.AddOrUpdateInstance(NewTwin(model, "twin-b"));
            var simulation = environment.SingleModelSimulationManager;
            // Five-second steps: the increment is 5000 and the clock moves five seconds per step.
            simulation.TimeStepDurationInMilliseconds = 5000;
            simulation.StartTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // With nothing selected, StartSimulation's step reaches every test instance.
            var nothingSelected = new TreeDataContext();
            // Selects twin-b as the window's tree would, with the model name in its metadata, so
            // the next step skips it.
            var twinBSelected = new TreeDataContext { Type = DataType.Instance, Id = "twin-b", Metadata = { ["ModelName"] = model.ModelName } };

            // StartSimulation already runs a step at StartTime, so twin-a heats once here and once
            // in the next step.
            Assert.True(simulation.StartSimulation(nothingSelected));
            simulation.RunNextSimulationStep(twinBSelected);

            // One RunNextSimulationStep after the start moves the clock by one step of 5 seconds.
            Assert.Equal(simulation.StartTime.AddSeconds(5), simulation.CurrentSimulationTime);
            // twin-a is stepped twice: 20 + 25 + 25 = 70.
            Assert.Equal("70", info.Instance.InstanceProperties["Temp"].Value);
            Assert.Equal("5000", info.Instance.InstanceProperties["Overheats"].Value);
            // twin-b is stepped only by the start, because it was selected during the second step:
            // 20 + 25 = 45.
            Assert.Equal("45", environment.GetTwinInstance("twin-b", model.ModelName).InstanceProperties["Temp"].Value);
        }

        [Fact]
        public async Task MultiModelSimulation_RunsEveryModelUntilTheEndTime()
        {
            var environment = new DevTestEnvironment();
            var pump = Pump();
            // The factory's Build rule refers to the pump model by name, so the pump's name is
            // passed in.
            var factory = Factory(pump.ModelName);
            environment.AddModel(pump);
            environment.AddModel(factory);
            // Instances must be simulation instances, since the multi-model manager steps
            // SimulationInstances.
            environment.Mode = DevTestMode.Simulation;
            environment.AddOrUpdateInstance(NewTwin(pump, "pump-1"));
            environment.AddOrUpdateInstance(NewTwin(factory, "factory-1"));
            var simulation = await RunSimulationToItsEnd(environment);
            // Once the end time has been reached, one more step is refused with
            // SimulationOverException.
            Assert.Throws<SimulationOverException>(() => simulation.RunNextSimulationStep());

            // pump-1 heats up three times (20 -> 95); the factory creates pump-new (Temp 50) in its
            // first step and delays itself, so pump-new heats up in the next two steps (-> 100).
            var pumps = environment.SimulationInstances[pump.ModelName].Values;
            // Sorted by Id, because creation order in the instance dictionary is not asserted.
            Assert.Equal(new[] { ("pump-1", "95"), ("pump-new", "100") }, pumps.Select(i => (i.Instance.Id, i.Instance.InstanceProperties["Temp"].Value)).OrderBy(p => p.Id));
            // Built is 1 after the first step, so the factory's condition fails afterwards and no
            // second pump-new is created.
            Assert.Equal("1", environment.GetTwinInstance("factory-1", factory.ModelName).InstanceProperties["Built"].Value);
        }

        [Fact]
        public async Task MultiModelSimulation_TwinDelayedToTheCurrentStep_RunsOnTheNextStep()
        {
            var environment = new DevTestEnvironment();
            var pump = Pump();
            // DELAY(0) asks to wait until the current step, which must not hold the twin back from
            // later steps.
            pump.SimulationRules[0].Text = "IF DELAY(0) THEN Temp = Temp + 25";
            environment.AddModel(pump);
            environment.Mode = DevTestMode.Simulation;
            environment.AddOrUpdateInstance(NewTwin(pump, "pump-1"));
            await RunSimulationToItsEnd(environment);

            // The twin heated in all three steps: 20 + 3 × 25 = 95.
            Assert.Equal("95", environment.GetTwinInstance("pump-1", pump.ModelName).InstanceProperties["Temp"].Value);
        }

        [Fact]
        public void ExportToHtml_ListsTheModelsRulesAndProperties()
        {
            var model = Pump();
            string path = Path.Combine(_tempDir, "model.html");

            // Written to the temporary directory, which Dispose removes.
            HtmlExporter.SaveModelAsHtml(model, path);

            string html = File.ReadAllText(path);
            Assert.Contains($"<H2>Model: {model.ModelName}</H2>", html);
            // Line breaks are normalised first, so the assertion holds whichever newline the
            // exporter writes; the cells are name, type, initial value and a status column that
            // the assertion expects to read "Not configured".
            Assert.Contains("<td>Temp</td>\n<td>Number</td>\n<td>20</td>\n<td>Not configured</td>", html.Replace("\r\n", "\n"));
            // Rule texts contain quotes and comparison signs, so each one is expected in its
            // HTML-encoded form.
            Assert.All(model.MessageRules, r => Assert.Contains($"<td>{r.Name}</td>\n<td>{WebUtility.HtmlEncode(r.Text)}</td>", html.Replace("\r\n", "\n")));
        }

        [Fact]
        public void ValidateModel_ReportsTheBadRulesOnly()
        {
            var model = Pump();
            // Inserted after StoreTemp so that the bad rules sit between valid ones, which must
            // produce no entries.
            model.MessageRules.Insert(1, new ModelRule { Name = "Broken", Text = "WHEN Incoming.Temp > 1 THEN Status = \"x\"" });
            model.MessageRules.Add(new ModelRule { Name = "OnlyDone", Text = "DONE" });

            // Validation parses the rules without running them; only rules that fail to parse are
            // reported, in model order.
            var errors = ExecutionHelper.ValidateModel(model);

            Assert.Equal(new[] { ("Broken", "Rules start with either IF or DO"), ("OnlyDone", "Rule could not be parsed correctly.") },
                errors.Select(e => (e.RuleName, e.ErrorMessage)));
        }

        [Fact]
        public void SendToTwin_InATestRun_IsProcessedByTheTargetInstance()
        {
            var model = Pump();
            // Only twin-a meets the InstanceId condition, so twin-b, which runs the same rules
            // when it receives the message, does not forward it again.
            model.MessageRules.Add(new ModelRule { Name = "Forward", Text = $"IF InstanceId = \"twin-a\" THEN SEND_TO_TWIN(\"{model.ModelName}\", \"twin-b\", \"Reading\")" });
            var (environment, _, info) = OpenWithInstance(DevTestMode.Test, model);
            // AddOrUpdateInstance returns the new instance's InstanceInfo, which lets the test
            // read twin-b's state directly.
            var twinB = environment.AddOrUpdateInstance(NewTwin(model, "twin-b"));

            var results = RunAllMessageRules(environment, model, info, 55);

            Assert.All(results, r => Assert.NotEqual(RuleExecutionStatus.ActionFailed, r.Status));
            // The Reading collection tracks Temp, so twin-b receives twin-a's Temp after StoreTemp
            // set it to 55.
            Assert.Equal("55", twinB.Instance.InstanceProperties["Temp"].Value);
        }

        [Theory]
        [InlineData(0.5, "12:00:00:000")]
        [InlineData(1.5, "12:00:00:000 (+1 day)")]
        [InlineData(2.25, "06:00:00:000 (+ 2 days)")]
        public void SimulationTime_ShowsWholeDaysBesideTheTimeOfDay(double days, string expected)
        {
            // A manager that has not run a step is enough, because the formatting reads only the
            // start and current times and the status.
            var simulation = new DevTestEnvironment().SingleModelSimulationManager;
            simulation.StartTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // StepMode is set so that the manager treats the simulation as running when formatting
            // the time.
            simulation.SimulationStatus = SimulationStatus.StepMode;
            // 0.5 days is noon on the first day with no suffix, 1.5 days is noon with "(+1 day)",
            // and 2.25 days is six o'clock with "(+ 2 days)", exactly as the expected strings are
            // written.
            simulation.CurrentSimulationTime = simulation.StartTime.AddDays(days);

            Assert.Equal(expected, simulation.GetCurrentTimeAsString());
        }

        #region Models and helpers
        /// <summary>
        /// A pump: Temp (20), Status ("ok"), Overheats (0); message rules StoreTemp, TooHot (alert
        /// and warning above 80) and Normal; a Cooldown timer; simulation
        /// rule HeatUp (+25); the data collection Reading (Temp); the alert provider ops, which
        /// posts to this test's listener. The model name is unique per call.
        /// </summary>
        private RulesEngineModel Pump()
        {
            // Built fresh on every call, so tests that change its rule lists do not affect one
            // another.
            return new RulesEngineModel
            {
                ModelName = "Pump" + Guid.NewGuid().ToString("N"),
                LanguageVersion = "2",
                InstanceProperties =
                {
                    new ModelProperty { Name = BuiltInPropertyNames.InstanceId, Type = ModelPropertyType.String },
                    new ModelProperty { Name = BuiltInPropertyNames.ModelName, Type = ModelPropertyType.String },
                    new ModelProperty { Name = "Temp", Type = ModelPropertyType.Number, InitialValue = "20" },
                    new ModelProperty { Name = "Status", Type = ModelPropertyType.String, InitialValue = "ok" },
                    new ModelProperty { Name = "Overheats", Type = ModelPropertyType.Number, InitialValue = "0" },
                },
                MessageProperties = new MessageDefinition { Incoming = { new ModelProperty { Name = "Temp", Type = ModelPropertyType.Number } } },
                MessageRules =
                {
                    new ModelRule { Name = "StoreTemp", Text = "DO Temp = Incoming.Temp" },
                    new ModelRule { Name = "TooHot", Text = "IF Incoming.Temp > 80 THEN Status = \"hot\" AND Overheats = Overheats + 1 AND SEND_ALERT(\"ops\", \"critical\", \"Pump too hot\", \"Above 80\") AND LOG_MESSAGE(2, \"The pump is too hot\")" },
                    new ModelRule { Name = "Normal", Text = "IF Incoming.Temp <= 80 THEN Status = \"ok\"" },
                },
                Timers =
                {
                    new RulesEngineTimer
                    {
                        // Cooldown's two rules run in order: Cool lowers Temp by 10, then Cold
                        // compares the lowered value with 20.
                        Name = "Cooldown", IntervalInSeconds = 60,
                        Rules = { new ModelRule { Name = "Cool", Text = "DO Temp = Temp - 10" }, new ModelRule { Name = "Cold", Text = "IF Temp < 20 THEN Status = \"cold\"" } },
                    },
                },
                SimulationRules = { new ModelRule { Name = "HeatUp", Text = "DO Temp = Temp + 25" } },
                DataCollectionDefinitions = { new DataCollection { Name = "Reading", PropertiesToTrack = { "Temp" } } },
                AlertProviders = { new AlertProviderDefinition { Name = "ops", AlertProviderType = "Slack", Url = _alerts.Url } },
            };
        }

        /// <summary>
        /// A factory that, in its first simulation step, creates a pump from its Seed data
        /// collection (Temp 50) and then waits five seconds.
        /// </summary>
        private static RulesEngineModel Factory(string pumpModelName)
        {
            // Temp is the only property named by Seed, so the created pump starts at 50 and heats
            // from there.
            return new RulesEngineModel
            {
                ModelName = "Factory" + Guid.NewGuid().ToString("N"),
                LanguageVersion = "2",
                InstanceProperties =
                {
                    new ModelProperty { Name = "Built", Type = ModelPropertyType.Number, InitialValue = "0" },
                    new ModelProperty { Name = "Temp", Type = ModelPropertyType.Number, InitialValue = "50" },
                },
                SimulationRules =
                {
                    new ModelRule { Name = "Build", Text = $"IF Built = 0 AND CREATE_INSTANCE(\"{pumpModelName}\", \"pump-new\", \"Seed\") AND DELAY(5000) THEN Built = 1" },
                },
                DataCollectionDefinitions = { new DataCollection { Name = "Seed", PropertiesToTrack = { "Temp" } } },
            };
        }

        /// <summary>
        /// Returns the environment, the model and the InstanceInfo of a twin "twin-a" added in the
        /// given mode; with no model given, a fresh Pump is used.
        /// </summary>
        private (DevTestEnvironment, RulesEngineModel, InstanceInfo) OpenWithInstance(DevTestMode mode, RulesEngineModel model = null)
        {
            model ??= Pump();
            var environment = new DevTestEnvironment();
            environment.AddModel(model);
            // Keyed by provider name, the name SEND_ALERT uses ("ops").
            environment.AlertProviders = model.AlertProviders.ToDictionary(p => p.Name);
            // Set before the twin is added, so it goes into the set that belongs to the mode.
            environment.Mode = mode;
            return (environment, model, environment.AddOrUpdateInstance(NewTwin(model, "twin-a")));
        }

        /// <summary>
        /// Starts the multi-model simulation at 2024-01-01 with one-second steps, no pause between
        /// them and the end time two seconds later, and runs the two steps after the first.
        /// </summary>
        private static async Task<SimulationManager> RunSimulationToItsEnd(DevTestEnvironment environment)
        {
            // The multi-model manager, as opposed to SingleModelSimulationManager, which the
            // single-model test uses.
            var simulation = environment.SimulationManager;
            // No pause, so the stepping calls return without waiting between steps.
            simulation.DelayBetweenStepsInSeconds = 0;
            simulation.StartTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // With one-second steps, the start step plus the two calls below reach the end time,
            // giving three steps in all.
            simulation.EndTime = simulation.StartTime.AddSeconds(2);
            // Awaited because starting runs the first step asynchronously; the argument passed is
            // false.
            await simulation.StartSimulation(false);
            simulation.RunNextSimulationStep();
            simulation.RunNextSimulationStep();
            return simulation;
        }

        private static RuleBasedTwinModel NewTwin(RulesEngineModel model, string id)
        {
            // Model and Id are set on the object and passed again to Init, which prepares the twin
            // for that model.
            var twin = new RuleBasedTwinModel { Model = model.ModelName, Id = id };
            twin.Init(id, model.ModelName);
            return twin;
        }

        /// <summary>
        /// A message of the model with only Temp set; the boolean passed to the constructor is
        /// true.
        /// </summary>
        private static RuleBasedTwinMessage NewMessage(RulesEngineModel model, double temp)
        {
            var message = new RuleBasedTwinMessage(model, DateTimeOffset.Now, true);
            // Invariant culture keeps the decimal point, so 95.5 is stored as "95.5" whatever the
            // machine's culture.
            message.Properties["Temp"] = ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.Number, temp.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return message;
        }

        /// <summary>
        /// The window's "Send message": every message rule in turn, then the property snapshot.
        /// </summary>
        private static List<RuleExecutionResult> RunAllMessageRules(DevTestEnvironment environment, RulesEngineModel model, InstanceInfo info, double temp)
        {
            var message = NewMessage(model, temp);
            // Stamped with the processing context's time, so time-based functions see the
            // context's clock rather than the wall clock.
            message.OriginationTimestamp = info.ProcessingContext.GetCurrentTime();
            var processor = environment.MessageProcessors[model.ModelName];
            // Each ExecuteNextMessageRule call runs the next rule, so one call per rule in the
            // model runs them all once; Item3 is that rule's result.
            var results = model.MessageRules.Select(_ => processor.ExecuteNextMessageRule(info.ProcessingContext, info.Instance, message).Item3).ToList();
            // Refreshes the instance's property snapshot, which UpdatedProperties compares
            // against.
            info.UpdatePropertyInfo();
            return results;
        }

        #endregion
    }
}
