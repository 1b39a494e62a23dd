/*
 * Handles the model development window's actions for alert providers, timers, anomaly detection
 * settings, HTML export, zip packaging, and stepping a single instance through simulation rules.
 * Most handlers read the tree selection in CurrentDataContext, whose Id is "__AddNewItemToTree__"
 * for an item not yet saved. They change the lists of _devTestEnvironment.CurrentModel, then
 * rebuild the tree with InitializeTreeViewFromModel and reselect a node so the tree matches the
 * model. Single-model simulation follows a set order: GoToNextStepSingleModelSimulation starts the
 * manager or advances one time step and resets each simulation rule to NotYetRun.
 * RunAllRulesSimulationButton_Click then runs every simulation rule through _simulationProcessor
 * and leaves only the next-step button enabled. The help handlers only build paragraphs for a
 * modal HelpWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Reflection;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using CsvHelper;
using System.Text;
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.Common;
using System.Threading.Tasks;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using System.IO.Compression;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// This is the main window for the model development tool
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Alert Providers 

        /// <summary>
        /// Removes the alert provider selected in the tree from the model and returns the tree
        /// selection to the providers header.
        /// </summary>
        private void RemoveAlertProviderButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDataContext.Type == DataType.AlertProvider)
            {
                // The placeholder node for a new item has no model entry, so there is nothing to
                // remove.
                if (CurrentDataContext.Id != "__AddNewItemToTree__")
                {
                    // Names are compared with ==, so the lookup is case-sensitive, and with
                    // duplicate names only the first match is removed.
                    AlertProviderDefinition alertProviderDef = _devTestEnvironment.CurrentModel.AlertProviders.Where(c => c.Name == CurrentDataContext.Id).FirstOrDefault();
                    if (alertProviderDef == null)
                    {
                        MessageBox.Show("An error occurred while retrieving information about " + CurrentDataContext.Id);
                    }
                    else
                    {
                        _devTestEnvironment.CurrentModel.AlertProviders.Remove(alertProviderDef);
                        // Rebuilding the tree drops the removed node, and the header is selected
                        // because the old selection no longer exists.
                        InitializeTreeViewFromModel(true);
                        SelectItemInTreeView(ModelTreeView, AlertProviderNodeHeader);
                    }
                }
                // The environment keeps its own lookup keyed by provider name, and rebuilding it
                // from the model list keeps the two in step. ToDictionary throws if two providers
                // share a name.
                _devTestEnvironment.AlertProviders = _devTestEnvironment.CurrentModel.AlertProviders.ToDictionary(p => p.Name);
            }

            LogStatus("The provider was successfully removed.", true);
        }
        #endregion

        /// <summary>
        /// Writes an HTML summary of the current model to a file the user picks, after reporting
        /// any validation errors.
        /// </summary>
        private void ExportFile_Click(object sender, RoutedEventArgs e)
        {
            string fileToSave = null;

            // ensure model can be saved
            var validationErrors = ExecutionHelper.ValidateModel(_devTestEnvironment.CurrentModel);
            // Invalid rules only produce a warning here, and the export still goes ahead.
            if (validationErrors.Count > 0)
            {
                var sb = new StringBuilder();
                int i = 1;
                foreach (var error in validationErrors)
                {
                    // Builds a numbered list, so two errors give "1. RuleA: at position 5, ..."
                    // followed by "2. ...".
                    sb.AppendLine($"{i}. {error.RuleName}: at position {error.Position}, {error.ErrorMessage}");
                    i++;
                }
                MessageBox.Show("The model contains invalid rules. It will be saved to allow saving progress, but this model cannot be deployed as is." +
                    "\n\n" + sb.ToString(), "Invalid model");
            }

            if (string.IsNullOrEmpty(fileToSave))
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "Model Summary File (*.html)|*.html";

                // ShowDialog returns bool?, so comparing with true treats both cancel (false) and
                // null as no file chosen.
                if (dialog.ShowDialog() == true)
                {
                    fileToSave = dialog.FileName;
                }
            }

            // When the dialog is cancelled, fileToSave stays null and nothing is written.
            if (!string.IsNullOrEmpty(fileToSave))
            {
                HtmlExporter.SaveModelAsHtml(_devTestEnvironment.CurrentModel, fileToSave);
            }
        }

        /// <summary>
        /// Shows the anomaly detection panel only when the selected property type is "Number". The
        /// comparison ignores case, so "number" also matches.
        /// </summary>
        private void PropertyTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (string.Compare(PropertyTypeCombo.SelectedItem.ToString(), "Number", true) == 0)
            {
                AnomalyDetectionPanel.Visibility = Visibility.Visible;
            }
            else
            {
                AnomalyDetectionPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds fixed help text about per-provider severity strings and shows it in a modal
        /// HelpWindow. The "&lt;BR&gt;" markers are passed to the window unchanged.
        /// </summary>
        private void SeverityHelpButton_Click(object sender, RoutedEventArgs e)
        {
            List<TextParagraph> paragraphs = new List<TextParagraph>();

            paragraphs.Add(new TextParagraph { Text = $"The severity field indicates the level of severity for a given alert. Each alert provider system uses different values to express severity. Please refer to the sections below to find the appropriate severity string to enter for the desired behavior using your provider of choice." });

            paragraphs.Add(new TextParagraph
            {
                Title = "Splunk On-Call",
                Text = $"According to the Splunk On-Call documentation, the following values are acceptable: <BR>  - \"CRITICAL\": Triggers an incident, <BR>  - \"WARNING\": May trigger an incident, depending on your Splunk settings, <BR>  - \"INFO\": Creates a timeline event but does not trigger an incident"
            });

            paragraphs.Add(new TextParagraph
            {
                Title = "PagerDuty",
                Text = $"According to the PagerDuty documentation, supported values for severity are: <BR>  - \"critical\",<BR>  - \"error\",<BR>  - \"warning\",<BR>  -  \"info\""
            });

            paragraphs.Add(new TextParagraph
            {
                Title = "Slack",
                Text = $"Slack does not enforce specific values for severity. Feel free to use any wording to express severity. This will be displayed the alert message shown in your Slack channel."
            });

            var dlg = new HelpWindow(550, 555, "Severity", "Alert provider settings", paragraphs);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Explains how spike detection adds timestamped events to an event list, and closes with a
        /// sample rule shown in code style.
        /// </summary>
        private void AnomalyEventListHelpButton_Click(object sender, RoutedEventArgs e)
        {
            List<TextParagraph> paragraphs = new List<TextParagraph>();

            paragraphs.Add(new TextParagraph { Text = $"When you select to add an event to an event list, the system will automatically create an event list to track your property spikes over time." });

            paragraphs.Add(new TextParagraph
            {
                Text = $"Every time a spike is detected, a new event with the timestamp of the spike will be added to the event list. You can then use aggregators and other functions from within your rules to track events or take specific actions."
            });

            paragraphs.Add(new TextParagraph
            {
                Title = "Example",
                Text = $"For instance, you could decide that a single isolated spike is acceptable but that you should trigger an alert if more than 2 occur within 1 minute. To accomplish that, after you selected to add events to a collection named \"SpikeEvents-Temp\", you could create a rule like this:"
            });

            paragraphs.Add(new TextParagraph
            {
                Text = $"IF LAST_COUNT_EVENTS(\"SpikeEvents-Temp\", \"PT1M\") > 2 THEN SEND_ALERT(\"AlertProvider1\", \"CRITICAL\", \"Multiple spikes\", \"...\")", Style = TextStyle.Code
            });

            var dlg = new HelpWindow(385, 950, EventListNodeHeader, "Leverage spike detection results in rules", paragraphs);
            dlg.ShowDialog();
        }

        private void TrendSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Opens the anomaly detection dialog for the property being edited and keeps the confirmed
        /// definition.
        /// </summary>
        private void AnomalyDetectionConfig_Click(object sender, RoutedEventArgs e)
        {
            PropertyAnomalyDetectionDefinition definition = null;
            // A new property has no tree Id yet, so its name comes from the text box.
            string propertyName = CurrentDataContext.Id == "__AddNewItemToTree__" ? PropertyNameTextBox.Text : CurrentDataContext.Id;
            if (string.IsNullOrEmpty(propertyName))
            {
                MessageBox.Show("The property name must be provided to configure anomaly detection", "Missing property name");
                return;
            }
            // Definitions are keyed by the full name. Properties other than instance properties
            // get the "Incoming." prefix, for example "Temp" becomes "Incoming.Temp".
            string fullPropertyName = (CurrentDataContext.Type == DataType.InstanceProperty) ? propertyName : "Incoming." + propertyName;

            // The dialog starts from _currentAnomalyDetectionDefinition, the definition currently
            // shown for the property being edited.
            AnomalyDetectionWindow anomalyDetectionDialog = new AnomalyDetectionWindow(_currentAnomalyDetectionDefinition, fullPropertyName, _devTestEnvironment.CurrentModel);
            
            // The definition comes back through the out parameter and is used only when the dialog
            // returns true.
            bool? newSetting = anomalyDetectionDialog.ShowDialog(out definition);

            if (newSetting == true)
            {
                // The confirmed result is stored and shown even when it is null, but the model is
                // changed only for a non-null definition of a saved property.
                _currentAnomalyDetectionDefinition = definition;
                PopulateAnomalyDetectionGrid(_currentAnomalyDetectionDefinition);
                // For a property that is not saved yet, the definition is only kept in
                // _currentAnomalyDetectionDefinition and is not added to the model here.
                if (CurrentDataContext.Id != "__AddNewItemToTree__" && definition != null)
                {
                    // An existing definition for the same full property name is replaced rather
                    // than duplicated, so this path keeps at most one definition per name.
                    var oldDefinition = _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Where(d => d.PropertyName == fullPropertyName).FirstOrDefault();
                    if (oldDefinition != null)
                    {
                        _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Remove(oldDefinition);
                    }

                    _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Add(definition);
                    // The data collections this definition relies on are created only after it has
                    // been added to the model.
                    CreateDataCollectionsForAnomalyDetection(definition);
                }
            }
        }

        /// <summary>
        /// Builds a zip containing the model JSON and the file of each data collection anomaly
        /// detection definition.
        /// </summary>
        private void PackageModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses a fixed staging folder under the user's roaming application data.
                string tempFilesDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldaTor_Software\\RuleBasedModels\\TEMP");
                

                // The folder is deleted first so the zip holds only files written in this run,
                // with no leftovers from an earlier package.
                if (System.IO.Directory.Exists(tempFilesDir))
                {
                    System.IO.Directory.Delete(tempFilesDir, true);
                }

                System.IO.Directory.CreateDirectory(tempFilesDir);

                // The file name includes the model name, so a model named "Pump" gives
                // "ModelDefinition-Pump.json".
                string modelFile = System.IO.Path.Combine(tempFilesDir, "ModelDefinition-" + _devTestEnvironment.CurrentModel.ModelName + ".json");
                // A copy for the package: later saves keep going to the model's own file.
                SaveModelToFile(modelFile, false);

                if (_devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions != null && _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.Count > 0)
                {
                    foreach (var definition in _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions)
                    {
                        // Definition files are read from the default repository. A missing file
                        // makes File.Copy throw, and the catch below then shows a message and no
                        // zip is produced.
                        string originalFile = System.IO.Path.Combine(SerializationHelper.DefaultRepositoryForDefinitionFiles, definition.FileName);
                        string temporaryFile = System.IO.Path.Combine(tempFilesDir, definition.FileName);
                        File.Copy(originalFile, temporaryFile, true);
                    }
                }

                string fileToSave = null;
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "Packaged Model File (*.zip)|*.zip";

                if (dialog.ShowDialog() == true)
                {
                    fileToSave = dialog.FileName;
                }

                if (!string.IsNullOrEmpty(fileToSave))
                {
                    // ZipFile.CreateFromDirectory throws if the destination file exists, so a file
                    // the user chose to overwrite is deleted first.
                    if (System.IO.File.Exists(fileToSave))
                    {
                        System.IO.File.Delete(fileToSave);
                    }
                    ZipFile.CreateFromDirectory(tempFilesDir, fileToSave);
                }
            }
            catch (Exception ex)
            {
                // A failure while creating folders, saving, copying or zipping ends here. The
                // staging folder may be left with some files in it.
                MessageBox.Show("Model could not be packaged: " + ex.Message, "Package not produced");
            }
        }

        /// <summary>
        /// Opens the ML configuration wizard for the data collection named in the text box and
        /// stores or updates the definition it returns.
        /// </summary>
        private void ConfigureDataCollectionAnomalyDetectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The columns are the selected property names in sorted order with "Anomaly" added
            // last, so {"Temp","Flow"} gives Flow, Temp, Anomaly.
            List<string> csvColumns = new List<string>(_currentSelectedProperties.OrderBy(p => p));
            csvColumns.Add("Anomaly");
            // Matches the collection name ignoring case, and the first match is the one edited.
            var existing = _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.Where(d => string.Compare(d.DataCollectionName, DataCollectionNameTextBox.Text, true) == 0).FirstOrDefault();
            MLConfigWizard wizard = new MLConfigWizard(_devTestEnvironment.CurrentModel, DataCollectionNameTextBox.Text, csvColumns, existing);
            DataCollectionAnomalyDetectionDefinition newConfig;
            bool? confirmed = wizard.ShowDialog(out newConfig);

            if (confirmed == true)
            {
                // An existing definition is updated field by field, so the object stays the same
                // one in the model list. Its DataCollectionName is not copied from the wizard
                // result.
                if (existing != null)
                {
                    existing.AlertProviderName = newConfig.AlertProviderName;
                    existing.ColumnMappings = newConfig.ColumnMappings;
                    existing.EventListName = newConfig.EventListName;
                    existing.IntervalInSeconds = newConfig.IntervalInSeconds;
                    existing.Severity = newConfig.Severity;
                    existing.FileName = newConfig.FileName;
                }
                else
                {
                    _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.Add(newConfig);
                }

                // Refreshes the preview to the configured state with the new provider and event
                // list.
                PopulateAnomalyDetectionGridForDataCollectionPreview(true, newConfig.AlertProviderName, newConfig.EventListName);
            }
        }

        /// <summary>
        /// Removes every anomaly detection definition whose collection name matches the text box,
        /// ignoring case.
        /// </summary>
        private void RemoveDataCollectionAnomalyDetectionButton_Click(object sender, RoutedEventArgs e)
        {
            var dataCollectionName = DataCollectionNameTextBox.Text;
            if (_devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.Any(d => string.Compare(d.DataCollectionName, dataCollectionName, true) == 0))
            {
                _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.RemoveAll(d => string.Compare(d.DataCollectionName, dataCollectionName, true) == 0);
            }
            // Refreshes the preview with the flag off and no provider or event list.
            PopulateAnomalyDetectionGridForDataCollectionPreview(false, null, null);
        }

        /// <summary>
        /// Creates or updates a timer from the form fields, but only when a timer node is selected
        /// and ValidateTimerInputs passes.
        /// </summary>
        private void AddOrUpdateTimer_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDataContext.Type == DataType.TimerNode && ValidateTimerInputs())
            {
                RulesEngineTimer timer = null;
                if (CurrentDataContext.Id != "__AddNewItemToTree__")
                {
                    timer = _devTestEnvironment.CurrentModel.Timers.Where(t => t.Name == CurrentDataContext.Id).FirstOrDefault();
                    if (timer == null)
                    {
                        MessageBox.Show("An error occurred while retrieving information about " + CurrentDataContext.Id);
                        return;
                    }
                }
                else
                {
                    // The new timer is added to the model before its fields are set. Because it is
                    // the same object, the assignments below also fill the model entry.
                    timer = new RulesEngineTimer();
                    _devTestEnvironment.CurrentModel.Timers.Add(timer);
                }

                timer.Name = TimerNameTextBox.Text;
                // int.Parse cannot fail here, because ValidateTimerInputs already ran TryParse on
                // the same text.
                timer.IntervalInSeconds = int.Parse(TimerIntervalTextBox.Text);
                // The combo value's text must match a TimerType member name, and this Enum.Parse
                // overload is case-sensitive.
                timer.TimerType = (TimerType)Enum.Parse(typeof(TimerType), TimerTypeComboBox.SelectedValue.ToString());
                timer.AutoStart = TimerAutoStartCheckBox.IsChecked == true;
                InitializeTreeViewFromModel(true);
                // Reselects the timer by its name from the text box, which may differ from the
                // name it had before.
                SelectItemInTreeView(ModelTreeView, timer.Name);
            }

            LogStatus("The timer was successfully updated.", true);
        }

        /// <summary>
        /// Removes the selected saved timer from the model, matched by exact name, and returns the
        /// selection to the timers root.
        /// </summary>
        private void RemoveTimerButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentDataContext.Type == DataType.TimerNode && CurrentDataContext.Id != "__AddNewItemToTree__")
            {
                var timerDefinition = _devTestEnvironment.CurrentModel.Timers.Where(t => t.Name == CurrentDataContext.Id).FirstOrDefault();
                if (timerDefinition == null)
                {
                    MessageBox.Show("An error occurred while retrieving information about " + CurrentDataContext.Id);
                }
                else
                {
                    _devTestEnvironment.CurrentModel.Timers.Remove(timerDefinition);
                    InitializeTreeViewFromModel(true);
                    SelectItemInTreeView(ModelTreeView, TimersRootNodeHeader);
                }
            }

            LogStatus("The timer was successfully removed.", true);
        }

        /// <summary>
        /// Checks in order that the name is non-empty, the interval parses as an int and a type is
        /// selected. It shows a message for the first failure and returns false.
        /// </summary>
        private bool ValidateTimerInputs()
        {
            if(string.IsNullOrEmpty(TimerNameTextBox.Text))
            {
                MessageBox.Show("A timer must be named. Please make sure that the name is unique and not empty.");
                return false;
            }

            if (string.IsNullOrEmpty(TimerIntervalTextBox.Text) ||
                !int.TryParse(TimerIntervalTextBox.Text, out int interval))
            {
                MessageBox.Show("The interval must be an integer number.");
                return false;
            }

            if(TimerTypeComboBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a type of timer.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refills the timer debug grid with the timer rules of the chosen timer, and clears the
        /// properties label when the combo has no items.
        /// </summary>
        private void TimerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PopulateGridWithRules(TimerDebugRuleExecutionGrid, Common.DataModel.RuleType.TimerRule, TimerComboBox.SelectedItem as string, true);
            if (TimerComboBox.Items.Count > 0)
            {
                TimerPropertiesLabel.Content = GetTimerPropertyLabel();
            }
            else
            {
                TimerPropertiesLabel.Content = string.Empty;
            }
        }

        /// <summary>
        /// Any switch between test tabs ends the current debug session.
        /// </summary>
        private void TestTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StopDebugMode();
        }

        /// <summary>
        /// Starts debug mode for the timer chosen in the UI, passing its rule names in their list
        /// order.
        /// </summary>
        private void StartTimerDebugMessageButton_Click(object sender, RoutedEventArgs e)
        {
            if (TimerComboBox.SelectedItem == null || _devTestEnvironment.CurrentModel.Timers.Count == 0)
            {
                MessageBox.Show("Please select a timer before starting execution. \r\n\r\n" +
                    "If you have no timers defined, you need to add one to your model before testing it.", "Select a timer");
                return;
            }

            // The name from the UI is matched with ==, and if no timer matches, the handler does
            // nothing.
            var timerDefinition = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == GetTimerInfoFromUI());
            if (timerDefinition != null)
            {
                if (timerDefinition.Rules.Count == 0)
                {
                    MessageBox.Show("The selected timer should have at least one rule in order to test it. \r\n\r\n" +
                        "If you have no timers defined, you need to add one to your model before testing it.", "No rules defined");
                    return;
                }

                StartDebugMode(true, timerDefinition.Rules.Select(r => r.Name).ToList());
            }
        }

        #region Simulation Regarding Single Models

        /// <summary>
        /// Copies the chosen date and time into the simulation manager's start time. Nothing
        /// changes when no date is picked.
        /// </summary>
        private void UpdateSingleModelSimulationDate()
        {
            if (SingleModelStartTimePicker.SelectedDate.HasValue)
            {
                DateTime date = SingleModelStartTimePicker.SelectedDate.Value;
                string time = SingleModelStartTimeCB.SelectedItem?.ToString();
                // The time is expected as "HH:mm", so "14:30" gives hour 14, minute 30 and seconds
                // 0. int.Parse throws on non-numeric parts.
                string[] timeParts = time?.Split(':');
                if (timeParts != null && timeParts.Length == 2)
                {
                    // Uses the local offset of the current moment, not the offset at the chosen
                    // date.
                    DateTimeOffset startTime = new DateTimeOffset(date.Year, date.Month, date.Day, int.Parse(timeParts[0]), int.Parse(timeParts[1]), 0, DateTimeOffset.Now.Offset);
                    _devTestEnvironment.SingleModelSimulationManager.StartTime = startTime;
                }
                else
                {
                    // Without a two-part time, the start is built from the picker's DateTime as it
                    // is.
                    _devTestEnvironment.SingleModelSimulationManager.StartTime = new DateTimeOffset(date);
                }
            }
        }

        /// <summary>
        /// Requires a selected instance and at least one simulation rule. It either starts the
        /// simulation or advances one time step.
        /// </summary>
        private void GoToNextStepSingleModelSimulation(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = InstanceTreeView.SelectedItem as TreeViewItem;
            TreeDataContext data = item?.DataContext as TreeDataContext;
            if (item == null || data == null ||
                data.Type == DataType.InstancesRoot)
            {
                // User may have selected a different tree item
                MessageBox.Show("In order to test simulation rules, you need to select an existing instance.", "Error");
                return;
            }

            // The tree item's header is used as the instance id, and a header that is not a string
            // gives null.
            string instanceId = item.Header as string;
            if (string.IsNullOrEmpty(instanceId))
            {
                MessageBox.Show("In order to test simulation rules, you need to select an existing instance.", "Error");
                return;
            }

            if (_devTestEnvironment.CurrentModel.SimulationRules.Count == 0)
            {
                MessageBox.Show("In order to run simulations, you need to define simulation rules.", "Error");
                return;
            }

            try
            {
                // The first click reads the increment and starts the simulation, and later clicks
                // only advance the time.
                if (_devTestEnvironment.SingleModelSimulationManager.SimulationStatus == SimulationStatus.NotStarted)
                {
                    if (!int.TryParse(SimulationIncrementTB.Text, out int increment))
                    {
                        MessageBox.Show("The simulation increment must be an integer number.", "Error");
                        return;
                    }
                    RunAllRulesSimulationButton.IsEnabled = true;
                    RunNextRuleSimulationButton.IsEnabled = true;
                    // The increment is in milliseconds, so "1000" gives one-second steps. It must
                    // be set before StartSimulation.
                    _devTestEnvironment.SingleModelSimulationManager.TimeStepDurationInMilliseconds = increment;
                    _devTestEnvironment.SingleModelSimulationManager.StartSimulation(CurrentDataContext);
                }
                else
                {
                    _devTestEnvironment.SingleModelSimulationManager.RunNextSimulationStep(CurrentDataContext);
                }
            }
            catch (SimulationOverException se)
            {
                _devTestEnvironment.SimulationManager.SimulationStatus = SimulationStatus.SimulationOver;
                MessageBox.Show("The simulation is over.\r\n\r\n" + se.Message, "Information");
            }

            // Update display
            SimulationCurrentTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetCurrentTimeAsString();
            SimulationNextTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetNextTimeAsString();
            // Disabling next-step until the rules have run enforces the order: advance time, then
            // run rules, then advance again.
            GoToNextStepSimulationButton.IsEnabled = false;
            RunAllRulesSimulationButton.IsEnabled = true;
            RunNextRuleSimulationButton.IsEnabled = true;

            // Every simulation rule goes back to NotYetRun for the new time step.
            ResetExecutionResults(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.SimulationRules.Select(r => r.Name).ToList());
        }

        /// <summary>
        /// Gives the instance a fresh result dictionary with a NotYetRun entry per rule name and
        /// sets DebugRuleIndex to -1. An unknown instance is left alone.
        /// </summary>
        private void ResetExecutionResults(string instanceId, List<string> ruleNames)
        {
            InstanceInfo instanceInfo = _devTestEnvironment.GetInstanceInfo(instanceId, _devTestEnvironment.CurrentModel.ModelName);
            if (instanceInfo != null)
            {
                // A new dictionary is used so that results for names not in ruleNames are dropped
                // as well.
                instanceInfo.RuleExecutionResults = new Dictionary<string, RuleExecutionResult>();
                foreach (var name in ruleNames)
                {
                    instanceInfo.RuleExecutionResults[name] = new RuleExecutionResult { RuleName = name, Messages = new List<string>(), Status = RuleExecutionStatus.NotYetRun };
                }

                instanceInfo.DebugRuleIndex = -1;
            }
        }

        /// <summary>
        /// Runs every simulation rule in list order on the selected instance and refreshes the tree
        /// and grids after each rule.
        /// </summary>
        private async void RunAllRulesSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            string instanceName = CurrentDataContext.Id;
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(instanceName, _devTestEnvironment.CurrentModel.ModelName);
            if (instanceInfo == null)
            {
                // Because this handler is async void, the exception goes to the dispatcher rather
                // than to a caller.
                throw new Exception("Could not find instance info for " + instanceName);
            }

            var instance = instanceInfo.Instance;
            var debuggingContext = instanceInfo.ProcessingContext;

            // The lambda captures i, but each Task.Run is awaited before i changes, so each call
            // sees the index of its own rule.
            for (int i = 0; i < _devTestEnvironment.CurrentModel.SimulationRules.Count; i++)
            {
                var currentRule = _devTestEnvironment.CurrentModel.SimulationRules[i];

                // Reset debug info for this rule in case if it has been stepped through on a previous run
                instanceInfo.RuleExecutionResults[currentRule.Name] = new RuleExecutionResult { Status = RuleExecutionStatus.WaitingForResult };

                SwitchViewToModelTreeContext(CurrentDataContext);
                // Selects the rule's node so the user can see which rule is running.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SelectItemInTreeView(ModelTreeView, currentRule.Name);
                }));

                // Since the rule may alter the instance, do this on another thread so the UI can be updated.
                (bool executed, int index, RuleExecutionResult executionResult) = await Task.Run(() => 
                {
                    try
                    {
                        // The same step as RunNextRuleSimulationButton_Click: the first rule starts
                        // a new pass over the simulation rules, each later call runs the next one.
                        return _simulationProcessor.ExecuteNextRule(instance, debuggingContext, i == 0);
                    }
                    catch (Exception ex)
                    {
                        // Wraps the failure with the model and rule names. It leaves the handler
                        // through the await, so the later rules do not run.
                        throw new VisibleException("An error occurred during a simulated rule execution for instance " + 
                            _devTestEnvironment.CurrentModel.ModelName + ", rule: "+ currentRule.Name + ": " + ex.Message, ex.InnerException);
                    }
                });
            
                // A rule can remove the instance, and then its info and processing context are
                // gone.
                if(_devTestEnvironment.GetInstanceInfo(instance.Id, _devTestEnvironment.CurrentModel.ModelName) == null)
                {
                    // The rule evaluated returned null and the instance as well as this execution context
                    // are no longer valid.
                    InitializeTreeViewFromModel(true);
                    SelectRoot(InstanceTreeView);
                    instanceInfo = null;
                    // Setting i to Count ends the loop after this pass, while the view updates
                    // below still run once.
                    i = _devTestEnvironment.CurrentModel.SimulationRules.Count; // Exit out of this loop
                }
                else
                {
                    // Make sure we track property changes for debugging
                    instanceInfo.UpdatePropertyInfo();
                    // The result from ExecuteNextRule replaces the WaitingForResult placeholder set
                    // at the top of the loop.
                    instanceInfo.RuleExecutionResults[currentRule.Name] = executionResult;
                    // DebugRuleIndex then counts the rules run so far, so after the rule at index
                    // 2 it is 3.
                    instanceInfo.DebugRuleIndex = i + 1;
                    PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, _devTestEnvironment.CurrentModel.ModelName);
                    InitializeTreeViewFromModel(true);
                    SelectItemInTreeView(InstanceTreeView, instanceName);
                }

                SwitchViewToModelTreeContext(CurrentDataContext);
                PopulateGridWithSendToSourceMessages();
            }

            // Only an instance that still exists is handed back to the simulation manager.
            if (instanceInfo != null)
            {
                // Check if rules should be resumed
                _devTestEnvironment.SingleModelSimulationManager.ProcessSelectedInstance(instanceName);
            }

            // All rules have run: as after the last "Run next rule", only the move to the next
            // time step stays enabled.
            GoToNextStepSimulationButton.IsEnabled = true;
            RunAllRulesSimulationButton.IsEnabled = false;
            RunNextRuleSimulationButton.IsEnabled = false;
            // The step-by-step debug buttons are also disabled because the whole pass has
            // finished.
            SimulationRunNextRuleButton.IsEnabled = false;
            SimulationExitDebugButton.IsEnabled = false;

            // Update display
            SimulationCurrentTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetCurrentTimeAsString();
            SimulationNextTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetNextTimeAsString();
        }
        #endregion
    }
}
