/*
 * Takes two entries, submits them to WatermarkService.TryProcessDocument, and on a true result
 * logs them, keeps the dialog open and reselects both boxes; on false it shows a message naming
 * AppInfo.AppName and closes. Both buy controls share one path that records an analytics event and
 * opens the purchase URL.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using log4net;
using Microsoft.ApplicationInsights;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        FirstInputBox.Focus();
    }

    private void PasteButton_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Forms.Clipboard.ContainsText())
        {
            string clipboardText = System.Windows.Forms.Clipboard.GetText();
            // Fills only the second box, trimmed; without clipboard text it stays unchanged.
            SecondInputBox.Text = clipboardText.Trim();
        }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        string firstText = FirstInputBox.Text;
        // Only the second entry is trimmed; the first goes to the service and the log as typed.
        string secondText = SecondInputBox.Text.Trim();
        if (WatermarkService.TryProcessDocument(firstText, secondText))
        {
            MainApplication.Logger.Warn(string.Format(Module1.ap<string>(3379084171u), firstText, secondText));
            FirstInputBox.SelectAll();
            SecondInputBox.SelectAll();
            System.Windows.MessageBox.Show(ResourceStrings.LocalizedText086, ResourceStrings.LocalizedText093, MessageBoxButton.OK, MessageBoxImage.Hand);
            // Returning here keeps the dialog open with focus on the second box for another
            // attempt.
            SecondInputBox.Focus();
            return;
        }
        System.Windows.MessageBox.Show(string.Format(ResourceStrings.LocalizedText087, AppInfo.AppName), ResourceStrings.LocalizedText093, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        Close();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPurchasePage();
    }

    private void BuyLink_Click(object sender, RoutedEventArgs e)
    {
        OpenPurchasePage();
    }

    private void OpenPurchasePage()
    {
        Analytics._L8E7IgFsufJs60yQbbuy66aoGSC._H9s7q7R4RHViIwbEQBZjX9HzqFD.TrackEvent(Module1.ap<string>(3905538861u), null, null);
        _s7Ij9UfSXl9Db9HyrnWiAFAIB9S.OpenFile(AppInfo.AppLinkAppPurchaseUrl);
    }
}
