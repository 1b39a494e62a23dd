/*
 * Shows evaluation metrics for a list of algorithms in a WPF Grid and lets the user pick one of
 * them with a radio button. Reset clears the grid and lays out a 20-pixel radio column, a
 * 200-pixel name column, one 75-pixel column per metric and a 50-pixel header row filled through
 * UIHelpers. The constructor calls Reset, so a new table is ready for rows. AddRow adds a 25-pixel
 * row, draws its background, radio button, name and values, and advances the shared row counter.
 * GetSelectedAlgorithm reads back the algorithm stored in the checked button's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    public class MetricsTable
    {
        private Grid _grid;
        private List<string> _algorithms;

        private int _currentIndex;

        /// <summary>
        /// A new list is built on each read, and its order fixes the metric column order, so values
        /// passed to AddRow must follow it.
        /// </summary>
        public List<string> Metrics
        {
            get
            {
                return new List<string>
                {
                    "Accuracy",
                    "F1 Score",
                    "Negative Precision",
                    "Negative Recall",
                    "Positive Precision",
                    "Positive Recall",
                    "Area Under Roc Curve",
                    "Area Under Precision Recall Curve"
                };
            }
        }

        //locks for concurrency
        private object _lockObject = new object();

        /// <summary>
        /// Holds every row's radio button so the checked one can be found; they share the grid as
        /// parent, so WPF lets only one be checked at a time.
        /// </summary>
        private List<RadioButton> _radioButtons = new List<RadioButton>();


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="grid"></param>
        public MetricsTable(Grid grid)
        {
            _grid = grid;
            _algorithms = new List<string>();
            Reset();
        }

        /// <summary>
        /// Gets the selected algorithm rule.
        /// </summary>
        /// <returns></returns>
        public string GetSelectedAlgorithm()
        {
            // With no row checked, or after Reset, nothing matches and null is returned.
            RadioButton selectedRadioButton = _radioButtons.FirstOrDefault(r => r.IsChecked == true);
            if (selectedRadioButton != null)
            {
                return selectedRadioButton.DataContext.ToString();
            }
            return null;
        }

        /// <summary>
        /// Clears the grid and puts column headers up.
        /// </summary>
        public void Reset()
        {
            // Row counting restarts at zero, so the next AddRow draws into grid row 1 again.
            _currentIndex = 0;
            _grid.ColumnDefinitions.Clear();
            _grid.RowDefinitions.Clear();
            _grid.Children.Clear();
            _radioButtons.Clear();

            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

            foreach (string metricName in Metrics)
            {
                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            }

            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

            UIHelpers.PopulateWrappingGridHeaders(_grid, Metrics.ToArray());
        }

        /// <summary>
        /// Adds the row.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="metricValues">The metric values.</param>
        public void AddRow(string algorithm, string[] metricValues)
        {
            // The lock keeps the row definition, drawing and index increment together, so two
            // callers cannot draw into the same row.
            lock (_lockObject)
            {
                _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
                PopulateGridRowForObjectArray(algorithm, metricValues, _currentIndex);
                _algorithms.Add(algorithm);
                _currentIndex++;
            }
        }

        /// <summary>
        /// Populates the grid row for object array.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="values">The values.</param>
        /// <param name="rowIndex">Index of the row.</param>
        private void PopulateGridRowForObjectArray(string algorithm, string[] values, int rowIndex)
        {
            // Even row indexes use the shared alternating brush and odd ones use Lavender, so rows
            // 0 and 1 differ.
            var alternatingBrush = rowIndex % 2 == 0 ? UIHelpers.AlternatingBrush : Brushes.Lavender;

            // Length + 2 spans the radio and name columns too; eight metric values give ten
            // background rectangles in columns 0 to 9.
            for (int index = 0; index < values.Length + 2; index++)
            {
                var alternatingRectangle = new Rectangle();
                alternatingRectangle.Fill = alternatingBrush;
                alternatingRectangle.Margin = new Thickness(0.5);
                Grid.SetColumn(alternatingRectangle, index);
                // Data rows sit one below their index because row 0 holds the headers.
                Grid.SetRow(alternatingRectangle, rowIndex + 1);
                _grid.Children.Add(alternatingRectangle);
            }

            RadioButton radioButton = new RadioButton();
            radioButton.Margin = new Thickness(0, 5, 0, 0);

            radioButton.DataContext = algorithm;
            radioButton.IsChecked = false;
            Grid.SetRow(radioButton, rowIndex + 1);
            Grid.SetColumn(radioButton, 0);
            _grid.Children.Add(radioButton);
            _radioButtons.Add(radioButton);

            var textBlock = new TextBlock();
            textBlock.Margin = new Thickness(0, 3, 0, 0);
            textBlock.Text = algorithm;
            textBlock.Padding = new Thickness(3, 0, 0, 0);
            textBlock.Foreground = Brushes.Black;

            Grid.SetRow(textBlock, rowIndex + 1);
            Grid.SetColumn(textBlock, 1);
            _grid.Children.Add(textBlock);

            for (int colIdx = 0; colIdx < values.Length; colIdx++)
            {
                var metricTextBlock = new TextBlock();
                metricTextBlock.TextWrapping = TextWrapping.WrapWithOverflow;

                // A null value shows as empty text and gets no tooltip.
                metricTextBlock.Text = values[colIdx]?.ToString();
                metricTextBlock.Margin = new Thickness(0, 3, 0, 0);
                metricTextBlock.Padding = new Thickness(3, 0, 0, 0);

                if (!string.IsNullOrEmpty(values[colIdx]?.ToString()))
                {
                    metricTextBlock.ToolTip = values[colIdx];
                }

                metricTextBlock.Foreground = Brushes.Black;

                Grid.SetRow(metricTextBlock, rowIndex + 1);
                // Metric values start at column 2, after the radio button and the algorithm name.
                Grid.SetColumn(metricTextBlock, colIdx + 2);
                _grid.Children.Add(metricTextBlock);
            }
        }
    }
}
