/*
 * Runs the WPF application's startup and shutdown. Startup computes and creates the folders,
 * passes the log file path to log4net, then gets the logger that every later step writes to. It
 * then migrates saved settings, routes error logs to telemetry, widens folder rights when running
 * as admin, and applies the saved or system culture to the thread and to WPF elements. On exit it
 * saves settings, reports how long the app ran, and flushes telemetry.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Log4NetAppender;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Watermark.Lib;
using Watermark.Models;
using Watermark.Properties;
using Logger=log4net.Repository.Hierarchy.Logger;

namespace Watermark
{
    public partial class App: Application
    {
        /// <summary>
        /// Startup time, used at exit to compute the runtime metric.
        /// </summary>
        private DateTime _appStarted;
        public static string Dir_UserSessions { get; private set; }
        public static string Dir_AppData { get; private set; }
        public static string Dir_AppPath { get; private set; }
        public static string App_Logfile_Name { get; private set; }
        public static string App_Logfile_Path { get; private set; }
        /// <summary>
        /// UserCulture
        /// </summary>
        public static CultureInfo UserCulture
        {
            // Each read builds a new CultureInfo from the stored locale name. Each write saves
            // settings at once.
            get { return new CultureInfo(Settings.Default.UserLocale); }
            set
            {
                Settings.Default.UserLocale = value.Name;
                SaveUserSettings();
            }
        }
        /// <summary>
        /// SupportedCultures
        /// </summary>
        public static IList<CultureInfo> SupportedCultures { get; private set; }
        public static ILog Logger { get; private set; }
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                _appStarted = DateTime.Now;

                // The folders must be set before the log path can be built from Dir_AppData and
                // published as a log4net global property.
                InitialiseApplicationDirectories();
                GlobalContext.Properties["ApplicationLogPath"] = App_Logfile_Path;
                // Every later step logs through Logger, so it must be set first. If anything above
                // throws, Logger stays null.
                Logger = LogManager.GetLogger("App");
                Logger.Info("Application startup.");

                AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

                MigrateUserSettings();
                InitialiseTelemetry(Logger);
                Telemetry.Instance.Client.TrackMetric("App_Launch", 1);
                CheckPermissions();
                InstallCultures();
                LoadUserCulture();
            }
            finally
            {
                // Telemetry is flushed even when startup throws. In that case base.OnStartup is
                // never reached.
                Telemetry.Instance.Client.Flush();
            }
            base.OnStartup(e);
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            try
            {
                // A failed save is caught and logged here, so the runtime metric and the flush
                // still happen.
                try { SaveUserSettings();}
                catch(Exception ex){Logger.Error("Shutdown: Save user settings exception.", ex);}

                // Runtime in seconds. For example, a start at 10:00:00 and an exit at 10:02:30
                // give 150.
                Telemetry.Instance.Client.TrackMetric("App_Runtime_Seconds", DateTime.Now.Subtract(_appStarted).TotalSeconds);
                Logger.Info("Application shutdown.");
            }
            finally
            {
                Telemetry.Instance.Client.Flush();
            }
        }
        private static void CheckPermissions()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Only an administrator changes the rights. The World SID (Everyone) gets full control
            // of Dir_AppData.
            var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (isAdmin)
            {
                Logger.Info("Priciple is admin, setting permissions on application folders.");
                SetAccessControlFor(new SecurityIdentifier(WellKnownSidType.WorldSid, null), Dir_AppData, isAdmin);
            }
        }
        public static void SaveUserSettings()
        {
            Exception exception = null;
            // Up to three save attempts, returning on the first success. After three failures, the
            // last exception is logged inside a wrapper.
            for (int i = 0; i < 3; i++)
            {
                try { Settings.Default.Save(); }
                catch (Exception e) { exception = e; continue; }
                return;
            }
            Logger.Error(new Exception("User settings could not be saved!", exception));
        }
        private static void MigrateUserSettings()
        {
            try
            {
                // The flag is cleared and saved after Upgrade, so values from the previous version
                // are copied only once.
                if (Settings.Default.SettingsUpgradeRequired)
                {
                    Logger.Info("Migrating user settings...");
                    Settings.Default.Upgrade();
                    Settings.Default.SettingsUpgradeRequired = false;
                    SaveUserSettings();
                }
            }
            catch (Exception ex) { Logger.Error("User settings migration failure!", ex); }
        }
        private static void InitialiseTelemetry(ILog logger)
        {
            var telemetry = Telemetry.Instance;
            Logger.Info("Telemetry is " + (telemetry.TelemetryEnabled ? "enabled" : "disabled") + ".");
            var appender = new ApplicationInsightsAppender();
            // Only Error and higher levels reach telemetry.
            appender.Threshold = Level.Error;
            appender.Layout = new PatternLayout("%message%newline");
            // Reflection sets the appender's private telemetryClient field so it uses the shared
            // client. If that field is missing, the appender is never added and only an error is
            // logged.
            var telemetryField = appender.GetType().GetField("telemetryClient", BindingFlags.Instance | BindingFlags.NonPublic);
            if (telemetryField != null)
            {
                telemetryField.SetValue(appender, telemetry.Client);
                ((Logger)logger.Logger).AddAppender(appender);
            }
            else logger.Error("Could not assign telemetry client to the log4net appender!");
        }
        private static void InitialiseApplicationDirectories()
        {
            // Application folder is the entry assembly's folder. Sessions go under the user's
            // Documents folder, and shared data goes under CommonApplicationData.
            Dir_AppPath = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            Dir_UserSessions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), WApp.AppName);
            Dir_AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), WApp.AppName);

            if (!Directory.Exists(Dir_UserSessions)) Directory.CreateDirectory(Dir_UserSessions);
            if (!Directory.Exists(Dir_AppData)) Directory.CreateDirectory(Dir_AppData);

            App_Logfile_Name = WApp.AppName + ".log";
            App_Logfile_Path = Path.Combine(Dir_AppData, App_Logfile_Name);
        }
        private static bool SetAccessControlFor(SecurityIdentifier sid, string path, bool isAdmin)
        {
            try
            {
                // The SID is turned into an account name so it can be compared with existing
                // rules, which are read as NTAccount.
                var ntAccountReference = sid.Translate(typeof(NTAccount));
                var info = new DirectoryInfo(path);
                var rule = new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow);

                var security = info.GetAccessControl();
                // Explicit and inherited rules are both checked. An exact match returns true
                // without writing anything.
                var aceList = security.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule rec in aceList)
                    if (rec.IdentityReference.Value == ntAccountReference.Value &&
                        rec.FileSystemRights == rule.FileSystemRights &&
                        rec.InheritanceFlags == rule.InheritanceFlags &&
                        rec.PropagationFlags == rule.PropagationFlags &&
                        rec.AccessControlType == rule.AccessControlType) return true;

                // The new rule is only persisted once SetAccessControl writes the updated security
                // back to the folder.
                security.AddAccessRule(rule);
                info.SetAccessControl(security);
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged only when isAdmin is true. Either way the result is false.
                if (isAdmin) Logger.Error("Set Access Control failed for '" + sid.Value + "' on '" + path + "'.", e);
            }
            return false;
        }
        private static void LoadUserCulture()
        {
            Logger.Info("Setting User Culture.");
            // The system culture is stored only while no locale is, so a chosen language stays.
            if (string.IsNullOrEmpty(Settings.Default.UserLocale))
                UserCulture = CultureInfo.CurrentCulture;
            // The user culture is applied to both formatting and resource lookup on the UI thread.
            Thread.CurrentThread.CurrentCulture = UserCulture;
            Thread.CurrentThread.CurrentUICulture = UserCulture;

            // Makes every FrameworkElement default its Language to the user culture instead of
            // WPF's en-US default, so bound values format with that culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(UserCulture.IetfLanguageTag)));
            Logger.Info("User Culture set to " + UserCulture.Name + ".");
        }
        private static void InstallCultures()
        {
            Logger.Debug("Installing Cultures.");
            // The list is left empty here.
            SupportedCultures = new List<CultureInfo>();
        }
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exception = unhandledExceptionEventArgs.ExceptionObject as Exception;
            // Exception objects that are not Exception are ignored. Flushing pushes the error to
            // telemetry before the process ends.
            if (exception == null) return;
            Logger.Error("Unhandled Exception", exception);
            Telemetry.Instance.Client.Flush();
        }
    }
}
