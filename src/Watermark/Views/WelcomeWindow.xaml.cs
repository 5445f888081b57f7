/*
 * Shows the welcome page. Once content renders, the embedded browser is silenced through
 * reflection and pointed at the welcome URL, while the white wait panel covers it until the
 * Navigated event swaps their visibility. Clicking the link logs a telemetry event and opens the
 * URL, and closing the window saves user settings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Watermark.Models;
using Watermark.Lib;
using System.Reflection;

namespace Watermark.Views
{
	/// <summary>
	/// Interaction logic for WelcomeWindow.xaml
	/// </summary>
	public partial class WelcomeWindow : Window
	{
		WApp _app;

		public WelcomeWindow()
		{
			InitializeComponent();
		}

		public WelcomeWindow(WApp app)
			: this()
		{
			_app = app;

			this.Title = String.Format(I8n.Strings.WelcomeTitle, WApp.AppName);
		}

		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);

			// Silent is set before Navigate so the first page load already runs with script errors
			// suppressed.
			TrySetSuppressScriptErrors(webBrowser1, true);
			webBrowser1.Navigate(WApp.AppWelcomeUrl);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			App.SaveUserSettings();
		}

		void webBrowser1_Navigated(object sender, NavigationEventArgs e)
		{
			gPleaseWait.Visibility = Visibility.Hidden;
			webBrowser1.Visibility = Visibility.Visible;
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Lib.Telemetry.Instance.Client.TrackEvent("Link_WelcomeLink");

			lnkAppLink.Text.OpenAsLink();
		}

		private void TrySetSuppressScriptErrors(WebBrowser webBrowser, bool value)
		{
			try
			{
				// Reads the control's private COM field. If it is absent or not yet created, the
				// method returns unchanged, and any reflection failure is only logged.
				FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
				if (fiComWebBrowser == null) return;

				object objComWebBrowser = fiComWebBrowser.GetValue(webBrowser);
				if (objComWebBrowser == null) return;
				objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { value });
			}
			catch (Exception exc)
			{
				App.Logger.Error("Welcome Browser Script Suppresion failure.", exc);
			}
		}
	}
}
