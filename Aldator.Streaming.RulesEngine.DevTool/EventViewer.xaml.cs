/*
 * Fills EventGrid with one row per rules engine event. Each row has an alternating background
 * rectangle, a 1-based serial number, the event timestamp, and a nested two-column grid that lists
 * each property name beside its value. Each outer row's height is 25 pixels per property, so the
 * nested grid's fixed-height rows fill it exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for EventViewer.xaml
    /// </summary>
    public partial class EventViewer : Window
    {
        public EventViewer()
        {
            InitializeComponent();
        }

        public void Initialize(IEnumerable<RulesEngineEvent> events)
        {
            // Everything for event i goes into row i of EventGrid, and a row definition is added
            // on each pass. The rows therefore line up only if EventGrid starts with no row
            // definitions of its own.
            for (var i = 0; i < events.Count(); i++)
            {
                // add alternating rows
                var brush = (i % 2 == 0) ? UIHelpers.AlternatingBrush : Brushes.Lavender;
                // Even indexes use UIHelpers.AlternatingBrush and odd ones use Lavender. The
                // rectangle spans four columns and keeps a 20-pixel right margin, so the row's
                // text sits on top of it.
                var rect = new Rectangle();
                rect.Fill = brush;
                rect.Margin = new Thickness(.5, .5, 20, .5);
                Grid.SetRow(rect, i);
                Grid.SetColumnSpan(rect, 4);
                EventGrid.Children.Add(rect);

                // add serial number
                var num = new TextBlock();
                num.Text = (i + 1).ToString();
                num.Padding = new Thickness(5);
                Grid.SetColumn(num, 0);
                Grid.SetRow(num, i);
                EventGrid.Children.Add(num);

                // add row
                int height = 25;
                RulesEngineEvent rulesEngineEvent = events.ElementAt(i);
                // For example, an event with 3 properties gets a 75-pixel row. An event with no
                // properties gets a zero-height row, so its number and timestamp take up no
                // visible space.
                int rowHeight = rulesEngineEvent.Properties.Count * height;
                EventGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(rowHeight) });
                var tsBlock = new TextBlock();
                tsBlock.Padding = new Thickness(5);
                // The "u" format prints the universal sortable pattern with a trailing Z, but it
                // does not convert the value to UTC first.
                tsBlock.Text = events.ElementAt(i).EventTimeStamp.ToString("u");
                Grid.SetColumn(tsBlock, 1);
                Grid.SetRow(tsBlock, i);
                EventGrid.Children.Add(tsBlock);

                var editBlock = new Grid();
                // Property names take one third of the nested grid's width, and values take the
                // other two thirds.
                editBlock.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Star) });
                editBlock.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2.0, GridUnitType.Star) });

                Grid.SetColumn(editBlock, 2);
                Grid.SetRow(editBlock, i);
                EventGrid.Children.Add(editBlock);

                // row advances once per property, so each name/value pair lands on its own
                // 25-pixel row of the nested grid.
                int row = 0;
                foreach (var property in rulesEngineEvent.Properties.Keys)
                {
                    editBlock.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(height) });
                    var key = new TextBlock();
                    key.Padding = new Thickness(5);
                    key.Text = property;
                    Grid.SetColumn(key, 0);
                    Grid.SetRow(key, row);
                    var display = new TextBlock();
                    // Only the Value member of each property entry is shown, as plain text.
                    display.Text = rulesEngineEvent.Properties[property].Value;
                    display.Padding = new Thickness(5);
                    Grid.SetColumn(display, 1);
                    Grid.SetRow(display, row);

                    editBlock.Children.Add(key);
                    editBlock.Children.Add(display);
                    row++;
                }
            }

        }
    }
}
