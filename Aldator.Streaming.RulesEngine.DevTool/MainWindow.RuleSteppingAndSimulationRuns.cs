/*
 * Handles the window's rule-debugging and simulation controls: stepping through simulation rules
 * or a timer's rules one at a time, exiting or resetting that debugging, choosing the current
 * model, loading instances from CSV, and running, pausing or stepping the multi-instance
 * simulation. Stepping state lives on the per-instance info object, whose DebugRuleIndex is the
 * cursor into the rule list and whose RuleExecutionResults map rule names to statuses shown in the
 * grid. A debug session is entered first, and each next-rule click then runs one rule on a worker
 * task and writes the result and next index back. UpdateSimulationUI repaints times, metrics,
 * status text, messages and the tree from the simulation manager.
 */
using CsvHelper;
using Microsoft.ML;
using Microsoft.ML.Data;
using Newtonsoft.Json;
using NLog.Extensions.Logging;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;


namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Enters simulation-rule debug mode for the selected instance: only the run-next and exit
        /// buttons stay usable, and the rule grid is redrawn with every rule marked as planned.
        /// </summary>
        private void RunStepSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            var instanceId = CurrentDataContext.Id;

            // Instance info is looked up by id within the current model; a missing entry throws
            // instead of continuing with nothing to step.
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(instanceId, _devTestEnvironment.CurrentModel.ModelName);

            if (instanceInfo == null)
            {
                throw new Exception($"Cannot find instance info for {instanceId}");
            }

            SimulationRunNextRuleButton.IsEnabled = true;
            SimulationExitDebugButton.IsEnabled = true;
            RunAllRulesSimulationButton.IsEnabled = false;
            RunNextRuleSimulationButton.IsEnabled = false;

            // Start/reset debugging
            if (instanceInfo.DebugRuleIndex <= 0 ||
                instanceInfo.DebugRuleIndex >= _devTestEnvironment.CurrentModel.SimulationRules.Count)
            {
                // An index outside 1..Count-1 means no session is under way, so every simulation
                // rule's result is cleared and the cursor restarts at the first rule; with 3
                // rules, an index of 3 or -1 resets to 0 while an index of 2 resumes.
                ResetExecutionResults(instanceInfo.Instance.Id,
                    _devTestEnvironment.CurrentModel.SimulationRules.Select(r => r.Name).ToList());

                instanceInfo.DebugRuleIndex = 0;
            }

            // Populate the grid from the rules definition - mark all rules as planned for execution
            PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);
        }


        /// <summary>
        /// Runs exactly one simulation rule, the one at DebugRuleIndex, and advances the cursor to
        /// the index returned by the processor. When the processor reports the rule list finished,
        /// the simulation clock is advanced for this instance and the stepping buttons are
        /// disabled.
        /// </summary>
        private async void RunNextRuleSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            var instanceId = CurrentDataContext.Id;

            var instanceInfo = _devTestEnvironment.GetInstanceInfo(instanceId, _devTestEnvironment.CurrentModel.ModelName);

            if (instanceInfo == null)
            {
                throw new Exception($"Could not find instance info");
            }

            // Start debugging from beginning
            if (instanceInfo.DebugRuleIndex <= 0 || instanceInfo.DebugRuleIndex >= _devTestEnvironment.CurrentModel.SimulationRules.Count)
            {
                // Same range rule as entering debug mode, but results are not cleared here, so a
                // stale or out-of-range cursor just restarts at rule 0.
                instanceInfo.DebugRuleIndex = 0;
            }

            var ruleName = _devTestEnvironment.CurrentModel.SimulationRules[instanceInfo.DebugRuleIndex].Name;

            // The rule is marked as waiting before it runs so the grid can show it as in progress
            // while the worker task executes.
            instanceInfo.RuleExecutionResults[ruleName] = new RuleExecutionResult
            {
                Status = RuleExecutionStatus.WaitingForResult
            };

            SwitchViewToModelTreeContext(CurrentDataContext);

            Application.Current.Dispatcher.Invoke(() =>
            {
                LogStatus($"Running rule {ruleName}...", overwrite: true);
                Mouse.OverrideCursor = Cursors.Wait;
            });

            // The rule runs on a thread-pool task so the window stays responsive; the last
            // argument is true only when the cursor is at the first rule.
            var (finishedExecuting, nextRuleIndex, ruleResult) =
                await Task.Run(() => _simulationProcessor.ExecuteNextRule(instanceInfo.Instance, instanceInfo.ProcessingContext, instanceInfo.DebugRuleIndex <= 0));

            // The instance is looked up again after the rule ran; if it can no longer be found,
            // the tree falls back to its root instead of refreshing properties of an instance that
            // is gone.
            if (_devTestEnvironment.GetInstanceInfo(instanceId, _devTestEnvironment.CurrentModel.ModelName) == null)
            {
                SelectRoot(InstanceTreeView);
            }
            else
            {
                // Property info is refreshed from the instance so the property grid shows values
                // changed by the rule.
                instanceInfo.UpdatePropertyInfo();

                // The result is stored under the name reported by the processor, replacing the
                // waiting placeholder that was stored under ruleName.
                instanceInfo.RuleExecutionResults[ruleResult.RuleName] = ruleResult;
                instanceInfo.DebugRuleIndex = nextRuleIndex;

                PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, _devTestEnvironment.CurrentModel.ModelName);

                // The tree is rebuilt and the same instance reselected so the view stays on the
                // instance that was just stepped.
                InitializeTreeViewFromModel(true);
                SelectItemInTreeView(InstanceTreeView, instanceId);
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });

            SwitchViewToModelTreeContext(CurrentDataContext);

            // Once the last rule has run, the simulation moves on: only the go-to-next-step button
            // remains enabled, the selected instance is processed by the single-model manager, and
            // the current and next time labels are read back from it.
            if (finishedExecuting)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    GoToNextStepSimulationButton.IsEnabled = true;
                    RunAllRulesSimulationButton.IsEnabled = false;
                    RunNextRuleSimulationButton.IsEnabled = false;
                    SimulationRunNextRuleButton.IsEnabled = false;
                    SimulationExitDebugButton.IsEnabled = false;
                });

                _devTestEnvironment.SingleModelSimulationManager.ProcessSelectedInstance(instanceId);
                SimulationCurrentTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetCurrentTimeAsString();
                SimulationNextTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetNextTimeAsString();
            }

            ClearStatusBar();

            // Any status other than successful completion has its messages written to the status
            // bar as warnings, after the bar was cleared, so only this rule's problems are shown.
            if (ruleResult.Status != RuleExecutionStatus.RuleExecutionCompletedSuccessfully)
            {
                foreach (var message in ruleResult.Messages)
                {
                    LogStatus(message, StatusSeverity.Warning, false);
                }
            }

            // Refreshed after every step, whether or not the rule succeeded.
            PopulateGridWithSendToSourceMessages();
        }

        /// <summary>
        /// Steps through the rules of the timer picked in the combo box, one rule per click, using
        /// the current model's message processor. Unlike simulation stepping, finishing the timer's
        /// rules ends debug mode and sets the cursor to -1, so the next click starts over.
        /// </summary>
        private async void TimerRunNextRuleButton_Click(object sender, RoutedEventArgs e)
        {
            var instanceInfo = _devTestEnvironment.GetInstanceInfo(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.ModelName);

            if (instanceInfo == null)
            {
                throw new Exception($"Could not find instance info for {CurrentDataContext.Id}");
            }

            // The combo's selection is read as a string; if nothing is selected, or the model has
            // no timers or none with that name, the user is prompted and nothing runs.
            string selectedTimer = TimerComboBox.SelectedItem as string;
            var timer = _devTestEnvironment.CurrentModel.Timers?.FirstOrDefault(t => t.Name == selectedTimer);
            if (timer == null)
            {
                System.Windows.MessageBox.Show($"Make sure a timer is selected.", $"Pick a timer to execute");
                return;
            }
            // Start debugging from beginning
            if (instanceInfo.DebugRuleIndex <= 0 || instanceInfo.DebugRuleIndex >= timer.Rules.Count)
            {
                // The cursor is checked against this timer's rule count; out of range clears the
                // timer rules' results and restarts at index 0.
                ResetExecutionResults(instanceInfo.Instance.Id, timer.Rules.Select(r => r.Name).ToList());
                instanceInfo.DebugRuleIndex = 0;
            }

            string ruleName = timer.Rules[instanceInfo.DebugRuleIndex].Name;
            instanceInfo.RuleExecutionResults[ruleName] = new RuleExecutionResult
            {
                Status = RuleExecutionStatus.WaitingForResult
            };

            SwitchViewToModelTreeContext(CurrentDataContext);

            Application.Current.Dispatcher.Invoke(() =>
            {
                LogStatus($"Running rule {ruleName}...", overwrite: true);
                Mouse.OverrideCursor = Cursors.Wait;
            });

            // The processor is found by model name; the dictionary indexer throws if none is
            // registered for the current model.
            var processor = _devTestEnvironment.MessageProcessors[_devTestEnvironment.CurrentModel.ModelName];

            // Runs the single timer rule off the UI thread; the last argument is true only when
            // the cursor is at the first rule.
            var (finishedExecuting, nextRuleIndex, ruleResult) =
                await Task.Run(() => processor.ExecuteNextTimerRule(timer.Name, instanceInfo.Instance, instanceInfo.ProcessingContext, instanceInfo.DebugRuleIndex <= 0));

            instanceInfo.UpdatePropertyInfo();

            instanceInfo.RuleExecutionResults[ruleResult.RuleName] = ruleResult;
            // The returned index becomes the cursor for the next click.
            instanceInfo.DebugRuleIndex = nextRuleIndex;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });

            PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, _devTestEnvironment.CurrentModel.ModelName);

            SwitchViewToModelTreeContext(CurrentDataContext);

            if (finishedExecuting)
            {
                // -1 is out of range, so the next click resets results and starts the timer's
                // rules from the beginning.
                instanceInfo.DebugRuleIndex = -1;
                StopDebugMode();
            }

            ClearStatusBar();

            if (ruleResult.Status != RuleExecutionStatus.RuleExecutionCompletedSuccessfully)
            {
                foreach (var message in ruleResult.Messages)
                {
                    LogStatus(message, StatusSeverity.Warning, false);
                }
            }

            PopulateGridWithSendToSourceMessages();
        }

        /// <summary>
        /// Shows a modal help dialog explaining that a timer starts either automatically when an
        /// instance is created or from a rule, and can be stopped from a rule.
        /// </summary>
        private void HelpButtonAutoStart_Click(object sender, RoutedEventArgs e)
        {
            var paragraphs = new List<TextParagraph>();

            paragraphs.Add(new TextParagraph { Text = "Defining a timer means deciding when the timer expires " +
                "and what happens when the timer expires. It does not however define when the timer starts or stops. " +
                "There are 2 options to actually start a timer." });
            paragraphs.Add(new TextParagraph { Title = "Auto-start", Text = $"When a timer is set to auto-start, its execution will start as soon as a new digital twin instance is created. " +
                $"You can still stop its execution by calling explicitly STOP_TIMER from within a rule." });
            paragraphs.Add(new TextParagraph { Title = "Starting a timer based on rules", Text = "Timers can be started from inside a rule by calling explicitly the function " +
                "START_TIMER. It allows you to control a timer based on conditions or properties." });

            var window = new HelpWindow(380, 615, "Starting a timer", "Control when a timer starts or stops", paragraphs);
            window.ShowDialog();
        }

        /// <summary>
        /// Shows a modal help dialog explaining the timer interval in seconds and the difference
        /// between recurring and one-time timers.
        /// </summary>
        private void HelpButtonInterval_Click(object sender, RoutedEventArgs e)
        {
            var paragraphs = new List<TextParagraph>();

            paragraphs.Add(new TextParagraph { Text = "Set the timer type and interval in seconds to determine when a timer expires, and whether it should repeat." });
            paragraphs.Add(new TextParagraph { Title = "For recurring timers", Text = $"If a timer is set to be recurring, the timer will endlessly execute the block of rules every time the set interval in seconds elapses." });
            paragraphs.Add(new TextParagraph { Title = "For one-time timers", Text = $"If a timer is set to one-time, the timer will execute the block of rules only once, after the set interval in seconds first elapses." });

            var window = new HelpWindow(360, 615, "Timer type and interval", "Control how often a timer expires", paragraphs);
            window.ShowDialog();
        }

        // Rules

        private void RuleNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every edit of the rule name re-runs validation.
            ValidateRule();
        }

        private void PersistenceCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true maps both unchecked and
            // indeterminate to false.
            _devTestEnvironment.CurrentModel.EnablePersistence = PersistenceCheckBox.IsChecked == true;
        }

        private void ADTTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text is copied into the current model on every keystroke, with no validation
            // here.
            _devTestEnvironment.CurrentModel.AzureDigitalTwinModelName = ADTTextBox.Text;
        }

        /// <summary>
        /// Filters typed input for the increment box so that only digits are accepted.
        /// </summary>
        private void SimulationIncrementTB_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digit characters; setting Handled to true discards the input,
            // so "12" is accepted while "1a" or "-" is rejected.
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Leaves simulation-rule debugging: debug mode stops, every simulation rule's result is
        /// cleared, and the grid is redrawn with all rules planned.
        /// </summary>
        private void SimulationExitDebugButton_Click(object sender, RoutedEventArgs e)
        {
            SimulationRunNextRuleButton.IsEnabled = true;
            SimulationExitDebugButton.IsEnabled = true;

            StopDebugMode();
            ResetExecutionResults(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.SimulationRules.Select(r => r.Name).ToList());
            PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);
        }

        /// <summary>
        /// Resets the single-model simulation to its start, clearing rule results, restoring the
        /// button states of a fresh step, and refreshing both time labels from the manager.
        /// </summary>
        private void ResetSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            // Debug mode is stopped before the simulation is reset so no stepping session outlives
            // the reset.
            StopDebugMode();
            _devTestEnvironment.SingleModelSimulationManager.ResetSimulation();
            GoToNextStepSimulationButton.IsEnabled = true;
            RunAllRulesSimulationButton.IsEnabled = false;
            RunNextRuleSimulationButton.IsEnabled = false;
            SimulationExitDebugButton.IsEnabled = false;
            SimulationRunNextRuleButton.IsEnabled = false;
            ResetExecutionResults(CurrentDataContext.Id, _devTestEnvironment.CurrentModel.SimulationRules.Select(r => r.Name).ToList());
            PopulateGridWithRules(SimulationDebugRuleExecutionGrid, RuleType.SimulationRule, null, true);
            SimulationCurrentTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetCurrentTimeAsString();
            SimulationNextTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetNextTimeAsString();
        }

        private void PersistenceProviderTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The current model is checked because text changes can fire while no model is loaded.
            if (_devTestEnvironment.CurrentModel != null)
            {
                _devTestEnvironment.CurrentModel.PersistenceProviderName = PersistenceProviderTB.Text;
            }
        }

        /// <summary>
        /// Makes the model picked here the current model and mirrors the choice into the test-model
        /// combo box, then rebuilds the tree.
        /// </summary>
        private void ModelSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModelSelectionComboBox.SelectedItem != null)
            {
                var selectedModel = _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == ModelSelectionComboBox.SelectedItem.ToString());
                if (selectedModel != null)
                {
                    // Set the current model only if it does not match the previous one.
                    if (_devTestEnvironment.CurrentModel?.ModelName != selectedModel.ModelName)
                    {
                        // Assigned only when the name differs, so reselecting the same model
                        // leaves the current model object untouched.
                        _devTestEnvironment.CurrentModel = selectedModel;
                    }
                }

                // The other combo is set only when it disagrees; setting it raises that combo's
                // own selection handler, which then finds both combos agreeing and does not set
                // this one back.
                if (TestModelSelectionComboBox.SelectedItem?.ToString() != selectedModel.ModelName)
                {
                    TestModelSelectionComboBox.SelectedItem = selectedModel.ModelName;
                }

                InitializeTreeViewFromModel(true);
            }
        }

        /// <summary>
        /// Mirror of the model selection handler for the test tab; it also selects the root of the
        /// instance nodes after the tree is rebuilt.
        /// </summary>
        private void TestModelSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TestModelSelectionComboBox.SelectedItem != null)
            {
                var selectedModel =
                    _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == TestModelSelectionComboBox.SelectedItem.ToString());
                if (selectedModel != null)
                {
                    // Set the current model only if it does not match the previous one.
                    if (_devTestEnvironment.CurrentModel?.ModelName != selectedModel.ModelName)
                    {
                        _devTestEnvironment.CurrentModel = selectedModel;
                    }
                }

                if (ModelSelectionComboBox.SelectedItem?.ToString() != selectedModel.ModelName)
                {
                    ModelSelectionComboBox.SelectedItem = selectedModel.ModelName;
                }

                InitializeTreeViewFromModel(true);
                SelectRootForType(InstanceTreeView, DataType.Instance);
            }
        }

        /// <summary>
        /// Lets the user pick one CSV file per model and loads instances from each, remembering the
        /// chosen path per model for the next time the picker opens.
        /// </summary>
        private async void LoadInstanceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Model names are passed sorted alphabetically along with the paths remembered
                // from earlier loads.
                var filePicker = new CsvFilePicker(_devTestEnvironment.Models.Select(m => m.ModelName).OrderBy(n => n).ToList(), _mapModelCsvFile);

                if (filePicker.ShowDialog(out var csvFilePathsByModel) == true)
                {
                    foreach (var kvp in csvFilePathsByModel)
                    {
                        // Models are loaded one after another; if one load throws, the loop stops,
                        // models loaded before it stay loaded and remembered, and the error is
                        // shown in the message box below.
                        await _devTestEnvironment.LoadInstancesFromCsv(kvp.Key, kvp.Value);

                        // The path is remembered only after its load completed without throwing.
                        _mapModelCsvFile[kvp.Key] = kvp.Value;
                    }

                    // This updates the tree
                    InitializeTreeViewFromModel(true);

                    SelectRootForType(InstanceTreeView, DataType.Instance);
                }

                // The clear button is enabled only while at least one simulation instance exists;
                // this line is skipped when an exception is caught.
                ClearInstanceButton.IsEnabled = _devTestEnvironment.SimulationInstances.Count > 0;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"An error was encountered: {ex.Message}", $"Unable to load instances");
            }
        }

        /// <summary>
        /// Starts the multi-instance simulation in continuous mode, or resumes it if it was started
        /// before, and locks the start-time and step-duration inputs while it runs.
        /// </summary>
        private async void RunSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            PauseSimulationButton.IsEnabled = true;
            ResetMultiSimulationButton.IsEnabled = true;
            StepSimulationButton.IsEnabled = false;
            StartTimePicker.IsEnabled = false;
            StartTimeCB.IsEnabled = false;
            SimulationTimeStepDurationTB.IsEnabled = false;

            try
            {
                // NotStarted is the only status that starts a new run; any other status is treated
                // as resumable.
                if (_devTestEnvironment.SimulationManager.SimulationStatus == SimulationStatus.NotStarted)
                {
                    await _devTestEnvironment.SimulationManager.StartSimulation(true);
                }
                else
                {
                    await _devTestEnvironment.SimulationManager.ResumeSimulation();
                }
            }
            catch (SimulationOverException simEx)
            {
                // When the manager signals the end of the simulation, it is paused and the status
                // is then set to SimulationOver, so that value is the one left in place after the
                // pause call.
                _devTestEnvironment.SimulationManager.PauseSimulation();
                _devTestEnvironment.SimulationManager.SimulationStatus = SimulationStatus.SimulationOver;
                StepSimulationButton.IsEnabled = false;
                PauseSimulationButton.IsEnabled = false;

                System.Windows.MessageBox.Show("The simulation is over.\r\n\r\n" + simEx.Message, "Simulation is over", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Pausing re-enables stepping, so a paused continuous run can be advanced one step at a
        /// time.
        /// </summary>
        private void PauseSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            StepSimulationButton.IsEnabled = true;
            PauseSimulationButton.IsEnabled = false;

            _devTestEnvironment.SimulationManager.PauseSimulation();
        }

        /// <summary>
        /// Advances the multi-instance simulation by one step, starting it in non-continuous mode
        /// if it has not started yet.
        /// </summary>
        private async void StepSimulationButton_Click(object sender, RoutedEventArgs e)
        {

            PauseSimulationButton.IsEnabled = false;
            ResetMultiSimulationButton.IsEnabled = true;
            StepSimulationButton.IsEnabled = true;
            StartTimePicker.IsEnabled = false;
            StartTimeCB.IsEnabled = false;
            SimulationTimeStepDurationTB.IsEnabled = false;

            try
            {
                // StartSimulation(false) starts without continuous running; later clicks go
                // through the step branch below.
                if (_devTestEnvironment.SimulationManager.SimulationStatus == SimulationStatus.NotStarted)
                {
                    await _devTestEnvironment.SimulationManager.StartSimulation(false);
                }
                else if (_devTestEnvironment.SimulationManager.SimulationStatus == SimulationStatus.StepMode ||
                         _devTestEnvironment.SimulationManager.SimulationStatus == SimulationStatus.ContinuousModePaused)
                {
                    // A paused continuous run is switched to step mode before stepping; when the
                    // status is running continuously or already over, the click does nothing.
                    _devTestEnvironment.SimulationManager.SimulationStatus = SimulationStatus.StepMode;
                    _devTestEnvironment.SimulationManager.RunNextSimulationStep();
                }
            }
            catch (SimulationOverException simEx)
            {
                _devTestEnvironment.SimulationManager.PauseSimulation();
                _devTestEnvironment.SimulationManager.SimulationStatus = SimulationStatus.SimulationOver;
                PauseSimulationButton.IsEnabled = false;
                StepSimulationButton.IsEnabled = false;

                System.Windows.MessageBox.Show("The simulation is over.\r\n\r\n" + simEx.Message, "Simulation is over");
            }
        }

        /// <summary>
        /// Repaints all simulation views from the simulation manager: the property grid, current
        /// and next times, tracked metrics, status text, messages and the instance tree. It does
        /// nothing until the app has finished initializing.
        /// </summary>
        private void UpdateSimulationUI()
        {
            if (_appIsInitialized)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The model name comes from the selected node's metadata; nodes without it, or
                    // no selected node, give an empty name and the property grid is left as it is.
                    var currentModelName =
                        CurrentDataContext?.Metadata.ContainsKey("ModelName") == true ?
                        CurrentDataContext.Metadata["ModelName"].ToString() :
                        string.Empty;

                    if (!string.IsNullOrEmpty(currentModelName))
                    {
                        PopulateGridWithInstanceProperties(PropertyTableGrid, CurrentDataContext, currentModelName);
                    }
                });

                // Each control is null-checked because this can run before all controls are
                // created.
                if (CurrentTimeTB != null)
                {
                    CurrentTimeTB.Text = _devTestEnvironment.SimulationManager.GetCurrentTimeAsString();
                }

                if (NextTimeTB != null)
                {
                    NextTimeTB.Text = _devTestEnvironment.SimulationManager.GetNextTimeAsString();
                }

                // Metrics are recomputed before the table is updated so it shows values for the
                // current simulation time.
                ComputeMetricValues();

                if (MetricTable != null)
                {
                    MetricTable.UpdateMetrics(_trackedMetrics);
                }

                if (SimulationStatusTB != null)
                {
                    // Running and stepping are shown in green; not started, paused and over are
                    // shown in black.
                    switch (_devTestEnvironment.SimulationManager.SimulationStatus)
                    {
                        case SimulationStatus.NotStarted:
                            SimulationStatusTB.Text = "Not started";
                            SimulationStatusTB.Foreground = Brushes.Black;
                            break;
                        case SimulationStatus.ContinuousModeRunning:
                            {
                                SimulationStatusTB.Text = "Running";
                                SimulationStatusTB.Foreground = Brushes.Green;
                                break;
                            }
                        case SimulationStatus.ContinuousModePaused:
                            SimulationStatusTB.Text = "Paused";
                            SimulationStatusTB.Foreground = Brushes.Black;
                            break;
                        case SimulationStatus.StepMode:
                            {
                                SimulationStatusTB.Text = "Stepping";
                                SimulationStatusTB.Foreground = Brushes.Green;
                                break;
                            }
                        case SimulationStatus.SimulationOver:
                            SimulationStatusTB.Text = "Simulation over";
                            SimulationStatusTB.Foreground = Brushes.Black;
                            break;
                    }
                }

                RefreshMessages();

                RefreshSimulationTreeView();

                // The placeholder node with id "__AddNewItemToTree__" is not a real instance, so
                // it is never reselected.
                if ((CurrentDataContext.Type == DataType.Instance) && (CurrentDataContext.Id != "__AddNewItemToTree__"))
                {
                    var currentModel = CurrentDataContext.Metadata.ContainsKey("ModelName") ?
                        CurrentDataContext.Metadata["ModelName"].ToString() :
                        null;

                    // Tries to keep the same instance selected in the rebuilt simulation tree;
                    // when it cannot be found under its model, the root is selected instead.
                    if (currentModel != null && !SelectItemInMultipleModelTreeView(SimulationInstanceTreeView, currentModel, CurrentDataContext.Id))
                    {
                        SelectRoot(SimulationInstanceTreeView);
                    }
                }

                // With no instances left, the root is selected regardless of the earlier
                // selection.
                if (_devTestEnvironment.SimulationInstances.Count == 0)
                {
                    SelectRoot(SimulationInstanceTreeView);
                }

                ClearInstanceButton.IsEnabled = _devTestEnvironment.SimulationInstances.Count > 0;
            }
        }
    }
}
