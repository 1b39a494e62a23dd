/*
 * Lets the user pair each model name with a CSV file and returns the confirmed pairs. The
 * constructor builds one grid row per model, with a checkbox, the name, the chosen file name and a
 * Browse button, and pre-fills rows from the caller's map. Three dictionaries keyed by model name
 * tie each row's checkbox, file-name text and full path together, so the Browse and confirm
 * handlers can find a row from the name alone. Confirming copies the checked models and their
 * paths into _results and closes with a true result, and the out overload of ShowDialog hands that
 * map back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for CsvFilePicker.xaml
    /// </summary>
    public partial class CsvFilePicker : Window
    {
        /// <summary>
        /// Full path chosen for each model, taken from the caller's map or the file dialog; the
        /// grid shows only the file-name part of it.
        /// </summary>
        private Dictionary<string, string> _modelFileMap = new Dictionary<string, string>();
        /// <summary>
        /// File-name text block of each row, replaced when Browse picks a new file.
        /// </summary>
        private Dictionary<string, TextBlock> _modelTextMap = new Dictionary<string, TextBlock>();
        /// <summary>
        /// Checkbox of each row; only checked models are returned on confirm.
        /// </summary>
        private Dictionary<string, CheckBox> _modelCheckboxMap = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Filled by the confirm handler with model name to full path for the checked rows, and
        /// read by ShowDialog(out) once the dialog has closed.
        /// </summary>
        private Dictionary<string, string> _results = new Dictionary<string, string>();
        /// <summary>
        /// Model name to path map supplied by the caller; this holds the dictionary the constructor
        /// receives and is read while rows are built.
        /// </summary>
        private Dictionary<string, string> _preEntries = new Dictionary<string, string>();

        public CsvFilePicker(List<string> modelNames, Dictionary<string, string> mapModelCsvFile)
        {
            InitializeComponent();

            Grid grid = ModelAndFileTableGrid;
            grid.Children.Clear();
            grid.RowDefinitions.Clear();

            _preEntries = mapModelCsvFile;

            // create a row per model plus the header row
            if (modelNames?.Count > 0)
            {
                // The loop runs Count + 1 times because row 0 holds the headers and each model
                // follows it, so 3 models give rows 0 to 3.
                for (int i = 0; i <= modelNames.Count; i++)
                {
                    var rowDef = new RowDefinition();
                    rowDef.Height = new GridLength(30);
                    grid.RowDefinitions.Add(rowDef);
                }
            }

            // Height grows by 30 per model over a base of 220 and is capped at 600: 5 models give
            // 370, while 13 models would give 610 and are held at 600.
            this.Height = Math.Min((modelNames.Count * 30) + 220, 600);
            UIHelpers.PopulateGridHeaders(grid, new string[] { "", "Model", "CSV File", "" });

            for (int i = 0; i < modelNames.Count; i++)
            {
                // Pass i to make a checkbox under the header
                AddRowForModel(grid, modelNames[i], i);
            }
        }

        /// <summary>
        /// Add a row to the requested grid with a checkbox, the model name, the selected CSV file and a browse button
        /// </summary>
        public void AddRowForModel(Grid grid, string modelName, int logicalCounter)
        {
            // Rows alternate in color by index: even indexes use AlternatingBrush and odd ones
            // Lavender.
            SolidColorBrush rowBrush = logicalCounter % 2 == 0 ? UIHelpers.AlternatingBrush : Brushes.Lavender;

            // A background rectangle goes into every column except the last, so the Browse button
            // column keeps the grid's own background.
            for (int i = 0; i < grid.ColumnDefinitions.Count - 1; ++i)
            {
                // cells
                Rectangle cell = new Rectangle();
                cell.Fill = rowBrush;
                cell.Margin = new Thickness(0.5);
                Grid.SetColumn(cell, i);
                // the +1 is because of the header row
                Grid.SetRow(cell, logicalCounter + 1);
                grid.Children.Add(cell);
            }

            var checkBox = new CheckBox
            {
                IsChecked = false,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Grid.SetColumn(checkBox, 0);
            Grid.SetRow(checkBox, logicalCounter + 1);
            grid.Children.Add(checkBox);
            // The maps are keyed by model name, so a name given twice makes the later row replace
            // the earlier row's entries.
            _modelCheckboxMap[modelName] = checkBox;

            TextBlock name = new TextBlock();
            name.TextWrapping = TextWrapping.WrapWithOverflow;
            name.Text = modelName;
            name.Margin = new Thickness(0, 2, 0, 0);
            name.Padding = new Thickness(3, 5, 0, 0);

            if(!String.IsNullOrEmpty(modelName))
            {
                name.ToolTip = modelName;
            }
            Grid.SetRow(name, logicalCounter + 1);
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            TextBlock path = new TextBlock();
            path.TextWrapping = TextWrapping.WrapWithOverflow;

            // A model already in the caller's map starts checked and shows just its file name,
            // while the full path goes into _modelFileMap, so it is returned if the user confirms
            // without browsing.
            if (_preEntries.ContainsKey(modelName))
            {
                path.Text = System.IO.Path.GetFileName(_preEntries[modelName]);
                _modelFileMap[modelName] = _preEntries[modelName];
                checkBox.IsChecked = true;
            }
            else
            {
                path.Text = String.Empty;
            }

            path.Margin = new Thickness(0, 2, 0, 0);
            path.Padding = new Thickness(3, 5, 0, 0);

            if (!String.IsNullOrEmpty(modelName))
            {
                path.ToolTip = modelName;
            }
            Grid.SetRow(path, logicalCounter + 1);
            Grid.SetColumn(path, 2);
            grid.Children.Add(path);
            _modelTextMap[modelName] = path;

            Button browse = new Button();
            browse.Content = "Browse...";
            browse.Width = 100;
            browse.Height = 25;
            browse.VerticalAlignment = VerticalAlignment.Center;
            // The model name is stored on the button's DataContext so the shared click handler
            // knows which row was pressed.
            browse.DataContext = modelName;
            browse.Click += BrowseButton_Click;
            browse.Margin = new Thickness(0, 0, 0, 0);

            Style buttonStyle = Application.Current.FindResource("AldatorButtonStyle") as Style;
            browse.Style = buttonStyle;

            Grid.SetColumn(browse, 3);
            Grid.SetRow(browse, logicalCounter + 1);
            grid.Children.Add(browse);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            if (button != null)
            {
                string modelName = button.DataContext.ToString();

                OpenFileDialog modalWindow = new OpenFileDialog();
                modalWindow.Filter = "Comma-separated values File (*.csv)|*.csv";

                bool? dialogResult = modalWindow.ShowDialog();

                // Process open file dialog box results
                if (dialogResult == true)
                {
                    // Only a confirmed file choice changes the row, and picking a file also checks
                    // its box; a cancelled dialog leaves the earlier path and checkbox as they
                    // were.
                    _modelTextMap[modelName].Text = System.IO.Path.GetFileName(modalWindow.FileName);
                    _modelFileMap[modelName] = modalWindow.FileName;
                    _modelCheckboxMap[modelName].IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Overrides the default WPF method to show a dialog. This passes out a map of model and selected file names
        /// </summary>
        public bool? ShowDialog(out Dictionary<string, string> results)
        {
            bool? dialogResult = this.ShowDialog();
            // results is never null: callers get an empty map unless the dialog was confirmed.
            results = new Dictionary<string, string>();

            // When true, the caller has selected and the files are present
            if (dialogResult == true && _results != null)
            {
                results = _results;
            }

            return dialogResult;
        }

        private void LoadInstancesButton_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt from scratch on every click, so a row unchecked after an earlier attempt is
            // dropped.
            _results = new Dictionary<string, string>();

            // Verify checkbox is selected first
            foreach(var modelName in _modelCheckboxMap.Keys)
            {
                if(_modelCheckboxMap[modelName].IsChecked == true)
                {
                    // A checked row without a path stops the whole confirm: the message is shown
                    // and the dialog stays open so the user can browse or uncheck. Files picked
                    // for unchecked rows are ignored.
                    if(!_modelFileMap.ContainsKey(modelName) || String.IsNullOrEmpty(_modelFileMap[modelName]))
                    {
                        MessageBox.Show($"No file was selected for model {modelName}. Please select a file for that model, or uncheck its box.", "Invalid selection");
                        return;
                    }

                    _results[modelName] = _modelFileMap[modelName];
                }
            }

            // Confirming needs at least one checked row with a file; otherwise the dialog stays
            // open.
            if(_results.Count == 0)
            {
                MessageBox.Show($"No file was selected.", "Select at least one file or cancel");
                return;
            }

            // Setting DialogResult to true ends the modal loop, so ShowDialog returns true and the
            // out overload then reads _results.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
