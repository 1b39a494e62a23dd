/*
 * Shows a browsable reference of the rules-engine functions that FunctionManager provides. The
 * tree holds one root node per category, and each root has a child node per function whose
 * DataContext is the function itself. Selecting a child fires
 * FunctionTreeView_SelectedItemChanged, which fills the description, usage, remarks, return type
 * and examples panes and then rebuilds the parameters grid from that function. The constructor
 * hooks that handler before building the tree, so the automatic selection of the first function
 * already fills every pane, and SelectItem lets a caller jump to a function by name.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Functions;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for FunctionBrowser.xaml
    /// </summary>
    public partial class FunctionBrowser : Window
    {
        /// <summary>
        /// Supplies the function list for each category and single functions by name; created once
        /// per window.
        /// </summary>
        private FunctionManager _functionManager;

        public FunctionBrowser()
        {
            InitializeComponent();

            _functionManager = new FunctionManager();

            // Subscribing before PopulateFunctionTree matters: building the tree selects the first
            // function, and that selection fills the panes only if this handler is already
            // attached.
            FunctionTreeView.SelectedItemChanged += FunctionTreeView_SelectedItemChanged;

            PopulateFunctionTree();

            // Rebuilds the parameters grid from the function GetFunction returns for "Sqrt",
            // replacing what the first selection put there, while the other panes keep showing the
            // first selected function.
            PopulateParameters(_functionManager.GetFunction("Sqrt"));
        }

        /// <summary>
        /// Searches only the second level of the tree, the function nodes under each category, and
        /// compares headers without regard to case. The first match is selected, which raises
        /// SelectedItemChanged and refreshes the panes; if no header matches, the current selection
        /// stays.
        /// </summary>
        public void SelectItem(string functionName)
        {
            if (FunctionTreeView.Items?.Count > 0)
            {
                foreach (object item in FunctionTreeView.Items)
                {
                    // Top-level items are the category nodes, and only those that are TreeViewItem
                    // instances have their children searched.
                    TreeViewItem tvi = item as TreeViewItem;

                    if(tvi != null)
                    {
                        for (int i = 0; tvi.Items?.Count > 0 && i < tvi.Items.Count; ++i)
                        {
                            TreeViewItem itemTvi = tvi.Items[i] as TreeViewItem;
                            if (string.Compare(itemTvi.Header.ToString(), functionName, true) == 0)
                            {
                                itemTvi.IsSelected = true;
                                return;
                            }
                        }
                    }
                }
            }
        }

        private void FunctionTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Leaf nodes carry their RulesEngineFunction in DataContext; when the newly selected
            // item holds none, such as a category node, the panes are left as they were.
            TreeViewItem tvi = e.NewValue as TreeViewItem;

            if(tvi != null)
            {
                RulesEngineFunction function = tvi.DataContext as RulesEngineFunction;

                if(function != null)
                {
                    PopulateSections(function);
                    PopulateParameters(function);
                }
            }
        }

        private void PopulateSections(RulesEngineFunction function)
        {
            FunctionDescrTextBlock.Text = function.Description;
            FunctionNameTextBlock.Text = function.Name + " function";
            // Usage lists only the parameter names in order, so a function F with parameters a and
            // b shows as "F(a, b)".
            UsageTextBlock.Text = function.Name + "(" + string.Join(", ", function.Parameters.Select(f => f.Name)) + ")";

            PopulateRemarks(function);
            ReturnsTextBlock.Text = function.ReturnType.ToString();
            PopulateExamples(function);
        }

        private void PopulateRemarks(RulesEngineFunction function)
        {
            // Two or more remarks are numbered from 1 with a blank line after each, so two remarks
            // read "1. first", blank, "2. second", blank; a single remark is shown as is, and none
            // shows "N/A".
            if(function.Remarks.Count > 1)
            {
                StringBuilder sb = new StringBuilder();
                for(int i = 0; i < function.Remarks.Count; ++i)
                {
                    sb.AppendLine($"{i+1}. {function.Remarks[i]}");
                    sb.AppendLine();
                }
                RemarksTextBlock.Text = sb.ToString();
            }
            else if (function.Remarks.Count == 1)
            {
                RemarksTextBlock.Text = function.Remarks[0];
            }
            else
            {
                RemarksTextBlock.Text = "N/A";
            }
        }

        private void PopulateExamples(RulesEngineFunction function)
        {
            // With examples, the grid is shown and the plain text block hidden; with none, the
            // reverse holds and the text block reads N/A.
            if(function.Examples.Count > 0)
            {
                ExamplesTextBlock.Text = string.Empty;
                ExamplesGrid.Visibility = Visibility.Visible;
                ExamplesTextBlock.Visibility = Visibility.Collapsed;

                // clean up the display grid for example input operations
                Grid grid = ExamplesGrid;
                // Clearing the children and row definitions first keeps the previous function's
                // examples from piling up, since the grid is rebuilt on every selection.
                grid.Children.Clear();
                grid.RowDefinitions.Clear();

                // create a row for header
                var headerRowDef = new RowDefinition();
                headerRowDef.Height = new GridLength(25);
                grid.RowDefinitions.Add(headerRowDef);

                TextBlock exampleColumnHeader = new TextBlock();
                exampleColumnHeader.Padding = new Thickness(5, 2, 0, 0);
                exampleColumnHeader.Text = "Example";
                exampleColumnHeader.FontSize = 11;
                exampleColumnHeader.Background = UIHelpers.AldaTorBlueBrush;
                exampleColumnHeader.Foreground = System.Windows.Media.Brushes.White;

                Grid.SetRow(exampleColumnHeader, 0);
                Grid.SetColumn(exampleColumnHeader, 0);
                grid.Children.Add(exampleColumnHeader);

                TextBlock valueColumnHeader = new TextBlock();
                valueColumnHeader.Padding = new Thickness(5, 2, 0, 0);
                valueColumnHeader.Margin = new Thickness(2, 0, 0, 0);
                valueColumnHeader.Text = "Return Value or Action";
                valueColumnHeader.FontSize = 11;
                valueColumnHeader.Background = UIHelpers.AldaTorBlueBrush;
                valueColumnHeader.Foreground = System.Windows.Media.Brushes.White;

                Grid.SetRow(valueColumnHeader, 0);
                Grid.SetColumn(valueColumnHeader, 1);
                grid.Children.Add(valueColumnHeader);


                // create a row per example below the header row
                for (int i = 0; i < function.Examples.Count; i++)
                {
                    var rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(25);
                    grid.RowDefinitions.Add(rowDef);
                }

                // Item1 of each pair is the example text and Item2 its result or action; example i
                // lands on grid row i + 1 because row 0 holds the headers, and colors alternate
                // starting with AlternatingBrush.
                for (int i = 0; i < function.Examples.Count; i++)
                {
                    Tuple<string, string> pair = function.Examples[i];

                    // alternate row highlight
                    SolidColorBrush rowBrush = i % 2 == 0 ? UIHelpers.AlternatingBrush : Brushes.Lavender;

                    // add an example
                    TextBlock exampleTextBlock = new TextBlock();
                    exampleTextBlock.Padding = new Thickness(5, 2, 0, 0);
                    exampleTextBlock.TextWrapping = System.Windows.TextWrapping.Wrap;
                    exampleTextBlock.FontSize = 14;
                    exampleTextBlock.Background = rowBrush;
                    exampleTextBlock.Text = pair.Item1;
                    exampleTextBlock.ToolTip = pair.Item1;

                    Grid.SetRow(exampleTextBlock, i+1);
                    Grid.SetColumn(exampleTextBlock, 0);
                    grid.Children.Add(exampleTextBlock);

                    // add a corresponding return value or description of what happens
                    TextBlock valueTextBlock = new TextBlock();
                    valueTextBlock.Padding = new Thickness(5, 2, 0, 0);
                    valueTextBlock.Margin = new Thickness(2, 0, 0, 0);
                    valueTextBlock.FontSize = 14;
                    valueTextBlock.Text = pair.Item2;
                    valueTextBlock.ToolTip = pair.Item2;
                    valueTextBlock.Background = rowBrush;

                    Grid.SetRow(valueTextBlock, i+1);
                    Grid.SetColumn(valueTextBlock, 1);
                    grid.Children.Add(valueTextBlock);
                }
            }
            else
            {
                ExamplesTextBlock.Text = "N/A\r\n";
                ExamplesTextBlock.Visibility = Visibility.Visible;
                ExamplesGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void PopulateFunctionTree()
        {
            // The categories are added in this fixed order, and a category with no functions still
            // gets its root node.
            FunctionTreeView.Items.Clear();

            AddFunctionsByCategory("Math", FunctionCategory.Math);
            AddFunctionsByCategory("Strings", FunctionCategory.Strings);
            AddFunctionsByCategory("Events", FunctionCategory.Events);
            AddFunctionsByCategory("Alerts and messages", FunctionCategory.Alerts);
            AddFunctionsByCategory("Persistence", FunctionCategory.Persistence);
            AddFunctionsByCategory("Timers", FunctionCategory.Timers);
            AddFunctionsByCategory("Simulation", FunctionCategory.Simulation);
            AddFunctionsByCategory("Miscellaneous", FunctionCategory.Miscellaneous);

            this.SelectFirstItem();
        }

        /// <summary>
        /// Selects the first function under the first category, which raises SelectedItemChanged
        /// and fills the panes. If the tree or that first category is empty, nothing is selected
        /// and the panes keep their starting content.
        /// </summary>
        private void SelectFirstItem()
        {
            if (FunctionTreeView.Items?.Count > 0)
            {
                var item = FunctionTreeView.Items[0] as TreeViewItem;

                if (item != null)
                {
                    if (item.Items?.Count > 0)
                    {
                        (item.Items[0] as TreeViewItem).IsSelected = true;
                    }
                }
            }
        }

        private void AddFunctionsByCategory(string title, FunctionCategory category)
        {
            TreeViewItem rootTreeViewItem = new TreeViewItem();
            rootTreeViewItem.Header = title;
            rootTreeViewItem.FontSize = 14;
            rootTreeViewItem.IsExpanded = true;
            FunctionTreeView.Items.Add(rootTreeViewItem);

            foreach (var function in _functionManager.GetAllFunctions(category))
            {
                TreeViewItem functionTreeViewItem = new TreeViewItem();
                functionTreeViewItem.Header = function.Name;
                functionTreeViewItem.ToolTip = function.Description;
                functionTreeViewItem.FontSize = 14;
                functionTreeViewItem.IsExpanded = true;
                // The selection handler reads the function back from this DataContext, while the
                // header is the display name that SelectItem compares against.
                functionTreeViewItem.DataContext = function;

                rootTreeViewItem.Items.Add(functionTreeViewItem);
            }
        }

        private void PopulateParameters(RulesEngineFunction function)
        {
            Grid grid = ParametersGrid;
            grid.Children.Clear();
            // The grid is cleared and rebuilt for each function, so with no parameters it stays
            // empty.
            grid.RowDefinitions.Clear();

            for (int i = 0; i < function.Parameters.Count; i++)
            {
                var rowDef = new RowDefinition();
                rowDef.Height = new GridLength(25);
                grid.RowDefinitions.Add(rowDef);
            }

            // Unlike the examples grid there is no header row, so parameter i goes on row i, and
            // row colors alternate starting with AlternatingBrush.
            for (int i = 0; i < function.Parameters.Count; i++)
            {
                // alternate row highlight
                SolidColorBrush rowBrush = i % 2 == 0 ? UIHelpers.AlternatingBrush : Brushes.Lavender;

                TextBlock nameTextBlock = new TextBlock();
                nameTextBlock.Padding = new Thickness(5, 2, 0, 0);
                nameTextBlock.TextWrapping = System.Windows.TextWrapping.WrapWithOverflow;
                nameTextBlock.FontSize = 14;
                nameTextBlock.Background = rowBrush;
                nameTextBlock.Text = function.Parameters[i].Name;

                Grid.SetRow(nameTextBlock, i);
                Grid.SetColumn(nameTextBlock, 0);
                grid.Children.Add(nameTextBlock);

                TextBlock typeTextBlock = new TextBlock();
                typeTextBlock.FontStyle = FontStyles.Italic;
                typeTextBlock.Padding = new Thickness(0, 2, 0, 0);
                typeTextBlock.FontSize = 14;
                // ParameterTypes is read with the same index as Parameters, so it needs at least
                // as many entries as there are parameters.
                typeTextBlock.Text = function.ParameterTypes[i].ToString() ?? "";
                typeTextBlock.Background = rowBrush;

                Grid.SetRow(typeTextBlock, i);
                Grid.SetColumn(typeTextBlock, 1);
                grid.Children.Add(typeTextBlock);

                TextBlock descriptionBlock = new TextBlock();
                descriptionBlock.Text = function.Parameters[i].Description;
                descriptionBlock.Padding = new Thickness(0, 2, 0, 0);
                descriptionBlock.Background = rowBrush;
                descriptionBlock.FontSize = 14;

                Grid.SetRow(descriptionBlock, i);
                Grid.SetColumn(descriptionBlock, 2);
                grid.Children.Add(descriptionBlock);
            }
        }
    }
}
