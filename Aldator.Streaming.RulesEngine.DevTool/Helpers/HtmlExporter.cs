/*
 * Turns a rules engine model into one self-contained HTML page of summary tables, returned as a
 * string or written to a file. GetHtmlForModel passes a single StringBuilder through a fixed
 * sequence: the head with inline styles, a model name heading, instance and incoming message
 * property tables, then data collection, event list, alert provider and rules tables, and the
 * closing tags. Each table helper calls StartTable, then AddHeader, then AddRow once per item,
 * then EndTable, and that order keeps the tags balanced. The table helpers HTML-encode model text
 * before it reaches AddRow, while captions, headers and generated markup such as line breaks are
 * appended as they stand.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{

    public class HtmlExporter
    {

        /// <summary>
        /// Converts model to HTML format created a tabular summary.
        /// </summary>
        /// <param name="model"></param>
        /// <returns>HTML treatment of the tabular summary.</returns>
        public static string GetHtmlForModel(RulesEngineModel model)
        {
            // One builder collects the whole document, and every helper below appends to it, so
            // the call order here is the order of sections in the output.
            StringBuilder sb = new StringBuilder();

            StartDoc(sb);

            AddModelName(sb, model.ModelName);

            // The flag picks the table: true lists InstanceProperties with initial values and
            // anomaly columns, and false lists MessageProperties.Incoming with name and type only.
            AddPropertyTable(sb, model, true);
            AddPropertyTable(sb, model, false);
            AddDataCollectionTable(sb, model);
            AddEventListTable(sb, model);
            AddAlertProvidersTable(sb, model);
            AddRulesTable(sb, model);
            EndDoc(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Saves the model as HTML.
        /// </summary>
        /// <param name="model">RulesEngineModel.</param>
        /// <param name="path">Path to store file.</param>
        public static void SaveModelAsHtml(RulesEngineModel model, string path)
        {
            // File.WriteAllText creates the file at path, or overwrites it if it exists, with the
            // full generated document.
            File.WriteAllText(path, GetHtmlForModel(model));
        }

        /// <summary>
        /// Adds the data collection table.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="model">The model.</param>
        private static void AddDataCollectionTable(StringBuilder sb, RulesEngineModel model)
        {
            StartTable(sb, "Data collections");
            AddHeader(sb, new[] { "Data collection name", "Properties being tracked", "Anomaly detection" });

            foreach (DataCollection dataCollection in model.DataCollectionDefinitions)
            {
                // A collection reads Enabled when any anomaly detection definition names it,
                // however many match; otherwise it reads Not configured.
                string anomalyDetectionCell = model.DataCollectionAnomalyDetectionDefinitions.Any(d => d.DataCollectionName == dataCollection.Name) ? "Enabled" : "Not configured";
                // Each tracked property is encoded and joined with line breaks, so a collection
                // tracking A and B shows A<BR>B; an empty list gives an empty cell.
                string propertiesToTrack = string.Join("<BR>", dataCollection.PropertiesToTrack.Select(p => WebUtility.HtmlEncode(p)));
                AddRow(sb, new[] { WebUtility.HtmlEncode(dataCollection.Name), propertiesToTrack, anomalyDetectionCell });
            }

            EndTable(sb);
        }

        /// <summary>
        /// Adds the event list table.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="model">The model.</param>
        private static void AddEventListTable(StringBuilder sb, RulesEngineModel model)
        {
            StartTable(sb, "Event lists");

            AddHeader(sb, new[] { "Event list name", "Retention policy", "Data collection used" });

            foreach (EventListDefinition eventList in model.EventListDefinitions)
            {
                // Both retention values share one cell, split by a line break, so a MaxCount of
                // 100 with 30 days shows as two lines in the same cell.
                string retentionPolicy = $"Max number of events in list: {eventList.RetentionPolicy.MaxCount}<BR>Event expiration in days: {eventList.RetentionPolicy.ExpirationInDays}";
                string dataCollection = eventList.DataCollectionName;
                AddRow(sb, new[] { WebUtility.HtmlEncode(eventList.Name), retentionPolicy, WebUtility.HtmlEncode(dataCollection) });
            }

            EndTable(sb);
        }

        /// <summary>
        /// Adds the alert providers table.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="model">The model.</param>
        private static void AddAlertProvidersTable(StringBuilder sb, RulesEngineModel model)
        {
            StartTable(sb, "Alert providers");
            AddHeader(sb, new[] { "Configuration name", "Alert provider type", "Parameters" });

            foreach (AlertProviderDefinition config in model.AlertProviders)
            {
                // The displayed type is encoded separately from the switch below, which compares
                // the raw value.
                string alertProviderType = WebUtility.HtmlEncode(config.AlertProviderType.ToString());
                string configurationParameters = string.Empty;

                // The type is matched case-sensitively against three names; any other type or
                // spelling leaves the parameters cell empty.
                switch (config.AlertProviderType)
                {
                    case "Slack":
                        configurationParameters += "<u>URL:</u> " + WebUtility.HtmlEncode(config.Url);
                        break;

                    case "Splunk":
                        configurationParameters += "<u>URL:</u> " + WebUtility.HtmlEncode(config.Url);
                        configurationParameters += "<BR><u>RoutingKey:</u> " + WebUtility.HtmlEncode(config.RoutingKey);
                        break;

                    case "PagerDuty":
                        configurationParameters += "<u>IntegrationKey:</u> " + WebUtility.HtmlEncode(config.IntegrationKey);
                        break;
                }

                AddRow(sb, new[] { WebUtility.HtmlEncode(config.Name), alertProviderType, configurationParameters });
            }

            EndTable(sb);
        }

        /// <summary>
        /// Adds the property table.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="model">The model.</param>
        /// <param name="isInstanceProperty">if set to <c>true</c> [is instance property].</param>
        private static void AddPropertyTable(StringBuilder sb, RulesEngineModel model, bool isInstanceProperty)
        {
            string caption = isInstanceProperty ? "Instance properties summary" : "Incoming message properties summary";

            StartTable(sb, caption);
            // Both branches iterate this same sequence, which is chosen once from the flag.
            var properties = isInstanceProperty ? model.InstanceProperties : model.MessageProperties.Incoming;
            if (isInstanceProperty)
            {

                AddHeader(sb, new[] { "Property Name", "Property Type", "Initial Value", "Spike Detection", "Trend Detection" });

                foreach (ModelProperty property in properties)
                {
                    string spikeDetectionCell = "N/A";
                    string trendDetectionCell = "N/A";
                    // Spike and trend lookups apply only to Number properties, and every other
                    // type keeps N/A. Each flag is checked separately, so a definition with only
                    // spike detection gives Enabled and Not configured.
                    if (property.Type == ModelPropertyType.Number)
                    {
                        spikeDetectionCell = model.PropertyAnomalyDetectionDefinitions.Any(d => d.PropertyName == property.Name && d.SpikeDetectionEnabled) ? "Enabled" : "Not configured";
                        trendDetectionCell = model.PropertyAnomalyDetectionDefinitions.Any(d => d.PropertyName == property.Name && d.TrendDetectionEnabled) ? "Enabled" : "Not configured";
                    }
                    // A null initial value becomes an empty cell instead of throwing on ToString.
                    string initValueCell = property.InitialValue != null ? property.InitialValue.ToString() : string.Empty;
                    AddRow(sb, new[] { WebUtility.HtmlEncode(property.Name), property.Type.ToString(), WebUtility.HtmlEncode(initValueCell), spikeDetectionCell, trendDetectionCell });
                }
            }
            else
            {
                AddHeader(sb, new[] { "Property Name", "Property Type" });

                foreach (ModelProperty property in properties)
                {
                    AddRow(sb, new[] { WebUtility.HtmlEncode(property.Name), property.Type.ToString() });
                }
            }
            EndTable(sb);
        }

        /// <summary>
        /// Adds the rules table.
        /// </summary>
        /// <param name="sb">The sb.</param>
        /// <param name="model">The model.</param>
        private static void AddRulesTable(StringBuilder sb, RulesEngineModel model)
        {
            StartTable(sb, "Rules summary");

            AddHeader(sb, new[] { "Rule Name", "Rule Text" });

            // Rules appear in the order of MessageRules, and both name and text are encoded, so
            // rule syntax such as < or & shows literally.
            foreach (ModelRule rule in model.MessageRules)
            {
                AddRow(sb, new[] { WebUtility.HtmlEncode(rule.Name), WebUtility.HtmlEncode(rule.Text) });
            }

            EndTable(sb);
        }

        private static void StartDoc(StringBuilder sb)
        {
            // Styles are inlined in the head, so the exported file renders the same with no
            // external stylesheet; even and odd rows get different background colours.
            sb.AppendLine("<!DOCTYPE html><html><head><style> table { font-family: arial, sans-serif; border-collapse: collapse; width: 80%; margin: 20px}");
            sb.AppendLine("td, th { border: 1px solid #dddddd; text-align: left; padding: 8px;}");
            sb.AppendLine("tr:nth-child(even) { background-color: #E6E6FA;}");
            sb.AppendLine("tr:nth-child(odd) { background-color: #edf2fa;}");
            sb.AppendLine("h2 { font-family: arial, sans-serif;}");
            sb.AppendLine("h1 { font-family: arial, sans-serif;}");
            sb.AppendLine("h3 { font-family: arial, sans-serif;}");
            sb.AppendLine("</style></head><body>");
        }

        private static void EndDoc(StringBuilder sb)
        {
            sb.AppendLine("</body></html>");
        }

        private static void AddModelName(StringBuilder sb, string modelName)
        {
            // The model name is encoded here, unlike table captions and headers, which are fixed
            // strings.
            sb.AppendLine("<H2>Model: " + WebUtility.HtmlEncode(modelName) + "</H2>");
        }

        private static void AddRow(StringBuilder sb, System.Collections.Generic.IEnumerable<string> values)
        {
            sb.AppendLine("<tr>");
            foreach (string value in values)
            {
                // Values arrive already encoded, and HtmlEncode leaves CR LF untouched, so
                // multi-line rule text keeps its breaks here; a lone LF is not converted.
                string convertedValue = value.Replace("\r\n", "<BR>");
                sb.AppendLine("<td>" + convertedValue + "</td>");
            }
            sb.AppendLine("</tr>");
        }

        private static void AddHeader(StringBuilder sb, System.Collections.Generic.IEnumerable<string> values)
        {
            sb.AppendLine("<tr>");
            foreach (string value in values)
            {
                // Headers are written verbatim, so callers pass only fixed literal text.
                sb.AppendLine("<th>" + value + "</th>");
            }
            sb.AppendLine("</tr>");
        }

        private static void StartTable(StringBuilder sb, string caption = null)
        {
            // A null or empty caption skips the heading, and the method only opens the table.
            if (!string.IsNullOrEmpty(caption))
            {
                sb.AppendLine("<H3>" + caption + "</H3>");
            }
            sb.AppendLine("<table>");
        }

        private static void EndTable(StringBuilder sb)
        {
            sb.AppendLine("</table>");
        }
    }
}
