using System;
using System.IO;
using System.Threading.Tasks;
using Aldator.AzureDigitalTwins.PersistenceProvider;
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Core.Exceptions;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Aldator.Streaming.Stubs.AdtStandIn;
using Azure.DigitalTwins.Core;
using Azure.Identity;
using Xunit;

namespace Aldator.Streaming.Tests
{
    /// <summary>
    /// Starts the local Azure Digital Twins stand-in where adt.runsettings points the test host
    /// (its certificate folder, sign-in host and proxy), and uploads the pump's DTDL model to it.
    /// </summary>
    public sealed class AdtStandInFixture : IDisposable
    {
        public const string ModelId = "dtmi:com:example:pump;1";

        public AdtStandInFixture()
        {
            // SSL_CERT_DIR must be set. Create writes the hashed CA into the subfolder "trust" of
            // the folder it is given, so passing the parent of the first entry puts the CA in that
            // entry when the entry's last folder is named trust.
            string trust = Environment.GetEnvironmentVariable("SSL_CERT_DIR").Split(':')[0];
            var (localhost, discovery) = StandInCertificates.Create(Path.GetDirectoryName(trust));
            // The server listens on the port named in AZURE_AUTHORITY_HOST, so sign-in requests
            // sent to that authority reach this server.
            Server = new AdtStandInServer(new Uri(Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST")).Port, localhost, discovery);
            Server.Start();

            var client = new DigitalTwinsClient(Server.Endpoint, new ClientSecretCredential("tenant", "admin", "secret"));
            // Both pump components, aldator_rtdt and meter, use the first interface as their
            // schema, so each holds its own double temperature.
            client.CreateModels(new[]
            {
                "{\"@id\":\"dtmi:com:example:pump:rtdt;1\",\"@type\":\"Interface\",\"@context\":\"dtmi:dtdl:context;2\",\"contents\":[{\"@type\":\"Property\",\"name\":\"temperature\",\"schema\":\"double\"}]}",
                "{\"@id\":\"" + ModelId + "\",\"@type\":\"Interface\",\"@context\":\"dtmi:dtdl:context;2\",\"contents\":[{\"@type\":\"Component\",\"name\":\"aldator_rtdt\",\"schema\":\"dtmi:com:example:pump:rtdt;1\"},{\"@type\":\"Component\",\"name\":\"meter\",\"schema\":\"dtmi:com:example:pump:rtdt;1\"}]}"
            });
        }

        public AdtStandInServer Server { get; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// ClientLibrary's live jobs, against the local Azure Digital Twins stand-in.
    /// </summary>
    public class ClientLibraryLiveTests : IClassFixture<AdtStandInFixture>
    {
        private readonly AdtStandInFixture _fixture;

        public ClientLibraryLiveTests(AdtStandInFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Puts the ADT connector's metadata into the grid under a new connection string, and returns it.</summary>
        private string StoreConnectorMetadata()
        {
            // GridConnection's static store is keyed by connection string, so a fresh string gives
            // every call its own set of grid objects within the test process.
            string connectionString = "grid-" + Guid.NewGuid().ToString("N");
            var metadata = new ADTConnectorMetadata(ConnectorState.Started | ConnectorState.Enabled, _fixture.Server.Endpoint, "tenant", "client", "secret",
                IntegrationPolicy.AldatorToAzureDigitalTwins_WriteThrough, 0);
            // LegacyStringKeyEncoder passes the string key through unchanged, so the entry sits
            // under exactly "__ADTConnector" in the shared connector-metadata namespace, written
            // with SCSerialize.
            new CacheBuilder<string, ADTConnectorMetadata>(Constants.SharedConnectorMetadataNamespace, GridConnection.Connect(connectionString))
                .SetSerialization(PersistenceConnectorMetadata.SCSerialize, PersistenceConnectorMetadata.SCDeserialize<ADTConnectorMetadata>)
                .SetKeyEncoder(new LegacyStringKeyEncoder())
                .Build().AddOrUpdate("__ADTConnector", metadata);
            return connectionString;
        }

        /// <summary>A provider initialized from the grid, as a twin's host does, holding one saved pump twin.</summary>
        private async Task<ClientLibrary> ProviderWithSavedTwin(RuleBasedTwinModel twin, string modelId = AdtStandInFixture.ModelId)
        {
            ClientLibrary library = new ClientLibrary(modelId);
            IPersistenceStorage storage = library;
            // The storage is initialized from the connection string before the twin is saved
            // through it.
            storage.Initialize(StoreConnectorMetadata());
            await storage.SaveAsync(((IPersistenceSerializer)library).SerializeToPersistenceDTO<AzureDigitalTwinDTO>(twin, modelId, twin.Id, null));
            return library;
        }

        [Fact]
        public async Task Initialize_FromGridMetadata_SavesAndLoadsTwinState()
        {
            RuleBasedTwinModel twin = PersistenceProviderTests.NewPumpTwinWithHistory();
            twin.Id = "pump-" + Guid.NewGuid().ToString("N");

            ClientLibrary library = await ProviderWithSavedTwin(twin);
            AzureDigitalTwinDTO loaded = await ((IPersistenceStorage)library).LoadAsync<AzureDigitalTwinDTO, AzureDigitalTwinDTO>(
                new AzureDigitalTwinDTO() { TwinId = twin.Id, ModelId = AdtStandInFixture.ModelId, ComponentName = "aldator_rtdt" });
            RuleBasedTwinModel copy = PersistenceProviderTests.NewPumpTwin();
            ((IPersistenceSerializer)library).UpdateRTDTFromPersistenceDTO(copy, loaded, null);

            Assert.True(((IPersistenceProvider)library).IsActive);
            PersistenceProviderTests.AssertSameState(twin, copy);
            Assert.Contains(twin.Id, library.GetInstanceIds(AdtStandInFixture.ModelId));
        }

        [Fact]
        public async Task UpdateProperty_DirectAndFromRule_IsReadBack()
        {
            RuleBasedTwinModel twin = PersistenceProviderTests.NewPumpTwin();
            twin.Id = "pump-" + Guid.NewGuid().ToString("N");
            // The twin is saved with temperature 20, so a later reading of 42.5 can only come from
            // the update below.
            twin.InstanceProperties["temperature"].Value = "20";
            ClientLibrary library = await ProviderWithSavedTwin(twin);

            // Writes 42.5 to the service. The rule then reads it back into the twin's temperature
            // and writes label "synced" to the service. Both are checked below.
            library.UpdateRTDTProperty(twin.Id, "temperature", 42.5);
            var context = new RulesProcessingContext() { Provider = library };
            ModelRule rule = new ModelRule()
            {
                Name = "sync",
                Text = $"IF IS_PERSISTENCE_CONFIGURED(\"AzureDT\") THEN label = \"read\" AND temperature = GET_NUMBER_RTDT_PROPERTY(\"AzureDT\", \"{twin.Id}\", \"temperature\") " +
                       $"AND UPDATE_STRING_RTDT_PROPERTY(\"AzureDT\", \"{twin.Id}\", \"label\", \"synced\")",
            };
            RuleExecutionResult result = RuleExecution.ExecuteRule(ParserStatics.Parse(rule, PersistenceProviderTests.PumpModel()), twin, context);

            // The rule's messages go into the failure text, so a failed parse or call shows why.
            Assert.True(result.Status == RuleExecutionStatus.RuleExecutionCompletedSuccessfully, string.Join(" ", result.Messages));
            Assert.Equal(42.5, double.Parse(twin.InstanceProperties["temperature"].Value));
            Assert.Equal("synced", library.GetRTDTProperty<string>(twin.Id, "label"));
        }

        [Fact]
        public async Task GetProperty_WithComponentPath_ReadsThatComponent()
        {
            RuleBasedTwinModel twin = PersistenceProviderTests.NewPumpTwin();
            twin.Id = "pump-" + Guid.NewGuid().ToString("N");
            ClientLibrary library = await ProviderWithSavedTwin(twin);
            AzureDigitalTwinDTO meter = new AzureDigitalTwinDTO() { TwinId = twin.Id, ModelId = AdtStandInFixture.ModelId, ComponentName = "meter" };
            meter.PropertyValues["temperature"] = 7.5;
            await ((IPersistenceStorage)library).SaveAsync(meter);
            // A component name holding a slash is saved with no assertion on it. The test fails
            // only if the save throws, and the meter value must still read back.
            AzureDigitalTwinDTO rejected = new AzureDigitalTwinDTO() { TwinId = twin.Id, ModelId = AdtStandInFixture.ModelId, ComponentName = "gauge/level" };
            await ((IPersistenceStorage)library).SaveAsync(rejected);

            // The path picks component meter, then temperature. 7.5 differs from anything saved
            // under aldator_rtdt, so the right component was read.
            Assert.Equal(7.5, library.GetProperty<double>(AdtStandInFixture.ModelId, twin.Id, "/meter/temperature"));
        }

        [Fact]
        public async Task UpdateRTDTProperty_TheTwinLacks_IsAdded()
        {
            RuleBasedTwinModel twin = PersistenceProviderTests.NewPumpTwin();
            twin.Id = "pump-" + Guid.NewGuid().ToString("N");
            // With temperature removed, the saved twin has no such property. The update must add
            // it for the read to return 42.5.
            twin.InstanceProperties.Remove("temperature");
            ClientLibrary library = await ProviderWithSavedTwin(twin);

            library.UpdateRTDTProperty(twin.Id, "temperature", 42.5);

            Assert.Equal(42.5, library.GetRTDTProperty<double>(twin.Id, "temperature"));
        }

        [Fact]
        public void Initialize_WithModelTheServiceLacks_ThrowsConfigurationError()
        {
            // This model id was never uploaded by the fixture, so Initialize finds it missing on
            // the service.
            IPersistenceStorage storage = new ClientLibrary("dtmi:com:example:missing;1");

            Assert.Throws<DigitalTwinConfigurationException>(() => storage.Initialize(StoreConnectorMetadata()));
        }
    }
}
