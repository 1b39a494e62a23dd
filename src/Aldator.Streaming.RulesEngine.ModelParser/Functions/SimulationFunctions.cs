using System;
using System.Collections.Generic;
using System.Linq;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Defines functions available to rules executing as part of a simulation.
    /// </summary>
    public class SimulationFunctions
    {
        /// <summary>
        /// Holds the number of variables that need to be stored.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        /// <summary>
        /// Enumeration type identifying how the new instance should be created.
        /// </summary>
        private enum CreationType { CreateFromObject = 0, CreateFromPersistenceStore, CreateFromPersistenceStoreWithDefault };

        /// <summary>
        /// Gets the time increment in milliseconds for the simulation.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>The time increment in milliseconds, or 0 if no simulation controller is available.</returns>
        [Name("GET_TIME_INCREMENT")]
        [ReturnType(ResolutionType.Number)]
        [Description("Return the time increment in milliseconds for the simulation.")]
        [Category(FunctionCategory.Simulation)]
        [RequiresInstanceDetails]
        [Example("GET_TIME_INCREMENT()", "Returns the current time increment in milliseconds for the simulation.")]
        [Remarks("This method is only available in simulation rules.")]
        public static object GetSimulationTimeIncrement(params object[] parameters)
        {
            int parametersExpected = 0;
            // Index 0 always carries the context descriptor, so N rule arguments arrive as N + 1
            // entries. For example, GET_TIME_INCREMENT() arrives as one entry and DELAY(2000) as
            // two.
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ISimulationController controller = context.ProcessingContext.SimulationController;
            if (controller != null)
            {
                // TotalMilliseconds yields a double, so a fractional increment is not truncated
                // here.
                return controller.GetSimulationTimeIncrement().TotalMilliseconds;
            }

            // Without a simulation controller there is no time step, and 0 is reported in its
            // place.
            return 0;
        }

        /// <summary>
        /// Delays the wake-up for the current instance for the specified number of milliseconds. Note that the delay is rounded to the nearest time increment.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, false.</returns>
        [Name("DELAY")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Delays the wake-up for the current instance for the specified number of milliseconds. Note that the delay is rounded to the nearest time increment.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("Duration", ResolutionType.Number, "duration of the delay")]
        [RequiresInstanceDetails]
        [Example("DELAY(2000)", "Delays the wake-up for the current instance for 2000 milliseconds.")]
        [Remarks("This method is only available in simulation rules.")]
        [Remarks("The delay is rounded to the nearest time increment. For example, if the delay is for 2000ms and the simulation time increment is 5000ms, the delay will effectively be 5000ms.")]
        public static object Delay(params object[] parameters)
        {
            int parametersExpected = 1;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ProcessingContext ctx = context.ProcessingContext;
            // Convert.ToInt32 rounds a fractional value to the nearest integer, with halves going
            // to the even neighbour, so 2.5 becomes 2. A null argument becomes 0, and a value
            // outside the Int32 range throws OverflowException.
            int intervalToWait = Convert.ToInt32(parameters[1]);
            ISimulationController controller = ctx.SimulationController;
            // Returns false both when no controller is present and when the controller does not
            // report Success. A rule therefore cannot tell these two cases apart.
            if (controller != null && controller.Delay(TimeSpan.FromMilliseconds(intervalToWait)) == SendingResult.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Changes the behavior of the delay to indefinitely.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, false.</returns>
        [Name("DELAY_INDEFINITELY")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Marks this instance as done with simulation tasks.")]
        [Category(FunctionCategory.Simulation)]
        [RequiresInstanceDetails]
        [Example("DELAY_INDEFINITELY()", "This instance will no longer get scheduled to run in simulation.")]
        [Remarks("This method is only available in simulation rules.")]
        public static object DelayIndefinitely(params object[] parameters)
        {
            int parametersExpected = 0;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ISimulationController controller = context.ProcessingContext.SimulationController;
            // TimeSpan.MaxValue is the longest delay a TimeSpan can hold, and it is used here to
            // mean the instance is not woken again.
            if (controller != null && controller.Delay(TimeSpan.MaxValue) == SendingResult.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a telemetry message for the corresponding real-time instance of a digital twin.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>The message holding the target model and the tracked properties of the data collection.</returns>
        [Name("EMIT_TELEMETRY")]
        [ReturnType(ResolutionType.Action)]
        [Description("Sends a telemetry message to the corresponding real-time instance of a digital twin. The message contains all properties defined in the data collection, encoded in JSON format as required by real-time digital twins.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("modelName", ResolutionType.String, "The name of model to send the message to.")]
        [Parameter("dataCollectionName", ResolutionType.String, "Name of data collection containing data to send to the instance.")]
        [RequiresInstanceDetails]
        [Action(DslAction.EmitTelemetry)]
        [Example("EMIT_TELEMETRY(\"RTDTModel\", \"MyCollection\")", "Sends a message to the corresponding real-time instance of a digital twin.")]
        [Remarks("This method is only available in simulation rules.")]
        [Remarks("While testing in the Development tool, this method logs a message.")]
        public static object EmitTelemetry(params object[] parameters)
        {
            int parametersExpected = 2;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new ArgumentException("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Pull in all of the instance properties and data collections
            Dictionary<string, DataCollection> dataCollectionDefinitions = context.InstanceDetails.DataCollectionDefinitions;
            // Wraps the current instance's properties so GetProperty can read them alongside the
            // overrides.
            ModelPropertyCollection instanceProperties = new ModelPropertyCollection { Properties = context.InstanceDetails.InstanceProperties };

            string modelName;
            // Because of the "as string" cast, an argument that is not a string is treated the
            // same as an empty model name.
            if (string.IsNullOrEmpty(modelName = parameters[1] as string))
            {
                throw new ArgumentException("The model name cannot be empty.");
            }

            string dataCollectionName = parameters[2] as string;
            // The tracked properties must be non-empty; a collection with nothing to send is
            // rejected the same way as an unknown name.
            DataCollection dataCollection = dataCollectionDefinitions.ContainsKey(dataCollectionName) ? dataCollectionDefinitions[dataCollectionName] : null;
            if (dataCollection == null)
            {
                throw new ArgumentException("The provided data collection name is not valid: " + dataCollectionName);
            }

            // This check makes the message always carry at least one property besides the target
            // model.
            if (dataCollection.PropertiesToTrack.Count == 0)
            {
                throw new ArgumentException("The data collection definition does not have any property to send");
            }

            // Defaults to an empty collection when no overrides are registered under this data
            // collection name. GetProperty therefore never receives a null override set.
            ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
            if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(dataCollectionName))
            {
                overrideProperties = new ModelPropertyCollection { Properties = context.InstanceDetails.InstancePropertyOverrides[dataCollectionName] };
            }

            // Create message for the model
            ModelPropertyCollection messageObject = new ModelPropertyCollection();
            // The target model entry is written before the tracked properties, so it is always the
            // first key added to the message.
            messageObject.Properties.Add(BuiltInPropertyNames.TargetModel, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, modelName));
            foreach (string property in dataCollection.PropertiesToTrack)
            {
                // Null is passed where CREATE_INSTANCE passes the incoming properties, so the
                // message is built from instance values and overrides only. The indexer replaces
                // any existing entry with the same key instead of throwing.
                messageObject.Properties[property] = DataCollection.GetProperty(property, instanceProperties, overrideProperties, null);
            }

            return messageObject;
        }

        /// <summary>
        /// Create a new digital twin instance. The values contained in the provided data collection will be used to initialize the new instance.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, an exception is thrown.</returns>
        [Name("CREATE_INSTANCE")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Create a new digital twin instance. The values contained in the provided data collection will be used to initialize the new instance.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("modelName", ResolutionType.String, "Name of the model to create an instance for.")]
        [Parameter("twinId", ResolutionType.String, "The instance identifier of the twin to create.")]
        [Parameter("dataCollectionName", ResolutionType.String, "The data collection containing values to initialize the new instance.")]
        [RequiresInstanceDetails]
        [Example("CREATE_INSTANCE(\"MyModel\", \"12345\", \"myData\")", "Creates a new instance of the model \"MyModel\" with the identifier \"12345\".")]
        [Remarks("This method is only available in simulation rules.")]
        public static object CreateInstance(params object[] parameters)
        {
            // Builds the twin from the data collection and asks the controller to create it
            // directly, without consulting the persistence store.
            return CreateInstance(CreationType.CreateFromObject, parameters);
        }

        /// <summary>
        /// Attempts to load an instance from a persistence store. If no persistence provider is configured, a new instance will be created and the values in the provided data collection will be used to initialize the new instance.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, an exception is thrown.</returns>
        [Name("CREATE_OR_LOAD_INSTANCE")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Attempts to load an instance from a persistence store. If no persistence provider is configured, a new instance will be created and the values in the provided data collection will be used to initialize the new instance.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("modelName", ResolutionType.String, "Name of the model to create an instance for.")]
        [Parameter("twinId", ResolutionType.String, "The instance identifier of the twin to create.")]
        [Parameter("dataCollectionName", ResolutionType.String, "The data collection containing values to initialize the new instance if needed.")]
        [RequiresInstanceDetails]
        [Example("CREATE_OR_LOAD_INSTANCE(\"MyModel\", \"12345\", \"myData\")", "Creates a new instance of the model \"MyModel\" with the identifier \"12345\".")]
        [Remarks("This method is only available in simulation rules.")]
        [Remarks("If no persistence provider is configured or no instance with the provided ID exists, a new instance will be created and initialized with the values present in the data collection. You can use override functions to specify new values.")]
        public static object CreateOrLoadInstance(params object[] parameters)
        {
            // Builds the twin from the data collection first, so an object is ready before the
            // persistence store is consulted.
            return CreateInstance(CreationType.CreateFromPersistenceStoreWithDefault, parameters);
        }

        /// <summary>
        /// Load an instance from a persistence store. If no persistence provider is configured, or if no instance with the given ID is present in the persistence store, no instance is created.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, an exception is thrown.</returns>
        [Name("LOAD_INSTANCE")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Load an instance from a persistence store. If no persistence provider is configured, or if no instance with the given ID is present in the persistence store, no instance is created.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("modelName", ResolutionType.String, "Name of the model to create an instance for.")]
        [Parameter("twinId", ResolutionType.String, "The instance identifier of the twin to create.")]
        [RequiresInstanceDetails]
        [Example("LOAD_INSTANCE(\"MyModel\", \"12345\")", "Creates a new instance of the model \"MyModel\" with the identifier \"12345\".")]
        [Remarks("This method is only available in simulation rules.")]
        public static object LoadInstance(params object[] parameters)
        {
            // Skips the data collection entirely and relies only on what the persistence store
            // holds for twinId.
            return CreateInstance(CreationType.CreateFromPersistenceStore, parameters);
        }

        private static object CreateInstance(CreationType type, params object[] parameters)
        {
            // LOAD_INSTANCE takes no data collection, so it expects two rule arguments and index 3
            // is never read for it. The other two creation modes expect three. The extra slot at
            // index 0 holds the context descriptor.
            int parametersExpected = type == CreationType.CreateFromPersistenceStore ? 2 : 3;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new ArgumentException("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ProcessingContext ctx = context.ProcessingContext;

            string modelName;
            if (string.IsNullOrEmpty(modelName = parameters[1] as string))
            {
                throw new ArgumentException("The model name cannot be empty.");
            }

            string twinId;
            if (string.IsNullOrEmpty(twinId = parameters[2] as string))
            {
                throw new ArgumentException("The instance ID cannot be empty.");
            }

            // Only this mode returns before any twin object is built. A result other than Success
            // falls through to the exception at the end.
            if (type == CreationType.CreateFromPersistenceStore)
            {
                if (ctx.SimulationController.CreateTwinFromPersistenceStore(modelName, twinId) == SendingResult.Success)
                {
                    return true;
                }
            }
            else
            {
                // Id and Model are set by the initializer and then passed to Init as well.
                // Properties are assigned only after Init has run.
                RuleBasedTwinModel twin = new RuleBasedTwinModel { Model = modelName, Id = twinId };
                twin.Init(twinId, modelName);

                // This value is only read when a data collection is taken. A LOAD_INSTANCE call
                // has no fourth entry.
                string dataCollectionName = parameters[3] as string;

                // Pull in all of the instance properties and data collections
                Dictionary<string, DataCollection> dataCollectionDefinitions = context.InstanceDetails.DataCollectionDefinitions;

                // An unknown name is rejected before any controller call, so no partial twin is
                // handed to the simulation.
                DataCollection dataCollection = dataCollectionDefinitions.ContainsKey(dataCollectionName) ? dataCollectionDefinitions[dataCollectionName] : null;
                if (dataCollection == null)
                {
                    throw new Exception("The provided data collection name is not valid: " + dataCollectionName);
                }

                if (dataCollection.PropertiesToTrack.Count == 0)
                {
                    throw new Exception("The data collection definition does not have any property to send");
                }

                ModelPropertyCollection instanceProperties = new ModelPropertyCollection { Properties = context.InstanceDetails.InstanceProperties };
                // Supplies the incoming message values as the third source for GetProperty when
                // the tracked properties are copied onto the twin.
                ModelPropertyCollection incomingProperties = context.IncomingProperties;
                ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
                if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(dataCollectionName))
                {
                    overrideProperties = new ModelPropertyCollection { Properties = context.InstanceDetails.InstancePropertyOverrides[dataCollectionName] };
                }

                foreach (string property in dataCollection.PropertiesToTrack)
                {
                    // A tracked property the twin does not hold after Init only produces a
                    // warning. The assignment below still adds it to the twin.
                    if (!twin.InstanceProperties.ContainsKey(property))
                    {
                        context.ProcessingContext.LogMessage(LogSeverity.Warn, "Unknown property " + property + " for model " + modelName + ".");
                    }

                    // Unlike EMIT_TELEMETRY, creation also passes the incoming message properties
                    // to GetProperty as a source of values.
                    twin.InstanceProperties[property] = DataCollection.GetProperty(property, instanceProperties, overrideProperties, incomingProperties);
                }

                SendingResult result;
                // CREATE_INSTANCE always creates from the built object. CREATE_OR_LOAD_INSTANCE
                // goes through the persistence store.
                if (type == CreationType.CreateFromObject)
                {
                    result = ctx.SimulationController.CreateTwin(modelName, twinId, twin);
                }
                else
                {
                    // CREATE_OR_LOAD_INSTANCE passes the populated twin along with the IDs. The
                    // persistence path then has an object to fall back on when nothing is stored
                    // under twinId.
                    result = ctx.SimulationController.CreateTwinFromPersistenceStore(modelName, twinId, twin);
                }

                if (result == SendingResult.Success)
                {
                    return true;
                }
            }

            // Reached whenever the controller answers anything but Success, in any creation mode.
            // Creation failures therefore raise an exception, while delete and delay report false.
            throw new Exception("The new instance could not be created.");
        }

        /// <summary>
        /// Delete an existing digital twin instance.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, false.</returns>
        [Name("DELETE_INSTANCE")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Delete an existing digital twin instance.")]
        [Category(FunctionCategory.Simulation)]
        [Parameter("modelName", ResolutionType.String, "Name of the model to delete an instance from.")]
        [Parameter("twinId", ResolutionType.String, "The instance identifier of the twin to delete.")]
        [RequiresInstanceDetails]
        [Example("DELETE_INSTANCE(\"MyModel\", \"12345\")", "Deletes the instance of the model \"MyModel\" with the identifier \"12345\".")]
        [Remarks("This method is only available in simulation rules.")]
        public static object DeleteInstance(params object[] parameters)
        {
            int parametersExpected = 2;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new ArgumentException("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ProcessingContext ctx = context.ProcessingContext;

            string modelName;
            if (string.IsNullOrEmpty(modelName = parameters[1] as string))
            {
                throw new ArgumentException("The model name cannot be empty.");
            }

            string twinId;
            if (string.IsNullOrEmpty(twinId = parameters[2] as string))
            {
                throw new ArgumentException("The instance ID cannot be empty.");
            }

            // Any result other than Success is reported as false rather than thrown.
            if (ctx.SimulationController.DeleteTwin(modelName, twinId) == SendingResult.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delete the digital twin instance on which the rule executes.
        /// </summary>
        /// <param name="parameters">The parameters</param>
        /// <returns>A boolean true if the call was successful; otherwise, false.</returns>
        [Name("DELETE_THIS_INSTANCE")]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Delete the digital twin instance.")]
        [Category(FunctionCategory.Simulation)]
        [RequiresInstanceDetails]
        [Example("DELETE_THIS_INSTANCE()", "Deletes the instance of the model (itself).")]
        [Remarks("This method is only available in simulation rules.")]
        public static object DeleteThisInstance(params object[] parameters)
        {
            int parametersExpected = 0;
            if (parameters.Length != parametersExpected + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", parametersExpected));
            }

            ContextDescriptor context;
            if ((context = parameters[0] as ContextDescriptor) == null)
            {
                throw new ArgumentException("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ProcessingContext ctx = context.ProcessingContext;
            // The controller resolves which twin to delete from the current execution, so no model
            // name or ID is taken.
            if (ctx.SimulationController.DeleteThisTwin() == SendingResult.Success)
            {
                return true;
            }

            return false;
        }
    }
}
