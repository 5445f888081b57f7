/*
 * Loads a welcome page behind a white overlay, reveals it once navigation completes, logs an event
 * before opening the homepage link, and reports closing to the application.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

public partial class ProfileDialog : Window
{
    private AppInfo appInfo;


    public ProfileDialog()
    {
        this.InitializeComponent();
    }


    public ProfileDialog(AppInfo info)
        : this()
    {
        appInfo = info;
        Title = string.Format(ResourceStrings.LocalizedText123, AppInfo.AppName);
        // Navigation finishes later, and Browser_Navigated then reveals the page.
        Browser.Navigate(AppInfo.AppWelcomeUrl);
    }


    private void Window_Closing(object e, CancelEventArgs @as)
    {
        MainApplication.HandleProfileDialogClosing();
    }


    private void Browser_Navigated(object e, NavigationEventArgs @as)
    {
        // LoadingGrid covers the browser's row, so it must be hidden as well as the browser being
        // shown.
        LoadingGrid.Visibility = System.Windows.Visibility.Hidden;
        Browser.Visibility = System.Windows.Visibility.Visible;
    }


    private void Hyperlink_Click(object e, RoutedEventArgs @as)
    {
        Analytics.Instance.Client.TrackEvent("VisitHomepage", default(IDictionary<string, string>), default(IDictionary<string, double>));
        // Opens the text the link's run displays, so changing that text changes the target.
        FileLauncher.OpenFile(LinkRun.Text);
    }
}
