/*
 * Exercises the Azure Digital Twins persistence provider, ClientLibrary, along three paths:
 * generating DTDL interfaces from a zipped rules model package or from twin classes, turning twins
 * into AzureDigitalTwinDTO records and back, and the persistence rule functions that call the
 * service through a processing context. Service calls go to RecordingDigitalTwinsClient, which
 * NewProvider puts into the provider's private client field; it keeps the JSON patches it receives
 * and serves twins from its dictionary. The pump model and twins built by the helpers are the
 * shared fixtures, and AssertSameState compares the state a record carries. Parallel runs are
 * disabled for the collection because one test changes the process's TZ variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Aldator.AzureDigitalTwins.PersistenceProvider;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Azure;
using Azure.DigitalTwins.Core;
using Microsoft.Extensions.Logging.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// The Azure Digital Twins persistence provider: DTDL generation, the mapping of twins to the
    /// service's record, and the persistence rule functions that reach the provider. The service
    /// itself is replaced by a client that records the patches sent and serves the twins handed to it.
    /// </summary>
    /// <remarks>Not run beside other tests: one test sets the process's time zone.</remarks>
    [CollectionDefinition(nameof(PersistenceProviderTests), DisableParallelization = true)]
    [Collection(nameof(PersistenceProviderTests))]
    public class PersistenceProviderTests
    {
        /// <summary>
        /// The DTDL model id used throughout; the component interface id is derived from it by
        /// inserting ":rtdt" before the version.
        /// </summary>
        private const string AdtModelId = "dtmi:com:example:pump;1";

        #region Helpers

        /// <summary>A twin whose public properties are its state (the non-rules path).</summary>
        public class QueueTwin : DigitalTwinBase
        {
            /// <summary>Readings, newest last.</summary>
            public LinkedList<int> Recent { get; set; } = new LinkedList<int>();

            /// <summary>Work items, the next one on top.</summary>
            public Stack<string> Pending { get; set; } = new Stack<string>();

            /// <summary>Limits in order.</summary>
            public List<double> Limits { get; set; } = new List<double>();

            /// <summary>The most readings kept, if set.</summary>
            public int? Capacity { get; set; }
        }

        /// <summary>Stands in for the service: records the patches and serves the twins it holds.</summary>
        private sealed class RecordingDigitalTwinsClient : DigitalTwinsClient
        {
            /// <summary>
            /// Each UpdateDigitalTwin call adds one entry, with the patch document as JSON text.
            /// </summary>
            public List<(string TwinId, string Patch)> Patches { get; } = new List<(string TwinId, string Patch)>();

            /// <summary>
            /// Filled by a test before the call that reads twins.
            /// </summary>
            public Dictionary<string, BasicDigitalTwin> Twins { get; } = new Dictionary<string, BasicDigitalTwin>();

            public override Response UpdateDigitalTwin(string digitalTwinId, JsonPatchDocument jsonPatchDocument, ETag? ifMatch = null, CancellationToken cancellationToken = default)
            {
                // Null is returned as the response, so the tests only need the recorded patch.
                Patches.Add((digitalTwinId, jsonPatchDocument.ToString()));
                return null;
            }

            public override Task<Response<T>> GetDigitalTwinAsync<T>(string digitalTwinId, CancellationToken cancellationToken = default)
            {
                // An unknown id is reported as a 404 RequestFailedException.
                if (!Twins.TryGetValue(digitalTwinId, out BasicDigitalTwin twin))
                {
                    throw new RequestFailedException(404, $"Twin {digitalTwinId} not found");
                }
                // The cast through object lets the stored BasicDigitalTwin be returned for the
                // generic T that callers ask for.
                return Task.FromResult(Response.FromValue((T)(object)twin, null));
            }
        }

        /// <summary>A provider whose service calls go to the given client.</summary>
        private static ClientLibrary NewProvider(RecordingDigitalTwinsClient client)
        {
            // Created without a connection; the provider only reaches a service through the client
            // set below.
            ClientLibrary provider = new ClientLibrary(AdtModelId);
            // Reflection writes the private _dtClient field, so calls that would go to the service
            // reach the recording client instead.
            typeof(ClientLibrary).GetField("_dtClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, client);
            return provider;
        }

        /// <summary>The rules model of a pump: three properties, an event list, a property under anomaly detection and one telemetry value.</summary>
        internal static RulesEngineModel PumpModel()
        {
            // Each definition below yields its own DTDL entry in the generated component: three
            // properties, an event-list map, a data-point list and one telemetry value.
            RulesEngineModel model = new RulesEngineModel() { ModelName = "Pump", LanguageVersion = "2" };
            model.InstanceProperties.Add(new ModelProperty() { Name = "temperature", Type = ModelPropertyType.Number });
            model.InstanceProperties.Add(new ModelProperty() { Name = "running", Type = ModelPropertyType.Boolean });
            model.InstanceProperties.Add(new ModelProperty() { Name = "label", Type = ModelPropertyType.String });
            model.EventListDefinitions.Add(new EventListDefinition() { Name = "alarms" });
            model.PropertyAnomalyDetectionDefinitions.Add(new PropertyAnomalyDetectionDefinition() { PropertyName = "temperature", Size = 10 });
            model.MessageProperties.Incoming.Add(new ModelProperty() { Name = "flow", Type = ModelPropertyType.Number });
            return model;
        }

        /// <summary>A pump twin with the model's definitions and default values.</summary>
        internal static RuleBasedTwinModel NewPumpTwin()
        {
            // Id and Model match the record's twin id and the rules model name used by the tests.
            RuleBasedTwinModel twin = new RuleBasedTwinModel() { Id = "pump-1", Model = "Pump" };
            foreach (ModelProperty property in PumpModel().InstanceProperties)
            {
                // Type defaults only; NewPumpTwinWithHistory and the tests set values afterwards.
                twin.InstanceProperties[property.Name] = ModelPropertyObject.CreateNewPropertyObject(property.Type);
            }
            twin.EventListDefinitions["alarms"] = new EventListDefinition() { Name = "alarms" };
            // Size 10 matches the model's definition; the round trip expects the restored
            // data-point list to take this size as its MaxSize.
            twin.PropertyAnomalyDetectionDefinitions["temperature"] = new PropertyAnomalyDetectionDefinition() { PropertyName = "temperature", Size = 10 };
            return twin;
        }

        /// <summary>A pump twin with set properties, two alarm events (one with a property) and three temperature data points.</summary>
        internal static RuleBasedTwinModel NewPumpTwinWithHistory()
        {
            RuleBasedTwinModel twin = NewPumpTwin();
            twin.InstanceProperties["temperature"].Value = "21.5";
            twin.InstanceProperties["running"].Value = "True";
            twin.InstanceProperties["label"].Value = "pump A";
            // UTC timestamps, so a comparison after the round trip does not depend on the local
            // time zone.
            RulesEngineEvent alarm = new RulesEngineEvent(new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc));
            alarm.Properties["level"] = new ModelPropertyObject() { Type = ModelPropertyType.Number, Value = "3" };
            twin.EventLists["alarms"] = new List<RulesEngineEvent>() { alarm, new RulesEngineEvent(new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc)) };
            // Capacity 10; three points are added, with minutes 0 to 2 and values 20 to 22.
            twin.AnomalyDetectionDataPoints["temperature"] = new ManagedList<AnomalyDetectionDataPoint>(10);
            for (int i = 0; i < 3; i++)
            {
                twin.AnomalyDetectionDataPoints["temperature"].AddItem(new AnomalyDetectionDataPoint(new DateTime(2024, 5, 1, 8, i, 0, DateTimeKind.Utc), 20 + i));
            }
            return twin;
        }

        /// <summary>Asserts that the copy holds the original's properties, alarm events and temperature data points.</summary>
        internal static void AssertSameState(RuleBasedTwinModel original, RuleBasedTwinModel copy)
        {
            // The property dictionaries are compared as a whole, so names, types and values must
            // all survive.
            Assert.Equal(original.InstanceProperties, copy.InstanceProperties);
            // Events are compared by timestamp and a text of their properties, since the event
            // objects themselves are not compared by value.
            Assert.Equal(
                original.EventLists["alarms"].Select(e => (e.EventTimeStamp, string.Join(",", e.Properties.Select(p => $"{p.Key}={p.Value.Type}:{p.Value.Value}")))),
                copy.EventLists["alarms"].Select(e => (e.EventTimeStamp, string.Join(",", e.Properties.Select(p => $"{p.Key}={p.Value.Type}:{p.Value.Value}")))));
            // Data points are compared as (timestamp, value) pairs, in list order.
            Assert.Equal(
                original.AnomalyDetectionDataPoints["temperature"].Items.Select(p => (p.TimeStamp, p.Data)),
                copy.AnomalyDetectionDataPoints["temperature"].Items.Select(p => (p.TimeStamp, p.Data)));
        }

        /// <summary>The record as LoadAsync reads it back from the service: every value as its JSON text.</summary>
        private static AzureDigitalTwinDTO AsReadFromService(AzureDigitalTwinDTO dto)
        {
            // Copies the record, then replaces its values below.
            AzureDigitalTwinDTO loaded = new AzureDigitalTwinDTO(dto);
            foreach (string key in dto.PropertyValues.Keys)
            {
                // Each value becomes the text of its System.Text.Json element, which stands for
                // the form LoadAsync hands back, so the collection readers must parse text rather
                // than the original objects.
                loaded.PropertyValues[key] = System.Text.Json.JsonSerializer.SerializeToElement(dto.PropertyValues[key]).ToString();
            }
            return loaded;
        }

        private static string NewTempDirectory()
        {
            // A unique name under the system's temp path, so concurrent runs do not share files.
            string path = Path.Combine(Path.GetTempPath(), "adt-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        #endregion

        [Fact]
        public void ProduceADTModel_OfRulesModelPackage_WritesTwinAndComponentInterfaces()
        {
            string directory = NewTempDirectory();
            // The package holds model.json, the configuration, and modelDefinition.json, the rules
            // model; the generator reads both from the zip.
            string package = Path.Combine(directory, "pump");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "model.json"), JsonConvert.SerializeObject(new DigitalTwinConfiguration() { ModelType = "Pump", MessageType = "PumpMessage" }));
            File.WriteAllText(Path.Combine(package, "modelDefinition.json"), JsonConvert.SerializeObject(PumpModel()));
            string zip = Path.Combine(directory, "pump.zip");
            ZipFile.CreateFromDirectory(package, zip);
            string output = Path.Combine(directory, "pump-dtdl.json");

            (int code, string message, string details) = Generator.ProduceADTModel(null, zip, AdtModelId, "Pump", output, true, false);

            // On failure the assertion message shows the generator's details.
            Assert.True(code == 0, details);
            JArray interfaces = JArray.Parse(File.ReadAllText(output));
            JObject twin = (JObject)interfaces[0];
            JObject component = (JObject)interfaces[1];
            Assert.Equal(AdtModelId, (string)twin["@id"]);
            Assert.Equal("Interface", (string)twin["@type"]);
            // The twin interface holds no schemas; everything describing rules state lives in the
            // component.
            Assert.Null(twin["schemas"]);
            // The twin interface's only content is the aldator_rtdt component, whose schema is the
            // derived component id.
            Assert.Equal("Component aldator_rtdt dtmi:com:example:pump:rtdt;1", string.Join("|", twin["contents"].Select(c => $"{c["@type"]} {c["name"]} {c["schema"]}")));
            Assert.Equal("dtmi:com:example:pump:rtdt;1", (string)component["@id"]);
            string eventListSchema = "dtmi:com:example:pump:eventlist__alarms:list_1;1";
            // Contents follow the model's order: instance properties, then event lists, then
            // anomaly data points, then incoming message values as telemetry.
            Assert.Equal(new[]
            {
                "Property temperature double",
                "Property running boolean",
                "Property label string",
                $"Property eventList__alarms {eventListSchema}",
                "Property datapoints__temperature dtmi:com:example:pump:datapoints__temperature:list_1;1",
                "Telemetry flow double",
            }, component["contents"].Select(c => $"{c["@type"]} {c["name"]} {c["schema"]}"));
            JToken eventMap = component["schemas"].Single(s => (string)s["@id"] == eventListSchema);
            Assert.Equal("Map", (string)eventMap["@type"]);
            // The map's value schema is resolved by id among the component's schemas, and must be
            // an object with a timestamp and a properties field.
            JToken eventObject = component["schemas"].Single(s => (string)s["@id"] == (string)eventMap["mapValue"]["schema"]);
            Assert.Equal(new[] { "EventTimeStamp", "Properties" }, eventObject["fields"].Select(f => (string)f["name"]));
            // The generator writes back into the zip's model.json the DTDL model name and switches
            // persistence on.
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (StreamReader reader = new StreamReader(archive.GetEntry("model.json").Open()))
            {
                DigitalTwinConfiguration configuration = JsonConvert.DeserializeObject<DigitalTwinConfiguration>(reader.ReadToEnd());
                Assert.Equal(AdtModelId, configuration.AzureDigitalTwinModelName);
                Assert.True(configuration.EnablePersistence);
            }
            // Removed only when every assertion passed, so a failed run leaves its files for
            // inspection.
            Directory.Delete(directory, true);
        }

        [Fact]
        public void ProduceAldaTorRTDTModel_WithIncomingPropertyNamedAsInstanceProperty_HoldsEachNameOnce()
        {
            // The same array is passed as instance properties and as incoming message properties,
            // so "Temp" would be generated twice without a check.
            RulesBasedModelPropertyInfo[] temp = { new RulesBasedModelPropertyInfo() { Name = "Temp", PropertyType = typeof(double) } };

            JObject component = JObject.Parse(Generator.ProduceAldaTorRTDTModel(AdtModelId, "Pump", null, null, temp, temp, false));

            List<string> names = component["contents"].Select(c => (string)c["name"]).ToList();
            // Comparing the list with its distinct values fails on any repeated name.
            Assert.Equal(names.Distinct(), names);
        }

        [Fact]
        public void RuleBasedTwin_WithUnsetDate_IsSavedWithoutIt()
        {
            RuleBasedTwinModel twin = NewPumpTwin();
            // A date property created without a value.
            twin.InstanceProperties["serviced"] = ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.DateTimeString);

            // Passing null as the property array selects the rules-based twin path.
            AzureDigitalTwinDTO dto = ((IPersistenceSerializer)new ClientLibrary(AdtModelId)).SerializeToPersistenceDTO<AzureDigitalTwinDTO>(twin, AdtModelId, "pump-1", null);

            // Only the three pump properties remain, in model order; the unset date is left out of
            // the record.
            Assert.Equal(new[] { "temperature", "running", "label" }, dto.PropertyValues.Keys);
        }

        [Fact]
        public void RuleBasedTwin_ThroughPersistenceRecord_ComesBackUnchanged()
        {
            RuleBasedTwinModel original = NewPumpTwinWithHistory();
            IPersistenceSerializer serializer = new ClientLibrary(AdtModelId);

            AzureDigitalTwinDTO dto = serializer.SerializeToPersistenceDTO<AzureDigitalTwinDTO>(original, AdtModelId, "pump-1", null);
            RuleBasedTwinModel copy = NewPumpTwin();
            // Read into a fresh twin that already holds the definitions, as a loaded twin would.
            serializer.UpdateRTDTFromPersistenceDTO(copy, dto, null);

            AssertSameState(original, copy);
            // The restored list keeps the twin's definition size of 10, not the three points it
            // holds.
            Assert.Equal(10, copy.AnomalyDetectionDataPoints["temperature"].MaxSize);
        }

        [Fact]
        public void TwinCollections_ReadBackFromService_KeepTheirOrder()
        {
            QueueTwin original = new QueueTwin();
            original.Recent.AddLast(1);
            original.Recent.AddLast(2);
            original.Recent.AddLast(3);
            // Pushed first, so "second" ends up on top.
            original.Pending.Push("first");
            original.Pending.Push("second");
            original.Limits.AddRange(new[] { 1.5, 2.5 });
            original.Capacity = 4;
            IPersistenceSerializer serializer = new ClientLibrary(AdtModelId);
            // Only QueueTwin's own properties are persisted, not those inherited from
            // DigitalTwinBase.
            PropertyInfo[] properties = typeof(QueueTwin).GetProperties().Where(p => p.DeclaringType == typeof(QueueTwin)).ToArray();

            AzureDigitalTwinDTO dto = serializer.SerializeToPersistenceDTO<AzureDigitalTwinDTO>(original, AdtModelId, "queue-1", properties);
            QueueTwin copy = new QueueTwin();
            // Read back from the service form, where each collection arrives as JSON text.
            serializer.UpdateRTDTFromPersistenceDTO(copy, AsReadFromService(dto), properties);

            Assert.Equal(new[] { 1, 2, 3 }, copy.Recent);
            // A stack enumerates from the top, so "second" before "first" shows the top item is
            // kept on top.
            Assert.Equal(new[] { "second", "first" }, copy.Pending);
            Assert.Equal(new[] { 1.5, 2.5 }, copy.Limits);
            Assert.Equal(4, copy.Capacity);
        }

        [Fact]
        public void ProduceAldaTorRTDTModel_OfTwinType_DescribesANullableByItsValueType()
        {
            // Only the declared properties, among them the int? Capacity.
            PropertyInfo[] properties = typeof(QueueTwin).GetProperties().Where(p => p.DeclaringType == typeof(QueueTwin)).ToArray();

            // Empty twin-property info and no rules-based property lists; the last argument is
            // false.
            JObject component = JObject.Parse(Generator.ProduceAldaTorRTDTModel(AdtModelId, "Queue", properties, new PropertyInfo[0], null, null, false));

            // Capacity is int?, and the schema given is that of int, "integer".
            Assert.Equal("integer", (string)component["contents"].Single(c => (string)c["name"] == "Capacity")["schema"]);
        }

        [Fact]
        public async Task Initialize_WithoutAnEnabledConnector_LogsNoConnectionString_AndSkipsSaves()
        {
            FakeLogger logger = new FakeLogger();
            ClientLibrary library = new ClientLibrary(AdtModelId, logger);
            IPersistenceStorage storage = library;
            // The connection string carries a password, which must not appear in any log record.
            string connectionString = "grid-" + Guid.NewGuid().ToString("N") + ";password=secret";

            // The string does not name an enabled connector, so the provider stays inactive.
            storage.Initialize(connectionString);
            // Saving while inactive is expected to return without raising.
            await storage.SaveAsync(((IPersistenceSerializer)library).SerializeToPersistenceDTO<AzureDigitalTwinDTO>(NewPumpTwin(), AdtModelId, "pump-1", null));

            Assert.False(storage.IsActive);
            // The logger's snapshot holds every record written, so no message may contain the
            // password.
            Assert.DoesNotContain(logger.Collector.GetSnapshot(), r => r.Message.Contains("secret"));
        }

        [Fact]
        public void UpdateProperty_WithArrayValue_SendsTheElements()
        {
            RecordingDigitalTwinsClient client = new RecordingDigitalTwinsClient();
            ClientLibrary provider = NewProvider(client);

            // A double array at a component path; the provider turns it into a single patch
            // operation.
            provider.UpdateProperty(AdtModelId, "pump-1", "/aldator_rtdt/limits", new[] { 1.5, 2.5 });

            (string twinId, string patch) = Assert.Single(client.Patches);
            Assert.Equal("pump-1", twinId);
            JToken operation = JArray.Parse(patch).Single();
            Assert.Equal("/aldator_rtdt/limits", (string)operation["path"]);
            // The array is sent as an object keyed by element index, so 1.5 and 2.5 become "0" and
            // "1".
            Assert.Equal(JObject.Parse("{\"0\":1.5,\"1\":2.5}"), operation["value"]);
        }

        [Fact]
        public void GetDateProperties_OutsideUtc_KeepTheInstant()
        {
            RecordingDigitalTwinsClient client = new RecordingDigitalTwinsClient();
            // Both getters below read this twin, whose "serviced" date is stored in UTC.
            client.Twins["pump-7"] = System.Text.Json.JsonSerializer.Deserialize<BasicDigitalTwin>(
                "{\"$dtId\":\"pump-7\",\"$metadata\":{\"$model\":\"dtmi:com:example:pump;1\"},\"aldator_rtdt\":{\"$metadata\":{},\"serviced\":\"2024-05-01T08:09:10Z\"}}");
            // The functions reach the provider through the descriptor's processing context.
            ContextDescriptor descriptor = new ContextDescriptor() { ProcessingContext = new RulesProcessingContext() { Provider = NewProvider(client) } };
            // Kept so that the finally block can restore it.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ value to
            // be read.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The returned text must still show the stored UTC instant, not a time converted
                // to the local zone; both getters must give the same text.
                Assert.Equal("2024-05-01 08:09:10Z", PersistenceProvidersFunctions.GetDateProperty(descriptor, "AzureDT", AdtModelId, "pump-7", "/aldator_rtdt/serviced"));
                Assert.Equal("2024-05-01 08:09:10Z", PersistenceProvidersFunctions.GetRTDTDateProperty(descriptor, "AzureDT", "pump-7", "serviced"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // Cleared again so later code reads the restored local zone.
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Theory]
        [InlineData(false, "AzureDT")]
        [InlineData(true, "Sql")]
        public void IsPersistenceConfigured_WithoutTheNamedProvider_IsFalse(bool withProvider, string providerType)
        {
            // The true case passes an Azure Digital Twins provider, which is not of the "Sql" type
            // asked for; the false case passes no provider at all.
            RulesProcessingContext context = new RulesProcessingContext() { Provider = withProvider ? new ClientLibrary(AdtModelId) : null };
            ModelRule rule = new ModelRule() { Name = "check", Text = $"IF IS_PERSISTENCE_CONFIGURED(\"{providerType}\") THEN label = \"configured\"" };
            RuleBasedTwinModel twin = NewPumpTwin();

            // The rule is parsed against the pump model and run directly, without a message
            // processor.
            RuleExecutionResult result = RuleExecution.ExecuteRule(ParserStatics.Parse(rule, PumpModel()), twin, context);

            Assert.Equal(RuleExecutionStatus.ConditionNotMet, result.Status);
            // The THEN part does not run, so label keeps the empty default from
            // CreateNewPropertyObject.
            Assert.Equal(string.Empty, twin.InstanceProperties["label"].Value);
        }
    }
}
