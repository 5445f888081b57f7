/*
 * Holds the state of one running instance of the app: the current watermark session, its file
 * path, a dirty flag and the window title built from both, plus the image processor, the update
 * checker and the list of templates. The full constructor sets up the logger, processor and a
 * delayed update check, then starts an empty session and scans the templates folder. Each time
 * CurrentSession is replaced, the new session is subscribed to, so any change to it sets
 * SessionDirty and, except for profile changes, raises PreviewRequestEvent. LoadSession,
 * SaveSession and SaveSessionAs read and write sessions through SessionSerialiser. ApplyTemplate
 * swaps in a template's layers but keeps the user's text and barcode content.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using log4net;
using Watermark.Lib;
using Watermark.Properties;
using Watermark.Processing;
using Watermark.UploadProviders;

namespace Watermark.Models
{
    /// <summary>
    /// Represents the current user session.
    /// </summary>
    public class WApp : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Creates a new app with an empty session.
        /// </summary>
        public WApp()
        {
            // Goes through the CurrentSession setter, so the change handler is attached and
            // SessionDirty starts false. With this constructor, Logger, Processor,
            // UpdateCheckService and Templates are left null.
            CurrentSession = new Session();
        }

        /// <summary>
        ///     Initialise WApp with references to required managers and helpers.
        /// </summary>
        /// <param name="logger">Logger reference.</param>
        /// <param name="defaultPreviewImage"></param>
        /// <param name="defaultEncoder"></param>
        public WApp(ILog logger, Image defaultPreviewImage, Guid defaultEncoder)
        {
            logger.Info("Initialising App.");

            // Logger has to be set before ScanForTemplates runs below, because that method logs
            // each template through this field. The same logger is also shared statically with
            // every upload provider.
            Logger = logger;
            UploadProvider.SharedLogger = Logger;
            // Uses one worker per logical processor and falls back to one if ProcessorCount
            // reports zero or less. For example, a count of 8 gives 8 workers.
            Processor = new Processor(logger, defaultPreviewImage,
                Environment.ProcessorCount > 0 ? Environment.ProcessorCount : 1, defaultEncoder);

            logger.Info($"Image Processor initialised with {Processor.NumberOfWorkers} worker(s).");

            UpdateCheckService = new UpdateCheckService(logger, AppUpdateUrl);
            // The first update check is scheduled 0 to 119 seconds from now, since Random.Next
            // excludes its upper bound. The generator is seeded from the tick count, so separate
            // launches usually pick different delays.
            UpdateCheckService.ScheduleNextCheck(DateTime.Now.AddSeconds(new Random(Environment.TickCount).Next(0, 120)),
                true);

            // The fresh session is in place before templates are scanned. Environment variables in
            // the configured templates folder are expanded, so a setting such as
            // %APPDATA%\Templates resolves to the current user's folder.
            NewSession();
            ScanForTemplates(Environment.ExpandEnvironmentVariables(Settings.Default.TemplatesLocation));
        }

        #endregion


        public static string PubV1 => @"MIHTMIGkBgcqhkjOPQIBMIGYAgEBMCAGByqGSM49AQECFQDpXkpfc3BZ3GDfx62Vs9gTlRViDzAsBBTpXkpfc3BZ3GDfx62Vs9gTlRViDAQUelVrba5TW3tR7SxNfap6C1xV84AEKQSxmbE7mzTvwTl+ZLrrBazCZf8jeK3WcYt8fBlh8JkbhCRDdyFSyeCtAhUA6V5KX3NwWdxg31mR1FApQJ5g/AkCAQEDKgAE0e30qSV3GLKLPBd6a4jvXg1nWznC2y4JvL21h3mmICtZ5WUaKBCeOg==";

        #region App strings

        /// <summary>
        /// Application Name.
        /// </summary>
        public static string AppName => "123 Watermark";
        /// <summary>
        /// Application Version.
        /// </summary>
        public static string AppVersion => "Version: " + Application.ProductVersion + AppBuildString;
        
        /// <summary>
        /// Application Product Version.
        /// </summary>
        public static string AppProductVersion => Application.ProductVersion;

        /// <summary>
        /// Application Build String.
        /// </summary>
        public static string AppBuildString=> " Debug";
        /// <summary>
        /// Application URL.
        /// </summary>
        public static string AppLinkUrl => "https://www.imagestamp.example/";
        /// <summary>
        /// Application Support URL.
        /// </summary>
        public static string AppLinkSupportUrl => "https://support.imagestamp.example/support/tickets/new";
        /// <summary>
        /// Application User Guide URL.
        /// </summary>
        public static string AppLinkUserGuideUrl => "https://support.imagestamp.example/support/home";
        /// <summary>
        /// Application App Purchase URL.
        /// </summary>
        public static string AppLinkAppPurchaseUrl => "https://www.imagestamp.example/?ref=apppurchase";

        /// <summary>
        /// Application remote update check file URL.
        /// </summary>
        public static string AppUpdateUrl => "https://www.imagestamp.example/update.json";
        public static string AppPkrlUrl => "https://www.imagestamp.example/pkrl.txt";

        /// <summary>
        /// Application Welcome Page.
        /// </summary>
        public static string AppWelcomeUrl
            => "https://support.imagestamp.example/support/solutions/articles/9000037185--getting-started";

        /// <summary>
        /// Full set of opensource software used and licenced under this app.
        /// </summary>
        public static string LicencedSoftware => @"BouncyCastle
BouncyCastle.Crypto.dll
DropNet
Extended.Wpf.Toolkit
ExifTool
FontAwesome.WPF
Google.Apis
Google.Apis.Auth
Google.Apis.Core
Google.Apis.Drive.v2
log4net
MetadataExtractor
Microsoft.ApplicationInsights
Microsoft.ApplicationInsights.Log4NetAppender
Microsoft.Bcl
Microsoft.Bcl.Async
Microsoft.Bcl.Build
Microsoft.Diagnostics.Tracing.EventSource.Redist
Microsoft.Graph.Core
Microsoft.Net.Http
Microsoft.OneDriveSDK
Newtonsoft.Json
RestSharp
SharpZipLib
WpfAnimatedGif
WPFThemes.DarkBlend
XmpCore
Zlib.Portable.Signed
ZXing.Net";

        /// <summary>
        /// Copyright string.
        /// </summary>
        public static string Copyright => $"Copyright © {AppName} {DateTime.Now.Year}";

        #endregion
        /// <summary>
        /// Manages update checks.
        /// </summary>
        public IUpdateCheckService UpdateCheckService { get; protected set; }

        #region Public Properties

        /// <summary>
        /// Reference to the processor being used to perform preview and file processing.
        /// </summary>
        public IProcessor Processor
        {
            get { return _processor; }
            protected set
            {
                // Uses object.Equals, so assigning an equal processor raises no change
                // notification.
                if (Equals(value, _processor)) return;
                _processor = value;
                OnPropertyChanged("Processor");
            }
        }

        /// <summary>
        ///     Path to the current session file.
        /// </summary>
        public string CurrentSessionPath
        {
            get { return _currentSessionPath; }
            protected set
            {
                if (value != _currentSessionPath)
                {
                    _currentSessionPath = value;
                    OnPropertyChanged("CurrentSessionPath");
                }

                // The title is rebuilt even when the path has not changed. A null path shows the
                // localized new-file name instead of a path.
                UpdateAppTitle();
            }
        }

        /// <summary>
        ///     Current Session object holding current settings.
        /// </summary>
        public Session CurrentSession
        {
            get { return _currentSession; }
            protected set
            {
                // Assigning the same session again returns here, so no second handler is attached
                // and the dirty flag keeps its value.
                if (Equals(value, _currentSession)) return;
                _currentSession = value;
                OnPropertyChanged("CurrentSession");

                // Monitors the current session for changes and sets dirty bit
                CurrentSession.PropertyChanged += (sender, args) =>
                {
                    // In this setter CurrentSession already returns the incoming session, so this
                    // handler belongs to the new session. Any change it reports marks the session
                    // as needing a save.
                    SessionDirty = true;
                    // Profile changes still mark the session dirty but do not trigger a preview,
                    // so editing upload profiles never re-renders the images.
                    if (args.PropertyName != "Profiles") OnPreviewRequested();
                };

                // Cleared after the handler is attached, so a newly assigned session, whether new,
                // loaded or replaced, always starts clean.
                SessionDirty = false;
            }
        }

        /// <summary>
        ///     Application Title.
        /// </summary>
        public string AppTitle
        {
            get { return _appTitle; }
            protected set
            {
                if (value == _appTitle) return;
                _appTitle = value;
                OnPropertyChanged("AppTitle");
            }
        }

        /// <summary>
        ///     Flag to determine if there have been changes and the settings need to be saved.
        /// </summary>
        public bool SessionDirty
        {
            get { return _sessionDirty; }
            set
            {
                // Changing the flag also rebuilds the title, so the trailing asterisk appears and
                // disappears along with it.
                if (value == _sessionDirty) return;
                _sessionDirty = value;
                OnPropertyChanged("SessionDirty");
                UpdateAppTitle();
            }
        }


        /// <summary>
        ///     A list of all enabled upload providers.
        /// </summary>
        public List<UploadProvider> UploadProviders
        {
            // Builds a new list on every read from the static provider registry, keeping only
            // enabled providers sorted by ProviderName. Adding to or removing from the returned
            // list does not change the registry.
            get { return UploadProvider.Providers.Where(p => p.Enabled).OrderBy(p => p.ProviderName).ToList(); }
        }

        /// <summary>
        /// List of available templates.
        /// </summary>
        public List<Template> Templates { get; set; }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised when properties on a class instance change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the layers of pending images need to be re-applied.
        /// </summary>
        public event EventHandler PreviewRequestEvent;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Creates a new session with the current settings.
        /// </summary>
        public void NewSession()
        {
            var newSession = new Session();

            CurrentSession = newSession;
            // The version is stamped after the assignment, so the change goes through the handler
            // that the CurrentSession setter just attached.
            CurrentSession.ApplicationVersion = Application.ProductVersion;
            // A null path makes the title show the new-file name.
            CurrentSessionPath = null;
            // Clears the flag again in case the version stamp above was reported as a change and
            // marked the new session dirty.
            SessionDirty = false;
        }


        /// <summary>
        ///     Loads and sets the current session.
        /// </summary>
        /// <param name="path"></param>
        public void LoadSession(string path)
        {
            // Throws a plain Exception when IsFileAvailable reports the path as unusable, before
            // any state is changed.
            if (!path.IsFileAvailable()) throw new Exception($"File '{path}' not found!");

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var sessionSerialiser = new SessionSerialiser();
                // Assigning the deserialised session attaches the change handler and clears
                // SessionDirty. The path is set next, so the title shows the loaded file.
                CurrentSession = sessionSerialiser.Deserialise(stream);
                CurrentSessionPath = path;
            }

            // Runs after the stream is closed and the loaded session is current, calling
            // RefreshProviders on each of its profiles. The changes that raises are no user edit,
            // so the loaded session still starts clean.
            foreach (var profile in CurrentSession.Profiles)
                profile.RefreshProviders();
            SessionDirty = false;
        }

        /// <summary>
        ///     Saves the current session to disk.
        /// </summary>
        public void SaveSession()
        {
            // Writes back to the path the session was loaded from or last saved to.
            SaveSessionAs(CurrentSessionPath);
        }

        /// <summary>
        ///     Saves the current session to disk.
        /// </summary>
        public void SaveSessionAs(string path)
        {
            // Checked before the file is opened, so a missing session never creates or truncates a
            // file.
            if (CurrentSession == null) throw new Exception("Current Session is Null!");


            // FileMode.Create replaces an existing file or creates a new one.
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var sessionSerialiser = new SessionSerialiser();
                sessionSerialiser.Serialise(CurrentSession, stream);
            }

            // The path and flag are updated only after the stream is closed, so if serialisation
            // throws, the title and dirty state stay as they were.
            CurrentSessionPath = path;
            SessionDirty = false;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Raises a PropertyChanged event for databinding purposes.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied to a local so that the null check and the call use the same
            // set of handlers, even if a subscriber is removed in between.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises a PreviewRequested event to run the preview.
        /// </summary>
        protected virtual void OnPreviewRequested()
        {
            var handler = PreviewRequestEvent;
            // Raised for every session change other than Profiles. With no subscribers nothing
            // happens.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Backing fields for the notifying properties above. Set them only through those
        /// properties, so that change events and the title stay in step.
        /// </summary>
        private string _appTitle;
        private Session _currentSession;
        private string _currentSessionPath;
        private IProcessor _processor;
        private bool _sessionDirty;

        /// <summary>
        /// Logger instance.
        /// </summary>
        protected ILog Logger;


        protected void UpdateAppTitle()
        {
            // For a path C:\Jobs\shop.ses with unsaved changes, the title is the app name, " - ",
            // the path and a trailing "*". With no path, Strings.NewFilename takes the place of
            // the path.
            AppTitle = AppName + " - " + (CurrentSessionPath ?? I8n.Strings.NewFilename) +
                       (SessionDirty ? "*" : string.Empty);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds Templates from a folder of saved sessions, each paired with a preview image. A
        /// failure reading the folder or the filter setting is logged and leaves the list empty. A
        /// failure on one file is logged and skips only that file.
        /// </summary>
        private void ScanForTemplates(string templatesLocation)
        {
            try
            {
                if (Templates == null)
                    Templates = new List<Template>();

                Templates.Clear();

                // SessionFileFilter has the dialog-filter form "Description|Pattern", and its
                // second part becomes the search pattern. For example, "Sessions|*.ses" gives
                // "*.ses". A filter with no "|" throws here and is caught by the outer handler.
                var templateFileExtension = Settings.Default.SessionFileFilter.Split(new[] {'|'},
                    StringSplitOptions.RemoveEmptyEntries)[1];
                var templateFiles = Directory.GetFiles(templatesLocation,
                    templateFileExtension);

                var sessionSerialiser = new SessionSerialiser();

                foreach (var file in templateFiles)
                {
                    try
                    {
                        Logger.Info($"Loading template: '{file}'.");
                        var fi = new FileInfo(file);
                        // Swaps the file's extension for .png in the full path, so
                        // C:\T\tpl_Portrait.ses looks for C:\T\tpl_Portrait.png. A template
                        // without that image is skipped.
                        var templateImagePath =
                            fi.FullName.Remove(fi.FullName.Length - fi.Extension.Length, fi.Extension.Length) + ".png";
                        if (!File.Exists(templateImagePath))
                            throw new FileNotFoundException($"Template image not found: '{templateImagePath}.");

                        // The display name is the second "_"-separated part of the file name once
                        // the extension is removed. "tpl_Portrait.ses" gives "Portrait" and
                        // "a_b_c.ses" gives "b". A name with no underscore throws, and the file is
                        // skipped.
                        var templateName = fi.Name.Replace(fi.Extension, string.Empty).Split(new[] {'_'},
                            StringSplitOptions.RemoveEmptyEntries)[1];
                        Session session = null;
                        // Opened read-only with shared read access, so templates in a read-only
                        // folder, or ones already open for reading elsewhere, can still be loaded.
                        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            session = sessionSerialiser.Deserialise(stream);
                        }

                        Templates.Add(new Template
                        {
                            Session = session,
                            TemplateImagePath = templateImagePath,
                            TemplateName = templateName
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Exception loading template: '{file}'.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Scan for Templates Exception.", ex);
            }
        }

        #endregion

        /// <summary>
        /// Replaces the current session's layers with copies of the template's layers. Text and
        /// barcode content the user already entered is carried over into matching template layers.
        /// Does nothing when there is no current session.
        /// </summary>
        internal void ApplyTemplate(Template template)
        {
            if (CurrentSession == null) return;

            string barcodeContent = null;
            string textWatermarkContent = null;

            // Check for existing barcode and text content and preserve it in the next session.
            foreach (var layer in CurrentSession.Layers)
            {
                // When several layers carry text, the last one in layer order wins. Barcode
                // content works the same way.
                if (!string.IsNullOrEmpty(layer.TextWatermarkText))
                    textWatermarkContent = layer.TextWatermarkText;

                if (!string.IsNullOrEmpty(layer.BarcodeContent))
                    barcodeContent = layer.BarcodeContent;
            }

            // Existing layers are removed before the template's layers are copied in, so the
            // session ends up with exactly the template's layer list.
            CurrentSession.Layers.Clear();

            foreach (var layer in template.Session.Layers)
            {
                // Clone gives the copy its own colour wrappers, so editing it leaves the template
                // layer as it is.
                var clone = layer.Clone();

                // Preserved content only replaces content the template layer already has. A
                // template layer with barcode text gets the user's barcode, while one with no
                // barcode stays empty.
                if (!string.IsNullOrEmpty(barcodeContent) && !string.IsNullOrEmpty(clone.BarcodeContent))
                    clone.BarcodeContent = barcodeContent;

                // For example, a template text layer reading "Sample" becomes the user's earlier
                // text. A template image layer with no text is left without text.
                if (!string.IsNullOrEmpty(textWatermarkContent) && !string.IsNullOrEmpty(clone.TextWatermarkText))
                    clone.TextWatermarkText = textWatermarkContent;

                CurrentSession.Layers.Add(clone);
            }
        }
    }
}
