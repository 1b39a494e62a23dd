using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Newtonsoft.Json;

namespace Aldator.Streaming.DigitalTwin.Alerting
{
    /// <summary>
    /// Sends alerts to the alert providers (Slack, Splunk On-Call, PagerDuty) that a model defines.
    /// Each alert is posted to the provider definition's URL.
    /// </summary>
    public static class AlertingManager
    {
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        private static readonly Dictionary<string, List<string>> _mandatoryFields = new Dictionary<string, List<string>>()
        {
            { "Slack", new List<string>() { "Url" } },
            { "Splunk", new List<string>() { "Url", "RoutingKey" } },
            { "PagerDuty", new List<string>() { "Url", "IntegrationKey" } }
        };

        private static readonly Dictionary<string, List<string>> _optionalFields = new Dictionary<string, List<string>>()
        {
            { "Slack", new List<string>() },
            { "Splunk", new List<string>() { "EntityId" } },
            { "PagerDuty", new List<string>() }
        };

        /// <summary>
        /// Returns the names of the fields that a provider of the given type must define.
        /// </summary>
        /// <param name="alertProviderType">The provider type: Slack, Splunk or PagerDuty.</param>
        /// <returns>The field names, as AlertProviderDefinition property names.</returns>
        public static List<string> GetMandatoryProviderFields(string alertProviderType)
        {
            return new List<string>(_mandatoryFields[alertProviderType]);
        }

        /// <summary>
        /// Returns the names of the fields that a provider of the given type may define.
        /// </summary>
        /// <param name="alertProviderType">The provider type: Slack, Splunk or PagerDuty.</param>
        /// <returns>The field names, as AlertProviderDefinition property names.</returns>
        public static List<string> GetOptionalProviderFields(string alertProviderType)
        {
            return new List<string>(_optionalFields[alertProviderType]);
        }

        /// <summary>
        /// Posts the alert, in the provider type's JSON form, to the provider's URL.
        /// </summary>
        /// <param name="provider">The alert provider definition.</param>
        /// <param name="alertMessage">The alert.</param>
        /// <returns>The HTTP status of the provider's answer, or ServiceUnavailable when it could not be reached.</returns>
        public static HttpStatusCode SendAlert(AlertProviderDefinition provider, AlertMessage alertMessage)
        {
            object payload;
            switch (provider.AlertProviderType)
            {
                case "Splunk":
                    payload = new Dictionary<string, object>()
                    {
                        { "message_type", alertMessage.Severity },
                        { "entity_id", provider.EntityId ?? alertMessage.Title },
                        { "entity_display_name", alertMessage.Title },
                        { "state_message", alertMessage.Message },
                        { "routing_key", provider.RoutingKey },
                        { "properties", alertMessage.OptionalTwinInstanceProperties }
                    };
                    break;

                case "PagerDuty":
                    payload = new Dictionary<string, object>()
                    {
                        { "routing_key", provider.IntegrationKey },
                        { "event_action", "trigger" },
                        { "payload", new Dictionary<string, object>()
                            {
                                { "summary", $"{alertMessage.Title}: {alertMessage.Message}" },
                                { "severity", alertMessage.Severity },
                                { "source", provider.Name },
                                { "custom_details", alertMessage.OptionalTwinInstanceProperties }
                            }
                        }
                    };
                    break;

                default:
                    StringBuilder text = new StringBuilder($"*{alertMessage.Title}* ({alertMessage.Severity})\n{alertMessage.Message}");
                    if (alertMessage.OptionalTwinInstanceProperties != null)
                    {
                        foreach (var property in alertMessage.OptionalTwinInstanceProperties)
                        {
                            text.Append($"\n{property.Key}: {property.Value}");
                        }
                    }
                    payload = new Dictionary<string, object>() { { "text", text.ToString() } };
                    break;
            }

            try
            {
                using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = _httpClient.PostAsync(provider.Url, content).GetAwaiter().GetResult())
                {
                    return response.StatusCode;
                }
            }
            catch (Exception)
            {
                return HttpStatusCode.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Tells whether an HTTP status is a success (2xx).
        /// </summary>
        /// <param name="code">The HTTP status.</param>
        /// <returns>True for a 2xx status.</returns>
        public static bool IsSuccessStatusCode(HttpStatusCode code)
        {
            return (int)code >= 200 && (int)code <= 299;
        }
    }
}
