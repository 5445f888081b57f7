/*
 * Checks and records product registration against a remote licence service. IsValidRegData and
 * Register build the same kind of query from the key, the email and the machine name, and differ
 * in the action parameter and in how they report failure. MainWindow calls IsValidRegData at
 * startup. When Register succeeds, the register button clears MainWindow's static demo flag,
 * writes the name, key and machine name to the registration file at MainWindow.RegDataFileName,
 * and restarts the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Watermark.Models;
using System.Threading;
using System.Windows.Threading;
using Watermark.I8n;
using System.Diagnostics;
using System.Drawing.Printing;

using Watermark.Views;

using Timer = System.Threading.Timer;

using Watermark.WPF;

namespace Watermark.Views
{
    /// <summary>
    /// Interaction logic for RegisterWindow.xaml
    /// </summary>
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Puts the caret in the name field so the user can start typing at once.
            txtRegistrationName.Focus();
        }

        private void btnPaste_Click(object sender, RoutedEventArgs e)
        {
            // Only text content is taken, and it is trimmed before it fills the key box.
            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                string Code = System.Windows.Forms.Clipboard.GetText();
                txtProductKey.Text = Code.Trim();
            }
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            bool isRegistrationValid = Register(txtRegistrationName.Text.Trim(), txtProductKey.Text.Trim());

            if (isRegistrationValid)
            {
                // cleate or update regdata file
                MainWindow.IsDemoVersion = false;
                // Loading before assigning keeps any other fields already held in the registration
                // file.
                WPF.RegData Reg = WPF.RegData.Load(MainWindow.RegDataFileName);
                Reg.RegEmail = txtRegistrationName.Text;
                Reg.RegCode = txtProductKey.Text;
                Reg.RegPCName = Environment.MachineName;
                Reg.Save(MainWindow.RegDataFileName);
                // Restart starts a new instance and Exit ends this one, so the new instance's
                // ValidateRegistration reads the file just saved.
                System.Windows.Forms.Application.Restart();
                Environment.Exit(0);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Wrong registration code!");
            }
        }

        /// <summary>
        /// Returns 1 when the trimmed response contains the character "1", 2 when the request
        /// throws, and 0 otherwise. MainWindow treats both 1 and 2 as registered. For example, a
        /// response of " 1 " gives 1 and "0" gives 0.
        /// </summary>
        public static int IsValidRegData(string Email, string Code)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            // These ServicePointManager settings apply to the whole process. They enable TLS 1.0,
            // 1.1 and 1.2 for this request and for later ones.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                                     | System.Net.SecurityProtocolType.Tls11
                                                     | System.Net.SecurityProtocolType.Tls12;

            System.Net.WebClient client = new System.Net.WebClient();
            // Each value is escaped with Uri.EscapeDataString, and a null key or email is sent as
            // an empty string.
            var url = String.Format(@"https://license.example/license/check123.php?action=open&key={0}&email={1}&compname={2}", Uri.EscapeDataString(Code ?? ""), Uri.EscapeDataString(Email ?? ""), Uri.EscapeDataString(Environment.MachineName));
            try
            {
                string result = client.DownloadString(url);
                client.Dispose();
                if (result.Trim().IndexOf("1") > -1) return 1;
            }
           catch
            {
                return 2;
            }
            return 0;
            
        }
        /// <summary>
        /// Returns true only when the response contains "1". An exception is written to the console
        /// and gives false.
        /// </summary>
        public static bool Register(string Email, string Code)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                                     | System.Net.SecurityProtocolType.Tls11
                                                     | System.Net.SecurityProtocolType.Tls12;

            System.Net.WebClient client = new System.Net.WebClient();
            var url = String.Format(@"https://license.example/license/check123.php?action=register&key={0}&email={1}&compname={2}", Uri.EscapeDataString(Code ?? ""), Uri.EscapeDataString(Email ?? ""), Uri.EscapeDataString(Environment.MachineName));
            try
            {
                string result = client.DownloadString(url);
                client.Dispose();
                if (result.Trim().IndexOf("1") > -1) return true;
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// This handler and Hyperlink_Click open the same purchase page with the shell's default
        /// handler.
        /// </summary>
        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://store.payproglobal.com/checkout?products[1][id]=63040");
        }

        private void Hyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start("https://store.payproglobal.com/checkout?products[1][id]=63040");
        }

        private void OpenPurchaseLink()
        {
            // Records a telemetry event before opening the purchase link held by WApp.
            Lib.Telemetry.Instance.Client.TrackEvent("Link_RegisterFormSiteUrl", null, null);
            Lib.Extensions.OpenAsLink(WApp.AppLinkAppPurchaseUrl);
        }       
    }
}
