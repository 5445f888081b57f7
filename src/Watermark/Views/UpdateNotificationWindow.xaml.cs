/*
 * Shows an update notice bound to the given notification, and when its button is clicked, records
 * a telemetry event and opens the link held in the button's Tag, adding query parameters that name
 * the referrer and carry the escaped app version.
 */
using System.Windows;
using System.Windows.Controls;
using Watermark.Lib;
using Watermark.Models;
using Image = System.Windows.Controls.Image;

namespace Watermark.Views
{
    /// <summary>
    ///     Interaction logic for UpdateNotificationWindow.xaml
    /// </summary>
    public partial class UpdateNotificationWindow : Window
    {
        public UpdateNotificationWindow(UpdateNotification notification)
        {
            InitializeComponent();

            DataContext = notification;
        }

        private void btnGoToUpdate_Click(object sender, RoutedEventArgs e)
        {
            var url = ((Button) sender).Tag.ToString();
            Telemetry.Instance.Client.TrackEvent("Link_UpdateNotification");
            // For example, with a Tag of "U" and version "V", the opened address is
            // "U?ref=appupdate&appver=V", so the Tag is expected to have no query string of its
            // own.
            Extensions.OpenAsLink(url + "?ref=appupdate&appver=" + System.Uri.EscapeUriString(WApp.AppProductVersion));
        }
    }
}
