/*
 * Lets the user edit the current model's properties and rules from the tree view and editor panel,
 * and shows the messages and log output the test environment has produced. Each click handler
 * reads CurrentDataContext (Type and Id) to find the target list and item; an Id of
 * "__AddNewItemToTree__" means create rather than update. The handler validates the input and asks
 * GetUserConfirmation before it changes any list. It then edits _devTestEnvironment.CurrentModel
 * in place and calls InitializeTreeViewFromModel and a select helper so the tree matches the model
 * again. Anomaly detection settings for a property are kept in step with a "Datapoints-<property>"
 * data collection and its event lists. The message methods turn log messages and stored messages
 * into MessageToDisplay rows for UIHelpers to draw.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.DigitalTwin.Common;
using Microsoft.Extensions.Logging;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System.Windows.Documents;
using NLog.Extensions.Logging;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds one child node per property under item, with the label "Name: Type". For example, a
        /// property Temp of type Number becomes "Temp: Number" and is not greyed. The parent's
        /// TreeDataContext.Id decides which built-in labels are greyed. Each child gets a
        /// TreeDataContext holding the given type and the bare property name, which the click
        /// handlers later read back through CurrentDataContext.
        /// </summary>
        private void AddPropertiesToTreeViewItem(List<ModelProperty> properties, TreeViewItem item, DataType type)
        {
            bool isInstanceProperties = false;
            bool isIncomingProperties = false;
            bool isSendToTwinProperties = false;

            // An item with no TreeDataContext leaves all three flags false, so none of its
            // properties is greyed.
            TreeDataContext context = (item.DataContext as TreeDataContext);
            if (context != null)
            {
                isInstanceProperties = (context.Id == "__InstancePropertiesNode__");
                isIncomingProperties = (context.Id == "__LogMessagePropertiesNode__");
                isSendToTwinProperties = (context.Id == "__SendToTwinPropertiesNode__");
            }

            // Add the properties 
            foreach (ModelProperty prop in properties)
            {
                // We should grey-out built-in properties, as 'instanceId' and 'modelName' can't be changed.
                // For incoming properties, only the message and the severity are fixed, but the name can be changed
                string itemLabel = string.Format("{0}: {1}", prop.Name, prop.Type);

                // The checks compare the whole label, so a built-in name only matches with the
                // expected type. Severity must be Number; a Severity of type String stays black.
                Run itemRun = new Run(itemLabel);
                if (isInstanceProperties &&
                    (String.Compare(itemLabel, BuiltInPropertyNames.InstanceId + ": String") == 0 ||
                    String.Compare(itemLabel, BuiltInPropertyNames.ModelName + ": String") == 0))
                {
                    // Greying only changes the text colour. The remove and update handlers refuse
                    // the instance built-ins separately, by Id.
                    itemRun.Foreground = Brushes.DarkGray;
                }
                else if (isSendToTwinProperties &&
                    (String.Compare(itemLabel, BuiltInPropertyNames.TargetTwinId + ": String") == 0 ||
                    String.Compare(itemLabel, BuiltInPropertyNames.TargetModel + ": String") == 0))
                {
                    itemRun.Foreground = Brushes.DarkGray;
                }
                else if (isIncomingProperties && 
                    (String.Compare(itemLabel, BuiltInPropertyNames.Message + ": String") == 0 ||
                    String.Compare(itemLabel, BuiltInPropertyNames.Severity + ": Number") == 0))
                { 
                    itemRun.Foreground = Brushes.DarkGray;
                }
                

                TreeViewItem newItem = new TreeViewItem();
                newItem.Header = itemRun;
                // The header is a Run, so the tooltip repeats the plain label text.
                newItem.ToolTip = itemLabel;

                // Id holds the property name, not the label; the handlers use it to look the
                // property up.
                newItem.DataContext = new TreeDataContext()
                {
                    Type = type,
                    Id = prop.Name
                };

                item.Items.Add(newItem);
            }
        }

        /// <summary>
        /// Removes the selected property from the list chosen by CurrentDataContext.Type: message
        /// incoming properties for IncomingProperty, and instance properties for InstanceProperty
        /// or any other type. It then rebuilds the tree and selects the root node for that type.
        /// </summary>
        private void RemovePropertyButton_Click(object sender, RoutedEventArgs e)
        {
            List<ModelProperty> props = _devTestEnvironment.CurrentModel.InstanceProperties;
            DataType contextType = this.CurrentDataContext.Type;

            switch (this.CurrentDataContext.Type)
            {
                case DataType.InstanceProperty:
                    props = _devTestEnvironment.CurrentModel.InstanceProperties;

                    // The Id is the property name, so this refuses the two instance built-ins
                    // before anything is changed.
                    if ((String.Compare(this.CurrentDataContext.Id, BuiltInPropertyNames.InstanceId) == 0) ||
                        (String.Compare(this.CurrentDataContext.Id, BuiltInPropertyNames.ModelName) == 0))
                    {
                        // trying to remove built-in property
                        MessageBox.Show("You cannot modify or remove the built-in properties.", "Built-in properties");
                        return;
                    }
                    break;
                case DataType.IncomingProperty:
                    props = _devTestEnvironment.CurrentModel.MessageProperties.Incoming;
                    break;
            }

            // The lookup is exact and case-sensitive. If nothing matches, the list is not changed.
            ModelProperty propertyToRemove = props.FirstOrDefault(r => r.Name == this.CurrentDataContext.Id);
            if (propertyToRemove != null)
            {
                if (GetUserConfirmation(true))
                {
                    props.Remove(propertyToRemove);
                    // Rebuilding the tree drops the old selection, so the root for the type is
                    // selected afterwards.
                    InitializeTreeViewFromModel(true);
                }
            }

            // contextType was read before the rebuild, so the root is chosen from the type of the
            // item that was selected when the button was clicked.
            SelectRootForType(ModelTreeView, contextType);

            LogStatus("The property was successfully removed.", true);
        }

        /// <summary>
        /// GetCurrentRuleName splits the selected Id into a timer name, a rule name and a rule
        /// type. The rule is then saved to the matching list: the model's message rules, the named
        /// timer's rules, or the simulation rules for any other type.
        /// </summary>
        private void AddOrUpdateRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // These starting values are overwritten at once by the tuple deconstruction below.
            string ruleName = string.Empty;
            string timerName = string.Empty;
            RuleType ruleType = RuleType.MessageRule;

            (timerName, ruleName, ruleType) = GetCurrentRuleName(this.CurrentDataContext.Id);

            if (ruleType == RuleType.MessageRule)
            {
                this.AddRule(this._devTestEnvironment.CurrentModel.MessageRules, ruleName, ruleType);
            }
            else if (ruleType == RuleType.TimerRule)
            {
                // The timer is found by exact name. If there is no such timer, an error box is
                // shown and the model is not changed.
                RulesEngineTimer timer = this._devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == timerName);
                if (timer != null)
                {
                    this.AddRule(timer.Rules, ruleName, ruleType);
                }
                else
                {
                    MessageBox.Show("An error occurred while retrieving the timer information.");
                }
            }
            else
            {
                this.AddRule(this._devTestEnvironment.CurrentModel.SimulationRules, ruleName, ruleType);
            }

            return;
        }

        /// <summary>
        /// Validates the name and text from the editor boxes with ExecutionHelper.ValidateRule
        /// against the current model before any change. A ruleName of "__AddNewItemToTree__"
        /// appends a new rule. Any other ruleName names the existing rule to overwrite, whose name
        /// may be changed to the text box value. Errors go to RuleValidationStatus, not to a
        /// message box.
        /// </summary>
        private void AddRule(List<ModelRule> ruleList, string ruleName, RuleType ruleType)
        {
            (bool success, string APIResponse) = this.ExecutionHelper.ValidateRule(_devTestEnvironment.CurrentModel, this.RuleNameTextBox.Text, this.RuleTextTextBox.Text, ruleType);
            if (success == true)
            {
                if (ruleName == "__AddNewItemToTree__")
                {
                    // We're adding a new item
                    ModelRule newRule = new ModelRule()
                    {
                        Name = this.RuleNameTextBox.Text,
                        Text = this.RuleTextTextBox.Text,
                        Type = ruleType
                    };

                    // First find out if the property exists in the collection.
                    if (ruleList.Any(r => r.Name == newRule.Name))
                    {
                        // The duplicate check is exact and case-sensitive, and covers only
                        // ruleList. A rule with the same name can still exist in another timer or
                        // in another rule list.
                        this.RuleValidationStatus.Content = "Could not add the rule as there's already a rule with that name.";
                        this.RuleValidationStatus.Visibility = Visibility.Visible;

                        return;
                    }

                    // If GetUserConfirmation returns false, the rule is not added and the tree is
                    // left as it was.
                    if (this.GetUserConfirmation(true))
                    {
                        ruleList.Add(newRule);

                        // The rebuild creates new nodes, so the new rule is selected again by its
                        // name.
                        this.InitializeTreeViewFromModel(true);
                        this.SelectItemInTreeView(this.ModelTreeView, newRule.Name);

                        this.LogStatus("The new rule was successfully added.", true);
                    }
                }
                else
                {
                    // The lookup uses the name from the selected tree item, not the text box, so a
                    // rename still finds the original rule.
                    ModelRule originalRule = ruleList.FirstOrDefault(r => r.Name == ruleName);
                    if (originalRule == null)
                    {
                        // Reached when no rule in the list has the name taken from the selected
                        // tree item.
                        this.RuleValidationStatus.Content = "Could not update the rule. Internal error.";
                        this.RuleValidationStatus.Visibility = Visibility.Visible;

                        return;
                    }

                    if (this.GetUserConfirmation(true))
                    {
                        // Go ahead and update the properties
                        originalRule.Name = this.RuleNameTextBox.Text;
                        // The rule object is changed in place, so it keeps its Type and its
                        // position in the list.
                        originalRule.Text = this.RuleTextTextBox.Text;


                        this.InitializeTreeViewFromModel(true);
                        this.SelectItemInTreeView(this.ModelTreeView, originalRule.Name);

                        this.LogStatus("The rule was successfully updated.", true);
                    }
                }
            }
            else
            {
                // Shown for both new and existing rules when validation fails. The model is not
                // touched in that case.
                this.RuleValidationStatus.Content = "Could not add the rule as it is invalid: " + APIResponse;
                this.RuleValidationStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds a candidate property from the editor controls and picks the target list the same
        /// way as the remove handler. It checks the initial value against the chosen type. It then
        /// appends the property or updates the selected one in place, and brings the model's
        /// anomaly detection definitions, data collections and event lists into line with
        /// _currentAnomalyDetectionDefinition.
        /// </summary>
        private void AddOrUpdatePropertyButton_Click(object sender, RoutedEventArgs e)
        {
            DataType contextType = this.CurrentDataContext.Type;

            // This is a reverse lookup in a map from type to combo index. If no entry has the
            // selected index, FirstOrDefault returns a default pair, so type becomes the enum's
            // default value.
            ModelPropertyType type = _map_propertyType_comboBoxItemId.FirstOrDefault(p => p.Value == this.PropertyTypeCombo.SelectedIndex).Key;
            // Empty text becomes null. A null value skips the type check below and stores no
            // initial value.
            Object value = String.IsNullOrEmpty(this.InitialValueTextBox.Text) ? null : this.InitialValueTextBox.Text;

            ModelProperty newProperty = new ModelProperty()
            {
                Name = this.PropertyNameTextBox.Text,
                Type = type,
                InitialValue = value
            };

            List<ModelProperty> props = _devTestEnvironment.CurrentModel.InstanceProperties;

            switch (this.CurrentDataContext.Type)
            {
                case DataType.InstanceProperty:
                    props = _devTestEnvironment.CurrentModel.InstanceProperties;

                    if ((String.Compare(this.CurrentDataContext.Id, BuiltInPropertyNames.InstanceId) == 0) ||
                        (String.Compare(this.CurrentDataContext.Id, BuiltInPropertyNames.ModelName) == 0))
                    {
                        // trying to update built-in property
                        MessageBox.Show("You cannot modify or remove the built-in properties.", "Built-in properties");
                        return;
                    }
                    break;
                case DataType.IncomingProperty:
                    props = _devTestEnvironment.CurrentModel.MessageProperties.Incoming;
                    break;
            }

            // For example, Number accepts "3.5" and rejects "abc", and Boolean accepts "true" or
            // "False" but rejects "1". The number and date parses use the current culture. Any
            // type outside these four cases leaves bValidType false, so any non-null value for it
            // is rejected.
            if (newProperty.InitialValue != null)
            {
                bool bValidType = false;
                switch (newProperty.Type)
                {
                    case ModelPropertyType.Number:
                        double dblOutVar;
                        bValidType = double.TryParse(newProperty.InitialValue.ToString(), out dblOutVar);
                        break;

                    case ModelPropertyType.String:
                        bValidType = true;
                        break;

                    case ModelPropertyType.Boolean:
                        bool bOutVar;
                        bValidType = bool.TryParse(newProperty.InitialValue.ToString(), out bOutVar);
                        break;

                    case ModelPropertyType.DateTimeString:
                        DateTimeOffset dtOutVar;
                        bValidType = DateTimeOffset.TryParse(newProperty.InitialValue.ToString(), out dtOutVar);
                        break;
                }
                if (bValidType == false)
                {
                    MessageBox.Show("The initial value does not match the property type");
                    return;
                }
            }

            // A null definition means the property gets no anomaly detection. On update, any
            // existing definition for the property is removed and not replaced.
            PropertyAnomalyDetectionDefinition newDefinition = this._currentAnomalyDetectionDefinition;

            if (this.CurrentDataContext.Id == "__AddNewItemToTree__")
            {
                // We're adding a new property
                // First find out if the property exists in the collection.
                if (props.Any(p => String.Compare(p.Name, newProperty.Name, true) == 0))
                {
                    // This check passes true to ignore case, so "Temp" and "temp" count as the
                    // same name.
                    MessageBox.Show("We can't add a property with that name, as there's already a property with that name", "Duplicate property");
                }
                else
                {
                    if (this.GetUserConfirmation(true))
                    {
                        props.Add(newProperty);

                        // Check to see if we are enabling anomaly detetion for this property
                        if (newDefinition != null)
                        {
                            // Appending the definition and building its data collection happen
                            // only after the user has confirmed.
                            this._devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Add(newDefinition);
                            CreateDataCollectionsForAnomalyDetection(newDefinition);
                        }

                        InitializeTreeViewFromModel(true);
                        // The node is found again by the "Name: Type" label, the same format
                        // AddPropertiesToTreeViewItem uses for headers.
                        this.SelectItemInTreeView(this.ModelTreeView, contextType, string.Format("{0}: {1}", newProperty.Name, newProperty.Type));
                    }
                }
            }
            else
            {
                // The property is looked up by its old name from the selected node, with a
                // case-sensitive match.
                ModelProperty originalProperty = props.FirstOrDefault(r => r.Name == this.CurrentDataContext.Id);
                if (originalProperty != null)
                {
                    if (this.GetUserConfirmation(true))
                    {
                        // Check first to see if the property is enabled for anomaly detection and delete those dataCollection and event list
                        var existingEventListNames = this._devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions
                            .Where(d => d.PropertyName == originalProperty.Name)
                            .SelectMany(d => new[] { d.SpikeEventListName, d.TrendEventListName });
                        // existingEventListNames is a deferred query over the definitions. It is
                        // evaluated inside the delete method, so this call must run before the
                        // definitions are removed below; afterwards the query would find nothing.
                        DeleteDataCollectionsForAnomalyDetection(existingEventListNames);

                        // We need to remove the anomaly detection definition for the property if it exists
                        this._devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.RemoveAll(d => d.PropertyName == originalProperty.Name);

                        // Check to see if we are enabling anomaly detetion for this property
                        if (newDefinition != null)
                        {
                            // Ties the definition to the new name, so a rename to Pressure builds
                            // "Datapoints-Pressure".
                            newDefinition.PropertyName = newProperty.Name;
                            this._devTestEnvironment.CurrentModel.PropertyAnomalyDetectionDefinitions.Add(newDefinition);
                            CreateDataCollectionsForAnomalyDetection(newDefinition);
                        }

                        // Go ahead and update the properties
                        originalProperty.Name = newProperty.Name;
                        originalProperty.Type = newProperty.Type;
                        // The property is edited in place, so it keeps its object and its position
                        // in the list.
                        originalProperty.InitialValue = newProperty.InitialValue;


                        // The tree is rebuilt from the model so the node shows the new name and
                        // type.
                        InitializeTreeViewFromModel(true);

                        // re-select
                        this.SelectItemInTreeView(this.ModelTreeView, contextType, string.Format("{0}: {1}", newProperty.Name, newProperty.Type));
                    }
                }
            }

            // Mark the model as updated
            this.LogStatus("Updating property '" + newProperty.Name + "'...", true);
        }

        /// <summary>
        /// Create data collections that will track the time series and anomalies for any property enabled for anomaly detection.
        /// </summary>
        private void CreateDataCollectionsForAnomalyDetection(PropertyAnomalyDetectionDefinition newDefinition)
        {
            // The collection name comes from the property name; Temp gives "Datapoints-Temp". The
            // name-based delete overload builds the same name.
            string dataCollectionName = "Datapoints-" + newDefinition.PropertyName;

            // This part is for adding the event lists of spike and trend detection, both bound to
            // the property's data collection.
            var eventListNames = new[] { newDefinition.SpikeEventListName, newDefinition.TrendEventListName }.Where(n => n != null).ToList();

            // If neither a spike nor a trend event list name is set, nothing is created or
            // removed.
            if (eventListNames.Count > 0)
            {
                // Event lists already bound to this collection are cleared first, so calling this
                // again replaces them rather than adding duplicates.
                this._devTestEnvironment.CurrentModel.EventListDefinitions.RemoveAll(d => d.DataCollectionName == dataCollectionName);
                foreach (string eventListName in eventListNames)
                {
                    // Each event list gets a fixed retention policy: it expires after 100 days and
                    // holds at most 100 entries.
                    var eventListDefinition = new EventListDefinition()
                    {
                        DataCollectionName = dataCollectionName,
                        Name = eventListName,
                        RetentionPolicy = new EventRetentionPolicy()
                        {
                            ExpirationInDays = 100,
                            MaxCount = 100
                        }
                    };
                    this._devTestEnvironment.CurrentModel.EventListDefinitions.Add(eventListDefinition);
                }

                var dataCollectionPropertiesTracked = new List<string>() { newDefinition.PropertyName };
                var dataCollection = new DataCollection()
                {
                    Name = dataCollectionName,
                    PropertiesToTrack = dataCollectionPropertiesTracked
                };
                // Removing and then adding works as a replace by name. The collection tracks only
                // this one property.
                this._devTestEnvironment.CurrentModel.DataCollectionDefinitions.RemoveAll(c => c.Name == dataCollectionName);
                this._devTestEnvironment.CurrentModel.DataCollectionDefinitions.Add(dataCollection);
            }
        }

        /// <summary>
        /// Finds the event lists with the given names and notes the data collections they belong
        /// to. It then removes those collections, every event list bound to them, and any remaining
        /// event lists with the given names.
        /// </summary>
        private void DeleteDataCollectionsForAnomalyDetection(IEnumerable<string> eventListNames)
        {
            // It's not a good idea to get the eventList in terms of name because maybe there multiple event lists with same name and are in different data collection.
            // But if we only delete by names here, some of them would also be deleted. So it's better to first get event lists out so that we know what's the data collection they belong to.
            var eventLists = this._devTestEnvironment.CurrentModel.EventListDefinitions.Where(d => eventListNames.Contains(d.Name));
            // Both eventLists and dataCollectionNames are deferred LINQ queries, evaluated again
            // each time the RemoveAll predicates below use them.
            var dataCollectionNames = eventLists.Select(d => d.DataCollectionName);

            // Then we should delete the data collections according to their name.
            this._devTestEnvironment.CurrentModel.DataCollectionDefinitions.RemoveAll(d => dataCollectionNames.Contains(d.Name));
            // We can also directly delete the event lists because we already get lists of event list first.
            // But we can also just delete the event lists by the data collection name we already have.
            this._devTestEnvironment.CurrentModel.EventListDefinitions.RemoveAll(d => dataCollectionNames.Contains(d.DataCollectionName));
            this._devTestEnvironment.CurrentModel.EventListDefinitions.RemoveAll(d => eventListNames.Contains(d.Name));
        }
        /// <summary>
        /// Removes the "Datapoints-&lt;propertyName&gt;" collection and every event list bound to
        /// it, using the same naming as the create method.
        /// </summary>
        private void DeleteDataCollectionsForAnomalyDetection(string propertyName)
        {
            string dataCollectionName = "Datapoints-" + propertyName;

            this._devTestEnvironment.CurrentModel.EventListDefinitions.RemoveAll(d => d.DataCollectionName == dataCollectionName);
            this._devTestEnvironment.CurrentModel.DataCollectionDefinitions.RemoveAll(d => d.Name == dataCollectionName);
        }


        /// <summary>
        /// Fetches the environment's log messages and wraps each one as a LogMessage row with
        /// Severity and Message string properties. The rows use local-time timestamps and are shown
        /// newest first. If the environment returns null or no messages, the grid and scroll viewer
        /// are hidden and the "no messages" label is shown.
        /// </summary>
        private void RefreshMessages()
        {
            IEnumerable<LogMessage> logMessages = _devTestEnvironment.GetLogMessages();
            if (logMessages != null && logMessages.Count() > 0)
            {
                List<MessageToDisplay> displayMessages = new List<MessageToDisplay>();

                foreach (var logMessage in logMessages)
                {
                    ModelPropertyCollection propertyCollection = new ModelPropertyCollection();
                    // Severity is stored as its ToString text in a String-typed property.
                    propertyCollection.Properties.Add(BuiltInPropertyNames.Severity, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String));
                    propertyCollection.Properties[BuiltInPropertyNames.Severity].Value = logMessage.Severity.ToString();

                    propertyCollection.Properties.Add(BuiltInPropertyNames.Message, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String));
                    propertyCollection.Properties[BuiltInPropertyNames.Message].Value = logMessage.Text;

                    displayMessages.Add(new MessageToDisplay()
                    {
                        MessageType = MessageType.LogMessage,
                        Properties = propertyCollection.Properties,
                        TimeStamp = logMessage.Timestamp.ToLocalTime()
                    });
                }

                if (displayMessages.Count() > 0)
                {
                    RetrievedMessageTableGrid.Visibility = Visibility.Visible;
                    MessageScrollViewer.Visibility = Visibility.Visible;
                    NoMessagesLabel.Visibility = Visibility.Hidden;

                    // The rows are sorted newest first before being drawn.
                    UIHelpers.PopulateGridWithMessagesToDisplay(RetrievedMessageTableGrid, displayMessages.OrderByDescending(m => m.TimeStamp).ToList());
                }
                else
                {
                    RetrievedMessageTableGrid.Visibility = Visibility.Hidden;
                    MessageScrollViewer.Visibility = Visibility.Hidden;
                    NoMessagesLabel.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (this.RetrievedMessageTableGrid != null)
                {
                    this.RetrievedMessageTableGrid.Visibility = Visibility.Hidden;
                }

                if (this.MessageScrollViewer != null)
                {
                    this.MessageScrollViewer.Visibility = Visibility.Hidden;
                }

                if (this.NoMessagesLabel != null)
                {
                    this.NoMessagesLabel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Copies the values read from the grid onto message.Properties, but only for keys the
        /// message already has; other grid rows are ignored. The message is changed in place. The
        /// return value is the grid's "Instance ID" value, or null if there is no such row.
        /// </summary>
        private String GetMessageFromGridProperties(Grid grid, RuleBasedTwinMessage message)
        {
            string instanceId = null;
            Dictionary<string, ModelPropertyObject> properties = UIHelpers.GetPropertiesFromGrid(grid);
            foreach (var k in properties)
            {
                if (message.Properties.ContainsKey(k.Key))
                {
                    message.Properties[k.Key] = properties[k.Key];
                }
            }


            if (properties.ContainsKey("Instance ID"))
            {
                instanceId = properties["Instance ID"].Value;
            }

            return instanceId;
        }

        /// <summary>
        /// Merges the stored messages for the current model and the selected Id with the local log
        /// messages, and shows them oldest first. Log messages are added only when the selected
        /// item is an Instance, and their timestamps are used as they come.
        /// </summary>
        private void PopulateGridWithSendToSourceMessages()
        {
            List<MessageToDisplay> displayMessages = new List<MessageToDisplay>();

            // First, grab the regular SendToSource messages and add them to the list
            IEnumerable<MessageToDisplay> sourceMessages = _devTestEnvironment.GetMessages(_devTestEnvironment.CurrentModel.ModelName, CurrentDataContext.Id, false);

            // Next, grab the local log messages issued by the Logger built-in
            IEnumerable<LogMessage> logMessages = _devTestEnvironment.GetLogMessages();

            // Update the main message table grid visibility
            if (sourceMessages != null && sourceMessages.Count() > 0)
            {
                RetrievedMessageTableGrid.Visibility = Visibility.Visible;
                MessageScrollViewer.Visibility = Visibility.Visible;
                NoMessagesLabel.Visibility = Visibility.Hidden;

                if (sourceMessages != null && sourceMessages.Count() > 0)
                {
                    foreach (var storedMessage in sourceMessages)
                    {
                        displayMessages.Add(storedMessage);
                    }
                }
            }

            // With no stored messages but some log messages, the grid still gets populated. It
            // is made visible below, once the merged list is known to be non-empty.
            if ((logMessages != null && logMessages.Count() > 0) && (CurrentDataContext.Type == DataType.Instance))
            {
                // Each log entry becomes a row with Severity and Message string properties,
                // matching the rows built in RefreshMessages.
                foreach (var logMessage in logMessages)
                {
                    ModelPropertyCollection propertyCollection = new ModelPropertyCollection();
                    propertyCollection.Properties.Add(BuiltInPropertyNames.Severity, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String));
                    propertyCollection.Properties[BuiltInPropertyNames.Severity].Value = logMessage.Severity.ToString();

                    propertyCollection.Properties.Add(BuiltInPropertyNames.Message, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String));
                    propertyCollection.Properties[BuiltInPropertyNames.Message].Value = logMessage.Text;

                    displayMessages.Add(new MessageToDisplay()
                    {
                        MessageType = MessageType.LogMessage,
                        Properties = propertyCollection.Properties,
                        TimeStamp = logMessage.Timestamp
                    });
                }
            }

            if (displayMessages.Count() > 0)
            {
                RetrievedMessageTableGrid.Visibility = Visibility.Visible;
                MessageScrollViewer.Visibility = Visibility.Visible;
                NoMessagesLabel.Visibility = Visibility.Hidden;

                // The rows are sorted by timestamp in ascending order, so the oldest appears
                // first.
                UIHelpers.PopulateGridWithMessagesToDisplay(RetrievedMessageTableGrid, displayMessages.OrderBy(m => m.TimeStamp).ToList());
            }
            else
            {
                // Reached when there are no stored messages and either no log messages or the
                // selection is not an Instance.
                RetrievedMessageTableGrid.Visibility = Visibility.Hidden;
                MessageScrollViewer.Visibility = Visibility.Hidden;
                NoMessagesLabel.Visibility = Visibility.Visible;
            }
        }
    }
}
