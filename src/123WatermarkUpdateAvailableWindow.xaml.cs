/*
 * Shows an update notice bound to the given notification; its download button logs an analytics
 * event, then opens the button's Tag address with a referral and escaped app version query
 * appended.
 */
using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for the update notification window
/// </summary>
public partial class UpdateNotificationWindow : Window
{
    public UpdateNotificationWindow(Watermark.Models.UpdateNotification notification)
    {
        InitializeComponent();
        DataContext = notification;
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag must be set on the button, since a null Tag throws here.
        var tag = ((Button) sender).Tag.ToString();
        Analytics.Current.Client.TrackEvent(nameof(downloadButton),
            null,
            null);
        // "?" is appended straight after the Tag text.
        FileHelper.OpenFile(
            string.Format(
                "{0}?ref=appupdate&appver={1}",
                tag, Uri.EscapeUriString(AppInfo.AppProductVersion)));
    }
}
