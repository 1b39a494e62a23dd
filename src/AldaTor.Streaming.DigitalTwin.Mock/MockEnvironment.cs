using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    /// <summary>
    /// Provides facilities for mocking an environment for a digital twin object using libraries compiled
    /// using the digital twin base library or traditional AldaTor Streaming Analytics objects.
    /// </summary>
    public sealed class MockEnvironment
    {
        /// <summary>
        /// The same logger is passed to every model loaded through this environment.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Tracks the models loaded through this environment so the parameterless ShutdownAsync can
        /// unload each of them; the list comes from the constructor, not a fresh copy.
        /// </summary>
        private List<string> _addedModels = new List<string>();

        /// <summary>
        /// Kept per model so GenerateModelSchema can add the alert providers to the deployment
        /// configuration.
        /// </summary>
        private Dictionary<string, List<AlertProviderDefinition>> _alertProviders = new Dictionary<string, List<AlertProviderDefinition>>();

        internal MockEnvironment(List<string> addedModels, ILogger logger)
        {
            _addedModels = addedModels;
            _logger = logger; 
        }

        /// <summary>
        /// Handles loading a digital twin mock object using the supplied parameters.
        /// </summary>
        /// <param name="digitalTwinModel">The desired digital twin model.</param>
        /// <param name="userAssemblyPath">The location for the assembly files required by this digital twin object. 
        /// In the current release, these libraries needs to be built for .NET Standard (version 2.0 or later). 
        /// Libraries built using .NET Framework are not supported by this version.</param>
        /// <typeparam name="TDigitalTwin">A class that derives from one of the base classes 
        /// (<see cref="InputOnlyDigitalTwin"/>, <see cref="OutputOnlyDigitalTwin"/>, 
        /// <see cref="InputOutputDigitalTwin"/>, <see cref="InputBatchedOutputDigitalTwin"/>, 
        /// or <see cref="InputSelectiveOutputDigitalTwin"/>).</typeparam>
        /// <typeparam name="TMessageProcessor">A class that derives from the <see cref="MessageProcessor"/> base class.</typeparam>
        /// <typeparam name="TMessage">A class that derives from the <see cref="MessageBase"/> base class.</typeparam>
        public async Task AddDigitalTwinAsync<TDigitalTwin, TMessageProcessor, TMessage>(string digitalTwinModel, string userAssemblyPath)
            where TDigitalTwin : DigitalTwinBase
            where TMessageProcessor : MessageProcessor

        {
            // Passing null means no alert providers are registered for the model.
            await AddDigitalTwinAsync<TDigitalTwin, TMessageProcessor, TMessage>(digitalTwinModel, userAssemblyPath, null);
        }

        /// <summary>
        /// Handles loading a digital twin mock object using the supplied parameters.
        /// </summary>
        /// <param name="digitalTwinModel">The desired digital twin model.</param>
        /// <param name="userAssemblyPath">The location for the assembly files required by this digital twin object. 
        /// In the current release, these libraries needs to be built for .NET Standard (version 2.0 or later). 
        /// Libraries built using .NET Framework are not supported by this version.</param>
        /// <param name="alertProviders">The list of <see cref="AlertProviderDefinition"/> objects that need to be registered 
        /// for the digital twin.</param>        
        /// <typeparam name="TDigitalTwin">A class that derives from one of the base classes 
        /// (<see cref="InputOnlyDigitalTwin"/>, <see cref="OutputOnlyDigitalTwin"/>, 
        /// <see cref="InputOutputDigitalTwin"/>, <see cref="InputBatchedOutputDigitalTwin"/>, 
        /// or <see cref="InputSelectiveOutputDigitalTwin"/>).</typeparam>
        /// <typeparam name="TMessageProcessor">A class that derives from the <see cref="MessageProcessor"/> base class.</typeparam>
        /// <typeparam name="TMessage">A class that derives from the <see cref="MessageBase"/> base class.</typeparam>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if a necessary file was not found in the supplied path.</exception>
        /// <exception cref="System.TypeLoadException">Thrown if the digital twin model, message processor, or message type cannot be found in the supplied files.</exception>
        /// <exception cref="System.Exception">Thrown if there was an error.</exception>
        public async Task AddDigitalTwinAsync<TDigitalTwin, TMessageProcessor, TMessage>(string digitalTwinModel, string userAssemblyPath, 
            List<AlertProviderDefinition> alertProviders)
            where TDigitalTwin : DigitalTwinBase
            where TMessageProcessor : MessageProcessor

        {
            // Dynamically create a definition for the digital twin properties.
            try
            {
                // The definition is sent to the loader as a JSON string; it always has "model" and
                // only has "AlertProviders" when at least one provider is given.
                JObject definition = new JObject(new JProperty("model", digitalTwinModel));

                if ((alertProviders != null) && (alertProviders.Count > 0))
                {
                    // AlertProviders is stored as a JSON string nested inside the definition, not
                    // as a JSON array, so it is serialized twice.
                    definition.Add("AlertProviders", JsonConvert.SerializeObject(alertProviders));
                    // The providers are only recorded when the list is non-empty, so reloading a
                    // model without providers keeps any earlier ones for schema output.
                    _alertProviders[digitalTwinModel] = alertProviders;
                }

                MockInvocationGrid newIg = await MockEnvironmentBuilder.LoadDigitalTwinAsync(digitalTwinModel,
                                           new List<string> { userAssemblyPath },
                                           typeof(TDigitalTwin),
                                           typeof(TMessageProcessor),
                                           typeof(TMessage),
                                           JsonConvert.SerializeObject(definition),
                                           _logger).ConfigureAwait(false);

                // A model is listed once even if it is loaded again.
                if (!_addedModels.Contains(digitalTwinModel))
                {
                    _addedModels.Add(digitalTwinModel);
                }

                // Loading a model that is already present replaces its grid with the new one.
                MockEnvironmentBuilder.MockGridCollection.AddOrUpdate(
                    digitalTwinModel,
                    newIg,
                    (k, v) => newIg);
            }
            catch (Exception ex)
            {
                string message = $"Unexpected error while registering and loading digital twin object for '{digitalTwinModel}' ({ex.Message}).";
                _logger.LogError(ex, message);

                // Every failure, including file and type load errors, reaches the caller wrapped
                // in a plain Exception; the original is kept as the inner exception.
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Shuts down all mock environments and unloads all digital twin models.
        /// </summary>
        public Task ShutdownAsync()
        {
            // The first failing model stops the loop and rethrows, so later models stay loaded and
            // the list is not cleared.
            foreach (string dtModel in _addedModels)
            {
                try
                {                
                    // A model whose grid is already gone is skipped for unloading but still
                    // removed from the builder.
                    MockInvocationGrid ig = MockEnvironmentBuilder.GetMockIG(dtModel);
                    ig?.Unload(false);
                    MockEnvironmentBuilder.RemoveMockIG(dtModel);
                }
                catch (Exception ex)
                {
                    string message = $"Unexpected error while shutting down digital twin models ({ex.Message}).";
                    _logger.LogError(ex, message);

                    throw new Exception(message, ex);
                }
            }

            // Clearing only runs when every model shut down without error.
            _addedModels.Clear();
            // All work here is synchronous; the Task only satisfies the async signature.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles unloading a digital twin mock instance for the specified model.
        /// </summary>
        /// <param name="digitalTwinModel">The name of the digital twin model to unload.</param>
        public async Task ShutdownAsync(string digitalTwinModel)
        {
            try
            {
                // An unknown model still goes through removal below, so calling this twice does
                // not throw here.
                MockInvocationGrid dtGrid = MockEnvironmentBuilder.GetMockIG(digitalTwinModel);
                if (dtGrid != null)
                {
                    // Unload runs on a thread-pool thread so the caller is not blocked while the
                    // observer cleans up.
                    await Task.Run(() =>
                    {
                        dtGrid.Unload(false);
                    });
                }

                MockEnvironmentBuilder.RemoveMockIG(digitalTwinModel);
                // Keeps the parameterless ShutdownAsync from visiting this model again.
                _addedModels.Remove(digitalTwinModel);
            }
            catch (Exception ex)
            {
                string message = $"Unexpected error while shutting down digital twin model '{digitalTwinModel}' ({ex.Message}).";
                _logger.LogError(ex, message);

                throw new Exception(message, ex);
            }
        }


        /// <summary>
        /// Handles generating the json schema containing the definition for the digital twin used in the current
        /// environment.
        /// </summary>        
        /// <param name="digitalTwinModel">The name of the digital twin model.</param>
        /// <returns>A <c>string</c> denoting the contents of the JSON file. This serialized object can be used to construct a file
        /// that is used with the Streaming Analytics Manager component to deploy/start a digital twin instance. </returns>
        public string GenerateModelSchema(string digitalTwinModel)
        {
            // Returned as is when the model is not loaded, so callers get an empty string rather
            // than an error.
            string jsonConfiguration = string.Empty;
            try
            {               
                MockInvocationGrid dtGrid = MockEnvironmentBuilder.GetMockIG(digitalTwinModel);
                if (dtGrid != null)
                {
                    DigitalTwinMetadata metadata = dtGrid.MockMessageObserver.DTMetadata;
                    // Takes the file name after the last backslash or forward slash, e.g.
                    // "C:\\twins\\Model.dll" or "/twins/Model.dll" gives "Model.dll".
                    string assemblyName = metadata.DigitalTwinType.Assembly.Location.Substring(
                                          (metadata.DigitalTwinType.Assembly.Location.LastIndexOfAny(new[] { '\\', '/' }) + 1));
                    DigitalTwinConfiguration configuration = new DigitalTwinConfiguration
                    {
                        AssemblyName = assemblyName,
                        ModelType = metadata.DigitalTwinType.FullName,
                        MessageProcessorType = metadata.MessageProcessorType.FullName,
                        MessageType = metadata.MessageType.FullName
                    };

                    if (_alertProviders.ContainsKey(digitalTwinModel))
                    {
                        configuration.AlertProviders = _alertProviders[digitalTwinModel]; 
                    }

                    // The configuration is built from the types the loaded grid reports, not from
                    // the type arguments given at load time.
                    jsonConfiguration = JsonConvert.SerializeObject(configuration);                    
                }
            }
            catch (Exception ex)
            {
                string message = $"Unexpected error while generating the JSON configuration schema file for the digital twin model '{digitalTwinModel}' ({ex.Message}).";
                _logger.LogError(ex, message);

                throw new Exception(message, ex);
            }           

            return jsonConfiguration;
        }

        /// <summary>
        /// Handles creating the json schema file for the digital twin used in the current environment.
        /// The file will have the name &lt;digitalTwinModel&gt;.json.
        /// </summary>        
        /// <param name="digitalTwinModel">The name of the digital twin model.</param>
        /// <param name="outputDirectory">If specified, the target directory for the json file.
        /// If unspecified, the configuration file will be written to the current executing directory.</param>
        /// <returns>A <c>string</c> denoting the full path name of the file that contains the model schema. This file
        /// can be used with the Streaming Analytics Manager component to deploy/start a digital twin instance. </returns>
        public string CreateModelSchemaFile(string digitalTwinModel, string outputDirectory)
        {
            string fileName = string.Empty;
            try
            {
                string jsonFileName = digitalTwinModel + ".json";
                // An unloaded model produces an empty string, which is still written to the file.
                string jsonConfiguration = GenerateModelSchema(digitalTwinModel);

                if (string.IsNullOrEmpty(outputDirectory))
                {
                    // A relative name is written to the process's current directory.
                    File.WriteAllText(jsonFileName, jsonConfiguration);
                    
                    // The returned path is the full path of the file in the current directory.
                    fileName = Path.GetFullPath(jsonFileName);

                    if (!File.Exists(fileName))
                    {
                        // Falls back to the entry assembly's folder when the file is not found at
                        // that path; the result is returned whether or not the file exists
                        // there.
                        fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), jsonFileName);
                    }
                }
                else
                {
                    fileName = Path.Combine(outputDirectory, jsonFileName);
                    File.WriteAllText(fileName, jsonConfiguration);
                }
            }
            catch (Exception ex)
            {
                string message = $"Unexpected error while generating the JSON configuration schema file for the digital twin model '{digitalTwinModel}' ({ex.Message}).";
                _logger.LogError(ex, message);

                throw new Exception(message, ex);
            }

            return fileName;
        }

        /// <summary>
        /// Removes a digital twin object associated with the specified model name.
        /// </summary>
        /// <param name="digitalTwinModel">The name of the digital twin model to remove.</param>
        /// <param name="removeInstances">If <c>true</c>, removes all instances associated with the model; otherwise, the instances will remain in the mock environment.</param>
        public static void DeleteDigitalTwinModel(string digitalTwinModel, bool removeInstances)
        {
            // Static: works on the shared builder state, independent of any MockEnvironment
            // instance, and does not update _addedModels.
            MockInvocationGrid dtGrid = MockEnvironmentBuilder.GetMockIG(digitalTwinModel);
            if (dtGrid != null)
            {
                dtGrid.Unload(removeInstances);
            }

            // Without removeInstances the grid stays registered after unloading, so it is still
            // found by model name.
            if (removeInstances)
            {
                MockEnvironmentBuilder.RemoveMockIG(digitalTwinModel);
            }
        }

        /// <summary>
        /// Retrieves the message logs associated with the execution of a digital twin instance.
        /// </summary>  
        /// <param name="timestamp">If specified, only retrieves the logged messages that have timestamps 
        /// greater than the supplied timestamp value; otherwise, retrieves all messages.</param>
        /// <returns>An <c>IEnumerable</c> collection containing the <see cref="LogMessage"/> objects.</returns>
        public IEnumerable<LogMessage> GetLoggedMessages(DateTime? timestamp)
        {
            if (!timestamp.HasValue)
            {
                // Returns the shared log collection itself, not a copy.
                return MockEnvironmentBuilder.LoggedMessages;
            }

            // Strictly later than the timestamp; an entry stamped exactly at it is excluded.
            return MockEnvironmentBuilder.LoggedMessages.Where(x => x.Timestamp > timestamp);
        }

        /// <summary>
        /// Retrieves the message logs associated with the execution of a digital twin instance.
        /// </summary>  
        /// <returns>An <c>IEnumerable</c> collection containing the <see cref="LogMessage"/> objects.</returns>
        public IEnumerable<LogMessage> GetAllLoggedMessages()
        {
            return MockEnvironmentBuilder.LoggedMessages;
        }

        /// <summary>
        /// Gets a list of alert messages for the required alert provider.
        /// </summary>
        /// <param name="providerName">The provider name.</param>
        /// <returns>An <c>IEnumerable<AlertMessage></c> containing the alert messages.</returns>
        public IEnumerable<AlertMessage> GetAlertMessages(string providerName)
        {
            if (MockEnvironmentBuilder.AlertMessagesPerProvider.ContainsKey(providerName))
            {
                // ToList returns a snapshot, so later alerts do not show up in the returned list.
                return MockEnvironmentBuilder.AlertMessagesPerProvider[providerName].ToList();
            }

            // An unknown provider gives an empty sequence, never null.
            return Enumerable.Empty<AlertMessage>();
        }

        /// <summary>
        /// Retrieves the processing instances executing in this mock environment for the specified model.
        /// </summary>
        /// <param name="digitalTwinModel">The name of the digital twin model.</param>
        /// <returns>A <c>Dictionary</c> containing the instances with the key denoting the instance Id.</returns>
        public Dictionary<string, DigitalTwinBase> GetInstances(string digitalTwinModel)
        {
            Dictionary<string, DigitalTwinBase> instances = new Dictionary<string, DigitalTwinBase>();
            MockInvocationGrid mockIG = MockEnvironmentBuilder.GetMockIG(digitalTwinModel);
            if (mockIG != null)
            {
                // Dictionary.Add throws if two instances report the same Id.
                foreach (var dtInstance in mockIG.MockMessageObserver.RetrieveAllObjects())
                {
                    instances.Add(dtInstance.DigitalTwinInstance.Id, dtInstance.DigitalTwinInstance);
                }
            }

            // An unknown model gives an empty dictionary.
            return instances;
        }

        internal ProcessingContext GetProcessingContext(string id, string modelName)
        {
            // Contexts made here use the mock grid id and discard their log output.
            return new MockProcessingContext(id, modelName, MockEnvironmentBuilder.MockEnvironmentIGId, NullLogger.Instance);
        }
    }
}
