using Azure;
using Azure.DigitalTwins.Core;
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Core.Exceptions;
using Aldator.Streaming.RulesEngine.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// The ADT persistence provider client library.
    /// </summary>
    public class ClientLibrary : IPersistenceStorage, IPersistenceProvider, IPersistenceSerializer
    {
        #region private members

        // The component name in an ADT model containing serialized properties of RTDT-based digital twin models.
        public const string AldaTorRtdtComponentName = "aldator_rtdt";

        // An instance of the ADT client to perform operations against the ADT serives endpoint.
        private DigitalTwinsClient _dtClient;

        // The digital twin model the client's working with
        private string _adtModelName;

        // The model data describing this digital twin
        private DigitalTwinsModelData _modelData;

        // The AldaTor cache connection string
        private string _aldatorConnectionString;

        // The ILogger instance
        private ILogger _logger;

        // Indication of whether the persistence provider is enabled and initilized at least once
        private bool _isEnabledAndInitialized;

        // contains the last ADT service update time for a given digital twin Id
        private ConcurrentDictionary<string, DateTime> _lastUpdated = new();

        //Error logging throttling statistics to limit the number of 'too many retries' errors logged
        private static ErrorLogThrottlingStats TooManyRetriesStats = new ErrorLogThrottlingStats(429)
        {
            IntervalBetweenLoggings = TimeSpan.FromMinutes(5),
            LastTimeLogged = DateTime.MinValue
        };

        //Error logging throttling statistics to limit the number of 'too large request size' errors logged
        private static ErrorLogThrottlingStats RequestSizeTooLarge = new ErrorLogThrottlingStats((int)System.Net.HttpStatusCode.RequestEntityTooLarge)
        {
            IntervalBetweenLoggings = TimeSpan.FromMinutes(5),
            LastTimeLogged = DateTime.MinValue
        };

        #endregion

        #region public properties

        #region IPersistenceStorage

        /// <summary>
        /// Returns the time each twin has been most recently upddated in the ADT storage
        /// </summary>
        public IReadOnlyDictionary<string, DateTime> LastUpdated => _lastUpdated;

        /// <summary>
        /// True if the ADT persistence provider is enabled in both ADT and AldaTor and initialized at the libarary endpoint
        /// </summary>
        bool IPersistenceStorage.IsActive => _isEnabledAndInitialized;

        /// <summary>
        /// True if the ADT persistence provider is enabled in both ADT and AldaTor and initialized at the libarary endpoint
        /// </summary>
        bool IPersistenceProvider.IsActive => _isEnabledAndInitialized;

        /// <summary>
        /// Gets the ADT connector metadata instance fetched from the StatStore endpoint
        /// </summary>
        public ADTConnectorMetadata ADTConnectorMetadata { get; private set; }

        /// <summary>
        /// Receives the integration policy defined at the ADT connector metadata that defines our dt-AldaTor integration behaviors
        /// </summary>
        IntegrationPolicy IPersistenceStorage.Policy => (ADTConnectorMetadata != null) ? ADTConnectorMetadata.DigitalTwinIntegrationPolicy : default;

        /// <summary>
        /// Returns type of the persistence provider
        /// </summary>
        /// <value>
        /// PersistenceProviderType.AzureDT
        /// </value>
        public PersistenceProviderType ProviderType => PersistenceProviderType.AzureDT;

        #endregion

        #endregion
        private TimeSpan _minimumUpdateInterval = TimeSpan.Zero;
        private System.Collections.Concurrent.ConcurrentDictionary<string, AzureDigitalTwinDTO> _unprocessedUpdates = new ConcurrentDictionary<string, AzureDigitalTwinDTO>();
        private ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
        private Timer _unprocessedUpdatesTimer;
        private int _intervalInMilliseconds = 5000;

        /// <summary>
        /// Creates an instance of the Azure Digital Twin persistence provider client library
        /// </summary>
        /// <param name="adtModelName">Specifies the name of the ADT model associated with a twin of this concrete type</param>
        /// <param name="logger">A ILogger instance</param>
        public ClientLibrary(string adtModelName, ILogger logger = null)
        {
            _adtModelName = adtModelName;
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// Creates an instance of an Azure Digital Twin persistence provider client library
        /// </summary>
        /// <param name="adtModelName">Specifies the name of the ADT model associated with a twin of this concrete type</param>
        /// <param name="tenantId">The tenant identifier</param>
        /// <param name="clientId">The Azure service principal's client Id</param>
        /// <param name="clientSecret">The Azure service principal's client secret</param>
        /// <param name="adtEndpoint">The Azure digital twins service endpoint (https://<my host>.api.wus2.digitaltwins.azure.net) set in the portal </param>
        /// <param name="logger">A ILogger instance</param>
        public ClientLibrary(string adtModelName, string tenantId, string clientId, string clientSecret, string adtEndpoint, ILogger logger = null)
        {
            _adtModelName = adtModelName;
            _logger = logger ?? NullLogger.Instance;

            // This path builds the client and checks the model, but it does not set
            // _isEnabledAndInitialized or start the timer. LoadAsync and SaveAsync therefore stay
            // inactive for instances created this way.
            InitializeDirect(tenantId, clientId, clientSecret, adtEndpoint);
        }

        #region IPersistenceStorage implementation

        /// <summary>
        /// Ensures that the backing storage provider is initialized and is opened
        /// </summary>
        /// <param name="aldatorConnectionString">The AldaTor cache connection string to access the ADT persistence provider settings to initialize this library</param>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with initialization.</exception>
        void IPersistenceStorage.Initialize<T>(T aldatorConnectionString)
        {
            _logger.LogInformation("IPersistenceStorage: Initialize method is called");
            _aldatorConnectionString = aldatorConnectionString as string;

            if (!string.IsNullOrEmpty(_aldatorConnectionString))
            {
                GridConnection gc = GridConnection.Connect(_aldatorConnectionString);
                var response = new CacheBuilder<string, ADTConnectorMetadata>(Constants.SharedConnectorMetadataNamespace, gc)
                    .SetSerialization(PersistenceConnectorMetadata.SCSerialize, PersistenceConnectorMetadata.SCDeserialize<ADTConnectorMetadata>)
                    .SetKeyEncoder(new LegacyStringKeyEncoder())
                    .Build().Read("__ADTConnector", new ReadOptions());

                // Metadata is replaced only when the cache read returns Retrieved. Otherwise any
                // value from an earlier Initialize call stays in use.
                if (response.Result == ServerResult.Retrieved)
                {
                    ADTConnectorMetadata = response.Value;
                }
            }
            else
            {
                _logger.LogError("AldaTor connection string is null");
            }

            // If we got here, we've already initialized the ADT persistence provider and are now opening a connection with ADT services via Aldator persistence library (happens once in time)
            if (ADTConnectorMetadata != null &&
                (ADTConnectorMetadata.ConnectorState & ConnectorState.Enabled) == ConnectorState.Enabled)
            {
                //Perform the auth here with the credentials to perform operations against the ADT service endpoints
                ClientSecretCredential cs = new(ADTConnectorMetadata.TenantId, ADTConnectorMetadata.ClientId, ADTConnectorMetadata.ClientSecret);

                _dtClient = new(ADTConnectorMetadata.EndpointUrl, cs);

                try
                {
                    // Verify if the digital twin model name exists
                    Response<DigitalTwinsModelData> modelData = _dtClient.GetModel(_adtModelName);
                    _modelData = modelData.Value;
                    _lastUpdated = new();
                    // The per-twin throttle comes from the connector metadata. 0 ms disables
                    // throttling.
                    _minimumUpdateInterval = TimeSpan.FromMilliseconds(ADTConnectorMetadata.PersistenceIntervalMilliseconds);
                    _isEnabledAndInitialized = true;
                    _logger.LogInformation("IPersistenceStorage: Azure Digital Twins persistence provider was enabled and initialized.");
                    // The flush timer starts only after the model lookup succeeded, so queued
                    // updates are never processed while the provider is inactive.
                    _unprocessedUpdatesTimer = new Timer(ProcessUpdates, null, _intervalInMilliseconds, _intervalInMilliseconds);
                }
                catch (RequestFailedException rfe) when (rfe.Status == 404)
                {
                    throw new DigitalTwinConfigurationException($"Azure digital twin model '{_adtModelName}' is missing in the ADT service '{ADTConnectorMetadata.EndpointUrl}'");
                }
                catch (RequestFailedException rfe) when (rfe.Status == 429)
                {
                    if (TooManyRetriesStats.IsReadyToLog())
                        _logger.LogWarning($"Initialize: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
                }
            }
            else
            {
                _isEnabledAndInitialized = false;
                _logger.LogWarning($"IPersistenceStorage: Azure Digital Twins persistence provider is not enabled. (connector exists: {ADTConnectorMetadata != null})");
            }
        }
        /// <summary>
        /// Loads a AzureDigitalTwinDTO class from ADT service's data model
        /// NOTE: This method is called for the storage objects mapped at LinkAttribute persistence RTDT layer (not Twin attributes)
        /// </summary>
        /// <typeparam name="T">A type of data passed to the provider (AzureDigitalTwinDTO)</typeparam>
        /// <typeparam name="R">A type of data returned by the call (AzureDigitalTwinDTO)</typeparam>
        /// <param name="parameters">The data to use as parameters when accessing the persistence backing store (twinId as a key in the ADT service instance name)</param>
        /// <returns>A data response (R) read from the ADT persistent storage</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with loading.</exception>
        async Task<R> IPersistenceStorage.LoadAsync<T, R>(T parameters)
        {
            var rtdtInput = parameters as AzureDigitalTwinDTO;
            // The output starts as a copy built from the input. If the read fails, the caller gets
            // the input's values back instead of an empty set.
            AzureDigitalTwinDTO rtdtOutput = new AzureDigitalTwinDTO(rtdtInput);

            if (_isEnabledAndInitialized && rtdtInput != null)
            {
                try
                {
                    // BasicDigitalTwin
                    // properties: $dtId (Id), $etag (ETag), $metadata (BasicDigitalTwinMetadata), (and for this case) aldator_rtdt (object whose properties you cannot enumerate)

                    // Therefore, to get aldator_rtdt you need to do this:
                    // 1) Get the entire BasicDigitalTwin, 2) Retrieve the inner AldaTor component, 3) Deserialize the component using type BasicDigitalTwinComponent which supports enumeration.
                    var twinInstance = await _dtClient.GetDigitalTwinAsync<BasicDigitalTwin>(rtdtInput.TwinId);
                    // The component is looked up by the DTO's ComponentName. If the twin lacks it,
                    // the lookup throws and the general catch below logs it, leaving the output as
                    // copied.
                    var value = (JsonElement)twinInstance.Value.Contents[rtdtInput.ComponentName];
                    // A component's members cannot be enumerated from the raw JsonElement.
                    // Deserializing into BasicDigitalTwinComponent exposes them as Contents.
                    var ValueAsComponentData = JsonSerializer.Deserialize<BasicDigitalTwinComponent>(value.GetRawText());

                    // The copied values are cleared only after the twin was read and parsed, so a
                    // failed read never leaves the output half emptied.
                    rtdtOutput.PropertyValues.Clear();

                    foreach (var itemProperties in ValueAsComponentData.Contents)
                    {
                        // Every value is stored as its string form, or null if the value is null.
                        // Typed conversion happens later in the serializer.
                        rtdtOutput.PropertyValues.Add(itemProperties.Key, itemProperties.Value?.ToString());
                    }
                }
                catch (RequestFailedException rfe) when (rfe.Status == 404)
                {
                    _logger.LogWarning("LoadAsync: the digital twin '{Id}' was not found in the Azure Digital Twins service.", rtdtInput.TwinId);
                }
                catch (RequestFailedException rfe) when (rfe.Status == 429)
                {
                    if (TooManyRetriesStats.IsReadyToLog())
                        _logger.LogWarning($"LoadAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
                }
                catch (Exception e)
                {
                    var errorBuilder = new StringBuilder();
                    e.WriteTo(errorBuilder);
                    _logger.LogError("LoadAsync error: {error}", errorBuilder.ToString());
                }
            }

            // A DTO is always returned, even when the provider is inactive or the input is null.
            return (R)(object)rtdtOutput;
        }

        /// <summary>
        /// Saves an AzureDigitalTwinDTO to the ADT service data model 
        ///     NOTE: This method is called only for the objects with LinkAttributs set; it's not called for the TwinAttributes (above RTRT persistent layer)
        /// </summary>
        /// <typeparam name="T">The type of the input object to persist</typeparam>
        /// <param name="dataToPersist">The input object to persist</param>
        /// <returns>A task object</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with saving.</exception>
        async Task IPersistenceStorage.SaveAsync<P>(P dataToPersist)
        {
            AzureDigitalTwinDTO rtdtComponent = dataToPersist as AzureDigitalTwinDTO;
            // One SemaphoreSlim is kept per twin Id and never removed. It is created before the
            // wait so that the save path and ProcessUpdates, which look it up by indexer, always
            // find the same instance. This makes saves and timer flushes for one twin run one at a
            // time.
            _semaphores.GetOrAdd(rtdtComponent.TwinId, _ => new SemaphoreSlim(1));
            try
            {
                await _semaphores[rtdtComponent.TwinId].WaitAsync();
                // This runs while the twin's semaphore is held. SaveToADTService must not take the
                // same semaphore again, or the call would deadlock because the count is 1.
                await SaveToADTService(rtdtComponent);
            }
            finally
            {
                _semaphores[rtdtComponent.TwinId].Release();
            }
        }

        private async Task SaveToADTService(AzureDigitalTwinDTO rtdtComponent)
        {

            // If a twin has no entry yet, last stays DateTime.MinValue, so its first save always
            // passes the interval check. Example: with a 2000 ms interval, a save last done at
            // 10:00:00.500 and a new one at 10:00:01.900 gives 1.4 s < 2 s, so the DTO is queued
            // instead of sent.
            LastUpdated.TryGetValue(rtdtComponent.TwinId, out DateTime last);

            // A twin is written only when the provider is active and at least
            // _minimumUpdateInterval has passed since its last successful write. A zero interval
            // means every call is sent.
            if (_isEnabledAndInitialized &&
                rtdtComponent != null &&
                (DateTime.UtcNow - last) >= _minimumUpdateInterval)
            {

                // Create a patch
                JsonPatchDocument updateTwinData = new JsonPatchDocument();

                // Affects RTDT-based twins only: 
                // All aldator_rtdt properties must be in a separate BasicDigitalTwinComponent. We add them to the twin through a patch.
                // For the ADT model below, we add the following component to the twin:
                // digitaltwins-update-twin --twin-id "rtdt-2-1" --json-patch "[{ \"op\":\"add\", \"path\":\"/aldator_rtdt\", \"value\":{ \"param-1\":1002, \"param-2\":\"Ambient air temp F\", \"param-3\": 99.1 }}]"
                // 
                /* ------- Sample ADT DTDL model -------
                    {
                      "@id": "dtmi:com:example:rtdt_twin_23;1",
                      "@type": "Interface",
                      "@context": "dtmi:dtdl:context;2",
                      "displayName": "rtdt_twin_23",
                      "contents": [
                        {
                          "@type": "Component",
                          "name": "aldator_rtdt",
                          "schema": "dtmi:com:example:rtdt_twin_23_aldator_rtdt;1"
                        }
                      ]
                    },
                    {
                      "@id": "dtmi:com:example:rtdt_twin_23_aldator_rtdt;1",
                      "@type": "Interface",
                      "@context": "dtmi:dtdl:context;2",
                      "displayName": "rtdt_twin_23_aldator_rtdt",
                      "contents": [
                        {
                          "@type": "Property",
                          "name": "anotherFloat",
                          "schema": "float"
                        },
                        {
                          "@type": "Property",
                          "name": "aaaFloat",
                          "schema": "float"
                        },
                        {
                          "@type": "Property",
                          "name": "aString",
                          "schema": "string"
                        }
                      ]
                    }
                */
                BasicDigitalTwinComponent comp = new();
                foreach (var prop in rtdtComponent.PropertyValues)
                {
                    comp.Contents.Add(prop.Key, prop.Value);
                }
                
                // This is a JSON Patch "add" on the whole component path. On an existing member it
                // replaces the member, so the component ends up holding exactly the properties in
                // PropertyValues, and any property left out is dropped.
                updateTwinData.AppendAdd($"/{rtdtComponent.ComponentName}", comp);
                
                bool twinExists = true;
                try
                {
                    // ADT service serialization. UpdateDigitalTwin requires a JSONPatch arg, https://datatracker.ietf.org/doc/html/rfc6902#section-4.3
                    await _dtClient.UpdateDigitalTwinAsync(rtdtComponent.TwinId, updateTwinData).ConfigureAwait(false);
                    // The timestamp is taken only after a successful patch. A failed or throttled
                    // patch does not delay the next attempt.
                    _lastUpdated.AddOrUpdate(rtdtComponent.TwinId, DateTime.UtcNow, (k, v) => { return DateTime.UtcNow; });

                    // Remove RTDT twin from the list of unprocessed updates
                    _unprocessedUpdates[rtdtComponent.TwinId] = null;
                }
                catch (RequestFailedException rfe) when (rfe.Status == (int)System.Net.HttpStatusCode.RequestEntityTooLarge)
                {
                    if (RequestSizeTooLarge.IsReadyToLog())
                        _logger.LogWarning($"SaveAsync: {rfe.Message} [ErrorLogThrottlingStats] Number of requests since the last logging entry: {RequestSizeTooLarge.GetAndResetNumberOfRetries()}.");
                }
                catch (RequestFailedException rfe) when (rfe.Status == 429)
                {
                    if (TooManyRetriesStats.IsReadyToLog())
                        _logger.LogWarning($"SaveAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
                }
                catch (RequestFailedException rfe)
                {
                    // Only 404 means the twin does not exist. This is what triggers the
                    // write-through create below.
                    twinExists = rfe.Status != (int)System.Net.HttpStatusCode.NotFound;
                    string extraDetails = $"Error {rfe.Status} ({rfe.ErrorCode}) {LocalToolbox.WriteExMsgsTo(rfe)}";
                    _logger.LogWarning(
                        "SaveAsync: UpdateDigitalTwinAsync failed during the AldaTor component patching operation {patch}.\n\nExtra details: {formattedMessage}",
                        updateTwinData.ToString(), extraDetails);
                }
                try
                {
                    //Consider write-through scenario: if at this point twin does not exist in ADT and write-through is configured - create it in the store
                    if (!twinExists && (ADTConnectorMetadata.DigitalTwinIntegrationPolicy & IntegrationPolicy.AldatorToAzureDigitalTwins_WriteThrough) == IntegrationPolicy.AldatorToAzureDigitalTwins_WriteThrough)
                    {
                        // 1) Create the ADT model (aldator twin instance) from these properties
                        BasicDigitalTwin dt = new()
                        {
                            Id = rtdtComponent.TwinId,
                            Metadata = { ModelId = rtdtComponent.ModelId },
                            Contents = { { AldaTorRtdtComponentName, comp } }
                        };

                        // 2) Create the twin instance in the ADT service
                        await _dtClient.CreateOrReplaceDigitalTwinAsync(rtdtComponent.TwinId, dt).ConfigureAwait(false);
                    }
                }
                catch (RequestFailedException rfe) when (rfe.Status == (int)System.Net.HttpStatusCode.RequestEntityTooLarge)
                {
                    if (RequestSizeTooLarge.IsReadyToLog())
                        _logger.LogWarning($"SaveAsync: {rfe.Message} [ErrorLogThrottlingStats] Number of requests since the last logging entry: {RequestSizeTooLarge.GetAndResetNumberOfRetries()}.");
                }
                catch (RequestFailedException rfe) when (rfe.Status == 429)
                {
                    if (TooManyRetriesStats.IsReadyToLog())
                        _logger.LogWarning($"SaveAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
                }
                catch (RequestFailedException rfe)
                {
                    string extraDetails = $"Error {rfe.Status} ({rfe.ErrorCode}) {LocalToolbox.WriteExMsgsTo(rfe)}";
                    _logger.LogWarning(
                        "CreateOrReplaceDigitalTwinAsync call failed during the write-through operation for twin id '{twindId}'.\n\nExtra details: {formattedMessage}",
                        rtdtComponent.TwinId, extraDetails);
                }
                catch (Exception e)
                {
                    var errorBuilder = new StringBuilder();
                    e.WriteTo(errorBuilder);
                    _logger.LogError("Unexpected error while saving the twin instance {twindId}: {error}", rtdtComponent.TwinId, errorBuilder.ToString());
                }
            }
            else
            {
                // Only the newest DTO per twin is queued. A later too-early save overwrites an
                // earlier queued one, so intermediate states are never sent. ProcessUpdates
                // resends it once the interval has passed.
                _unprocessedUpdates[rtdtComponent.TwinId] = rtdtComponent;
            }
        }
        #endregion


        #region Other public methods

        /// <summary>
        /// Obtains a connection with the ADT service endpoint
        /// </summary>
        /// <returns>A task object</returns>
        /// <exception cref="DigitalTwinConfigurationException">Thrown when ADT modelName is not found in the ADT service.</exception>
        private void InitializeDirect(string tenantId, string clientId, string clientSecret, string adtEndpoint)
        {
            // Summary:
            //      Calling ADT service APIs requires obtaining a connection with the ADT service endpoint first.
            //      The ADT service endpoint has to be set in the portal when you deploy this twin in Azure.
            //      For testing purposes, you can use this method to verify your connection with ADT services and what data model gets generated in ADT.

            _logger.LogInformation($"The InitializeDirect method is called for the '{adtEndpoint}' Azure Digital Twins service endpoint");

            try
            {
                //model name is something like "rtdt_twin_20"
                if (!string.IsNullOrEmpty(_adtModelName))
                {
                    //Perform the auth here with the credentials to perform operations against the ADT service endpoints
                    ClientSecretCredential cs = new(tenantId, clientId, clientSecret);

                    Uri serviceEndpoint = new Uri(adtEndpoint);
                    _dtClient = new(serviceEndpoint, cs);

                    // Verify if the digital twin model name exists
                    Response<DigitalTwinsModelData> modelData = _dtClient.GetModel(_adtModelName);
                    _modelData = modelData.Value;
                    _lastUpdated = new();
                    _logger.LogInformation("InitializeDirect: Azure Digital Twins persistence provider was enabled and initialized.");
                }
                else
                {
                    throw new DigitalTwinConfigurationException($"Azure digital twin model '{_adtModelName}' is null or empty.");
                }
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"InitializeDirect: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe) when (rfe.Status == 404)
            {
                throw new DigitalTwinConfigurationException($"Azure digital twin model '{_adtModelName}' is missing in the ADT service '{adtEndpoint}'");
            }
            catch (Exception e)
            {
                var errorBuilder = new StringBuilder();
                e.WriteTo(errorBuilder);
                _logger.LogError("Unexpected error occurred while establishing connection to the '{adtEndpoint}' Azure Digital Twins service endpoint: {error}", adtEndpoint, errorBuilder.ToString());
            }
        }

        /// <summary>
        /// Get a list of all of the digital twin models (referred to as containers) available on the adt service endpoint.
        /// Each digital twin model is treated by ADT services as a container
        /// </summary>
        /// <returns>List of the ADT models (containers)</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the container list.</exception>
        public async Task<IReadOnlyList<string>> GetContainerListAsync()
        {
            List<string> result = new();

            try
            {
                //GetModelsAsync()- Retrieves information about all of the digital twin Interface models (i.e. the containers). 
                AsyncPageable<DigitalTwinsModelData> response = _dtClient.GetModelsAsync(new GetModelsOptions() { IncludeModelDefinition = true });

                await foreach (DigitalTwinsModelData data in response)
                    result.Add(data.Id);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetContainerListAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException("Failed to retrieve all ADT models", rfe);
            }

            return result;
        }

        /// <summary>
        /// Get a list of all of the digital twin models (referred to as containers) available on the adt service endpoint.
        /// Each digital twin model is treated by ADT services as a container
        /// </summary>
        /// <returns>List of the ADT models (containers)</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the container list.</exception>
        public IReadOnlyList<string> GetContainerList()
        {
            List<string> result = new();

            try
            {
                //GetModels()- Retrieves information about all of the digital twin Interface models (i.e. the containers). 
                Pageable<DigitalTwinsModelData> response = _dtClient.GetModels(new GetModelsOptions() { IncludeModelDefinition = true });
                foreach (DigitalTwinsModelData data in response)
                    result.Add(data.Id);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetContainerList: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException("Failed to retrieve all ADT models", rfe);
            }

            return result;
        }

        /// <summary>
        /// Gets a JSON schema in the DTDL format of the ADT model by given model Id
        /// </summary>
        /// <param name="modelId">Specifies the ADT model Id</param>
        /// <returns>DTDL model schema matching the name</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the DTDL model.</exception>
        public async Task<string> GetContainerSchemaAsync(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model Id is either null or empty");
            }

            Response<DigitalTwinsModelData> modelDefinition = null;
            try
            {
                modelDefinition = await _dtClient.GetModelAsync(modelId);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetContainerSchemaAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve ADT model '{modelId}'", rfe);
            }

            // After a handled 429, modelDefinition stays null and the method returns null.
            return modelDefinition?.Value.DtdlModel;
        }

        /// <summary>
        /// Gets a JSON schema in the DTDL format of the ADT model by given model Id
        /// </summary>
        /// <param name="modelId">Specifies the ADT model Id</param>
        /// <returns>DTDL model schema matching the name</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the DTDL model.</exception>
        public string GetContainerSchema(string modelId)
        {
            Response<DigitalTwinsModelData> modelDefinition = null;

            try
            {
                modelDefinition = _dtClient.GetModel(modelId);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetContainerSchema: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve ADT model '{modelId}'", rfe);
            }

            return modelDefinition?.Value.DtdlModel;
        }

        /// <summary>
        /// Gets a instance Id of the digital twin(s) that match(es) the digital twin (ADT) model id
        /// </summary>
        /// <param name="modelId">Specifies the twin instance name</param>
        /// <returns>List of the ADT instance ids matching the model id</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the instance.</exception>
        public async Task<List<string>> GetInstanceIdsAsync(string modelId)
        {
            List<string> result = new List<string>();
            if (!IsSafeQueryLiteral(modelId))
            {
                _logger.LogWarning("GetInstanceIdsAsync: the model Id contains characters that are not allowed in a query.");
                return result;
            }
            // A model Id with no matching twins returns an empty list. A 429 also returns whatever
            // was collected before it.
            string query = $"SELECT $dtId FROM DIGITALTWINS WHERE IS_OF_MODEL('{modelId}')";

            try
            {
                AsyncPageable<BasicDigitalTwin> queryResult = _dtClient.QueryAsync<BasicDigitalTwin>(query);
                await foreach (BasicDigitalTwin item in queryResult)
                    result.Add(item.Id);
                      
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetInstanceIdsAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve the list of Azure digital twin instances for the model Id {modelId}", rfe);
            }

            return result;
        }

        /// <summary>
        /// Gets a instance Id of the digital twin(s) that match(es) the digital twin (ADT) model id
        /// </summary>
        /// <param name="modelId">Specifies the twin instance name</param>
        /// <returns>List of the ADT instance ids matching the model id</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the instance.</exception>
        public List<string> GetInstanceIds(string modelId)
        {
            List<string> result = new List<string>();
            if (!IsSafeQueryLiteral(modelId))
            {
                _logger.LogWarning("GetInstanceIds: the model Id contains characters that are not allowed in a query.");
                return result;
            }
            string query = $"SELECT $dtId FROM DIGITALTWINS WHERE IS_OF_MODEL('{modelId}')";

            try
            {
                Pageable<BasicDigitalTwin> queryResult = _dtClient.Query<BasicDigitalTwin>(query);
                foreach (BasicDigitalTwin item in queryResult)
                    result.Add(item.Id);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetInstanceIds: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve the list of Azure digital twin instances for the model Id {modelId}", rfe);
            }

            return result;
        }

        /// <summary>
        /// Gets a digital twin (ADT) instance
        /// </summary>
        /// <param name="modelId">Specifies the twin instance name</param>
        /// <param name="instanceId">Specifies the twin instance name</param>
        /// <returns>The digital twin instance serialized as json string (BasicDigitalTwin + its dtdl model)</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with retreiving the instance.</exception>
        public string GetInstance(string modelId, string instanceId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }

            string jsonTwinInstance = string.Empty;

            try
            {
                Response<BasicDigitalTwin> response = _dtClient.GetDigitalTwin<BasicDigitalTwin>(instanceId);
                jsonTwinInstance = JsonSerializer.Serialize<BasicDigitalTwin>(response.Value);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetInstance: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve the Azure digital twin instance {instanceId} for the model Id {modelId}", rfe);
            }

            return jsonTwinInstance;
        }

        /// <summary>
        /// Gets a digital twin (ADT) instance
        /// </summary>
        /// <param name="modelId">Specifies the twin instance name</param>
        /// <param name="instanceId">Specifies the twin instance name</param>
        /// <returns>The digital twin instance serialized as json string (BasicDigitalTwin + its dtdl model)</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with retreiving the instance.</exception>
        public async Task<string> GetInstanceAsync(string modelId, string instanceId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }

            string jsonTwinInstance = string.Empty;

            try
            {
                Response<BasicDigitalTwin> response = await _dtClient.GetDigitalTwinAsync<BasicDigitalTwin>(instanceId);
                jsonTwinInstance = JsonSerializer.Serialize<BasicDigitalTwin>(response.Value);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetInstanceAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve the Azure digital twin instance {instanceId} for the model Id {modelId}", rfe);
            }

            return jsonTwinInstance;
        }

        /// <summary>
        /// Gets a list of property name/type tuples supported by a digital twin model
        /// </summary>
        /// <param name="modelId">Specifies the digital twin model id</param>
        /// <returns>List of tuple (name/type) representing exposed model properties</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the list.</exception>
        public async Task<IEnumerable<(string Name, string Type)>> GetPropertyListAsync(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }

            var returnList = new List<(string Name, string Type)>();

            try
            {
                Response<DigitalTwinsModelData> response = await _dtClient.GetModelAsync(modelId);
                returnList = await GetPropertyImplAsync(response.Value.DtdlModel);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetPropertyListAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to build the list of properties for the digital twin model Id {modelId}", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);

                throw new PersistenceProviderException(ex.Message, ex);
            }

            return returnList;
        }

        /// <summary>
        /// Gets a list of property name/type tuples supported by a digital twin model
        /// </summary>
        /// <param name="modelId">Specifies the digital twin model id</param>
        /// <returns>List of tuple (name/type) representing exposed model properties</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when something goes wrong with obtaining the list.</exception>
        public IEnumerable<(string Name, string Type)> GetPropertyList(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }

            var returnList = new List<(string Name, string Type)>();

            try
            {
                Response<DigitalTwinsModelData> response = _dtClient.GetModel(modelId);
                // This waits synchronously on the async helper, blocking the calling thread for
                // the component model request.
                returnList = GetPropertyImplAsync(response.Value.DtdlModel).GetAwaiter().GetResult();
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetPropertyList: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to build the list of properties for the digital twin model Id {modelId}", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);

                throw new PersistenceProviderException(ex.Message, ex);
            }

            return returnList;
        }

        private async Task<List<(string Name, string Type)>> GetPropertyImplAsync(string jsonModelDefinition)
        {
            // Summary:
            //      ADT persistence service stores properties of RTRT-based twins in the 'aldator_rtdt' BasicDigitalTwinComponent object.
            //      This object contains twin's properties defined by the user (say, in a rule-based json model).
            //      In order to retrieve such properties they need to be explicitly requested by using a component name.

            var returnList = new List<(string Name, string Type)>();

            var aldaTorComponentSchemaDefinition = string.Empty; // This is how aldaTor component 'aldator_rtdt' schema appears in DTDL:
                                                                  // "@id": "dtmi:com:example:yyy_17_aldator_rtdt;1",
                                                                  // "@type": "Interface",
                                                                  // "@context": "dtmi:dtdl:context;2",
                                                                  // "displayName": "yyy_17_aldator_rtdt",
                                                                  // "contents": [ {...},

            if (jsonModelDefinition.Contains(AldaTorRtdtComponentName)) // JSONObject correspond to DMT-based twins do not have a aldator_rtdt component
            {
                // The twin model contains aldator_rtdt component: need to retrieve its schema to inspect user-defined properties
                // "contents": [
                //      {
                //          "@type": "Component",
                //          "name": "aldator_rtdt",
                //          "schema": "dtmi:com:example:yyy_17_aldator_rtdt;1"
                //       }

                // Identify a schema of the "aldator_rtdt" component aka compSchemaDefinition Id in the outer twin model (see above)
                (string compId, List<(string Name, string Type)> outerModelProps) = GetAldaTorComponentSchemaAndOuterModelProperties(jsonModelDefinition);
                // The component's schema Id comes from the outer model's Component entry. Reading
                // its property list needs a second model request.
                if (!string.IsNullOrEmpty(compId))
                {
                    // Read the aldator_rtdt schema:
                    // rtwin_alert, schema:"dtmi:com:example:yyy_17_aldator_rtdt;1"
                    var aldaTorComponentModelResult = await _dtClient.GetModelAsync(compId);
                    if (aldaTorComponentModelResult != null)
                        aldaTorComponentSchemaDefinition = aldaTorComponentModelResult.Value.DtdlModel;  // Returns a schema reference like so:
                                                                                                           //                      "dtmi:com:example:yyy_17_aldator_rtdt;1",
                                                                                                           //                      "@type": "Interface",
                                                                                                           //                      "@context": "dtmi:dtdl:context;2",
                                                                                                           //                      "displayName": "yyy_17_aldator_rtdt",
                                                                                                           //                      "contents": [...],
                }

                //Initialize an output collection for the "aldator_rtdt" schema's properties
                IList<(string Name, string Type)> compSchemaProps = GetModelProperties(aldaTorComponentSchemaDefinition);

                //Take a union of all properties found in the "aldator_rtdt" component schema above and in the outer model:
                //      1) the outer model itself defines properties such as RTDT properties: Latency, TwinType and others
                //      2) the aldator_rtdt component defines user-defined properties within properties name/value area
                returnList = outerModelProps.Union(compSchemaProps).ToList();
            }

            return returnList;
        }

        private IList<(string Name, string Type)> GetModelProperties(string jsonModel)
        {
            string modelDisplayName = string.Empty;
            var propertyList = new List<(string Name, string Type)>();

            using JsonDocument document = JsonDocument.Parse(jsonModel);

            _ = document.RootElement;
            JsonElement contentArray = document.RootElement.GetProperty("contents");

            JsonElement.ArrayEnumerator contentEnumerator = contentArray.EnumerateArray();
            while (contentEnumerator.MoveNext())
            {
                JsonElement propertyRef = contentEnumerator.Current;

                // Only "Property" entries are listed. Telemetry, relationships and components are
                // skipped.
                if (propertyRef.GetProperty("@type").GetString() == "Property")
                {
                    string propName = propertyRef.GetProperty("name").GetString();
                    JsonElement schema = propertyRef.GetProperty("schema");
                    // A property schema is either a type name string or an inline object. For an
                    // inline object its "@id" is reported as the type.
                    if (schema.ValueKind == JsonValueKind.String)
                    {
                        propertyList.Add(new(propName, schema.GetString()));
                    }
                    else
                    {
                        //Refrain from using anonymous types!
                        var schemaObj = JsonSerializer.Deserialize<JsonElement>(schema.ToString());
                        var schemaAt = schemaObj.GetProperty("@id").GetString();
                        propertyList.Add(new(propName, schemaAt));
                    }
                }
            }

            return propertyList;
        }

        private (string ComponentSchemaId, List<(string Name, string Type)> OuterProperties) GetAldaTorComponentSchemaAndOuterModelProperties(string jsonModel)
        {
            string schemaId = string.Empty;
            var outerProperties = new List<(string Name, string Type)>();

            using var document = JsonDocument.Parse(jsonModel);

            _ = document.RootElement;
            var contentArray = document.RootElement.GetProperty("contents");

            var contentEnumerator = contentArray.EnumerateArray();
            while (contentEnumerator.MoveNext())
            {
                var contentElements = contentEnumerator.Current;

                // Property access throws if an entry lacks "@type" or "name". Callers turn that
                // into PersistenceProviderException.
                if (contentElements.GetProperty("@type").GetString() == "Component")
                {
                    if (contentElements.GetProperty("name").GetString() == AldaTorRtdtComponentName)
                    {
                        // Extract a dtmi schema id for the aldator_rtdt component to then read the entire schema in a separate call:
                        // "contents": [
                        //      {
                        //          "@type": "Component",
                        //          "name": "aldator_rtdt",
                        //          "schema": "dtmi:com:example:yyy_17_aldator_rtdt;1"  <--- HERE
                        //       }
                        schemaId = contentElements.GetProperty("schema").GetString();
                    }
                }
                else if (contentElements.GetProperty("@type").GetString() == "Property")
                {
                    JsonElement schema = contentElements.GetProperty("schema");
                    if (schema.ValueKind == JsonValueKind.String)
                    {
                        outerProperties.Add(new(contentElements.GetProperty("name").GetString(), contentElements.GetProperty("schema").GetString()));
                    }
                    else
                    {
                        var schemaObj = JsonSerializer.Deserialize<JsonElement>(schema.ToString());
                        var schemaAt = schemaObj.GetProperty("@id").GetString();
                    }
                }
            }

            return (schemaId, outerProperties);
        }
        #endregion

        #region Update and get instance properties

        /// <summary>
        /// Updates a property/value of an existing ADT instance
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="modelId">Specifies the ADT model Id this instance belongs to</param>
        /// <param name="instanceId">This twin's unique identifier</param>
        /// <param name="propertyName">The name of the property to update</param>
        /// <param name="propertyValue">The value of the property to update</param>
        /// <returns>A task object</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public async Task UpdatePropertyAsync<T>(string modelId, string instanceId, string propertyName, T propertyValue)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            try
            {
                var updateTwinData = UpdatePropertyImpl(propertyName, propertyValue);

                // The model Id is not sent to the service. The patch applies to whatever twin has
                // this instance Id.
                await _dtClient.UpdateDigitalTwinAsync(instanceId, updateTwinData).ConfigureAwait(false);
            }
            catch (RequestFailedException rfe) when (rfe.Status == (int)System.Net.HttpStatusCode.RequestEntityTooLarge)
            {
                if (RequestSizeTooLarge.IsReadyToLog())
                    _logger.LogWarning($"SaveAsync: {rfe.Message} [ErrorLogThrottlingStats] Number of requests since the last logging entry: {RequestSizeTooLarge.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"UpdatePropertyAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to update property {propertyName} of the twin id '{instanceId}' (the model Id: {modelId})", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, "UpdatePropertyAsync failed for updating property {propertyName} (the model Id: {modelId}, instanceId: {instanceId})", propertyName, modelId, instanceId);

                throw new PersistenceProviderException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Updates a property/value of an existing ADT instance
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="modelId">Specifies the ADT model Id this instance belongs to</param>
        /// <param name="instanceId">This twin's unique identifier</param>
        /// <param name="propertyName">The name of the property to update</param>
        /// <param name="propertyValue">The value of the property to update</param>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public void UpdateProperty<T>(string modelId, string instanceId, string propertyName, T propertyValue)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The Azure digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            try
            {
                var updateTwinData = UpdatePropertyImpl(propertyName, propertyValue);


                _dtClient.UpdateDigitalTwin(instanceId, updateTwinData);
            }
            catch (RequestFailedException rfe) when (rfe.Status == (int)System.Net.HttpStatusCode.RequestEntityTooLarge)
            {
                if (RequestSizeTooLarge.IsReadyToLog())
                    _logger.LogWarning($"SaveAsync: {rfe.Message} [ErrorLogThrottlingStats] Number of requests since the last logging entry: {RequestSizeTooLarge.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"UpdateProperty: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to update property {propertyName} of the twin id '{instanceId}' (the model Id: {modelId})", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, "UpdatePropertyAsync failed for updating property {propertyName} (the model Id: {modelId}, instanceId: {instanceId})", propertyName, modelId, instanceId);

                throw new PersistenceProviderException(ex.Message, ex);
            }
        }
        private JsonPatchDocument UpdatePropertyImpl<T>(string propertyName, T propertyValue)
        {
            //Use json patch
            JsonPatchDocument updateTwinData = new JsonPatchDocument();
            // The branch depends on the runtime type. A null value makes GetType throw, and the
            // general catch in the callers reports that as PersistenceProviderException.
            Type pType = propertyValue.GetType();
            if (pType.IsGenericType)
            {
                var prop = SerializationHandler.SerializeGenericParametersType(propertyValue, pType);
                // Values are written with "add", which also creates the member if it is missing.
                updateTwinData.AppendAdd(propertyName, prop);
            }
            else if (pType.IsArray)
            {
                var prop = SerializationHandler.SerializeArrayType((propertyValue as System.Collections.ICollection)!, pType);
                updateTwinData.AppendAdd(propertyName, prop);
            }
            else
            {
                updateTwinData.AppendAdd(propertyName, propertyValue);
            }

            return updateTwinData;
        }

        /// <summary>
        /// Updates a property of the aldator_rtdt component adding it if it does not exist
        /// "twinId, propertyName, propertyValue" + "/aldator_rtdt" path     ===                     "añFloat", 99.1 , "/aldator_rtdt/añFloat"
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="instanceId">This twin's unique identifier</param>
        /// <param name="propertyName">The name of the property to update</param>
        /// <param name="propertyValue">The value of the property to update</param>
        /// <returns>A task object</returns>
        /// <exception cref="ArgumentNullException">Thrown when instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public Task UpdateRTDTPropertyAsync<T>(string instanceId, string propertyName, T propertyValue)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            string aldaTorCompProp = string.Empty;
            // The property path is put under the component. Examples: "x" and "/x" both become
            // "/aldator_rtdt/x", and "/aldator_rtdt/x" is kept as is. Any name that starts with
            // "/aldator_rtdt" is taken unchanged.
            if (propertyName.StartsWith($"/{AldaTorRtdtComponentName}"))
            {
                aldaTorCompProp = propertyName;
            }
            else if (propertyName.StartsWith("/"))
            {
                aldaTorCompProp = $"/{AldaTorRtdtComponentName}" + propertyName;
            }
            else
            {
                aldaTorCompProp = $"/{AldaTorRtdtComponentName}/" + propertyName;
            }

            // The model Id passed along is the one given to the constructor. UpdatePropertyAsync
            // uses it only in messages.
            return UpdatePropertyAsync(_adtModelName, instanceId, aldaTorCompProp, propertyValue);
        }
        /// <summary>
        /// Updates a property of the aldator_rtdt component adding it if it does not exist
        /// "twinId, propertyName, propertyValue" + "/aldator_rtdt" path     ===                     "añFloat", 99.1 , "/aldator_rtdt/añFloat"
        /// </summary>
        /// <typeparam name="T">The type of the property value</typeparam>
        /// <param name="instanceId">This twin's unique identifier</param>
        /// <param name="propertyName">The name of the property to update</param>
        /// <param name="propertyValue">The value of the property to update</param>
        /// <exception cref="ArgumentNullException">Thrown when instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public void UpdateRTDTProperty<T>(string instanceId, string propertyName, T propertyValue)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance Id is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            var aldaTorCompProp = string.Empty;
            if (propertyName.StartsWith($"/{AldaTorRtdtComponentName}"))
            {
                aldaTorCompProp = propertyName;
            }
            else if (propertyName.StartsWith("/"))
            {
                aldaTorCompProp = $"/{AldaTorRtdtComponentName}" + propertyName;
            }
            else
            {
                aldaTorCompProp = $"/{AldaTorRtdtComponentName}/" + propertyName;
            }

            UpdateProperty(_adtModelName, instanceId, aldaTorCompProp, propertyValue);
        }

        /// <summary>
        /// Gets the value of the property from the ADT service
        /// </summary>
        /// <typeparam name="T">The type of the property to return its value</typeparam>
        /// <param name="modelId">Specifies the ADT model Id to which this twin belongs</param>
        /// <param name="instanceId">The unique twin Id</param>
        /// <param name="propertyName">The name of the property to get its value</param>
        /// <returns>A property typed value</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public async Task<T> GetPropertyAsync<T>(string modelId, string instanceId, string propertyName)
        {
            T propertyValue = default(T);

            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            try
            {
                propertyValue = await GetPropertyImplAsync<T>(modelId, instanceId, propertyName);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetPropertyAsync: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve property {propertyName} of the twin id '{instanceId}' (the model Id: {modelId})", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, "GetPropertyAsync failed to retrieve the property {propertyName} (the model Id: {modelId}, the twin Id: {instanceId})", propertyName, modelId, instanceId);

                throw new PersistenceProviderException(ex.Message, ex);
            }

            return propertyValue;
        }

        /// <summary>
        /// Gets the value of the property from the ADT service
        /// </summary>
        /// <typeparam name="T">The type of the property to return its value</typeparam>
        /// <param name="modelId">Specifies the ADT model Id to which this twin belongs</param>
        /// <param name="instanceId">The unique twin Id</param>
        /// <param name="propertyName">The name of the property to get its value</param>
        /// <returns>A property typed value</returns>
        /// <exception cref="ArgumentNullException">Thrown when modelId or instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public T GetProperty<T>(string modelId, string instanceId, string propertyName)
        {
            T propertyValue = default(T);

            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException(modelId, "The digital twin model identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            try
            {
                propertyValue = GetPropertyImplAsync<T>(modelId, instanceId, propertyName).GetAwaiter().GetResult();
            }
            catch (RequestFailedException rfe) when (rfe.Status == 429)
            {
                if (TooManyRetriesStats.IsReadyToLog())
                    _logger.LogWarning($"GetProperty: maximum request rate limit reached. Number of requests since the last retry related logging: {TooManyRetriesStats.GetAndResetNumberOfRetries()}.");
            }
            catch (RequestFailedException rfe)
            {
                HandleRequestFailedException($"Failed to retrieve property {propertyName} of the twin id '{instanceId}' (the model Id: {modelId})", rfe);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message, "GetProperty failed to retrieve the property {propertyName} (the model Id: {modelId}, the twin Id: {instanceId})", propertyName, modelId, instanceId);

                throw new PersistenceProviderException(ex.Message, ex);
            }

            return propertyValue;
        }
        private async Task<T> GetPropertyImplAsync<T>(string containerName, string instanceId, string propertyName)
        {
            // Property may or may not be a aldator_rtdt's one; Even if not, it may or may not include a /aldator_rtdt in its name either.
            // Examples:  "/aldator_rtdt/añ_vect_Float" can be broken down as /     aldator_rtdt       /  añ_vect_Float
            //            "aldator_rtdt/añ_vect_Float"  can be broken down as      aldator_rtdt       /  añ_vect_Float
            //            "añ_vect_Float"                can be broken down as                               añ_vect_Float
            //            "/Id"                          can be broken down as /   Id ("/Id" = "$dtId")  

            object? propertyValue = null;
            object? propertyObjValue = null;

            string adtPropName = string.Empty; //The name of the property as it is stored in its component

            // A path of two or more segments names the component first ("/meter/reading" is read
            // from "meter"); a bare name is read from the aldator_rtdt component.
            string[] pathSegments = propertyName.TrimStart('/').Split('/');
            string componentName = pathSegments.Length > 1 ? pathSegments[0] : AldaTorRtdtComponentName;

            //Extract the name of the property from propertyName and remove the dash (forward slash "/") leading path delimiter
            if (propertyName.LastIndexOf("/") < 0)
                adtPropName = propertyName;
            else
                adtPropName = propertyName.Substring(propertyName.LastIndexOf("/") + 1, propertyName.Length - propertyName.LastIndexOf("/") - 1);

            var twinInstance = await _dtClient.GetDigitalTwinAsync<BasicDigitalTwin>(instanceId).ConfigureAwait(false);

            var twin = twinInstance.Value;
            // A model mismatch is only logged. The property is still read from the instance.
            if (containerName != twin.Metadata.ModelId)
            {
                _logger.LogWarning("The specified model name {containerName} for the requested property {propertyName} does not match the model name of the instance {instanceId}.", containerName, propertyName, instanceId);
            }

            //Read the property from the twin instance
            // Azure Digital Twins serializes JObject types to JsonElement, when reading an entire model into BasicDigitalTwin
            if (twinInstance.Value.Contents.Keys.Contains(componentName)) // ADT instance contains the named component
            {
                JsonElement componentElement = (JsonElement)twinInstance.Value.Contents[componentName];

                var ValueAsComponentData = JsonSerializer.Deserialize<BasicDigitalTwinComponent>(componentElement.GetRawText());
                if (ValueAsComponentData.Contents.Keys.Contains(adtPropName)) //Does the component contains a property we looking for ("/lastEventTime" from "/aldator_rtdt/lastEventTime")
                {
                    propertyObjValue = ValueAsComponentData.Contents[adtPropName];
                }
                else
                {
                    _logger.LogWarning("The twin instance " + instanceId + " does not contain the property name '/" + componentName + "/" + adtPropName + "'");
                    // A missing property gives default(T) rather than an exception, so callers
                    // cannot tell it apart from a stored default value.
                    return default(T);
                }
            }
            else
            {
                _logger.LogError("Azure Digital Twin instance {instanceId} does not contain component {rtdtComponent}",
                    instanceId, componentName);
                return default(T);
            }

            // The conversion is chosen by the requested type T, not by the JSON shape stored in
            // ADT.
            var requestedType = typeof(T);
            if (requestedType.IsGenericType)
            {
                //iterate over all property values
                propertyValue = SerializationHandler.DeserializeGenericParametersType(requestedType, propertyObjValue);
            }
            else if (requestedType.IsArray)
            {
                propertyValue = SerializationHandler.DeserializeArrayType(requestedType, propertyObjValue);
            }
            else
            {
                // For non-generic, non-array types the raw value goes through its string form
                // before being converted.
                propertyValue = SerializationHandler.DeserializeFromPrimitiveType(requestedType, propertyObjValue.ToString());
            }

            return (T)propertyValue;
        }

        /// <summary>
        /// Gets the value of the aldator_rtdt component's property from the ADT service
        /// </summary>
        /// <typeparam name="T">The type of the property to return its value</typeparam>
        /// <param name="instanceId">The unique twin Id</param>
        /// <param name="propertyName">The name of the aldator_rtdt's property to get its value</param>
        /// <returns>A property typed value</returns>
        /// <exception cref="ArgumentNullException">Thrown when instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public Task<T> GetRTDTPropertyAsync<T>(string instanceId, string propertyName)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            string aldatorRtdtProp = string.Empty;
            if (propertyName.StartsWith($"/{AldaTorRtdtComponentName}")) // Adds /aldator_rtdt prefix to the property name if not
            {
                aldatorRtdtProp = propertyName;
            }
            else if (propertyName.StartsWith("/"))
            {
                aldatorRtdtProp = $"/{AldaTorRtdtComponentName}" + propertyName;
            }
            else
            {
                aldatorRtdtProp = $"/{AldaTorRtdtComponentName}/" + propertyName;
            }

            return GetPropertyAsync<T>(_adtModelName, instanceId, aldatorRtdtProp);
        }
        /// <summary>
        /// Gets the value of the aldator_rtdt component's property from the ADT service
        /// </summary>
        /// <typeparam name="T">The type of the property to return its value</typeparam>
        /// <param name="instanceId">The unique twin Id</param>
        /// <param name="propertyName">The name of the aldator_rtdt's property to get its value</param>
        /// <returns>A property typed value</returns>
        /// <exception cref="ArgumentNullException">Thrown when instanceId or propertyName is null or empty.</exception>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        public T GetRTDTProperty<T>(string instanceId, string propertyName)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                throw new ArgumentNullException(instanceId, "The twin instance identifier is either null or empty");
            }
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(propertyName, "The twin's property name is either null or empty");
            }

            string aldatorRtdtProp = string.Empty;
            if (propertyName.StartsWith($"/{AldaTorRtdtComponentName}")) // Adds /aldator_rtdt prefix to the property name if not
            {
                aldatorRtdtProp = propertyName;
            }
            else if (propertyName.StartsWith("/"))
            {
                aldatorRtdtProp = $"/{AldaTorRtdtComponentName}" + propertyName;
            }
            else
            {
                aldatorRtdtProp = $"/{AldaTorRtdtComponentName}/" + propertyName;
            }

            return GetProperty<T>(_adtModelName, instanceId, aldatorRtdtProp);
        }

        /// <summary>
        /// This always throws. Callers rely on that and have no code after the call.
        /// </summary>
        private void HandleRequestFailedException(string message, RequestFailedException rfe)
        {
            throw new PersistenceProviderException($"{message}. Error {rfe.Status} ({rfe.ErrorCode})", rfe);
        }
        #endregion

        #region IPersistenceSerializer
        /// <summary>
        /// Serializes an instance of a class implementing IDigitalTwin to the type-safe object that can be persisted by an IPersistenceStorage provider.
        /// </summary>
        /// <param name="rtdt">An instance of dt to serialize</param>
        /// <param name="modelId">The ADT model name.</param>
        /// <param name="instanceId">The unique twin identifier.</param>
        /// <param name="dtTypeProperties">The user-defined DT properties (excluding the explicitly-defined RTDT-created properties)</param>
        /// <returns>A serialized in ADT values</returns>
        /// <exception cref="DigitalTwinHandlingException">Thrown when the operation failed.</exception>
        T IPersistenceSerializer.SerializeToPersistenceDTO<T>(DigitalTwinBase rtdt, string modelId, string instanceId, PropertyInfo[] dtTypeProperties)
        {
            //1) Determine what is the type of the model and call the corresponding serialization method

            switch (GetModelType(rtdt))
            {
                case DigitalTwinModelType.RuleBasedHelperModel:
                    {
                        //Serialize the RTDT-based models
                        return (T)(object)SerializationHandler.SerializeToPersistenceDTO(rtdt, modelId, instanceId, dtTypeProperties);
                    }
                case DigitalTwinModelType.RuleBasedTwinModel:
                    {
                        //Serialize the rule-based models
                        return (T)(object)SerializationHandler.SerializeRuleBasedToPersistenceDTO(rtdt as RuleBasedTwinModel, modelId, instanceId);
                    }
                default:
                    {
                        throw new NotSupportedException("Unsupported digital twin model type");
                    }
            }
        }

        /// <summary>
        /// Updates an instance of a class implementing IDigitalTwin with the values specified.
        /// </summary>
        /// <param name="rtdt">An instance of dt to serialize</param>
        /// <param name="persistenceDTO">A serialized in ADT object containing values to deserialize into RTDT</param>
        /// <param name="dtTypeProperties">The user-defined DT properties (excluding the explicitly-defined RTDT-created properties)</param>
        /// <exception cref="DigitalTwinHandlingException">Thrown when rtdt is non-existing.</exception>
        void IPersistenceSerializer.UpdateRTDTFromPersistenceDTO<T>(DigitalTwinBase rtdt, T persistenceDTO, PropertyInfo[] dtTypeProperties)
        {

            // The serializer is chosen by the runtime type of rtdt, matching
            // SerializeToPersistenceDTO so that a round trip uses the same format.
            switch (GetModelType(rtdt))
            {
                case DigitalTwinModelType.RuleBasedHelperModel:
                    {
                        //Deserialize the RTDT-based models
                        SerializationHandler.UpdateRTDTFromPersistenceDTO(rtdt, persistenceDTO as AzureDigitalTwinDTO, dtTypeProperties);
                        break;

                    }
                case DigitalTwinModelType.RuleBasedTwinModel:
                    {
                        //Deserialize the rule-based models
                        SerializationHandler.UpdateRuleBasedRTDTFromPersistenceDTO(rtdt as RuleBasedTwinModel, persistenceDTO as AzureDigitalTwinDTO, dtTypeProperties);
                        break;
                    }
                default:
                    {
                        throw new NotSupportedException("Unsupported digital twin model type");
                    }
            }
        }

        #endregion

        #region update requests processing


        /// <summary>
        /// This is the timer callback, fired every _intervalInMilliseconds (5000 ms) after the
        /// first 5000 ms. As async void, an exception escaping here would end the process, so a
        /// failed flush is logged and the twin stays queued. Keys gives a snapshot, so twins
        /// queued during the loop wait for the next tick.
        /// </summary>
        private async void ProcessUpdates(object state)
        {
            foreach (var twinId in _unprocessedUpdates.Keys)
            {
                // The same per-twin semaphore as SaveAsync is used, so a flush never overlaps a
                // direct save of that twin. The key exists because every queued twin first passed
                // through SaveAsync.
                await _semaphores[twinId].WaitAsync();
                try
                {
                    // The value is read again under the lock because a direct save may have sent
                    // the twin and set the entry to null in the meantime. If the interval has
                    // still not passed, SaveToADTService simply queues the DTO again.
                    if (_unprocessedUpdates.TryGetValue(twinId, out AzureDigitalTwinDTO rtdtComponent) && rtdtComponent != null)
                    {
                        await SaveToADTService(rtdtComponent);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("ProcessUpdates: the queued update of twin {twinId} failed: {error}", twinId, e.Message);
                }
                finally
                {
                    _semaphores[twinId].Release();
                }
            }

        }
        #endregion

        #region private methods

        /// <summary>
        /// Gets the type of data structure of the twin: rule-based or RTDT-based
        /// </summary>
        /// <param name="rtdt"></param>
        /// <returns></returns>
        private DigitalTwinModelType GetModelType(DigitalTwinBase rtdt)
        {
            // Anything that is not a RuleBasedTwinModel is treated as the helper model type.
            if (rtdt is RuleBasedTwinModel)
                return DigitalTwinModelType.RuleBasedTwinModel;
            else
                return DigitalTwinModelType.RuleBasedHelperModel;
        }

        /// <summary>
        /// Checks that a value can be placed inside a single-quoted query literal
        /// </summary>
        private static bool IsSafeQueryLiteral(string value)
        {
            // Quotes and backslashes are rejected because modelId is inserted inside a
            // single-quoted literal in the query text. A null value is let through here.
            return value == null || value.IndexOfAny(new[] { '\'', '\\' }) < 0;
        }

        #endregion
    }
}
