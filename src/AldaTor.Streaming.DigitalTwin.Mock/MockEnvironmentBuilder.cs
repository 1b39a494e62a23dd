/*
 * Collects digital twin model registrations and turns them into an in-process mock runtime. A
 * builder records, per model name, a twin type, a message processor type, a message type and alert
 * provider definitions. These come from generic type arguments, from a JSON config given as a path
 * or as bytes, or from explicit alert provider calls. BuildAsync then creates or reconfigures one
 * MockInvocationGrid per model in a process-wide static collection, each holding a
 * MockMessageObserver. The observer keeps twin instances in a MemoryCache, creates them on first
 * use, runs the message processor or a timer handler against them, and stores them back when
 * processing reports DoUpdate.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Core.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    /// <summary>
    /// Every AddDigitalTwin overload must come before BuildAsync, because BuildAsync reads the
    /// dictionaries filled by those calls and walks _namespaces in registration order.
    /// </summary>
    public sealed class MockEnvironmentBuilder
    {
        /// <summary>
        /// Controls log output from the Mock environment.
        /// </summary>
        public ILoggerFactory LoggerFactory { get; private set; }
        internal const string MockEnvironmentIGName = "__aldator_MockEnvironment_IG";
        /// <summary>
        /// Computed once per process from the UTF-8 bytes of MockEnvironmentIGName, so every
        /// builder sees the same value.
        /// </summary>
        internal static uint MockEnvironmentIGId = Aldator.Streaming.DigitalTwin.Common.Toolbox.HashImpl.GetHash(Encoding.UTF8.GetBytes(MockEnvironmentIGName));
        /// <summary>
        /// These dictionaries are keyed by model name. _digitalTwins uses Add, so registering the
        /// same model twice throws ArgumentException before any other state for the second
        /// registration is written.
        /// </summary>
        private Dictionary<string, Type> _messageProcessors;
        private Dictionary<string, Type> _digitalTwins;
        private Dictionary<string, Type> _messageTypes;
        /// <summary>
        /// Per-model alert provider lists. A model with no entry gets an empty list when BuildAsync
        /// serializes it.
        /// </summary>
        private Dictionary<string, List<AlertProviderDefinition>> _alertProviders = new Dictionary<string, List<AlertProviderDefinition>>();
        /// <summary>
        /// Holds model names in registration order. BuildAsync iterates this list, not the
        /// dictionary keys, and it is handed to the MockEnvironment.
        /// </summary>
        private List<string> _namespaces;
        private List<string> _userAssemblyPaths;
        /// <summary>
        /// Starts as NullLogger so logging calls work before SetLoggerFactory. It is only replaced
        /// when a non-null factory is supplied.
        /// </summary>
        private ILogger _logger = NullLogger.Instance;
        private static readonly string LogCategory = "Aldator.Streaming.DigitalTwin.Mock.MockEnvironmentBuilder";

        /// <summary>
        /// This and the two queues below are static, so they are shared by all builders and
        /// environments in the process. A model name built twice maps to the grid from the most
        /// recent build.
        /// </summary>
        internal static ConcurrentDictionary<string, MockInvocationGrid> MockGridCollection = new ConcurrentDictionary<string, MockInvocationGrid>();
        internal static ConcurrentQueue<LogMessage> LoggedMessages = new ConcurrentQueue<LogMessage>();
        internal static ConcurrentDictionary<string, ConcurrentQueue<AlertMessage>> AlertMessagesPerProvider = new ConcurrentDictionary<string, ConcurrentQueue<AlertMessage>>();

        public MockEnvironmentBuilder()
        {
            _messageProcessors = new Dictionary<string, Type>();
            _digitalTwins = new Dictionary<string, Type>();
            _messageTypes = new Dictionary<string, Type>();
            _namespaces = new List<string>();
            _userAssemblyPaths = new List<string>();
        }

        /// <summary>
        /// Configures the Mock environment to direct log messages to the specified ILoggerFactory object. If this function is never called,
        /// then Mock environment will discard all log messages. This function can be called only once on MockEnvironmentBuilder instance.
        /// </summary>
        /// <param name="loggerFactory">An ILoggerFactory object to collect log data from the Mock environment.</param>
        /// <returns>The same Mock environment builder instance.</returns>
        public MockEnvironmentBuilder SetLoggerFactory(ILoggerFactory loggerFactory)
        {
            // Nothing here prevents a second call; it replaces the factory. Passing null clears
            // LoggerFactory but keeps whatever logger was created before, or NullLogger if none
            // was.
            LoggerFactory = loggerFactory;

            if (loggerFactory != null)
            {
               _logger = LoggerFactory.CreateLogger(LogCategory);
            }

            return this;
        }

        /// <summary>
        /// Configures the Mock environment with a digital twin model.
        /// </summary>
        /// <typeparam name="TDigitalTwin">A class representing the digital twin.</typeparam>
        /// <typeparam name="TMessageProcessor">A message processor implementing MessageProcessor base class.</typeparam>
        /// <typeparam name="TMessage">A message consumed by the message processor.</typeparam>
        /// <param name="digitalTwinModel">A target digital twin model name (namespace).</param>
        /// <returns>The same Mock environment builder instance.</returns>
        public MockEnvironmentBuilder AddDigitalTwin<TDigitalTwin, TMessageProcessor, TMessage>(string digitalTwinModel) where TMessageProcessor : MessageProcessor
        {
            // Registration order matters: a duplicate model name fails here, and the ContainsKey
            // guard below only protects the processor map, which other overloads may also fill.
            _digitalTwins.Add(digitalTwinModel, typeof(TDigitalTwin));
            // The type stored is the runtime type of the instance the factory returns, while
            // Validate below checks the declared TMessageProcessor.
            var messageProcessor = new MessageProcessorFactory<TMessageProcessor>().CreateMessageProcessor();
            if (!_messageProcessors.ContainsKey(digitalTwinModel))
                _messageProcessors.Add(digitalTwinModel, messageProcessor.GetType());
            _messageTypes.Add(digitalTwinModel, typeof(TMessage));
            _namespaces.Add(digitalTwinModel);
            // Validate creates throwaway instances of all three types with their parameterless
            // constructors, so any constructor side effects run at registration time.
            Validate(typeof(TDigitalTwin), typeof(TMessageProcessor), typeof(TMessage));
            return this;
        }

        /// <summary>
        /// Configures the Mock environment with any necessary alert provider configuration.
        /// </summary>
        /// <typeparam name="TDigitalTwin">A class representing the digital twin.</typeparam>
        /// <typeparam name="TMessageProcessor">A message processor implementing MessageProcessor base class.</typeparam>
        /// <typeparam name="TMessage">A message consumed by the message processor.</typeparam>
        /// <param name="digitalTwinModel">A target digital twin model name (namespace).</param>
        /// <param name="pathToConfigFile">Path where the digital twin configuration resides.</param>
        /// <returns>The same Mock environment builder instance.</returns>
        public MockEnvironmentBuilder AddDigitalTwin<TDigitalTwin, TMessageProcessor, TMessage>(string digitalTwinModel, string pathToConfigFile) where TMessageProcessor : MessageProcessor
        {
            _digitalTwins.Add(digitalTwinModel, typeof(TDigitalTwin));
            var messageProcessor = new MessageProcessorFactory<TMessageProcessor>().CreateMessageProcessor();
            if (!_messageProcessors.ContainsKey(digitalTwinModel))
                _messageProcessors.Add(digitalTwinModel, messageProcessor.GetType());
            _messageTypes.Add(digitalTwinModel, typeof(TMessage));
            _namespaces.Add(digitalTwinModel);
            Validate(typeof(TDigitalTwin), typeof(TMessageProcessor), typeof(TMessage));

            // A missing file is silently ignored: the model stays registered with no alert
            // providers from config.
            if (File.Exists(pathToConfigFile))
            {
                // Assumes the file holds JSON that deserializes to DigitalTwinConfiguration. Only
                // its AlertProviders list is used here; the type arguments still decide the twin,
                // processor and message types.
                var parameters = JsonConvert.DeserializeObject<DigitalTwinConfiguration>(File.ReadAllText(pathToConfigFile));
                //configure alert providers
                if (parameters.AlertProviders != null && parameters.AlertProviders.Count > 0)
                {
                    // Unlike the config-only overloads, this replaces any existing list for the
                    // model rather than appending. Providers added earlier through
                    // AddAlertProvider for the same model are dropped when the file has at least
                    // one provider.
                    _alertProviders[digitalTwinModel] = new List<AlertProviderDefinition>();
                    foreach (var alertProvider in parameters.AlertProviders)
                    {
                        _alertProviders[digitalTwinModel].Add(alertProvider);
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Configures the Mock environment to add a new digital twin model.
        /// </summary>
        /// <param name="digitalTwinModel">A target digital twin model name (namespace).</param>
        /// <param name="digitalTwinConfiguration">Contains the content of the config file for the specified digital twin model, as a byte array.</param>
        /// <returns>The same Mock environment builder instance.</returns>
        public MockEnvironmentBuilder AddDigitalTwin(string digitalTwinModel, byte[] digitalTwinConfiguration)
        {
            // The bytes are decoded as UTF-8 JSON.
            var digitalTwinConfigAsString = Encoding.UTF8.GetString(digitalTwinConfiguration);

            // The current working directory becomes the folder used to resolve the assemblies
            // named in the configuration.
            AddDigitalTwinBasedOnConfigFile(digitalTwinModel, JsonConvert.DeserializeObject<DigitalTwinConfiguration>(digitalTwinConfigAsString), Directory.GetCurrentDirectory());

            return this;

        }

        /// <summary>
        /// Configures the Mock environment to add a new digital twin model.
        /// </summary>
        /// <param name="digitalTwinModel">A target digital twin model name (namespace).</param>
        /// <param name="pathToDigitalTwinConfigFile">Path to the digital twin config file.</param>
        /// <returns>The same Mock environment builder instance.</returns>
        public MockEnvironmentBuilder AddDigitalTwin(string digitalTwinModel, string pathToDigitalTwinConfigFile)
        {
            // Unlike the generic overload that takes a path, a missing config file is an error
            // here.
            if (!File.Exists(pathToDigitalTwinConfigFile))
            {
                throw new ArgumentException("The specified path to the digital twin model configuration file is invalid.");
            }

            string digitalTwinConfigAsString = File.ReadAllText(pathToDigitalTwinConfigFile);

            // Assemblies named in the config are looked up relative to the folder that contains
            // the config file, not the current directory.
            AddDigitalTwinBasedOnConfigFile(digitalTwinModel, JsonConvert.DeserializeObject<DigitalTwinConfiguration>(digitalTwinConfigAsString), Path.GetDirectoryName(pathToDigitalTwinConfigFile));

            return this;
        }

        /// <summary>
        /// Each model is loaded sequentially; an exception from one model stops the loop, so grids
        /// for earlier models stay in MockGridCollection and later ones are not loaded.
        /// </summary>
        public async Task<MockEnvironment> BuildAsync()
        {
            foreach (var dtNamespace in _namespaces)
            {
                var dtType = _digitalTwins[dtNamespace];
                var mpType = _messageProcessors[dtNamespace];
                var msgType = _messageTypes[dtNamespace];

                // The provider list is serialized to a JSON string first. That string then becomes
                // the value of a single property, so the final init parameter holds the list as an
                // escaped string, not as a nested array.
                string serializedAlertProviders = JsonConvert.SerializeObject(_alertProviders.ContainsKey(dtNamespace) ? _alertProviders[dtNamespace]: new List<AlertProviderDefinition>());

                // MockMessageObserver.Configure reads "AlertProviders" back with ToString, which
                // for a string JValue yields the inner JSON text, and deserializes that into the
                // list again. Changing the shape here requires changing Configure to match.
                JObject json = new JObject(new JProperty("AlertProviders", serializedAlertProviders));
                MockInvocationGrid mockIG = await LoadDigitalTwinAsync(dtNamespace, _userAssemblyPaths, dtType, mpType, msgType, JsonConvert.SerializeObject(json), _logger).ConfigureAwait(false);
                // AddOrUpdate stores the grid returned by LoadDigitalTwinAsync. When one already
                // existed for the name, that same grid was reconfigured and is returned, so the
                // update just stores the same object again.
                MockGridCollection.AddOrUpdate(dtNamespace, mockIG, (k, v) =>
                {
                    return mockIG;
                });
            }

            // The environment receives the list of model names and the builder's logger; the grids
            // themselves are reached through the static collection.
            return new MockEnvironment(_namespaces, _logger);
        }


        /// <summary>
        /// Returns the properties and associated type decription for a given digital twin model.
        /// Properties that are not of a numeric or string type are not included.
        /// </summary>
        /// <param name="digitalTwinModel">Namespace of the digital twin model to build information for.</param>
        /// <returns>A dictionary of variable names keyed by variable names with string descriptions of their types.</returns>
        public Dictionary<string, string> BuildModelPropertyInfo(string digitalTwinModel)
        {
            // Only works for models registered on this builder instance, not for grids left in the
            // static collection by other builders.
            if (!_digitalTwins.TryGetValue(digitalTwinModel, out Type digitalTwinClassType))
            {
                throw new KeyNotFoundException($"Model {digitalTwinModel} not found.");
            }

            if (digitalTwinClassType == null)
            {
                throw new InvalidOperationException($"Missing type info for {digitalTwinModel}.");
            }
            // IsSubclassOf is strict, so a type that is exactly DigitalTwinBase is rejected as
            // well as unrelated types.
            if (!digitalTwinClassType.IsSubclassOf(typeof(DigitalTwinBase)))
            {
                throw new InvalidOperationException($"The base digital twin class 'DigitalTwinBase' is not in the inheritance hierarchy of user type '{digitalTwinClassType.Name}'.");
            }

            var retVal = new Dictionary<string, string>();

            // Public instance fields and properties are returned, inherited ones included.
            MemberInfo[] members = digitalTwinClassType.GetMembers(BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance);
            foreach (MemberInfo member in members)
            {
                Type memberTypeInfo = null;
                if (member.MemberType == MemberTypes.Field)
                {
                    memberTypeInfo = ((FieldInfo)member).FieldType;
                }
                else if (member.MemberType == MemberTypes.Property)
                {
                    PropertyInfo prop = (PropertyInfo)member;
                    // Indexers have index parameters and no single value type, so they are
                    // skipped.
                    if (prop.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }
                    memberTypeInfo = prop.PropertyType;
                }
                else
                {
                    continue; // Skip methods and events etc
                }
                // Only exact type matches count. For example, int and double map to "number" and
                // string to "string", while int?, bool, char, enums and DateTime are left out of
                // the result.
                if (memberTypeInfo == typeof(string))
                {
                    retVal.Add(member.Name, "string");
                    continue;
                }
                if (memberTypeInfo == typeof(byte) || memberTypeInfo == typeof(sbyte) || memberTypeInfo == typeof(Int16) || memberTypeInfo == typeof(UInt16) ||
                    memberTypeInfo == typeof(Int32) || memberTypeInfo == typeof(UInt32) || memberTypeInfo == typeof(Int64) || memberTypeInfo == typeof(UInt64) ||
                    memberTypeInfo == typeof(float) || memberTypeInfo == typeof(double) || memberTypeInfo == typeof(decimal))
                {
                    // Dictionary.Add throws if two returned members share a name.
                    retVal.Add(member.Name, "number");
                    continue;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Resolves the three types from a parsed configuration, validates them, then records them
        /// together with any alert providers under the model name. pathToWorkingFolder is passed to
        /// Toolbox.GetRequestedType as the folder for assembly lookup.
        /// </summary>
        internal void AddDigitalTwinBasedOnConfigFile(string digitalTwinModel, DigitalTwinConfiguration dtConfiguration, string pathToWorkingFolder)
        {
            Type digitalTwinType = null;
            Type messageProcessorType = null;
            Type messageType = null;

            // With AssemblyName set, ModelType, MessageProcessorType and MessageType are all
            // treated as type names inside that one assembly.
            if (!string.IsNullOrEmpty(dtConfiguration.AssemblyName))
            {
                digitalTwinType = GetRequestedType(dtConfiguration.AssemblyName, pathToWorkingFolder, dtConfiguration.ModelType);
                _digitalTwins.Add(digitalTwinModel, digitalTwinType);
                messageProcessorType = GetRequestedType(dtConfiguration.AssemblyName, pathToWorkingFolder, dtConfiguration.MessageProcessorType);
                messageType = GetRequestedType(dtConfiguration.AssemblyName, pathToWorkingFolder, dtConfiguration.MessageType);
            }
            else
            {
                string[] assemblyTypeTuple = null;
                // Without AssemblyName, each type string must contain a comma. A string without
                // one leaves its type null, which makes Validate throw for that type.
                if (dtConfiguration.ModelType.Contains(','))
                {
                    string fullyQualifiedDTTypeName = dtConfiguration.ModelType;
                    // The text before the first comma is used as the assembly name and the text
                    // after it as the type name, with no trimming. For example, "Twins,Acme.Pump"
                    // looks up type "Acme.Pump" in assembly "Twins". Parts after a second comma
                    // are ignored.
                    assemblyTypeTuple = fullyQualifiedDTTypeName.Split(new char[] { ',' });
                    if (assemblyTypeTuple.Length >= 2)
                    {
                        digitalTwinType = GetRequestedType(assemblyTypeTuple[0], pathToWorkingFolder, assemblyTypeTuple[1]);
                    }
                    else
                    {
                        digitalTwinType = GetRequestedType(fullyQualifiedDTTypeName, pathToWorkingFolder, dtConfiguration.ModelType);
                    }
                }

                // The twin type is recorded before the processor and message types are resolved or
                // validated, so a later failure still leaves this entry. Retrying with the same
                // model name then throws from Add.
                _digitalTwins.Add(digitalTwinModel, digitalTwinType);

                if (dtConfiguration.MessageProcessorType.Contains(','))
                {
                    var fullyQualifiedMpTypeName = dtConfiguration.MessageProcessorType;
                    assemblyTypeTuple = fullyQualifiedMpTypeName.Split(new char[] { ',' });
                    if (assemblyTypeTuple.Length >= 2)
                    {
                        messageProcessorType = GetRequestedType(assemblyTypeTuple[0], pathToWorkingFolder, assemblyTypeTuple[1]);
                    }
                    else
                    {
                        messageProcessorType = GetRequestedType(fullyQualifiedMpTypeName, pathToWorkingFolder, dtConfiguration.MessageProcessorType);
                    }
                }

                if (dtConfiguration.MessageType.Contains(','))
                {
                    var fullyQualifiedMsgTypeName = dtConfiguration.MessageType;
                    assemblyTypeTuple = fullyQualifiedMsgTypeName.Split(new char[] { ',' });
                    if (assemblyTypeTuple.Length >= 2)
                    {
                        messageType = GetRequestedType(assemblyTypeTuple[0], pathToWorkingFolder, assemblyTypeTuple[1]);
                    }
                    else
                    {
                        messageType = GetRequestedType(fullyQualifiedMsgTypeName, pathToWorkingFolder, dtConfiguration.MessageType);
                    }
                }
            }

            // Checks run in the order message, processor, twin. The first type that has no public
            // parameterless constructor, or that is null, produces its own exception type.
            Validate(digitalTwinType, messageProcessorType, messageType);

            // Sets the Alert Definition
            if (dtConfiguration.AlertProviders != null && dtConfiguration.AlertProviders.Count > 0)
            {
                // Providers from the config are appended to any list already present, such as one
                // created by AddAlertProvider.
                if (!_alertProviders.ContainsKey(digitalTwinModel))
                {
                    _alertProviders[digitalTwinModel] = new List<AlertProviderDefinition>();
                }
                foreach (var alertProvider in dtConfiguration.AlertProviders)
                {
                    _alertProviders[digitalTwinModel].Add(alertProvider);
                }
            }

            // Guards let a model whose processor or message type was set earlier keep that value.
            // _namespaces below is appended unconditionally.
            if (!_messageProcessors.ContainsKey(digitalTwinModel))
                _messageProcessors.Add(digitalTwinModel, messageProcessorType);
            if (!_messageTypes.ContainsKey(digitalTwinModel))
                _messageTypes.Add(digitalTwinModel, messageType);
            _namespaces.Add(digitalTwinModel);
        }

        /// <summary>
        /// Adds an additional alert provider explicitly. It can be used post-configuration to selectively add custom configurations.
        /// This optionally allows a localTestOnly parameter that will allow the alert provider to be added only for the purpose of providing
        /// a directly retrievable log for unit testing.
        /// If the alert provider has already been added through configuration, but the flag is set to true, it will still be usable for
        /// local testing purposes.
        /// </summary>
        /// <param name="digitalTwinModel">Namespace of the digital twin model to build alert provider for.</param>
        /// <param name="alertProviderDefinition">Alert definition</param>
        /// <param name="localTestOnly">Optional indication of whether the alerting should only go to local in-memory logger</param>
        public void AddAlertProvider(string digitalTwinModel, AlertProviderDefinition alertProviderDefinition, bool localTestOnly = false)
        {
            // Even with localTestOnly set, an empty list is ensured for the model. BuildAsync then
            // sends that list, which may stay empty, to the observer.
            if (!_alertProviders.ContainsKey(digitalTwinModel))
            {
                _alertProviders[digitalTwinModel] = new List<AlertProviderDefinition>();
            }
            // A localTestOnly definition is not stored anywhere by this method; only the list
            // entry above is created.
            if (!localTestOnly)
            {
                _alertProviders[digitalTwinModel].Add(alertProviderDefinition);
            }
        }

        /// <summary>
        /// Builds or reuses the MockInvocationGrid for one model. A grid already in
        /// MockGridCollection keeps its observer, and with it its cached twin instances and timers,
        /// but is reconfigured with the new types and init parameter.
        /// </summary>
        internal static async Task<MockInvocationGrid> LoadDigitalTwinAsync(string digitalTwinModel, List<string> userAssemblyPaths, Type digitalTwinClassType,
            Type messageProcessorType, Type messageType, string initParameter, ILogger logger)
        {
            try
            {
                var igName = Aldator.Streaming.DigitalTwin.Common.Helper.CreateDigitalTwinIGName(digitalTwinModel);
                MockInvocationGrid mockIg;
                DigitalTwinMetadata dtMetadata = new DigitalTwinMetadata
                {
                    DigitalTwinType = digitalTwinClassType,
                    MessageProcessorType = messageProcessorType,
                    MessageType = messageType
                };

                // The lookup is by model name, while the grid's IgName is derived from that name
                // by the helper above.
                if (!MockGridCollection.TryGetValue(digitalTwinModel, out mockIg))
                {
                    var messageObserver = new MockMessageObserver();
                    messageObserver.Configure(digitalTwinModel, dtMetadata, initParameter, logger);
                    mockIg = new MockInvocationGrid
                    {
                        IgName = igName,
                        DigitalTwinModel = digitalTwinModel,
                        MockMessageObserver = messageObserver
                    };
                }
                else
                {
                    // Configure catches and logs its own exceptions, so configuration failures do
                    // not reach the catch block below.
                    mockIg.MockMessageObserver.Configure(digitalTwinModel, dtMetadata, initParameter, logger);
                }

                // The grid is already complete at this point; Task.Run only wraps it in a task for
                // the awaiting caller.
                return await Task.Run(() =>
                {
                    return mockIg;
                });

            }
            catch (Exception ex)
            {
                var errorMsg = $"Unexpected error while loading digital twin object(s) ({ex.Message}).";
                // Errors are logged and rethrown wrapped, with the original as inner exception, so
                // BuildAsync stops on the first failure.
                logger.LogError(ex, errorMsg);
                throw new Exception(errorMsg, ex);
            }
        }

        /// <summary>
        /// Each type is instantiated once and discarded, purely to prove it can be created. A null
        /// type or one without a public parameterless constructor throws, and the exception is
        /// wrapped so the caller can tell which of the three failed.
        /// </summary>
        internal void Validate(Type dtType, Type mpType, Type msgType)
        {
            try
            {
                Activator.CreateInstance(msgType);
            }
            catch (Exception ex)
            {
                throw new MessageInstantiationException(ex.Message, ex);
            }
            try
            {
                Activator.CreateInstance(mpType);
            }
            catch (Exception ex)
            {
                throw new MessageProcessorInstantiationException(ex.Message, ex);
            }
            try
            {
                Activator.CreateInstance(dtType);
            }
            catch (Exception ex)
            {
                throw new DigitalTwinInstantiationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the model has no grid in the shared collection.
        /// </summary>
        internal static MockInvocationGrid GetMockIG(string digitalTwinModel)
        {
            if (MockGridCollection.TryGetValue(digitalTwinModel, out var mockGrid))
            {
                return mockGrid;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false when no grid was stored under the name. Only the collection entry is
        /// removed; the grid's observer is not cleaned up here.
        /// </summary>
        internal static bool RemoveMockIG(string digitalTwinModel)
        {
            if (MockGridCollection.TryRemove(digitalTwinModel, out var mockGrid))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates lookup to Toolbox, so assembly loading rules live there.
        /// </summary>
        private Type GetRequestedType(string assemblyName, string pathToWorkingFolder, string requestedTypeName)
        {
            return Toolbox.GetRequestedType(assemblyName, pathToWorkingFolder, requestedTypeName);
        }

    }

    /// <summary>
    /// Lets a message processor read the incoming batch as a typed list. The batch is kept as the
    /// raw JSON array text received by the observer.
    /// </summary>
    internal sealed class MockMessageListFactory : Aldator.Streaming.DigitalTwin.Core.IMessageListFactory
    {
        /// <summary>
        /// Static and set to NullLogger, so the trace below produces no output unless this field is
        /// replaced.
        /// </summary>
        private static ILogger _logger = NullLogger.Instance;
        private string _incomingMessageListAsJson;

        /// <summary>
        /// Leaves the JSON text null; only the string constructor supplies a batch to deserialize.
        /// </summary>
        public MockMessageListFactory()
        {
        }

        public MockMessageListFactory(string incomingMessageListAsJson)
        {
            _incomingMessageListAsJson = incomingMessageListAsJson;
        }

        public IEnumerable<TMessage> GetIncomingMessageList<TMessage>()
        {
            // Each call deserializes the stored text again, so repeated calls return new lists and
            // new message objects, and TMessage may differ between calls.
            var messageList = JsonConvert.DeserializeObject(_incomingMessageListAsJson, typeof(List<TMessage>)) as List<TMessage>;
            var messageCount = messageList.Count;
            _logger.LogTrace("({0} message(s) deserialized).", messageCount);
            return messageList;
        }
    }

    /// <summary>
    /// Holds the mock runtime state for one model: the cached twin instances, the message
    /// processor, timers and a worker block. It runs processing for incoming messages and timer
    /// callbacks.
    /// </summary>
    internal sealed class MockMessageObserver
    {
        /// <summary>
        /// Static, so a logger passed to Configure on any observer becomes the logger for every
        /// observer in the process.
        /// </summary>
        private static ILogger _logger = NullLogger.Instance;
        private string _digitalTwinNamespace;
        /// <summary>
        /// Twin wrappers keyed by twin id. It is created on the first Configure and reused on later
        /// reconfiguration.
        /// </summary>
        private System.Runtime.Caching.MemoryCache _modelInstances;
        private System.Runtime.Caching.CacheItemPolicy _dtInstancePolicy;
        /// <summary>
        /// Shared by every message for this model; it is created by Configure, or lazily by
        /// MessageHandler if still null.
        /// </summary>
        private object _msgProc;

        public DigitalTwinMetadata DTMetadata { get; private set; }
        public ActionBlockWorker WorkerActionBlock;

        /// <summary>
        /// Static and shared by all observers in the process.
        /// </summary>
        internal static Dictionary<PersistenceProviderType, IPersistenceStorage> PersistenceProviders;
        internal static PersistenceProviderType RegisteredPersistenceProvider = PersistenceProviderType.None;

        /// <summary>
        /// Counts cache misses across all observers in the process. Nothing in this class lowers
        /// it, and deleting instances does not free room under the limit.
        /// </summary>
        private static int NewInstanceRequested = 0;
        private static int MAX_ALLOWED_INSTANCES = 100; // an arbitrary number to prevent any memory intensive operations due to a misconfiguration

        /// <summary>
        /// Once set it stays true for the process, so every later cache miss throws.
        /// </summary>
        private static bool InstanceLimitReached = false;

        /// <summary>
        /// Timers for this model keyed by name; this class does not populate the dictionary itself.
        /// </summary>
        public Dictionary<string, MockTimer> ModelTimers = new Dictionary<string, MockTimer>();

        /// <summary>
        /// This is alert provider data for storing alerts. This is in memory.
        /// </summary>
        /// <remarks>The key is the provider name, value is alert provider</remarks>
        public static Dictionary<string, AlertProviderDefinition> AlertProviders =
            new Dictionary<string, AlertProviderDefinition>();

        internal MockMessageObserver()
        {
            if (WorkerActionBlock == null)
            {
                // Each observer gets its own worker that forwards to
                // MockProcessingContext.SendMsgTo.
                WorkerActionBlock = new ActionBlockWorker(MockProcessingContext.SendMsgTo);
            }
        }

        /// <summary>
        /// Can be called again on an existing observer. It keeps the cache and expiry policy but
        /// replaces the metadata and processor and merges alert providers into the static map.
        /// </summary>
        public void Configure(string targetNamespace, DigitalTwinMetadata dtMetadata, string initParameter, ILogger logger = null)
        {
            try
            {
                // A null logger keeps the current shared logger.
                if (logger != null)
                {
                    _logger = logger;
                }

                _digitalTwinNamespace = targetNamespace;

                // The cache is named after the model, and only the first Configure creates it.
                if (_modelInstances == null)
                {
                    _modelInstances = new System.Runtime.Caching.MemoryCache(_digitalTwinNamespace);
                }

                if (_dtInstancePolicy == null)
                {
                    // Infinite absolute expiration, so cached twins are not removed by a time
                    // limit.
                    _dtInstancePolicy = new System.Runtime.Caching.CacheItemPolicy()
                    {
                        AbsoluteExpiration = System.Runtime.Caching.ObjectCache.InfiniteAbsoluteExpiration
                    };
                }

                // Get type information of a digital twin instance
                DTMetadata = dtMetadata;
                // The processor is created here, after the metadata, because its type comes from
                // that metadata. If this throws, the catch block logs it and the earlier _msgProc
                // stays in place.
                _msgProc = Activator.CreateInstance(DTMetadata.MessageProcessorType);

                var objSerializer = new TwinInstanceSerializer(DTMetadata.DigitalTwinType);
                // initParameter is the JSON built by BuildAsync; see there for why
                // "AlertProviders" holds a string that is parsed a second time.
                JObject parameters = JsonConvert.DeserializeObject<JObject>(initParameter);
                if (parameters != null && parameters.ContainsKey("AlertProviders"))
                {
                    List<AlertProviderDefinition> alertProviders = JsonConvert.DeserializeObject<List<AlertProviderDefinition>>(parameters["AlertProviders"].ToString());
                    //configure alert providers
                    if (alertProviders != null && alertProviders.Count > 0)
                    {
                        foreach (var provider in alertProviders)
                        {
                            // Indexer assignment, so duplicate names overwrite rather than throw.
                            AlertProviders[provider.Name] = provider;
                        }
                    }
                }

                _logger.LogInformation("Digital Twin Observer is configured for model: {0}", _digitalTwinNamespace);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller cannot tell a failed Configure
                // from a good one except through the log.
                var errorMsg = $"Unexpected error while configuring a digital twin message processor for model '{_digitalTwinNamespace}' ({ex.Message}).";
                _logger.LogError(ex, errorMsg);
            }
        }

        /// <summary>
        /// Mocks processing messages
        /// </summary>
        /// <param name="param">EventInfoParameter</param>
        /// <param name="messages">Serialized messages</param>
        public SendingResult MessageHandler(EventInfoParameter param, byte[] messages)
        {
            // Outcomes: Success after normal processing, Error when the processor throws,
            // MockEnvironmentException passed through unchanged, and any other failure wrapped and
            // rethrown.
            var ret = SendingResult.Success;
            try
            {
                string jsonMsgs = Encoding.UTF8.GetString(messages);

                _logger.LogInformation("New message(s) are received for the digital twin Id {0} of type: {1}", param.Id, param.Model);

                // Gets the cached twin or creates one. The source id only matters when a new
                // wrapper is created; an existing wrapper keeps the id it was created with.
                var dtObject = RetrieveObject(param.Id, (uint)param.Source, DTMetadata.DigitalTwinType);

                // Covers an observer whose Configure failed before the processor was created. This
                // still needs DTMetadata to be set.
                if (_msgProc == null)
                {
                    _msgProc = Activator.CreateInstance(DTMetadata.MessageProcessorType);
                }
                // The decoded message bytes are expected to be a JSON array that
                // MockMessageListFactory can deserialize into a list.
                MockMessageListFactory msgListFactory = new MockMessageListFactory(jsonMsgs);
                MockProcessingContext pc = new MockProcessingContext(param.Id, param.Model, dtObject.SourceNamespaceAppId, _logger);

                ProcessingResult PrResult = ProcessingResult.NoUpdate;

                // Processor exceptions are reported through the processing context and turned into
                // Error, so they never reach the outer handlers.
                try
                {
                    // The processor mutates the twin instance passed in and reports through its
                    // result whether it changed.
                    PrResult = (_msgProc as MessageProcessor).ProcessMessages(pc, dtObject.DigitalTwinInstance, msgListFactory);
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the processing context's log rather than the
                    // observer's logger, and the handler returns Error without touching the cache.
                    var builder = new StringBuilder();
                    ex.WriteTo(builder);
                    pc.LogMessage(LogSeverity.Error, "Error detected while processing messages by the digital twin instance '" + param?.Id + "' (model '" + _digitalTwinNamespace + "'): " + builder.ToString());
                    return SendingResult.Error;
                }

                // Only DoUpdate writes the wrapper back under the twin id; NoUpdate leaves the
                // cache entry as it was.
                if (PrResult == ProcessingResult.DoUpdate)
                    _modelInstances.Set(param.Id, dtObject, _dtInstancePolicy);

                return ret;
            }
            catch (MockEnvironmentException)
            {
                // rethrow Mock environment errors
                throw;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the processor call, such as decoding, twin creation
                // or context setup, but not for the instance limit, which the earlier catch
                // rethrows.
                var builder = new StringBuilder();
                ex.WriteTo(builder);

                var errorMsg = $"Unexpected error while processing messages for digital twin model '{_digitalTwinNamespace}', Id: '{param?.Id}' ({builder.ToString()}).";
                _logger.LogError(ex, errorMsg);
                // Wrapped with the original as inner exception, after logging the full exception
                // text.
                throw new Exception(errorMsg, ex);
            }
        }
        /// <summary>
        /// Returns the cached wrapper for the id, or creates, initializes and caches a new one. A
        /// new twin is built with its parameterless constructor and InitInternal receives the id
        /// and model name.
        /// </summary>
        internal DigitalTwinWrapper RetrieveObject(string dataSourceId, uint sourceAppId, Type dtType)
        {
            var dtInstance = _modelInstances.Get(dataSourceId) as DigitalTwinWrapper;
            if (dtInstance == null)
            {
                // The counter is incremented atomically, but the comparison and the flag are
                // separate steps. The limit can therefore be passed by concurrent misses before
                // the flag is seen.
                Interlocked.Increment(ref NewInstanceRequested);
                // For example, with a limit of 100 the first 100 misses create twins. The 101st
                // makes the counter 101, sets the flag and throws, and so does every miss after
                // it.
                if (NewInstanceRequested > MAX_ALLOWED_INSTANCES)
                    InstanceLimitReached = true;
                if (!InstanceLimitReached)
                {
                    var retVal = (DigitalTwinBase)Activator.CreateInstance(dtType);
                    retVal.InitInternal(dataSourceId, _digitalTwinNamespace);
                    dtInstance = new DigitalTwinWrapper(retVal, sourceAppId, 0);
                    // A new instance is cached immediately, before any processing, so it exists
                    // even if the processor later returns NoUpdate or throws.
                    _modelInstances.Set(dataSourceId, dtInstance, _dtInstancePolicy);
                }
                else
                {
                    // Thrown as MockEnvironmentException so MessageHandler rethrows it unchanged
                    // instead of wrapping it.
                    throw new MockEnvironmentException("The maximum allowed number of instances limit reached. " +
                        $"The mock environment allows to create only up to {MAX_ALLOWED_INSTANCES} digital twin instances.");
                }
            }
            return dtInstance;
        }

        /// <summary>
        /// Runs a timer callback through the same get-or-create path as messages, so a timer for an
        /// unknown key creates a new twin and counts toward the instance limit.
        /// </summary>
        internal void ProcessTimer(MockTimerMetadata timerMetadata)
        {
            // A fixed source id is used; it only takes effect if the twin is created here.
            var dtObject = RetrieveObject(timerMetadata.TwinKey, 255, DTMetadata.DigitalTwinType);
            var ctx = new MockProcessingContext(timerMetadata.TwinKey, timerMetadata.TwinModel, dtObject.SourceNamespaceAppId, timerMetadata.Logger);
            // The handler gets the timer name, the twin instance and a context built with the
            // timer's logger rather than the observer's.
            var result = timerMetadata.TimerHandler(timerMetadata.TimerName, dtObject.DigitalTwinInstance, ctx);
            // As with messages, only DoUpdate writes the wrapper back to the cache.
            if (result == ProcessingResult.DoUpdate)
                _modelInstances.Set(timerMetadata.TwinKey, dtObject, _dtInstancePolicy);
        }

        /// <summary>
        /// Returns a new list of the cached wrappers; changing the list does not change the cache.
        /// </summary>
        internal List<DigitalTwinWrapper> RetrieveAllObjects()
        {
            var retVal = new List<DigitalTwinWrapper>();
            foreach (var i in _modelInstances)
            {
                retVal.Add(i.Value as DigitalTwinWrapper);
            }
            return retVal;
        }

        internal void DeleteAllObjects()
        {
            // Keys are collected first so the cache is not modified while it is being enumerated.
            var keysToRemove = new List<string>();
            foreach (var i in _modelInstances)
            {
                keysToRemove.Add(i.Key);
            }
            foreach (var key in keysToRemove)
            {
                _modelInstances.Remove(key);
            }
        }

        /// <summary>
        /// Removing an id that is not cached has no effect. A later message for that id creates a
        /// fresh twin, which counts again toward the instance limit.
        /// </summary>
        public void DeleteObject(string key)
        {
            _modelInstances.Remove(key);
        }
        /// <summary>
        /// With false nothing happens.
        /// </summary>
        public void Cleanup(bool removeInstances)
        {
            if (removeInstances)
            {
                DeleteAllObjects();
                // Disposal follows the deletes, and Configure only creates a cache when the field
                // is null.
                _modelInstances.Dispose();
            }
        }
    }
}
