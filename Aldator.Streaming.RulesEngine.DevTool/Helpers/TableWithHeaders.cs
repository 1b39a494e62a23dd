using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.DevTool.Helpers
{
    /// <summary>
    /// A WPF grid showing a CSV preview under a header row, where each header can be a combo box
    /// that maps a column to a property.
    /// </summary>
    public class TableWithHeaders
    {
        private Grid _grid;
        private List<string> _headers;
        private int _currentIndex;

        private ComboBox[] _comboBoxes;
        private bool _useComboBoxesForHeaders;


        /// <summary>
        /// Constructor
        /// Assumes grid is uninitialized.
        /// </summary>
        /// <param name="grid">The grid.</param>
        /// <param name="headers">HEADERS</param>
        /// <param name="useComboBoxes">if true, use combo boxes for every column header; otherwise text blocks.</param>
        public TableWithHeaders(Grid grid, List<string> headers, bool useComboBoxes = true)
        {
            // At least one header is needed, since the column count and the combo boxes both come
            // from it.
            if (headers == null || headers.Count == 0)
            {
                throw new ArgumentException();
            }

            _grid = grid;
            _headers = headers;
            _currentIndex = 0;

            _comboBoxes = new ComboBox[headers.Count];
            _useComboBoxesForHeaders = useComboBoxes;

            var width = GetColumnWidth(headers.Count);

            // Ten data rows plus one header row are defined up front.
            int ROW_COUNT = 10; // Magic number

            foreach (var header in headers)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }

            for (int i = 0; i < ROW_COUNT + 1; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
            }

            //Populate the comboBoxes
            for (int index = 0; index < headers.Count; index++)
            {
                ComboBox comboBox = new ComboBox();
                comboBox.Background = Brushes.White;

                // "Unassigned" is always the first choice; GetOrderedHeaders refuses it, so every
                // column has to be mapped.
                comboBox.Items.Add("Unassigned");

                foreach (string property in _headers)
                {
                    comboBox.Items.Add(property);
                }

                _comboBoxes[index] = comboBox;
            }

            if (useComboBoxes)
            {
                UIHelpers.PopulateGridComboBoxHeaders(_grid, _comboBoxes, _headers.ToArray());
            }
            else
            {
                UIHelpers.PopulateGridHeaders(_grid, _headers.ToArray());
            }
        }

        /// <summary>
        /// Gets the width of the column.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        private int GetColumnWidth(int count)
        {
            // Example: 7 or more columns get 80 each, 5 or 6 get 100, and up to 4 get 150.
            if (count > 6)
                return 80;
            if (count > 4)
                return 100;
            return 150;
        }

        /// <summary>
        /// Resets the instance to its initial state.
        /// </summary>
        public void Reset()
        {
            _currentIndex = 0;
            _grid.Children.Clear();
            // A failing header check is ignored, which leaves the grid cleared without its
            // headers.
            try
            {
                SetHeaders(_headers, _useComboBoxesForHeaders);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// When the comboBoxes are used to display headers, returns the list in the current order of the columns.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception">All columns must be assigned to a property or the anomaly label.</exception>
        public List<string> GetOrderedHeaders()
        {
            // A combo box with nothing selected throws a NullReferenceException here instead of
            // this message.
            if (_comboBoxes.Any(c => String.Compare(c.SelectedItem.ToString(), "Unassigned", ignoreCase: true) == 0))
            {
                throw new Exception("All columns must be assigned to a property or the anomaly label.");
            }

            List<string> orderedHeaders = new List<string>();

            for (int i = 0; i < _comboBoxes.Length; i++)
            {
                var header = _comboBoxes[i].SelectedItem.ToString();
                // Each property may be picked only once; the first repeat, found from the left, is
                // named in the error.
                if (orderedHeaders.Contains(header))
                {
                    throw new Exception("All columns must be assigned to a unique property. The property '" + header + "' is not uniquely assigned");
                }
                orderedHeaders.Add(header);
            }

            return orderedHeaders;
        }

        /// <summary>
        /// Sets the headers in the table. It checks that the array has the same number of headers as the table was initialized to have, and that
        /// the strings are a permutation of the headers in the table as uninitialized.
        /// </summary>
        /// <param name="headers">The headers.</param>
        /// <param name="useComboBoxes">if true, display the headers as combo boxes, else text boxes.</param>
        /// <exception cref="System.Exception">The headers provided in the CSV file do not match the data collection. You can either edit the data file to match the property names or remove the
        /// headers and assign them in the preview table.</exception>
        public void SetHeaders(IEnumerable<string> headers, bool useComboBoxes = true)
        {
            // Accepted only if the count matches and every existing header is found ignoring case.
            // Example: "a","B" for "A","b" passes; "a","a" for "a","b" does not.
            if (headers.Count() != _headers.Count || (headers.Intersect(_headers, StringComparer.InvariantCultureIgnoreCase).Count() != _headers.Count))
            {
                throw new Exception("The headers provided in the CSV file do not match the data collection. You can either edit the data file to match the property names or remove the " +
                    "headers and assign them in the preview table.");
            }

            // The new order replaces the stored headers, so a later Reset shows this order.
            _headers = headers.ToList();
            _grid.Children.Clear();

            if (useComboBoxes)
            {
                UIHelpers.PopulateGridComboBoxHeaders(_grid, _comboBoxes, headers.ToArray());
            }
            else
            {
                UIHelpers.PopulateGridHeaders(_grid, headers.ToArray());
            }

        }

        /// <summary>
        /// Populate the next empty row in the table with given objects.
        /// </summary>
        /// <param name="values"></param>
        public void AddRow(object[] values)
        {
            // The current index is passed as the row index; rows beyond the ten defined rows get
            // no row definitions of their own.
            UIHelpers.PopulateGridRowForObjectArray(_grid, values, null, _currentIndex, _currentIndex, false, false);
            _currentIndex++;
        }
    }
}
