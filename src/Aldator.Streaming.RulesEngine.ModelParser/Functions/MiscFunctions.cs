/*
 * Supplies built-in functions for rule expressions, each described to the rule engine by
 * attributes giving its name, return type, parameters and category. Each function receives a
 * ContextDescriptor as its first argument, followed by the caller's arguments. GET_CURRENT_TIME
 * reads the clock from the descriptor's processing context and formats it. The four OVERRIDE_*
 * functions differ only in the ModelPropertyType they pass to OverrideValue. OverrideValue writes
 * a typed value into the shared InstancePropertyOverrides map on the instance details, keyed first
 * by data collection and then by property name.
 */
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    #region Miscellaneous Functions

    public class MiscFunctions
    {
        private const int _numberOfDTVariables = 1;

        /// <summary>
        /// Throws IndexOutOfRangeException if the parameter array is empty. The "u" format gives
        /// the universal sortable pattern "yyyy-MM-dd HH:mm:ssZ" and appends Z without converting
        /// the value, so the result is only UTC if GetCurrentTime already returns UTC.
        /// </summary>
        [Name("GET_CURRENT_TIME")]
        [ReturnType(ResolutionType.DateTimeString)]
        [Category(FunctionCategory.Miscellaneous)]
        [RequiresInstanceDetails]
        [Description("Get a string representation of the current time (UTC). If used in simulation mode, returns the current simulation time.")]
        [Remarks("If used in simulation mode, this function returns the current simulation time.")]
        public static object GetCurrentTime(params object[] parameters)
        {
            // Using "as" means a first argument of the wrong type becomes null, so it reaches the
            // explicit exception below instead of an InvalidCastException.
            ContextDescriptor descriptor = parameters[0] as ContextDescriptor;

            if(descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            return descriptor.ProcessingContext.GetCurrentTime().ToString("u");
        }

        /// <summary>
        /// All four override functions are thin wrappers that return whatever OverrideValue
        /// returns. Only the ModelPropertyType tag differs, and that tag decides how the temporary
        /// value is wrapped.
        /// </summary>
        [Name("OVERRIDE_BOOL")]
        [ReturnType(ResolutionType.Boolean)]
        [Parameter("dataCollection", ResolutionType.String, "The name of the data collection for which to override a property.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to override.")]
        [Parameter("temporaryValue", ResolutionType.Boolean, "The temporary value to use as an override in the data collection.")]
        [Category(FunctionCategory.Miscellaneous)]
        [RequiresInstanceDetails]
        [Description("Override the value of an instance property. The override only lasts for the duration of the execution of the current rule.")]
        public static object OverrideBool(params object[] parameters)
        {
            return OverrideValue(ModelPropertyType.Boolean, parameters);
        }

        [Name("OVERRIDE_NUMBER")]
        [ReturnType(ResolutionType.Boolean)]
        [Parameter("dataCollection", ResolutionType.String, "The name of the data collection for which to override a property.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to override.")]
        [Parameter("temporaryValue", ResolutionType.Number, "The temporary value to use as an override in the data collection.")]
        [Category(FunctionCategory.Miscellaneous)]
        [RequiresInstanceDetails]
        [Description("Override the value of an instance property. The override only lasts for the duration of the execution of the current rule.")]
        public static object OverrideNumber(params object[] parameters)
        {
            return OverrideValue(ModelPropertyType.Number, parameters);
        }

        [Name("OVERRIDE_STRING")]
        [ReturnType(ResolutionType.Boolean)]
        [Parameter("dataCollection", ResolutionType.String, "The name of the data collection for which to override a property.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to override.")]
        [Parameter("temporaryValue", ResolutionType.String, "The temporary value to use as an override in the data collection.")]
        [Category(FunctionCategory.Miscellaneous)]
        [RequiresInstanceDetails]
        [Description("Override the value of an instance property. The override only lasts for the duration of the execution of the current rule.")]
        public static object OverrideString(params object[] parameters)
        {
            return OverrideValue(ModelPropertyType.String, parameters);
        }

        [Name("OVERRIDE_DATE")]
        [ReturnType(ResolutionType.Boolean)]
        [Parameter("dataCollection", ResolutionType.String, "The name of the data collection for which to override a property.")]
        [Parameter("propertyName", ResolutionType.String, "The name of the property to override.")]
        [Parameter("temporaryValue", ResolutionType.DateTimeString, "The temporary value to use as an override in the data collection.")]
        [Category(FunctionCategory.Miscellaneous)]
        [RequiresInstanceDetails]
        [Description("Override the value of an instance property. The override only lasts for the duration of the execution of the current rule.")]
        public static object OverrideDate(params object[] parameters)
        {
            return OverrideValue(ModelPropertyType.DateTimeString, parameters);
        }

        /// <summary>
        /// Validates the argument count and the descriptor, then records the override and returns
        /// true. Any failure is reported by an exception rather than by a false result.
        /// </summary>
        private static object OverrideValue(ModelPropertyType type, params object[] parameters)
        {
            const int numParams = 3; // DataCollection, PropertyName, TemporaryValue

            // The descriptor is placed in front of the user's arguments, so OVERRIDE_NUMBER("c",
            // "p", 5) arrives here as four elements. The message reports three because that is the
            // count the rule author writes.
            if(parameters.Length != numParams + 1) //parameters.Length is numParams + context descriptor
            {
                throw new ArgumentException(string.Format("The function takes {0} parameters", numParams));
            }

            ContextDescriptor descriptor = parameters[0] as ContextDescriptor;

            if (descriptor == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            ModelPropertyCollection properties = new ModelPropertyCollection();
            properties.Properties = descriptor.InstanceDetails.InstanceProperties;
            var test = descriptor.IncomingProperties;
            var test1 = descriptor.InstanceDetails.DataCollectionDefinitions;
            // Both names are taken through ToString, so a null argument throws
            // NullReferenceException.
            string dataCollection = parameters[1].ToString();
            string propertyName = parameters[2].ToString();

            // The inner dictionary for a collection is created on the first override for that
            // collection. Later overrides reuse it, so overrides for different properties of one
            // collection accumulate side by side.
            if(!descriptor.InstanceDetails.InstancePropertyOverrides.ContainsKey(dataCollection))
            {
                descriptor.InstanceDetails.InstancePropertyOverrides.Add(dataCollection, new Dictionary<string, ModelPropertyObject>());
            }

            object temporaryValue = parameters[3];

            // The indexer replaces any earlier override for the same collection and property,
            // whereas Add would throw. With two OVERRIDE_BOOL calls on one property, the later
            // value wins. Converting the raw value to the requested type is left to
            // CreateNewPropertyObject.
            descriptor.InstanceDetails.InstancePropertyOverrides[dataCollection][propertyName] = ModelPropertyObject.CreateNewPropertyObject(type, temporaryValue);

            return true;
        }
    }

    #endregion
}
