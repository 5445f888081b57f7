/*
 * Runs the WPF application's startup and shutdown. On startup it creates a per-user and a shared
 * data folder, gets the log4net logger, hooks unhandled exceptions, migrates settings, routes
 * error-level logging to Application Insights, applies the saved culture, sends a start metric
 * and, for administrators, widens access to the shared folder. On exit it saves settings and
 * reports how long the app was open. Order matters: the folder paths and the LogFolder property
 * are set before the logger is obtained, and Logger is assigned before any step that logs. The
 * static properties are shared state set here once and read elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Microsoft.ApplicationInsights.Log4NetAppender;
using Watermark.Properties;
using log4net;
using log4net.Core;
using log4net.Layout;
using HierarchyLogger = log4net.Repository.Hierarchy.Logger;

public partial class MainApplication : Application
{
    /// <summary>
    /// Set at startup and subtracted from the exit time to give the open duration in seconds.
    /// </summary>
    DateTime startTime;

    public static string UserDataFolder { get; private set; }

    public static string CommonDataFolder { get; private set; }

    public static string AppDirectory { get; private set; }

    public static string LogFileName { get; private set; }

    public static string LogFolder { get; private set; }

    public static CultureInfo UserCulture
    {
        // Builds a new CultureInfo from the stored name on every read, so an empty stored name
        // gives the invariant culture; LoadLanguage fills an empty name first.
        get => new CultureInfo(Settings.Default.UserLocale);
        set
        {
            // Saves right away, so a culture change survives even if OnExit never runs.
            Settings.Default.UserLocale = value.Name;
            PersistSettings();
        }
    }

    public static IList<CultureInfo> SupportedCultures { get; private set; }

    public static ILog Logger { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Ends the process with exit code -2 before any folder, logger or telemetry work when
            // a debugger is attached.
            if (Debugger.IsAttached)
                Environment.Exit(-2);

            startTime = DateTime.Now;

            InitializeFolders();
            // Published as a log4net global property before the first logger is obtained, so the
            // logging configuration can read it.
            GlobalContext.Properties["LogFolder"] = LogFolder;

            Logger = LogManager.GetLogger("Watermark.App");
            Logger.Info("All your privacy are belong to us.");

            // Subscribed only after Logger is assigned, because the handler writes to it.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            UpgradeSettings();
            AttachTelemetryAppender(Logger);

            LoadSupportedCultures();
            LoadLanguage();

            Analytics.Instance.Client.TrackMetric("WmStarted", 1d, null);
            GrantSharedDataAccess();
        }
        finally
        {
            // Flushes in finally, so queued telemetry is sent even when a startup step throws; the
            // exception still propagates and base.OnStartup is skipped.
            Analytics.Instance.Client.Flush();
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);

        try
        {
            try
            {
                PersistSettings();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to reset settings", ex);
            }

            Analytics.Instance.Client.TrackMetric("WmOpenSeconds",
                                                  (DateTime.Now - startTime).TotalSeconds);
            Logger.Info("All clear");
        }
        finally
        {
            Analytics.Instance.Client.Flush();
        }
    }

    static void GrantSharedDataAccess()
    {
        // Administrator role is tested from the current Windows identity; everyone else skips the
        // permission change.
        var isAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                              .IsInRole(WindowsBuiltInRole.Administrator);

        if (isAdministrator)
        {
            Logger.Info("Applying extra privileges to shared data directory");

            // WorldSid is the Everyone group, so every account gets full control of the shared
            // folder, inherited by its subfolders and files.
            GrantAccess(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        CommonDataFolder,
                        isAdministrator);
        }
    }

    /// <summary>
    /// Tries Save up to three times with no pause, returning on the first success; after three
    /// failures it logs one error wrapping the last exception and does not throw.
    /// </summary>
    public static void PersistSettings()
    {
        Exception error = null;

        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Settings.Default.Save();
                return;
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        Logger.Error(new Exception("Failed to save settings", error));
    }

    static void UpgradeSettings()
    {
        try
        {
            // The flag is cleared and saved after Upgrade, so migration from earlier settings runs
            // once; any failure is logged and startup continues.
            if (Settings.Default.SettingsUpgradeRequired)
            {
                Logger.Info("Migrating configuration");
                Settings.Default.Upgrade();
                Settings.Default.SettingsUpgradeRequired = false;
                PersistSettings();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to upgrade config", ex);
        }
    }

    static void AttachTelemetryAppender(ILog log)
    {
        var analytics = Analytics.Instance;
        Logger.Info(string.Format("Telemetry is {0}", analytics.IsEnabled ? "enabled" : "disabled"));

        // Only events at Error level or higher reach telemetry, and the layout sends just the
        // message text.
        var appender = new ApplicationInsightsAppender();
        appender.Threshold = Level.Error;
        appender.Layout = new PatternLayout("%message%newline");

        // The appender's client is stored in a non-public instance field, set here by reflection
        // so it shares the app's Analytics client; if the field is not found, no appender is
        // attached.
        var clientField = appender.GetType().GetField("_H9s7q7R4RHViIwbEQBZjX9HzqFD", BindingFlags.Instance | BindingFlags.NonPublic);
        if (clientField == null)
        {
            log.Error("Failed to attach telemetry client to log appender");
            return;
        }

        // The cast assumes the ILog wraps a log4net hierarchy Logger; the appender is added to
        // this logger only.
        clientField.SetValue(appender, analytics.Client);
        ((HierarchyLogger)((ILoggerWrapper)log).Logger).AddAppender(appender);
    }

    static void InitializeFolders()
    {
        AppDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
        // Personal is the user's Documents folder, so user data is kept under Documents\AppName.
        UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppInfo.AppName);
        CommonDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppInfo.AppName);

        if (!Directory.Exists(UserDataFolder))
            Directory.CreateDirectory(UserDataFolder);

        if (!Directory.Exists(CommonDataFolder))
            Directory.CreateDirectory(CommonDataFolder);

        LogFileName = string.Format("{0}.log", AppInfo.AppName);
        // Despite its name, LogFolder holds the full path of the log file, for example
        // CommonDataFolder\AppName.log.
        LogFolder = Path.Combine(CommonDataFolder, LogFileName);
    }

    /// <summary>
    /// Returns true when a matching rule already exists or was added and saved, and false when any
    /// step throws.
    /// </summary>
    static bool GrantAccess(SecurityIdentifier identity, string path, bool logErrors)
    {
        try
        {
            // Existing rules are read as NTAccount names, so the SID is translated to compare by
            // name.
            var account = identity.Translate(typeof(NTAccount));
            var directory = new DirectoryInfo(path);
            var accessRule = new FileSystemAccessRule(identity,
                                                      FileSystemRights.FullControl,
                                                      InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.None,
                                                      AccessControlType.Allow);

            var security = directory.GetAccessControl();
            foreach (FileSystemAccessRule existingRule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                if (existingRule.IdentityReference.Value != account.Value)
                    continue;

                // A rule for the same account with other rights or flags does not count as a
                // match, so the new rule is still added.
                if (existingRule.FileSystemRights == accessRule.FileSystemRights &&
                    existingRule.InheritanceFlags == accessRule.InheritanceFlags &&
                    existingRule.PropagationFlags == accessRule.PropagationFlags &&
                    existingRule.AccessControlType == accessRule.AccessControlType)
                {
                    return true;
                }
            }

            security.AddAccessRule(accessRule);
            directory.SetAccessControl(security);

            return true;
        }
        catch (Exception ex)
        {
            if (logErrors)
            {
                Logger.Error(string.Format("Failed to update permissions for {0} on {1}", identity.Value, path), ex);
            }
        }

        return false;
    }

    static void LoadLanguage()
    {
        Logger.Info("Loading app language");

        if (string.IsNullOrEmpty(Settings.Default.UserLocale))
        {
            UserCulture = CultureInfo.CurrentCulture;
        }
        Thread.CurrentThread.CurrentCulture = UserCulture;
        Thread.CurrentThread.CurrentUICulture = UserCulture;

        // Sets the default WPF Language for every FrameworkElement; this metadata can be
        // overridden only once per type, so it must run only once per process.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                                                           new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(UserCulture.IetfLanguageTag)));

        Logger.Info(string.Format("Current app language is: {0}", UserCulture.Name));
    }

    static void LoadSupportedCultures()
    {
        Logger.Debug("Parsing app languages");
        // The list is created empty and nothing is added to it here.
        SupportedCultures = new List<CultureInfo>();
    }

    static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Non-Exception objects thrown from other languages are ignored.
        var exception = e.ExceptionObject as Exception;
        if (exception == null)
            return;

        Logger.Error("All hope is lost. All these multiverses ... for nothing.", exception);
        // Flushes at once so the error is sent before the process ends.
        Analytics.Instance.Client.Flush();
    }
}
