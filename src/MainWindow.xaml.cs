/*
 * Backs the main window. At construction it fills two labels from WatermarkService. It copies the
 * application log to the user's desktop on request, sends a telemetry event before opening the
 * status run's text through ShellHelper, and shuts the application down when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.ApplicationInsights;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		this.InitializeComponent();
		MainWindow.SetContent(
			this.hintLabel,
			WatermarkService.GetBrandTag());
		MainWindow.SetContent(this.detailLabel,
			WatermarkService.GetContent());
	}

	/// <summary>
	/// FileExists wraps File.Exists, so LogFolder must name a file here, not a directory. If it is
	/// absent, an error box is shown and nothing is copied.
	/// </summary>
	private void OnCopyLogClick(object sender, RoutedEventArgs e)
	{
		if (!MainWindow.FileExists(MainApplication.LogFolder))
		{
			MessageBox.Show(ResourceStrings.LocalizedText083,
				ResourceStrings.LocalizedText090,
				MessageBoxButton.OK, MessageBoxImage.Hand);
			return;
		}

		// Overwrite is true, so an earlier desktop copy with the same LogFileName is replaced.
		// Copy failures are not caught here and escape the handler.
		File.Copy(
			MainApplication.LogFolder,
			Path.Combine(
				MainWindow.GetDesktopPath(Environment.SpecialFolder.DesktopDirectory),
				MainApplication.LogFileName), true);
		MessageBox.Show(
			string.Format(ResourceStrings.LocalizedText082,
				AppInfo.AppName,
				MainApplication.LogFileName),
			ResourceStrings.LocalizedText090,
			MessageBoxButton.OK, MessageBoxImage.Asterisk);
	}

	private void OnWindowClosing(object sender, CancelEventArgs e)
	{
		MainApplication.Shutdown();
	}

	private void OnLinkClick(object sender, RoutedEventArgs e)
	{
		// The event is sent before the link is opened, with no properties or metrics.
		MainWindow.TrackEvent(Analytics.Current.Client,
			ModuleContainer.ap<string>(2799984012u), null, null);
		ShellHelper.OpenFile(
			MainWindow.GetRunText(this.statusRun));
	}

	internal static void SetContent(ContentControl self, object content)
	{
		self.Content = content;
	}

	internal static bool FileExists(string path)
	{
		return File.Exists(path);
	}

	internal static string GetDesktopPath(Environment.SpecialFolder folder)
	{
		return Environment.GetFolderPath(folder);
	}

	internal static void TrackEvent(TelemetryClient self, string eventName, IDictionary<string, string> properties,
		IDictionary<string, double> metrics)
	{
		self.TrackEvent(eventName, properties, metrics);
	}

	internal static string GetRunText(Run self)
	{
		return self.Text;
	}
}
