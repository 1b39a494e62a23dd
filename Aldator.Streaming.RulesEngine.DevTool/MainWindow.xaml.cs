/*
 * Main window of the rules-engine development tool. The constructor either starts a new model
 * named "Unnamed" or adds one loaded from a JSON file to the shared DevTestEnvironment. It then
 * builds the lookup tables, wires the tree-view and tab events, fills the timer and time-of-day
 * combo boxes, and shows the model root view. Selecting a tree node routes its TreeDataContext to
 * SwitchViewToModelTreeContext. Switching tabs sets the environment mode, refreshes the alert
 * providers, pauses a continuous simulation when leaving the simulation tab, and validates the
 * model before instances are tested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.Logging.Abstractions;
using NLog.Extensions.Logging;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.DevTool.UserControls;
using Aldator.Streaming.RulesEngine.ModelRuntime;
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.ModelParser;
using Aldator.Streaming.DigitalTwin.Core;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using Microsoft.Win32;
using CsvHelper;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;
using CsvHelper.Configuration;
using System.Windows.Threading;
using Aldator.Streaming.DigitalTwin.Alerting;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in VersionLabel as "Version 1.17" once the window is built.
        /// </summary>
        private readonly Version AppVersion = new Version("1.17");
        private TreeDataContext[] _treeDataContexts = new TreeDataContext[]
        {
                new TreeDataContext { Id = "__DefaultView__", Type = DataType.ModelRoot },
                new TreeDataContext { Id = "__InstancesNode__", Type = DataType.InstancesRoot },
                new TreeDataContext { Id = "__InstancesNode__", Type = DataType.InstancesRoot },
        };

        private List<SimulationMetric> _trackedMetrics = new List<SimulationMetric>();
        private Dictionary<string, string> _mapModelCsvFile = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by model name; a new model is registered under "Unnamed" with an empty path.
        /// </summary>
        private Dictionary<string, string> _mapModelJsonFile= new Dictionary<string, string>();
        private readonly RuleBasedTwinSimulationProcessor _simulationProcessor;
        private bool _appIsInitialized;
        private const string InstanceNodeHeader = "Instance properties";
        private const string EventListNodeHeader = "Event lists";
        private const string DataCollectionNodeHeader = "Data collections";
        private const string AlertProviderNodeHeader = "Alert providers";
        private const string IncomingPropertiesNodeHeader = "Message properties";
        private const string IncomingRulesNodeHeader = "Message rules";
        private const string IncomingRootNodeHeader = "Incoming messages";
        private const string TimersRootNodeHeader = "Timers";
        private const string SimulationRootNodeHeader = "Simulation rules";
        private readonly Dictionary<DataType, string> _map_dataType_parentNodeId = new Dictionary<DataType, string>();
        private readonly Dictionary<DataType, FrameworkElement> _map_dataType_stackPanel = new Dictionary<DataType, FrameworkElement>();
        private readonly Dictionary<ModelPropertyType,int> _map_propertyType_comboBoxItemId = new Dictionary<ModelPropertyType,int>();
        private readonly Dictionary<string, RuleBasedTwinMessage> _debugMessageToSend =
            new Dictionary<string, RuleBasedTwinMessage>();

        private readonly Dictionary<string, DevTestSimulationController> _modelSimulations =
            new Dictionary<string, DevTestSimulationController>();

        private int _debugMode;

        private List<string> _currentSelectedProperties = new List<string>();
        private DevTestEnvironment _devTestEnvironment;
        private EventListDefinition _currentEventListDefinition;

        private FunctionManager _functionManager;
        private PropertyAnomalyDetectionDefinition _currentAnomalyDetectionDefinition;

        /// <summary>
        /// Maps the provider name shown to the user to the provider type string stored for it.
        /// </summary>
        private Dictionary<string, string> _map_alertProviderDisplayName_type = new Dictionary<string, string>()
        {
            { "Splunk On-Call", "Splunk" },
            { "Slack", "Slack" },
            { "PagerDuty", "PagerDuty" },
        };

        public MainWindow()
        {
            _devTestEnvironment = new DevTestEnvironment();
            // The callback is attached before any window control exists, so the simulation manager
            // can report progress to this window from the start.
            _devTestEnvironment.SimulationManager.UIUpdateCallback =
                UpdateSimulationUI;
            var welcomeScreen = new WelcomeScreen();
            // A true dialog result takes the new-model branch; any other result tries to load a
            // model from a JSON file.
            if (welcomeScreen.ShowDialog() == true)
            {
                // new model
                _devTestEnvironment.AddModel(new RulesEngineModel() { ModelName = "Unnamed",LanguageVersion = "2"});
                // Dictionary.Add throws on a duplicate key, so "Unnamed" may be registered only
                // once; each path through this constructor adds it at most once.
                _mapModelJsonFile.Add("Unnamed","");
                // Must follow AddModel, because it writes to CurrentModel. Only new models get the
                // built-in properties here; a loaded model keeps the ones it already has.
                InitializeModelProperties();
            }
            else
            {
                var model = LoadJsonModelFromFile();
                // A null result, such as a cancelled or failed load, falls back to the same new
                // unnamed model as the first branch.
                if (model != null)
                {
                    _devTestEnvironment.AddModel(model);
                }
                else
                {
                    // new model
                    _devTestEnvironment.AddModel(new RulesEngineModel() { ModelName = "Unnamed", LanguageVersion = "2" });
                    _mapModelJsonFile.Add("Unnamed","");
                    InitializeModelProperties();
                }
            }
            InitializeParentMappings();
            // Controls named in XAML, which the code below uses, exist only after
            // InitializeComponent.
            InitializeComponent();
            InitializeMappings();
            InitializeComboBoxMappings();
            _appIsInitialized = true;
            ExecutionHelper = new ExecutionHelper { TestEnvironment = _devTestEnvironment };
            _simulationProcessor = new RuleBasedTwinSimulationProcessor();

            InitializeTimerComboBox();
            ModelTreeView.SelectedItemChanged += ModelTreeView_SelectedItemChanged;
            InstanceTreeView.SelectedItemChanged += InstanceTreeView_SelectedItemChanged;
            SimulationInstanceTreeView.SelectedItemChanged += SimulationInstanceTreeView_SelectedItemChanged;
            MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
            _functionManager = new FunctionManager();
            InitializeTreeViewFromModel(true);
            // A failure while setting the version label is swallowed so that window setup still
            // completes.
            try
            {
                VersionLabel.Content = "Version " + AppVersion.ToString();
            }
            catch (Exception)
            {
                // Empty on purpose
            }

            // Initialize time pickers
            InitializeTimePickerComboBoxes();
            StartTimePicker.SelectedDate = DateTime.Now;
            // Each hour adds four entries (00, 15, 30, 45), so index 40 is hour 40/4 = 10, minute
            // 0, giving a default of 10:00.
            StartTimeCB.SelectedIndex = 40;
            EndTimeCB.SelectedIndex = 40;
            // The default simulation window runs from today at 10:00 to tomorrow at 10:00.
            EndTimePicker.SelectedDate = DateTime.Now.AddDays(1);
            SingleModelStartTimeCB.SelectedIndex = 40;
            SingleModelStartTimePicker.SelectedDate = DateTime.Now;
            SelectRoot(ModelTreeView);
            
            // The first root item's context drives the initial view; tab 0 puts the environment in
            // Dev mode.
            var selectedItem = (ModelTreeView.Items[0] as TreeViewItem);
            var context = (selectedItem.DataContext as TreeDataContext);
            MainTabControl.SelectedIndex = 0;
            SwitchViewToModelTreeContext(context);
            UpdateModelSelectionComboBox();
        }

        /// <summary>
        /// Adds one entry per TimerType name, in declaration order. Clearing first means a repeated
        /// call does not duplicate the entries.
        /// </summary>
        private void InitializeTimerComboBox()
        {
            TimerTypeComboBox.Items.Clear();
            var timerTypeNames = Enum.GetNames(typeof(TimerType));
            foreach (var timerTypeName in timerTypeNames)
            {
                TimerTypeComboBox.Items.Add(timerTypeName);
            }
        }

        /// <summary>
        /// Adds the built-in InstanceId and ModelName string properties to the current model.
        /// ModelName's initial value copies the model name at the time of the call ("Unnamed" from
        /// the constructor), so a later rename does not update it. The event-list, alert-provider
        /// and data-collection lists are replaced with empty ones.
        /// </summary>
        private void InitializeModelProperties()
        {
            _devTestEnvironment.CurrentModel.InstanceProperties.Add(new ModelProperty
            { 
                Name = BuiltInPropertyNames.InstanceId, 
                Type = ModelPropertyType.String 
            });

            _devTestEnvironment.CurrentModel.InstanceProperties.Add(new ModelProperty
            { 
                Name = BuiltInPropertyNames.ModelName, 
                Type = ModelPropertyType.String,
                InitialValue = _devTestEnvironment.CurrentModel.ModelName
            });
            _devTestEnvironment.CurrentModel.EventListDefinitions = new List<EventListDefinition>();
            _devTestEnvironment.CurrentModel.AlertProviders = new List<AlertProviderDefinition>();
            _devTestEnvironment.CurrentModel.DataCollectionDefinitions = new List<DataCollection>();
        }

        /// <summary>
        /// Fills each of the three time combo boxes with 96 "HH:mm" entries, from 00:00 to 23:45 in
        /// quarter-hour steps. The boxes are not cleared first, so a second call would append
        /// another 96 entries.
        /// </summary>
        private void InitializeTimePickerComboBoxes()
        {
            for (var i = 0; i < 24; i++)
            {
                List<int> minutesList = new List<int> { 0, 15, 30, 45 };
                foreach (var minute in minutesList)
                {
                    StartTimeCB.Items.Add(i.ToString("D2") + ":" + minute.ToString("D2"));
                    EndTimeCB.Items.Add(i.ToString("D2") + ":" + minute.ToString("D2"));
                    SingleModelStartTimeCB.Items.Add(i.ToString("D2") + ":" + minute.ToString("D2"));
                }
            }
        }

        private void ModelTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selections that are not TreeViewItems, or items without a TreeDataContext, change
            // nothing.
            var t = (e.NewValue as TreeViewItem);
            if (t != null)
            {
                var ctx = (t.DataContext as TreeDataContext);
                if (ctx != null)
                {
                    SwitchViewToModelTreeContext(ctx);
                }
            }
        }
        private void InstanceTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var t = (e.NewValue as TreeViewItem);
            if (t != null)
            {
                var ctx = (t.DataContext as TreeDataContext);
                if (ctx != null)
                {
                    // The comparison ignores case. The property pane is hidden for the instances
                    // root and for the add-new placeholder node, and shown for every other node.
                    var isNotInstanceNode = String.Compare(ctx.Id, "__InstancesNode__", true) != 0
                                       && String.Compare(ctx.Id, "__AddNewItemToTree__", true) != 0;
                    ShowPropertyPane(isNotInstanceNode);

                    // When the node belongs to an existing instance of the current model, the
                    // debug step and exit buttons are disabled.
                    if (_devTestEnvironment.GetInstanceInfo(ctx.Id, _devTestEnvironment.CurrentModel.ModelName) != null)
                    {
                        RunNextRuleButton.IsEnabled = false;
                        ExitDebugButton.IsEnabled = false;
                    }
                    SwitchViewToModelTreeContext(ctx);
                }
            }
        }

        private void SimulationInstanceTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var t = (e.NewValue as TreeViewItem);
            
            if (t != null)
            {
                var ctx = (t.DataContext as TreeDataContext);
                if (ctx != null)
                {
                    ShowPropertyPane(true);
                    SwitchViewToModelTreeContext(ctx);
                }
            }
            else //In case of an instance node, always SHOW the pane because it is not in the tree context
            {
                // A null new value still shows the pane, so the pane stays visible when the
                // selection clears.
                ShowPropertyPane(true);
            }

            // Hack to disable the selection of rootnode when no instance is selected.
            e.Handled = true;
        }

        /// <summary>
        /// Runs on every tab change: it sets the mode, refreshes the providers, pauses a running
        /// simulation if needed, validates before testing, and then redraws the view for the
        /// current context.
        /// </summary>
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RuleSummaryViewLabel.Visibility = Visibility.Hidden;

            switch (MainTabControl.SelectedIndex)
            {
                // Index 0 is Dev, 1 is Test and 2 is Simulation; any other index leaves the mode
                // unchanged.
                case 0:
                    _devTestEnvironment.Mode = DevTestMode.Dev;
                    break;
                case 1:
                    _devTestEnvironment.Mode = DevTestMode.Test;
                    break;
                case 2:
                    _devTestEnvironment.Mode = DevTestMode.Simulation;
                    break;
            }
            // Alerts raised in the Test and Simulation tabs go to the current model's providers.
            _devTestEnvironment.AlertProviders = _devTestEnvironment.CurrentModel.AlertProviders.ToDictionary(p => p.Name);

            // Ensure the simulation is halted if switching to another tab
            if (_devTestEnvironment.Mode != DevTestMode.Simulation && _devTestEnvironment.SimulationManager.SimulationStatus == SimulationStatus.ContinuousModeRunning)
            {
                _devTestEnvironment.SimulationManager.PauseSimulation();
                PauseSimulationButton.IsEnabled = false;
                StepSimulationButton.IsEnabled = true;
            }

            // Every tab change resets the inner test tab control to its first page.
            TestTabControl.SelectedIndex = 0;
            
            // Change the label at the top of the UI Window depending on the chosen tab.
            if (MainTabControl.SelectedIndex == 2)
            {
                TitleModelLabel.Content = "Multiple Model Simulation";
            }
            else
            {
                TitleModelLabel.Content = "Model: " + _devTestEnvironment.CurrentModel.ModelName;
            }

            // Validation runs only when the current context is an instance or the instances root,
            // which is where rules get executed.
            if (CurrentDataContext?.Type == DataType.Instance ||
                CurrentDataContext?.Type == DataType.InstancesRoot)
            {
                var validationErrors =
                    ExecutionHelper.ValidateModel(_devTestEnvironment.CurrentModel);
                if (validationErrors != null && validationErrors.Count > 0)
                {
                    var errorsList = new StringBuilder();
                    int i = 1;
                    foreach (var error in validationErrors)
                    {
                        // Numbering starts at 1, for example "1. RuleA: at position 5, unexpected
                        // token".
                        errorsList.AppendLine(String.Format("{0}. {1}: at position {2}, {3}", i, error.RuleName, error.Position, error.ErrorMessage));
                        i++;
                    }
                    MessageBox.Show("The model contains invalid rules and cannot be tested as is. Please fix the invalid rules before you attempt testing the model.\n\n" + errorsList.ToString(), "Invalid model");
                    // Forcing the Dev tab raises SelectionChanged again whenever the index
                    // actually changes. The early return skips the temporary save, the timer
                    // refresh and the view switch for the rejected tab.
                    MainTabControl.SelectedIndex = 0;
                    SelectItemInTreeView(ModelTreeView, "__RulesNode__");
                    return;
                }
                // The temporary model file is written only after validation passes, so it holds
                // only a model that validated.
                SaveTempModelFile();
                PopulateTimerComboBox(TimerComboBox);
            }

            SwitchViewToModelTreeContext(CurrentDataContext);
        }

        /// <summary>
        /// Opens the link target through the operating system. Marking the event handled stops the
        /// hyperlink's own navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void RuleTextTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var ruleText = RuleTextTextBox.Text;
            // Validation runs only when the text ends with a space, that is, at word boundaries
            // rather than on every keystroke. The length check keeps empty text from indexing
            // position -1.
            if (ruleText.Length > 0 && ruleText[ruleText.Length - 1] == ' ')
            {
                ValidateRule();
            }
        }
    }
}
