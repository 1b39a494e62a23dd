/*
 * Loads a rules-engine model from a JSON file into the shared `_devTestEnvironment` and builds the
 * WPF trees for it. One tree shows the current model's sections (name, instance and incoming
 * properties, message, simulation and timer rules, data collections, event lists, alert providers,
 * persistence), one its test instances, and one the simulation instances of every loaded model.
 * Each node carries a `TreeDataContext` whose Type and Id tell selection handlers what the node
 * is, and "add new" placeholder nodes use an Id ending in "__AddNewItemToTree__". The selection
 * helpers find nodes by case-insensitive header text, searching depth-first from a root.
 * `InitializeTreeViewFromModel` rebuilds everything from `CurrentModel`, so that must be set
 * before it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Linq.Expressions;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Microsoft.Win32;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null in three cases: the file is missing, the JSON yields no model or a model
        /// without ModelName, or reading or parsing throws. On success the model is registered with
        /// the environment, made current, shown in the title label, and returned as `CurrentModel`.
        /// </summary>
        RulesEngineModel GetRuleModelFromJsonFile(string pathToModel)
        {
            // A missing file returns null without any message, unlike a parse failure, which shows
            // a message box.
            if (File.Exists(pathToModel))
            {
                try
                {
                    // read the file and deserialize as JSON file
                    using (StreamReader reader = new StreamReader(pathToModel))
                    {
                        // The whole file is read into one string before deserializing, so the
                        // reader is closed before the model is used.
                        string json = reader.ReadToEnd();
                        RulesEngineModel model = JsonConvert.DeserializeObject<RulesEngineModel>(json);

                        // A model with a null ModelName is treated as not loaded: control leaves
                        // the using block and reaches the final return null, with no message
                        // shown.
                        if (model != null && model.ModelName != null)
                        {
                            TitleModelLabel.Content = "Model: " + model.ModelName;
                            // The model is both added to the environment's model collection and
                            // made current; the tree builders below read only CurrentModel, while
                            // the simulation tree reads the whole collection.
                            _devTestEnvironment.AddModel(model);
                            _devTestEnvironment.CurrentModel = model;
                            // hard code model name to be consistent with the content of the textfield
                            var modelNameProperty = _devTestEnvironment.CurrentModel.InstanceProperties.FirstOrDefault(
                                p => p.Name == BuiltInPropertyNames.ModelName);
                            // Only runs when a built-in ModelName property exists among the
                            // instance properties; its InitialValue is overwritten with the
                            // model's ModelName. Without such a property, nothing is synced.
                            if (modelNameProperty != null)
                                modelNameProperty.InitialValue = _devTestEnvironment.CurrentModel.ModelName;
                            return _devTestEnvironment.CurrentModel;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches any exception from reading or deserializing, shows its message and
                    // returns null, so the caller sees the same result as for a missing file.
                    MessageBox.Show(ex.Message, "Error");
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the model tree and the test-instance tree from
        /// `_devTestEnvironment.CurrentModel` and, when flagged, the simulation tree. Existing
        /// nodes are discarded, so any expansion or selection state is replaced by the defaults set
        /// here.
        /// </summary>
        private void InitializeTreeViewFromModel(bool reset = true)
        {
            // SaveTempModelFile runs first on every rebuild, before any tree is touched.
            SaveTempModelFile();
            // The title label is only updated when the tab at index 2 isn't selected; on that tab
            // the label keeps whatever it showed before.
            if (MainTabControl.SelectedIndex != 2)
            {
                // The name "Unnamed" in any casing is shown in angle brackets, e.g. a model named
                // "unnamed" yields "Model: <unnamed>", while "Pump" yields "Model: Pump".
                if(string.Compare(_devTestEnvironment.CurrentModel.ModelName, "Unnamed", true) == 0)
                {
                    TitleModelLabel.Content = "Model: <" + _devTestEnvironment.CurrentModel.ModelName + ">";
                }
                else
                {
                    TitleModelLabel.Content = "Model: " + _devTestEnvironment.CurrentModel.ModelName;
                }
            }

            // The root is created with IsSelected set, so after a rebuild the "Model definition"
            // node is the selected one.
            ModelTreeView.Items.Clear();
            // top model node
            var topNode = new TreeViewItem
            {
                Header = "Model definition",
                ToolTip = "Build your model by adding properties and rules below",
                FontSize = 14,
                IsSelected = true,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.ModelRoot, Id = "__DefaultView__" }
            };
            ModelTreeView.Items.Add(topNode);

            // The order of these calls is the order of the sections in the tree. `FindRootForType`
            // searches depth-first in this order, so the first section whose header matches wins.
            topNode.Items.Add(GetTreeViewItemForModelName());
            // Instance properties are shown sorted by name; the model's own list is not reordered
            // because ToList builds a new list.
            topNode.Items.Add(GetTreeViewItemForPropertyList(InstanceNodeHeader,
                _devTestEnvironment.CurrentModel.InstanceProperties.OrderBy(p => p.Name).ToList(),
                DataType.InstanceProperty));
            topNode.Items.Add(GetIncomingMessagesItem());
            topNode.Items.Add(GetSimulationItem());
            topNode.Items.Add(GetTimersItem());
            topNode.Items.Add(GetDataCollectionTreeViewItem());
            topNode.Items.Add(GetEventListDefinitionsTreeViewItem());
            topNode.Items.Add(GetAlertProviderTreeViewItem());
            topNode.Items.Add(GetTreeViewItemForPersistenceSetting());

            // create a list of test
            InstanceTreeView.Items.Clear();
            // Passing true appends the "+ Add new instance..." placeholder under the instances
            // root.
            var instanceNodes = GetTreeViewItemForInstances(true);
            foreach (var instanceNode in instanceNodes)
                InstanceTreeView.Items.Add(instanceNode);

            // The simulation tree is rebuilt only when the environment flags a change, unlike the
            // two trees above, which are rebuilt on every call.
            RefreshSimulationTreeView();
        }

        /// <summary>
        /// Does nothing until `_appIsInitialized` is set and nothing while
        /// SimulationInstancesHaveChanged is false. After a rebuild it clears the flag, so repeated
        /// calls without new changes leave the tree untouched.
        /// </summary>
        void RefreshSimulationTreeView()
        {
            if(_appIsInitialized)
            { 
                if (_devTestEnvironment.SimulationInstancesHaveChanged)
                {
                    SimulationInstanceTreeView.Items.Clear();
                    var simulationInstanceNodes = GetTreeViewItemsForSimulationInstances();
                    foreach (var instanceNode in simulationInstanceNodes)
                        SimulationInstanceTreeView.Items.Add(instanceNode);

                    // The flag is reset only after the new nodes are added, so an exception while
                    // building leaves it set and the next call tries again.
                    _devTestEnvironment.SimulationInstancesHaveChanged = false;
                }
            }
        }

        /// <summary>
        /// Groups the incoming message properties and the message rules under one expanded node,
        /// properties first.
        /// </summary>
        TreeViewItem GetIncomingMessagesItem()
        {
            return new TreeViewItem
            {
                Header = IncomingRootNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.IncomingMessageRootNode, Id = "__IncomingRootNode__" },
                Items =
                    {
                        GetMessagePropertiesTreeViewItem(),
                        GetTreeViewItemForRules()
                    },
            };
        }

        /// <summary>
        /// Lists simulation rules in the model's own order, not sorted. Each rule node's Id gets
        /// the "__simulation__" prefix, e.g. rule "Heat" becomes "__simulation__Heat", which sets
        /// it apart from message rules that share DataType.Rule.
        /// </summary>
        TreeViewItem GetSimulationItem()
        {
            var topNode = new TreeViewItem
            {
                Header = SimulationRootNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.SimulationRootNode, Id = "__SimulationRootNode__" }
            };
            //  code taken from GetTreeViewItemForPropertyList
            foreach (var simRule in _devTestEnvironment.CurrentModel.SimulationRules)
            {
                var ruleNode = new TreeViewItem();
                // need to add a run directly, can't add a string.
                ruleNode.Header = new System.Windows.Documents.Run(simRule.Name); ;
                // The tooltip shows the rule name, then the rule text on the next line.
                ruleNode.ToolTip = simRule.Name + ":\n " + simRule.Text;
                topNode.Items.Add(ruleNode);
                ruleNode.DataContext = new TreeDataContext { Type = DataType.Rule, Id = "__simulation__" + simRule.Name };
            }
            // The placeholder's Id becomes "__simulation____AddNewItemToTree__", so handlers can
            // tell a new simulation rule from a new message rule.
            AddNewItemOptionToTreeView(topNode, DataType.Rule, "simulation rule", "__simulation__");
            return topNode;
        }

        /// <summary>
        /// Builds one node per timer (Type TimerNode, Id = timer name) holding its rules, then a
        /// placeholder for a new timer. Rule Ids encode the timer and rule names, e.g. timer "T1"
        /// with rule "Check" gives "__timer__T1///Check".
        /// </summary>
        TreeViewItem GetTimersItem()
        {
            var topNode = new TreeViewItem
            {
                Header = TimersRootNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.TimerRootNode, Id = "__TimersRootNode__" }
            };
            //  code taken from GetTreeViewItemForPropertyList
            foreach (var timer in _devTestEnvironment.CurrentModel.Timers)
            {
                var timerNode = new TreeViewItem
                {
                    Header = timer.Name,
                    IsExpanded = true,
                    DataContext = new TreeDataContext { Type = DataType.TimerNode, Id = timer.Name }
                };
                // Rules are listed in the timer's own order; each timer gets its own add-rule
                // placeholder after its rules.
                foreach (var r in timer.Rules)
                {
                    var ruleNode = new TreeViewItem();
                    // need to add a run directly, can't add a string.
                    ruleNode.Header = new System.Windows.Documents.Run(r.Name); ;
                    ruleNode.ToolTip = r.Name + ":\n " + r.Text;
                    timerNode.Items.Add(ruleNode);
                    ruleNode.DataContext = new TreeDataContext { Type = DataType.Rule, Id = "__timer__" + timer.Name + "///" + r.Name };
                }
                // The prefix makes this placeholder's Id "__timer__T1///__AddNewItemToTree__" for
                // timer "T1", so the new rule can be tied to its timer.
                AddNewItemOptionToTreeView(timerNode, DataType.Rule, "timer rule", "__timer__" + timer.Name + "///");
                topNode.Items.Add(timerNode);
            }
            // Added after all timer nodes, so "+ Add new timer..." is the last child of the timers
            // root.
            AddNewItemOptionToTreeView(topNode, DataType.TimerNode, "timer");
            return topNode;
        }

        /// <summary>
        /// Builds a single leaf whose tooltip carries the current model name; it is returned as
        /// object because ItemCollection.Add accepts any object.
        /// </summary>
        object GetTreeViewItemForModelName()
        {
            return new TreeViewItem
            {
                IsExpanded = true,
                Header = "Model name",
                ToolTip = "Model name: " + _devTestEnvironment.CurrentModel.ModelName,
                DataContext = new TreeDataContext { Type = DataType.ModelName, Id = "__ModelNode__" }
            };
        }

        /// <summary>
        /// Builds a single leaf for the persistence settings; it has no children and no add-new
        /// placeholder.
        /// </summary>
        object GetTreeViewItemForPersistenceSetting()
        {
            return new TreeViewItem
            {
                IsExpanded = true,
                Header = "Persistence",
                ToolTip = "Configure your persistence options",
                DataContext = new TreeDataContext { Type = DataType.PersistenceRoot, Id = "__PersistenceNode__" }
            };
        }

        /// <summary>
        /// Lists message rules in the model's order. Their Ids are the bare rule names, without the
        /// prefixes used for simulation and timer rules.
        /// </summary>
        TreeViewItem GetTreeViewItemForRules()
        {
            var topNode = new TreeViewItem
            {
                Header = IncomingRulesNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.RulesRoot, Id = "__RulesNode__" }
            };
            // A null or empty MessageRules list leaves the node holding only the "+ Add new
            // message rule..." placeholder.
            if (_devTestEnvironment.CurrentModel.MessageRules != null &&
                _devTestEnvironment.CurrentModel.MessageRules.Count > 0)
            {
                //  code taken from GetTreeViewItemForPropertyList
                foreach (var rule in _devTestEnvironment.CurrentModel.MessageRules)
                {
                    var ruleNode = new TreeViewItem();
                    // need to add a run directly, can't add a string.
                    ruleNode.Header = new System.Windows.Documents.Run(rule.Name); ;
                    ruleNode.ToolTip = rule.Name + ":\n " + rule.Text;
                    topNode.Items.Add(ruleNode);
                    ruleNode.DataContext = new TreeDataContext { Type = DataType.Rule, Id = rule.Name };
                }
            }
            AddNewItemOptionToTreeView(topNode, DataType.Rule, "message rule");
            return topNode;
        }

        /// <summary>
        /// Builds a coloured Run for one DSL token, with a trailing space so that consecutive runs
        /// read as separate words. The token whose Position equals positionOfFaultyToken gets a red
        /// background with black text instead of its type colour. When no token has that position,
        /// every token gets its type colour.
        /// </summary>
        Run GetRunForToken(DslToken token, int positionOfFaultyToken)
        {
            var newRun = new Run(token.Value + " ");

            // The faulty-token check comes before the switch, so a keyword at the faulty position
            // is shown red-on-black, not deep pink.
            if (token.Position == positionOfFaultyToken)
            {
                newRun.Background = Brushes.Red;
                newRun.Foreground = Brushes.Black;
            }
            else
            {
                switch (token.TokenType)
                {
                    // Keywords, functions, property or action names and message properties share
                    // deep pink.
                    case TokenType.If:
                    case TokenType.Then:
                    case TokenType.Do:
                    case TokenType.Function:
                    case TokenType.PropertyNameOrAction:
                    case TokenType.MessageProperty:
                        newRun.Foreground = Brushes.DeepPink;
                        break;


                    // arithmetic operators
                    case TokenType.Addition:
                    case TokenType.Subtraction:
                    case TokenType.Multiplication:
                    case TokenType.Division:
                        newRun.Foreground = Brushes.Blue;
                        break;

                    // logical and comparison operators
                    case TokenType.And:
                    case TokenType.Or:
                    case TokenType.Equals:
                    case TokenType.NotEquals:
                    case TokenType.GreaterThan:
                    case TokenType.LowerThan:
                    case TokenType.GreaterOrEqualTo:
                    case TokenType.LowerOrEqualTo:
                        newRun.Foreground = Brushes.Blue;
                        break;

                    // Literal numbers and booleans are green.
                    case TokenType.IntegerValue:
                    case TokenType.NumberValue:
                    case TokenType.BooleanValueTrue:
                    case TokenType.BooleanValueFalse:
                        newRun.Foreground = Brushes.Green;
                        break;

                    case TokenType.StringValue:
                        newRun.Foreground = Brushes.Maroon;
                        break;

                    // Parentheses and commas use the same blue as the operators.
                    case TokenType.LeftParenthesis:
                    case TokenType.RightParenthesis:
                    case TokenType.FunctionParameterClosingParenthesis:
                    case TokenType.Comma:
                        newRun.Foreground = Brushes.Blue;
                        break;
                    // Comments get red text on the default background, unlike the faulty token,
                    // which gets a red background.
                    case TokenType.CommentSection:
                        newRun.Foreground = Brushes.Red;
                        break;
 

                    // Any other token type, including types added later, falls back to black.
                    default:
                        newRun.Foreground = Brushes.Black;
                        break;
                }
            }

            return newRun;
        }

        /// <summary>
        /// Builds one root per model in `_devTestEnvironment.Models`, filled from
        /// SimulationInstances keyed by model name, with instance names sorted. A model with no
        /// entry or no instances still gets a root holding only the add-new placeholder. All roots
        /// share the Id "__InstancesNode__", so they differ only by header.
        /// </summary>
        List<TreeViewItem> GetTreeViewItemsForSimulationInstances()
        {
            var result = new List<TreeViewItem>();
            foreach (var modelName in _devTestEnvironment.Models.Select(m => m.ModelName))
            {
                // code taken from GetTreeViewItemForPropertyList
                var topNode = new TreeViewItem
                {
                    IsExpanded = true,
                    FontSize = 14,
                    Header = modelName + " instances",
                    DataContext = new TreeDataContext { Type = DataType.InstancesRoot, Id = "__InstancesNode__" },
                };
                // Reads the dictionary entry only if the model name is a key.
                var instanceInfos = _devTestEnvironment.SimulationInstances.ContainsKey(modelName)
                                   ? _devTestEnvironment.SimulationInstances[modelName]
                                   : null;

                if (instanceInfos != null && instanceInfos.Keys.Count > 0)
                {
                    // build a list of test first
                    foreach (var instanceName in instanceInfos.Keys.OrderBy(k=> k).ToList())
                    {
                        var instance = new TreeViewItem();
                        instance.Header = instanceName;
                        var ctx = new TreeDataContext { Type = DataType.Instance, Id = instanceName};
                        // Each instance stores its model name in Metadata, because instance names
                        // alone don't say which model's root they sit under.
                        ctx.Metadata["ModelName"] = modelName;
                        instance.DataContext = ctx;
                        topNode.Items.Add(instance);
                    }
                }
                result.Add(topNode);

                var metadata = new Dictionary<string, object>()
                {
                    { "ModelName", modelName },
                };
                // The placeholder is added after the root is already in the result list. This
                // still shows, because the list holds the same TreeViewItem object. Its metadata
                // carries the model name so a new instance goes to the right model.
                AddNewItemOptionToTreeViewWithMetadata(topNode, DataType.Instance, "instance", metadata);
            }

            return result;
        }
        /// <summary>
        /// Returns a one-element list with a root for the current model only, filled from
        /// TestInstances with sorted instance names. The header, e.g. "Pump instances", is what
        /// `FindRootForType` matches for DataType.Instance.
        /// </summary>
        List<TreeViewItem> GetTreeViewItemForInstances(bool allowAddNewItem)
        {
            var result = new List<TreeViewItem>();
            //  code taken from GetTreeViewItemForPropertyList
            var topNode = new TreeViewItem
            {
                IsExpanded = true,
                FontSize = 14,
                Header = _devTestEnvironment.CurrentModel.ModelName + " instances",
                DataContext = new TreeDataContext { Type = DataType.InstancesRoot, Id = "__InstancesNode__" },
            };
            var instanceInfos = _devTestEnvironment.TestInstances.ContainsKey(_devTestEnvironment.CurrentModel.ModelName)
                               ? _devTestEnvironment.TestInstances[_devTestEnvironment.CurrentModel.ModelName]
                               : null;

            // With no entry or no instances for the current model, the root holds at most the
            // placeholder.
            if (instanceInfos != null && instanceInfos.Keys.Count > 0)
            {
                // build a list of test first
                foreach (var instanceName in instanceInfos.Keys.OrderBy(k => k).ToList())
                {
                    var instance = new TreeViewItem();
                    instance.Header = instanceName;
                    var ctx = new TreeDataContext { Type = DataType.Instance, Id = instanceName };
                    ctx.Metadata.Add("ModelName", _devTestEnvironment.CurrentModel.ModelName);
                    instance.DataContext = ctx;
                    topNode.Items.Add(instance);
                }
            }
            result.Add(topNode);
            // Unlike the simulation tree, this placeholder carries no ModelName metadata.
            if (allowAddNewItem)
            {
                AddNewItemOptionToTreeView(topNode, DataType.Instance, "instance");
            }
            return result;
        }
        /// <summary>
        /// Looks for the top-level node whose header is exactly modelName + " instances", e.g.
        /// "Pump instances" for model "Pump", and searches only below it. The header check here is
        /// case-sensitive, and the search stops at the first matching root, even when the id is not
        /// found there.
        /// </summary>
        bool SelectItemInMultipleModelTreeView(TreeView treeView, string modelName, string id)
        {
            if (treeView != null && treeView.Items.Count > 0)
            {
                for (int i = 0; i < treeView.Items.Count; i++)
                {
                    if (treeView.Items[i] is TreeViewItem topNode)
                    {
                        // check header
                        if (topNode.Header.ToString() == modelName + " instances")
                            return SelectItemInTreeViewRec(topNode, id);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Searches only under the first top-level item; other top-level items are ignored.
        /// </summary>
        bool SelectItemInTreeView(TreeView treeView, string id)
        {
            if (treeView != null && treeView.Items.Count > 0)
            {
                if (treeView.Items[0] is TreeViewItem root)
                    return SelectItemInTreeViewRec(root, id);
            }
            return false;
        }

        /// <summary>
        /// Narrows the search to the section that holds dataType before matching the id.
        /// DataType.Rule maps to the message rules node, so a name that appears only among
        /// simulation or timer rules is not found this way. A type with no section returns false.
        /// </summary>
        bool SelectItemInTreeView(TreeView treeView, DataType dataType, string id)
        {
            if (treeView != null && treeView.Items.Count > 0)
            {
                if (treeView.Items[0] is TreeViewItem root)
                {
                    // find root within for type
                    var nodeRoot = FindRootForType(root, dataType);
                    if (nodeRoot != null)
                        return SelectItemInTreeViewRec(nodeRoot, id);
                }

            }
            return false;
        }

        /// <summary>
        /// Maps a DataType to its section header and returns the first node, depth-first with the
        /// root checked before its children, whose header text matches it case-insensitively. Types
        /// not listed in the switch leave the target header empty, so only a node with empty header
        /// text could match.
        /// </summary>
        TreeViewItem FindRootForType(TreeViewItem root, DataType dataType)
        {
            string rootHeader = string.Empty;

            switch (dataType)
            {
                case DataType.InstanceProperty:
                    rootHeader = InstanceNodeHeader;
                    break;
                case DataType.IncomingProperty:
                    rootHeader = IncomingPropertiesNodeHeader;
                    break;
                case DataType.EventListDefinition:
                    rootHeader = EventListNodeHeader;
                    break;
                case DataType.DataCollection:
                    rootHeader = DataCollectionNodeHeader;
                    break;
                case DataType.Rule:
                    rootHeader = IncomingRulesNodeHeader;
                    break;
                case DataType.SimulationRootNode:
                    rootHeader = SimulationRootNodeHeader;
                    break;
                case DataType.Instance:
                    // The instance section header is built from the current model name, so this
                    // case matches the test-instance tree's root, e.g. "Pump instances".
                    rootHeader = _devTestEnvironment.CurrentModel.ModelName + " instances";
                    break;
            }

            if (root != null)
            {
                // get the header - could be a string or a Run object
                var currentRootHeader = root.Header.ToString();

                // `ToString` on a Run does not give its text, so Run headers are read through
                // `Text` instead.
                if (root.Header is Run currentRootHeaderAsRun)
                    currentRootHeader = currentRootHeaderAsRun.Text;

                if (string.Compare(currentRootHeader, rootHeader, ignoreCase: true) == 0)
                {
                    return root;
                }
                for (int i = 0; i < root.Items.Count; i++)
                {
                    if (root.Items[i] is TreeViewItem node)
                    {
                        var foundRoot = FindRootForType(node, dataType);
                        if (foundRoot != null)
                            return foundRoot;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Selects the section node for dataType in the first top-level item of the tree; if no
        /// section matches, the selection is left unchanged.
        /// </summary>
        void SelectRootForType(TreeView treeView, DataType dataType)
        {
            if (treeView.Items.Count > 0)
            {
                if (treeView.Items[0] is TreeViewItem root)
                {
                    // find root within for type
                    var nodeRoot = FindRootForType(root, dataType);
                    if (nodeRoot != null)
                        nodeRoot.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Matches the id against node header text, not against `TreeDataContext.Id`,
        /// case-insensitively and depth-first. The first match is selected and the search stops.
        /// Because simulation and timer rule headers are bare names, callers must pass the name,
        /// e.g. "heat" selects a node headed "Heat", not "__simulation__Heat".
        /// </summary>
        bool SelectItemInTreeViewRec(TreeViewItem root, string id)
        {
            if (root != null)
            {
                string currentId;
                if (root.Header is Run rootRun)
                {
                    currentId = rootRun.Text;
                }
                else
                {
                    currentId = root.Header.ToString();
                }
                if (string.Compare(currentId, id, ignoreCase: true) == 0)
                {
                    root.IsSelected = true;
                    return true;
                }
                // Children are searched in order, and a match in an earlier subtree prevents later
                // subtrees from being visited.
                for (int i = 0; i < root.Items.Count; i++)
                {
                    if (root.Items[i] is TreeViewItem node)
                    {
                        if (SelectItemInTreeViewRec(node, id))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Selects the first top-level item when it is a TreeViewItem; other item kinds are left
        /// alone.
        /// </summary>
        void SelectRoot(TreeView treeView)
        {
            if (treeView.Items[0] is TreeViewItem root)
                root.IsSelected = true;
        }

        /// <summary>
        /// Appends a placeholder as the last child of item, so it shows after the real entries. Its
        /// Id is the prefix plus "__AddNewItemToTree__", e.g. itemName "event list" yields the
        /// header "+ Add new event list...".
        /// </summary>
        void AddNewItemOptionToTreeView(TreeViewItem item, DataType dataType, string itemName, string optionalPrefix ="")
        {
            var newItem = new TreeViewItem();
            newItem.Header = "+ Add new " + itemName + "...";
            newItem.DataContext = new TreeDataContext { Type = dataType, Id = optionalPrefix + "__AddNewItemToTree__" };
            item.Items.Add(newItem);
        }

        /// <summary>
        /// Same placeholder as above, with every metadata entry copied into the node's
        /// TreeDataContext so the handler for a new item can read context such as the model name.
        /// </summary>
        void AddNewItemOptionToTreeViewWithMetadata(TreeViewItem item, DataType dataType, string itemName, Dictionary<string, object> metadata, string optionalPrefix = "")
        {
            var newItem = new TreeViewItem();
            newItem.Header = "+ Add new " + itemName + "...";

            var treeDataContext = new TreeDataContext { Type = dataType, Id = optionalPrefix + "__AddNewItemToTree__" };
            foreach (var metadataEntry in metadata)
                treeDataContext.Metadata.Add(metadataEntry.Key, metadataEntry.Value);

            newItem.DataContext = treeDataContext;
            item.Items.Add(newItem);
        }

        /// <summary>
        /// Incoming message properties are shown sorted by name under their own section with
        /// DataType.IncomingProperty.
        /// </summary>
        TreeViewItem GetMessagePropertiesTreeViewItem()
        {
            return GetTreeViewItemForPropertyList(IncomingPropertiesNodeHeader,
                _devTestEnvironment.CurrentModel.MessageProperties.Incoming.OrderBy(p => p.Name).ToList(),
                DataType.IncomingProperty);
        }

        /// <summary>
        /// Event list definitions are shown sorted by name, followed by the "+ Add new event
        /// list..." placeholder.
        /// </summary>
        TreeViewItem GetEventListDefinitionsTreeViewItem()
        {
            // create and add the new item

            var eventListsNode = new TreeViewItem
            {
                Header = EventListNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.EventListDefinitionRootNode, Id = "__CollectionDefinitionNode__" }
            };
            foreach (var c in _devTestEnvironment.CurrentModel.EventListDefinitions.OrderBy(c => c.Name))
            {
                eventListsNode.Items.Add(GetTreeViewItemForEventListDefinition(c));
            }

            AddNewItemOptionToTreeView(eventListsNode, DataType.EventListDefinition, "event list");
            return eventListsNode;
        }

        /// <summary>
        /// Alert providers are shown sorted by name; each becomes a leaf whose Id is the provider
        /// name.
        /// </summary>
        TreeViewItem GetAlertProviderTreeViewItem()
        {
            // create and add the new item

            var alertProvidersNode = new TreeViewItem
            {
                Header = AlertProviderNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.AlertProviderRootNode, Id = "__AlertProviderNode__" }
            };
            foreach (var p in _devTestEnvironment.CurrentModel.AlertProviders.OrderBy(n => n.Name))
            {
                alertProvidersNode.Items.Add(GetAlertProviderTreeViewItemFromDefinition(p));
            }

            AddNewItemOptionToTreeView(alertProvidersNode, DataType.AlertProvider, "provider");
            return alertProvidersNode;
        }

        /// <summary>
        /// Data collection definitions are shown sorted by name, followed by their placeholder.
        /// </summary>
        TreeViewItem GetDataCollectionTreeViewItem()
        {
            // create and add the new item

            var dataCollectionsNode = new TreeViewItem
            {
                Header = DataCollectionNodeHeader,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.DataCollectionRootNode, Id = "__AlertDataNode__" }
            };
            foreach (var p in _devTestEnvironment.CurrentModel.DataCollectionDefinitions.OrderBy(c => c.Name))
            {
                dataCollectionsNode.Items.Add(GetDataCollectionTreeViewItemFromDefinition(p));
            }

            AddNewItemOptionToTreeView(dataCollectionsNode, DataType.DataCollection, "data collection");
            return dataCollectionsNode;
        }

        /// <summary>
        /// Leaf node for one alert provider: the header and Id are both its Name.
        /// </summary>
        object GetAlertProviderTreeViewItemFromDefinition(Aldator.Streaming.DigitalTwin.Common.AlertProviderDefinition alertProvider)
        {
            return new TreeViewItem {
                Header = alertProvider.Name,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.AlertProvider, Id = alertProvider.Name }
            };
        }
        /// <summary>
        /// Leaf node for one data collection: the header and Id are both its Name.
        /// </summary>
        object GetDataCollectionTreeViewItemFromDefinition(DataCollection dataCollection)
        {
            return new TreeViewItem
            {
                Header = dataCollection.Name,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.DataCollection, Id = dataCollection.Name }
            };
        }

        /// <summary>
        /// Leaf node for one event list definition: the header and Id are both its Name.
        /// </summary>
        TreeViewItem GetTreeViewItemForEventListDefinition(EventListDefinition eventListDefinition)
        {
            return new TreeViewItem
            {
                Header = eventListDefinition.Name,
                IsExpanded = true,
                DataContext = new TreeDataContext { Type = DataType.EventListDefinition, Id = eventListDefinition.Name }
            };
        }

        /// <summary>
        /// Builds a property section whose root Type comes from
        /// `TreeDataContext.GetRootNodeTypeForDataType` and whose Id comes from
        /// `_map_dataType_parentNodeId`. That map must hold an entry for type, because its indexer
        /// throws otherwise. The properties are added by `AddPropertiesToTreeViewItem`, then the "+
        /// Add new property..." placeholder goes last.
        /// </summary>
        TreeViewItem GetTreeViewItemForPropertyList(string header, List<ModelProperty> properties, DataType type)
        {
            var topNode = new TreeViewItem();
            DataType treeDataType = TreeDataContext.GetRootNodeTypeForDataType(type);
            topNode.Header = header;
            topNode.IsExpanded = true;
            topNode.DataContext = new TreeDataContext { Type = treeDataType, Id = _map_dataType_parentNodeId[type] };
            AddPropertiesToTreeViewItem(properties, topNode, type);

            AddNewItemOptionToTreeView(topNode, type, "property");

            return topNode;
        }
    }
}
