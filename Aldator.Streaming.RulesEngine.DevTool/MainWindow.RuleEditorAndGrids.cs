/*
 * Validates the rule text being edited and fills the window's WPF grids that show rules, instance
 * properties, event lists and model property summaries. ValidateRule uses GetCurrentRuleName to
 * decode the selected tree item's Id into a rule kind. It parses the text against
 * _devTestEnvironment.CurrentModel, then shows either a status line or the parser's message. It
 * also opens or hides the function help popup based on the last token typed. PopulateGridWithRules
 * builds a header row and then one row per rule through PopulateGridRowForRule, which asks
 * GetTextBlockForDebugRuleExecution for the latest run result. Every builder reads CurrentModel
 * and CurrentDataContext, so both must be set before any of them is called.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parses the rule in the editor to check it, writes the result into RuleParagraph, and
        /// refreshes the function help popup. The parse result is discarded, because only a thrown
        /// ParsingException matters here. Any other exception type is not caught and leaves the
        /// method.
        /// </summary>
        private void ValidateRule()
        {
            // CurrentDataContext.Id is dereferenced without a null check. Its prefix decides which
            // RuleType the text is parsed as.
            var ruleInfo = GetCurrentRuleName(CurrentDataContext.Id);
            var currentText = RuleTextTextBox.Text.Trim();
            var validated = "This rule is valid";
            RuleParagraph.Inlines.Clear();
            // The rule takes its name from RuleNameTextBox rather than from the decoded Id, so the
            // name check below tests what the user typed.
            var rule = new ModelRule { Name = RuleNameTextBox.Text, Text = currentText };
            // Stays -1 unless a ParsingException supplies a position, and the status colour
            // further down depends on it.
            var position = -1;
            try
            {
                // Empty or whitespace-only text returns from inside the try. This skips the
                // tokenising below, so RuleParagraph stays cleared and the popup keeps its current
                // visibility.
                if (string.IsNullOrEmpty(currentText))
                {
                    return;
                }

                if (string.IsNullOrEmpty(RuleNameTextBox.Text))
                {
                    throw new ParsingException("A rule must have a valid name.");
                }
                if (ruleInfo.ruleType == RuleType.MessageRule)
                {
                    _ = ParserStatics.Parse(rule, _devTestEnvironment.CurrentModel, RuleType.MessageRule);
                }
                else if (ruleInfo.ruleType == RuleType.TimerRule)
                {
                    // A timer rule must belong to an existing timer. If GetCurrentRuleName could
                    // not find its separator, listName is null and the lookup fails with an empty
                    // name in the message.
                    var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == ruleInfo.listName);
                    if (timer == null)
                    {
                        throw new ParsingException($"Unable to find timer named '{ruleInfo.listName}'");
                    }
                    _ = ParserStatics.Parse(rule, _devTestEnvironment.CurrentModel, RuleType.TimerRule);
                }
                else
                {
                    _ = ParserStatics.Parse(rule, _devTestEnvironment.CurrentModel, RuleType.SimulationRule);
                }
            }
            catch (ParsingException ex)
            {
                validated = ex.Message;
                position = ex.Position;
            }

            // Tokenising runs after both success and failure, on the same trimmed text, using the
            // model's LanguageVersion.
            var tokens = ParserStatics.GetTokens(currentText, _devTestEnvironment.CurrentModel.LanguageVersion);

            // With null or empty tokens, the status paragraph stays empty and the function popup
            // is left as it was.
            if (tokens != null && tokens.Count > 0)
            {
                RuleParagraph.Inlines.Clear();
                // After handling a parsing exception, or a successful validation, pop to see if we need to display any function help
                var run = new Run(validated ?? "");
                // Green marks a parse that threw nothing. A parser message that came with a
                // position is shown in black.
                if (position == -1)
                {
                    run.Foreground = Brushes.Green;
                }
                else
                {
                    run.Foreground = Brushes.Black;
                }

                RuleParagraph.Inlines.Add(run);

                // Only the final token is checked, so help appears for the function being typed at
                // the end of the text.
                ShowFunctionHelpIfNeeded(tokens[tokens.Count - 1]);
            }
        }
        /// <summary>
        /// Opens the help popup when the function manager resolves the token as a known function,
        /// even from a partial name, and hides it otherwise.
        /// </summary>
        private void ShowFunctionHelpIfNeeded(DslToken lastToken)
        {
            var function = _functionManager.GetFunctionFromPartialName(lastToken);
            if(function != null)
            {
                ShowFunctionHelp(FunctionHelpParameters, function);
            }
            else
            {
                HideFunctionHelp();
            }
        }

        /// <summary>
        /// Fills the popup's header texts from the function and rebuilds the parameter grid with
        /// one 30-pixel row per parameter. Column 0 holds the name, column 1 the type and column 2
        /// the description. A null function leaves the popup and grid untouched.
        /// </summary>
        private void ShowFunctionHelp(Grid grid, RulesEngineFunction function)
        {
            if (function != null)
            {
                FunctionPopUp.Visibility = Visibility.Visible;
                FunctionHelpName.Text = function.Name;
                FunctionHelpReturnType.Text = "(" + function.ReturnType.ToString() + ")";
                FunctionHelpReturn.Text = function.Description;
                FunctionHelpSignature.Text = function.GetFunctionSignature();

                // Children and rows from the previously shown function are removed first, so
                // parameter rows never pile up across calls.
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
                // Setup the rows
                for (int i = 0; i < function.Parameters.Count; i++)
                {
                    RowDefinition rowDefinition = new()
                    {
                        Height = new GridLength(30)
                    };
                    grid.RowDefinitions.Add(rowDefinition);
                }

                for (int i = 0; i < function.Parameters.Count; i++)
                {

                    // Even rows use UIHelpers.AlternatingBrush and odd rows Lavender. All three
                    // cells in a row share the brush, so the row reads as one band.
                    var backcolor = (i % 2 == 0) ? UIHelpers.AlternatingBrush : Brushes.Lavender;
                    var tbName = new TextBlock
                    {
                        Padding = new Thickness(5, 2, 0, 0),
                        TextWrapping = TextWrapping.WrapWithOverflow,
                        FontSize = 11,
                        Background = backcolor,
                        Text = function.Parameters[i].Name
                    };

                    Grid.SetRow(tbName, i);
                    Grid.SetColumn(tbName, 0);
                    grid.Children.Add(tbName);

                    // ParameterTypes is read with the same index as Parameters, so the two lists
                    // are taken to be parallel and of at least equal length.
                    var typeName = new TextBlock
                    {
                        FontStyle = FontStyles.Italic,
                        Padding = new Thickness(0, 2, 0, 0),
                        FontSize = 11,
                        Text = (function.ParameterTypes[i].ToString()) ?? "",
                        Background = backcolor
                    };

                    Grid.SetRow(typeName, i);
                    Grid.SetColumn(typeName, 1);
                    grid.Children.Add(typeName);

                    var paramDesc = new TextBlock
                    {
                        Text = function.Parameters[i].Description,
                        TextWrapping = TextWrapping.Wrap,
                        Padding = new Thickness(0, 2, 0, 0),
                        Background = backcolor,
                        FontSize = 11
                    };

                    Grid.SetRow(paramDesc, i);
                    Grid.SetColumn(paramDesc, 2);
                    grid.Children.Add(paramDesc);
                }
            }
        }
        private void HideFunctionHelp()
        {
            FunctionPopUp.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Shows or hides the property side bar. It also switches between the "no properties"
        /// labels and the property and message scroll views, depending on whether the selected tree
        /// item is an Instance. Nothing changes until _appIsInitialized is true.
        /// </summary>
        private void ShowPropertyPane(bool shouldBeVisible)
        {
            if (_appIsInitialized)
            {
                PropertyBarBorder.Visibility = shouldBeVisible ? Visibility.Visible : Visibility.Hidden;
                // The null-conditional makes a missing data context count as "not an instance", so
                // the placeholder labels are shown.
                if (CurrentDataContext?.Type != DataType.Instance)
                {
                    NoPropertiesLabelPart1.Visibility = Visibility.Visible;
                    NoPropertiesLabelPart2.Visibility = Visibility.Visible;
                    MessageScrollViewer.Visibility = Visibility.Collapsed;
                    PropertyScrollViewer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PropertyScrollViewer.Visibility = Visibility.Visible;
                    NoPropertiesLabelPart1.Visibility = Visibility.Collapsed;
                    NoPropertiesLabelPart2.Visibility = Visibility.Collapsed;
                    // The second "no messages" label is collapsed only in the instance branch; the
                    // non-instance branch leaves it as it was.
                    NoMessagesLabelPart2.Visibility = Visibility.Collapsed;
                    MessageScrollViewer.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Adds one rule row to a grid whose row 0 holds the headers, so a zero-based rowIndex goes
        /// to grid row rowIndex + 1. For example, rowIndex 0 lands in grid row 1. The row has two
        /// columns, or three when includeResult adds the latest execution result.
        /// </summary>
        private void PopulateGridRowForRule(Grid grid, ModelRule rule, int rowIndex, bool isCurrent, bool includeResult)
        {
            var colCount = includeResult ? 3 : 2;
            // The current debug rule is painted yellow instead of the alternating band colour, to
            // highlight where stepping stands.
            var backcolor = (rowIndex % 2 == 0) ? UIHelpers.AlternatingBrush : Brushes.Lavender;
            if (isCurrent)
            {
                backcolor = Brushes.Yellow;
            }

            // One filled rectangle per column serves as the cell background. The 0.5 margin leaves
            // thin gaps that look like grid lines. The rectangles are added before the text so the
            // text draws on top.
            for (var i = 0; i < colCount; i++)
            {
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Fill = backcolor,
                    Margin = new Thickness(0.5)
                };

                Grid.SetColumn(rect, i);
                Grid.SetRow(rect, rowIndex + 1);
                grid.Children.Add(rect);
            }

            // Add the 2 or three columns
            var tb = new TextBlock
            {
                Text = rule.Name,
                TextWrapping = TextWrapping.WrapWithOverflow,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(5),
                Foreground = Brushes.Black
            };
            Grid.SetRow(tb, rowIndex + 1);
            Grid.SetColumn(tb, 0);
            grid.Children.Add(tb);
            tb = new TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Text = rule.Text,
                Margin = new Thickness(5),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Black
            };
            Grid.SetRow(tb, rowIndex + 1);
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);

            if (includeResult)
            {
                var resultTextBlock = GetTextBlockForDebugRuleExecution(rule.Name);

                resultTextBlock.Margin = new Thickness(5);
                // The rule is attached as the result cell's DataContext, so handlers on that cell
                // can reach the rule it describes.
                resultTextBlock.DataContext = rule;
                Grid.SetRow(resultTextBlock, rowIndex + 1);
                Grid.SetColumn(resultTextBlock, 2);
                grid.Children.Add(resultTextBlock);
            }
        }

        /// <summary>
        /// Builds the "latest result" cell for a rule from the execution results recorded for the
        /// selected instance of the current model. When there is no instance info or no entry for
        /// this rule name, it shows a black "Not yet run".
        /// </summary>
        private TextBlock GetTextBlockForDebugRuleExecution(string ruleName)
        {
            TextBlock resultTextBlock = null;
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext?.Id, _devTestEnvironment.CurrentModel?.ModelName);
            if (instanceInfo != null && instanceInfo.RuleExecutionResults.ContainsKey(ruleName))
            {
                var status = instanceInfo.RuleExecutionResults[ruleName].Status;
                // Failed evaluations and failed actions put the recorded messages, joined by
                // spaces, into the tooltip. The other statuses repeat the label text as the
                // tooltip, except "Not yet run", which sets none.
                switch (status)
                {
                    case RuleExecutionStatus.ConditionNotMet:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Condition not met"
                        };
                        resultTextBlock.ToolTip = resultTextBlock.Text;
                        break;
                    case RuleExecutionStatus.ConditionNotEvaluated:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Evaluation failed",
                            ToolTip = string.Join(" ", instanceInfo.RuleExecutionResults[ruleName].Messages)
                        };
                        break;
                    case RuleExecutionStatus.ActionFailed:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Action failed",
                            ToolTip = string.Join(" ", instanceInfo.RuleExecutionResults[ruleName].Messages)
                        };
                        break;
                    case RuleExecutionStatus.RuleExecutionCompletedSuccessfully:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Success"
                        };
                        resultTextBlock.ToolTip = resultTextBlock.Text;
                        break;
                    case RuleExecutionStatus.WaitingForResult:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Waiting For result..."
                        };
                        resultTextBlock.ToolTip = resultTextBlock.Text;
                        break;
                    case RuleExecutionStatus.NotYetRun:
                        resultTextBlock = new TextBlock
                        {
                            Text = "Not yet run",
							Foreground = Brushes.Black
						};
						break;

                }
                // Colour follows outcome: success is green, an unmet condition orange, waiting or
                // not yet run black. Every remaining status, which covers the two failures, is
                // bold red.
                if (status == RuleExecutionStatus.RuleExecutionCompletedSuccessfully)
                {
                    resultTextBlock.Foreground = Brushes.Green;
                }
                else if (status == RuleExecutionStatus.ConditionNotMet)
                {
                    resultTextBlock.Foreground = Brushes.Orange;
                }
                else if (status == RuleExecutionStatus.WaitingForResult ||
                         status == RuleExecutionStatus.NotYetRun)
                {
                    resultTextBlock.Foreground = Brushes.Black;
                }
                else
                {
                    resultTextBlock.Foreground = Brushes.Red;
                    resultTextBlock.FontWeight = FontWeights.Bold;
                }
            }
            else
            {
                resultTextBlock = new TextBlock
                {
                    Text = "Not yet run",
                    Foreground = Brushes.Black
                };
            }

            // Wrapping is set here once for every branch, because the cells are created in several
            // places above.
            resultTextBlock.TextWrapping = TextWrapping.Wrap;

            return resultTextBlock;
        }

        /// <summary>
        /// Clears the grid and refills it with the message, timer or simulation rules of the
        /// current model. It uses a header row plus one auto-height row, at least 30 pixels, per
        /// rule. Any early return after the clear leaves the grid empty.
        /// </summary>
        private void PopulateGridWithRules(Grid grid, RuleType ruleType, string timerName = null, bool includeResult = true)
        {
            if (grid == null)
            {
                return;
            }

            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            List<ModelRule> rules = null;
            if (ruleType == RuleType.MessageRule)
            {
                rules = _devTestEnvironment.CurrentModel.MessageRules;
            }
            else if (ruleType == RuleType.TimerRule)
            {
                // Timer rules live on their timer, so without a timer name there is nothing to
                // show. An unknown timer name leaves rules null and also returns.
                if (string.IsNullOrEmpty(timerName))
                {
                    return;
                }
                var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == timerName);
                if (timer != null)
                {
                    rules = timer.Rules;
                }
            }
            else // simulation
            {
                rules = _devTestEnvironment.CurrentModel.SimulationRules;
            }

            if (rules == null || rules.Count == 0)
            {
                return;
            }

            // Add the header row
            for (var i = 0; i <= rules.Count; i++)
            {
                RowDefinition rowDefinition = new()
                {
                    MinHeight = 30,
                    Height = GridLength.Auto,
                };
                grid.RowDefinitions.Add(rowDefinition);
            }

            var colNames = new string[] { "Name", "Rule text" };
            if (includeResult)
            {
                colNames = new string[] { "Name", "Rule text", "Latest Result" };
            }
            UIHelpers.PopulateGridHeaders(grid, colNames); // it's handling the extra column on its own

            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext?.Id, _devTestEnvironment.CurrentModel?.ModelName);

            var rowIdx = 0;
            foreach (var rule in rules)
            {
                // DebugRuleIndex is compared with the zero-based rule position. A null
                // instanceInfo gives false, so no row is highlighted. For example, index 2
                // highlights the third rule, which sits in grid row 3.
                var isCurrent = instanceInfo?.DebugRuleIndex == rowIdx;   // highlight the row as the current rule
                PopulateGridRowForRule(grid, rule, rowIdx, isCurrent, includeResult);
                rowIdx++;
            }
        }

        /// <summary>
        /// Shows the live values of one twin instance: first each instance property, then one row
        /// per event list defined on the model. If the twin is not found, the grid is left exactly
        /// as it was, not cleared.
        /// </summary>
        private void PopulateGridWithInstanceProperties(Grid grid, TreeDataContext context, string modelName)
        {
            RuleBasedTwinModel twin = _devTestEnvironment.GetTwinInstance(context?.Id, modelName);

            if (twin != null)
            {
                Dictionary<string, ModelPropertyObject> properties = twin.InstanceProperties;
                Dictionary<string, List<RulesEngineEvent>> eventMap = twin.EventLists;
                grid.Children.Clear();
                grid.RowDefinitions.Clear();

                RulesEngineModel rulesEngineModel = _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == modelName);
                // A model not found by name counts as zero event lists, so only property rows are
                // laid out.
                int eventLists = rulesEngineModel != null ? rulesEngineModel.EventListDefinitions.Count : 0;

                // Add the header row
                for (var i = 0; i <= properties.Count + eventLists; i++)
                {
                    RowDefinition rowDefinition = new()
                    {
                        Height = new GridLength(25)
                    };
                    grid.RowDefinitions.Add(rowDefinition);
                }

                // Add the 3 headers
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Name", "Type", "Value" });

                // Add the rows of data
               
                var rowIdx = 0;
                // Updated properties are looked up with CurrentDataContext.Id, not with the
                // context argument. A property whose name is in that set is drawn highlighted.
                var updates = _devTestEnvironment.GetInstanceInfo(CurrentDataContext.Id, modelName).UpdatedProperties;
                // Create rows for instance properties first
                foreach (KeyValuePair<string, ModelPropertyObject> kvp in properties)
                {
                    ModelPropertyObject modelPropertyObject = kvp.Value;
                    // The ModelProperty carries the name and type and is passed as the row's
                    // object. The value itself goes only into the data array.
                    ModelProperty modelProperty = new()
                    {
                        Name = kvp.Key,
                        Type = modelPropertyObject.Type,
                    };
                    var isCurrent = updates.Contains(kvp.Key);
                    object[] data = new object[] {kvp.Key, modelPropertyObject.Type, modelPropertyObject.Value};
                    UIHelpers.PopulateGridRowForObjectArray(grid, data, modelProperty, rowIdx, rowIdx, false, isCurrent);
                    rowIdx++;
                }

                if (rulesEngineModel?.EventListDefinitions.Count > 0)
                {
                    // Create rows for instance event lists
                    foreach (EventListDefinition eventListDefinition in rulesEngineModel.EventListDefinitions)
                    {
                        // Create a "dummy" object that will have the event list
                        List<RulesEngineEvent> prop = new List<RulesEngineEvent>();
                        object[] data;
                        // A defined list with no events recorded yet shows a placeholder and
                        // passes an empty list. Otherwise the row shows the event count, for
                        // example "(3) Click to open...", and passes the actual list as the row's
                        // object.
                        if (!eventMap.ContainsKey(eventListDefinition.Name))
                        {
                            data = new object[] { eventListDefinition.Name, "Collection", "No events yet" };
                        }
                        else
                        {
                            prop = eventMap[eventListDefinition.Name];
                            data = new object[] { eventListDefinition.Name, "Collection", $"({prop.Count}) Click to open..." };
                        }
                      
                        UIHelpers.PopulateGridRowForObjectArray(grid, data, prop, rowIdx, rowIdx, false, false);
                        rowIdx++;
                        
                    }
                }
            }
        }

        /// <summary>
        /// Shows the model's property definitions as a read-only table, with columns that depend on
        /// the data type. Both placeholder labels are hidden first. SummaryViewLabel is shown again
        /// only when there is nothing to list.
        /// </summary>
        private void PopulateGridWithSummaryProperties(Grid grid, DataType dataType)
        {
            SummaryViewLabel.Visibility = Visibility.Hidden;
            RuleSummaryViewLabel.Visibility = Visibility.Hidden;
            List<ModelProperty> props = new List<ModelProperty>();
            switch (dataType)
            {
                case DataType.InstanceProperty:
                    // Instance and incoming properties use the model's own lists. The
                    // MessageProperty case copies the incoming properties into the new list
                    // instead.
                    props = _devTestEnvironment.CurrentModel.InstanceProperties;
                    break;
                case DataType.IncomingProperty:
                    props = _devTestEnvironment.CurrentModel.MessageProperties.Incoming;
                    break;
                case DataType.MessageProperty:
                    props.AddRange(_devTestEnvironment.CurrentModel.MessageProperties.Incoming);
                    break;
            }

            // Data types not handled in the switch leave the list empty. This takes the same early
            // return, before the grid is cleared.
            if (props.Count == 0)
            {
                SummaryViewLabel.Visibility = Visibility.Visible;
                return;
            }

            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            // Add the header row
            for (var i = 0; i <= props.Count; i++)
            {
                RowDefinition rowDefinition = new()
                {
                    Height = new GridLength(25)
                };
                grid.RowDefinitions.Add(rowDefinition);
            }
            if (dataType == DataType.InstanceProperty)
            {
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Name", "Type", "Initial Value", "Spike Detection", "Trend Detection" });
            }
            else if (dataType == DataType.MessageProperty)
            {
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Message Type", "Name", "Type" });
            }
            else
            {
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Name", "Type" });
            }
            var rowIdx = 0;
            foreach (ModelProperty prop in props)
            {
                if (dataType == DataType.InstanceProperty)
                {
                    // A null initial value is shown as an empty string rather than passed through
                    // as null.
                    var initialValue = prop.InitialValue == null ? string.Empty : prop.InitialValue.ToString();
                    object[] data = new object[] 
                        {prop.Name, prop.Type, 
                        initialValue, 
                        _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Any(d => d.PropertyName == prop.Name && d.SpikeDetectionEnabled) ? "Enabled": "Not configured", 
                        _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Any(d => d.PropertyName == prop.Name && d.TrendDetectionEnabled) ? "Enabled": "Not configured" 
                    };

                    UIHelpers.PopulateGridRowForObjectArray(grid, data, null, rowIdx, rowIdx, false, false);
                }
                else if (dataType == DataType.MessageProperty)
                {
                    // Every row in this view is labelled "Incoming", because only incoming message
                    // properties are collected above.
                    object[] data = new object[] { "Incoming", prop.Name, prop.Type };
                    UIHelpers.PopulateGridRowForObjectArray(grid, data, null, rowIdx, rowIdx, false, false);
                }
                else
                {
                    object[] data = new object[] { prop.Name, prop.Type };
                    UIHelpers.PopulateGridRowForObjectArray(grid, data, null, rowIdx, rowIdx, false, false);
                }
                rowIdx++;
            }
        }

        private void HandleModelNameView(TreeDataContext context)
        {
            // Copies the current model's name into the editable name box.
            ModelNameTextBox.Text = _devTestEnvironment.CurrentModel.ModelName;
        }
        private void HandlePersistenceView()
        {
            // Loads the model's persistence flag and its Azure Digital Twins model name into the
            // persistence view controls.
            PersistenceCheckBox.IsChecked = _devTestEnvironment.CurrentModel.EnablePersistence;
            ADTTextBox.Text = _devTestEnvironment.CurrentModel.AzureDigitalTwinModelName;
        }

        /// <summary>
        /// Decodes a tree item Id into the owning list name, the rule name and the rule kind.
        /// "__timer__Alarms///HighTemp" gives ("Alarms", "HighTemp", TimerRule).
        /// "__simulation__Warmup" gives ("", "Warmup", SimulationRule). Any other Id is a message
        /// rule whose whole Id is the name. A null Id throws at ToLower.
        /// </summary>
        private (string listName, string ruleName, RuleType ruleType) GetCurrentRuleName(string contextId)
        {
            const string timerPrefix = "__timer__";
            const string separator = "///";
            const string simulationPrefix = "__simulation__";
            string baseRuleName = null;
            string prefix = null;    // prefix keeps the list name that the timer is being executed against
            RuleType ruleType = RuleType.MessageRule;
            // The prefix test ignores case by lower-casing the Id. The substrings below are then
            // cut from the original Id, so names keep their case.
            if (contextId.ToLower().StartsWith(timerPrefix)) // a timer rule. The next text is the owning list name
            {
                ruleType = RuleType.TimerRule;
                var separatorIdx = contextId.IndexOf(separator);
                // A timer Id without the separator shows an error box and returns null names. The
                // TimerRule kind is still returned, so callers must handle null names.
                if (separatorIdx == -1)
                {
                    System.Windows.MessageBox.Show($"An error occurred while retrieving information about this rule.");
                    return (null, null, ruleType);
                }
                // The list name is the text between the timer prefix and the first separator. The
                // rule name is everything after that separator.
                prefix = contextId.Substring(timerPrefix.Length, separatorIdx - timerPrefix.Length);
                baseRuleName = contextId.Substring(separatorIdx + separator.Length);
            }
            else if (contextId.ToLower().StartsWith(simulationPrefix))
            {
                ruleType = RuleType.SimulationRule;
                prefix = string.Empty;
                baseRuleName = contextId.Substring(simulationPrefix.Length);
            }
            else
            {
                ruleType = RuleType.MessageRule;
                prefix = string.Empty;
                baseRuleName = contextId;
            }
            return (prefix, baseRuleName, ruleType);
        }
    }
}
