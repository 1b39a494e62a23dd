/*
 * Builds WPF grid contents for the development tool and reads edited values back out of them. Row
 * 0 of each grid holds the headers, and PopulateGridRowForObjectArray places each data row at its
 * index plus one, giving every cell a background rectangle and, when input is allowed, making the
 * last cell an editable TextBox. PopulateGridWithMessageProperties and
 * PopulateGridWithMessagesToDisplay clear a grid, add row definitions and headers, then call that
 * row builder. GetPropertiesFromGrid later finds the TextBoxes through their ModelProperty data
 * context and validates their text by property type. Cells whose data context is a non-empty event
 * list get a scrolling tooltip and open an event viewer on a left click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.ModelParser.Parser;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class UIHelpers
    {
        /// <summary>
        /// Shared blue brush, RGB (0, 114, 206). It colours header text, the last cell of a changed
        /// row and selected combo box headers.
        /// </summary>
        public static SolidColorBrush AldaTorBlueBrush { get; } = new SolidColorBrush(Color.FromRgb(0, 114, 206));
        /// <summary>
        /// Fill for rows whose logicalCounter is even. Odd rows use Lavender.
        /// </summary>
        public static SolidColorBrush AlternatingBrush = new SolidColorBrush(Color.FromRgb(237, 242, 250));

        /// <summary>
        /// Adds one row of cells at grid row rowIndex + 1, because row 0 holds the headers.
        /// values[i] goes to column i, and this method adds no column definitions. logicalCounter
        /// only picks the stripe colour, so callers can give several grid rows the same colour.
        /// valueHasChanged makes the text cells bold and colours the last one blue.
        /// </summary>
        public static void PopulateGridRowForObjectArray(Grid grid, object[] values, object dataContext, int rowIndex, int logicalCounter, bool allowInput, bool valueHasChanged)
        {
            // Determining which is the background brush used by the values in this row.
            var rectangleFillBrush = logicalCounter % 2 == 0 ? AlternatingBrush : Brushes.Lavender;
            // The rectangles are added before the text elements so that, with equal z-index, the
            // text is drawn above them.
            for (int i = 0; i < values.Length; i++)
            {
                //setting the background reactangle for all columns for this row
                var rect = new System.Windows.Shapes.Rectangle();
                rect.Fill = rectangleFillBrush;
                // The 0.5 margin leaves a thin gap between neighbouring rectangles.
                rect.Margin = new Thickness(0.5);
                Grid.SetColumn(rect, i);
                Grid.SetRow(rect, rowIndex + 1);
                grid.Children.Add(rect);
            }

            for (int i = 0; i < values.Length; i++)
            {
                // Only the last column can be a TextBox, and only when allowInput is true. For
                // {Name, Type, Value} with input allowed, columns 0 and 1 are TextBlocks and
                // column 2 is a TextBox.
                if (i == values.Length - 1 && allowInput != false)
                {
                    // By definition, the last value of a row of this grid is also a user-editable textbox
                    var t = new TextBox();
                    // A null value leaves the TextBox empty instead of showing text.
                    if (values[i] != null)
                    {
                        t.Text = values[i].ToString();
                    }
                    // GetPropertiesFromGrid relies on this data context to map the TextBox back to
                    // its property. When called from PopulateGridWithMessageProperties, it is the
                    // ModelProperty of the row.
                    t.DataContext = dataContext;
                    t.Margin = new Thickness(3);
                    t.Padding = new Thickness(3, 0, 0, 0);
                    Grid.SetRow(t, rowIndex + 1);
                    Grid.SetColumn(t, i);
                    grid.Children.Add(t);
                }
                else
                {
                    var t = new TextBlock();
                    t.TextWrapping = TextWrapping.WrapWithOverflow;
                    // The null-conditional leaves the text null for null values instead of
                    // throwing.
                    t.Text = values[i]?.ToString();
                    t.Padding = new Thickness(3, 5, 0, 0);
                    // A tooltip is only set when the value has text. It holds the value object
                    // itself.
                    if (!string.IsNullOrEmpty(values[i]?.ToString()))
                    {
                        t.ToolTip = values[i];
                    }
                    // we want to show an event viewer to see event lists in detail
                    if (dataContext is List<RulesEngineEvent> newEvents && newEvents.Count > 0)
                    {
                        // The data context is checked for every read-only cell of the row, so each
                        // of them gets this event tooltip and click handler, replacing the plain
                        // tooltip. The list is sorted newest first, and the sorted copy is kept as
                        // the data context so the viewer opens it in the same order.
                        var listOrderedByDateTimeDesc = newEvents.OrderByDescending(e => e.EventTimeStamp).ToList();
                        t.ToolTip = GetTooltipForEventList(listOrderedByDateTimeDesc);
                        t.DataContext = listOrderedByDateTimeDesc;
                        t.MouseLeftButtonDown += ValueCell_MouseLeftButtonDown;
                    }
                    // Every text cell turns bold on a change, but the next line colours only the
                    // last column blue.
                    t.FontWeight = valueHasChanged ? FontWeights.Bold : FontWeights.Normal;
                    t.Foreground = i == values.Length - 1 && valueHasChanged ? AldaTorBlueBrush : Brushes.Black;
                    Grid.SetRow(t, rowIndex + 1);
                    Grid.SetColumn(t, i);
                    grid.Children.Add(t);
                }

            }
        }

        /// <summary>
        /// Rebuilds the grid only when debugMode is 0; any other value leaves it untouched. It adds
        /// properties.Count + 1 rows of 25 px, the header plus one per property, so 3 properties
        /// give 4 rows. valuesToDisplay is read for every property, so it must not be null when
        /// properties has entries. lockFirstRow forces row 0 to read-only.
        /// </summary>
        public static void PopulateGridWithMessageProperties(Grid grid, string modelName, List<ModelProperty> properties, Dictionary<string, string> valuesToDisplay, TreeDataContext currentDataContext, int debugMode, bool allowInput, bool lockFirstRow)
        {

            if (debugMode == 0)
            {
                // The grid is cleared before the null check, so null or empty properties leave it
                // with no rows and no headers.
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
                if (properties != null && properties.Count > 0)
                {

                    // Setting the row definitions for the grid
                    for (int i = 0; i <= properties.Count; i++)
                    {
                        RowDefinition rowDefinition = new RowDefinition();
                        rowDefinition.Height = new GridLength(25);
                        grid.RowDefinitions.Add(rowDefinition);
                    }

                    // Adding column headers
                    PopulateGridHeaders(grid, new string[] { "Name", "Type", "Value" });

                    // Adding a row per property
                    for (int i = 0; i < properties.Count; i++)
                    {
                        var p = properties[i];
                        string value = string.Empty;
                        // A property with no entry in valuesToDisplay is shown with an empty
                        // value.
                        if (valuesToDisplay.ContainsKey(p.Name))
                        {
                            value = valuesToDisplay[p.Name];
                        }
                        var element = new object[] { p.Name, p.Type, value };
                        // The stripe counter equals the property index, so colours alternate row
                        // by row.
                        var logicalCounter = i;
                        var allowedInputForProperties = allowInput;
                        //the first row of the grid is the model name and can never be editable
                        if (lockFirstRow && i == 0)
                        {
                            allowedInputForProperties = false;
                        }
                        // Passing p as the data context is what lets GetPropertiesFromGrid read
                        // the edited value back.
                        PopulateGridRowForObjectArray(grid, element, p, i, logicalCounter, allowedInputForProperties, false);
                    }
                }
            }
        }


        /// <summary>
        /// Collects each TextBox whose data context is a ModelProperty into a dictionary keyed by
        /// property name, so a later box with the same name overwrites an earlier one. Text is
        /// validated by type but stored as the raw string. Most validation failures show a message
        /// box, drop that property and let the loop continue. An empty "Instance ID" is the
        /// exception: it throws out of the method.
        /// </summary>
        public static Dictionary<string, ModelPropertyObject> GetPropertiesFromGrid(Grid grid)
        {
            Dictionary<string, ModelPropertyObject> properties = new Dictionary<string, ModelPropertyObject>();
            foreach (var element in grid.Children)
            {
                if (element is TextBox)
                {
                    var textbox = element as TextBox;
                    if (textbox.DataContext is ModelProperty property)
                    {
                        // The comparison is case-sensitive, so only the exact name "Instance ID"
                        // gets this handling.
                        if (string.Compare(property.Name, "Instance ID", false) == 0)
                        {
                            // we need to get the new instance id and replace the instance id property with the new value
                            string newInstanceId = textbox.Text.Trim();
                            // This throw is outside any try block, so it ends the whole read and
                            // reaches the caller.
                            if (string.IsNullOrEmpty(newInstanceId))
                            {
                                throw new Exception("The Instance Id cannot be empty");
                            }
                            // The trimmed ID is stored as a String whatever type the property
                            // declares.
                            properties[property.Name] = ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.String, newInstanceId);
                        }
                        else
                        {
                            var text = textbox.Text;
                            // Empty text leaves the property out of the result entirely. Text is
                            // not trimmed here, so blanks are kept as a String value but fail the
                            // Number check.
                            if (!string.IsNullOrEmpty(text))
                            {
                                // The entry is added before validation, which is why both catch
                                // blocks remove it again.
                                properties[property.Name] = new ModelPropertyObject();
                                properties[property.Name].Type = property.Type;
                                try
                                {
                                    switch (property.Type)
                                    {
                                        case ModelPropertyType.Number:
                                            // TryParse only checks the text under the current
                                            // culture. The stored value stays the original text,
                                            // for example "3.5".
                                            if (!double.TryParse(text, out _))
                                            {
                                                throw new ParsingException(text + " cannot be parsed to a double precision number.");
                                            }
                                            properties[property.Name].Value = text;
                                            break;
                                        case ModelPropertyType.Boolean:
                                            if (!bool.TryParse(text, out _))
                                            {
                                                throw new ParsingException(text + " cannot be parsed to a boolean.");
                                            }
                                            properties[property.Name].Value = text;
                                            break;
                                        case ModelPropertyType.DateTimeString:
                                            // Dates are checked with DateTimeOffset.TryParse under
                                            // the current culture and then stored as typed.
                                            if (!DateTimeOffset.TryParse(text, out _))
                                            {
                                                throw new ParsingException("The value for the date object is not a valid date");
                                            }
                                            properties[property.Name].Value = text;
                                            break;
                                        case ModelPropertyType.String:
                                            properties[property.Name].Value = text;
                                            break;
                                        default:
                                            // This exception is caught by the general catch below
                                            // and shown as a message box.
                                            throw new Exception("Unexpected type for message property");
                                    }
                                }
                                catch (FormatException)
                                {
                                    // The message names the property and the type it expects
                                    // before the entry is dropped.
                                    MessageBox.Show($"There was an issue with one of the properties: {property.Name} is expected to be {property.Type}. Please update the provided value and try again.", "Error");
                                    properties.Remove(property.Name);
                                }
                                catch (Exception e)
                                {
                                    // A validation error is shown in a message box and not
                                    // rethrown. The loop goes on with the remaining text boxes.
                                    // The property is left out.
                                    MessageBox.Show("There was an issue : " + e.Message, "Error");
                                    properties.Remove(property.Name);
                                }
                            }
                        }


                    }
                }
            }
            // Only entries that passed validation remain, so the result can be empty.
            return properties;
        }


        /// <summary>
        /// Lists every property of every message in its own row. The grid gets the total property
        /// count plus one header row, all auto height. For example, messages with 2 and 3
        /// properties give 6 rows. Input is always off here, so the grid holds no TextBoxes for
        /// GetPropertiesFromGrid to read.
        /// </summary>
        public static void PopulateGridWithMessagesToDisplay(Grid grid, List<MessageToDisplay> messagesToDisplay)
        {
            grid.Children.Clear();

            grid.RowDefinitions.Clear();
            // Setting the row definitions for the grid
            int numberOfValuesToDisplay = messagesToDisplay.Sum(m => m.Properties.Keys.Count);
            // The <= adds the extra row for the headers.
            for (int i = 0; i <= numberOfValuesToDisplay; i++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                rowDefinition.Height = GridLength.Auto;
                grid.RowDefinitions.Add(rowDefinition);
            }
            // Adding column headers
            PopulateGridHeaders(grid, new string[] { "Received", "Type", "Property", "Value" });

            int valuesPopulatedSoFar = 0;
            int messagesPopulatedSoFar = 0;

            foreach (var message in messagesToDisplay)
            {
                // The "T" format is the current culture's long time pattern.
                string time = message.TimeStamp.ToString("T");
                string type = message.MessageType.ToString();

                // Adding a row per value property
                foreach (var key in message.Properties.Keys)
                {
                    // This ModelProperty only serves as the row's data context.
                    ModelProperty property = new ModelProperty() { Name = key, Type = message.Properties[key].Type };

                    var element = new object[] { time, type, property.Name, message.Properties[key].Value };
                    // The row position follows valuesPopulatedSoFar, while the stripe follows
                    // messagesPopulatedSoFar, so all rows of one message share a colour.
                    PopulateGridRowForObjectArray(grid, element, property, valuesPopulatedSoFar, messagesPopulatedSoFar, false, false);
                    valuesPopulatedSoFar++;
                    // Time and type are blanked after the first property, so each message shows
                    // them on its first row only.
                    time = string.Empty;
                    type = string.Empty;
                }
                messagesPopulatedSoFar++;
            }
        }

        //displays a modal event view of the events in this collection by pulling up the Event viewer
        private static void ValueCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBlock;
            // This test only rules out a null sender.
            if (tb is TextBlock)
            {
                if (tb.DataContext is List<RulesEngineEvent> events)
                {
                    // ShowDialog opens the viewer modally, so this handler does not return until
                    // the viewer is closed.
                    var viewer = new EventViewer();
                    viewer.Initialize(events);
                    viewer.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Builds a two-column tooltip with each event's timestamp ("u" format) beside a nested
        /// grid of its property and value pairs, inside a ScrollViewer capped at 400 px. A running
        /// height starts at 20 and grows by 20 for each property shown. Listing stops after 10
        /// events, or right after the event that pushes the height past 400. For example, with 5
        /// properties per event the height reaches 420 on the fourth event, so four events are
        /// shown followed by the hint.
        /// </summary>
        private static Grid GetTooltipForEventList(IEnumerable<RulesEngineEvent> events)
        {
            var count = events.Count();
            var scrollViewer = new ScrollViewer();

            // we want to set a maximum height of 400px to the tool tip
            const int maxHeightInPixel = 400;
            // The starting value of 20 counts toward the 400 px limit.
            var currentHeightInPixels = 20;
            // the main grid containing events
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(130)
            });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(250)
            });
            scrollViewer.Content = mainGrid;

            var rowIndex = 0;
            // At most the first 10 events are listed. The sequence is counted and indexed again on
            // each pass.
            for (int k = 0; k < Math.Min(events.Count(), 10); k++)
            {
                // For each events, there is a grid containing the event timestamp
                int rowHeightInPixels = 20;
                var currEvent = events.ElementAt(k);
                // Each event row is 20 px per property, to match the nested rows below.
                var totalHeightOfCurrEvent = currEvent.Properties.Count * rowHeightInPixels;
                mainGrid.RowDefinitions.Add(new RowDefinition()
                {
                    Height = new GridLength(totalHeightOfCurrEvent)
                });

                // timestamp block
                var timestampBlock = new TextBlock();
                timestampBlock.Text = events.ElementAt(k).EventTimeStamp.ToString("u");
                Grid.SetColumn(timestampBlock, 0);
                // The event row equals k, and rowIndex stays equal to k while the loop runs.
                Grid.SetRow(timestampBlock, k);
                mainGrid.Children.Add(timestampBlock);

                // And another grid just for the property-value pairs
                var propertiesGrid = new Grid();
                propertiesGrid.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(130)
                });
                propertiesGrid.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(100)
                });
                Grid.SetColumn(propertiesGrid, 1);
                Grid.SetRow(propertiesGrid, k);
                mainGrid.Children.Add(propertiesGrid);
                int eventPropertyIndex = 0;
                foreach (var key in currEvent.Properties.Keys)
                {
                    // Each property adds 20 px to the running height used for the 400 px cut-off.
                    currentHeightInPixels += rowHeightInPixels;
                    propertiesGrid.RowDefinitions.Add(new RowDefinition()
                    {
                        Height = new GridLength(rowHeightInPixels)
                    });
                    var propertyBlock = new TextBlock();
                    propertyBlock.Padding = new Thickness(2, 2, 2, 2);
                    propertyBlock.Text = key;
                    Grid.SetColumn(propertyBlock, 0);
                    Grid.SetRow(propertyBlock, eventPropertyIndex);

                    var valueBlock = new TextBlock();
                    valueBlock.Text = currEvent.Properties[key].Value;
                    valueBlock.Padding = new Thickness(2, 2, 2, 2);
                    Grid.SetColumn(valueBlock, 1);
                    Grid.SetRow(valueBlock, eventPropertyIndex);
                    propertiesGrid.Children.Add(propertyBlock);
                    propertiesGrid.Children.Add(valueBlock);
                    eventPropertyIndex++;
                }
                // including this event in the tooltip would make the tooltip too long. We stop here and leave the user look at the entire collection.
                if (currentHeightInPixels > maxHeightInPixel)
                {
                    // The break comes after the current event has been added, so the last shown
                    // event is the one that crossed the limit. rowIndex is not incremented.
                    break;
                }
                rowIndex++;
            }
            // The hint only appears when the height limit was crossed. Stopping at 10 events
            // without crossing it shows no hint, even if more events exist.
            if (currentHeightInPixels > maxHeightInPixel)
            {
                var hintForUser = new TextBlock();
                hintForUser.Text = "To see all events in that collection, click on the collection property";
                mainGrid.RowDefinitions.Add(new RowDefinition()
                {
                    Height = new GridLength(20)
                });
                Grid.SetColumn(hintForUser, 0);
                Grid.SetColumnSpan(hintForUser, 3);
                // After the break, rowIndex is the last event's row, so the hint goes one row
                // below it. A break at k = 3 puts the hint in row 4, the definition added just
                // above.
                Grid.SetRow(hintForUser, rowIndex+1);
                mainGrid.Children.Add(hintForUser);
            }


            // Capping the ScrollViewer rather than the grid lets taller content scroll inside the
            // tooltip.
            scrollViewer.MaxHeight = maxHeightInPixel;
            // The ScrollViewer is wrapped in a grid that is returned as the tooltip content.
            var tooltipGrid = new Grid();
            tooltipGrid.Children.Add(scrollViewer);
            return tooltipGrid;

        }

        /// <summary>
        /// Puts one Label per title in row 0, columns 0 to n-1 in order. It adds no column
        /// definitions.
        /// </summary>
        public static void PopulateGridHeaders(Grid grid, string[] columnTitles)
        {
            int columnCount = 0;
            foreach (string title in columnTitles)
            {
                var headerLabel = new Label();
                headerLabel.Background = Brushes.White;
                headerLabel.Foreground = AldaTorBlueBrush;
                headerLabel.FontWeight = FontWeights.Bold;
                headerLabel.Content = title;
                Grid.SetRow(headerLabel, 0);
                Grid.SetColumn(headerLabel, columnCount);
                grid.Children.Add(headerLabel);
                columnCount++;
            }
        }

        /// <summary>
        /// We want this method to be able to handle longer headers, and we want them to be wrapped
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="columnTitles"></param>
        public static void PopulateWrappingGridHeaders(Grid grid, string[] columnTitles)
        {
            // Titles start at column 2, leaving columns 0 and 1 to the caller. Two titles land in
            // columns 2 and 3.
            int columnCount = 2;
            foreach (string title in columnTitles)
            {
                var headerBlock = new TextBlock();
                headerBlock.TextWrapping = TextWrapping.WrapWithOverflow;
                headerBlock.VerticalAlignment = VerticalAlignment.Center;
                headerBlock.HorizontalAlignment = HorizontalAlignment.Left;
                headerBlock.Background = Brushes.White;
                headerBlock.Foreground = AldaTorBlueBrush;
                headerBlock.FontWeight = FontWeights.Bold;
                headerBlock.Text = title;
                Grid.SetRow(headerBlock, 0);
                Grid.SetColumn(headerBlock, columnCount);
                grid.Children.Add(headerBlock);
                columnCount++;
            }
        }

        public static void PopulateGridComboBoxHeaders(Grid grid, ComboBox[] headerControls, string[] columnTitles)
        {
            // The two arrays must have the same, non-zero length, or nothing is placed.
            if (headerControls.Length != columnTitles.Length || headerControls.Length == 0 || columnTitles.Length == 0)
            {
                throw new Exception("The number of columns in your dataset must match the number of properties in your data collection plus one for the label for anomalies.");
            }
            for (int i = 0; i < headerControls.Length; i++)
            {
                
                // If a title is missing from its combo box, the method throws partway through, and
                // the boxes before it stay in the grid.
                if (headerControls[i].Items.Contains(columnTitles[i]))
                {
                    headerControls[i].SelectedItem = columnTitles[i];
                    headerControls[i].Foreground = AldaTorBlueBrush;
                }
                else
                {
                    throw new Exception("Combo box does not include value "+columnTitles[i]+".");
                }
                Grid.SetRow(headerControls[i], 0);
                // Combo box i goes to row 0, column i.
                Grid.SetColumn(headerControls[i], i);
                grid.Children.Add(headerControls[i]);
            }
        }

        /// <summary>
        /// Refills the combo box with the model's alert provider names sorted by name. It adds the
        /// name strings, not the provider objects, and keeps duplicate names.
        /// </summary>
        public static void PopulateAlertProviderDefinitionComboBox(ComboBox comboBox, RulesEngineModel model)
        {
            comboBox.Items.Clear();
            foreach(var provider in model.AlertProviders.OrderBy(p=>p.Name))
            {
                comboBox.Items.Add(provider.Name);
            }
        }

    }

}
