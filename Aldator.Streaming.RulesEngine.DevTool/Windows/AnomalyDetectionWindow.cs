/*
 * Provides a WPF dialog for configuring spike and trend anomaly detection on one property of a
 * RulesEngineModel. A constructor copies the model and property name, fills both alert-provider
 * combo boxes, and then loads the controls from an existing definition or from fixed defaults.
 * While the dialog is open, check box handlers enable or disable the controls that belong to each
 * action. OK builds a PropertyAnomalyDetectionDefinition from the controls, validates it, and
 * stores it in _result. The ShowDialog(out) overload passes that stored definition to the caller
 * only when the dialog returns true and at least one detection kind is enabled.
 */
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using Aldator.Streaming.RulesEngine.DevTool.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// Interaction logic for AnomalyDetectionWindow.xaml
    /// </summary>
    public partial class AnomalyDetectionWindow : Window
    {
        /// <summary>
        /// Model that supplies the alert providers and the existing definitions; it is set only by
        /// the two parameterised constructors.
        /// </summary>
        private RulesEngineModel _model;
        /// <summary>
        /// Name of the property being configured; it is used in default event list names and copied
        /// into the built definition.
        /// </summary>
        private string _propertyName;
        /// <summary>
        /// Definition built by the last OK click; it is null until then and also when validation
        /// fails.
        /// </summary>
        private PropertyAnomalyDetectionDefinition _result;

        /// <summary>
        /// Designer constructor: it builds the XAML tree only, so the model and property name stay
        /// unset and no controls are populated.
        /// </summary>
        public AnomalyDetectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks up any stored definition for propertyName in the model and shows it, or shows
        /// defaults when none is found.
        /// </summary>
        public AnomalyDetectionWindow(string propertyName, RulesEngineModel model)
        {
            this._model = model;
            this._propertyName = propertyName;
            this.InitializeComponent();
            // The combo boxes are filled before the panel is populated, so the selection by
            // provider name in PopulateAnomalyDetectionPanel has items to match.
            UIHelpers.PopulateAlertProviderDefinitionComboBox(this.SpikeAlertersComboBox, model);
            UIHelpers.PopulateAlertProviderDefinitionComboBox(this.TrendAlertersComboBox, model);
            PopulateAnomalyDetectionPanel(propertyName);
        }

        /// <summary>
        /// Starts from a definition the caller already holds instead of searching the model. A
        /// non-null definition's own PropertyName overrides the propertyName argument.
        /// </summary>
        public AnomalyDetectionWindow(PropertyAnomalyDetectionDefinition currentDefinition, string propertyName, RulesEngineModel model)
        {
            this._model = model;
            this._propertyName = currentDefinition == null? propertyName : currentDefinition.PropertyName;
            InitializeComponent();
            UIHelpers.PopulateAlertProviderDefinitionComboBox(this.SpikeAlertersComboBox, model);
            UIHelpers.PopulateAlertProviderDefinitionComboBox(this.TrendAlertersComboBox, model);
            PopulateAnomalyDetectionPanel(currentDefinition);
        }

        /// <summary>
        /// Wraps the base modal ShowDialog. newDefinition is null on cancel, on close without OK,
        /// and when the user confirms an all-off definition. A true result with a null definition
        /// therefore tells the caller that detection was switched off.
        /// </summary>
        public bool? ShowDialog(out PropertyAnomalyDetectionDefinition newDefinition)
        {
            var result = base.ShowDialog();
            newDefinition = null;
            if ((result == true) && _result != null)
            {
                if (_result.SpikeDetectionEnabled || _result.TrendDetectionEnabled)
                {
                    newDefinition = _result;
                }
            }
            return result;
        }

        /// <summary>
        /// Handles ticking the spike alert box. Alerts need a configured provider, so with none in
        /// the model the box is unticked again, which also raises the Unchecked handler.
        /// </summary>
        private void AnomalyAlertCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (this._model.AlertProviders.Count == 0)
            {
                MessageBox.Show("In order to send alerts, you must pick an existing Alert Provider configuration. You currently have no defined provider. \n\nPlease define a configuration in the Alert Providers section.", "Missing alert provider");
                this.SpikeAlertCheckBox.IsChecked = false;
            }
            else
            {
                this.SpikeAlertersComboBox.IsEnabled = true;
                this.SpikeAlertSeverityTextBox.IsEnabled = true;
            }
        }

        private void SpikeAlertCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.SpikeAlertersComboBox.IsEnabled = false;
            this.SpikeAlertSeverityTextBox.IsEnabled = false;
        }

        /// <summary>
        /// Handles the spike event box: the event list name can be edited only while events are
        /// requested.
        /// </summary>
        private void AnomalyEventCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.SpikeEventListTextBox.IsEnabled = true;
        }

        private void AnomalyEventCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.SpikeEventListTextBox.IsEnabled = false;
        }

        private void SpikeDetectionCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.SetVisibilityOnAnomalyDetectionControls(true);
        }

        private void SpikeDetectionCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.SetVisibilityOnAnomalyDetectionControls(false);
        }

        /// <summary>
        /// The parameter controls IsEnabled, not Visibility, for the data-point field and the spike
        /// action grid.
        /// </summary>
        private void SetVisibilityOnAnomalyDetectionControls(bool visibility)
        {
            DataPointsLabel.IsEnabled = visibility;
            DataPointsTextBox.IsEnabled = visibility;
            ActionsIfSpikeDetectedGrid.IsEnabled = visibility;
        }

        /// <summary>
        /// A null definition falls through to the defaults. Otherwise every control is loaded from
        /// the definition, and empty or non-positive stored values are replaced by the same
        /// defaults the defaults method uses.
        /// </summary>
        private void PopulateAnomalyDetectionPanel(PropertyAnomalyDetectionDefinition definition)
        {
            if (definition != null)
            {
                // The stored provider is selected by name only if the model still has a provider
                // with that name. Otherwise the first entry is selected, which covers a provider
                // that was renamed or removed.
                if (_model.AlertProviders.Any(p => p.Name == definition.SpikeAlertProviderName))
                {
                    SpikeAlertersComboBox.SelectedItem = definition.SpikeAlertProviderName;
                }
                else
                {
                    SpikeAlertersComboBox.SelectedIndex = 0;
                }
                if (_model.AlertProviders.Any(p => p.Name == definition.TrendAlertProviderName))
                {
                    TrendAlertersComboBox.SelectedItem = definition.TrendAlertProviderName;
                }
                else
                {
                    TrendAlertersComboBox.SelectedIndex = 0;
                }
                DataPointsTextBox.Text = definition.Size.ToString();
                // Each action box is ticked when its stored name is non-empty, so "has an event
                // list name" and "has a provider name" are what mark an action as enabled.
                SpikeEventCheckBox.IsChecked = !String.IsNullOrEmpty(definition.SpikeEventListName);
                SpikeAlertCheckBox.IsChecked = !String.IsNullOrEmpty(definition.SpikeAlertProviderName);
                SpikeAlertSeverityTextBox.Text = definition.SpikeSeverity;
                // If no list name is stored, a name is suggested from the property. For property
                // "Temp" the suggestion is "SpikeEvents-Temp", the name used in the help example.
                SpikeEventListTextBox.Text = String.IsNullOrEmpty(definition.SpikeEventListName) ? "SpikeEvents-" + _propertyName : definition.SpikeEventListName;
                TrendEventCheckBox.IsChecked = !String.IsNullOrEmpty(definition.TrendEventListName);
                TrendAlertCheckBox.IsChecked = !String.IsNullOrEmpty(definition.TrendAlertProviderName);
                TrendAlertSeverityTextBox.Text = definition.TrendSeverity;
                TrendEventListTextBox.Text = String.IsNullOrEmpty(definition.TrendEventListName) ? "TrendEvents-" + _propertyName : definition.TrendEventListName;
                // A threshold of 0 or less counts as unset and falls back to 5, shown as "5%".
                TrendSensitivitySlider.Value = (definition.TrendDetectionThreshold > 0) ? definition.TrendDetectionThreshold : 5.0;
                TrendSensitivitySliderValue.Text = TrendSensitivitySlider.Value.ToString() + "%";
                TrendTimeFrameTB.Text = definition.TrendDetectionTimeFrameInSeconds.ToString();
                // A throttling value of 0 or less falls back to 30. The label then reads "Every 30
                // seconds", while a value of 1 or less reads "Every second".
                ThrottlingSlider.Value = (definition.TrendThrottlingFrequency > 0) ? definition.TrendThrottlingFrequency : 30.0;
                if (ThrottlingSlider.Value > 1) ThrottlingSliderValue.Text = "Every " + ThrottlingSlider.Value.ToString() + " seconds";
                else ThrottlingSliderValue.Text = "Every second";
            }
            else PopulateAnomalyDetectionPanelWithDefaults();
        }

        /// <summary>
        /// Searches the model for the first definition with a matching property name. If there is
        /// none, FirstOrDefault returns null and the overload shows the defaults.
        /// </summary>
        private void PopulateAnomalyDetectionPanel(string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName))
            {
                var currentDefinition = _model.PropertyAnomalyDetectionDefinitions.FirstOrDefault(d => d.PropertyName == propertyName);
                PopulateAnomalyDetectionPanel(currentDefinition);
            }
            else PopulateAnomalyDetectionPanelWithDefaults();
        }

        /// <summary>
        /// Resets the spike controls, the sliders and the suggested list names. The defaults are 50
        /// data points, 5% sensitivity and 30 seconds throttling.
        /// </summary>
        private void PopulateAnomalyDetectionPanelWithDefaults()
        {
            SpikeAlertersComboBox.SelectedIndex = 0;
            TrendAlertersComboBox.SelectedIndex = 0;
            DataPointsTextBox.Text = "50";
            SpikeEventCheckBox.IsChecked = false;
            SpikeAlertCheckBox.IsChecked = false;
            SpikeAlertSeverityTextBox.Text = string.Empty;
            TrendSensitivitySlider.Value = 5.0;
            SpikeEventListTextBox.Text = "SpikeEvents-" + _propertyName;
            TrendEventListTextBox.Text = "TrendEvents-" + _propertyName;
            ThrottlingSlider.Value = 30;
        }

        /// <summary>
        /// Reads and validates the controls in a fixed order and stops at the first problem with a
        /// message and a null result. The (bool) casts rely on the check boxes never being in the
        /// indeterminate null state.
        /// </summary>
        private PropertyAnomalyDetectionDefinition CreateNewAnomalyDetectionCollectionFromUI()
        {
            PropertyAnomalyDetectionDefinition definition = new PropertyAnomalyDetectionDefinition();

            // Check this before SelectedItem.ToString() is read below, which needs a selection
            // when the alert box is ticked.
            if ((bool)SpikeAlertCheckBox.IsChecked && SpikeAlertersComboBox.SelectedItem == null)
            {
                MessageBox.Show("Since you chose to send an alert, you need to pick an existing alert provider before you can save your changes.", "Error");
                return null;
            }
            definition.SpikeAlertProviderName = (bool)SpikeAlertCheckBox.IsChecked ? SpikeAlertersComboBox.SelectedItem.ToString() : null;
            // Names are trimmed, and an unticked action is stored as a null name. This null is
            // what PopulateAnomalyDetectionPanel later reads back as unticked.
            definition.SpikeEventListName = (bool)SpikeEventCheckBox.IsChecked ? SpikeEventListTextBox.Text.Trim() : null;
            var severityText = SpikeAlertSeverityTextBox.Text.Trim();
            if ((bool)SpikeAlertCheckBox.IsChecked && String.IsNullOrEmpty(severityText))
            {
                MessageBox.Show("Since you chose to send an alert in case of spikes, the severity field cannot be empty. \n\nNote: Please make sure you use a severity that your alert provider supports.", "Missing severity");
                return null;
            }
            // Severity is kept only for a ticked alert; otherwise an empty string is stored.
            definition.SpikeSeverity = (bool)SpikeAlertCheckBox.IsChecked ? severityText : string.Empty;
            definition.TrendAlertProviderName = (bool)TrendAlertCheckBox.IsChecked ? TrendAlertersComboBox.SelectedItem.ToString() : null;
            definition.TrendEventListName = (bool)TrendEventCheckBox.IsChecked ? TrendEventListTextBox.Text.Trim() : null;
            var trendSeverityText = TrendAlertSeverityTextBox.Text.Trim();
            if (((bool)TrendAlertCheckBox.IsChecked) && (String.IsNullOrEmpty(trendSeverityText)))
            {
                MessageBox.Show("Since you chose to send an alert in case of trend changes, the severity field cannot be empty. \n\nNote: Please make sure you use a severity that your alert provider supports.", "Missing severity");
                return null;
            }
            definition.TrendSeverity = (bool)TrendAlertCheckBox.IsChecked ? trendSeverityText : string.Empty;
            // TryParse overwrites the initial 10, so the value only matters as a placeholder. "50"
            // is accepted as Size 50, while "9", "abc" or "" all fail and show the message.
            int trendMinimumElementsForTrendDetection = 10;
            if (int.TryParse(DataPointsTextBox.Text, out trendMinimumElementsForTrendDetection) && (trendMinimumElementsForTrendDetection >= 10))
            {
                definition.Size = trendMinimumElementsForTrendDetection;
            }
            else
            {
                MessageBox.Show("The number of data points for spike detection needs to be a whole number greater or equal to 10. For trend detection, we recommend at least 50 data points.", "Error");
                return null;
            }
            // The enabled flags come from whether either action box is ticked, not from a separate
            // detection switch. A kind with neither alert nor event ticked is stored as disabled.
            definition.TrendDetectionEnabled = (bool)TrendAlertCheckBox.IsChecked || (bool)TrendEventCheckBox.IsChecked;
            definition.SpikeDetectionEnabled = (bool)SpikeAlertCheckBox.IsChecked || (bool)SpikeEventCheckBox.IsChecked;
            definition.PropertyName = _propertyName;
            // Trend settings are read only when trend detection is enabled; otherwise the fixed
            // slider defaults 30 and 5 are stored.
            if (definition.TrendDetectionEnabled)
            {
                definition.TrendDetectionThreshold = TrendSensitivitySlider.Value;
                definition.TrendThrottlingFrequency = ThrottlingSlider.Value;
                try
                {
                    // Convert.ToInt32 throws on non-numeric or out-of-range text, and a parsed 0
                    // is turned into a throw. Both cases end in the same message and a null
                    // result.
                    definition.TrendDetectionTimeFrameInSeconds = Convert.ToInt32(TrendTimeFrameTB.Text);
                    if (definition.TrendDetectionTimeFrameInSeconds == 0) throw new Exception();
                }
                catch (Exception _)
                {
                    MessageBox.Show("The time interval for trend detection must be expressed as an integer number greater than 0.", "Trend detection invalid setting");
                    return null;
                }
            }
            else
            {
                definition.TrendThrottlingFrequency = 30.0;
                definition.TrendDetectionThreshold = 5.0;
            }
            // A definition with no action box ticked is returned as is, and OkButton_Click asks
            // before accepting it.
            return definition;
        }

        /// <summary>
        /// Opens a modal help window that explains how severity strings differ between alert
        /// providers.
        /// </summary>
        private void SeverityHelpButton_Click(object sender, RoutedEventArgs e)
        {
            var help = new List<TextParagraph>
            {
                new TextParagraph { Text = "The severity field indicates the level of severity for a given alert. Each alert provider system uses different values to express severity. Please refer to the sections below to find the appropriate severity string to enter for the desired behavior using your provider of choice."},
                new TextParagraph { Title = "Splunk On-Call", Text = "According to the Splunk On-Call documentation, the following values are acceptable: <BR>  - \"CRITICAL\": Triggers an incident, <BR>  - \"WARNING\": May trigger an incident, depending on your Splunk settings, <BR>  - \"INFO\": Creates a timeline event but does not trigger an incident" },
                new TextParagraph { Title = "PagerDuty", Text = "According to the PagerDuty documentation, supported values for severity are: <BR>  - \"critical\",<BR>  - \"error\",<BR>  - \"warning\",<BR>  -  \"info\"" },
                new TextParagraph { Title = "Slack", Text = "Slack does not enforce specific values for severity. Feel free to use any wording to express severity. This will be displayed the alert message shown in your Slack channel." }
            };

            var helpWindow = new HelpWindow(550, 555, "Severity", "Alert provider settings", help);
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// Opens a modal help window that shows how a rule can count spike events stored in an
        /// event list.
        /// </summary>
        private void AnomalyEventListHelpButton_Click(object sender, RoutedEventArgs e)
        {
            var help = new List<TextParagraph>
            {
                new TextParagraph { Text = "When you select to add an event to an event list, the system will automatically create an event list to track your property spikes over time."},
                new TextParagraph { Text = "Every time a spike is detected, a new event with the timestamp of the spike will be added to the event list. You can then use aggregators and other functions from within your rules to track events or take specific actions."},
                new TextParagraph { Title = "Example", Text = "For instance, you could decide that a single isolated spike is acceptable but that you should trigger an alert if more than 2 occur within 1 minute. To accomplish that, after you selected to add events to a collection named \"SpikeEvents-Temp\", you could create a rule like this:"},
                new TextParagraph { Text = @"IF LAST_COUNT_EVENTS(""SpikeEvents-Temp"", ""PT1M"") > 2 THEN SEND_ALERT(""AlertProvider1"", ""CRITICAL"", ""Multiple spikes"", ""..."")", Style = TextStyle.Code }
            };

            var helpWindow = new HelpWindow(385, 950, "Event lists", "Leverage spike detection results in rules", help);
            helpWindow.ShowDialog();
        }

        private void TrendEventCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.TrendEventListTextBox.IsEnabled = true;
        }

        /// <summary>
        /// Mirrors the spike alert handler: with no providers in the model, the trend alert box is
        /// unticked again.
        /// </summary>
        private void TrendAlertCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (this._model.AlertProviders.Count == 0)
            {
                MessageBox.Show("In order to send alerts, you must pick an existing Alert Provider configuration. You currently have no defined provider. \n\nPlease define a configuration in the Alert Providers section.", "Missing alert provider");
                this.TrendAlertCheckBox.IsChecked = false;
            }
            else
            {
                this.TrendAlertersComboBox.IsEnabled = true;
                this.TrendAlertSeverityTextBox.IsEnabled = true;
            }
        }

        private void TrendAlertCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.TrendAlertersComboBox.IsEnabled = false;
            this.TrendAlertSeverityTextBox.IsEnabled = false;
        }

        /// <summary>
        /// ValueChanged can fire while InitializeComponent is still creating elements, before the
        /// label field is set, hence the null check.
        /// </summary>
        private void TrendSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TrendSensitivitySliderValue != null) TrendSensitivitySliderValue.Text = TrendSensitivitySlider.Value.ToString() + "%";
        }

        /// <summary>
        /// Stores the built definition even when it is null, so ShowDialog(out) never returns a
        /// definition that failed validation.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _result = this.CreateNewAnomalyDetectionCollectionFromUI();
            // On a validation failure the dialog stays open; the message has already been shown.
            if (_result == null) return;
            // When at least one detection kind is enabled, the dialog closes with true without
            // asking the user.
            if (_result.SpikeDetectionEnabled || _result.TrendDetectionEnabled)
            {
                this.DialogResult = true;
                this.Close();
                return;
            }

            // With no action ticked, the user must confirm before the dialog closes with true.
            // Answering No keeps the dialog open for more edits.
            if (MessageBox.Show("You did not pick any action, so it is effectively disabling anomaly detection for this property. \r\nDo you wish to continue?", "Did you mean to disable anomaly detection?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Closing with false makes ShowDialog(out) return false with a null definition.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void TrendEventCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.TrendEventListTextBox.IsEnabled = false;
        }

        /// <summary>
        /// Uses the same null guard and label wording as PopulateAnomalyDetectionPanel, so the text
        /// matches whether it comes from loading or from dragging the slider.
        /// </summary>
        private void ThrottlingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ThrottlingSliderValue != null)
            {
                if (ThrottlingSlider.Value > 1) ThrottlingSliderValue.Text = "Every " + ThrottlingSlider.Value.ToString() + " seconds";
                else ThrottlingSliderValue.Text = "Every second";
            }
        }
    }
}
