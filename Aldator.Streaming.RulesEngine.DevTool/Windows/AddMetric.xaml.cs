/*
 * A dialog that builds a SimulationMetric from three combo-box choices: a model, one of that
 * model's numeric instance properties, and an aggregator. Models are listed sorted by name, and
 * changing the model refills the property list. Callers use ShowDialog(out result), which hands
 * back the metric only when Add has set DialogResult to true. The aggregator is chosen by matching
 * the selected text against the same strings the combo box was filled with, so the two lists must
 * stay in step.
 */
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for AddMetric.xaml
    /// </summary>
    public partial class AddMetric : Window
    {
        DevTestEnvironment _devTestEnvironment;
        SimulationMetric _simulationMetric;
        public AddMetric(DevTestEnvironment devTestEnvironment)
        {
            _devTestEnvironment = devTestEnvironment;
            InitializeComponent();
            InitializeModelComboBox();
            // No model is selected yet at construction, so this leaves the property list empty.
            ResetPropertyComboBox();
            InitializeAggregatorComboBox();
        }

        private void InitializeAggregatorComboBox()
        {
            this.AggregatorCB.Items.Clear();
            this.AggregatorCB.Items.Add("Average");
            this.AggregatorCB.Items.Add("Min");
            this.AggregatorCB.Items.Add("Max");
            this.AggregatorCB.Items.Add("Sum");
            this.AggregatorCB.Items.Add("Count");
        }

        private void InitializeModelComboBox()
        {
            this.ModelCB.Items.Clear();
            foreach(Aldator.Streaming.RulesEngine.Common.DataModel.RulesEngineModel m in this._devTestEnvironment.Models.OrderBy(m => m.ModelName))
            {
                this.ModelCB.Items.Add(m.ModelName);
            }
        }

        private void ResetPropertyComboBox()
        {
            PropertyCB.Items.Clear();

            // Get modelname from the model CB box
            if (ModelCB.SelectedItem != null)
            {
                // If two models share a name, the first match supplies the properties.
                RulesEngineModel theModel = _devTestEnvironment.Models.FirstOrDefault(m => m.ModelName == ModelCB.SelectedItem.ToString());
                if (theModel != null)
                {
                    // Only Number properties are added, so a model with none leaves the list empty
                    // and Add will refuse for want of a property.
                    foreach (ModelProperty p in theModel.InstanceProperties)
                    {
                        // Only display numerics...
                        if (p.Type == ModelPropertyType.Number)
                        {
                            PropertyCB.Items.Add(p.Name);
                        }
                    }
                }
            }
        }

        private void ModelCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResetPropertyComboBox();
        }

        public bool? ShowDialog(out SimulationMetric result)
        {
            // This blocks until Close runs. The out value is non-null only if DialogResult came
            // back true and a metric was built.
            bool? retValue = base.ShowDialog();

            result = null;
            if (retValue == true && _simulationMetric != null)
            {
                result = _simulationMetric;
            }

            return retValue;
        }

        private void AddMetricButton_Click(object sender, RoutedEventArgs e)
        {
            // Every field must have a selection; otherwise a message is shown and the dialog stays
            // open.
            if (ModelCB.SelectedItem == null || PropertyCB.SelectedItem == null || AggregatorCB.SelectedItem == null)
            {
                MessageBox.Show("Please make sure you select a value for each field.", "Missing selection");
                return;
            }

            // The new metric's Value is set to the text "-".
            _simulationMetric = new SimulationMetric()
            {
                ModelName = ModelCB.SelectedItem.ToString(),
                PropertyName = PropertyCB.SelectedItem.ToString(),
                Aggregator = GetMetricAggregator(),
                Value = "-"
            };


            this.DialogResult = true;
            this.Close();
        }

        private MetricAggregator GetMetricAggregator()
        {
            // Each case matches an exact string added in InitializeAggregatorComboBox; for
            // example, "Min" maps to MetricAggregator.Min.
            switch (this.AggregatorCB.SelectedItem.ToString())
            { 
                case "Average":
                    return MetricAggregator.Average;

                case "Sum":
                    return MetricAggregator.Sum;

                case "Min":
                    return MetricAggregator.Min;

                case "Max":
                    return MetricAggregator.Max;

                case "Count":
                    return MetricAggregator.Count;
            }

            // The throw is reached only when the selected text matches none of the five cases.
            throw new Exception("Aggregator has not been selected");

        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the metric and setting DialogResult to false makes ShowDialog return false
            // with a null out value.
            _simulationMetric = null;
            DialogResult = false;
            Close();
        }
    }
}
