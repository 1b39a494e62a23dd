/*
 * Runs a four-page wizard dialog that configures anomaly detection for one data collection:
 * preview a CSV training file, pick algorithms and a time limit, train and compare binary
 * classifiers, then choose what happens when an anomaly is found. Next and Back both go through
 * HandleIndexChange, which checks the current page before moving and starts training on arrival at
 * the third page. Training runs on a background task and reports back through StatusHandler and
 * ProgressHandler, which marshal UI updates to the dispatcher. On the last page Next exports the
 * chosen model and closes the dialog, and ShowDialog(out) turns the final UI state into a
 * DataCollectionAnomalyDetectionDefinition.
 */
using CsvHelper;
using Microsoft.Win32;
using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for MLConfigWizard.xaml
    /// </summary>
    public partial class MLConfigWizard : Window
    {
        // UI State members
        private bool _dataPreviewIsComplete = false;
        /// <summary>
        /// Zero-based page index, kept in the range 0 to _maxIndex; HandleIndexChange is the only
        /// place that changes it.
        /// </summary>
        private int _navigationIndex = 0;
        /// <summary>
        /// Training time limit in the units expected by RunManualExperiment; it is set only when
        /// the session setup page passes validation.
        /// </summary>
        private int _maxTrainingDuration;
        /// <summary>
        /// Index of the last page; it must match the lengths of _navigationLabels and
        /// _contentPages, which the page loop in HandleIndexChange indexes up to this value
        /// inclusive.
        /// </summary>
        private int _maxIndex = 3;
        private string _modelName;
        private string _dataCollectionName;
        private string _dataFilePath;
        /// <summary>
        /// Property names of the data collection; their count is the expected number of columns in
        /// the training file.
        /// </summary>
        private List<string> _headers = new List<string>(); 
        /// <summary>
        /// Model being edited; FinalizeMachineLearningModel may add a new event list to it.
        /// </summary>
        private RulesEngineModel _model = null;
        // Navigation bar
        private TextBlock[] _navigationLabels;

        // Page content
        private StackPanel[] _contentPages;

        // Page 1       
        private TableWithHeaders _dataPreviewTable;

        // Page 2
        private MetricsTable _metricsResultsTable;
        /// <summary>
        /// Algorithm checkboxes in a fixed order, used for validation, bulk select, exclusion lists
        /// and matching a saved algorithm name.
        /// </summary>
        private CheckBox[] _checkBoxes;
        /// <summary>
        /// Count of finished experiment results, capped at _maxProgressBarValue so the bar cannot
        /// overshoot.
        /// </summary>
        private int _currentProgressBarValue = 0;
        /// <summary>
        /// Number of algorithms expected to report, computed when a training session starts.
        /// </summary>
        private int _maxProgressBarValue = 0;
        /// <summary>
        /// Maps each checkbox's DataContext string to its algorithm enum so that unchecked boxes
        /// can be turned into the exclusion list passed to training.
        /// </summary>
        private Dictionary<string, BinaryClassificationAlgorithm> _map_algoName_algoEnum =
            new Dictionary<string, BinaryClassificationAlgorithm>();
        /// <summary>
        /// Results received during the current training session, cleared when a new session starts;
        /// the metrics table selection is matched against these.
        /// </summary>
        private List<BinaryClassificationExperimentResult> _experimentResults =
            new List<BinaryClassificationExperimentResult>();

        // Page 3
        BinaryClassificationExperimentResult _selectedResult = null; 
        /// <summary>
        /// Column layout of the training file, rebuilt when leaving the data preview page and used
        /// for both training and the returned definition.
        /// </summary>
        private List<ColumnMapping> _columnMappings = new List<ColumnMapping>();
        /// <summary>
        /// Definition being edited, or null when configuring from scratch; it only prefills the UI.
        /// </summary>
        private DataCollectionAnomalyDetectionDefinition _existingDefinition = null;

        /// <summary>
        /// View constructor
        /// </summary>
        public MLConfigWizard(RulesEngineModel model, string dataCollectionName, List<string> headers, DataCollectionAnomalyDetectionDefinition existingDefinition)
        {
            // Initialize reads only the headers and the XAML controls, so it can run before the
            // model fields are set.
            InitializeComponent();
            Initialize(headers);
            
            // _model must be assigned before PopulateUIForExistingDefinition, which uses the model
            // name to parse the saved file name.
            _modelName = model.ModelName;
            _model = model;
            _dataCollectionName = dataCollectionName;
            _existingDefinition = existingDefinition;

            // The alert provider list is filled before prefilling so that an existing provider
            // name can be selected in the combo box.
            UIHelpers.PopulateAlertProviderDefinitionComboBox(AlertersComboBox, _model);
            // Default event list name, e.g. "Anomaly-Pumps" for a collection named Pumps; an
            // existing definition may overwrite it below.
            EventListTextBox.Text = $"Anomaly-{dataCollectionName}";
            if (AlertersComboBox.Items.Count > 0)
            {
                AlertersComboBox.SelectedIndex = 0;
            }

            // Runs last so that saved values override the defaults set above.
            PopulateUIForExistingDefinition();
        }

        /// <summary>
        /// Shows the dialog modally and builds the resulting definition only when the wizard ended
        /// with DialogResult true, which FinalizeMachineLearningModel sets only after a result was
        /// selected and exported; on cancel, result stays null.
        /// </summary>
        public bool? ShowDialog(out DataCollectionAnomalyDetectionDefinition result)
        {
            bool? dialogResult = base.ShowDialog();
            result = null;
            if (dialogResult == true)
            {
                // An unchecked alert or event option yields empty strings, which
                // PopulateUIForExistingDefinition treats as not configured when the definition is
                // edited again.
                var alertProvider = AlertCheckBox.IsChecked == true ? AlertersComboBox.SelectedItem.ToString().Trim() : string.Empty;
                var eventListName = EventCheckBox.IsChecked == true ? EventListTextBox.Text.Trim() : string.Empty;
                var severity = AlertCheckBox.IsChecked == true ? AlertSeverityTextBox.Text.Trim() : string.Empty;

                // The interval is the slider value truncated to whole seconds, where 0 means every
                // message; the file name is the one the selected result reports after
                // ExportToDisk.
                result = new DataCollectionAnomalyDetectionDefinition()
                {
                    DataCollectionName = _selectedResult.DataCollectionName,
                    Severity = severity,
                    IntervalInSeconds = (int)AnomalyDetectionIntervalSlider.Value,
                    AlertProviderName = alertProvider,
                    ColumnMappings = _columnMappings,
                    EventListName = eventListName,
                    FileName = _selectedResult.SavedFileName
                };
            }
            // Returns the dialog result unchanged so callers can tell cancellation (false) from
            // completion (true).
            return dialogResult;
        }

        /// <summary>
        /// Initialize method
        /// </summary>
        private void Initialize(List<string> headers)
        {
            // First page
            _maxIndex = 3; // 4 items, zero index            
            // The preview table gets the same header list below, so both share one expected column
            // set.
            _headers = headers;

            // Create utility objects
            _navigationLabels = new TextBlock[] { NavigationLabel1, NavigationLabel2, NavigationLabel3, NavigationLabel4 };
            // Navigation labels and content pages are paired by index; HandleIndexChange bolds
            // label i and shows page i together.
            _contentPages = new StackPanel[] { Page1, Page2, Page3, Page4 };

            // Set up collections of UI elements
            _checkBoxes = new CheckBox[] { AveragePerceptronCheckbox, FastForestCheckbox, FastTreeCheckbox, LbfgsLogisticRegressionCheckbox, LightGbmCheckbox,
                LinearSvmCheckbox, SdcaLogisticRegressionCheckbox, SgdCalibratedCheckbox, SymbolicSgdLogisticRegressionCheckbox, FieldAwareFactorizationMachineCheckbox };

            // Map checkbox with algorithm enum values
            _map_algoName_algoEnum.Add(AveragePerceptronCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.AveragedPerceptron);
            // Keys come from each checkbox's DataContext, so two checkboxes with the same
            // DataContext text would make Add throw here.
            _map_algoName_algoEnum.Add(FastForestCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.FastForest);
            _map_algoName_algoEnum.Add(FastTreeCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.FastTree);
            _map_algoName_algoEnum.Add(LbfgsLogisticRegressionCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.LbfgsLogisticRegression);
            _map_algoName_algoEnum.Add(LightGbmCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.LightGbm);
            _map_algoName_algoEnum.Add(LinearSvmCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.LinearSvm);
            _map_algoName_algoEnum.Add(SdcaLogisticRegressionCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.SdcaLogisticRegression);
            _map_algoName_algoEnum.Add(SgdCalibratedCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.SgdCalibrated);
            _map_algoName_algoEnum.Add(SymbolicSgdLogisticRegressionCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.SymbolicSgdLogisticRegression);
            _map_algoName_algoEnum.Add(FieldAwareFactorizationMachineCheckbox.DataContext.ToString(), BinaryClassificationAlgorithm.FieldAwareFactorizationMachine);

            // The preview grid is bound to the collection's headers so the file's columns can be
            // assigned to them.
            _dataPreviewTable = new TableWithHeaders(DataPreviewGrid, headers, true);
            _metricsResultsTable = new MetricsTable(MetricsGrid);
        }

        /// <summary>
        /// Prefills alert, event list and algorithm choices from an existing definition; it does
        /// nothing when there is none.
        /// </summary>
        private void PopulateUIForExistingDefinition()
        {
            if (_existingDefinition != null)
            {
                var alertProvider = _existingDefinition.AlertProviderName;
                if (!string.IsNullOrEmpty(alertProvider))
                {
                    // Checking the box raises AlertCheckBox_Checked, which unchecks it again if
                    // the model has no alert providers.
                    AlertCheckBox.IsChecked = true;
                    AlertersComboBox.SelectedItem = alertProvider;
                    AlertSeverityTextBox.Text = _existingDefinition.Severity;
                }
                var eventListName = _existingDefinition.EventListName;
                if (!string.IsNullOrEmpty(eventListName))
                {
                    EventCheckBox.IsChecked = true;
                    EventListTextBox.Text = eventListName;
                }
                // Any failure while recovering the algorithm from the file name is ignored,
                // leaving every algorithm box unchecked.
                try
                {
                    // Trying to figure out what existing configuration was.
                    var fileName = _existingDefinition.FileName;
                    // The saved file name is taken as model name, underscore, algorithm name and a
                    // four-character ".zip". For model "Plant" and file "Plant_FastTree.zip",
                    // start is 6, end is 18 - 4 = 14, and Substring(6, 8) gives "FastTree"; a file
                    // name shorter than expected makes Substring throw, which the catch swallows.
                    var startIndex = _model.ModelName.Length + 1; // Additional underscore
                    var endIndex = fileName.Length - 4; // Remove .zip                    
                    var selectedAlgo = fileName.Substring(startIndex, (endIndex - startIndex));
                    CheckAlgorithmBox(selectedAlgo);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Checks every box whose displayed Content equals the name case-insensitively; it never
        /// unchecks boxes and does nothing when no box matches.
        /// </summary>
        private void CheckAlgorithmBox(string algorithm)
        {
            foreach (var box in _checkBoxes)
            {
                if (String.Compare(box.Content.ToString(), algorithm, true) == 0)
                {
                    box.IsChecked = true;
                }
            }
        }
                
        /// <summary>
        /// Forward navigation; on the last page it finalizes instead of moving.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            HandleIndexChange(true);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            HandleIndexChange(false);
        }

        /// <summary>
        /// Clears the status text, validates the current page for the chosen direction, moves the
        /// index within 0 to _maxIndex, then shows only the current page. If validation fails the
        /// page stays as it is, but the Back button state is still refreshed.
        /// </summary>
        private void HandleIndexChange(bool increment)
        {
            StatusHandler(string.Empty, false);
            if (ValidateStateBeforeNavigation(increment))
            {
                if (increment)
                {
                    // On the last page Next does not advance; it tries to finalize, which closes
                    // the window on success, so the index stays at _maxIndex.
                    if (_navigationIndex < _maxIndex)
                    {
                        _navigationIndex++;
                    }
                    else
                    {
                        // If finalizing fails or is cancelled the loop below simply redraws the
                        // same page.
                        FinalizeMachineLearningModel();
                    }
                }
                else if (_navigationIndex > 0)
                {
                    _navigationIndex--;
                }

                // Update UI                
                for (var i = 0; i <= _maxIndex; i++)
                {
                    if (_navigationIndex == i)
                    {
                        _navigationLabels[i].FontWeight = FontWeights.Bold;
                        _contentPages[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _navigationLabels[i].FontWeight = FontWeights.Normal;
                        _contentPages[i].Visibility = Visibility.Hidden;
                    }
                }

                // Training restarts only when moving forward onto the training page, so returning
                // there with Back keeps the earlier results.
                if (increment && _navigationIndex == 2)
                {
                    StartTrainingSession();
                }

                // The last page's Next button finalizes, so its caption changes to match.
                if (_navigationIndex == 3)
                {
                    NextButton.Content = "Update model";
                }
                else
                {
                    NextButton.Content = "Next";
                }
            }
            // Evaluated outside the validation branch so it also runs after a failed validation.
            BackButton.IsEnabled = (_navigationIndex != 0);
        }

        /// <summary>
        /// Exports the selected result, checks the alert and event options, creates a missing event
        /// list on the model, confirms when no action is chosen and closes with DialogResult true.
        /// The export happens on every attempt and before these checks, so an attempt that returns
        /// early has still written the model to disk.
        /// </summary>
        private void FinalizeMachineLearningModel()
        {
            try
            {
                if (_selectedResult != null)
                {
                    // Any exception from the export or the checks below lands in the catch and is
                    // reported as a save error.
                    _selectedResult.ExportToDisk(_modelName);

                    // An alert needs both a selected provider and non-empty severity text.
                    if (AlertCheckBox.IsChecked == true)
                    {
                        if (AlertersComboBox.SelectedItem == null || string.IsNullOrEmpty(AlertSeverityTextBox.Text))
                        {
                            MessageBox.Show("If you choose to send an alert, you need to pick a provider and provide a severity.",
                                "Missing alert information");
                            return;
                        }
                    }

                    if (EventCheckBox.IsChecked == true)
                    {
                        var eventListName = EventListTextBox.Text.Trim();
                        if (string.IsNullOrEmpty(eventListName))
                        {
                            MessageBox.Show("If you choose to add an event to a list, you need to provide a name for that list. If that list does not already exist, it will get automatically created.",
                                "Missing event list");
                            return;
                        }

                        // Validate that the event list does not already exist. If it already exists, make sure it is related to the same data source.
                        // Otherwise, create it.
                        var list = _model.EventListDefinitions.FirstOrDefault(c => string.Compare(c.Name, eventListName, true) == 0);
                        // No list with this name (compared case-insensitively) exists, so a new
                        // one is bound to this data collection.
                        if (list == null)
                        {
                            // New lists keep events for 100 days, up to 100 events.
                            var newList = new EventListDefinition
                            {
                                DataCollectionName = _dataCollectionName,
                                Name = eventListName,
                                RetentionPolicy = new EventRetentionPolicy
                                {
                                    ExpirationInDays = 100,
                                    MaxCount = 100
                                }
                            };
                            _model.EventListDefinitions.Add(newList);                            
                        }
                        else
                        {
                            // An existing list may be reused only if it belongs to the same data
                            // collection, again compared case-insensitively.
                            if (string.Compare(list.DataCollectionName, _dataCollectionName, true) != 0)
                            {
                                MessageBox.Show($"You picked an event list that already exists but is related to a different data collection. \r\n\r\nPlease select an event list that is related to the {_dataCollectionName} collection, or simply enter a new name and the system will create a new event list for you.",
                                    "Invalid event list selection");
                                return;
                            }
                        }
                    }

                    // With neither action chosen, the user must confirm with OK; Cancel keeps the
                    // wizard open.
                    if (AlertCheckBox.IsChecked == false && EventCheckBox.IsChecked == false)
                    {
                        if (MessageBox.Show("You have currently not selected any automated action to take in case an anomaly is detected, effectively disabling automatic anomaly detection. \n\nIf you want to change the configuration, click Cancel, otherwise your model will get updated without automated anomaly detection.",
                            "No action is configured", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }

                    // Setting DialogResult ends the modal ShowDialog with true, which lets
                    // ShowDialog(out) build the definition.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show("Pick an algorithm before finalizing this configuration.",
                             "Missing algorithm");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"The algorithm could not be saved to disk: {ex.Message}",
                    "Error while saving the configuration");
            }
        }

        /// <summary>
        /// Picks the validator for the page being left. The last page has none, so it always
        /// returns true and finalizing handles its own checks.
        /// </summary>
        private bool ValidateStateBeforeNavigation(bool increment)
        {
            switch (_navigationIndex)
            {
                case 0:
                    return ValidateStateAfterDataPreview(increment);
                case 1:
                    return ValidateStateAfterSessionSetup(increment);
                case 2:
                    return ValidateStateAfterTrainingSession(increment);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Forward from the training page requires a metrics row whose algorithm name matches a
        /// received result case-insensitively; the match becomes _selectedResult.
        /// </summary>
        private bool ValidateStateAfterTrainingSession(bool increment)
        {
            if (!increment)
            {
                return true; // Don't care about backward navigation
            }

            // Must select an algorithm in order to transition to next page
            BinaryClassificationExperimentResult result = null;
            // A null name means no row is selected, which leaves result null and shows the message
            // below.
            string selectedAlgorithm = _metricsResultsTable.GetSelectedAlgorithm();
            if (selectedAlgorithm != null)
            {
                // The table's algorithm text is compared with the enum's ToString, the same text
                // ProgressHandler passed to AddRow.
                result = _experimentResults.FirstOrDefault(r => String.Compare(r.Algorithm.ToString(), selectedAlgorithm, true) == 0);
                _selectedResult = result;
            }

            if (result == null)
            {
                MessageBox.Show("Make sure you select one algorithm before proceeding to the next page",
                    "Missing selection");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Forward from the preview page requires a successful preview, a column layout whose count
        /// equals the collection's property count, and either at least 100 lines in the file or the
        /// user's consent to continue.
        /// </summary>
        private bool ValidateStateAfterDataPreview(bool increment)
        {
            if (!increment)
            {
                return true; // Don't care about backward navigation
            }

            // Don't allow next button unless state is valid
            if (!_dataPreviewIsComplete)
            {
                MessageBox.Show("Make sure you selected a valid dataset that matches the properties of your data collection. \r\n\r\nBrowse to your dataset file, and assign columns to properties of your data collection. If your file has headers matching the property names, check the box and the columns will automatically be assigned.",
                        "Provide a valid dataset");
                return false;
            }

            // Create Column Mappings
            try
            {
                // Header order follows the file's columns, so position i in this list is column i
                // in the file.
                var orderedHeaders = _dataPreviewTable.GetOrderedHeaders();
                _columnMappings = new List<ColumnMapping>();
                var internalIndex = 1;
                for (var i = 0; i < orderedHeaders.Count; i++)
                {
                    // The "Anomaly" column becomes the Label with internal index -1; every other
                    // column gets a 1-based internal index in file order. For headers Temp,
                    // Anomaly, Pressure this gives Temp at 0 with index 1, Label at 1 with index
                    // -1, and Pressure at 2 with index 2.
                    if (String.Compare(orderedHeaders[i], "Anomaly", true) == 0)
                    {
                        _columnMappings.Add(new ColumnMapping
                        {
                            ColumnName = "Label",
                            ColumnPositionInFile = i,
                            InternalIndex = -1
                        });
                    }
                    else
                    {
                        _columnMappings.Add(new ColumnMapping
                        {
                            ColumnName = orderedHeaders[i],
                            ColumnPositionInFile = i,
                            InternalIndex = internalIndex
                        });
                        internalIndex++;
                    }
                }

                // The label counts as one of the columns, so the collection's header list must
                // include the anomaly column too.
                if (_columnMappings.Count != _headers.Count)
                {
                    MessageBox.Show("There is a mismatch in the number of assigned columns and the number of properties defined in the data collection.",
                        "Invalid input");
                    return false;
                }

                // Check if the number of rows exceeds the minimum required
                // Parsed without errors until this point so don't need to check for exceptions             
                var rows = 0;
                // Lines are counted as read, a header line included, and reading stops once the
                // count passes 100, so a large file is not read in full. A 50-line file gives rows
                // = 50 and triggers the prompt, while any file with at least 100 lines passes.
                var minimumRows = 100;
                using (var streamReader = new System.IO.StreamReader(_dataFilePath))
                {
                    while (streamReader.ReadLine() != null && rows <= minimumRows)
                    {
                        rows++;
                    }
                }

                // Yes continues to the next page; No keeps the user on the preview page.
                if (rows < minimumRows)
                {
                    return (MessageBox.Show(
                        "Your dataset file contains fewer than 100 rows. Some algorithms may not provide good results if the training set is too small. Some other algorithms may not even train properly. \r\n\r\nYou can continue anyway, or provide a larger dataset for better results. Continue anyway?",
                        "Insufficient data", MessageBoxButton.YesNo) == MessageBoxResult.Yes);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{ex.Message}",
                        "Please verify your column assignments");
                return false;
            }
        }

        /// <summary>
        /// Forward from setup needs at least one algorithm checked and a time limit that parses as
        /// an integer of at least 1, which is stored in _maxTrainingDuration.
        /// </summary>
        private bool ValidateStateAfterSessionSetup(bool increment)
        {
            if (!increment)
            {
                return true; // Don't care about backward navigation
            }

            // Make sure at least one checkbox is selected
            bool valid = true;
            // The duration is checked only if an algorithm is selected, so at most one message is
            // shown per attempt.
            if (!_checkBoxes.Any(c => c.IsChecked == true))
            {
                valid = false;
                MessageBox.Show("At least one algorithm must be selected before starting the training session.",
                    "Pick at least one algorithm");
            }

            // Make sure input is valid
            if (valid)
            {
                // Text such as "2.5" or an empty box fails int.TryParse and is rejected like
                // values below 1.
                if (int.TryParse(MaxTrainingDurationTextBox.Text, out int value))
                {
                    if (value >= 1)
                    {
                        _maxTrainingDuration = value;
                    }
                    else
                    {
                        valid = false;
                    }
                }
                else
                {
                    valid = false;
                }

                if (!valid)
                {
                    MessageBox.Show("The max training duration must be a whole number greather or equal to 5.",
                        "Invalid training duration input");
                }
            }
            return valid;
        }

        /// <summary>
        /// Builds the exclusion list from unchecked boxes, resets the results and progress bar,
        /// then runs the experiment on a background task that reports through StatusHandler and
        /// ProgressHandler.
        /// </summary>
        private void StartTrainingSession()
        {
            List<BinaryClassificationAlgorithm> algorithmsToExclude = new List<BinaryClassificationAlgorithm>();
            // Only boxes explicitly false are excluded; a box in an indeterminate (null) state
            // would count as included.
            for (int i = 0; i < _checkBoxes.Length; i++)
            {
                if (_checkBoxes[i].IsChecked == false)
                {
                    algorithmsToExclude.Add(_map_algoName_algoEnum[_checkBoxes[i].DataContext.ToString()]);
                }
            }

            _metricsResultsTable.Reset();
            _experimentResults.Clear();
            MetricsProgressBar.Visibility = Visibility.Visible;
            // Expected result count is the available algorithms minus the excluded ones; if 10 are
            // available and 3 are unchecked, the bar goes to 7.
            _maxProgressBarValue = BinaryClassificationAlgorithms.GetAvailableAlgorithms().Count -
                algorithmsToExclude.Count;
            _currentProgressBarValue = 0;
            MetricsProgressBar.Maximum = _maxProgressBarValue;
            MetricsProgressBar.Value = _currentProgressBarValue;

            // The experiment receives the column count as an unsigned value and the mappings built
            // on the preview page, which must already exist at this point.
            var task = new System.Threading.Tasks.Task(async () => await BinaryClassificationExperimentManager.RunManualExperiment(
                _dataCollectionName,
                algorithmsToExclude,
                _dataFilePath,
                _maxTrainingDuration,
                Convert.ToUInt32(_headers.Count),
                _columnMappings,
                StatusHandler,
                ProgressHandler
                ));
            task.Start();
        }

        /// <summary>
        /// Posts the status update to the application dispatcher at Background priority so it can
        /// be called from the training task; an empty message clears the text.
        /// </summary>
        private void StatusHandler(string message, bool isError = false)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(delegate ()
                    {
                        // The status bar is made visible only while results are still outstanding,
                        // but the text and color are always updated.
                        if (_currentProgressBarValue < _maxProgressBarValue)
                        {
                            MetricsStatusBar.Visibility = Visibility.Visible;
                        }
                        if (isError)
                        {
                            MetricsStatusBar.Foreground = Brushes.Red;
                        }
                        else
                        {
                            MetricsStatusBar.Foreground = Brushes.Black;
                        }
                        MetricsStatusBar.Text = message;

                    }));
        }

        /// <summary>
        /// Receives one experiment result per finished algorithm; a null result only hides the
        /// progress bar. Each result is counted, formatted and posted to the metrics table, then
        /// stored for selection.
        /// </summary>
        private void ProgressHandler(BinaryClassificationExperimentResult result)
        {
            // A null result is the signal that no more rows are coming, so the bar is hidden
            // without adding anything.
            if (result == null)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(delegate ()
                    {
                        MetricsProgressBar.Visibility = Visibility.Hidden;
                    }));
                return;
            }

            // The cap keeps the counter at the expected total even if more results arrive than
            // were counted.
            if (_currentProgressBarValue < _maxProgressBarValue)
            {
                _currentProgressBarValue++;
            }

            // Eight metrics, each formatted to two decimals, e.g. 0.8765 becomes "0.88", passed to
            // the table in this order.
            var values = new string[]{
                String.Format("{0:0.00}", result.Metrics.Accuracy),
                String.Format("{0:0.00}", result.Metrics.F1Score),
                String.Format("{0:0.00}", result.Metrics.NegativePrecision),
                String.Format("{0:0.00}", result.Metrics.NegativeRecall),
                String.Format("{0:0.00}", result.Metrics.PositivePrecision),
                String.Format("{0:0.00}", result.Metrics.PositiveRecall),
                String.Format("{0:0.00}", result.Metrics.AreaUnderRocCurve),
                String.Format("{0:0.00}", result.Metrics.AreaUnderPrecisionRecallCurve) };

            // The table, grid and bar belong to the UI thread, so these updates are queued on the
            // dispatcher instead of run inline.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(delegate ()
            {
                MetricsGrid.Visibility = Visibility.Visible;
                MetricsProgressBar.Value = _currentProgressBarValue;
                if (MetricsProgressBar.Value == _maxProgressBarValue)
                {
                    MetricsProgressBar.Visibility = Visibility.Hidden;
                    StatusHandler(string.Empty);
                }
                _metricsResultsTable.AddRow(result.Algorithm.ToString(), values);
            }));
                        
            // Stored so ValidateStateAfterTrainingSession can find the result by algorithm name.
            _experimentResults.Add(result);
        }

        #region Event handlers

        /// <summary>
        /// The null and length check lets the handler do nothing if it fires before Initialize has
        /// filled _checkBoxes.
        /// </summary>
        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (_checkBoxes != null && _checkBoxes.Length > 0)
            {
                foreach (var box in _checkBoxes)
                {
                    box.IsChecked = true;
                }
            }
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var box in _checkBoxes)
            {
                box.IsChecked = false;
            }
        }

        /// <summary>
        /// The label follows the truncated slider value: 0 shows "Every message", 1 shows "Every 1
        /// second", and 5 shows "Every 5 seconds".
        /// </summary>
        private void AnomalyDetectionIntervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var value = (int)AnomalyDetectionIntervalSlider.Value;
            if (value == 0)
            {
                AnomalyDetectionSliderText.Text = "Every message";
            }
            else if (value == 1)
            {
                AnomalyDetectionSliderText.Text = $"Every {value} second";
            }
            else
            {
                AnomalyDetectionSliderText.Text = $"Every {value} seconds";
            }
        }

        /// <summary>
        /// Refuses the alert option when the model has no alert providers, by unchecking the box
        /// right after it was checked.
        /// </summary>
        private void AlertCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_model.AlertProviders.Count == 0)
            {
                MessageBox.Show("In order to send alerts, you must pick an existing Alert Provider configuration. You currently have no defined provider. \n\nPlease define a configuration in the Alert Providers section.",
                    "Missing alert provider");
                AlertCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// Opens a help window explaining event lists, with an example rule that counts events
        /// within a time window.
        /// </summary>
        private void EventListHelpButton_Click(object sender, RoutedEventArgs e)
        {
            var list = new List<TextParagraph>();
            list.Add(new TextParagraph
            {
                Text = "When you select to add an event to an event list, the system will automatically create an event list to track your data collection events over time."
            });
            list.Add(new TextParagraph
            {
                Text = "Every time an anomaly is detected, a new event with the timestamp of the anomaly will be added to the event list. You can then use aggregators and other functions from within your rules to track events or take specific actions."
            });
            list.Add(new TextParagraph
            {
                Title = "Example",
                Text = "For instance, you could decide that a single isolated anomaly is acceptable but that you should trigger an alert if more than 2 occur within 1 minute. To accomplish that, after you selected to add events to a collection named \"AnomalyEvents-Temp\", you could create a rule like this:"
            });
            list.Add(new TextParagraph
            {
                Text = "IF LAST_COUNT_EVENTS(\"AnomalyEvents-Temp\", \"PT1M\") > 2 THEN SEND_ALERT(\"AlertProvider1\", \"CRITICAL\", \"Multiple anomalies\", \"...\")",
                Style = TextStyle.Code
            });

            // The numbers are passed to HelpWindow as given; what they control depends on its
            // constructor.
            var helpWindow = new HelpWindow(395, 960, "Event lists", "Leverage anomaly detection results in rules", list);
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// Opens a help window listing severity values for several alert providers, since each
        /// provider interprets the severity text differently.
        /// </summary>
        private void SeverityHelpButton_Click(object sender, RoutedEventArgs e)
        {
            var list = new List<TextParagraph>();
            list.Add(new TextParagraph
            {
                Text = "The severity field indicates the level of severity for a given alert. Each alert provider system uses different values to express severity. Please refer to the sections below to find the appropriate severity string to enter for the desired behavior using your provider of choice."
            });
            list.Add(new TextParagraph
            {
                Title = "Splunk On-Call",
                Text = "According to the Splunk On-Call documentation, the following values are acceptable: <BR>" +
                       "  - \"CRITICAL\": Triggers an incident, <BR>" +
                       "  - \"WARNING\": May trigger an incident, depending on your Splunk settings, <BR>" +
                       "  - \"INFO\": Creates a timeline event but does not trigger an incident"
            });
            list.Add(new TextParagraph
            {
                Title = "PagerDuty",
                Text = "According to the PagerDuty documentation, supported values for severity are: <BR>" +
                       "  - \"critical\",<BR>" +
                       "  - \"error\",<BR>" +
                       "  - \"warning\",<BR>" +
                       "  -  \"info\""
            });
            list.Add(new TextParagraph
            {
                Title = "Slack",
                Text = "Slack does not enforce specific values for severity. Feel free to use any wording to express severity. This will be displayed the alert message shown in your Slack channel."
            });

            // Same HelpWindow constructor shape as the event list help, with its own values.
            var helpWindow = new HelpWindow(550, 555, "Severity", "Alert provider settings", list);
            helpWindow.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Picking a file stores its path and previews it at once; cancelling clears the path and
        /// hides the preview.
        /// </summary>
        private void BrowseCsvButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Training Dataset File (*.csv)|*.csv";
            // Reset before the dialog so any new choice, or a cancel, requires a fresh successful
            // preview before moving on.
            _dataPreviewIsComplete = false;
            if (dialog.ShowDialog() == true)
            {
                _dataFilePath = dialog.FileName;
                CsvFileTextBox.Text = dialog.FileName;
                PreviewButton.Visibility = Visibility.Visible;
                PreviewData();
            }
            else
            {
                CsvFileTextBox.Text = string.Empty;
                _dataFilePath = string.Empty;
                PreviewButton.Visibility = Visibility.Hidden;
                DataPreviewGrid.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Toggles all algorithm boxes using a bool kept in the button's DataContext, then flips
        /// that bool and the caption; a null DataContext converts to false, so the first click
        /// deselects.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // DataContext holds what the next click should do, so the caption shows the opposite
            // action after each click.
            var selectAll = Convert.ToBoolean(SelectAllButton.DataContext);
            if (_checkBoxes != null && _checkBoxes.Length > 0)
            {
                foreach (var box in _checkBoxes)
                {
                    box.IsChecked = selectAll;
                }
            }
            SelectAllButton.DataContext = !selectAll;
            SelectAllButton.Content = selectAll ? "Deselect all" : "Select all";
        }

        /// <summary>
        /// Reads the file again and refills the preview table: it maps optional headers, checks the
        /// types of the first rows, and sets _dataPreviewIsComplete only if every checked row
        /// passes. Any failure returns early and leaves the flag false.
        /// </summary>
        private void PreviewData()
        {
            // Read once so the whole preview uses the same setting even if the box changes during
            // it.
            bool hasHeaders = (FileHasHeadersCheckBox.IsChecked == true);
            _dataPreviewTable.Reset();
            DataPreviewGrid.Visibility = Visibility.Visible;
            try
            {
                using (var streamReader = new System.IO.StreamReader(_dataFilePath))
                {
                    string lastRow = "";

                    // --- Parse headers, if any                    
                    if (hasHeaders == true)
                    {
                        lastRow = streamReader.ReadLine();

                        // Fields are split on plain commas, so quoted fields that contain commas
                        // would be split as well.
                        string[] headers = lastRow.Split(',');
                        try
                        {
                            _dataPreviewTable.SetHeaders(headers, true);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"{ex.Message}", "Invalid data file");
                            return;
                        }
                    }

                    // -- Create row mapping, and parse preview rows
                    int i = 0;
                    var orderedHeaders = _dataPreviewTable.GetOrderedHeaders();
                    // The i <= 10 condition lets up to 11 data rows be read for the preview. A row
                    // is added to the preview table once it has passed the type checks.
                    while ((lastRow = streamReader.ReadLine()) != null && i <= 10)
                    {
                        string[] rowArray = lastRow.Split(',');

                        // --- Verify types against expected model
                        for (int j = 0; j < orderedHeaders.Count; j++)
                        {
                            var columnTitle = GetColumnString(j);

                            // Here the column name is compared case-sensitively with "Anomaly";
                            // that column must parse as a bool such as "true" or "False", every
                            // other column as a float.
                            if (orderedHeaders[j] == "Anomaly")
                            {
                                if (!bool.TryParse(rowArray[j], out bool res))
                                {
                                    if (hasHeaders)
                                    {
                                        MessageBox.Show($"The {columnTitle} column is expected to be a boolean value to represent the anomaly status. Please verify that your file has the proper headers.",
                                                            "Error parsing the file");
                                    }
                                    else
                                    {
                                        MessageBox.Show($"The {columnTitle} column is expected to be a boolean value to represent the anomaly status. If your file has headers, please check the box and verify that the headers are correct.",
                                                                "Error parsing the file");
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                if (!float.TryParse(rowArray[j], out float res))
                                {
                                    if (hasHeaders)
                                    {
                                        MessageBox.Show($"The {columnTitle} column is expected to be a number value. Please verify that your file has the proper headers.",
                                                            "Error parsing the file");
                                    }
                                    else
                                    {
                                        MessageBox.Show($"The {columnTitle} column is expected to be a number value. If your file has headers, please check the box and verify that the headers are correct.",
                                                                "Error parsing the file");
                                    }
                                    return;
                                }
                            }
                        }

                        // A row shorter than the header list throws on rowArray[j] before this
                        // point and ends up in the outer catch.
                        _dataPreviewTable.AddRow(rowArray);
                        i++;
                    }
                    // Reached only when every previewed row passed, including the case of a file
                    // with no data rows.
                    _dataPreviewIsComplete = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred while opening the file: {ex.Message}",
                    "Issue with the data file");
            }
        }

        /// <summary>
        /// Turns a zero-based column index into a one-based ordinal for messages. 11 to 13 (and 111
        /// to 113) take "th"; otherwise the last digit decides, so index 0 gives "1st", 1 gives
        /// "2nd", 21 gives "22nd", and 10 gives "11th".
        /// </summary>
        private string GetColumnString(int i)
        {
            // The teen check runs first because 11, 12 and 13 would otherwise get "st", "nd" and
            // "rd".
            if ((i + 1) % 100 >= 11 && (i + 1) % 100 <= 13)
            {
                return $"{i + 1}th";
            }
            // i % 10 is one less than the last digit of i + 1, so case 0 stands for numbers ending
            // in 1.
            switch (i % 10)
            {
                case 0:
                    return $"{i + 1}st";
                case 1:
                    return $"{i + 1}nd";
                case 2:
                    return $"{i + 1}rd";
                default:
                    return $"{i + 1}th";
            }
        }

        #region Repreview on header check

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            PreviewData();
        }

        /// <summary>
        /// A header choice changes how the first line is read, so the preview is rebuilt.
        /// </summary>
        private void FileHasHeadersCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            PreviewData();
        }

        /// <summary>
        /// Closing with false makes ShowDialog(out) return false with a null definition.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
