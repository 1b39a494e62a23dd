/*
 * Two rule-language alert actions check the argument count and the context, build an AlertMessage
 * from the user's arguments, confirm the provider name exists in the instance's AlertProviders,
 * and return the alert in a wrapper with the provider name and the instance's ModelName property.
 * Both read a ContextDescriptor at index 0 whose InstanceDetails supplies the instance properties
 * and the provider map. SEND_ALERT_WITH_DATA also looks up a data collection definition by name.
 * It copies each tracked property's value into the alert's OptionalTwinInstanceProperties,
 * resolving it through DataCollection.GetProperty from instance properties, per-collection
 * overrides and incoming properties.
 */
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using System;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// Alert actions return an AlertMessageWrapper naming the provider configuration; the alert is
    /// not dispatched here.
    /// </summary>
    public class AlertingFunctions
    {
        /// <summary>
        /// Each length check adds this to the user count, so SEND_ALERT expects 5 arguments and
        /// SEND_ALERT_WITH_DATA expects 6.
        /// </summary>
        private const int _numberOfDTVariables = 1;

        [Name("SEND_ALERT")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "providerName", ResolutionType.String, "The name of the alert provider definition.")]
        [Parameter(name: "severity", ResolutionType.String, "The severity of the alert.")]
        [Parameter(name: "title", ResolutionType.String, "The title of the alert.")]
        [Parameter(name: "message", ResolutionType.String, "The description of the alert.")]
        [Category(FunctionCategory.Alerts)]
        [Action(DslAction.SendAlert)]
        [RequiresInstanceDetails]
        [Description("Send an alert to a 3rd party alerting/monitoring system (e.g. Splunk On-Call, PagerDuty, etc.).")]
        [Remarks("The name of the alert provider definition must correspond to a valid configuration name for your model.")]
        public static object SendAlert(params object[] parameters)
        {
            int numberOfUserParameters = 4;
            // Argument layout: [context, providerName, severity, title, message].
            if (parameters.Length != numberOfUserParameters + _numberOfDTVariables)
            {
                // The message gives only the user count (4), not the total including the context.
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            var context = parameters[0] as ContextDescriptor;
            // The as-cast turns an argument of the wrong type into null, so a missing or misplaced
            // context fails here rather than later at InstanceDetails.
            if (context == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            // In this action the wrapper is used only for the ModelName lookup; no incoming
            // properties or data collections are read.
            var instanceProperties = new ModelPropertyCollection()
            {
                Properties = context.InstanceDetails.InstanceProperties
            };
            // The provider map's keys are the only validation of the provider name; the
            // configuration values are not read here.
            var alertProviders = context.InstanceDetails.AlertProviders;

            // ToString is called directly, so any null argument throws NullReferenceException
            // instead of an ArgumentException.
            var providerName = parameters[1].ToString();
            // Severity is passed on as text with no range or value check, so "High" and "2" are
            // both accepted.
            var severity = parameters[2].ToString();
            var title = parameters[3].ToString();
            var message = parameters[4].ToString();

            var alert = new AlertMessage();
            alert.Message = message;
            alert.Severity = severity;
            alert.Title = title;

            // The provider name is checked after the alert is built, so an unknown provider fails
            // before anything is returned.
            if (string.IsNullOrEmpty(providerName) || !alertProviders.ContainsKey(providerName))
            {
                // Both an empty string and an unknown name end here; a null provider argument has
                // already thrown at ToString.
                throw new ArgumentException("The function requires a valid provider configuration.");
            }

            // ModelName falls back to an empty string when the instance has no ModelName property,
            // and the stored Value is passed through unconverted.
            return new AlertMessageWrapper()
            {
                AlertMessage = alert,
                ProviderName = providerName,
                ModelName = instanceProperties.Properties.ContainsKey(BuiltInPropertyNames.ModelName) ? instanceProperties.Properties[BuiltInPropertyNames.ModelName]?.Value : string.Empty
            };
        }

        [Name("SEND_ALERT_WITH_DATA")]
        [ReturnType(ResolutionType.Action)]
        [Parameter(name: "providerName", ResolutionType.String, "The name of the alert provider definition.")]
        [Parameter(name: "severity", ResolutionType.String, "The severity of the alert.")]
        [Parameter(name: "title", ResolutionType.String, "The title of the alert.")]
        [Parameter(name: "message", ResolutionType.String, "The description of the alert.")]
        [Parameter(name: "dataCollection", ResolutionType.String, "The name of the data collection to send along with the alert.")]
        [Category(FunctionCategory.Alerts)]
        [Action(DslAction.SendAlert)]
        [RequiresInstanceDetails]
        [Description("Send an alert to a 3rd party alerting/monitoring system (e.g. Splunk On-Call, PagerDuty, etc.). The alert is sent along with a snapshot of properties described by the selected data collection.")]
        [Remarks("The name of the alert provider definition must correspond to a valid configuration name for your model.")]
        public static object SendAlertWithData(params object[] parameters)
        {
            // Argument layout: [context, providerName, severity, title, message, dataCollection].
            int numberOfUserParameters = 5;
            if (parameters.Length != numberOfUserParameters + _numberOfDTVariables)
            {
                throw new ArgumentException($"The function takes {numberOfUserParameters} parameters");
            }

            var context = parameters[0] as ContextDescriptor;
            if (context == null)
            {
                throw new Exception("Invalid parameters provided to function. Expected a context descriptor.");
            }

            var instanceProperties = new ModelPropertyCollection()
            {
                Properties = context.InstanceDetails.InstanceProperties
            };
            var incomingProperties = context.IncomingProperties;
            var alertProviders = context.InstanceDetails.AlertProviders;
            var dataCollections = context.InstanceDetails.DataCollectionDefinitions;

            // Here severity stays a string, unlike the integer severity of the log actions.
            var providerName = parameters[1].ToString();
            var severity = parameters[2].ToString();
            var title = parameters[3].ToString();
            var message = parameters[4].ToString();
            // ToString turns a non-string collection argument into its text, for example 7 into
            // "7", where the action functions' as-cast would give null.
            var collectionName = parameters[5].ToString();

            var alert = new AlertMessage();
            alert.Message = message;
            alert.Severity = severity;
            alert.Title = title;

            // The provider is checked before the data collection, so a call with both names wrong
            // reports the provider.
            if (string.IsNullOrEmpty(providerName) || !alertProviders.ContainsKey(providerName))
            {
                throw new ArgumentException("The function requires a valid provider configuration.");
            }

            // An empty PropertiesToTrack is allowed and sends the alert without extra data.
            var dataCollection = dataCollections.ContainsKey(collectionName) ? dataCollections[collectionName] : null;
            if (dataCollection == null)
            {
                throw new Exception("The provided data collection name is not valid: " + collectionName);
            }

            // When there are no overrides for this collection name, an empty collection is used,
            // so GetProperty never gets a null override set.
            ModelPropertyCollection overrideProperties = new ModelPropertyCollection();
            if (context.InstanceDetails.InstancePropertyOverrides.ContainsKey(collectionName))
            {
                overrideProperties = new ModelPropertyCollection()
                {
                    Properties = context.InstanceDetails.InstancePropertyOverrides[collectionName]
                };
            }

            // Only the resolved values are kept, and the indexer overwrites any duplicate names.
            foreach (string propertyName in dataCollection.PropertiesToTrack)
            {
                // Add the property to the optional alert properties
                alert.OptionalTwinInstanceProperties[propertyName] =
                    DataCollection.GetProperty(propertyName, instanceProperties, overrideProperties, incomingProperties).Value;
            }

            // Here ModelName is converted with ToString, so a stored value "Pump" yields "Pump",
            // and a missing key still gives an empty string.
            return new AlertMessageWrapper()
            {
                AlertMessage = alert,
                ProviderName = providerName,
                ModelName = instanceProperties.Properties.ContainsKey(BuiltInPropertyNames.ModelName) ? instanceProperties.Properties[BuiltInPropertyNames.ModelName]?.Value.ToString() : string.Empty
            };
        }
    }
}
