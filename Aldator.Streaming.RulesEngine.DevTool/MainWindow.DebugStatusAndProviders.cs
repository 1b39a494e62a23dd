/*
 * Drives debug-mode state, the status bar, the lookup tables the window relies on, rule
 * reordering, and the editing of alert providers and data collections in the model under test.
 * Start and stop of debug mode flip the instance's debug rule index between 0 and -1, swap which
 * buttons are enabled, and rebuild the three rule-execution grids. Every editor reads the selected
 * tree node through CurrentDataContext, which is indexed by the selected tab, and changes
 * _devTestEnvironment.CurrentModel in place. After such a change it calls
 * InitializeTreeViewFromModel(true) and then selects the edited item again so the tree matches the
 * model. Status messages are written as runs in StatusBarParagraph, and LogStatus clears them
 * again three seconds later on the UI thread.
 */
using CsvHelper;
using CsvHelper.Configuration;

using Microsoft.Extensions.Logging;

using NLog;
using NLog.Extensions.Logging;
using NLog.Layouts;

using Aldator.Streaming.DigitalTwin.Alerting;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.RulesEngine.ModelRuntime;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Puts the window into step-by-step debugging for either message rules or timer rules, as
        /// chosen by isTimer. It sets _debugMode to 1 and clears the previous execution results of
        /// the listed rules for the selected instance. It then turns on the step and exit buttons
        /// and turns off the matching send or start buttons, so a new run cannot begin while
        /// stepping.
        /// </summary>
        private void StartDebugMode(bool isTimer, List<string> ruleNames)
        {
            _debugMode = 1;

            // The instance is looked up by the selected tab's node id together with the current
            // model name. When no instance matches, results are not reset and no debug index is
            // set, but the buttons and grids below are still switched.
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.ModelName);
            if (instanceInfo != null)
            {
                ResetExecutionResults(instanceInfo.Instance.Id, ruleNames);
                // Index 0 means stepping starts at the first rule; StopDebugMode sets it back to
                // -1.
                instanceInfo.DebugRuleIndex = 0;
            }

            ClearStatusBar();

            // Only the button set of the chosen page changes here; the other page keeps whatever
            // state its buttons already had.
            if (!isTimer)
            {
                RunNextRuleButton.IsEnabled = true;
                ExitDebugButton.IsEnabled = true;
                SendMessageButton.IsEnabled = false;
                SendDebugMessageButton.IsEnabled = false;
            }
            else
            {
                TimerRunNextRuleButton.IsEnabled = true;
                TimerExitDebugButton.IsEnabled = true;
                StartTimerButton.IsEnabled = false;
                StartTimerDebugMessageButton.IsEnabled = false;
            }

            // All three grids are rebuilt whatever the debug kind. The timer grid is filtered by
            // the name selected in TimerComboBox, which is null when nothing is selected because
            // of the "as string" cast.
            PopulateGridWithRules(DebugRuleExecutionGrid, RuleType.MessageRule, null, true);
            PopulateGridWithRules(TimerDebugRuleExecutionGrid, RuleType.TimerRule, TimerComboBox.SelectedItem as string, true);
            PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);
        }

        /// <summary>
        /// Leaves debug mode: clears the flag, resets the message processor's debug status, and
        /// sets the instance's debug rule index to -1. The null-conditional lookups let this run
        /// before a model is loaded or a tab is selected.
        /// </summary>
        private void StopDebugMode()
        {
            _debugMode = 0;

            // The processor is fetched by model name only when a model is loaded; with no model,
            // the reset step is skipped.
            var messageProcessor = _devTestEnvironment.CurrentModel != null ? _devTestEnvironment.MessageProcessors[_devTestEnvironment.CurrentModel.ModelName] : null;
            if (messageProcessor != null)
            {
                messageProcessor.ResetDebugStatus();
            }

            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext?.Id, _devTestEnvironment.CurrentModel?.ModelName);
            if (instanceInfo != null)
            {
                instanceInfo.DebugRuleIndex = -1;
            }

            // Before the app finishes initializing, only the flags above are reset and the
            // controls are left alone. After that, both the message page and the timer page are
            // returned to their non-debug state, unlike StartDebugMode, which touches just one
            // page.
            if (_appIsInitialized)
            {
                RunNextRuleButton.IsEnabled = false;
                ExitDebugButton.IsEnabled = false;
                SendMessageButton.IsEnabled = true;
                SendDebugMessageButton.IsEnabled = true;

                TimerRunNextRuleButton.IsEnabled = false;
                TimerExitDebugButton.IsEnabled = false;
                StartTimerButton.IsEnabled = true;
                StartTimerDebugMessageButton.IsEnabled = true;

                PopulateGridWithRules(DebugRuleExecutionGrid, RuleType.MessageRule, null, true);
                PopulateGridWithRules(TimerDebugRuleExecutionGrid, RuleType.TimerRule, TimerComboBox.SelectedItem as string, true);
                PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);
            }
        }

        /// <summary>
        /// Gives five data types the id of the tree node that groups their items. Other data types
        /// have no entry in this map.
        /// </summary>
        private void InitializeParentMappings()
        {
            _map_dataType_parentNodeId.Add(DataType.InstanceProperty, "__InstancePropertiesNode__");
            _map_dataType_parentNodeId.Add(DataType.MessageProperty, "__MessagePropertiesNode__");
            _map_dataType_parentNodeId.Add(DataType.IncomingProperty, "__IncomingPropertiesNode__");
            _map_dataType_parentNodeId.Add(DataType.Rule, "__RulesNode__");
            _map_dataType_parentNodeId.Add(DataType.Instance, "__InstancesNode__");
        }

        /// <summary>
        /// Maps each tree node type to the panel shown when a node of that type is selected.
        /// Several types share a panel: PropertyView serves the three property kinds, AccordionView
        /// serves TitleNode and ModelRoot, and TestViewWithSelectedInstance serves both Instance
        /// and InstancesRoot.
        /// </summary>
        private void InitializeMappings()
        {
            // Property -> Screen
            _map_dataType_stackPanel.Add(DataType.InstanceProperty, PropertyView);
            _map_dataType_stackPanel.Add(DataType.InstancePropertyRootNode, InstanceSummaryView);
            _map_dataType_stackPanel.Add(DataType.TitleNode, AccordionView);
            _map_dataType_stackPanel.Add(DataType.MessageProperty, PropertyView);
            _map_dataType_stackPanel.Add(DataType.IncomingProperty, PropertyView);
            _map_dataType_stackPanel.Add(DataType.IncomingPropertyRootNode, IncomingPropertySummaryView);
            _map_dataType_stackPanel.Add(DataType.EventListDefinition, EventListView);
            _map_dataType_stackPanel.Add(DataType.EventListDefinitionRootNode, EventListSummaryView);
            _map_dataType_stackPanel.Add(DataType.AlertProvider, AlertProviderView);
            _map_dataType_stackPanel.Add(DataType.AlertProviderRootNode, AlertProviderSummaryView);
            _map_dataType_stackPanel.Add(DataType.DataCollection, DataCollectionView);
            _map_dataType_stackPanel.Add(DataType.DataCollectionRootNode, DataCollectionSummaryView);
            _map_dataType_stackPanel.Add(DataType.Rule, RuleView);
            _map_dataType_stackPanel.Add(DataType.RulesRoot, MessageRuleSummaryView);
            _map_dataType_stackPanel.Add(DataType.IncomingMessageRootNode, IncomingMessageSummaryView);
            _map_dataType_stackPanel.Add(DataType.TimerNode, TimerView);
            _map_dataType_stackPanel.Add(DataType.TimerRootNode, TimerSummaryView);
            _map_dataType_stackPanel.Add(DataType.SimulationRootNode, SimulationSummaryView);
            _map_dataType_stackPanel.Add(DataType.Instance, TestViewWithSelectedInstance);
            _map_dataType_stackPanel.Add(DataType.InstancesRoot, TestViewWithSelectedInstance);
            _map_dataType_stackPanel.Add(DataType.ModelName, ModelNameView);
            _map_dataType_stackPanel.Add(DataType.ModelRoot, AccordionView);
            _map_dataType_stackPanel.Add(DataType.PersistenceRoot, PersistenceView);
        }

        private void InitializeComboBoxMappings()
        {
            // The order of this list sets both what the combo box shows and the index stored for
            // each type below.
            var items = new List<ModelPropertyType>
            {
                ModelPropertyType.Number,
                ModelPropertyType.String,
                ModelPropertyType.Boolean,
                ModelPropertyType.DateTimeString
            };

            PropertyTypeCombo.ItemsSource = items;

            // Each type is mapped to its position in ItemsSource, so Number→0, String→1, Boolean→2
            // and DateTimeString→3. Reordering the list keeps the map and the combo box in step.
            var index = 0;

            foreach (var item in items)
            {
                _map_propertyType_comboBoxItemId.Add(item, index);
                index++;
            }
        }

        /// <summary>
        /// Removes every run in the paragraph, including runs added by LogFormattedStatus.
        /// </summary>
        private void ClearStatusBar()
        {
            StatusBarParagraph.Inlines.Clear();
        }

        /// <summary>
        /// Displays a text in a "status bar" that usually vanishes after a few seconds.
        /// </summary>
        private void LogStatus(string message, bool overwrite = true)
        {
            // Shortcut for an information-level message, shown as black text.
            LogStatus(message, StatusSeverity.Information, overwrite);
        }

        /// <summary>
        /// Writes one colored run to the status bar and schedules its removal. With overwrite
        /// false, the run is added after the runs already there.
        /// </summary>
        private void LogStatus(string message, StatusSeverity severity, bool overwrite = true)
        {
            if (overwrite)
            {
                ClearStatusBar();
            }

            var run = new Run(message);
            run.Background = Brushes.Transparent;

            // Information gives black text, Warning red text, and Error white text on a red
            // background. Any other severity keeps the default foreground on a transparent
            // background.
            switch(severity)
            {
                case StatusSeverity.Information:
                    run.Foreground = Brushes.Black;
                    break;
                case StatusSeverity.Warning:
                    run.Foreground = Brushes.Red;
                    break;
                case StatusSeverity.Error:
                    run.Foreground = Brushes.White;
                    run.Background = Brushes.Red;
                    break;
            }
            StatusBarParagraph.Inlines.Add(run);

            // The scheduler is captured on the calling UI thread, so the delayed ClearStatusBar
            // runs there; a thread-pool thread could not touch the paragraph's inlines.
            var syncContext = TaskScheduler.FromCurrentSynchronizationContext();

            // The task is not awaited, so LogStatus returns at once. After 3000 ms the whole
            // paragraph is cleared, which also removes any message another call added during those
            // three seconds.
            Task.Factory.StartNew(
                async () =>
                {
                    await Task.Delay(3000);
                    ClearStatusBar();
                },
                CancellationToken.None,
                TaskCreationOptions.None,
                syncContext);
        }

        /// <summary>
        /// Adds a run the caller has already styled. No timed clear is scheduled, so the run stays
        /// until the status bar is cleared by another call.
        /// </summary>
        private void LogFormattedStatus(Run run, bool overwrite = true)
        {
            if (overwrite)
            {
                ClearStatusBar();
            }

            StatusBarParagraph.Inlines.Add(run);
        }

        #region Properties

        private ExecutionHelper ExecutionHelper { get; set; }

        /// <summary>
        /// Gets and sets the data context for the currently selected tab.
        /// </summary>
        private TreeDataContext CurrentDataContext
        {
            get
            {
                // When MainTabControl is null, the null-conditional gives a null int?, the
                // comparison is false, and the getter returns null. With no tab selected the index
                // is -1, which gives null as well. With the third tab selected, for example, the
                // getter returns _treeDataContexts[2].
                if (MainTabControl?.SelectedIndex >= 0)
                {
                    return _treeDataContexts[MainTabControl.SelectedIndex];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // With no tab selected, the assignment is silently dropped.
                if (MainTabControl?.SelectedIndex >= 0)
                {
                    _treeDataContexts[MainTabControl.SelectedIndex] = value;
                }
            }
        }

        /// <summary>
        /// Returns the content of a <see cref="RichTextBox" /> as a <see cref="String" />
        /// </summary>
        private static string GetStringFromRichTextBox(RichTextBox richTextBox)
        {
            // The range covers the whole document, so every paragraph is included.
            var textRange = new TextRange(
                // TextPointer to the start of content in the RichTextBox.
                richTextBox.Document.ContentStart,
                // TextPointer to the end of content in the RichTextBox.
                richTextBox.Document.ContentEnd
            );

            // The Text property on a TextRange object returns a string
            // representing the plain text content of the TextRange.
            return textRange.Text.Replace(Environment.NewLine, string.Empty).Trim();
        }

        #endregion

        #region Event handlers
 
        private void RuleTextTextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refreshing the caret label and running validation on focus keeps both up to date
            // before the user types anything.
            DisplayCaretPosition();
            ValidateRule();
        }

        /// <summary>
        /// Shows or not the buttons used to re-order rules.
        /// </summary>
        private void ShowRulePositionControls()
        {
            // Reordering applies only to real rule nodes, not to the "__AddNewItemToTree__"
            // placeholder node. GetCurrentRuleName returns a tuple of rule type, rule name and,
            // for timer rules, the timer name held in listName.
            if (CurrentDataContext?.Type == DataType.Rule && CurrentDataContext.Id != "__AddNewItemToTree__")
            {
                var result = GetCurrentRuleName(CurrentDataContext.Id);
                if (result.ruleType == RuleType.MessageRule && !String.IsNullOrEmpty(result.ruleName))
                {
                    MoveDownRuleButton.IsEnabled = true;
                    MoveUpRuleButton.IsEnabled = true;

                    // Locate the rule position in the current set of rules
                    for (var i = 0; i < _devTestEnvironment.CurrentModel.MessageRules.Count; i++)
                    {
                        // The position label is 1-based, so the third rule in MessageRules shows
                        // "3". String.Compare here matches case-sensitively, while
                        // MoveRuleUpOrDown matches names ignoring case.
                        if (String.Compare(result.ruleName, _devTestEnvironment.CurrentModel.MessageRules[i].Name) == 0)
                        {
                            PositionLabel.Content = (i + 1).ToString();
                            return;
                        }
                    }
                }
                else if(result.ruleType == RuleType.TimerRule && !String.IsNullOrEmpty(result.listName) && !String.IsNullOrEmpty(result.ruleName))
                {
                    MoveDownRuleButton.IsEnabled = true;
                    MoveUpRuleButton.IsEnabled = true;

                    // Find the timer
                    var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == result.listName);
                    if (timer != null)
                    {
                        // Locate the rule position in the current set of rules
                        for (var i = 0; i < timer.Rules.Count; i++)
                        {
                            if (String.Compare(result.ruleName, timer.Rules[i].Name) == 0)
                            {
                                PositionLabel.Content = (i + 1).ToString();
                                return;
                            }
                        }
                    }
                }

                // This is a separate if, not part of the chain above. A message or timer rule
                // whose name was not found gets here too, but its type fails this test and it
                // falls through to the end.
                if (result.ruleType == RuleType.SimulationRule && !String.IsNullOrEmpty(result.ruleName))
                {
                    MoveDownRuleButton.IsEnabled = true;
                    MoveUpRuleButton.IsEnabled = true;

                    // Locate the rule position in the current set of rules
                    for (var i = 0; i < _devTestEnvironment.CurrentModel.SimulationRules.Count; i++)
                    {
                        if (String.Compare(result.ruleName, _devTestEnvironment.CurrentModel.SimulationRules[i].Name) == 0)
                        {
                            PositionLabel.Content = (i + 1).ToString();
                            return;
                        }
                    }
                }
            }

            // The current node is not a rule
            PositionLabel.Content = "N/A";
            // Reached for nodes that are not rules, and for rules whose name is missing from their
            // list. In the second case the buttons enabled above are turned off again.
            MoveUpRuleButton.IsEnabled = false;
            MoveDownRuleButton.IsEnabled = false;
        }

        /// <summary>
        /// Moves the current rule up or down within the rule list.
        /// </summary>
        /// <param name="up">Moves the rule up if set to true, moves it down otherwise.</param>
        private void MoveRuleUpOrDown(bool up)
        {
            // Finds the list that owns the selected rule (message rules, the named timer's rules,
            // or simulation rules) and moves the rule one place within it. When the list changes,
            // the tree is rebuilt and the position label updated.
            var result = GetCurrentRuleName(CurrentDataContext.Id);
            List<ModelRule> rules = null;

            // Get the ordered list of rules for the appropriate rule type
            if (result.ruleType == RuleType.MessageRule && !String.IsNullOrEmpty(result.ruleName))
            {
                // On property value rules only
                rules = _devTestEnvironment.CurrentModel.MessageRules;
            }
            else if(result.ruleType == RuleType.TimerRule && !String.IsNullOrEmpty(result.listName) && !String.IsNullOrEmpty(result.ruleName))
            {
                // On timer rules only
                var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == result.listName);
                // An unknown timer name ends the call without any change.
                if (timer == null)
                {
                    return;
                }
                rules = timer.Rules;
            }
            else if(result.ruleType == RuleType.SimulationRule)
            {
                // Simulation rules only
                rules = _devTestEnvironment.CurrentModel.SimulationRules;
            }

            var currentRuleName = result.ruleName;
            var ruleCount = rules.Count;
            var swapHappened = false;
            var newIndex = 0;

            // A list with one rule cannot be reordered, so no swap happens.
            if (ruleCount > 1)
            {
                // Moving up starts the search at index 1, so the first rule is never found there
                // and cannot move up. Moving down starts at 0. The match ignores case, and only
                // the first matching rule is moved.
                for (int i = up ? 1 : 0; i < ruleCount; i++)
                {
                    var rule = rules.ElementAt<ModelRule>(i);
                    if (String.Compare(rule.Name, result.ruleName, ignoreCase: true) == 0)
                    {
                        // Moving the last element of the array via Move Down button is a no-op
                        if (!up && (i >= ruleCount - 1))
                        {
                            break;
                        }

                        // Removing and then inserting swaps the rule with its neighbour. For
                        // example, with [A, B, C], moving B up removes index 1 to give [A, C],
                        // then inserts at 0 to give [B, A, C]. newIndex becomes 0 and the label
                        // shows "1".
                        rules.RemoveAt(i);

                        if (up)
                        {
                            newIndex = i - 1;
                        }
                        else
                        {
                            newIndex = i + 1;
                        }

                        // Re-insert the rule at its new position
                        rules.Insert(newIndex, rule);
                        swapHappened = true;

                        break;
                    }
                }
            }

            // The tree holds a copy of the model's order, so it is rebuilt and the moved rule
            // selected again by the name saved before the move.
            if (swapHappened)
            {
                // Apply the changes at the UI level
                InitializeTreeViewFromModel(true);
                SelectItemInTreeView(ModelTreeView, currentRuleName);

                PositionLabel.Content = (newIndex + 1).ToString();
            }
        }

        /// <summary>
        /// Gives the caret offset in the rule text box as a character index from the start of the
        /// text.
        /// </summary>
        public int GetCaretIndex()
        {
            return RuleTextTextBox.CaretIndex;
        }

        private void DisplayCaretPosition()
        {
            var caretIndex = GetCaretIndex();
            CurrentPosition.Content = String.Format("Current Position: {0}", caretIndex);
        }

        private void RuleTextTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Runs on every caret move or selection change, so rule validation is repeated on each
            // one.
            DisplayCaretPosition();
            ValidateRule();
        }
        
        #endregion

        #region Persistence
        #endregion

        #region Alert providers
        
        // Populates an alert provider type combo box based on the list of available providers
        private void PopulateAlertProviderComboBox(ComboBox comboBox)
        {
            // Lists the display names, which are the keys of the display-name-to-type map; the
            // type string is looked up again when one is chosen.
            comboBox.Items.Clear();

            foreach (var providerDisplayName in _map_alertProviderDisplayName_type.Keys)
            {
                comboBox.Items.Add(providerDisplayName);
            }
        }

        /// <summary>
        /// Fills the given combo box with the names of the current model's timers in model order.
        /// Whichever box is passed in, the auto-select of the first item checks and sets
        /// TimerComboBox.
        /// </summary>
        private void PopulateTimerComboBox(ComboBox comboBox)
        {
            comboBox.Items.Clear();

            foreach (var timer in _devTestEnvironment.CurrentModel.Timers)
            {
                comboBox.Items.Add(timer.Name);
            }

            if (TimerComboBox.Items.Count > 0)
            {
                TimerComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the sentence that describes the selected timer. It returns an empty string when
        /// nothing is selected or no timer has that name.
        /// </summary>
        private string GetTimerPropertyLabel()
        {
            var timerPropertyLabel = String.Empty;

            if (TimerComboBox.SelectedItem != null)
            {
                var timerName = TimerComboBox.SelectedItem as string;
                if (String.IsNullOrEmpty(timerName))
                {
                    return timerPropertyLabel;
                }

                // Get the timer with the provided name
                var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == timerName);
                if (timer == null)
                {
                    return timerPropertyLabel;
                }

                var intervalInSeconds = timer.IntervalInSeconds;

                // Any timer type other than OneTime gets the repeating wording. For example, a
                // repeating timer with 5 seconds gives "Set to execute every 5 seconds until
                // stopped."
                if (timer.TimerType == TimerType.OneTime)
                {
                    // An interval of 1 gets the singular wording, "1 second".
                    if (intervalInSeconds == 1)
                    {
                        timerPropertyLabel = "Set to execute one time 1 second after being started.";
                    }
                    else
                    {
                        timerPropertyLabel = String.Format("Set to execute one time, {0} seconds after being started.", intervalInSeconds);
                    }
                }
                else
                {
                    if (intervalInSeconds == 1)
                    {
                        timerPropertyLabel = "Set to execute every 1 second until stopped.";
                    }
                    else
                    {
                        timerPropertyLabel = String.Format("Set to execute every {0} seconds until stopped.", intervalInSeconds);
                    }
                }
            }
            return timerPropertyLabel;
        }

        private void PopulateAlertProviderDefinitionComboBox(ComboBox comboBox)
        {
            comboBox.Items.Clear();

            // Unlike the provider-type box, the defined providers are listed sorted by name.
            var providersOrderedByName = _devTestEnvironment.CurrentModel.AlertProviders.OrderBy(p => p.Name);
            foreach(var provider in providersOrderedByName)
            {
                comboBox.Items.Add(provider.Name);
            }
        }

        private void AlertProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selected index of -1 happens when the items are cleared, so the selection is
            // ignored then.
            if (AlertProviderComboBox.SelectedIndex != -1)
            {
                var providerTypeString = AlertProviderComboBox.SelectedItem.ToString();

                if (_map_alertProviderDisplayName_type.ContainsKey(providerTypeString))
                {
                    // Both grids are rebuilt for the new type without a provider definition, so
                    // every value cell starts empty.
                    CreateAlertProviderFields(_map_alertProviderDisplayName_type[providerTypeString], true);
                    CreateAlertProviderFields(_map_alertProviderDisplayName_type[providerTypeString], false);
                }
                else
                {
                    MessageBox.Show("An error occurred: the selected type is not supported", "Unexpected error");
                }
            }
        }

        /// <summary>
        /// Rebuilds either the mandatory or the optional property grid for a provider type. When
        /// providerDefinition is given, its current values are filled in.
        /// </summary>
        private void CreateAlertProviderFields(string alertProviderType, bool mandatoryFields, AlertProviderDefinition providerDefinition = null)
        {
            List<string> fields = new List<string>();
            try
            {
                // If the field list cannot be retrieved, the message is shown and the grid keeps
                // its previous rows.
                fields = mandatoryFields ? AlertingManager.GetMandatoryProviderFields(alertProviderType) : AlertingManager.GetOptionalProviderFields(alertProviderType);
            }
            catch(Exception)
            {
                MessageBox.Show("Internal error: the fields for the selected type could not be retrieved.");
                return;
            }

            Grid providerGrid;
            Label propertiesLabel;

            if (mandatoryFields)
            {
                // The mandatory grid always starts with a "Name" row, so it is never empty and the
                // provider name is edited alongside the type's required fields.
                fields.Insert(0, "Name");
                providerGrid = AlertProviderMandatoryFieldsGrid;
                propertiesLabel = MandatoryPropertiesLabel;
            }
            else
            {
                providerGrid = AlertProviderOptionalFieldsGrid;
                propertiesLabel = OptionalPropertiesLabel;
            }

            providerGrid.Children.Clear();
            providerGrid.RowDefinitions.Clear();

            // An empty optional list hides both the grid and its label. The rows are still rebuilt
            // below, so the grid can be shown again later.
            if (fields.Count == 0)
            {
                providerGrid.Visibility = Visibility.Collapsed;
                propertiesLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                providerGrid.Visibility = Visibility.Visible;
                propertiesLabel.Visibility = Visibility.Visible;
            }

            // Add the future number of rows to the grid
            for (var i = 0; i < fields.Count + 1; i++)
            {
                RowDefinition rowDef = new RowDefinition();
                rowDef.Height = new GridLength(25);
                providerGrid.RowDefinitions.Add(rowDef);
            }

            // Headers
            UIHelpers.PopulateGridHeaders(providerGrid, new string[] { "Property", "Value" });

            // Data
            for (var i = 0; i < fields.Count; i++)
            {
                // The raw field name is passed as the row key, while the first cell shows the
                // friendly label.
                var fieldName = fields[i];
                var fieldValue = String.Empty;

                if (providerDefinition != null)
                {
                    try
                    {
                        fieldValue = providerDefinition.LookupPropertyByName(fieldName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error retrieving value for property " + fieldName + ". " + ex.Message);
                        // If one value lookup fails, the loop stops, so the rows after that field
                        // are not added.
                        break;
                    }
                }

                var valuesForRow = new object[] { GetPropertyFriendlyName(fieldName), fieldValue };
                UIHelpers.PopulateGridRowForObjectArray(providerGrid, valuesForRow, fieldName, i, i, true, false);
            }
        }

        /// <summary>
        /// Turns known property names into readable labels; any other name comes back unchanged.
        /// </summary>
        private static String GetPropertyFriendlyName(String propertyName)
        {
            switch (propertyName)
            {
                case "IntegrationKey":
                    return "Integration key";
                case "RoutingKey":
                    return "Routing key";
                case "EntityId":
                    return "Entity ID";
                case "URL":
                    return "URL";
                default:
                    return propertyName;
            }
        }

        #endregion
 
        #region Data collection

        /// <summary>
        /// Deletes a data collection.
        /// </summary>
        private void RemoveDataCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes the collection named by the selected node and then selects the
            // data-collection root node. The status line is logged whether or not a collection was
            // found.
            if (CurrentDataContext.Type == DataType.DataCollection)
            {
                var collectionDefinition = _devTestEnvironment.CurrentModel.DataCollectionDefinitions.FirstOrDefault(c => c.Name == CurrentDataContext.Id);
                if (collectionDefinition != null)
                {
                    _devTestEnvironment.CurrentModel.DataCollectionDefinitions.Remove(collectionDefinition);
                    InitializeTreeViewFromModel(true);
                    SelectItemInTreeView(ModelTreeView, DataCollectionNodeHeader);
                }
            }
            
            LogStatus("The data collection was successfully removed.");
        }

        /// <summary>
        /// Adds a new data collection or updates an existing one.
        /// </summary>
        private void AddOrUpdateDataCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before the empty check, so a name made only of spaces is
            // rejected.
            var dataCollectionName = DataCollectionNameTextBox.Text.Trim();
            if (String.IsNullOrEmpty(dataCollectionName))
            {
                MessageBox.Show("The name of the collection cannot be empty");
                return;
            }

            // The placeholder id marks a new collection; any other id is the name of the existing
            // collection being edited.
            if (CurrentDataContext.Id == "__AddNewItemToTree__")
            {
                // Verify that there isn't an existing collection with the same name
                if (_devTestEnvironment.CurrentModel.DataCollectionDefinitions.Any(c => c.Name == dataCollectionName))
                {
                    MessageBox.Show("There is already a collection with this name.");
                }
                else
                {
                    // Add a new data collection
                    var collectionDefinition = new DataCollection();
                    collectionDefinition.Name = dataCollectionName;
                    collectionDefinition.PropertiesToTrack.Clear();
                    collectionDefinition.PropertiesToTrack.AddRange(_currentSelectedProperties);
                    _devTestEnvironment.CurrentModel.DataCollectionDefinitions.Add(collectionDefinition);
                }
            }
            else
            {
                // Find the existing collection definition
                var collectionDefinition = _devTestEnvironment.CurrentModel.DataCollectionDefinitions.FirstOrDefault(c => c.Name == CurrentDataContext.Id);
                if (collectionDefinition == null)
                {
                    MessageBox.Show("Failing to update the original data collection " + CurrentDataContext.Id, "Error");
                }
                else
                {
                    collectionDefinition.Name = dataCollectionName;
                    collectionDefinition.PropertiesToTrack.Clear();
                    collectionDefinition.PropertiesToTrack.AddRange(_currentSelectedProperties);
                }
            }

            // The collection is selected again under its new name, since the old node id may no
            // longer exist.
            InitializeTreeViewFromModel(true);
            SelectItemInTreeView(ModelTreeView, DataType.DataCollection, dataCollectionName);

            // Recreate the instances of all digital twin entities
            _devTestEnvironment.UpdateModel(_devTestEnvironment.CurrentModel.ModelName, _devTestEnvironment.CurrentModel);

            LogStatus("The data collection was successfully updated.");
        }

        #endregion

        /// <summary>
        /// Turns the selected display name into its provider type. An unknown name throws, and
        /// AddOrUpdateAlertProviderButton_Click catches it and shows the message.
        /// </summary>
        private string GetSelectedProvider()
        {
            // Find the type that matches the display name
            var providerType = AlertProviderComboBox.SelectedItem.ToString();
            if(_map_alertProviderDisplayName_type.ContainsKey(providerType))
            {
                return _map_alertProviderDisplayName_type[providerType];
            }
            throw new Exception("The selected provider is not supported.");
        }

        private void AddOrUpdateAlertProviderButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds a new definition from both property grids. It then either adds it as a new
            // provider or copies it into the existing one that the selected node names.
            if (CurrentDataContext.Type == DataType.AlertProvider)
            {
                var providerDefinition = new AlertProviderDefinition();
                try
                {
                    providerDefinition.AlertProviderType = GetSelectedProvider();
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error");
                    return;
                }

                // Optional properties are read first and their result is not checked. An empty
                // optional cell resets that property instead of failing.
                RetrieveProviderProperties(AlertProviderOptionalFieldsGrid, providerDefinition, false);
                // The mandatory grid includes the Name row. A missing mandatory value stops the
                // save, but the success status and the dictionary refresh below still run.
                if (RetrieveProviderProperties(AlertProviderMandatoryFieldsGrid, providerDefinition, true))
                {
                    if (CurrentDataContext.Id == "__AddNewItemToTree__")
                    {
                        // Verify that there isn't an existing provider with the same name
                        if (_devTestEnvironment.CurrentModel.AlertProviders.Any(p => p.Name == providerDefinition.Name))
                        {
                            MessageBox.Show("There's already a provider with that name. Please enter a unique name.");
                        }
                        else
                        {
                            // Add a new provider
                            _devTestEnvironment.CurrentModel.AlertProviders.Add(providerDefinition);
                        }
                    }
                    else
                    {
                        // Find the existing provider
                        var existingProviderDefinition = _devTestEnvironment.CurrentModel.AlertProviders.FirstOrDefault(p => p.Name == CurrentDataContext.Id);
                        if (existingProviderDefinition == null)
                        {
                            MessageBox.Show("We could not retrieve information about provider " + CurrentDataContext.Id, "Error");
                            return;
                        }

                        // Verify that no other provider already uses the new name
                        if (_devTestEnvironment.CurrentModel.AlertProviders.Any(p => p != existingProviderDefinition && p.Name == providerDefinition.Name))
                        {
                            MessageBox.Show("There's already a provider with that name. Please enter a unique name.");
                            return;
                        }

                        // The existing object is updated in place rather than replaced, so every
                        // reference to it in the model stays valid.
                        existingProviderDefinition.CopyFromOtherProvider(providerDefinition);
                    }

                    InitializeTreeViewFromModel(true);
                    SelectItemInTreeView(ModelTreeView, providerDefinition.Name);
                }

                LogStatus("The provider was successfully updated.");
            }

            // The name-keyed provider dictionary is rebuilt from the model after every click.
            // ToDictionary throws if two providers share a name, and the uniqueness checks above
            // keep names distinct.
            _devTestEnvironment.AlertProviders = _devTestEnvironment.CurrentModel.AlertProviders.ToDictionary(p => p.Name);
        }

        /// <summary>
        /// Copies each TextBox in the grid into the definition, using the TextBox's DataContext as
        /// the property name; non-TextBox children such as headers are skipped. It returns false
        /// when a TextBox has no property name or a mandatory value is empty.
        /// </summary>
        private bool RetrieveProviderProperties(Grid grid, AlertProviderDefinition providerDefinition, bool propertiesAreMandatory)
        {
            var success = true;

            foreach (var element in grid.Children)
            {
                if (element is TextBox)
                {
                    var currentTextBox = element as TextBox;
                    var fieldName = currentTextBox.DataContext as String;
                    if (string.IsNullOrEmpty(fieldName))
                    {
                        // A TextBox without a property name makes the result false, but the loop
                        // goes on so the other properties are still copied.
                        success = false;
                        continue;
                    }

                    var fieldValue = currentTextBox.Text.Trim();
                    if (String.IsNullOrEmpty(fieldValue))
                    {
                        if (propertiesAreMandatory)
                        {
                            // Stops at the first empty mandatory field; values copied from earlier
                            // rows stay set on providerDefinition.
                            MessageBox.Show("A value is required for the property '" + fieldName + "'", "Error");
                            return false;
                        }
                        else
                        {
                            // An empty optional field clears that property on the definition
                            // rather than storing an empty string.
                            providerDefinition.ResetPropertyByName(fieldName);
                        }
                    }
                    else
                    {
                        providerDefinition.SetPropertyByName(fieldName, fieldValue);
                    }
                }
            }

            return success;
        }
    }
}
