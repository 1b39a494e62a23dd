/*
 * Handles the button and menu clicks of the dev tool's main window: editing the current model in
 * _devTestEnvironment, and running its rules against test twin instances. Model edits such as
 * removing rules, renaming the model or saving event lists change lists on CurrentModel, then
 * rebuild the tree with InitializeTreeViewFromModel and reselect a node. Rule execution either
 * runs every message rule in one pass (RunAllRulesAtOnce) or steps through them one at a time in
 * debug mode (RunNextRuleButton_Click). Both call the model's message processor off the UI thread
 * and record each result in the instance info's RuleExecutionResults, keyed by rule name. Debug
 * stepping reads the message that StartDebuggingButton_Click stored in _debugMessageToSend under
 * the current data context id. Most edits pass through GetUserConfirmation, which warns when test
 * instances exist and, by default, resets the environment.
 */
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using Aldator.Streaming.RulesEngine.ModelRuntime;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Define the main window logic.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Event handlers, these simply call the methods that handle them.

        /// <summary>
        /// Remove an existing rule.
        /// </summary>
        private void RemoveRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // Remember the current rule and/or container parents, so that we can clear selections / views in the appropriate grids afterwards
            var ruleInfo = GetCurrentRuleName(CurrentDataContext.Id);

            // Find the rule to be deleted, assume it's in Rules unless we find out it's actually in a timer
            List<ModelRule> rules = _devTestEnvironment.CurrentModel.MessageRules;
            // The rule type decides which list holds the rule: a timer rule is in the named
            // timer's Rules and a simulation rule is in SimulationRules. If the timer name matches
            // no timer, the search falls back to MessageRules.
            if (ruleInfo.ruleType == RuleType.TimerRule)
            {
                var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == ruleInfo.listName);
                if (timer != null)
                {
                    rules = timer.Rules;
                }
            }
            else if(ruleInfo.ruleType == RuleType.SimulationRule)
            {
                rules = _devTestEnvironment.CurrentModel.SimulationRules;
            }

            // The match is on name only and takes the first hit. If the chosen list has no rule
            // with that name, nothing is removed and the error appears in the validation label.
            var rule = rules.FirstOrDefault(r => r.Name == ruleInfo.ruleName);
            if (rule == null)
            {
                this.RuleValidationStatus.Content = "Could not remove the rule. Internal error.";
                this.RuleValidationStatus.Visibility = Visibility.Visible;
            }
            else if (this.GetUserConfirmation())
            {
                // The edited name and text are written onto the rule object just before it leaves
                // the list.
                rule.Name = this.RuleNameTextBox.Text;
                rule.Text = this.RuleTextTextBox.Text;

                rules.Remove(rule);

                // The tree is rebuilt from the model so the removed rule no longer appears.
                this.InitializeTreeViewFromModel();
                LogStatus("The rule was successfully removed.");
            }

            // The selection then moves to the parent node: the owning timer for timer rules,
            // otherwise the root for the rule type. This happens whether or not anything was
            // removed.
            if (ruleInfo.ruleType == RuleType.TimerRule)
            {
                SelectItemInTreeView(ModelTreeView, ruleInfo.listName); // Timer name
            }
            else if (ruleInfo.ruleType == RuleType.SimulationRule)
            {
                SelectRootForType(ModelTreeView, DataType.SimulationRootNode);
            }
            else 
            {
                SelectRootForType(ModelTreeView, DataType.Rule);
            }
        }

        /// <summary>
        /// Update the title of the model.
        /// </summary>
        private void AddOrUpdateTitleButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed first, so a name made only of spaces counts as empty.
            if (string.IsNullOrEmpty(this.ModelNameTextBox.Text.Trim()))
            {
                MessageBox.Show("You need a name for your model. The name cannot be empty.", "Error with your data");
                return;
            }

            if (this.GetUserConfirmation())
            {
                // The uniqueness check runs after confirmation and compares trimmed names against
                // every open model. For example, "Pump " is treated as "Pump".
                if (_devTestEnvironment.Models.Any(m => m.ModelName == this.ModelNameTextBox.Text.Trim()))
                {
                    MessageBox.Show("There is already an open model with that name. Please pick a unique name.", "Model name should be unique");
                    return;
                }

                // The previous name is captured before the rename so it can be passed to
                // UpdateModel together with the renamed model.
                var oldName = _devTestEnvironment.CurrentModel.ModelName;
                _devTestEnvironment.CurrentModel.ModelName = this.ModelNameTextBox.Text.Trim();
                // If the model has the built-in model-name instance property, its initial value
                // follows the new title. Models without that property are renamed only.
                var propertyWithModelName = _devTestEnvironment.CurrentModel.InstanceProperties.FirstOrDefault(p => p.Name == BuiltInPropertyNames.ModelName);
                if (propertyWithModelName != null)
                {
                    propertyWithModelName.InitialValue = _devTestEnvironment.CurrentModel.ModelName;
                }

                _devTestEnvironment.UpdateModel(oldName, _devTestEnvironment.CurrentModel);

                // The model picker is refreshed so it lists the new name.
                UpdateModelSelectionComboBox();

                this.InitializeTreeViewFromModel();
                LogStatus("The title was successfully updated.");
            }
        }

        /// <summary>
        /// Validate the syntax of the current rule.
        /// </summary>
        private void ValidateRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // ValidateRule returns a pair; only its second item, the message, reaches the status
            // bar.
            var result = this.ExecutionHelper.ValidateRule(this._devTestEnvironment.CurrentModel, RuleNameTextBox.Text, RuleTextTextBox.Text);
            LogStatus(result.Item2);
        }

        /// <summary>
        /// Run all rules for a given instance ID.
        /// </summary>
        private async void RunAllRulesAtOnce(RuleBasedTwinMessage message, string instanceId, string modelName)
        {
            // The instance is looked up by the id and model name passed in, not from CurrentModel.
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(instanceId, modelName);
            if(instanceInfo == null)
            {
                throw new Exception($"Could not find instance info for {CurrentDataContext.Id}");
            }

            // Start from the beginning on all rules
            instanceInfo.DebugRuleIndex = 0;

            // The model is resolved by name from all open models, so the caller's modelName
            // decides which MessageRules list is run.
            var model = _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == modelName);
            if(model == null)
            {
                throw new Exception($"Could not find model with name {modelName}.");
            }
            // Results left from earlier runs are cleared for every message rule of this model
            // before the first rule runs.
            ResetExecutionResults(instanceInfo.Instance.Id, model.MessageRules.Select(r => r.Name).ToList());
            
            // Each pass runs one rule; the processor keeps its own next-rule position, so this
            // loop stops at a rule that failed or was not evaluated, where the processor stays.
            for (var i = 0; i < model.MessageRules.Count; i++)
            {
                // Need to show progress on an updated instance state
                instanceInfo.RuleExecutionResults[model.MessageRules[i].Name] = new RuleExecutionResult { Status = RuleExecutionStatus.NotYetRun };
                // Redrawing right after the rule is marked NotYetRun shows it as pending while it
                // executes.
                SwitchViewToModelTreeContext(CurrentDataContext);
                // The status text and wait cursor are set through the dispatcher. The cursor is
                // restored once the rule returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogStatus($"Running rule {model.MessageRules[i].Name}...");
                    Mouse.OverrideCursor = Cursors.Wait;
                });

                // There is one processor per model name. The processor, not the loop counter,
                // decides which rule executes next.
                var processor = _devTestEnvironment.MessageProcessors[modelName];
                var debuggingContext = instanceInfo.ProcessingContext;
                var instance = instanceInfo.Instance;
                (bool executionComplete, int nextRuleIndex, RuleExecutionResult executionResult) = await Task.Run(() =>
                {
                    // Task.Run moves the rule onto a thread-pool thread so the window stays
                    // responsive. The await resumes on the UI thread, where the grids are updated.
                    return processor.ExecuteNextMessageRule(debuggingContext, instance, message);
                });

                // update the debugging info for the instance
                instanceInfo.RuleExecutionResults[model.MessageRules[i].Name] = executionResult;
                // Here the debug index follows the loop counter, so after the rule at position 0
                // it becomes 1. The processor's returned nextRuleIndex and executionComplete are
                // not used in this loop.
                instanceInfo.DebugRuleIndex = i + 1;

                // Fetch data once during the step so UI is up to date with what the rule did
                PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, model.ModelName);
                // The tree context and the send-to-source grid are redrawn after every rule, so
                // progress is visible while later rules still run.
                SwitchViewToModelTreeContext(CurrentDataContext);
                PopulateGridWithSendToSourceMessages();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = null;
                });

                // A failed action or an unevaluated condition ends the run, and the processor's
                // debug position is reset. Any other status continues with the next rule. For
                // example, with three rules where the second fails, the first and second get
                // results, DebugRuleIndex ends at 2, and the third keeps what
                // ResetExecutionResults gave it.
                if (executionResult.Status == RuleExecutionStatus.ActionFailed || executionResult.Status == RuleExecutionStatus.ConditionNotEvaluated)
                {
                    // The next message starts again at the first rule.
                    processor.ResetDebugStatus();
                    break;
                }
            }

            // After the loop, property info is refreshed from the instance and the property grid
            // is drawn once more with the final state.
            instanceInfo.UpdatePropertyInfo();
            PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, model.ModelName);
        }

        /// <summary>
        /// Run next rule in sequence for debugging mode.
        /// </summary>
        private async void RunNextRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // Stepping works on the instance selected in the tree (CurrentDataContext) within the
            // current model.
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.ModelName);
            if (instanceInfo == null)
            {
                throw new Exception($"Could not find instance info for {CurrentDataContext.Id}");
            }
            // DebugRuleIndex chooses the rule about to run, so it must be a valid index into
            // MessageRules here. After the final step it is set to -1 and debug mode stops.
            string ruleName = _devTestEnvironment.CurrentModel.MessageRules[instanceInfo.DebugRuleIndex].Name;

            // The rule is marked pending and the view redrawn before it runs, so the grid shows
            // which step is in progress.
            instanceInfo.RuleExecutionResults[ruleName] = new RuleExecutionResult { Status = RuleExecutionStatus.NotYetRun };
            SwitchViewToModelTreeContext(CurrentDataContext);

            Application.Current.Dispatcher.Invoke(() =>
            {
                LogStatus($"Running rule {ruleName}...");
                Mouse.OverrideCursor = Cursors.Wait;
            });

            var processor = _devTestEnvironment.MessageProcessors[_devTestEnvironment.CurrentModel.ModelName];
            var debuggingContext = instanceInfo.ProcessingContext;
            var instance = instanceInfo.Instance;
            // The message is the one StartDebuggingButton_Click stored for this data context id.
            // Every step of one debug session reuses that same message.
            var message = _debugMessageToSend[CurrentDataContext.Id];
            // The tuple matches the one destructured in RunAllRulesAtOnce. Item1 is whether the
            // sequence is complete, Item2 is the next rule index, and Item3 is the rule's result.
            var executionResult = await Task.Run(() =>
            {
                return processor.ExecuteNextMessageRule(debuggingContext, instance, message);
            });

            // Property info is updated before the grids are redrawn, so the grid shows values
            // changed by this rule.
            instanceInfo.UpdatePropertyInfo();

            // Unlike the all-at-once loop, the result is keyed by the rule name inside the result,
            // and the index comes from the processor.
            instanceInfo.RuleExecutionResults[executionResult.Item3.RuleName] = executionResult.Item3;
            instanceInfo.DebugRuleIndex = executionResult.Item2;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });

            // Fetch data once during the step so UI is up to date with what the rule did
            PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, _devTestEnvironment.CurrentModel.ModelName);
            SwitchViewToModelTreeContext(CurrentDataContext);


            // When the processor reports the sequence complete, the index becomes -1 and debug
            // mode ends, so the next step needs a new start.
            if (executionResult.Item1)
            {
                instanceInfo.DebugRuleIndex = -1;
                StopDebugMode();
            }

            // The status bar is cleared after every step. It is refilled with the rule's messages
            // as warnings only when the rule did not complete successfully.
            ClearStatusBar();
            if (executionResult.Item3.Status != RuleExecutionStatus.RuleExecutionCompletedSuccessfully)
            {
                foreach (var warning in executionResult.Item3.Messages)
                {
                    LogStatus(warning, StatusSeverity.Warning, false);
                }
            }

            // The send-to-source grid is refreshed last so it includes anything the rule queued.
            PopulateGridWithSendToSourceMessages();

        }

        /// <summary>
        /// Clear messages for the current twin instance.
        /// </summary>
        private void ClearMessagesButton_Click(object sender, RoutedEventArgs e)
        {
            // The returned collection is discarded; only the clearing side effect of passing true
            // is needed.
            _devTestEnvironment.GetMessages(_devTestEnvironment.CurrentModel.ModelName, CurrentDataContext.Id, true); // clears the collection

            // Log messages are cleared as well, then the test view is redrawn for the current
            // instance.
            _devTestEnvironment.ClearLogMessages();
            this.HandleTestView(CurrentDataContext);
        }


        /// <summary>
        /// Start the debug mode. This is triggered when clicking on Send Message.
        /// </summary>
        private void StartDebuggingButton_Click(object sender, RoutedEventArgs e)
        {
            // Debug mode steps through MessageRules, so at least one message rule must exist.
            if (_devTestEnvironment.CurrentModel.MessageRules.Count == 0)
            {
                MessageBox.Show("In order to test rules execution, you need to define at least one rule. Please edit your model to add rules before testing.", "No rules are defined");
                return;
            }

            var message = new RuleBasedTwinMessage(_devTestEnvironment.CurrentModel, DateTimeOffset.Now, true);
            // The grid fills in the message and returns the target instance id. An empty id leaves
            // the handler without starting debug mode.
            var id = GetMessageFromGridProperties(this.MessageTableGrid, message);
            if (!string.IsNullOrEmpty(id))
            {
                // If no instance exists for the id, a new twin is created, initialized and
                // registered, so a first message also creates the instance.
                var instanceInfo = _devTestEnvironment.GetInstanceInfo(id, _devTestEnvironment.CurrentModel.ModelName);
                if (instanceInfo == null)
                {
                    var twin = new RuleBasedTwinModel { Model = _devTestEnvironment.CurrentModel.ModelName, Id = id };
                    twin.Init(id, _devTestEnvironment.CurrentModel.ModelName);
                    instanceInfo = _devTestEnvironment.AddOrUpdateInstance(twin, null);
                    this.InitializeTreeViewFromModel(false);
                    SelectItemInTreeView(InstanceTreeView, id);
                }

                // need to send message, so that we have a message context
                this.InitializeTreeViewFromModel(false);
                SelectItemInTreeView(InstanceTreeView, id);
                // The message time is replaced with the instance's processing-context clock
                // instead of wall-clock time.
                message.OriginationTimestamp = instanceInfo.ProcessingContext.GetCurrentTime();

                // The message is stored under CurrentDataContext.Id, and RunNextRuleButton_Click
                // reads it back with the same key.
                this._debugMessageToSend[CurrentDataContext.Id] = message;
                // The names of all message rules are passed so the debug view can list every step.
                StartDebugMode(false, _devTestEnvironment.CurrentModel.MessageRules.Select(r => r.Name).ToList());
            }
        }

        /// <summary>
        /// Timer started and can be stopped now.
        /// </summary>
        private void TriggerTimer(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both a tree item and its TreeDataContext are required. The instances root node
                // is rejected because it is not an instance.
                var item = this.InstanceTreeView.SelectedItem as TreeViewItem;
                var selection = item?.DataContext as TreeDataContext;

                // Fail the trigger timer execution if its not an instance
                if (item == null || selection == null || selection.Type == DataType.InstancesRoot)
                {
                    MessageBox.Show("In order to test a timer, you need to select an existing instance. \r\nIf you have not created an instance yet, create one by sending a message.", "Error");
                    return;
                }

                // The instance id is the node's header text. A header that is not a string gives
                // null, which shows the same message.
                var id = item.Header as string;
                if(string.IsNullOrEmpty(id))
                {
                    MessageBox.Show("In order to test a timer, you need to select an existing instance. \r\nIf you have not created an instance yet, create one by sending a message.", "Error");
                    return;
                }

                // The timer comes from the combo box. Without a selection, execution stops here.
                var timerName = this.GetTimerInfoFromUI();
                if (string.IsNullOrEmpty(timerName))
                {
                    MessageBox.Show("Please select a timer before starting execution. \r\n\r\nIf you have no timers defined, you need to add one to your model before testing it.", "Select a timer");
                    return;
                }

                // If no twin exists for the id in the current model, the handler ends without
                // running anything.
                var digitalTwin = _devTestEnvironment.GetTwinInstance(id, _devTestEnvironment.CurrentModel.ModelName);
                if (digitalTwin != null)
                {
                    // Run all rules associated with timer at once
                    ExecuteTimerRules(timerName, digitalTwin);
                    // After the timer's rules run, the test view is redrawn for the current
                    // context.
                    HandleTestView(CurrentDataContext);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is shown in a message box instead of escaping
                // the handler.
                MessageBox.Show(ex.Message, "Error");
            }
        }

        /// <summary>
        /// Get the timer command name.
        /// </summary>
        /// <returns>Timer command name.</returns>
        private string GetTimerInfoFromUI()
        {
            if (this.TimerComboBox.SelectedItem != null)
            {
                // The cast gives null for a selected item that is not a string, so callers treat
                // that like no selection.
                return this.TimerComboBox.SelectedItem as string;
            }

            return null;
        }

        /// <summary>
        /// Send a message and run all rules until "Send to source".
        /// </summary>
        private void SendMessageButton_Click_1(object sender, RoutedEventArgs e)
        {
            // Sending runs MessageRules, so at least one message rule must exist.
            if(_devTestEnvironment.CurrentModel.MessageRules.Count == 0)
            {
                MessageBox.Show("In order to test rules execution, you need to define at least one rule. Please edit your model to add rules before testing.", "No rules are defined");
                return;
            }

            try
            {
                var message = new RuleBasedTwinMessage(_devTestEnvironment.CurrentModel, DateTimeOffset.Now, true);
                // The grid fills the message and returns the instance id. An empty id means
                // nothing is sent.
                var id = GetMessageFromGridProperties(this.MessageTableGrid, message);
                if (!string.IsNullOrEmpty(id))
                {
                    var instanceInfo = _devTestEnvironment.GetInstanceInfo(id, _devTestEnvironment.CurrentModel.ModelName);
                    // An unknown id creates and registers a new twin, so a first message also
                    // creates the instance.
                    if (instanceInfo == null)
                    {
                        var twin = new RuleBasedTwinModel { Model = _devTestEnvironment.CurrentModel.ModelName, Id = id };
                        twin.Init(id, _devTestEnvironment.CurrentModel.ModelName);
                        instanceInfo = _devTestEnvironment.AddOrUpdateInstance(twin, null);
                    }

                    // The message takes the instance's processing-context time instead of the
                    // wall-clock time it was created with.
                    message.OriginationTimestamp = instanceInfo.ProcessingContext.GetCurrentTime();
                    var instance = instanceInfo.Instance;
                    // If the instance info has no instance, no rules run.
                    if (instance != null)
                    {
                        // need to send the message so that the instance will be present in the navigation tree
                        this.InitializeTreeViewFromModel(false);
                        SelectItemInTreeView(InstanceTreeView, id);

                        // RunAllRulesAtOnce is async void and is not awaited. The next line runs
                        // as soon as its first rule yields, and the method redraws the grids
                        // itself as each rule finishes.
                        RunAllRulesAtOnce(message, CurrentDataContext.Id, _devTestEnvironment.CurrentModel.ModelName);
                        this.HandleTestView(CurrentDataContext);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        /// <summary>
        /// Exit debugging for twin instances and message.
        /// </summary>
        private void ExitDebugButton_Click(object sender, RoutedEventArgs e)
        {
            // Debug mode ends, message-rule results for the current instance are cleared, and the
            // debug rule grid is redrawn.
            StopDebugMode();
            ResetExecutionResults(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.MessageRules.Select(r => r.Name).ToList());
            PopulateGridWithRules(this.DebugRuleExecutionGrid, RuleType.MessageRule);
        }

        /// <summary>
        /// Exit debugging for timer event.
        /// </summary>
        private void ExitTimerDebugButton_Click(object sender, RoutedEventArgs e)
        {
            StopDebugMode();
            // The timer is found by the combo box name. If none matches, only debug mode is
            // stopped.
            var timer = _devTestEnvironment.CurrentModel.Timers.FirstOrDefault(t => t.Name == GetTimerInfoFromUI());
            if(timer != null)
            {
                ResetExecutionResults(CurrentDataContext.Id, timer.Rules.Select(r => r.Name).ToList());
                PopulateGridWithRules(this.TimerDebugRuleExecutionGrid, RuleType.TimerRule, timer.Name);
            }
        }

        /// <summary>
        /// Handle move of rules up or down.
        /// </summary>
        private void MoveUpRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing false still asks when test instances exist, but keeps the data context so
            // the moved rule stays selected.
            if (this.GetUserConfirmation(false))
            {
                this.MoveRuleUpOrDown(true);
            }
        }

        /// <summary>
        /// Handle move of rules up or down.
        /// </summary>
        private void MoveDownRuleButton_Click(object sender, RoutedEventArgs e)
        {
            // Same as moving up: the user is asked, but the data context is kept.
            if (this.GetUserConfirmation(false))
            {
                this.MoveRuleUpOrDown(false);
            }
        }

        /// <summary>
        /// Check the location of the cursor in the rule.
        /// </summary>
        private void RuleTextTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // The caret position is refreshed after every key release in the rule editor.
            DisplayCaretPosition();
        }

        #endregion

        /// <summary>
        /// Call the version checker.
        /// </summary>
        private void MenuItem_CheckVersion_Click(object sender, RoutedEventArgs e)
        {
            // GetLatestVersion reports success as a bool and the version through the out value.
            // The update dialog is modal and shows both versions.
            if (VersionChecker.GetLatestVersion(out var latestVersion))
            {
                var window = new UpdateWindow();
                window.SetVersions(this.AppVersion, latestVersion);
                window.ShowDialog();
            }
            else
            {
                MessageBox.Show("We could not retrieve information from our server. Make sure you are connected to the internet or try again later.", "Latest version information could not be retrieved");
            }
        }

        /// <summary>
        /// Open and close a function browser to check all functions.
        /// </summary>
        private void MenuItem_FunctionBrowser(object sender, RoutedEventArgs e)
        {
            // The browser opens without blocking, so each click opens another window.
            var window = new FunctionBrowser();
            window.Show();
        }

        /// <summary>
        /// Add a property to the list to track.
        /// </summary>
        private void AddPropertyToCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The property name is the tree item's header. A name already in the list is ignored,
            // so each name is added at most once.
            if (this.AvailablePropertiesTreeView.SelectedItem is TreeViewItem item && !this._currentSelectedProperties.Contains(item.Header.ToString()))
            {
                 this._currentSelectedProperties.Add(item.Header.ToString());

                // Both trees are rebuilt from the item's DataCollection, so the name moves from
                // the available tree to the selected tree.
                this.PopulateAvailablePropertiesToTrack(item.DataContext as DataCollection);
                this.PopulateSelectedPropertiesToTrack(item.DataContext as DataCollection);
            }
        }

        /// <summary>
        /// Remove a property to the list to track.
        /// </summary>
        private void RemovePropertyToCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedPropertiesTreeView.SelectedItem is TreeViewItem item)
            {
                // The selected tree's header is removed, then both trees are rebuilt so the name
                // reappears under the available properties.
                this._currentSelectedProperties.Remove(item.Header.ToString());

                this.PopulateAvailablePropertiesToTrack(item.DataContext as DataCollection);
                this.PopulateSelectedPropertiesToTrack(item.DataContext as DataCollection);
            }
        }

        /// <summary>
        /// Saves the event list form. The placeholder context id adds a new definition; any other
        /// id edits _currentEventListDefinition. Both retention values must parse as whole numbers,
        /// so "30" passes while "30.5" or an empty box stops the save.
        /// </summary>
        private void AddOrUpdateEventListButton_Click(object sender, RoutedEventArgs e)
        {
            var eventListName = this.EventListNameTextBox.Text.Trim();

            var maxCountText = this.MaxCountTextBox.Text.Trim();
            var expirationText = this.ExpirationTextBox.Text.Trim();

            if (!int.TryParse(maxCountText, out var maxCount) || !int.TryParse(expirationText, out var expirationValue))
            {
                MessageBox.Show("Both values in the retention policies need to be valid whole numbers.");
                return;
            }

            // The placeholder id marks the tree's add-new node instead of an existing list.
            if (this.CurrentDataContext.Id == "__AddNewItemToTree__")
            {
                if (string.IsNullOrEmpty(eventListName))
                {
                    MessageBox.Show("The name of the list cannot be empty");
                }
                // Prevent adding more than one list with the same name.
                else if (this._devTestEnvironment.CurrentModel.EventListDefinitions.Any(c => c.Name == eventListName))
                {
                    // Names are compared after trimming, so each event list name stays unique
                    // within the model.
                    MessageBox.Show("There is already a list with this name.");
                }
                else
                {
                    var dataCollectionName = this.EventListDataCollectionComboBox.SelectedItem as string;
                    if (string.IsNullOrEmpty(dataCollectionName))
                    {
                        MessageBox.Show("You must pick a data collection for your events.");
                    }
                    else
                    {
                        this._currentEventListDefinition.Name = eventListName;
                        this._currentEventListDefinition.RetentionPolicy.ExpirationInDays = expirationValue;
                        this._currentEventListDefinition.RetentionPolicy.MaxCount = maxCount;

                        // The definition is added to the model only if the chosen name matches a
                        // defined data collection.
                        if (this._devTestEnvironment.CurrentModel.DataCollectionDefinitions.FirstOrDefault(c => c.Name == dataCollectionName) != null)
                        {
                            this._currentEventListDefinition.DataCollectionName = dataCollectionName;

                            this._devTestEnvironment.CurrentModel.EventListDefinitions.Add(this._currentEventListDefinition);
                            this.InitializeTreeViewFromModel();
                            this.SelectItemInTreeView(this.ModelTreeView, DataType.EventListDefinition, eventListName);
                        }
                    }
                }
            }
            else
            {
                // The edit path checks only the data collection choice. Name and retention values
                // are written directly onto the current definition.
                var dataCollectionName = this.EventListDataCollectionComboBox.SelectedItem as string;
                if (string.IsNullOrEmpty(dataCollectionName))
                {
                    MessageBox.Show("You must pick a data collection for your events.");
                }
                else
                {
                    this._currentEventListDefinition.Name = eventListName;
                    this._currentEventListDefinition.RetentionPolicy.ExpirationInDays = expirationValue;
                    this._currentEventListDefinition.RetentionPolicy.MaxCount = maxCount;
                    this._currentEventListDefinition.DataCollectionName = dataCollectionName;

                    this.InitializeTreeViewFromModel();
                    this.SelectItemInTreeView(this.ModelTreeView, DataType.EventListDefinition, eventListName);
                }
            }

            // This status line is written on every path that gets past the number check.
            LogStatus($"The event list '{eventListName}' was successfully updated.");
        }

        private void RemoveEventListButton_Click(object sender, RoutedEventArgs e)
        {
            if (this._currentEventListDefinition != null)
            {
                // The definition is removed by reference, then the tree is rebuilt and the event
                // list root selected.
                this._devTestEnvironment.CurrentModel.EventListDefinitions.Remove(this._currentEventListDefinition);
                this.InitializeTreeViewFromModel();
                this.SelectRootForType(this.ModelTreeView, DataType.EventListDefinition);
                LogStatus("The event list was successfully removed.");
            }
            else
            {
                MessageBox.Show("Could not delete event list definition");
            }
        }

        /// <summary>
        /// Ask for confirmation. This will erase all instances.
        /// </summary>
        /// <returns>True if the user wants to proceed, false otherwise.</returns>
        private bool GetUserConfirmation(bool resetDataContext = true)
        {
            // The result starts true. The user is asked only when the current model has at least
            // one test instance, and answering No returns false with nothing reset.
            var result = true;

            // If the test instances have not been created yet we can return true
            if (this._devTestEnvironment.TestInstances.ContainsKey(this._devTestEnvironment.CurrentModel.ModelName) &&
                this._devTestEnvironment.TestInstances[this._devTestEnvironment.CurrentModel.ModelName]?.Values?.Count > 0)
            {
                if (MessageBox.Show("If you continue, you will reset all existing test instances. Do you want to proceed?", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    result = false;
                }
            }

            // Accepting, or having nothing to ask about, resets the environment unless
            // resetDataContext is false.
            if (result)
            {
                if (resetDataContext)
                {
                    this.ResetDataContext();
                }
            }

            return result;
        }

        /// <summary>
        /// Reset the data context, so that we don't reference any old information in the UI logic.
        /// </summary>
        private void ResetDataContext()
        {
            // The tree contexts are replaced with default entries for the model root and instances
            // root, so no context points at removed data.
            _treeDataContexts = new TreeDataContext[]
            {
                new TreeDataContext() { Id = "__DefaultView__", Type = DataType.ModelRoot },
                new TreeDataContext() { Id = "__InstancesNode__", Type = DataType.InstancesRoot },
                new TreeDataContext() { Id = "__InstancesNode__", Type = DataType.InstancesRoot }
            };

            // The environment is reset and debug mode stopped after the contexts are replaced.
            _devTestEnvironment.Reset();
            StopDebugMode();
        }
    }
}
