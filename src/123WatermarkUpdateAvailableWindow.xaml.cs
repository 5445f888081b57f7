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
        var tag = ((Button) sender).Tag.ToString();
        Analytics.Current.Client.TrackEvent(nameof(downloadButton),
            null,
            null);
        FileHelper.OpenFile(
            string.Format(
                "NORDALOR 개발 블로그에 새로 작성한 글을 소개하겠습니다\n\n{1} - ",
                tag, Uri.EscapeUriString(AppInfo.AppProductVersion)));
    }
}
