using System;
using System.Collections.Generic;
using System.Text;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using AldaTor.Streaming.RulesEngine.ModelRuntime;
using System.Linq;
using System.IO;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    /// <summary>
    /// This class reads one or more messages from the stream of simulator messages.
    /// Each message should have a property that indicates the ID for the instance of the model represented by each message.
    /// This processor uses the built-in functionality of the AldaTor Digital Twin Streaming Service to route each message
    /// for a given model to the node holding the associated processing context from the previous execution of that same processor
    /// on another message for the same model.
    /// </summary>
    public class RuleBasedTwinMessageProcessor : MessageProcessor<RuleBasedTwinModel, RuleBasedTwinMessage>
    {
        RulesEngineModel _modelDefinition;
        private MessageDefinition _messageDefinition;
        List<ParsedRule> _rules = new List<ParsedRule>();
        /// <summary>
        /// This is static and shared by every processor in the process, keyed by data collection
        /// name. Each constructor overwrites entries with the same name, so the last model loaded
        /// wins. Plain Dictionary writes are not synchronised between processors constructed at the
        /// same time.
        /// </summary>
        public static Dictionary<string, BinaryClassificationPredictionModel> DataCollectionAnomalyDetectionModels = new Dictionary<string, BinaryClassificationPredictionModel>();
        private RuleTracker _timerTracker = new RuleTracker();
        private string _currentRuleName = "";
        private int _currentRuleIndex = -1;

        /// <summary>
        /// This constructor loads the model definition from the host, stores it in the shared
        /// statics, and loads the anomaly models. It fails if the host environment is unknown, and
        /// on the grid it also fails when the read does not succeed. On IntelligentGraph a failed
        /// read is silently ignored, which leaves the statics as they were.
        /// </summary>
        public RuleBasedTwinMessageProcessor()
        {
            if (RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.AldatorClientInvocationGrid)
            {
                var connection = GridConnection.Connect(RulesEngineEnvironmentStatics.ConnectionStringToCache);
                var response = new CacheBuilder<string, RulesEngineModel>(Constants.RulesEngineModelDefinitionsNamespace, connection).SetSerialization(JsonCustomSerializer.Serialize, JsonCustomSerializer.Deserialize<RulesEngineModel>).SetKeyEncoder(new LegacyStringKeyEncoder()).Build().Read(RulesEngineEnvironmentStatics.ModelName);

                if (response.Result == ServerResult.Retrieved)
                {
                    var modelDefinition = response.Value;
                    RulesEngineEnvironmentStatics.RulesEngineModelDefinition = modelDefinition;

                    InitializeAnomalyDetection(modelDefinition);
                }
                else
                {
                    throw new Exception($"Unexpected result reading rules engine model definition '{RulesEngineEnvironmentStatics.ModelName}' from AldaTor service: {response.Result}");
                }
            }
            else if (RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.NamedCacheInvocationGrid)
            {
                var connection = GridConnection.Connect(RulesEngineEnvironmentStatics.ConnectionStringToCache);
                // This cache is used to read the model definition from the IG instance
                CacheResponse<string, object> response = new CacheBuilder<string, object>(Constants.RulesEngineModelDefinitionsNamespace, connection).SetSerialization(SerializationHelper.AldaTorClientSerializer, Toolbox.NamedCacheJsonDeserializer).SetKeyEncoder(new LegacyStringKeyEncoder()).Build().Read(RulesEngineEnvironmentStatics.ModelName);
                if (response.Result == ServerResult.Retrieved)
                {
                    // The IntelligentGraph cache hands back JSON text rather than a typed model.
                    // If the stored value is not a string, json is null and the deserialization
                    // below fails.
                    var json = response.Value as string;
                    RulesEngineModel newModel = JsonConvert.DeserializeObject<RulesEngineModel>(json);
                    RulesEngineEnvironmentStatics.RulesEngineModelDefinition = newModel;

                    InitializeAnomalyDetection(newModel);
                }
            }
            else if (RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.DevEnvironment)
            {
                // We don't need to do anything here, as the rule based twin message processor has already
                // loaded the model and set the RulesEngineModelDefinition to the value of the model.
            }
            else
            {
                throw new NotSupportedException("Unknown rules engine hosting environment.");
            }
        }

        /// <summary>
        /// This constructor overwrites the process-wide model definition. It does not set
        /// _modelDefinition; that is still loaded lazily from the twin's model name on first use.
        /// </summary>
        public RuleBasedTwinMessageProcessor(RulesEngineModel model)
        {
            RulesEngineEnvironmentStatics.RulesEngineModelDefinition = model;

            this.InitializeAnomalyDetection(model);
        }

        public override ProcessingResult ProcessMessages(ProcessingContext context, RuleBasedTwinModel digitalTwin,
            IEnumerable<RuleBasedTwinMessage> newMessages)
        {


            // Get the current simulated time taking into account the subscription start time
            var currentTime = context.GetCurrentTime();

            // Always remember to return a processing result value indicating success or error or failure
            ProcessingResult returnValue = ProcessingResult.DoUpdate;

            // Initializes this rule processor class with the definition of the model
            InitProcessorIfNecessary(digitalTwin, context);

            int skippedMessageCount = 0;

            //Start the timers in the instance if appropriate
            if (digitalTwin.ModelDefinition.Timers.Count > 0 && !digitalTwin.AutoTimersHaveStarted)
            {
                var autoStartTimerList = from timerDefinition in digitalTwin.ModelDefinition.Timers
                                         where timerDefinition.AutoStart
                                         select timerDefinition;

                if (autoStartTimerList.Count() > 0)
                {
                    foreach (var timerDefinition in autoStartTimerList)
                    {
                        context.StartTimer(timerDefinition.Name, TimeSpan.FromSeconds(timerDefinition.IntervalInSeconds), timerDefinition.TimerType, RuleExecution.ExecuteAllTimerRulesAtOnce);
                    }
                }

                digitalTwin.AutoTimersHaveStarted = true;
            }

            // Iterate through messages
            foreach (RuleBasedTwinMessage newMessage in newMessages)
            {
                // A missing origination stamp (MinValue) is filled in with the simulated current
                // time. This happens before the initialization check, so initialization messages
                // get stamped too.
                if (newMessage.OriginationTimestamp == DateTimeOffset.MinValue)
                    newMessage.OriginationTimestamp = currentTime;

                // Initialization messages skip parsing, rules and data point capture entirely, and
                // are not counted as skipped.
                if (newMessage.IsInitializationMessage())
                    continue;

                // Make sure the properties are set in accordance with the model type and store them in the twin
                var parsedMessage = this.ParseMessage(context, newMessage);
                // A message that fails to parse skips the rules but still reaches
                // ProcessDataPoints below, with the original unparsed message. The note below says
                // the opposite, so the code is what to go by.
                if (parsedMessage != null)
                {
                    foreach (var rule in _rules)
                    {
                        this.ExecuteRule(rule, digitalTwin, context, parsedMessage);
                    }
                }
                else
                {
                    skippedMessageCount++;
                }

                // Store data points in the instance and perform anomaly detection.
                // Invalid messages will not be stored as data points, but the rules and their actions will be executed
                ProcessDataPoints(context, digitalTwin, newMessage);
            }

            if (skippedMessageCount > 0)
            {
                // newMessages is enumerated a second time here. The total includes initialization
                // messages, and those are never counted as skipped.
                context.LogMessage(LogSeverity.Warn, $"The processor received {newMessages.Count()} message(s). {skippedMessageCount} of those were invalid and could not be processed.");
            }

            return returnValue;
        }

        /// <summary>
        /// Loads the machine learning models used to detect anomalies in the data collections of the model.
        /// </summary>
        /// <param name="modelDefinition"></param>
        private void InitializeAnomalyDetection(RulesEngineModel modelDefinition)
        {
            if (modelDefinition.DataCollectionAnomalyDetectionDefinitions != null && modelDefinition.DataCollectionAnomalyDetectionDefinitions.Count > 0)
            {
                foreach (var detectionSetting in modelDefinition.DataCollectionAnomalyDetectionDefinitions)
                {
                    BinaryClassificationPredictionModel model;
                    if (RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.AldatorClientInvocationGrid || RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.NamedCacheInvocationGrid)
                    {
                        var connection = GridConnection.Connect(RulesEngineEnvironmentStatics.ConnectionStringToCache);
                        // This cache is used to read the machine learning models
                        Cache<string, byte[]> cache = new CacheBuilder<string, byte[]>(Constants.MachineLearningModelsNamespace, connection).SetKeyEncoder(new LegacyStringKeyEncoder()).Build();

                        // Models are cached under the file name without its extension, while the
                        // local branch below loads the full file name from the repository folder.
                        var response = cache.Read(Path.GetFileNameWithoutExtension(detectionSetting.FileName));

                        // A model missing from the cache is skipped without any log, so that data
                        // collection simply gets no model here.
                        if (response.Result == ServerResult.Retrieved)
                        {
                            model = new BinaryClassificationPredictionModel(new MemoryStream(response.Value));
                            model.ColumnMappings = detectionSetting.ColumnMappings;

                            // The names list is kept free of duplicates by hand, because this
                            // method runs on every processor construction.
                            if (!RulesEngineEnvironmentStatics.DataCollectionAnomalyDetectionModelNames.Contains(detectionSetting.DataCollectionName))
                            {  // If the model has not yet been added to the list of models, then add it.
                                RulesEngineEnvironmentStatics.DataCollectionAnomalyDetectionModelNames.Add(detectionSetting.DataCollectionName);
                            }

                            // Remember the anomaly detection model
                            RuleBasedTwinMessageProcessor.DataCollectionAnomalyDetectionModels[detectionSetting.DataCollectionName] = model;
                        }
                    }
                    else if (RulesEngineEnvironmentStatics.HostEnvironment == RulesEngineHostEnvironment.DevEnvironment)
                    {
                        model = new BinaryClassificationPredictionModel(Path.Combine(SerializationHelper.DefaultRepositoryForDefinitionFiles, detectionSetting.FileName));
                        model.ColumnMappings = detectionSetting.ColumnMappings;

                        if (!RulesEngineEnvironmentStatics.DataCollectionAnomalyDetectionModelNames.Contains(detectionSetting.DataCollectionName))
                        {  // If the model has not yet been added to the list of models, then add it.
                            RulesEngineEnvironmentStatics.DataCollectionAnomalyDetectionModelNames.Add(detectionSetting.DataCollectionName);
                        }

                        // Remember the anomaly detection model
                        RuleBasedTwinMessageProcessor.DataCollectionAnomalyDetectionModels[detectionSetting.DataCollectionName] = model;
                    }
                    else
                    {
                        throw new NotSupportedException("Unknown IG hosting environment.");
                    }
                }
            }
        }


        /// <summary>
        /// Captures the data points of the message in the instance and performs anomaly detection.
        /// For each anomaly found, sends an alert and adds an event to an event list as configured in the model.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="digitalTwin"></param>
        /// <param name="message"></param>
        private void ProcessDataPoints(ProcessingContext context, RuleBasedTwinModel digitalTwin, RuleBasedTwinMessage message)
        {
            // Captures data points and stores the approprite values in instance properties per configuration defined in the model
            digitalTwin.CaptureDataPoints(context.GetCurrentTime(), message);

            /////////////////////////////////////////////////////////////
            // Detect anomalies and trend changes
            /////////////////////////////////////////////////////////////
            var anomalies = DetectAnomaliesForSingleProperties(digitalTwin);

            if (anomalies.Count() > 0)
            {
                // Send out alert(s) and store them in the appropriate event lists
                foreach (var anomaly in anomalies)
                {
                    // Anomalies for properties that have no detection definition are dropped
                    // silently. Spike and change-point anomalies only trigger an alert or an event
                    // when a provider name or event list name is set.
                    if (digitalTwin.PropertyAnomalyDetectionDefinitions.ContainsKey(anomaly.PropertyName))
                    {
                        PropertyAnomalyDetectionDefinition anomalyDetectionSettings = digitalTwin.PropertyAnomalyDetectionDefinitions[anomaly.PropertyName];

                        if (anomaly.Type == AnomalyType.Spike)
                        {
                            // Send out spike alert if needed
                            if (!string.IsNullOrEmpty(anomalyDetectionSettings.SpikeAlertProviderName))
                            {
                                SendAnomalyAlert(context, digitalTwin, anomaly, anomalyDetectionSettings.SpikeSeverity, anomalyDetectionSettings.SpikeAlertProviderName);
                            }
                            // Add an event for the spike to an event list if needed
                            if (!string.IsNullOrEmpty(anomalyDetectionSettings.SpikeEventListName))
                            {
                                AddAnomalyEventToCollection(context, digitalTwin, anomalyDetectionSettings.SpikeEventListName, message);
                            }
                        }
                        else if (anomaly.Type == AnomalyType.ChangePoint)
                        {
                            // Send out trend alert if needed
                            if (!string.IsNullOrEmpty(anomalyDetectionSettings.TrendAlertProviderName))
                            {
                                SendAnomalyAlert(context, digitalTwin, anomaly, anomalyDetectionSettings.TrendSeverity, anomalyDetectionSettings.TrendAlertProviderName);
                            }
                            // Add an event for the trend change to an event list if needed
                            if (!string.IsNullOrEmpty(anomalyDetectionSettings.TrendEventListName))
                            {
                                AddAnomalyEventToCollection(context, digitalTwin, anomalyDetectionSettings.TrendEventListName, message);
                            }
                        }
                    }
                }
            }

            /////////////////////////////////////////////////////////////
            // Anomalies for multi-value data collections
            /////////////////////////////////////////////////////////////
            anomalies = digitalTwin.DetectAnomaliesForDataCollections(message);

            if (anomalies.Count() > 0)
            {
                // Send out an alert and add an event to an event list as configured
                foreach (var anomaly in anomalies)
                {
                    // Data collection anomalies are looked up by PropertyName, which holds the
                    // data collection name here.
                    if (digitalTwin.DataCollectionAnomalyDetectionDefinitions.ContainsKey(anomaly.PropertyName))
                    {
                        DataCollectionAnomalyDetectionDefinition anomalyDetectionSettings = digitalTwin.DataCollectionAnomalyDetectionDefinitions[anomaly.PropertyName];

                        if (!string.IsNullOrEmpty(anomalyDetectionSettings.AlertProviderName))
                        {
                            SendAnomalyAlert(context, digitalTwin, anomaly, anomalyDetectionSettings.Severity, anomalyDetectionSettings.AlertProviderName);
                        }
                        // Add an event to an event list if needed
                        if (!string.IsNullOrEmpty(anomalyDetectionSettings.EventListName))
                        {
                            AddAnomalyEventToCollection(context, digitalTwin, anomalyDetectionSettings.EventListName, message);
                        }
                    }
                }
            }
        }

        private static void SendAnomalyAlert(ProcessingContext context, RuleBasedTwinModel digitalTwin, AnomalyDetails anomaly, string severity, string providerName)
        {
            AlertMessage alert;
            if (anomaly.Type == AnomalyType.Spike)
            {
                alert = new AlertMessage
                {
                    Message = $"Possible spike detected for property '{anomaly.PropertyName}' with value '{anomaly.Value}': {anomaly.Details}",
                    Severity = severity,
                    Title = $"In instance '{digitalTwin.Id}' of the '{digitalTwin.Model}' model: possible spike detected for property '{anomaly.PropertyName}'",
                };
            }
            else if (anomaly.Type == AnomalyType.ChangePoint)
            {
                alert = new AlertMessage
                {
                    Message = $"A change in trend was detected for property '{anomaly.PropertyName}': {anomaly.Details}",
                    Severity = severity,
                    Title = $"In instance '{digitalTwin.Id}' of the '{digitalTwin.Model}' model: possible trend change detected for property '{anomaly.PropertyName}'",
                };
            }
            else
            {
                alert = new AlertMessage
                {
                    Message = anomaly.Details ?? "",
                    Severity = severity,
                    Title = $"Anomaly detected in instance '{digitalTwin.Id}' of the '{digitalTwin.Model}' model for data collection '{anomaly.PropertyName}'",
                };
            }

            var result = context.SendAlert(providerName, alert);
            // A failed send is only logged as a warning and doesn't stop processing. Outcomes
            // other than Error are not checked.
            if (result == SendingResult.Error)
            {
                context.LogMessage(LogSeverity.Warn, $"An automated anomaly detection alert for instance '{digitalTwin.Id}' of the '{digitalTwin.Model}' model failed to be sent. Please make sure the configuration of the alert provider is correct and that the severity is properly set.");
            }
        }


        private static void AddAnomalyEventToCollection(ProcessingContext context, RuleBasedTwinModel digitalTwin, string eventListName, RuleBasedTwinMessage message)
        {
            // ADD_EVENT is run through the rule expression engine, so the automatic events take
            // the same path as an ADD_EVENT action in a rule. The arguments are the event list
            // name and the current simulated time as text, both as string literals. If the
            // function is not found, nothing happens and nothing is logged.
            var function = new FunctionManager().GetFunction("ADD_EVENT");
            if (function != null)
            {
                Expression arg1 = new Expression() { SimpleOperand = new DslOperand() { LiteralValue = eventListName, Type = DslSupportedType.StringLiteral }, ResolutionType = ResolutionType.String, ExpressionType = ExpressionType.Literal };
                Expression arg2 = new Expression() { ResolutionType = ResolutionType.String, SimpleOperand = new DslOperand() { LiteralValue = context.GetCurrentTime().ToString(), Type = DslSupportedType.StringLiteral }, ExpressionType = ExpressionType.Literal };

                var expression = new Expression() { ExpressionType = ExpressionType.Function, ResolutionType = ResolutionType.Action, Function = function, FunctionParameters = new List<Expression>() { arg1, arg2 } };
                var resolution = expression.ResolveExpression(ResolutionDepth.ToValue, new ContextDescriptor() { InstanceDetails = digitalTwin, ProcessingContext = context, IncomingProperties = new ModelPropertyCollection { Properties = message.Properties } });
                if (!resolution.ResolutionCompletedSuccessfully)
                {
                    context.LogMessage(LogSeverity.Warn, $"An automated anomaly detection event could not be added to the event list: {string.Join(";", resolution.ErrorMessages)}");
                }
            }
        }

        private IEnumerable<AnomalyDetails> DetectAnomaliesForSingleProperties(RuleBasedTwinModel digitalTwin)
        {
            List<AnomalyDetails> anomalyList = new List<AnomalyDetails>();
            /////////////////////////////////////////////////////////////
            // Respond to anomalies - special case for spikes
            ////////////////////////////////////////////////////////////
            var results = digitalTwin.CheckForDataSpikes();
            if (results != null && results.Count > 0)
            {
                anomalyList.AddRange(results.Values);
            }

            // NOTE: For trend changes, we perform anomaly detection on demand
            digitalTwin.CheckForTrendChanges();
            // Gets change points in the model that is stored in digital twin
            var changePoints = digitalTwin.GetChangePoints();
            if (changePoints != null && changePoints.Count > 0)
            {
                anomalyList.AddRange(changePoints);
            }

            return anomalyList;
        }

        /// <summary>
        /// Parse newMessage properties and make sure the values are appropriate.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private RuleBasedTwinMessage ParseMessage(ProcessingContext context, RuleBasedTwinMessage message)
        {
            try
            {
                var parsedMessage = new RuleBasedTwinMessage(_modelDefinition, context.GetCurrentTime(), true);
                foreach (var propertyInMessage in parsedMessage.Properties)
                {

                    // Properties that are declared in the model but absent from the message keep
                    // whatever value the new message object was constructed with. Properties in
                    // the message that the model doesn't declare are ignored.
                    if (message.Properties.ContainsKey(propertyInMessage.Key))
                    {
                        var propertyValueFromMessage = message.Properties[propertyInMessage.Key].Value;

                        switch (propertyInMessage.Value.Type)
                        {
                            case ModelPropertyType.String:
                                propertyInMessage.Value.Value = message.Properties[propertyInMessage.Key].Value;
                                break;
                            case ModelPropertyType.Number:
                                if (!Double.TryParse(propertyValueFromMessage, out double _))
                                {
                                    throw new Exception($"Could not parse the value for {propertyInMessage.Key}. Expected a {propertyInMessage.Value.Type} value and received '{propertyValueFromMessage}'");
                                }
                                break;
                            case ModelPropertyType.Boolean:
                                if (!Boolean.TryParse(propertyValueFromMessage, out bool _))
                                {
                                    throw new Exception($"Could not parse the value for {propertyInMessage.Key}. Expected a {propertyInMessage.Value.Type} value and received '{propertyValueFromMessage}'");
                                }
                                break;
                            case ModelPropertyType.DateTimeString:
                                if (!DateTimeOffset.TryParse(propertyValueFromMessage, out DateTimeOffset _))
                                {
                                    throw new Exception($"Could not parse the value for {propertyInMessage.Key}. Expected a {propertyInMessage.Value.Type} value and received '{propertyValueFromMessage}'");
                                }
                                break;
                            default:
                                break;
                        }


                        // Every recognised property is copied as its raw string, whatever its
                        // type. The numeric, boolean and date cases above only check that the text
                        // parses and throw if it doesn't. The parsed values are thrown away.
                        propertyInMessage.Value.Value = message.Properties[propertyInMessage.Key].Value;
                    }
                }

                return parsedMessage;
            }
            catch (Exception e)
            {
                context.LogMessage(LogSeverity.Info, "Failed to parse a property from a message: " + e.Message);
                return null;
            }
        }


        public List<RuleExecutionResult> ExecuteAllMessageRulesAtOnce(ProcessingContext context, RuleBasedTwinModel digitalTwin,
                RuleBasedTwinMessage message)
        {
            List<RuleExecutionResult> returnValue = new List<RuleExecutionResult>();
            // Initializes this rule processor class with the definition of the model
            InitProcessorIfNecessary(digitalTwin, context);

            for (int index = 0; index < _rules.Count; index++)
            {
                // Each call moves the shared debug cursor, so the loop runs exactly _rules.Count
                // steps, not the rules by name. If the cursor was already partway through, or a
                // rule stalls on ActionFailed or ConditionNotEvaluated, some rules run more than
                // once or never. The result list still has one entry per step, and may hold null
                // entries from rewind steps.
                returnValue.Add(this.ExecuteNextMessageRule(context, digitalTwin, message).Item3);
            }

            return returnValue;
        }

        public void ResetDebugStatus()
        {
            this._currentRuleIndex = -1;
        }


        /// <summary>
        /// Executes the next message rule. Once all rules have been executed, captures the data points of the message and performs anomaly detection.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="digitalTwin"></param>
        /// <param name="newMessage"></param>
        public (bool,int,RuleExecutionResult) ExecuteNextMessageRule(ProcessingContext context, RuleBasedTwinModel digitalTwin,
                RuleBasedTwinMessage newMessage)
        {
            // The debug cursor runs from -1 (not started) through _rules.Count (finished). A value
            // at or past the count means the previous pass ended without a reset, so this call
            // only rewinds to -1 and runs no rule.
            var isDone = this._currentRuleIndex >= _rules.Count;
            RuleExecutionResult returnValue = null;
            if (!isDone)
            {
                // Initializes this rule processor class with the definition of the model
                InitProcessorIfNecessary(digitalTwin, context);
                if (this._currentRuleIndex == -1) { this._currentRuleIndex = 0; }

                if (this._currentRuleIndex < _rules.Count)
                {
                    var rule = _rules[this._currentRuleIndex];
                    returnValue = ExecuteRule(rule, digitalTwin, context, newMessage);
                    // We do not increment the current rule index if the action failed or the condition was not evaluated, so as to report back the state in the next cycle.
                    if (returnValue.Status != RuleExecutionStatus.ActionFailed && returnValue.Status != RuleExecutionStatus.ConditionNotEvaluated)
                    {
                        this._currentRuleIndex++;
                    }
                }

            }
            else
            {
                this._currentRuleIndex = -1;
            }

            // This check runs on both branches, but after a rewind the index is -1, which is never
            // at or past the count. So data points are captured only on the call that moves past
            // the last rule. With zero rules, the first call runs no rule, reports done and
            // captures.
            var done = this._currentRuleIndex >= _rules.Count;
            if (done)
            {
                ProcessDataPoints(context, digitalTwin, newMessage); // Capture the data points and perform anomaly detection to spot the spikes of trend changes.
                // Rewinding here lets the next message start at the first rule without calling
                // ResetDebugStatus. The returned index is therefore -1 when done, not the rule
                // count.
                this._currentRuleIndex = -1; // Reset the index before exiting for the next execution.
            }

            return (done, this._currentRuleIndex, returnValue);

        }

        /// <summary>
        /// Runs only once per processor object. After the first call the definition and parsed
        /// rules are cached, even if a later twin names a different model.
        /// </summary>
        private void InitProcessorIfNecessary(RuleBasedTwinModel digitalTwin, ProcessingContext context)
        {
            if (this._modelDefinition == null)
            {
                // The definition is looked up by the twin's model name. Rule parsing errors thrown
                // from InitRulesFromModel leave _modelDefinition unset, so later calls try
                // initialization again.
                var modelDefinition = RuleBasedTwinModel.GetRulesEngineModelDefinition(digitalTwin.Model);
                if (modelDefinition != null)
                {
                    this._messageDefinition = modelDefinition.MessageProperties;
                    _rules = this.InitRulesFromModel(modelDefinition, context);
                    this._modelDefinition = modelDefinition;
                }
                else
                {
                    throw new Exception($"The model definition for {digitalTwin.Model} could not be retrieved successfully.");
                }
            }
            return;
        }

        RuleExecutionResult ExecuteRule(ParsedRule rule, RuleBasedTwinModel digitalTwin,
            ProcessingContext context,
            RuleBasedTwinMessage incomingMessage)
        {
            // The rule name is remembered so a later error message can name the last rule that
            // ran.
            this._currentRuleName = rule.Name;
            return RuleExecution.ExecuteRule(rule, digitalTwin, context, incomingMessage);
        }

        /// <summary>
        /// Executes the next rule of the timer specified by the timerName, instance, and reset parameters
        /// </summary>
        /// <param name="timerName"></param>
        /// <param name="instance"></param>
        /// <param name="context"></param>
        /// <param name="reset"></param>
        /// <returns>tuple describing the state of the timer rule execution mechanism: 
        /// <item1>indicates the rules have completed execution</item1> 
        /// <item2> index into the rules list identifying the next rule to execute</item2>
        /// <item3> the result of the non-null rule just executed.</item3>
        /// </returns>
        public (bool,int,RuleExecutionResult) ExecuteNextTimerRule(string timerName,
            DigitalTwinBase instance, 
            ProcessingContext context,  
            bool reset = false)
        {
            var digitalTwin = instance as RuleBasedTwinModel;
            if (digitalTwin == null)
            {
                throw new ArgumentNullException("An instance must be selected in order to run a timer.");
            }

            // A reset rebuilds the tracker from the named timer's rules, parsing them again each
            // time. An unknown timer name leaves an empty tracker, so the first call after the
            // reset runs nothing.
            if (reset)
            {
                this._timerTracker = new RuleTracker();
                var timer = digitalTwin.ModelDefinition.Timers.FirstOrDefault(t => t.Name == timerName);
                if (timer != null)
                {
                    this._timerTracker.Rules = timer.Rules.Select(r => ParserStatics.Parse(r, digitalTwin.ModelDefinition, RuleType.TimerRule)).ToList();
                }
                this._timerTracker.CurrentIndex = 0;
            }

            RuleExecutionResult returnValue = null;
            var rule = this._timerTracker.CurrentRule;
            if (rule != null)
            {
                // Timer rules run without an incoming message.
                returnValue = ExecuteRule(rule, digitalTwin, context, null);


                // Unlike the message rule stepper, the timer cursor always moves on, even when the
                // rule failed.
                this._timerTracker.CurrentIndex++;
            }

            return (this._timerTracker.IsDoneWithRules,this._timerTracker.CurrentIndex,returnValue );

        }

        /// <summary>
        /// Triggers parsing of the model configuration. 
        /// </summary>
        /// <param name="modelDefinition">The model configuration holding the message rules.</param>
        private List<ParsedRule> InitRulesFromModel(RulesEngineModel modelDefinition, ProcessingContext context)
        {
            if (modelDefinition != null)
            {
                int parsedRulesCount = 0;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("The model contains one or more invalid rules");

                List<ParsedRule> returnValue = new List<ParsedRule>();
                foreach (var rule in modelDefinition.MessageRules)
                {
                    try
                    {
                        returnValue.Add(ParserStatics.Parse(rule, modelDefinition, RuleType.MessageRule));
                        parsedRulesCount++;
                    }
                    catch (ParsingException e)
                    {
                        context.LogMessage(LogSeverity.Error, $"The model contains invalid rules: {e.RuleName}({e.Message} at position {e.Position}");
                        sb.AppendLine($"Rule '{e.RuleName}' at position {e.Position}: {e.Message}");
                    }
                    catch (Exception e)
                    {
                        context.LogMessage(LogSeverity.Error, "The model contains invalid rules: " + e.Message);
                        sb.AppendLine(e.Message);
                    }
                }

                // Every rule is parsed before failing, so the exception lists all the invalid
                // rules at once. The rule name in the text comes from the last executed rule, not
                // from the rule that failed to parse.
                if (parsedRulesCount != modelDefinition.MessageRules.Count)
                {
                    throw new Exception("Rule: '" + _currentRuleName + "' - Model definition for '" + modelDefinition.ModelName + "' is invalid: " + sb.ToString());
                }

                return returnValue;
            }

            throw new Exception("The model definition for this model could not be retrieved successfully");
        }

        
    }
}
