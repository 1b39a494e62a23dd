/*
 * Handles the tracked-metrics panel and the simulation-setting controls of the main window.
 * ComputeMetricValues aggregates one property over the running instances of each metric's model,
 * and AddMetricButton_Click adds metrics through a dialog and refreshes MetricTable. The remaining
 * handlers copy text boxes, date pickers and time combo boxes into the SimulationManager or
 * SingleModelSimulationManager of _devTestEnvironment, then refresh the matching UI. Invalid text
 * input shows a message box and rewrites the box, which raises TextChanged again with the
 * replacement value.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using Aldator.Streaming.RulesEngine.DevTool.Windows;
using System.Security.Policy;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Metric Methods
        private void ComputeMetricValues()
        {
            // Each metric is first reset to "-", so it shows a dash whenever the simulation has
            // not started, its model has no instance collection, or that collection is empty.
            foreach (var metric in _trackedMetrics)
            {
                metric.Value = "-";
                if (_devTestEnvironment.SimulationManager.SimulationStatus != SimulationStatus.NotStarted && _devTestEnvironment.SimulationInstances.ContainsKey(metric.ModelName))
                {
                    var instances = _devTestEnvironment.SimulationInstances[metric.ModelName].Values;

                    // The null-conditional comparison is false for a null collection, so no
                    // aggregate is attempted on nothing.
                    if (instances?.Count > 0)
                    {
                        switch (metric.Aggregator)
                        {
                            case MetricAggregator.Average:
                                double average = instances.Select(i => Convert.ToDouble(i.Instance.InstanceProperties[metric.PropertyName].Value)).Average();
                                metric.Value = $"{average:N3}";
                                break;
                            case MetricAggregator.Sum:
                                double sum = instances.Select(i => Convert.ToDouble(i.Instance.InstanceProperties[metric.PropertyName].Value)).Sum();
                                metric.Value = $"{sum}";
                                break;
                            case MetricAggregator.Min:
                                double minimum = instances.Select(i => Convert.ToDouble(i.Instance.InstanceProperties[metric.PropertyName].Value)).Min();
                                metric.Value = $"{minimum}";
                                break;
                            case MetricAggregator.Max:
                                double maximum = instances.Select(i => Convert.ToDouble(i.Instance.InstanceProperties[metric.PropertyName].Value)).Max();
                                metric.Value = $"{maximum}";
                                break;
                            case MetricAggregator.Count:
                                double instanceCount = instances.Count;
                                metric.Value = $"{instanceCount}";
                                break;
                            // Any aggregator value without a case here aborts the whole pass,
                            // leaving later metrics at "-".
                            default:
                                throw new Exception("Not supported");
                        }
                    }
                }
            }
        }

        private void AddMetricButton_Click(object sender, RoutedEventArgs e)
        {
            AddMetric addMetricWindow = new AddMetric(_devTestEnvironment);
            SimulationMetric newMetric = null;
            // A null result leaves the tracked list unchanged; the table is refreshed either way.
            addMetricWindow.ShowDialog(out newMetric);

            if(newMetric != null)
            {
                _trackedMetrics.Add(newMetric);
            }

            MetricTable.UpdateMetrics(_trackedMetrics);
        }
        #endregion

        #region Multi Model Simulation Manager Method
        private void ResetMultiSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            // Puts the controls back into their editable pre-run state: pausing is disabled while
            // stepping and start-time and step-duration editing are enabled again.
            PauseSimulationButton.IsEnabled = false;
            StepSimulationButton.IsEnabled = true;
            StartTimePicker.IsEnabled = true;
            StartTimeCB.IsEnabled = true;
            SimulationTimeStepDurationTB.IsEnabled = true;
            _devTestEnvironment.ResetSimulation();
            RefreshMessages();
            // The environment is always reset, but the simulation manager is reset only once it
            // has left NotStarted.
            if (_devTestEnvironment.SimulationManager.SimulationStatus != SimulationStatus.NotStarted)
            {

                _devTestEnvironment.SimulationManager.ResetSimulation();
            }

            UpdateSimulationUI();
        }

        private void SimulationTimeStepDurationTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Any exception from the conversion (non-numeric, empty or out-of-range text), the
                // setter or the UI refresh is caught. The box is then set to "1000", which
                // re-enters this handler and applies 1000 ms.
                _devTestEnvironment.SimulationManager.TimeStepDurationInMilliseconds = Convert.ToInt32(SimulationTimeStepDurationTB.Text);
                UpdateSimulationUI();
            }
            catch (Exception)
            {
                MessageBox.Show("The time step duration must be a positive integer.", "Invalid time step duration");
                SimulationTimeStepDurationTB.Text = "1000";
            }
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStartDate();
        }

        private void SimulationTimeDelayBetweenIterationsTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            int delayTimeInSeconds = 0;
            // Blank or whitespace-only text means no delay (0). A negative number or other
            // unparsable text shows the message and clears the box; that clearing re-fires this
            // handler, which then stores 0.
            if(Int32.TryParse(SimulationTimeDelayBetweenIterationsTB.Text, out delayTimeInSeconds))
            {
                if(delayTimeInSeconds < 0)
                {
                    MessageBox.Show("The time to wait between steps can be left blank, be 0, or be any positive integer.", "Invalid delay value");
                    SimulationTimeDelayBetweenIterationsTB.Text = string.Empty;
                }
                else
                {
                    _devTestEnvironment.SimulationManager.DelayBetweenStepsInSeconds = delayTimeInSeconds;
                }
            }
            else
            {
                if(string.IsNullOrEmpty(SimulationTimeDelayBetweenIterationsTB.Text.Trim()))
                {
                    _devTestEnvironment.SimulationManager.DelayBetweenStepsInSeconds = 0;
                }
                else
                {
                    MessageBox.Show("The time to wait between steps can be left blank, be 0, or be any positive integer.", "Invalid delay value");
                    SimulationTimeDelayBetweenIterationsTB.Text = string.Empty;
                }
            }
        }

        private void StartTimeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStartDate();
        }

        /// <summary>
        /// Sets the start date for the simulation
        /// </summary>
        private void UpdateStartDate()
        {
            // With no date picked, StartTime is left as it was.
            if (StartTimePicker.SelectedDate.HasValue)
            {
                var date = StartTimePicker.SelectedDate.Value;
                // The combo item's text is split on ':' and used only when it gives exactly two
                // parts, read as hour and minute. For example, "14:30" on a picked date gives
                // 14:30:00 on that day, using the local offset in effect now rather than on that
                // date.
                var time = StartTimeCB.SelectedItem?.ToString().Split(':');

                if (time != null && time.Length == 2)
                {
                    var newDateTime = new DateTimeOffset(date.Year, date.Month, date.Day, int.Parse(time[0]), int.Parse(time[1]), 0, DateTimeOffset.Now.Offset);
                    _devTestEnvironment.SimulationManager.StartTime = newDateTime;
                }
                else
                {
                    // Without a usable time selection, the picked DateTime is converted as is,
                    // taking the local offset for its own date.
                    _devTestEnvironment.SimulationManager.StartTime = new DateTimeOffset(date);
                }
            }
        }

        /// <summary>
        /// Sets the end date for the simulation
        /// </summary>
        private void UpdateEndDate()
        {
            // Mirrors UpdateStartDate for the end controls: no date keeps EndTime unchanged, an
            // "H:M" selection sets that hour and minute, and otherwise the picked DateTime is
            // used.
            if (EndTimePicker.SelectedDate.HasValue)
            {
                var date = EndTimePicker.SelectedDate.Value;
                var time = EndTimeCB.SelectedItem?.ToString().Split(':');

                if (time != null && time.Length == 2)
                {
                    var newDateTime = new DateTimeOffset(date.Year, date.Month, date.Day, int.Parse(time[0]), int.Parse(time[1]), 0, DateTimeOffset.Now.Offset);
                    _devTestEnvironment.SimulationManager.EndTime = newDateTime;
                }
                else
                {
                    _devTestEnvironment.SimulationManager.EndTime = new DateTimeOffset(date);
                }
            }
        }
        #endregion

        #region Single Model Simulation Manager Methods
        private void ClearInstanceButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the environment's instances, then refreshes the shared simulation UI rather
            // than the single-model labels.
            _devTestEnvironment.ClearInstances();
            UpdateSimulationUI();
        }

        private void SingleModelStartTimePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSingleModelSimulationDate();
        }

        private void SingleModelStartTimeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSingleModelSimulationDate();
        }

        /// <summary>
        /// The null checks skip the refresh of any label whose field is not yet set. Both labels
        /// show strings produced by the single-model manager.
        /// </summary>
        private void UpdateSingleModelSimulationUI()
        {
            if (SimulationCurrentTimeTB != null)
            {
                SimulationCurrentTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetCurrentTimeAsString();
            }

            if (SimulationNextTimeTB != null)
            {
                SimulationNextTimeTB.Content = _devTestEnvironment.SingleModelSimulationManager.GetNextTimeAsString();
            }
        }

        private void SimulationIncrementTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Applies the same rule as the multi-model step box, but to the single-model
                // manager: on any failure, "1000" is written back and this handler runs again with
                // it.
                _devTestEnvironment.SingleModelSimulationManager.TimeStepDurationInMilliseconds = Convert.ToInt32(SimulationIncrementTB.Text);
                UpdateSingleModelSimulationUI();
            }
            catch (Exception)
            {
                MessageBox.Show("The time step duration must be a positive integer.", "Invalid time step duration");
                SimulationIncrementTB.Text = "1000";
            }
        }
        #endregion

        /// <summary>
        /// Start and end changes go through separate updaters, so editing one bound leaves the
        /// other unchanged.
        /// </summary>
        private void EndTimePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEndDate();
        }

        private void EndTimeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEndDate();
        }
    }
}
