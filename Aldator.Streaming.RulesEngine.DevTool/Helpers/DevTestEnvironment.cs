/*
 * Holds the shared state of a development test or simulation session: the open rule models, one
 * message processor per model name, and twin instances kept in two separate dictionaries, one for
 * Test mode and one for Simulation mode. Mode decides which of these dictionaries the lookup, add,
 * update and delete methods use. Models enter through AddModel, which also registers the processor
 * that SendToSource uses to run a message against an instance in Simulation mode; in other modes
 * the message is queued for display instead. Log entries are stamped with the current time of
 * whichever simulation manager matches the mode.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog.Extensions.Logging;
using Aldator.Streaming.DigitalTwin.Alerting;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    /// <summary>
    /// Class for storing information about the test/simulation environment.
    /// Note: We want to be able to run several RBT models (digital twin data
    /// models) at the same time. Each of these models might have its own rule set,
    /// configuration (ConfigValues), expressions and instances.
    /// Similarly, each RBT model might have one or several simulation rule sets.
    /// </summary>
    public class DevTestEnvironment
    {
        #region Properties
        /// <summary>
        /// Names are kept unique by AddModel, and every lookup by name here uses exact,
        /// case-sensitive equality.
        /// </summary>
        public List<RulesEngineModel> Models { get; set; } = new List<RulesEngineModel>();

        /// <summary>
        /// Keyed by model name. AddModel adds entries and UpdateModel re-keys them, and
        /// SendToSource only delivers when both a model and a processor exist under the target
        /// name.
        /// </summary>
        public Dictionary<string, RuleBasedTwinMessageProcessor> MessageProcessors = 
                  new Dictionary<string, RuleBasedTwinMessageProcessor>();
        public RuleBasedTwinSimulationProcessor SimulationProcessor = new RuleBasedTwinSimulationProcessor();
        #region Instances

        // Instances are organized first by Model type, then by id.
        public Dictionary<string, 
               Dictionary<string, InstanceInfo>> TestInstances { get; set; } = 
                       new Dictionary<string, Dictionary<string, InstanceInfo>>();
        
        /// <summary>
        /// Same layout as TestInstances (model name, then instance id), used whenever Mode is not
        /// Test.
        /// </summary>
        public Dictionary<string, 
               Dictionary<string, InstanceInfo>> SimulationInstances { get; set; } = 
                       new Dictionary<string, Dictionary<string, InstanceInfo>>();
        #endregion

        /// <summary>
        /// Starts true and is set true when a new instance is added, an instance is removed, or
        /// instances are cleared; replacing an existing instance does not set it.
        /// </summary>
        public bool SimulationInstancesHaveChanged { get; set; } = true;

        /// <summary>
        /// Keyed by the provider name that SendAlert receives.
        /// </summary>
        public Dictionary<string, AlertProviderDefinition> AlertProviders { get; set; } = new Dictionary<string, AlertProviderDefinition>();

        /// <summary>
        /// Filled by LogMessage, returned as the live list by GetLogMessages, and emptied by
        /// ClearLogMessages, Reset and ResetSimulation.
        /// </summary>
        private List<LogMessage> _logMessages = new List<LogMessage>();

        /// <summary>
        /// Holds messages sent to a source outside Simulation mode until GetMessages drains them.
        /// </summary>
        private List<MessageToDisplay> _otherMessages = new List<MessageToDisplay>();
        #endregion

        #region Constructor
        public DevTestEnvironment()
        {
            // The host environment is a static setting, so it takes effect for the whole process
            // when this constructor runs.
            RulesEngineEnvironmentStatics.HostEnvironment = RulesEngineHostEnvironment.DevEnvironment;
            // Both managers get a reference back to this environment, and they must exist before
            // LogMessage runs because it reads their current simulation time.
            SimulationManager = new SimulationManager(this);
            SingleModelSimulationManager = new SingleModelSimulationManager(this);
            // Set the default delay times for simulation - one second in real life for each
            // second in the simulation steps
            SimulationManager.DelayBetweenStepsInSeconds = 1;
            SimulationManager.TimeStepDurationInMilliseconds = 1000;
        }
        #endregion

        public RulesEngineModel CurrentModel { get; set; }
        public SingleModelSimulationManager SingleModelSimulationManager { get; set; }

        public SimulationManager SimulationManager { get; set; }
        public DevTestMode Mode { get; set; }

        /// <summary>
        /// Returns false for a name that is not open instead of throwing, and true only when the
        /// model has at least one simulation rule.
        /// </summary>
        public bool ModelSupportsSimulation(string modelName)
        {
            var model = Models.FirstOrDefault(m => m.ModelName == modelName);
            if (model == null)
            {
                return false;
            }
            return model.SimulationRules.Count > 0;
        }


        /// <summary>
        /// Adds a new rule-based twin model to the test/simulation environment.
        /// </summary>
        /// <param name="newModel">The new model to add.</param>
        /// <returns>Returns true once the model is added.</returns>
        /// <exception cref="System.Exception">A model with the same name is already open.</exception>
        public bool AddModel(RulesEngineModel newModel)
        {
            // The check runs before any state changes, so a rejected model leaves Models,
            // CurrentModel and MessageProcessors as they were.
            if(Models.Any(m => m.ModelName == newModel.ModelName))
            {
                throw new Exception("A model with that name already exists");
            }
            Models.Add(newModel);
            CurrentModel = newModel;

            // Dictionary.Add throws on a duplicate key, so a processor must not already exist
            // under this name.
            MessageProcessors.Add(newModel.ModelName, new RuleBasedTwinMessageProcessor(newModel));

            return true;
        }

        /// <summary>
        /// Returns null when the model or the id is not in the current mode's dictionary; a null
        /// name or id makes ContainsKey throw ArgumentNullException, unlike GetInstanceInfo.
        /// </summary>
        public RuleBasedTwinModel GetTwinInstance(string id, string modelName)
        {
            var dict = Mode == DevTestMode.Test ? TestInstances : SimulationInstances;
            if (dict.ContainsKey(modelName))
            {
                var instances = dict[modelName];
                if(instances.ContainsKey(id))
                {
                    return instances[id].Instance;
                }
            }
            return null;
        }

        public InstanceInfo GetInstanceInfo(string id, string modelName)
        {
            // Null or empty arguments return null before any dictionary access.
            if(string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(id))
            {
                return null;
            }
            var dict = Mode == DevTestMode.Test ? TestInstances : SimulationInstances;
            if (dict.ContainsKey(modelName))
            {
                var instances = dict[modelName];
                // Comparing with true treats a null inner dictionary the same as a missing id.
                if (instances?.ContainsKey(id) == true)
                {
                    return instances[id];
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the instance under its own Model and Id in the current mode's dictionary and
        /// returns the stored info. For an existing id only the Instance is replaced, so the
        /// InstanceInfo and its processing context are kept; a new id gets a new InstanceInfo with
        /// the optional data source model name.
        /// </summary>
        public InstanceInfo AddOrUpdateInstance(RuleBasedTwinModel newInstance, string dataSourceModelName = null)
        {
            var dict = Mode == DevTestMode.Test ? TestInstances : SimulationInstances;
            if (!dict.ContainsKey(newInstance.Model))
            {
                // The per-model dictionary is created when the first instance of that model
                // arrives.
                dict[newInstance.Model] = new Dictionary<string, InstanceInfo>();
            }
            var instances = dict[newInstance.Model];

            if(instances.ContainsKey(newInstance.Id))
            {
                // Update the instance's property values
                instances[newInstance.Id].Instance = newInstance;
            }
            else
            {
                instances.Add(newInstance.Id, new InstanceInfo(newInstance, this, dataSourceModelName));
                SimulationInstancesHaveChanged = true;
            }
            return instances[newInstance.Id];
        }

        /// <summary>
        /// Missing model or id is ignored silently, and the change flag is raised only when
        /// something is actually removed.
        /// </summary>
        public void DeleteInstance(string id, string modelName)
        {
            var dict = Mode == DevTestMode.Test ? TestInstances : SimulationInstances;
            if (dict.ContainsKey(modelName))
            {
                var instances = dict[modelName];
                if(instances?.ContainsKey(id) == true)
                {
                    instances.Remove(id);
                    SimulationInstancesHaveChanged = true;
                }
            }
        }
        /// <summary>
        /// Expects a header row whose first column holds instance ids and whose other columns name
        /// instance properties, matched case-insensitively. For example, a header "Id,Temperature"
        /// and a row "pump1,42" give instance pump1 whose Temperature is built from "42" using the
        /// model's property type. An unknown model name returns without reading the file.
        /// </summary>
        public async Task LoadInstancesFromCsv(string modelName, string filePath)
        {
            CsvHelper.Configuration.CsvConfiguration csvConfig = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture);
            csvConfig.HasHeaderRecord = true;
            var model = Models.FirstOrDefault(m => m.ModelName == modelName);
            if(model == null)
            {
                return;
            }
            using (var reader = new StreamReader(filePath))
            using (var csv = new CsvReader(reader, csvConfig))
            {
                // The first read moves onto the header row so ReadHeader can parse it.
                await csv.ReadAsync();
                csv.ReadHeader();
                var headers = csv.HeaderRecord;


                // Loop through all properties to make sure they exist in the model
                for(int i = 1; i < headers.Length; i++)
                {
                    // All columns are validated before any row is loaded, so one unknown column
                    // means no instances are added; column 0 is the id column and its name is not
                    // checked.
                    if(!model.InstanceProperties.Any(p => string.Compare(p.Name, headers[i], true) == 0))
                    {
                        throw new Exception($"The model {modelName} does not contain a property named {headers[i]} as specified in the CSV file.");
                    }
                }
                while (await csv.ReadAsync())
                {
                    string id = csv.GetField(0);
                    var newInstance = new RuleBasedTwinModel() { Model = modelName, Id = id };
                    newInstance.Init(id, modelName);
                    for(int i = 1; i < headers.Length; i++)
                    {
                        var propName = headers[i];
                        var prop = model.InstanceProperties.FirstOrDefault(p => string.Compare(p.Name, propName, true) == 0);
                        // The value is stored under the model's spelling of the property name, not
                        // the header's, and prop is non-null because every header passed the check
                        // above.
                        newInstance.InstanceProperties[prop.Name] = ModelPropertyObject.CreateNewPropertyObject(prop.Type, csv.GetField(i));
                    }

                    // Goes through AddOrUpdateInstance, so rows land in the current mode's
                    // dictionary and a repeated id replaces the earlier instance.
                    AddOrUpdateInstance(newInstance);
                }
            }
        }


        /// <summary>
        /// A message that deserializes to null is ignored. In Simulation mode it is processed
        /// against the target instance with that instance's processing context; in other modes only
        /// its properties and origination time are queued, and modelName and twinId are not used.
        /// </summary>
        internal void SendToSource(string modelName, string twinId, DateTimeOffset originationTime, string message)
        {
            var rbtMessage = JsonConvert.DeserializeObject<RuleBasedTwinMessage>(message);
            if (rbtMessage != null)
            {
                if (Mode == DevTestMode.Simulation)
                {
                    var info = GetInstanceInfo(twinId, modelName);
                    if (Models.Any(m => m.ModelName == modelName) && MessageProcessors.ContainsKey(modelName))
                    {
                        if (info == null)
                        {
                            // A missing instance is logged and the message is dropped, while a
                            // model that is not open throws below.
                            LogMessage(LogSeverity.Error, $"The message was not delivered. No instance with id {twinId} exists for model {modelName}.");
                            return;
                        }
                        MessageProcessors[modelName].ProcessMessages(info.ProcessingContext, info.Instance, new List<RuleBasedTwinMessage>() { rbtMessage });
                    }
                    else
                    {
                        throw new Exception($"The provided target model {modelName} is not open. Please make sure to open the model definition.");
                    }
                }
                else
                {
                    var msg = new MessageToDisplay();
                    msg.MessageType = MessageType.SendToSource;
                    msg.Properties = rbtMessage.Properties;
                    msg.TimeStamp = originationTime;
                    _otherMessages.Add(msg);
                }
            }

        }

        internal void LogMessage(LogSeverity severity, string message)
        {
            var newMessage = new LogMessage();
            newMessage.Severity = severity;
            newMessage.Text = message;
            // DateTime drops the offset of the simulation time.
            newMessage.Timestamp = Mode == DevTestMode.Simulation ? SimulationManager.CurrentSimulationTime.DateTime : SingleModelSimulationManager.CurrentSimulationTime.DateTime;
            _logMessages.Add(newMessage);
        }

        internal void ClearLogMessages()
        {
            _logMessages.Clear();
        }

        /// <summary>
        /// modelName and id are not used, so every queued message is returned. With
        /// acknowledgeReception a copy is returned and the queue emptied, so each message is handed
        /// out once; otherwise the live list is returned and the messages stay queued.
        /// </summary>
        internal IEnumerable<MessageToDisplay> GetMessages(string modelName, string id, bool acknowledgeReception)
        {
            if(acknowledgeReception)
            {
                var newList = new List<MessageToDisplay>(_otherMessages);
                _otherMessages.Clear();
                return newList;
            }
            return _otherMessages;
        }

        internal IEnumerable<LogMessage> GetLogMessages()
        {
            // Returns the live list, so later logging or clearing changes what a caller already
            // holds.
            return _logMessages;
        }

        /// <summary>
        /// An unknown provider name is logged at Verbose level and returns false; a known one is
        /// sent through AlertingManager and a non-success status is logged as an error with that
        /// status.
        /// </summary>
        internal bool SendAlert(string alertProviderName, AlertMessage alertMessage)
        {
            if(AlertProviders.ContainsKey(alertProviderName))
            {
                HttpStatusCode status = AlertingManager.SendAlert(AlertProviders[alertProviderName], alertMessage);
                if(AlertingManager.IsSuccessStatusCode(status))
                {
                    return true;
                }
                else
                {
                    LogMessage(LogSeverity.Error, $"The alert was not sent successfully. The alert provider {alertProviderName} returned the status: {status.ToString()}");
                    return false;
                }
            }
            LogMessage(LogSeverity.Verbose, "The alert was not sent successfully. No alert provider definition with the name " + alertProviderName + " is defined.");
            return false;
        }
        /// <summary>
        /// Full reset of both simulation managers, both instance sets, logs, queued messages and
        /// alert providers; Models, MessageProcessors and CurrentModel are kept.
        /// </summary>
        internal void Reset()
        {
            this.SimulationManager.ResetSimulation();
            this.SingleModelSimulationManager.ResetSimulation();
            SimulationInstancesHaveChanged = true;
            TestInstances.Clear();
            SimulationInstances.Clear();
            _logMessages.Clear();
            _otherMessages.Clear();
            AlertProviders.Clear();
        }

        /// <summary>
        /// Unlike Reset, this leaves TestInstances, queued messages, alert providers and the
        /// simulation managers untouched.
        /// </summary>
        public void ResetSimulation()
        {
            SimulationInstancesHaveChanged = true;
            _logMessages.Clear();
            ClearInstances();
        }


        /// <summary>
        /// Clears the simulation instances of all models.
        /// </summary>
        public void ClearInstances()
        {
            SimulationInstancesHaveChanged = true;
            // Inner dictionaries of open models are emptied first, then the outer Clear drops
            // every bucket, including ones for models that are not open.
            foreach (var model in Models)
            {
                if (SimulationInstances.ContainsKey(model.ModelName))
                {
                    SimulationInstances[model.ModelName].Clear();
                }
            }
            SimulationInstances.Clear();
        }

        /// <summary>
        /// Only the processor is re-keyed; Models and the instance dictionaries are not changed
        /// here. Remove is a no-op when oldName is absent, and Add throws if the new name already
        /// has a processor.
        /// </summary>
        internal void UpdateModel(string oldName, RulesEngineModel currentModel)
        {
            // Replace the message processor, keyed by the model's current name
             MessageProcessors.Remove(oldName);
             MessageProcessors.Add(currentModel.ModelName, new RuleBasedTwinMessageProcessor(currentModel));
        }
    }
}
