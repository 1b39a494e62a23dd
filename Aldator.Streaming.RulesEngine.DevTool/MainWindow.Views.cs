/*
 * Fills the main window's editing panels from the current rules model whenever a tree item is
 * chosen. It covers rules, alert providers, event lists, timers, test instances and simulation
 * instances. Most Handle*View methods check whether the item's Id is the add-new sentinel: if so
 * they reset the form to defaults, and otherwise they look the element up by name in
 * _devTestEnvironment.CurrentModel and copy its values into the controls. The event-list view
 * refills _currentSelectedProperties and _currentEventListDefinition, and the two property-tree
 * builders read that list to split properties into selected and available. Creating an instance
 * opens the CreateInstance dialog, builds a RuleBasedTwinModel, registers it with
 * AddOrUpdateInstance, then rebuilds the tree and reselects the new item.
 * ShowAppropriateStackPanel decides which panel is visible.
 */
namespace Aldator.Streaming.RulesEngine.DevTool
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    using CsvHelper;
    
    using Microsoft.Extensions.Logging;

    using Newtonsoft.Json;
    
    using Aldator.Streaming.DigitalTwin.Common;
    using Aldator.Streaming.DigitalTwin.Core;
    
    using Aldator.Streaming.RulesEngine.Common;
    using Aldator.Streaming.RulesEngine.Common.DataModel;
    using Aldator.Streaming.RulesEngine.DevTool.Windows;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Determines which set of dialogs to show in the tree.
        /// </summary>
        private void HandleRuleView(TreeDataContext context)
        {
            // Hides any validation status left over from the previously shown rule before the form
            // is refilled.
            RuleValidationStatus.Visibility = Visibility.Hidden;

            string ruleName = string.Empty;
            string timerName = string.Empty;

            RuleType ruleType = RuleType.MessageRule;

            (timerName, ruleName, ruleType) = GetCurrentRuleName(context.Id);

            // The sentinel name means add mode: the form is blanked, the remove button is hidden,
            // and the rendered paragraph is emptied, so nothing from an earlier rule leaks into
            // the new one.
            if (ruleName == TreeDataContext.AddNewElementToTreeItem)
            {
                RuleViewTitle.Content = "Add New Rule";
                AddOrUpdateRuleButton.Content = "Add to model";
                RemoveRuleButton.Visibility = Visibility.Hidden;
                RuleNameTextBox.Text = string.Empty;
                RuleTextTextBox.Text = string.Empty;
                RuleParagraph.Inlines.Clear();
            }
            else
            {
                RuleViewTitle.Content = "Update Existing Rule";
                AddOrUpdateRuleButton.Content = "Update model";
                RemoveRuleButton.Visibility = Visibility.Visible;

                // The rule is looked up in a different collection for each rule type, and every
                // name match ignores case. Message and simulation rules are flat lists. Timer
                // rules live inside their timer, so the timer is found by timerName first.
                ModelRule modelRule = null;

                if (ruleType == RuleType.MessageRule)
                {
                    modelRule = _devTestEnvironment.CurrentModel.MessageRules.Where(r => string.Compare(r.Name, ruleName, true) == 0).FirstOrDefault();
                }
                else if (ruleType == RuleType.TimerRule)
                {
                    RulesEngineTimer timer = _devTestEnvironment.CurrentModel.Timers.Where(t => string.Compare(t.Name, timerName, true) == 0).FirstOrDefault();

                    if (timer != null)
                    {
                        modelRule = timer.Rules.Where(r => string.Compare(r.Name, ruleName, true) == 0).FirstOrDefault();
                    }
                    else
                    {
                        // When the owning timer is missing, modelRule stays null. The user
                        // therefore sees this message box and then the placeholder text set
                        // further down.
                        MessageBox.Show("An error occurred while retrieving information about the timer containing this rule");
                    }
                }
                else if (ruleType == RuleType.SimulationRule)
                {
                    modelRule = _devTestEnvironment.CurrentModel.SimulationRules.Where(r => string.Compare(r.Name, ruleName, true) == 0).FirstOrDefault();
                }

                // modelRule is null when no name matched, the timer was missing, or the rule type
                // is none of the three handled. The name box then shows placeholder text instead
                // of a rule name.
                if (modelRule != null)
                {
                    RuleNameTextBox.Text = modelRule.Name;
                    RuleTextTextBox.Text = modelRule.Text;
                }
                else
                {
                    RuleNameTextBox.Text = "Something bad happened";
                    RuleTextTextBox.Text = string.Empty;
                }
            }
        }
        
        /// <summary>
        /// Add mode always starts with the "Splunk" provider type and an empty definition named
        /// "New Alert Provider". Edit mode uses the stored definition's own type.
        /// CreateAlertProviderFields is called once with each flag value, for the same type and
        /// definition.
        /// </summary>
        private void HandleAlertProviderView(TreeDataContext context)
        {
            if (context.Id == TreeDataContext.AddNewElementToTreeItem)
            {
                PopulateAlertProviderComboBox(AlertProviderComboBox);
                SelectAlertProviderInComboBox(AlertProviderComboBox, "Splunk");
                AlertProviderDefinition emptyDefinition = new AlertProviderDefinition();
                emptyDefinition.Name = "New Alert Provider";
                RemoveAlertProviderButton.IsEnabled = false;
                CreateAlertProviderFields("Splunk", true, emptyDefinition);
                CreateAlertProviderFields("Splunk", false, emptyDefinition);
                CreateAlertProviderButton.Content = "Add to model";
                AlertProviderViewTitle.Content = "Add a new alert provider";
            }
            else
            {
                CreateAlertProviderButton.Content = "Update model";
                AlertProviderViewTitle.Content = "Update an existing alert provider";
                RemoveAlertProviderButton.IsEnabled = true;

                // This name match is exact and case-sensitive, unlike the rule lookups above. If
                // nothing matches, only the titles and buttons change and the previous provider's
                // fields stay on screen.
                AlertProviderDefinition definition = _devTestEnvironment.CurrentModel.AlertProviders.Where(c => c.Name == context.Id).FirstOrDefault();

                if (definition != null)
                {
                    PopulateAlertProviderComboBox(AlertProviderComboBox);
                    SelectAlertProviderInComboBox(AlertProviderComboBox, definition.AlertProviderType);
                    CreateAlertProviderFields(definition.AlertProviderType, true, definition);
                    CreateAlertProviderFields(definition.AlertProviderType, false, definition);
                }
                else
                {
                    MessageBox.Show("An error occurred while retrieving information about " + context.Id);
                }
            }
        }

        /// <summary>
        /// The combo box holds display names, but the model stores provider types, so the map is
        /// searched in reverse for the first display name whose value equals the type. If no entry
        /// matches, the current selection is left unchanged.
        /// </summary>
        private void SelectAlertProviderInComboBox(ComboBox comboBox, string alertProvider)
        {
            string key = _map_alertProviderDisplayName_type.Keys.Where(k => _map_alertProviderDisplayName_type[k] == alertProvider).FirstOrDefault();
            if (!string.IsNullOrEmpty(key))
            {
                comboBox.SelectedItem = key;
            }
        }

        /// <summary>
        /// A null collection selects the first entry, which is the alphabetically first collection
        /// name. A collection whose name is not in the list leaves the current selection unchanged.
        /// </summary>
        private void SelectDataCollectionInComboBox(DataCollection dataCollectionDefinition)
        {
            if (dataCollectionDefinition != null)
            {
                if (EventListDataCollectionComboBox.Items.Contains(dataCollectionDefinition.Name))
                {
                    EventListDataCollectionComboBox.SelectedItem = dataCollectionDefinition.Name;
                }
            }
            else
            {
                EventListDataCollectionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Each visit replaces _currentSelectedProperties with a new empty list, and the collection
        /// combo is refilled before anything is selected in it. This keeps a previous event list's
        /// properties and names from carrying over.
        /// </summary>
        private void HandleEventListView(TreeDataContext context)
        {
            EventListDefinition definition = null;
            _currentSelectedProperties = new List<string>();
            PopulateEventListDataCollectionComboBox();

            if (context.Id == TreeDataContext.AddNewElementToTreeItem)
            {
                // Create default definition.
                definition = new EventListDefinition();
                definition.Name = "NewEventList";
                // New event lists default to keeping at most 1000 events for 60 days.
                definition.RetentionPolicy = new EventRetentionPolicy()
                {
                    MaxCount = 1000,
                    ExpirationInDays = 60
                };

                CreateListButton.Content = "Add to model";
                EventListViewTitle.Content = "Add a new event list";
                _currentEventListDefinition = definition;
                RemoveEventListButton.IsEnabled = false;
            }
            else
            {
                // The definition is matched by exact name. On failure the method returns before
                // the title, buttons or text boxes are touched.
                definition = _devTestEnvironment.CurrentModel.EventListDefinitions.Where(c => c.Name == context.Id).FirstOrDefault();

                if (definition == null)
                {
                    MessageBox.Show("An error occurred while retrieving information about " + context.Id);
                    return;
                }
                else
                {
                    _currentEventListDefinition = definition;
                }

                CreateListButton.Content = "Update model";
                EventListViewTitle.Content = "Update an existing event list";

                // Only reached when the lookup above succeeded, so definition is not null here.
                DataCollection collectionDefinition = _devTestEnvironment.CurrentModel.DataCollectionDefinitions.Where(c => c.Name == definition.DataCollectionName).FirstOrDefault();

                if (collectionDefinition != null)
                {
                    // Copies the collection's tracked properties into the shared selection list.
                    // The two property trees later read this list to decide what is shown as
                    // selected and what as available.
                    _currentSelectedProperties.AddRange(collectionDefinition.PropertiesToTrack);
                }
                else
                {
                    // The message names the missing collection. Because collectionDefinition is
                    // null here, the call below falls back to selecting the first collection in
                    // the combo.
                    MessageBox.Show($"This event list is configured to use a data collection named {definition.DataCollectionName}, which is missing or has been renamed. " +
                                   $"\n\nPlease select a valid collection and save your changes.", "Missing item");
                }

                SelectDataCollectionInComboBox(collectionDefinition);

                RemoveEventListButton.IsEnabled = true;
            }

            // A stored definition must carry a RetentionPolicy, because both of its fields are
            // read here without a null check.
            if (definition != null)
            {
                EventListNameTextBox.Text = definition.Name;
                MaxCountTextBox.Text = definition.RetentionPolicy.MaxCount.ToString();
                ExpirationTextBox.Text = definition.RetentionPolicy.ExpirationInDays.ToString();
            }
        }

        /// <summary>
        /// The combo is cleared first so that repeated visits do not add the same name twice. Names
        /// are added in sorted order, so index 0 is the alphabetically first collection.
        /// </summary>
        private void PopulateEventListDataCollectionComboBox()
        {
            EventListDataCollectionComboBox.Items.Clear();
            foreach (DataCollection c in _devTestEnvironment.CurrentModel.DataCollectionDefinitions.OrderBy(c => c.Name))
            {
                EventListDataCollectionComboBox.Items.Add(c.Name);
            }
        }

        /// <summary>
        /// Rebuilds the selected tree from _currentSelectedProperties in sorted order, with each
        /// node's DataContext set to the given collection.
        /// </summary>
        private void PopulateSelectedPropertiesToTrack(DataCollection collectionDefinition)
        {
            TreeView tree = SelectedPropertiesTreeView;
            tree.Items.Clear();

            foreach (string p in _currentSelectedProperties.OrderBy(p => p))
            {
                TreeViewItem item = new TreeViewItem();
                item.Header = p;
                item.DataContext = collectionDefinition;
                tree.Items.Add(item);
            }
        }

        /// <summary>
        /// The available tree is the complement of the selected list. It has an instance-property
        /// root followed by an incoming-property root.
        /// </summary>
        private void PopulateAvailablePropertiesToTrack(DataCollection collectionDefinition)
        {
            TreeView tree = AvailablePropertiesTreeView;
            tree.Items.Clear();

            AddAvailablePropertiesForType(DataType.InstanceProperty, collectionDefinition, tree);
            AddAvailablePropertiesForType(DataType.IncomingProperty, collectionDefinition, tree);
        }

        /// <summary>
        /// Incoming properties are shown with an "Incoming." prefix, and the filter compares that
        /// prefixed name against the selected list. For example, an incoming property "Temp"
        /// becomes "Incoming.Temp" and is skipped if the list already holds that string. Instance
        /// properties are compared unprefixed.
        /// </summary>
        private void AddAvailablePropertiesForType(DataType dataType, DataCollection collectionDefinition, TreeView tree)
        {
            TreeViewItem rootNode = new TreeViewItem();
            rootNode.IsExpanded = true;
            List<ModelProperty> properties = null;
            string prefix = string.Empty;

            switch (dataType)
            {
                case DataType.InstanceProperty:
                    rootNode.Header = InstanceNodeHeader;
                    properties = _devTestEnvironment.CurrentModel.InstanceProperties;
                    break;

                case DataType.IncomingProperty:
                    rootNode.Header = IncomingPropertiesNodeHeader;
                    properties = _devTestEnvironment.CurrentModel.MessageProperties.Incoming;
                    prefix = "Incoming.";
                    break;

                // Any other data type returns before a root node is added, so it contributes
                // nothing to the tree.
                default:
                    return;
            }

            // The root is added even when every property is filtered out, so it can appear with no
            // children.
            tree.Items.Add(rootNode);

            foreach (ModelProperty p in properties.OrderBy(p => p.Name))
            {
                string fullName = $"{prefix}{p.Name}";
                if (!_currentSelectedProperties.Contains(fullName))
                {
                    TreeViewItem propertyNode = new TreeViewItem();
                    propertyNode.Header = fullName;
                    propertyNode.DataContext = collectionDefinition;
                    rootNode.Items.Add(propertyNode);
                }
            }
        }

        private void HandleSimulationView(TreeDataContext context)
        {
            if (context.Id != TreeDataContext.AddNewElementToTreeItem)
            {                
                // The model name comes from the item's metadata. A missing "ModelName" key yields
                // an empty string.
                string modelName = context.Metadata.ContainsKey("ModelName") ? context.Metadata["ModelName"].ToString() : "";

                PopulateGridWithInstanceProperties(PropertyTableGrid, context, modelName);
            }
            else
            {
                // Create instance.
                string modelName = context.Metadata.ContainsKey("ModelName") ? context.Metadata["ModelName"].ToString() : "";

                if (string.IsNullOrEmpty(modelName))
                {
                    MessageBox.Show("The instance cannot be tied to a model.", "Error");
                    return;
                }

                // Simulation instances may belong to any loaded model, so the model is found by
                // name in _devTestEnvironment.Models rather than taken from CurrentModel.
                RulesEngineModel model = _devTestEnvironment.Models.Where(m => m.ModelName == modelName).FirstOrDefault();

                if (model == null)
                {
                    MessageBox.Show($"The instance is tied to a model that cannot be found ({modelName}).", "Error");
                    return;
                }

                CreateInstance d = new CreateInstance(model, null);

                // A false or null dialog result counts as cancel and goes to the final else
                // branch.
                if (d.ShowDialog(out Dictionary<string, ModelPropertyObject> propertyValues) == true)
                {
                    if (propertyValues.ContainsKey(BuiltInPropertyNames.InstanceId))
                    {
                        string instanceId = propertyValues[BuiltInPropertyNames.InstanceId].Value as string;

                        // Simulation instances are keyed first by model name and then by instance
                        // id. The null-conditional with == true treats a missing inner dictionary
                        // as having no duplicate.
                        if (_devTestEnvironment.SimulationInstances.ContainsKey(modelName))
                        {
                            if (_devTestEnvironment.SimulationInstances[modelName]?.ContainsKey(instanceId) == true)
                            {
                                MessageBox.Show($"An instance with the ID {instanceId} already exists.", "Cannot create instance");
                                // Select the instance root node to allow user to create a different instance.
                                SelectRootForType(SimulationInstanceTreeView, DataType.Instance);
                                return;
                            }
                        }

                        // Get instance properties as strings coming back as request.
                        RuleBasedTwinModel instance = new RuleBasedTwinModel()
                        {
                            Model = model.ModelName,
                            Id = propertyValues[BuiltInPropertyNames.InstanceId].Value as string
                        };

                        // The copy loop below only assigns keys that InstanceProperties already
                        // contains after Init. Dialog values whose keys are not present at that
                        // point are dropped.
                        instance.Init(propertyValues[BuiltInPropertyNames.InstanceId].Value as string, modelName);

                        foreach (KeyValuePair<string, ModelPropertyObject> p in propertyValues)
                        {
                            if (instance.InstanceProperties.ContainsKey(p.Key))
                            {
                                instance.InstanceProperties[p.Key] = p.Value;
                            }
                        }

                        // The environment is updated before the tree is refreshed, so the
                        // refreshed tree already includes the new instance when it is reselected
                        // by model name and id.
                        _devTestEnvironment.AddOrUpdateInstance(instance);

                        SelectRoot(SimulationInstanceTreeView);

                        RefreshSimulationTreeView();

                        SelectItemInMultipleModelTreeView(SimulationInstanceTreeView, modelName, instanceId);
                        // SimulationInstances.Count counts model entries, not individual
                        // instances, so one model holding any instance is enough to enable the
                        // button.
                        ClearInstanceButton.IsEnabled = _devTestEnvironment.SimulationInstances.Count > 0;
                    }
                    else
                    {
                        MessageBox.Show($"You need to provide an ID to create a new instance.");
                        // Select the instance root node to allow user to create a different instance.
                        SelectRootForType(SimulationInstanceTreeView, DataType.Instance);
                    }
                }
                else
                {
                    // After a cancel, the item labelled with the current model's name plus "
                    // instances" is selected in the simulation tree.
                    SelectItemInTreeView(SimulationInstanceTreeView, $"{_devTestEnvironment.CurrentModel.ModelName} instances");
                }
            }
        }

        /// <summary>
        /// Mirrors the simulation flow, but is limited to CurrentModel and TestInstances, and the
        /// dialog also receives CurrentDataContext. After an add, the whole tree is rebuilt from
        /// the model before the new instance is selected by id.
        /// </summary>
        private void HandleTestView(TreeDataContext context)
        {
            if (context.Id == TreeDataContext.AddNewElementToTreeItem)
            {
                CreateInstance d = new CreateInstance(_devTestEnvironment.CurrentModel, CurrentDataContext);

                if (d.ShowDialog(out Dictionary<string, ModelPropertyObject> propertyValues) == true)
                {
                    if (propertyValues.ContainsKey(BuiltInPropertyNames.InstanceId))
                    {
                        string instanceId = propertyValues[BuiltInPropertyNames.InstanceId].Value as string;

                        if (_devTestEnvironment.TestInstances.ContainsKey(_devTestEnvironment.CurrentModel.ModelName))
                        {
                            if (_devTestEnvironment.TestInstances[_devTestEnvironment.CurrentModel.ModelName]?.ContainsKey(instanceId) == true)
                            {
                                MessageBox.Show($"An instance with the ID {instanceId} already exists.", "Cannot create instance");
                                // Select the instance root node to allow user to create a different instance.
                                SelectRootForType(InstanceTreeView, DataType.Instance);
                                return;
                            }
                        }

                        // Get instance properties as strings coming back as request.
                        RuleBasedTwinModel instance = new RuleBasedTwinModel()
                        {
                            Model = _devTestEnvironment.CurrentModel.ModelName,
                            Id = propertyValues[BuiltInPropertyNames.InstanceId].Value as string
                        };

                        instance.Init(propertyValues[BuiltInPropertyNames.InstanceId].Value as string, _devTestEnvironment.CurrentModel.ModelName);

                        foreach (KeyValuePair<string, ModelPropertyObject> p in propertyValues)
                        {
                            if (instance.InstanceProperties.ContainsKey(p.Key))
                            {
                                instance.InstanceProperties[p.Key] = p.Value;
                            }
                        }

                        _devTestEnvironment.AddOrUpdateInstance(instance);

                        // Rebuilding the tree before selecting by id is what makes the new
                        // instance findable in InstanceTreeView.
                        InitializeTreeViewFromModel(true);

                        SelectItemInTreeView(InstanceTreeView, instanceId);
                    }
                    else
                    {
                        MessageBox.Show($"You need to provide an ID to create a new instance.");
                        // Select the instance root node to allow user to create a different instance.
                        SelectRootForType(InstanceTreeView, DataType.Instance);
                    }
                }
                else
                {
                    SelectItemInTreeView(InstanceTreeView, $"{_devTestEnvironment.CurrentModel.ModelName} instances");
                }
            }
            else
            {
                // Clear any new received messages in the message table before
                // loading the message table with instance properties.
                RetrievedMessageTableGrid.Children.Clear();

                PopulateGridWithInstanceProperties(PropertyTableGrid, context, _devTestEnvironment.CurrentModel.ModelName);

                // The message table gets a synthetic string column "Instance ID" ahead of the
                // model's incoming message properties.
                List<ModelProperty> properties = new List<ModelProperty>();
                properties.Add(new ModelProperty() { Name = "Instance ID", Type = ModelPropertyType.String });
                properties.AddRange(_devTestEnvironment.CurrentModel.MessageProperties.Incoming);

                Dictionary<string, string> additionalColumns = new Dictionary<string, string>();

                // "__InstancesNode__" is the id of the instances root node, so no instance id is
                // prefilled there. For a concrete instance such as "pump-1", the extra column map
                // becomes { "Instance ID": "pump-1" }.
                if (CurrentDataContext.Id != "__InstancesNode__")
                {
                    additionalColumns.Add("Instance ID", CurrentDataContext.Id);
                }

                UIHelpers.PopulateGridWithMessageProperties(MessageTableGrid, _devTestEnvironment.CurrentModel.ModelName,
                    properties, additionalColumns, CurrentDataContext, _debugMode, true, false);
                // All three rule debug grids are refreshed. The timer grid uses the timer combo's
                // current selection, which is null when nothing is selected or the item is not a
                // string.
                PopulateGridWithRules(DebugRuleExecutionGrid, RuleType.MessageRule, null, true);
                PopulateGridWithRules(TimerDebugRuleExecutionGrid, RuleType.TimerRule, TimerComboBox.SelectedItem as string, true);
                PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);

                // Loop and populate send to source messages.
                PopulateGridWithSendToSourceMessages();
            }
        }

        /// <summary>
        /// The grid is shown only when the model has at least one message rule, and the label is
        /// shown otherwise, so exactly one of the two is visible.
        /// </summary>
        private void HandleRuleSummaryView()
        {
            if (_devTestEnvironment.CurrentModel.MessageRules.Count > 0)
            {
                NoRulesLabel.Visibility = Visibility.Collapsed;
                RuleSummaryGrid.Visibility = Visibility.Visible;
                PopulateGridWithRules(RuleSummaryGrid, RuleType.MessageRule, null, false);
            }
            else
            {
                RuleSummaryGrid.Visibility = Visibility.Collapsed;
                NoRulesLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same visibility switch as the message rule summary, driven by the simulation rule count.
        /// </summary>
        private void HandleSimulationRuleSummaryView()
        {
            if (_devTestEnvironment.CurrentModel.SimulationRules.Count > 0)
            {
                NoSimulationRulesLabel.Visibility = Visibility.Collapsed;
                SimulationRuleSummaryGrid.Visibility = Visibility.Visible;
                PopulateGridWithRules(SimulationRuleSummaryGrid, RuleType.SimulationRule, null, false);
            }
            else
            {
                SimulationRuleSummaryGrid.Visibility = Visibility.Collapsed;
                NoSimulationRulesLabel.Visibility = Visibility.Visible;
            }
        }

        private void HandleTimerView(TreeDataContext context)
        {
            if (context.Id == TreeDataContext.AddNewElementToTreeItem)
            {
                // Add mode hides all rule-related parts, because a timer that does not exist yet
                // has no rules, and it blanks the name and interval fields.
                TimerRuleLabel.Visibility = Visibility.Collapsed;
                TimerRuleText.Visibility = Visibility.Collapsed;
                TimerRuleSummaryGrid.Visibility = Visibility.Collapsed;
                RemoveTimerButton.IsEnabled = false;

                TimerNameTextBox.Text = string.Empty;
                TimerTypeComboBox.SelectedIndex = 0;
                TimerIntervalTextBox.Text = string.Empty;
                AddOrUpdateTimer.Content = "Add";
            }
            else
            {
                // The timer is found by exact name using CurrentDataContext.Id, not the context
                // parameter. If no timer matches, the form is left exactly as it was.
                RulesEngineTimer timer = _devTestEnvironment.CurrentModel.Timers.Where(t => t.Name == CurrentDataContext.Id).FirstOrDefault();

                if (timer != null)
                {
                    if (timer.Rules.Count > 0)
                    {
                        NotTimerRulesLabel.Visibility = Visibility.Collapsed;
                        PopulateGridWithRules(TimerRuleSummaryGrid, RuleType.TimerRule, timer.Name, false);
                    }
                    else
                    {
                        NotTimerRulesLabel.Visibility = Visibility.Visible;
                    }

                    // The rule grid is visible only when the timer has rules, matching the label
                    // branch above.
                    TimerRuleSummaryGrid.Visibility = timer.Rules.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    TimerRuleLabel.Visibility = Visibility.Visible;
                    TimerRuleText.Visibility = Visibility.Visible;
                    RemoveTimerButton.IsEnabled = true;
                    AddOrUpdateTimer.Content = "Update";

                    TimerNameTextBox.Text = timer.Name;
                    // The type is selected by its enum name as a string, so the combo items must
                    // be those same strings or the selection stays unchanged.
                    TimerTypeComboBox.SelectedItem = timer.TimerType.ToString();
                    TimerIntervalTextBox.Text = timer.IntervalInSeconds.ToString();
                    TimerAutoStartCheckBox.IsChecked = timer.AutoStart;
                }
            }
        }

        /// <summary>
        /// When the model has no timers, the method returns after showing the label and before the
        /// grid is cleared.
        /// </summary>
        private void HandleTimerSummaryView()
        {
            Grid timerSummaryGrid = TimerSummaryGrid;

            if (_devTestEnvironment.CurrentModel?.Timers.Count == 0)
            {
                TimerSummaryViewLabel.Visibility = Visibility.Visible;
                return;
            }

            TimerSummaryViewLabel.Visibility = Visibility.Hidden;

            List<RulesEngineTimer> timers = _devTestEnvironment.CurrentModel.Timers;

            timerSummaryGrid.Children.Clear();
            timerSummaryGrid.RowDefinitions.Clear();

            // Set up the correct number of rows.
            for (int i = 0; i <= timers.Count; i++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                rowDefinition.Height = new GridLength(25);
                timerSummaryGrid.RowDefinitions.Add(rowDefinition);
            }

            UIHelpers.PopulateGridHeaders(timerSummaryGrid, new string[] { "Name", "Type", "Interval (sec.)", "Auto-start" });

            int rowCount = 0;

            foreach (RulesEngineTimer t in timers)
            {
                // Each row shows the name, type, interval in seconds and auto-start flag, in the
                // same order as the headers above.
                object[] dataRow = new object[] { t.Name, t.TimerType, t.IntervalInSeconds, t.AutoStart };
                UIHelpers.PopulateGridRowForObjectArray(timerSummaryGrid, dataRow, null, rowCount, rowCount, false, false);

                rowCount++;
            }
        }

        private void HandleIncomingMessageSummaryView()
        {
            // Can't have incoming property values if no rules are defined.
            if (_devTestEnvironment.CurrentModel.MessageRules.Count > 0)
            {
                // Both "no rules" and "no properties" labels are hidden or shown together, tied to
                // the message rule count.
                NoIncomingRulesLabel.Visibility = Visibility.Collapsed;
                NoIncomingPropertiesLabel.Visibility = Visibility.Collapsed;
                IncomingMessagePropertySummaryGrid.Visibility = Visibility.Visible;
                PopulateGridWithSummaryProperties(IncomingMessagePropertySummaryGrid, DataType.IncomingProperty);
                PopulateGridWithRules(IncomingMessageRuleSummaryGrid, RuleType.MessageRule, null, false);
            }
            else
            {
                IncomingMessagePropertySummaryGrid.Visibility = Visibility.Collapsed;
                NoIncomingRulesLabel.Visibility = Visibility.Visible;
                NoIncomingPropertiesLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only the two property root node types are handled. Any other data type leaves both
        /// summary grids untouched.
        /// </summary>
        private void HandlePropertySummaryView(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.InstancePropertyRootNode:
                    PopulateGridWithSummaryProperties(InstanceSummaryGrid, DataType.InstanceProperty);
                    break;
                case DataType.IncomingPropertyRootNode:
                    PopulateGridWithSummaryProperties(IncomingSummaryGrid, DataType.IncomingProperty);
                    break;
            }
        }

        /// <summary>
        /// Every mapped panel and the simulation view are hidden first, so at most one of them ends
        /// up visible.
        /// </summary>
        private void ShowAppropriateStackPanel(TreeDataContext context)
        {
            // Turn off all stack panels, then work out
            // which one we need to show.
            SummaryViewLabel.Visibility = Visibility.Hidden;
            RuleSummaryViewLabel.Visibility = Visibility.Hidden;

            foreach (DataType key in _map_dataType_stackPanel.Keys)
            {
                _map_dataType_stackPanel[key].Visibility = Visibility.Hidden;
            }

            SimulationView.Visibility = Visibility.Hidden;

            if (context != null && _map_dataType_stackPanel.ContainsKey(context.Type))
            {
                // On the tab at index 2, a mapped item shows SimulationView instead of its own
                // panel.
                if (MainTabControl.SelectedIndex == 2)
                {
                    SimulationView.Visibility = Visibility.Visible;
                }
                else
                {
                    // An unmapped type or a null context falls through to the ModelRoot panel,
                    // which therefore must be present in the map.
                    _map_dataType_stackPanel[context.Type].Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Show the default model view.
                _map_dataType_stackPanel[DataType.ModelRoot].Visibility = Visibility.Visible;
            }
        }
    }
}
