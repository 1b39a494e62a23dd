/*
 * Shows the installed and latest tool versions and lets the user open the installer download.
 * SetVersions must be called to fill the labels and decide whether the Download button is visible;
 * it is visible only when the installed version is older. Both the hyperlink and the Download
 * button pass an address to Process.Start, and Cancel closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    public partial class UpdateWindow : Window
    {
        // URL to the actual installer used to update
        private string urlToMSI = "https://downloads.example/pkg/AldaTor.RulesEngineDevTool.msi";

        public UpdateWindow()
        {
            InitializeComponent();
        }

        public void SetVersions(Version installedVersion, Version latestVersion)
        {
            InstalledVersionLabel.Content = "Installed version: " + installedVersion.ToString();
            LatestVersionLabel.Content = "Latest version: " + latestVersion.ToString();
            // Version compares component by component, so an equal or newer installed version
            // hides the Download button.
            if(installedVersion < latestVersion)
            {
                StatusText.Text = "A newer version of the tool is available";
                CancelButton.Content = "Close";
                DownloadButton.Visibility = Visibility.Visible;
            }
            else
            {
                StatusText.Text = "You are using the most recent version available.";
                CancelButton.Content = "Close";
                DownloadButton.Visibility = Visibility.Hidden;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops it from routing any further.
            e.Handled = true;
        }

        private void Download_Button_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(urlToMSI));
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
