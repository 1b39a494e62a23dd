/*
 * Builds the property collections that rule actions return: a log entry, a payload for the twin's
 * own data source, or a payload addressed to another twin. Each method first checks the argument
 * count and then reads its arguments from fixed positions. The three data-carrying methods expect
 * a ContextDescriptor in the first slot, ahead of the user's arguments. They look up the named
 * data collection in the instance details and take an optional override set stored under the same
 * collection name. Each tracked property is then resolved through DataCollection.GetProperty from
 * the instance, override and incoming properties.
 */
namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    using System;
    using Aldator.Streaming.RulesEngine.Common.DataModel;

    public class ActionFunctions
    {
        /// <summary>
        /// Number of context arguments placed before the user's arguments. Methods marked
        /// RequiresInstanceDetails add it to their expected length, so three user arguments mean
        /// four array entries.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        [Name("LOG_MESSAGE")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "severity", ResolutionType.Number, "The severity of the log message.")]
        [Parameter(name: "message", ResolutionType.String, "The message text to log.")]
        [Category(FunctionCategory.Miscellaneous)]
        [Action(DslAction.LogMessage)]
        [Example(code: "LOG_MESSAGE(2, \"The temperature is getting too hot\")", description: "A message is logged to the system with severity 'Warning'")]
        [Example(code: "Severity 0", description: "(Verbose) Used for logging of lengthy messages")]
        [Example(code: "Severity 1", description: "(Informational) Indicates that the log message has an informational purpose")]
        [Example(code: "Severity 2", description: "(Warning) Indicates that the log message is an application warning")]
        [Example(code: "Severity 3", description: "(Error) Indicates that the log message should be treated as an application error")]
        [Example(code: "Severity 4", description: "(Critical) Indicates that a critical error occurred and caused a major failure requiring immediate attention")]
        [Example(code: "Severity 5", description: "(None) Indicates that the log message should not be stored")]
        [Description("Logs a message to the logging system.")]
        public static object LogMessage(params object[] parameters)
        {
            // LOG_MESSAGE is not marked RequiresInstanceDetails, so it gets no context slot and
            // expects exactly severity and message.
            int numberOfUserParameters = 2;
            if (parameters.Length != numberOfUserParameters)
            {
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            // Severity goes through ToString and then Convert.ToInt32. A null severity gives null
            // text, which converts to 0. Text that is not an integer, such as "2.5", makes Convert
            // throw FormatException.
            string severityString = parameters[0]?.ToString();
            // The as cast turns a non-string message into null instead of throwing.
            var message = parameters[1] as string;

            int severity = Convert.ToInt32(severityString);

            // The log action carries only the two built-in keys, Severity and Message, and nothing
            // else.
            return new ModelPropertyCollection()
            {
                Properties = {
                    { BuiltInPropertyNames.Severity, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.Number, severity) },
                    { BuiltInPropertyNames.Message, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, message) }
                }
            };
        }

        [Name("LOG_MESSAGE_WITH_DATA")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "severity", ResolutionType.Number, "The severity of the log message.")]
        [Parameter(name: "message", ResolutionType.String, "The message text to log.")]
        [Parameter(name: "dataCollection", ResolutionType.String, "The name of the data collection to send.")]
        [Category(FunctionCategory.Miscellaneous)]
        [Action(DslAction.LogMessage)]
        [RequiresInstanceDetails]
        [Example(code: "LOG_MESSAGE_WITH_DATA(3, \"The temperature is getting too hot\", \"TempCollection\")", description: "A message is logged to the system with severity Error, and includes all properties defined in \"TempCollection\"")]
        [Example(code: "Severity 0", description: "(Verbose) Used for logging of lengthy messages")]
        [Example(code: "Severity 1", description: "(Informational) Indicates that the log message has an informational purpose")]
        [Example(code: "Severity 2", description: "(Warning) Indicates that the log message is an application warning")]
        [Example(code: "Severity 3", description: "(Error) Indicates that the log message should be treated as an application error")]
        [Example(code: "Severity 4", description: "(Critical) Indicates that a critical error occurred and caused a major failure requiring immediate attention")]
        [Example(code: "Severity 5", description: "(None) Indicates that the log message should not be stored")]
        [Description("Logs a message to the logging system with the additional data coming from the provided data collection.")]
        public static object LogMessageWithData(params object[] parameters)
        {
            int numberOfUserParameters = 3;
            // For example, three user arguments plus one context entry means the array must hold
            // four items. The error message reports only the user count.
            if (parameters.Length != numberOfUserParameters + _numberOfDTVariables)
            {
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            // The context must come first; the user's arguments follow at indexes 1 to 3.
            var context = parameters[0] as ContextDescriptor;
            if (context == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Wraps the instance's own properties in a collection so they can be passed to
            // GetProperty as one of its sources.
            var instanceProperties = new ModelPropertyCollection()
            {
                Properties = context.InstanceDetails.InstanceProperties
            };
            var incomingProperties = context.IncomingProperties;
            var dataCollections = context.InstanceDetails.DataCollectionDefinitions;

            // Severity is converted the same way as in LOG_MESSAGE: null becomes 0, and
            // non-integer text throws.
            string severityString = parameters[1]?.ToString();
            var message = parameters[2] as string;
            var collectionName = parameters[3] as string;

            int severity = Convert.ToInt32(severityString);

            // Both a missing name and a key mapped to null end in the exception below, which
            // includes the requested name.
            var dataCollection = dataCollections.ContainsKey(collectionName) ? dataCollections[collectionName] : null;
            if (dataCollection == null)
            {
                throw new Exception("The provided data collection name is not valid: " + collectionName);
            }

            // Defaults to an empty collection so that GetProperty always receives an override
            // source, even when the instance defines no overrides for this collection.
            ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
            // Overrides are keyed by the data collection name, so each collection can carry its
            // own replacement values.
            if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(collectionName))
            {
                overrideProperties = new ModelPropertyCollection()
                {
                    Properties = context.InstanceDetails.InstancePropertyOverrides[collectionName]
                };
            }

            // Severity and Message are added before the tracked properties, so they sit alongside
            // the collection's data in one result.
            var outputCollection = new ModelPropertyCollection();
            outputCollection.Properties.Add(BuiltInPropertyNames.Severity, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.Number, severity));
            outputCollection.Properties.Add(BuiltInPropertyNames.Message, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, message));

            // An empty PropertiesToTrack list is accepted here, unlike in the send functions, and
            // yields just severity and message.
            foreach (string propertyName in dataCollection.PropertiesToTrack)
            {
                // Each tracked name is resolved from the instance, override and incoming sources
                // and stored under that same name.
                outputCollection.Properties.Add(propertyName, DataCollection.GetProperty(propertyName, instanceProperties, overrideProperties, incomingProperties));
            }

            return outputCollection;
        }

        [Name("SEND_TO_DATASOURCE")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "dataCollection", ResolutionType.String, "The name of the data collection to send.")]
        [Category(FunctionCategory.Miscellaneous)]
        [Action(DslAction.SendToSource)]
        [RequiresInstanceDetails]
        [Description("Send a message to the data source associated with the digital twin instance.")]
        public static object SendToSourceWithData(params object[] parameters)
        {
            // Only the collection name is user-supplied, so the array must hold two entries: the
            // context and the name.
            int numberOfUserParameters = 1;
            if (parameters.Length != numberOfUserParameters + _numberOfDTVariables)
            {
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            // The context sits at index 0 and the collection name at index 1.
            var context = parameters[0] as ContextDescriptor;
            if (context == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Wraps the instance's properties the same way as LOG_MESSAGE_WITH_DATA, for use as a
            // GetProperty source.
            var instanceProperties = new ModelPropertyCollection()
            {
                Properties = context.InstanceDetails.InstanceProperties
            };
            var incomingProperties = context.IncomingProperties;
            var dataCollections = context.InstanceDetails.DataCollectionDefinitions;

            // A non-string argument becomes null here and then fails the lookup below.
            var collectionName = parameters[1] as string;

            // Both an unknown name and a key mapped to null end in the "not valid" exception.
            var dataCollection = dataCollections.ContainsKey(collectionName) ? dataCollections[collectionName] : null;
            if (dataCollection == null)
            {
                throw new Exception("The provided data collection name is not valid: " + collectionName);
            }
            else if (dataCollection.PropertiesToTrack.Count == 0)
            {
                // Sending is refused when the collection tracks nothing, because the resulting
                // payload would be empty.
                throw new Exception("The data collection definition does not have any property to send");
            }

            // Defaults to an empty collection when the instance defines no overrides for this
            // collection name.
            ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
            if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(collectionName))
            {
                overrideProperties = new ModelPropertyCollection()
                {
                    Properties = context.InstanceDetails.InstancePropertyOverrides[collectionName]
                };
            }

            // Create a property collection using all the properties in the selected data collection
            var outputCollection = new ModelPropertyCollection();
            // The payload holds only the tracked properties, with no routing or built-in keys. The
            // data source is implied by the action type.
            foreach (string propertyName in dataCollection.PropertiesToTrack)
            {
                outputCollection.Properties.Add(propertyName, DataCollection.GetProperty(propertyName, instanceProperties, overrideProperties, incomingProperties));
            }

            return outputCollection;
        }

        [Name("SEND_TO_TWIN")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "modelName", ResolutionType.String, "The name of the model you want to send a message to.")]
        [Parameter(name: "instanceId", ResolutionType.String, "The instance Id of the specific instance you want to send a message to.")]
        [Parameter(name: "dataCollection", ResolutionType.String, "The name of the data collection to send.")]
        [Category(FunctionCategory.Miscellaneous)]
        [Action(DslAction.SendToTwin)]
        [RequiresInstanceDetails]
        [Description("Send a message to another digital twin instance.")]
        public static object SendToTwinWithData(params object[] parameters)
        {
            // Three user arguments plus the context mean four entries, ordered as context,
            // modelName, instanceId and dataCollection.
            int numberOfUserParameters = 3;
            if (parameters.Length != numberOfUserParameters + _numberOfDTVariables)
            {
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            var context = parameters[0] as ContextDescriptor;
            if (context == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Instance properties are wrapped as a GetProperty source, the same as in the other
            // data-carrying methods.
            var instanceProperties = new ModelPropertyCollection()
            {
                Properties = context.InstanceDetails.InstanceProperties
            };
            var incomingProperties = context.IncomingProperties;
            var dataCollections = context.InstanceDetails.DataCollectionDefinitions;

            // The model name comes before the instance id in the argument order, although the
            // output below writes TargetTwinId first.
            var modelName = parameters[1] as string;
            var instanceId = parameters[2] as string;
            var collectionName = parameters[3] as string;

            // Lookup and validation match SEND_TO_DATASOURCE: an unknown name or a collection with
            // no tracked properties throws.
            var dataCollection = dataCollections.ContainsKey(collectionName) ? dataCollections[collectionName] : null;
            if (dataCollection == null)
            {
                throw new Exception("The provided data collection name is not valid: " + collectionName);
            }
            else if (dataCollection.PropertiesToTrack.Count == 0)
            {
                throw new Exception("The data collection definition does not have any property to send");
            }

            // Defaults to an empty collection when no overrides exist for this collection name.
            ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
            if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(collectionName))
            {
                overrideProperties = new ModelPropertyCollection()
                {
                    Properties = context.InstanceDetails.InstancePropertyOverrides[collectionName]
                };
            }

            var outputCollection = new ModelPropertyCollection();
            // These two routing keys name the receiving twin. They are stored as strings and may
            // be null if the arguments were not strings.
            outputCollection.Properties.Add(BuiltInPropertyNames.TargetTwinId, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, instanceId));
            outputCollection.Properties.Add(BuiltInPropertyNames.TargetModel, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, modelName));
            foreach (string propertyName in dataCollection.PropertiesToTrack)
            {
                // Uses indexer assignment instead of the Add calls that the other methods use for
                // their tracked properties.
                outputCollection.Properties[propertyName] = DataCollection.GetProperty(propertyName, instanceProperties, overrideProperties, incomingProperties);
            }

            // The result mixes the routing keys with the resolved data in a single collection.
            return outputCollection;
        }
    }
}
