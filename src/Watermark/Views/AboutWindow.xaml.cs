using System;
using System.ComponentModel;
using System.Windows;
using log4net;
using Watermark.I8n;
using Watermark.Lib;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            lblLicensee.Content = LicenceManager.GetLicencee();
            lblSerialNo.Content = LicenceManager.GetSerialNo();
        }

        private void btnCopyLog_Click(object sender, RoutedEventArgs e)
        {
            if (!System.IO.File.Exists(App.App_Logfile_Path))
            {
                MessageBox.Show(Strings.PromptLogfileNotFound, Strings.PromptTitleCopyLogFile,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The copy overwrites any earlier copy on the desktop. A missing log is reported by
            // the check above; a copy that fails, for example on a read-only earlier copy, is
            // shown and logged.
            try
            {
                System.IO.File.Copy(App.App_Logfile_Path, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), App.App_Logfile_Name), true);
            }
            catch (Exception ex)
            {
                this.DisplayException(ex);
                return;
            }
            MessageBox.Show(string.Format(Strings.PromptLogFileCopied, Models.WApp.AppName, App.App_Logfile_Name), Strings.PromptTitleCopyLogFile,
                MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Settings are saved whenever the About window closes, however it is dismissed.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            App.SaveUserSettings();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.Instance.Client.TrackEvent("Link_Website_About");
            lnkUri.Text.OpenAsLink();
        }
    }
}
