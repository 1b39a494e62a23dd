using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Aldator.Streaming.RulesEngine.DevTool.UserControls
{
    /// <summary>
    /// The table of tracked simulation metrics: one row per metric with its model, property,
    /// aggregator and current value.
    /// </summary>
    public partial class SimulationMetricsTable : UserControl
    {
        /// <summary>
        /// Builds the control with its header row.
        /// </summary>
        public SimulationMetricsTable()
        {
            InitializeComponent();
            UpdateMetrics(new List<SimulationMetric>());
        }

        /// <summary>
        /// Rebuilds the table from the given metrics, in list order.
        /// </summary>
        public void UpdateMetrics(List<SimulationMetric> metrics)
        {
            MetricsGrid.Children.Clear();
            MetricsGrid.RowDefinitions.Clear();

            // One header row plus one row per metric.
            for (int i = 0; i <= metrics.Count; i++)
            {
                MetricsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
            }

            UIHelpers.PopulateGridHeaders(MetricsGrid, new string[] { "Model", "Property", "Aggregator", "Value" });
            for (int i = 0; i < metrics.Count; i++)
            {
                var metric = metrics[i];
                var row = new object[] { metric.ModelName, metric.PropertyName, metric.Aggregator, metric.Value };
                UIHelpers.PopulateGridRowForObjectArray(MetricsGrid, row, metric, i, i, false, false);
            }
        }
    }
}
