using Aldator.AzureDigitalTwins.PersistenceProvider;
using AldaTor.Streaming.DigitalTwin.Mock;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.DigitalTwin.Core;
using System;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// List of functions that are exposed to the rule authors to facilitate setting up rule actions that refer to digital twin properties.
    /// </summary>
    public class PersistenceProvidersFunctions
    {
        /// <summary>
        /// The count of leading arguments that every rule function takes before its own arguments.
        /// Today that is the provider type string, such as "AzureDT". The validations below add the
        /// context descriptor on top of it, so IS_PERSISTENCE_CONFIGURED expects 1 argument and an
        /// array of length 2.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        #region regular get/update calls

        /// <summary>
        /// Retrieves the value of a property, as a number, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_NUMBER_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Number)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a model other than the current model. This function is intended for properties outside of this current model. If you intend on updating a property of your current model, use GET_NUMBER_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [RequiresInstanceDetails]
        [Example("GET_NUMBER_PROPERTY('AzureDT', \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\")", "12")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns 0.")]
        [Remarks("This function is intended for properties outside of this current model. When specifying the name of the property to retrieve, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object GetNumberProperty(params object[] parameters)
        {
            // MockEnvironmentException is raised by the private helpers when the context is a
            // MockProcessingContext, and by the dev tool's context for its provider. It turns a
            // test-environment call into a fixed placeholder.
            // Any other exception, including argument-count errors, still reaches the rule engine.
            try
            {
                // This is an unboxing cast, so the provider must hand back a boxed double. A boxed
                // int or a string would throw InvalidCastException here, and that is not caught
                // below.
                return (double)GetProperty(typeof(double), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return 0;
            }
        }

        /// <summary>
        /// Retrieves the value of a property, as a boolean, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_BOOL_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a model other than the current model. This function is intended for properties outside of this current model. If you intend on updating a property of your current model, use GET_BOOL_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [RequiresInstanceDetails]
        [Example("GET_BOOL_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\")", "True")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns true.")]
        [Remarks("This function is intended for properties outside of this current model. When specifying the name of the property to retrieve, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object GetBoolProperty(params object[] parameters)
        {
            // The result is unboxed as bool, so the provider's value must be a boxed bool.
            try
            {
                // Any InvalidCastException from this cast propagates, because only the
                // test-environment exception is swallowed.
                return (bool)GetProperty(typeof(bool), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return true;
            }
        }

        /// <summary>
        /// Retrieves the value of a property, as a string, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_STRING_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.String)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a model other than the current model. This function is intended for properties outside of this current model. If you intend on updating a property of your current model, use GET_STRING_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [RequiresInstanceDetails]
        [Example("GET_STRING_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\")", "\"This is some text\"")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns an empty string.")]
        [Remarks("This function is intended for properties outside of this current model. When specifying the name of the property to retrieve, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object GetStringProperty(params object[] parameters)
        {
            // A null result passes through the string cast unchanged and is returned as null.
            try
            {
                return (string)GetProperty(typeof(string), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return string.Empty;
            }
        }

        /// <summary>
        /// Retrieves the value of a property, as a DateTime, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_DATE_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.DateTimeString)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a model other than the current one. This function is intended for properties outside of this current model. If you intend on updating a property of your current model, use GET_DATE_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [RequiresInstanceDetails]
        [Example("GET_DATE_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\")", "\"2021-03-04\"")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns 1/1/0001 12:00:00 AM +00:00.")]
        [Remarks("This function is intended for properties outside of this current model. When specifying the name of the property to retrieve, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object GetDateProperty(params object[] parameters)
        {
            // In a test context the date placeholder is returned from the catch below, not from
            // this parse path.
            try
            {
                // The value comes back from GetProperty as a DateTimeOffset and is round-tripped
                // through its string form. If the result is null, ToString throws a
                // NullReferenceException, which is not caught here.
                if (DateTimeOffset.TryParse(GetProperty(typeof(DateTimeOffset), parameters).ToString(), out DateTimeOffset dt))
                {
                    // Set format to string as rules engine 
                    // does not have a date type, but does 
                    // have a string type.
                    return dt.ToString("u");
                }

                // This is reached when the provider's value has no parseable date text. The error
                // goes to the rule engine instead of returning a default.
                throw new Exception("The property is expected to be a date but does not have a valid date format.");
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Updates the value of a property, numeric, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_NUMBER_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a given model. This function is intended for updates of properties outside of this current model. If you intend on updating a property of your current model, use UPDATE_DATE_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [Parameter("newValue", ResolutionType.Number, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_NUMBER_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\", 12)", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        [Remarks("This function is intended for updates of properties outside of this current model. When specifying the name of the property to update, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object UpdateNumberProperty(params object[] parameters)
        {
            // The update helpers always return null on success, which matches the Void return type
            // declared for rule authors.
            try
            {
                // UpdateProperty coerces the incoming value to double when its text parses.
                // Otherwise it passes the value through unchanged, and the provider's generic
                // method may then reject it.
                return UpdateProperty(typeof(double), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, boolean, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_BOOL_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a given model.  This function is intended for updates of properties outside of this current model. If you intend on updating a property of your current model, use UPDATE_BOOL_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [Parameter("newValue", ResolutionType.Boolean, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_BOOL_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\", false)", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        [Remarks("This function is intended for updates of properties outside of this current model. When specifying the name of the property to update, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object UpdateBoolProperty(params object[] parameters)
        {
            // In a test context the update is skipped entirely, because the helper throws before
            // any provider lookup.
            try
            {
                // The value is parsed with bool.TryParse, so "true"/"False" in any casing becomes
                // a bool. Text like "1" is passed on as given.
                return UpdateProperty(typeof(bool), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, string, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_STRING_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a given model.  This function is intended for updates of properties outside of this current model. If you intend on updating a property of your current model, use UPDATE_STRING_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [Parameter("newValue", ResolutionType.String, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_STRING_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\", \"This is a new value\")", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        [Remarks("This function is intended for updates of properties outside of this current model. When specifying the name of the property to update, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object UpdateStringProperty(params object[] parameters)
        {
            // Every value is turned into a string with ToString before it is sent. A null newValue
            // throws a NullReferenceException at that point.
            try
            {
                // Here the generic type stays string, so the provider's UpdateProperty<string> is
                // used.
                return UpdateProperty(typeof(string), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, DateTime, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_DATE_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance of a given model. This function is intended for updates of properties outside of this current model. If you intend on updating a property of your current model, use UPDATE_DATE_RTDT_PROPERTY instead.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("modelId", ResolutionType.String, "The full ID of the model")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The fully qualified name of the property (see remarks)")]
        [Parameter("newValue", ResolutionType.DateTimeString, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_DATE_PROPERTY(\"AzureDT\", \"dtmi:mycompany:mymodel;1\", \"instance3\", \"/namespace/Property1\", \"2021-03-04\")", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        [Remarks("This function is intended for updates of properties outside of this current model. When specifying the name of the property to update, you will need the fully qualified name, using the component name. For instance, if the property you need to act on is in an Azure DT model whose component is named 'myComponent', then the property name will be '/myComponent/propertyName'")]
        public static object UpdateDateProperty(params object[] parameters)
        {
            // Dates are sent as a UTC DateTime through UpdateProperty<DateTime> when the text
            // parses. For example, "2021-03-04T10:00:00+02:00" is sent as 2021-03-04 08:00:00 UTC.
            try
            {
                return UpdateProperty(typeof(DateTimeOffset), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        #endregion

        #region RTDT calls (where the DT being refereed to is the model for of the rule definition)

        /// <summary>
        /// Retrieves the value of an RTDT property, as a number, by its name, for a particular current model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_NUMBER_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Number)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to retrieve")]
        [RequiresInstanceDetails]
        [Example("GET_NUMBER_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\")", "12")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns 0.")]
        public static object GetRTDTNumberProperty(params object[] parameters)
        {
            // This is the current-model form. It takes the provider type, the instance id and the
            // property name, with no model id, so the array is length 4 including the context.
            try
            {
                // As with GET_NUMBER_PROPERTY, the provider must return a boxed double for this
                // unboxing cast to succeed.
                return (double)GetRTDTProperty(typeof(double), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return 0;
            }
        }

        /// <summary>
        /// Retrieves the value of an RTDT property, as a boolean, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_BOOL_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to retrieve")]
        [RequiresInstanceDetails]
        [Example("GET_BOOL_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\")", "True")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns true.")]
        public static object GetRTDTBoolProperty(params object[] parameters)
        {
            // The result is unboxed as bool, so the provider must supply a boxed bool.
            try
            {
                // Only the test-environment exception is mapped to the placeholder. Cast and
                // provider errors propagate.
                return (bool)GetRTDTProperty(typeof(bool), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return true;
            }
        }

        /// <summary>
        /// Retrieves the value of an RTDT property, as a string, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_STRING_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.String)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to retrieve")]
        [RequiresInstanceDetails]
        [Example("GET_STRING_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\")", "\"This is some text\"")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns an empty string.")]
        public static object GetRTDTStringProperty(params object[] parameters)
        {
            // A null provider value is returned as null, not as an empty string.
            try
            {
                // Only the test-environment exception is mapped to the placeholder value.
                return (string)GetRTDTProperty(typeof(string), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return string.Empty;
            }
        }

        /// <summary>
        /// Retrieves the value of an RTDT property, as a DateTime, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        [Name("GET_DATE_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.DateTimeString)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are retrieving a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to retrieve")]
        [RequiresInstanceDetails]
        [Example("GET_DATE_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\")", "\"2021-03-04\"")]
        [Remarks("This function only retrieves actual values when executed in a real deployment. In the test environment, it always returns 1/1/0001 12:00:00 AM +00:00.")]
        public static object GetRTDTDateProperty(params object[] parameters)
        {
            // The date is round-tripped through text and returned in the universal "u" string
            // form, because the rule engine has no date type.
            try
            {
                // ToString on a null result throws before TryParse runs.
                if (DateTimeOffset.TryParse(GetRTDTProperty(typeof(DateTimeOffset), parameters).ToString(), out DateTimeOffset dt))
                {
                    // Set format to string as rules engine 
                    // does not have a date type, but does 
                    // have a string type.
                    return dt.ToString("u");
                }

                // This is raised when the returned text is not a parseable date.
                throw new Exception("The property is expected to be a date but does not have a valid date format.");
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value
                return DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Updates the value of an RTDT property, numeric, by its name, for a particular current model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_NUMBER_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to update")]
        [Parameter("newValue", ResolutionType.Number, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_NUMBER_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\", 12)", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        public static object UpdateRTDTNumberProperty(params object[] parameters)
        {
            // This is the current-model update. The argument array is the context, provider type,
            // instance id, property name and new value, five in total.
            try
            {
                // Unparseable numeric text is forwarded as the original object, not converted.
                return UpdateRTDTProperty(typeof(double), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, boolean, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_BOOL_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to update")]
        [Parameter("newValue", ResolutionType.Boolean, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_BOOL_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\", false)", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        public static object UpdateRTDTBoolProperty(params object[] parameters)
        {
            // The boolean text is parsed case-insensitively. Anything else is forwarded unchanged.
            try
            {
                // Outside a test context the call returns null after the provider update
                // completes.
                return UpdateRTDTProperty(typeof(bool), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, string, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_STRING_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to update")]
        [Parameter("newValue", ResolutionType.String, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_STRING_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\", \"This is a new value\")", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        public static object UpdateRTDTStringProperty(params object[] parameters)
        {
            // The new value is always converted with ToString before it is sent.
            try
            {
                // A test context makes this a no-op returning null.
                return UpdateRTDTProperty(typeof(string), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }

        /// <summary>
        /// Updates the value of a property, DateTime, by its name, for a particular model instance.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, the required information about the target instance, and the new value to which the property should be updated.</param>
        /// <returns>Always null.</returns>
        [Name("UPDATE_DATE_RTDT_PROPERTY")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Action)]
        [Description("Retrieve the value of a given property (by name) for a given instance.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [Parameter("instanceId", ResolutionType.String, "The ID of the instance you are updating a property for")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to update")]
        [Parameter("newValue", ResolutionType.DateTimeString, "The new value to assign to the property")]
        [RequiresInstanceDetails]
        [Example("UPDATE_DATE_RTDT_PROPERTY(\"AzureDT\", \"instance3\", \"Property1\", \"2021-03-04\")", "No return value")]
        [Remarks("This function only updates actual values when executed in a real deployment. In the test environment, it is effectively a no-op instruction.")]
        public static object UpdateRTDTDateProperty(params object[] parameters)
        {
            // Dates are converted to UTC DateTime before reaching the provider.
            try
            {
                // If the date text does not parse, the generic type stays DateTimeOffset and the
                // raw value is sent as is.
                return UpdateRTDTProperty(typeof(DateTimeOffset), parameters);
            }
            catch (MockEnvironmentException)
            {
                // Return dummy value. In a mock environment, we do want to effectively bypass this call
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Checks whether a persistence provider has been configured and is available for the solution.
        /// </summary>
        /// <param name="parameters">The parameters that specify the context, and the required provider type.</param>
        /// <returns>Whether the specified provider is available.</returns>
        [Name("IS_PERSISTENCE_CONFIGURED")]
        [Category(FunctionCategory.Persistence)]
        [ReturnType(ResolutionType.Boolean)]
        [Description("Determines whether a given persistence provider is configured.")]
        [Parameter("providerType", ResolutionType.String, "The persistence provider type: \"AzureDT\" (Azure Digital Twins)")]
        [RequiresInstanceDetails]
        [Example("IS_PERSISTENCE_CONFIGURED(\"AzureDT\")", "True")]
        public static object IsPersistenceConfigured(params object[] parameters)
        {
            // Only the provider type string is expected after the context descriptor.
            int numberOfExpectedParameters = _numberOfDTVariables;

            // The extra 1 accounts for the context descriptor in slot 0, which rule authors do not
            // pass themselves.
            if (parameters.Length != (numberOfExpectedParameters + 1))
            {
                // The message reports the author-visible count, without the context slot.
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedParameters));
            }

            // Slot 0 is reserved for the context supplied by the engine. A wrong type yields null
            // rather than a cast exception.
            ContextDescriptor cd = parameters[0] as ContextDescriptor;

            if (cd == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // A null provider argument throws here, before the try block, so it is not reported as
            // false.
            string persistenceProviderTypeString = parameters[1].ToString();
            ProcessingContext processingContext = cd.ProcessingContext;

            // This never contacts the store. It only checks that a provider is registered and that
            // its type matches the requested one.
            try
            {
                // Every failure from the lookup is read as not configured: no provider, an
                // unsupported type name, or a type mismatch.
                GetProviderInfoFromContext(processingContext, persistenceProviderTypeString);
                return true;
            }
            catch (Exception)
            {
                // The exception detail is discarded, so the caller cannot tell these cases apart.
                return false;
            }
        }



        /// <summary>
        /// Retrieves a particular property on a particular model instance, through a registered persistence provider.
        /// </summary>
        /// <param name="returnType">The expected return type of the property.</param>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The obtained property value.</returns>
        private static object GetProperty(Type returnType, params object[] parameters)
        {
            // The count is the provider type, model id, instance id and property name. That is 4
            // author arguments, so the array length is 5.
            int numberOfExpectedParameters = _numberOfDTVariables + 3;

            // This is an exact match. Extra arguments are rejected, not ignored.
            if (parameters.Length != (numberOfExpectedParameters + 1))
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedParameters));
            }

            // The context must be the first element, as placed by the rule engine.
            ContextDescriptor cd = parameters[0] as ContextDescriptor;

            if (cd == null)
            {
                // This is a general Exception, not ArgumentException, so callers see a different
                // type than for a count mismatch.
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // ToString on any null argument throws a NullReferenceException before the mock check.
            string persistenceProviderTypeString = parameters[1].ToString();
            string modelID = parameters[2].ToString();
            string instanceID = parameters[3].ToString();
            string propertyName = parameters[4].ToString();
            ProcessingContext processingContext = cd.ProcessingContext;

            // This check runs before the provider lookup. Test runs therefore never need a
            // configured provider, and their placeholders are produced by the public wrappers.
            if (processingContext is MockProcessingContext)
            {
                throw new MockEnvironmentException();
            }

            (PersistenceProviderType providerType, Type providerClass, IPersistenceProvider provider) = GetProviderInfoFromContext(processingContext, persistenceProviderTypeString);
            // This is the type argument used for the provider's generic GetProperty.
            Type genericType = returnType;

            // The provider works with UTC DateTime values, so dates are requested as DateTime and
            // rebuilt afterward.
            if (returnType == typeof(DateTimeOffset))
            {
                // The persistence provider will always convert a date to utc, 
                // thus date being returned will be a datetimeoffset type but 
                // with a utc date type. To make this work with the rules engine,
                // temporarily change the type to datetime so it doesn't error when
                // invoking the method. Then we will convert the datetime utc back to datetimeoffset
                genericType = typeof(DateTime);
            }

            try
            {
                // Reflection resolves "GetProperty" on the provider class and closes it over
                // genericType. Errors thrown inside the provider arrive wrapped in
                // TargetInvocationException, so the message below also includes the inner message.
                object retVal = providerClass.GetMethod("GetProperty").MakeGenericMethod(genericType).Invoke(provider, new object[] { modelID, instanceID, propertyName });

                // A DateTime result is reparsed into a DateTimeOffset. If parsing fails, the raw
                // value is returned unchanged.
                if ((returnType == typeof(DateTimeOffset)) &&
                    (DateTimeOffset.TryParse(retVal.ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset dtoffset)))
                {
                    // Do the conversion back to DateTimeOffset
                    return dtoffset;
                }

                // Non-date values are returned as boxed by the provider. The public wrappers then
                // unbox them to the expected type.
                return retVal;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception. The fully qualified name
                // hint fits this path, which needs component-prefixed names such as
                // "/myComponent/propertyName".
                throw new Exception($"The GetProperty method threw an exception for '{propertyName}'. Please make sure that you provided a fully qualified property name: {ex.Message}({ex.InnerException?.Message})", ex);
            }
        }

        /// <summary>
        /// Updates a particular property on a particular model instance, through a registered persistence provider.
        /// </summary>
        /// <param name="expectedPropertyType">The expected type of the property that needs updating.</param>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>Always null.</returns>
        private static object UpdateProperty(Type expectedPropertyType, params object[] parameters)
        {
            // The count is the provider type, model id, instance id, property name and new value.
            // That is 5 author arguments, so the array length is 6.
            int numberOfExpectedParameters = _numberOfDTVariables + 4;

            // The extra 1 is the context descriptor slot.
            if (parameters.Length != (numberOfExpectedParameters + 1))
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedParameters));
            }

            // The first element must be the engine-supplied context.
            ContextDescriptor cd = parameters[0] as ContextDescriptor;

            if (cd == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // Null arguments throw a NullReferenceException here, before any test-context check.
            string persistenceProviderTypeString = parameters[1].ToString();
            string modelID = parameters[2].ToString();
            string instanceID = parameters[3].ToString();
            string propertyName = parameters[4].ToString();
            // The new value is kept as an object, because it is coerced per expected type below.
            object newValue = parameters[5];
            ProcessingContext processingContext = cd.ProcessingContext;

            // The mock check happens before provider resolution, so test runs skip the store
            // entirely.
            if (processingContext is MockProcessingContext)
            {
                throw new MockEnvironmentException();
            }

            (PersistenceProviderType providerType, Type providerClass, IPersistenceProvider provider) = GetProviderInfoFromContext(processingContext, persistenceProviderTypeString);
            // This defaults to the raw value. Each branch replaces it only when parsing succeeds.
            object valToUpdate = newValue;
            Type genericType = expectedPropertyType;

            // A date is sent as a UTC DateTime so that it matches what the provider stores.
            if (expectedPropertyType == typeof(DateTimeOffset))
            {
                // Follow the process above. The persistence provider will 
                // always convert a date to utc, so we need to temporarily 
                // update the type to DateTime and convert the date to Utc
                if (DateTimeOffset.TryParse(newValue.ToString(), out DateTimeOffset dtoffset))
                {
                    // UtcDateTime drops the offset after converting. For example, 10:00 at +02:00
                    // becomes 08:00 with Kind Utc.
                    valToUpdate = dtoffset.UtcDateTime;
                    // The generic type is switched only together with the value, so a failed parse
                    // leaves both as DateTimeOffset and the raw object.
                    genericType = typeof(DateTime);
                }
            }
            else if (expectedPropertyType == typeof(bool))
            {
                // bool.TryParse accepts only "true" or "false", in any case.
                if (bool.TryParse(newValue.ToString(), out bool boolval))
                {
                    // On failure the original object is forwarded unchanged.
                    valToUpdate = boolval;
                }
            }
            else if (expectedPropertyType == typeof(double))
            {
                // Parsing uses the current culture, so the decimal separator depends on the host
                // settings.
                if (double.TryParse(newValue.ToString(), out double doubleValue))
                {
                    // On failure the original object is forwarded unchanged.
                    valToUpdate = doubleValue;
                }
            }
            else
            {
                // treat as string
                valToUpdate = newValue.ToString();
            }

            // The provider method is found by name on the concrete class, so renaming it there
            // breaks this lookup at run time, not at compile time.
            try
            {
                // Any return value from the provider is ignored.
                providerClass.GetMethod("UpdateProperty").MakeGenericMethod(genericType).Invoke(provider, new object[] { modelID, instanceID, propertyName, valToUpdate });
            }
            catch (Exception ex)
            {
                // Provider failures are rewrapped with the property name, and the original is kept
                // as the inner exception.
                throw new Exception($"The UpdateProperty method threw an exception for '{propertyName}'. Please make sure that you provided a fully qualified property name: {ex.Message}({ex.InnerException?.Message})", ex);
            }

            // Returns null because the function is declared Void to rule authors.
            return null;

        }

        /// <summary>
        /// Retrieves one of the RTDT (Real Time Digital Twin) properties of the instance under process, through a registered persistence provider.
        /// </summary>
        /// <param name="returnType">The expected type of the retrieved property value.</param>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>The property value.</returns>
        private static object GetRTDTProperty(Type returnType, params object[] parameters)
        {
            // The count is the provider type, instance id and property name. There is no model id,
            // because the model is the one the rule is defined on.
            int numberOfExpectedParameters = _numberOfDTVariables + 2;

            // The extra 1 is the context descriptor slot.
            if (parameters.Length != numberOfExpectedParameters + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedParameters));
            }

            // The first element must be the engine-supplied context.
            ContextDescriptor cd = parameters[0] as ContextDescriptor;

            if (cd == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");

            }
            // A null argument throws here, before the test-context check.
            string persistenceProviderTypeString = parameters[1].ToString();
            string instanceID = parameters[2].ToString();
            string propertyName = parameters[3].ToString();
            ProcessingContext processingContext = cd.ProcessingContext;

            // Test contexts bail out before any provider lookup.
            if (processingContext is MockProcessingContext)
            {
                throw new MockEnvironmentException();
            }

            (PersistenceProviderType providerType, Type providerClass, IPersistenceProvider provider) = GetProviderInfoFromContext(processingContext, persistenceProviderTypeString);
            Type genericType = returnType;

            // As with GetProperty, dates are requested as UTC DateTime and rebuilt afterward.
            if (returnType == typeof(DateTimeOffset))
            {
                // The persistence provider will always convert a date to utc, 
                // thus date being returned will be a datetimeoffset type but 
                // with a utc date type. To make this work with the rules engine,
                // temporarily change the type to datetime so it doesn't error when
                // invoking the method. Then we will convert the datetime utc back to datetimeoffset
                genericType = typeof(DateTime);
            }

            // Failures from the provider arrive wrapped by reflection and are rewrapped below.
            try
            {
                // Only the instance id and property name are passed, with no model id.
                object retVal = providerClass.GetMethod("GetRTDTProperty").MakeGenericMethod(genericType).Invoke(provider, new object[] { instanceID, propertyName });

                // The DateTime is rebuilt as a DateTimeOffset. Unparseable text falls through to
                // the raw value.
                if ((returnType == typeof(DateTimeOffset)) &&
                    (DateTimeOffset.TryParse(retVal.ToString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset dtoffset)))
                {
                    // Do the conversion back to DateTimeOffset
                    return dtoffset;
                }

                // The public wrappers unbox this to the expected type.
                return retVal;
            }
            catch (Exception ex)
            {
                // Unlike the other-model path, no fully qualified name hint is given, because
                // plain property names are used here.
                throw new Exception($"The GetRTDTProperty method threw an exception for '{propertyName}': {ex.Message}({ex.InnerException?.Message})", ex);
            }
        }

        /// <summary>
        /// Updates one of the RTDT (Real Time Digital Twin) properties of the instance under process, through a registered persistence provider.
        /// </summary>
        /// <param name="propertyType">The expected type of the property that needs updating.</param>
        /// <param name="parameters">The parameters that specify the context, and the required information about the target instance.</param>
        /// <returns>Always null.</returns>
        private static object UpdateRTDTProperty(Type propertyType, params object[] parameters)
        {
            // The count is the provider type, instance id, property name and new value. That is 4
            // author arguments, so the array length is 5.
            int numberOfExpectedParameters = _numberOfDTVariables + 3;

            // The extra 1 is the context descriptor slot.
            if (parameters.Length != numberOfExpectedParameters + 1)
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numberOfExpectedParameters));
            }

            // The first element must be the engine-supplied context.
            ContextDescriptor cd = parameters[0] as ContextDescriptor;

            if (cd == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");

            }
            // Null arguments throw a NullReferenceException here.
            string persistenceProviderTypeString = parameters[1].ToString();
            string instanceID = parameters[2].ToString();
            string propertyName = parameters[3].ToString();
            object newValue = parameters[4];
            // The context decides whether this is a test run.
            ProcessingContext processingContext = cd.ProcessingContext;

            if (processingContext is MockProcessingContext)
            {
                // Test contexts skip the update, and the wrapper returns null.
                throw new MockEnvironmentException();
            }

            (PersistenceProviderType providerType, Type providerClass, IPersistenceProvider provider) = GetProviderInfoFromContext(processingContext, persistenceProviderTypeString);
            // The raw value stays in place unless one of the parses below succeeds.
            object valToUpdate = newValue;
            Type genericType = propertyType;

            // The same coercion rules apply as in UpdateProperty.
            if (propertyType == typeof(DateTimeOffset))
            {
                // Follow the process above. The persistence provider will 
                // always convert a date to utc, so we need to temporarily 
                // update the type to DateTime and convert the date to Utc
                if (DateTimeOffset.TryParse(newValue.ToString(), out DateTimeOffset dtoffset))
                {
                    // The value is converted to UTC. For example, 10:00+02:00 becomes 08:00 UTC.
                    valToUpdate = dtoffset.UtcDateTime;
                    // The generic type changes only when the date parsed.
                    genericType = typeof(DateTime);
                }
            }
            else if (propertyType == typeof(bool))
            {
                // Only "true" or "false", in any case, are converted.
                if (bool.TryParse(newValue.ToString(), out bool boolval))
                {
                    // Otherwise the original object is forwarded.
                    valToUpdate = boolval;
                }
            }
            else if (propertyType == typeof(double))
            {
                // Parsing uses the current culture's number format.
                if (double.TryParse(newValue.ToString(), out double doubleValue))
                {
                    // Otherwise the original object is forwarded.
                    valToUpdate = doubleValue;
                }
            }
            else
            {
                // treat as string
                valToUpdate = newValue.ToString();
            }

            // Provider failures are rewrapped with the property name.
            try
            {
                // The provider's return value is ignored.
                providerClass.GetMethod("UpdateRTDTProperty").MakeGenericMethod(genericType).Invoke(provider, new object[] { instanceID, propertyName, valToUpdate });
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception($"The UpdateRTDTProperty method threw an exception for '{propertyName}': {ex.Message}({ex.InnerException?.Message})", ex);
            }

            // Returns null to match the Void return type.
            return null;
        }

        /// <summary>
        /// Obtains the target provider as well as the provider class from the provided context and the specified provider type.
        /// </summary>
        /// <param name="processingContext">The processing context in which the rule is processed.</param>
        /// <param name="providerTypeString">The type of the provider to be returned.</param>
        /// <returns>Returns a tuple containing the provider type which was requested, the appropriate provider class, and the active provider instance registered in the processing context.</returns>
        private static (PersistenceProviderType providerType, Type providerClass, IPersistenceProvider provider) GetProviderInfoFromContext(ProcessingContext processingContext, string providerTypeString)
        {
            // The context holds at most one persistence provider, and the requested type must
            // match it.
            IPersistenceProvider persistenceProvider = processingContext.PersistenceProvider;

            // With no provider registered, every property function fails, and
            // IS_PERSISTENCE_CONFIGURED returns false.
            if (persistenceProvider == null)
            {
                throw new Exception("No registered persistence provider has been found.");
            }

            // This is the concrete class whose generic methods are called by reflection.
            Type t;
            PersistenceProviderType ppType;

            // The match is case-insensitive, so "AzureDT", "azuredt" and "AZUREDT" are all
            // accepted. It is the only supported name.
            if (providerTypeString.ToLower() == "azuredt")
            {
                // The reflection calls look up methods on this class, so the registered provider
                // instance must be of this class for Invoke to succeed.
                t = typeof(ClientLibrary);
                ppType = PersistenceProviderType.AzureDT;
            }
            else
            {
                // Any other name is rejected before the registered provider's type is checked.
                throw new Exception($"Unsupported provider type. Please make sure you provide one of the supported persistence provider types.");
            }

            // This guards against a registered provider of a different kind than the one
            // requested.
            if (persistenceProvider.ProviderType != ppType)
            {
                // The same message covers every mismatch, whatever type is registered.
                throw new Exception($"The requested persistence provider could not be found.");
            }

            // The provider type is returned, but the callers in this class use only the class and
            // the instance.
            return (ppType, t, persistenceProvider);
        }

        /// <summary>
        /// Obtains the property type from the provided string label.
        /// </summary>
        /// <param name="propertyType">The property type label that is to be returned as an appropriate <see cref="Type"/>.</param>
        /// <returns>The appropriate property type, expressed as a <see cref="Type"/> object.</returns>
        private static Type GetTypeFromString(string propertyType)
        {
            // The match is case-insensitive. Several labels map to the same type.
            switch (propertyType.ToLower())
            {
                case "string":
                    return typeof(string);
                case "number":
                // "number" and "double" both map to double.
                case "double":
                    return typeof(double);
                case "boolean":
                    return typeof(bool);
                // Both date labels map to DateTimeOffset, which the helpers then handle as a UTC
                // DateTime.
                case "datetimestring":
                case "date":
                    return typeof(DateTimeOffset);
                default:
                    // Any other label, including an empty string, is rejected.
                    throw new Exception($"Unsupported type: {propertyType}. Only properties of type String, Number, Boolean and Date are currently supported.");
            }
        }
    }
}
