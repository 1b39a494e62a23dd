using System.Windows;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// The first dialog of the tool: ShowDialog returns true for a new model and false for
    /// opening a model file (null when the dialog is closed).
    /// </summary>
    public partial class WelcomeScreen : Window
    {
        /// <summary>
        /// Builds the dialog.
        /// </summary>
        public WelcomeScreen()
        {
            InitializeComponent();
        }

        private void NewModelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OpenModelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
