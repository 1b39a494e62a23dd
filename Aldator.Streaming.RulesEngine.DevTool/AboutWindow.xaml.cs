/*
 * Backs a small window whose version label callers can set after construction, whose button closes
 * it, and whose hyperlink opens its target through the operating system's process launcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        public void SetVersion(string version)
        {
            // A null or empty version leaves the label showing whatever text the XAML defines.
            if (!String.IsNullOrEmpty(version))
            {
                VersionLabel.Content = "Version: " + version;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
