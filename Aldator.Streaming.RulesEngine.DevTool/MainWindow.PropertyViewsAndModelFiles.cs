/*
 * Fills the property, anomaly-detection and summary panes when a model tree node is selected, and
 * loads, saves and creates model files. SwitchViewToModelTreeContext is the entry point. It
 * records the selected context, resets the shared panes and hands off to one handler per node
 * type. Property nodes go through HandlePropertyView, which fills the form and then calls the
 * anomaly-detection handlers. The methods share _currentAnomalyDetectionDefinition,
 * _currentSelectedProperties and _mapModelJsonFile; the last maps model names to file paths so a
 * plain Save writes back to the file a model came from. Loading and saving both validate the
 * model's rules, but invalid rules only raise a warning and never stop the model from being kept
 * or written.
 */
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser;
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Aldator.Streaming.DigitalTwin.Common;
using Microsoft.Win32;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the property editor for the selected node, either blank for the add node or from
        /// the matching property in the current model. It finishes by refreshing the
        /// anomaly-detection panel, which reads the type combo box this method sets.
        /// </summary>
        private void HandlePropertyView(TreeDataContext context)
        {
            ModelProperty property = null;
            bool isInstanceProperty = false;
            // Cleared up front so a definition from the previous selection never survives; it is
            // only set again when the anomaly-detection branch runs for a Number property.
            _currentAnomalyDetectionDefinition = null;

            // The explanation text is set only for the two property kinds; for any other type it
            // keeps whatever text it already had.
            if (context.Type == DataType.InstanceProperty)
            {

                PropertyExplanationText.Text =
                "Instance properties hold state information that helps to analyze incoming messages and tracks the state of the data source.";
            }
            else if (context.Type == DataType.IncomingProperty)
            {
                PropertyExplanationText.Text =
                    "Incoming message properties describe data that is received in messages sent by the data source." +
                    " Message processing is triggered when a message is received.";
            }


            // The sentinel id marks the tree's add-new node. No model lookup happens here, so
            // property stays null and the form is blanked below.
            if (context.Id == "__AddNewItemToTree__")
            {
                PropertyViewTitle.Content = "Add a new property";
                AddOrUpdatePropertyButton.Content = "Add to model";
                RemovePropertyButton.Visibility = Visibility.Hidden;
                // Only instance properties carry an initial value, so this flag decides whether
                // the initial-value field is shown.
                isInstanceProperty = (context.Type == DataType.InstanceProperty);
            }
            else
            {
                PropertyViewTitle.Content = "Update an existing property";
                AddOrUpdatePropertyButton.Content = "Update model";
                RemovePropertyButton.Visibility = Visibility.Visible;
                if (context.Type == DataType.InstanceProperty)
                {
                    // Lookup is by exact name. If no property matches, property stays null and the
                    // form is blanked just as for the add node, though the title still says
                    // update.
                    property = _devTestEnvironment.CurrentModel.InstanceProperties.FirstOrDefault(
                        p => p.Name == context.Id);

                    isInstanceProperty = true;
                }
                else if (context.Type == DataType.IncomingProperty)
                {
                    // Incoming properties live under MessageProperties.Incoming rather than beside
                    // the instance properties.
                    property = _devTestEnvironment.CurrentModel.MessageProperties.Incoming.FirstOrDefault(
                        p => p.Name == context.Id);
                }
            }

            if (property == null)
            {
                PropertyNameTextBox.Text = String.Empty;
                PropertyTypeCombo.SelectedIndex = 0;
                ShowInitialValueField(isInstanceProperty, null);
            }
            else
            {
                PropertyNameTextBox.Text = property.Name;
                PropertyTypeCombo.SelectedIndex = _map_propertyType_comboBoxItemId[property.Type];
                // The initial value is passed for incoming properties too, but isInstanceProperty
                // is false for them, so the field stays hidden and empty.
                ShowInitialValueField(isInstanceProperty, property.InitialValue);

            }

            // Runs after the combo box index is set, because the anomaly check reads the combo's
            // selected item rather than the property's stored type.
            HandleAnomalyDetectionForProperties(context.Id, context.Type == DataType.InstanceProperty);
        }

        /// <summary>
        /// Shows the anomaly panel only when the combo box currently reads Number, and records the
        /// matching definition in _currentAnomalyDetectionDefinition. For other types the panel is
        /// collapsed and that field is left unchanged.
        /// </summary>
        private void HandleAnomalyDetectionForProperties(string propertyName, bool isInstanceProperty)
        {
            if (String.Compare(PropertyTypeCombo.SelectedItem.ToString(), "Number", ignoreCase: true) == 0)
            {
                // Definitions store incoming properties with an "Incoming." prefix, so a message
                // property named Temperature is looked up as "Incoming.Temperature", while
                // instance properties use the bare name.
                var fullPropertyName = isInstanceProperty ? propertyName : "Incoming." + propertyName;
                AnomalyDetectionPanel.Visibility = Visibility.Visible;
                PropertyAnomalyDetectionDefinition propertyAnomalyDetectionDefinition =
                        _devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.FirstOrDefault(d =>
                            d.PropertyName == fullPropertyName);

                // May be null when no definition matches; the grid then shows both detection kinds
                // as Disabled.
                _currentAnomalyDetectionDefinition = propertyAnomalyDetectionDefinition;

                PopulateAnomalyDetectionGrid(propertyAnomalyDetectionDefinition);
            }
            else
            {
                AnomalyDetectionPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a header plus two rows, Spike and Trend change, each showing status, alert
        /// provider and event list. A null definition leaves every cell at the defaults set first.
        /// </summary>
        private void PopulateAnomalyDetectionGrid(PropertyAnomalyDetectionDefinition anomalyDetectionDefinition)
        {
            // Defaults cover both the null definition and a disabled detection kind. A provider or
            // list name is shown only when its kind is enabled and the name is non-empty;
            // otherwise N/A stays.
            var spikeDetectionStatus = "Disabled";
            var trendDetectionStatus = "Disabled";
            var spikeEventList = "N/A";
            var spikeAlertProvider = "N/A";
            var trendEventList = "N/A";
            var trendAlertProvider = "N/A";

            if (anomalyDetectionDefinition != null)
            {
                if (anomalyDetectionDefinition.SpikeDetectionEnabled)
                {
                    spikeDetectionStatus = "Enabled";

                    if (!string.IsNullOrEmpty(anomalyDetectionDefinition.SpikeAlertProviderName))
                    {
                        spikeAlertProvider = anomalyDetectionDefinition.SpikeAlertProviderName;
                    }

                    if (!string.IsNullOrEmpty(anomalyDetectionDefinition.SpikeEventListName))
                    {
                        spikeEventList = anomalyDetectionDefinition.SpikeEventListName;
                    }
                }

                if (anomalyDetectionDefinition.TrendDetectionEnabled)
                {
                    trendDetectionStatus = "Enabled";

                    if (!string.IsNullOrEmpty(anomalyDetectionDefinition.TrendAlertProviderName))
                    {
                        trendAlertProvider = anomalyDetectionDefinition.TrendAlertProviderName;
                    }

                    if (!string.IsNullOrEmpty(anomalyDetectionDefinition.TrendEventListName))
                    {
                        trendEventList = anomalyDetectionDefinition.TrendEventListName;
                    }
                }
            }

            // The fourth header comes from the shared EventListNodeHeader value, so it matches the
            // label used elsewhere.
            var headers = new[] { "Anomaly type", "Status", "Alerts", EventListNodeHeader };
            var row1 = new object[] { "Spike", spikeDetectionStatus, spikeAlertProvider, spikeEventList };
            var row2 = new object[] { "Trend change", trendDetectionStatus, trendAlertProvider, trendEventList };
            UIHelpers.PopulateGridHeaders(AnomalyDetectionGrid, headers);
            // Row arguments 0 and 1 place Spike and Trend change in a fixed order under the
            // headers.
            UIHelpers.PopulateGridRowForObjectArray(AnomalyDetectionGrid, row1, null, 0, 0, false, false);
            UIHelpers.PopulateGridRowForObjectArray(AnomalyDetectionGrid, row2, null, 1, 1, false, false);
        }

        /// <summary>
        /// Shows or hides the initial-value label and text box together. The text is cleared when
        /// hidden, so a value from an earlier instance property cannot linger.
        /// </summary>
        private void ShowInitialValueField(bool showValue, object initialValue)
        {
            if (showValue)
            {
                InitialValueLabel.Visibility = Visibility.Visible;
                InitialValueTextBox.Visibility = Visibility.Visible;
                if (initialValue != null)
                {
                    // Non-null values are shown through ToString, so a number such as 42 appears
                    // as "42".
                    InitialValueTextBox.Text = initialValue.ToString();
                }
                else
                {
                    InitialValueTextBox.Text = String.Empty;
                }
            }
            else
            {
                InitialValueLabel.Visibility = Visibility.Collapsed;
                InitialValueTextBox.Visibility = Visibility.Collapsed;
                InitialValueTextBox.Text = String.Empty;
            }
        }

        /// <summary>
        /// Entry point for a tree selection. It stores the context, runs the shared resets, then
        /// tests the node type in order and calls the first matching handler. A type that matches
        /// nothing keeps only the shared resets.
        /// </summary>
        private void SwitchViewToModelTreeContext(TreeDataContext context)
        {
            // Set before any handler runs, so handlers and later button clicks see the newly
            // selected node.
            CurrentDataContext = context;

            ClearStatusBar();
            ShowAppropriateStackPanel(context);
            ShowRulePositionControls();
            // The property pane is shown on every tab except the first (index 0).
            ShowPropertyPane(MainTabControl.SelectedIndex != 0);

            // Property nodes are checked first and go to the property editor.
            if (TreeDataContext.IsProperty(context.Type))
            {
                HandlePropertyView(context);
                return;
            }

            // Instance nodes open the test view when tab 1 is selected and the simulation view on
            // any other tab.
            if (context.Type == DataType.Instance || context.Type == DataType.InstancesRoot)
            {
                if (MainTabControl.SelectedIndex == 1)
                {
                    HandleTestView(context);
                    return;
                }

                HandleSimulationView(context);
                return;

            }

            if (context.Type == DataType.Rule)
            {
                HandleRuleView(context);
                return;
            }

            if (context.Type == DataType.TimerNode)
            {
                HandleTimerView(context);
                return;
            }

            if (context.Type == DataType.TimerRootNode)
            {
                HandleTimerSummaryView();
                return;
            }

            if (context.Type == DataType.IncomingMessageRootNode)
            {
                HandleIncomingMessageSummaryView();
                return;
            }

            if (context.Type == DataType.RulesRoot)
            {
                HandleRuleSummaryView();
                return;
            }

            if (context.Type == DataType.ModelName)
            {
                HandleModelNameView(context);
                return;
            }

            if (context.Type == DataType.PersistenceRoot)
            {
                HandlePersistenceView();
                return;
            }

            // Both property root nodes share one summary handler, which gets the type to tell them
            // apart.
            if (context.Type == DataType.InstancePropertyRootNode ||
                context.Type == DataType.IncomingPropertyRootNode)
            {
                HandlePropertySummaryView(context.Type);
                return;
            }

            if (context.Type == DataType.EventListDefinition)
            {
                HandleEventListView(context);
                return;
            }

            if (context.Type == DataType.AlertProvider)
            {
                HandleAlertProviderView(context);
                return;
            }

            if (context.Type == DataType.DataCollection)
            {
                HandleDataCollectionView(context);
                return;
            }

            if (context.Type == DataType.DataCollectionRootNode)
            {
                HandleDataCollectionSummaryView(context);
                return;
            }

            if (context.Type == DataType.EventListDefinitionRootNode)
            {
                HandleEventListSummaryView(context);
                return;
            }

            if (context.Type == DataType.AlertProviderRootNode)
            {
                HandleAlertProviderSummaryView(context);
                return;
            }

            if (context.Type == DataType.SimulationRootNode)
            {
                HandleSimulationRuleSummaryView();
                return;
            }
        }

        /// <summary>
        /// Rebuilds the alert provider summary from the current model each time. An empty list
        /// shows the placeholder label instead of the grid.
        /// </summary>
        private void HandleAlertProviderSummaryView(TreeDataContext context)
        {
            var grid = AlertProviderSummaryGrid;
            var label = AlertProviderSummaryViewLabel;

            if (_devTestEnvironment.CurrentModel.AlertProviders.Count > 0)
            {
                label.Visibility = Visibility.Collapsed;

                // Rows are rebuilt as Count + 1 rows of 25 pixels, one for the header and one per
                // provider. Three providers give four rows.
                grid.RowDefinitions.Clear();

                for (int i = 0; i <= _devTestEnvironment.CurrentModel.AlertProviders.Count; i++)
                {
                    RowDefinition rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(25);
                    grid.RowDefinitions.Add(rowDef);
                }

                // The counter gives each provider its index and is passed as both row arguments,
                // so rows follow the model's list order.
                int numberOfRows = 0;
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Alert provider config name", "Alert type" });

                foreach (AlertProviderDefinition alertProvider in _devTestEnvironment.CurrentModel.AlertProviders)
                {
                    var dataRow = new object[] { alertProvider.Name, alertProvider.AlertProviderType };
                    UIHelpers.PopulateGridRowForObjectArray(grid, dataRow, null, numberOfRows, numberOfRows, false, false);
                    numberOfRows++;
                }
            }
            else
            {
                label.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same pattern as the alert provider summary, listing each event list with its data
        /// collection and a text form of its retention policy.
        /// </summary>
        private void HandleEventListSummaryView(TreeDataContext context)
        {
            var grid = EventListSummaryGrid;
            var label = EventListSummaryViewLabel;

            if (_devTestEnvironment.CurrentModel.EventListDefinitions.Count > 0)
            {
                label.Visibility = Visibility.Collapsed;

                grid.RowDefinitions.Clear();

                // Count + 1 rows again leave one row for the header; two event lists give three
                // rows.
                for (int i = 0; i <= _devTestEnvironment.CurrentModel.EventListDefinitions.Count; i++)
                {
                    RowDefinition rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(25);
                    grid.RowDefinitions.Add(rowDef);
                }

                int numberOfRows = 0;
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Event list name", "Data collection", "Retention policy" });

                foreach (EventListDefinition eventDef in _devTestEnvironment.CurrentModel.EventListDefinitions)
                {
                    // Example: MaxCount 100 and ExpirationInDays 30 give "Max number of events:
                    // 100; expiration in days: 30".
                    var retentionDescr = $"Max number of events: {eventDef.RetentionPolicy.MaxCount}; expiration in days: {eventDef.RetentionPolicy.ExpirationInDays}";
                    var dataRow = new object[] { eventDef.Name, eventDef.DataCollectionName, retentionDescr };
                    UIHelpers.PopulateGridRowForObjectArray(grid, dataRow, null, numberOfRows, numberOfRows, false, false);
                    numberOfRows++;
                }
            }
            else
            {
                label.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Lists each data collection with its tracked properties and whether any anomaly-detection
        /// definition refers to it.
        /// </summary>
        private void HandleDataCollectionSummaryView(TreeDataContext context)
        {
            var grid = DataCollectionSummaryGrid;
            var label = DataCollectionSummaryViewLabel;

            if (_devTestEnvironment.CurrentModel.DataCollectionDefinitions.Count > 0)
            {
                label.Visibility = Visibility.Collapsed;

                grid.RowDefinitions.Clear();

                for (int i = 0; i <= _devTestEnvironment.CurrentModel.DataCollectionDefinitions.Count; i++)
                {
                    RowDefinition rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(25);
                    grid.RowDefinitions.Add(rowDef);
                }

                int numberOfRows = 0;
                UIHelpers.PopulateGridHeaders(grid, new string[] { "Collection name", "Properties", "Anomaly Detection" });

                foreach (DataCollection definition in _devTestEnvironment.CurrentModel.DataCollectionDefinitions)
                {
                    // Shows Enabled when any definition has exactly the same collection name; this
                    // comparison is case-sensitive.
                    var anomalyDetectionStatus =
                        _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions.Any(d =>
                            d.DataCollectionName == definition.Name)
                            ? "Enabled"
                            : "Not configured";

                    // Tracked property names are joined with a comma and space, so ["Pressure",
                    // "Flow"] becomes "Pressure, Flow".
                    var trackedProperties = String.Join(", ", definition.PropertiesToTrack);
                    var dataRow = new object[] { definition.Name, trackedProperties, anomalyDetectionStatus };
                    UIHelpers.PopulateGridRowForObjectArray(grid, dataRow, null, numberOfRows, numberOfRows, false, false);
                    numberOfRows++;
                }
            }
            else
            {
                label.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the data collection editor, either with defaults for the add node or from the
        /// named definition. _currentSelectedProperties is replaced with a fresh list each time, so
        /// selections never carry over between nodes.
        /// </summary>
        private void HandleDataCollectionView(TreeDataContext context)
        {
            // Initialize
            _currentSelectedProperties = new List<string>();

            // Add
            if (context.Id == "__AddNewItemToTree__")
            {
                // Add mode suggests a default name and disables removal, because there is nothing
                // in the model yet to remove.
                DataCollectionNameTextBox.Text = "NewDataCollection";
                DataCollectionViewTitle.Content = "Add a new data collection";
                CreateDataCollectionButton.Content = "Add to model";
                RemoveDataCollectionButton.IsEnabled = false;
                _currentSelectedProperties.Clear();
                PopulateAvailablePropertiesToTrack(null);
                PopulateSelectedPropertiesToTrack(null);
                PopulateAnomalyDetectionGridForDataCollectionView(null);
            }
            else
            {
                DataCollectionViewTitle.Content = "Update an existing data collection";
                CreateDataCollectionButton.Content = "Update model";
                RemoveDataCollectionButton.IsEnabled = true;

                // Find the definition in the model
                DataCollection definition =
                    _devTestEnvironment.CurrentModel.DataCollectionDefinitions.FirstOrDefault(c => c.Name == context.Id);

                // If the named collection is missing, a message is shown and the method returns.
                // The title and buttons are already switched to update mode, but the fields keep
                // their old values.
                if (definition == null)
                {
                    MessageBox.Show("We could not retrieve information about a data collection named " + context.Id + ".");
                    return;
                }

                DataCollectionNameTextBox.Text = definition.Name;
                // Names are copied into the separate working list, so adding or removing entries
                // there leaves the definition's own collection unchanged.
                _currentSelectedProperties.AddRange(definition.PropertiesToTrack);
                PopulateAvailablePropertiesToTrack(definition);
                PopulateSelectedPropertiesToTrack(definition);
                PopulateAnomalyDetectionGridForDataCollectionView(definition);
            }
        }

        /// <summary>
        /// Draws the status row from values passed in rather than from the model. It also enables
        /// or disables the remove button, whereas the model-based variant shows or hides it.
        /// </summary>
        private void PopulateAnomalyDetectionGridForDataCollectionPreview(bool isEnabled, string alertProviderName, string eventListName)
        {
            var headers = new[] { "Status", "Alerts", EventListNodeHeader };
            UIHelpers.PopulateGridHeaders(DataCollectionAnomalyDetectionStatusGrid, headers);

            var statusLabel = isEnabled ? "Enabled" : "Not configured";
            // Null or empty names become N/A; for example, isEnabled false with no names gives
            // "Not configured", "N/A", "N/A".
            var providerLabel = string.IsNullOrEmpty(alertProviderName) ? "N/A" : alertProviderName;
            var listLabel = string.IsNullOrEmpty(eventListName) ? "N/A" : eventListName;

            var row = new object[] { statusLabel, providerLabel, listLabel };
            UIHelpers.PopulateGridRowForObjectArray(DataCollectionAnomalyDetectionStatusGrid, row, null, 0, 0, false, false);

            RemoveDataCollectionAnomalyDetectionButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Draws the status row from the model's anomaly-detection definition for the collection. A
        /// null collection, as in add mode, gives a not-configured row and a hidden remove button.
        /// </summary>
        private void PopulateAnomalyDetectionGridForDataCollectionView(DataCollection dataCollection)
        {
            var headers = new[] { "Status", "Alerts", EventListNodeHeader };
            UIHelpers.PopulateGridHeaders(DataCollectionAnomalyDetectionStatusGrid, headers);

            if (dataCollection == null)
            {
                var row = new object[] { "Not configured", "N/A", "N/A" };
                UIHelpers.PopulateGridRowForObjectArray(DataCollectionAnomalyDetectionStatusGrid, row, null, 0, 0, false, false);

                RemoveDataCollectionAnomalyDetectionButton.Visibility = Visibility.Hidden;
                return;
            }

            // The collection name is matched ignoring case here, so "Pumps" finds a definition
            // stored as "pumps".
            var anomalyDetectionDefinition = _devTestEnvironment.CurrentModel.DataCollectionAnomalyDetectionDefinitions
                .FirstOrDefault(d => String.Compare(d.DataCollectionName, dataCollection.Name, true) == 0);

            var isEnabledLabel = anomalyDetectionDefinition != null ? "Enabled" : "Not configured";
            // When a definition exists, its provider and event list names are shown as stored,
            // with no N/A substitution for empty values.
            var providerNameLabel = anomalyDetectionDefinition != null ? anomalyDetectionDefinition.AlertProviderName : "N/A";
            var eventListLabel = anomalyDetectionDefinition != null ? anomalyDetectionDefinition.EventListName : "N/A";

            var row2 = new object[] { isEnabledLabel, providerNameLabel, eventListLabel };
            UIHelpers.PopulateGridRowForObjectArray(DataCollectionAnomalyDetectionStatusGrid, row2, null, 0, 0, false, false);

            RemoveDataCollectionAnomalyDetectionButton.Visibility = anomalyDetectionDefinition == null
                ? Visibility.Hidden
                : Visibility.Visible;
        }

        /// <summary>
        /// Asks for a JSON file, deserializes it into a RulesEngineModel, records its path under
        /// the model name and returns it. It returns null on cancel, a missing file, a null result,
        /// a model without a name, or any exception.
        /// </summary>
        private RulesEngineModel LoadJsonModelFromFile()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Model Definition File (*.json)|*.json";

            if (dialog.ShowDialog() == true && File.Exists(dialog.FileName))
            {
                try
                {

                    using (StreamReader reader = new StreamReader(dialog.FileName))
                    {
                        var json = reader.ReadToEnd();
                        // Make sure the content is valid JSON
                        var model = JsonConvert.DeserializeObject<RulesEngineModel>(json);

                        // DeserializeObject can yield null, for example for the JSON literal null,
                        // which is reported as an invalid file.
                        if (model == null)
                        {
                            MessageBox.Show("The file you selected does not contain a valid model definition.\nPlease try again with another file.", "Error loading model");
                            return null;
                        }

                        // A model whose ModelName is null skips the rest; control falls out to the
                        // final return null with no message.
                        if (model != null && model.ModelName != null)
                        {
                            // The path is recorded before validation, so a model with invalid
                            // rules is still tied to its file.
                            _mapModelJsonFile.Add(model.ModelName, dialog.FileName);

                            // Validation errors do not reject the model; they are listed in a
                            // warning and the model is still returned.
                            var errors = ExecutionHelper.ValidateModel(model);

                            if (errors.Count != 0)
                            {
                                StringBuilder errorList = new StringBuilder();
                                int errorCount = 1;

                                foreach (var validationError in errors)
                                {
                                    // Each error becomes a numbered line, for example "1. RuleA:
                                    // at position 5, <message>".
                                    errorList.AppendLine(string.Format("{0}. {1}: at position {2}, {3}",
                                    errorCount,
                                    validationError.RuleName,
                                    validationError.Position,
                                    validationError.ErrorMessage));

                                    errorCount++;
                                }

                                MessageBox.Show($"The model was loaded but contains invalid rules. \nPlease make sure you fix those rules before deploying.\n\n{errorList}", "Invalid model");
                            }

                            return model;
                        }
                    }

                }
                catch (Exception)
                {
                    // Any failure, including malformed JSON or a read error, ends in null with no
                    // message to the user.
                    return null;
                }

            }
            return null;
        }

        /// <summary>
        /// Menu handler that loads a model file through GetRuleModelFromJsonFile and, if a model
        /// comes back, resets the editor around it. A cancelled dialog changes nothing; a failed
        /// load happens only after ResetDataContext has run.
        /// </summary>
        private void LoadJsonModelFromFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Model Definition File (*.json)|*.json";

            if (dialog.ShowDialog() == true)
            {
                ResetDataContext();
                var model = GetRuleModelFromJsonFile(dialog.FileName);

                if (model != null)
                {
                    // Refreshed first so the newly loaded model appears in both model pickers.
                    UpdateModelSelectionComboBox();

                    var errors = ExecutionHelper.ValidateModel(model);

                    if (errors.Count != 0)
                    {
                        StringBuilder errorList = new StringBuilder();
                        int errorCount = 1;

                        foreach (var validationError in errors)
                        {
                            errorList.AppendLine(string.Format("{0}. {1}: at position {2}, {3}",
                            errorCount,
                            validationError.RuleName,
                            validationError.Position,
                            validationError.ErrorMessage));

                            errorCount++;
                        }

                        // Invalid rules only warn; loading continues with the rest of the setup.
                        MessageBox.Show($"The model was loaded but contains invalid rules. \nPlease make sure you fix those rules before deploying.\n\n{errorList}", "Invalid model");
                    }
                    PropertyTableGrid.Children.Clear();

                    MessageTableGrid.Children.Clear();

                    // The grids are cleared and the first tab selected so no data from the
                    // previous model stays visible.
                    MainTabControl.SelectedIndex = 0;

                    // Alert providers are indexed by name from CurrentModel. Two providers with
                    // the same Name make ToDictionary throw.
                    _devTestEnvironment.AlertProviders = _devTestEnvironment.CurrentModel.AlertProviders.ToDictionary(p => p.Name);

                    StopDebugMode();
                    // Debug mode is stopped before the tree is rebuilt, then the root node is
                    // selected so the model view shows.
                    InitializeTreeViewFromModel(true);
                    SelectRoot(ModelTreeView);
                    LogStatus($@"Model loaded from {dialog.FileName}", true);
                    // Stores the path under the model name so a later Save writes back to this
                    // file.
                    _mapModelJsonFile[model.ModelName] = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Repopulates both model combo boxes in name order from every loaded model. Only the main
        /// combo box gets a selection, set to the current model's name.
        /// </summary>
        private void UpdateModelSelectionComboBox()
        {
            ModelSelectionComboBox.Items.Clear();
            TestModelSelectionComboBox.Items.Clear();
            foreach (var model in _devTestEnvironment.Models.OrderBy(m => m.ModelName))
            {
                ModelSelectionComboBox.Items.Add(model.ModelName);
                TestModelSelectionComboBox.Items.Add(model.ModelName);
            }

            ModelSelectionComboBox.SelectedItem = _devTestEnvironment.CurrentModel.ModelName;
        }

        /// <summary>
        /// Saves to the file already tied to the current model's name, or falls back to the save
        /// dialog when none is recorded.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_mapModelJsonFile.ContainsKey(_devTestEnvironment.CurrentModel?.ModelName))
            {
                SaveModelToFile(_mapModelJsonFile[_devTestEnvironment.CurrentModel?.ModelName]);
            }
            else
            {
                SaveModelToFile(null);
            }
        }

        /// <summary>
        /// Always passes no path, so the dialog appears. With bindPath left true, the chosen file
        /// becomes the target for later Saves.
        /// </summary>
        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveModelToFile(null);
        }

        /// <summary>
        /// Writes the current model as indented JSON to the default definition folder, creating the
        /// folder if needed. Model "Pump" goes to ModelDefinition-Pump.json. It skips validation
        /// and leaves the recorded save path alone.
        /// </summary>
        private void SaveTempModelFile()
        {
            var serializedModel = JsonConvert.SerializeObject(_devTestEnvironment.CurrentModel, Newtonsoft.Json.Formatting.Indented);
            if (!Directory.Exists(SerializationHelper.DefaultRepositoryForDefinitionFiles))
            {
                Directory.CreateDirectory(SerializationHelper.DefaultRepositoryForDefinitionFiles);
            }

            // StreamWriter with a path creates the file or overwrites it, so each call replaces
            // the previous file for that model name.
            using (StreamWriter outputFile = new StreamWriter(Path.Combine(SerializationHelper.DefaultRepositoryForDefinitionFiles, $"ModelDefinition-{_devTestEnvironment.CurrentModel.ModelName}.json")))
            {
                outputFile.Write(serializedModel);
                outputFile.Flush();
            }
        }

        /// <summary>
        /// Writes the current model to the file (the save dialog picks one when the path is
        /// empty). bindPath false writes a copy without making later saves go to that file.
        /// </summary>
        private void SaveModelToFile(string pathToFile, bool bindPath = true)
        {
            // An empty path is treated like null so both lead to the save dialog.
            var path = string.IsNullOrEmpty(pathToFile) ? null : pathToFile;
            // Invalid rules produce a warning, but the model is still written so unfinished work
            // can be saved.
            var errors = ExecutionHelper.ValidateModel(_devTestEnvironment.CurrentModel);
            if (errors.Count != 0)
            {
                StringBuilder errorList = new StringBuilder();
                int errorCount = 1;

                foreach (var validationError in errors)
                {
                    errorList.AppendLine(string.Format("{0}. {1}: at position {2}, {3}",
                    errorCount,
                    validationError.RuleName,
                    validationError.Position,
                    validationError.ErrorMessage));

                    errorCount++;
                }

                MessageBox.Show($"The model contains invalid rules. It will be saved to allow saving progress, but this model cannot be deployed as is.\n\n{errorList}", "Invalid model");
            }


            // If the dialog is cancelled, path stays empty and nothing is written or logged.
            if (string.IsNullOrEmpty(path))
            {
                var dialog = new SaveFileDialog();
                dialog.Filter = "Model Definition File (*.json)|*.json";

                if (dialog.ShowDialog() == true)
                {
                    path = dialog.FileName;
                }
            }
            if (!string.IsNullOrEmpty(path))
            {
                // The target file is created or overwritten with the model serialized as indented
                // JSON, and the save is logged in the status bar.
                using (StreamWriter outputFile = new StreamWriter(path))
                {
                    var serializedModel = JsonConvert.SerializeObject(_devTestEnvironment.CurrentModel, Newtonsoft.Json.Formatting.Indented);
                    outputFile.Write(serializedModel);
                    outputFile.Flush();
                    LogStatus($"Model saved at {path}", true);

                    // Only a bound save updates the name-to-path map that later Save clicks use.
                    if (bindPath)
                    {
                        _mapModelJsonFile[_devTestEnvironment.CurrentModel.ModelName] = path;
                    }

                }

            }
        }

        /// <summary>
        /// Returns "Unnamed" if no loaded model uses it. Otherwise it counts up from 1 to the first
        /// free suffix; with "Unnamed" and "Unnamed-1" taken, it returns "Unnamed-2".
        /// </summary>
        private string GetNewModelName()
        {
            if (_devTestEnvironment.Models.Any(m => m.ModelName == "Unnamed"))
            {
                var modelCompoundCount = 1;
                var newName = $"Unnamed-{modelCompoundCount}";

                while (_devTestEnvironment.Models.Any(m => m.ModelName == newName))
                {
                    modelCompoundCount += 1;
                    newName = $"Unnamed-{modelCompoundCount}";
                }
                return newName;
            }
            return "Unnamed";
        }

        /// <summary>
        /// Creates a new empty model with LanguageVersion "2" and a unique name, alongside the
        /// loaded models rather than replacing them, and makes it current.
        /// </summary>
        private void ResetModel_Click(object sender, RoutedEventArgs e)
        {
            RulesEngineModel newModel = new RulesEngineModel()
            {
                LanguageVersion = "2",
                ModelName = GetNewModelName()
            };

            // The model is added and made current before the combo boxes refresh, so it is both
            // listed and selected.
            _devTestEnvironment.AddModel(newModel);
            _devTestEnvironment.CurrentModel = newModel;
            UpdateModelSelectionComboBox();

            PropertyTableGrid.Children.Clear();
            MainTabControl.SelectedIndex = 0;

            // Properties are initialized before the tree is rebuilt from the new model, and the
            // root is then selected.
            InitializeModelProperties();
            InitializeTreeViewFromModel(true);
            SelectRoot(ModelTreeView);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutWindow();
            // The dialog is shown modally with the version text taken from AppVersion.
            window.SetVersion(AppVersion.ToString());
            window.ShowDialog();
        }
    }
}
