/*
 * Drives the main watermarking window. It builds a working session of image sources, layers and
 * output profiles, keeps the preview image in step with the selection, and hands the session to
 * the processor for batch output. The constructor sets up folders, registration state and the WApp
 * instance, subscribes to its events, seeds a default layer and profile, then reloads the most
 * recent session and the saved window geometry. Most UI handlers edit WApp.CurrentSession
 * collections directly and then fix up grid selection through SelectDefaults. Events raised by the
 * model are marshalled through Dispatch before they touch controls, and licence checks gate saving
 * and menu visibility.
 */
namespace Watermark.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Text;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Navigation;
    using System.Windows.Shapes;
    using Lib;
    using Microsoft.Win32;
    using Xceed.Wpf.Toolkit;
    using Color = System.Drawing.Color;
    using DataGrid = System.Windows.Controls.DataGrid;
    using DragEventArgs = System.Windows.DragEventArgs;
    using MenuItem = System.Windows.Controls.MenuItem;
    using MessageBox = System.Windows.MessageBox;
    using Rectangle = System.Windows.Shapes.Rectangle;
    using Size = System.Drawing.Size;
    using Button = System.Windows.Controls.Button;
    using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
    using FontStyle = System.Drawing.FontStyle;
    using Image = System.Drawing.Image;
    using ImageSource = Watermark.Models.ImageSource;
    using ValidationError = Watermark.Models.ValidationError;
    using Path = System.IO.Path;
    using SystemFonts = System.Drawing.SystemFonts;
    using LibExtensions = Watermark.Lib.Extensions;
    using Watermark.I8n;
    using Watermark.Interop;
    using Watermark.Models;
    using Watermark.Processing;
    using Watermark.Properties;
    using Watermark.UploadProviders;
    using Application = System.Windows.Application;

    public partial class MainWindow : INotifyPropertyChanged
    {
        #region Properties & Fields - Non-Public

        /// <summary>
        /// Backing field for WApp. It is assigned in the constructor, and every session, processor
        /// and update handler in this window reaches the model through it.
        /// </summary>
        private WApp _wapp;

        #endregion

        #region Public Controls

        /// <summary>
        /// Registration data that ValidateRegistration loads from RegDataFileName. Being static, it
        /// is shared by all instances and can be read without a reference to the window.
        /// </summary>
        public static WPF.RegData AppRegData;

        /// <summary>
        /// Per-user data folder under the roaming application data directory, ending in a
        /// backslash. The constructor creates it if it is missing.
        /// </summary>
        public static string DataFolder;
        public static string TmpFolder;
        public static string MagickFolder;
        /// <summary>
        /// Path of the registration file inside the data folder. The constructor builds it before
        /// ValidateRegistration reads it.
        /// </summary>
        public static string RegDataFileName;

        #endregion

        #region Constructor

        /// <summary>
        /// The order of calls matters here. ValidateRegistration needs RegDataFileName,
        /// CreateSessionDefaults needs WApp.CurrentSession, and the menu refreshes need the
        /// controls that InitializeComponent creates. LoadLastRecentFile runs only after a default
        /// session exists.
        /// </summary>
        public MainWindow()
        {
            App.Logger.Info("Initialising Main Window.");
            InitializeComponent();
            // Init Folder Locations
            RegDataFileName = string.Format("{0}\\123Watermark\\reg.dat", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Both paths are built from the roaming AppData folder with fixed backslash
            // separators.
            DataFolder = string.Format("{0}\\123Watermark\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // A failed creation is only reported in a message box, and construction carries on.
            if (!Directory.Exists(DataFolder))
            {
                try
                {
                    Directory.CreateDirectory(DataFolder);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            ValidateRegistration();
            // The default preview picture path comes from settings and is resolved against the
            // application folder. It is passed to the WApp constructor together with the logger
            // and the default encoder Guid.
            var previewBmp = LibExtensions.ImageFromFileCloned(Path.Combine(App.Dir_AppPath, Settings.Default.DefaultPreviewImage), true);
            WApp = new WApp(App.Logger, previewBmp, Settings.Default.DefaultProfileEncoder);
            // Session changes, preview requests, processing completion and preview-image updates
            // all arrive through these subscriptions. Each handler dispatches to the UI thread
            // before touching controls.
            WApp.PropertyChanged += App_PropertyChanged;
            WApp.PreviewRequestEvent += WApp_PreviewRequestEvent;
            WApp.Processor.ProcessingCompletedEvent += Processor_ProcessingCompletedEvent;
            WApp.Processor.PropertyChanged += Processor_PropertyChanged;

            // Update-check results, including manual checks started from the Help menu, come back
            // through this event.
            WApp.UpdateCheckService.UpdateNotificationEvent += UpdateCheckService_UpdateNotificationEvent;

            // The fresh session gets its default layer and profile before cultures, licensing and
            // recent files are set up.
            CreateSessionDefaults();
            InitCultures();
            InitUploadProviders();
            InitLicencing();
            RefreshRecentFiles();

            App.Logger.Info("Main Form initialised - Product version: " + WApp.AppVersion + ".");

            LoadLastRecentFile();
            RestoreGeometry();
        }

        /// <summary>
        /// Starts from demo mode and clears it only when the stored registration data passes
        /// RegisterWindow.IsValidRegData. An empty email or code skips the check entirely. Either
        /// of the two accepted return values turns demo mode off; any other value leaves it on. The
        /// result then picks the window title.
        /// </summary>
        void ValidateRegistration()
        {
            IsDemoVersion = true;
            AppRegData = WPF.RegData.Load(RegDataFileName);
            if (AppRegData.RegEmail != "" && AppRegData.RegCode != "")
            {
                var valid = RegisterWindow.IsValidRegData(
                    AppRegData.RegEmail,
                    AppRegData.RegCode);
                if (valid == 1)
                    IsDemoVersion = false;
                if (valid == 2 && AppRegData.RegEmail != null)
                    IsDemoVersion = false;
            }

            if (IsDemoVersion)
            {
                Title =
                    "123 WATERMARK 3.0 [FREE VERSION]";
            }
            else
            {
                Title =
                    "123 WATERMARK 3.0 [PRO VERSION]";
            }
        }
        
        #endregion

        #region Properties

        /// <summary>
        /// Raises PropertyChanged on assignment, so XAML bindings rooted at WApp re-resolve. These
        /// include the grids' ItemsSource and the session check boxes, and they work because the
        /// window's DataContext is the window itself.
        /// </summary>
        public WApp WApp
        {
            get => _wapp;
            set
            {
                _wapp = value;
                OnPropertyChanged(nameof(WApp));
            }
        }

        /// <summary>
        /// Preview images are pushed to the Image control only while the window is visible.
        /// </summary>
        bool Visible => Visibility == Visibility.Visible;

        /// <summary>
        /// Computed from the grid selection with no backing field. dgLayers_SelectionChanged raises
        /// its change notification, and the null-conditional operator covers access before the grid
        /// exists.
        /// </summary>
        public Layer CurrentLayer => dgLayers?.SelectedItem as Layer;

        /// <summary>
        /// Computed from the profile grid selection. dgProfiles_SelectionChanged raises its
        /// notification, so bindings on CurrentProfile refresh.
        /// </summary>
        public Profile CurrentProfile => dgProfiles?.SelectedItem as Profile;
        
        /// <summary>
        /// Null when no image-source row is selected; the preview is then requested with a null
        /// source.
        /// </summary>
        ImageSource CurrentImageSource => dgImageSources?.SelectedItem as ImageSource;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Starts as true and is set by ValidateRegistration. Being static, it is shared across
        /// instances.
        /// </summary>
        public static bool IsDemoVersion=true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every licensing event refreshes the Buy Now and Register menu items and regenerates the
        /// preview. Unlicensed starts also send the total number of unlicensed days as a telemetry
        /// metric.
        /// </summary>
        private void InitLicencing()
        {
            LicenceManager.LicencingEvent += (s, a) =>
                                             {
                                                 UpdateLicencingDialogs();
                                                 WApp_PreviewRequestEvent(s, a);
                                             };
            if (!LicenceManager.IsLicenced(null))
                Telemetry.Instance.Client.TrackMetric("Days_Unlicenced", LicenceManager.GetTotalUnlicencedDays());
            UpdateLicencingDialogs();
        }

        /// <summary>
        /// Wraps its work in Dispatch so the licensing event can call it as well as the UI thread.
        /// Both menu items are collapsed once the app is licensed and shown otherwise.
        /// </summary>
        private void UpdateLicencingDialogs()
        {
            this.Dispatch(() =>
                          {
                              bool isLic = LicenceManager.IsLicenced(null);
                              mnuEval.Visibility = isLic ? Visibility.Collapsed : Visibility.Visible;
                              mnuRegister.Visibility = isLic ? Visibility.Collapsed : Visibility.Visible;
                          });
        }

        /// <summary>
        /// Window position and size are restored from a string stored in settings.
        /// </summary>
        private void RestoreGeometry()
        {
            WindowPlacement.GeometryFromString(Settings.Default.Geometry_MainWindow, this);
        }

        /// <summary>
        /// Reacts only to PreviewImage changes and ignores them while the window is hidden. The
        /// processor's image is cloned while PreviewImageSync, the lock the processor exposes for
        /// that image, is held. The clone is converted through a GDI HBITMAP into a WPF
        /// BitmapSource, and the info text is then rebuilt for the selected source.
        /// </summary>
        private void Processor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (e.PropertyName)
            {
                case nameof(WApp.Processor.PreviewImage):
                    if (Visible)
                    {
                        lock (WApp.Processor.PreviewImageSync)
                        {
                            this.Dispatch(() =>
                                          {
                                              // Copying into a new Bitmap gives this handler its
                                              // own image, separate from later preview updates.
                                              var clone = (Image) WApp.Processor.PreviewImage.Clone();
                                              Bitmap bmp = new Bitmap(clone);
                                              clone.Dispose();
                                              // GetHbitmap allocates an unmanaged GDI bitmap
                                              // handle. DeleteObject releases it after
                                              // CreateBitmapSourceFromHBitmap has copied the
                                              // pixels; without that call every preview would keep
                                              // a GDI handle alive.
                                              IntPtr img = bmp.GetHbitmap();
                                              BitmapSource bs = Imaging.CreateBitmapSourceFromHBitmap(
                                                  img,
                                                  IntPtr.Zero,
                                                  Int32Rect.Empty,
                                                  BitmapSizeOptions.FromEmptyOptions());
                                              // Freezing makes the BitmapSource immutable and
                                              // usable across threads.
                                              bs.Freeze();
                                              Win32.DeleteObject(img);
                                              bmp.Dispose();
                                              imgPreview.Source = bs;
                                              txtPreviewInfo.Text = null;
                                              if (CurrentImageSource != null)
                                              {
                                                  switch (CurrentImageSource.ImageSourceType)
                                                  {
                                                      case ImageSourceType.File:
                                                          // A value of -1 marks a missing file, so the size
                                                          // part is left out. For example, 2,621,440 bytes /
                                                          // 1024 / 1024 = 2.5, shown as "2.5MB". The "0.#"
                                                          // format drops a zero decimal, so 3,145,728 bytes
                                                          // shows as "3MB".
                                                          double mb = -1;
                                                          var fi = new FileInfo(CurrentImageSource.SourceLocation);
                                                          if (fi.Exists)
                                                          {
                                                              mb = fi.Length / 1024d / 1024d;
                                                          }
                                                          txtPreviewInfo.Text = CurrentImageSource.SourceLocation + "\r\n" +
                                                              (mb == -1
                                                                   ? string.Empty
                                                                   : string.Format("{0:0.#}MB", mb));
                                                          break;

                                                      case ImageSourceType.Folder:
                                                          // A folder holding 1 item shows "1 Item"; one
                                                          // holding 12 items shows "12 Items".
                                                          txtPreviewInfo.Text = string.Format(
                                                              "{0}\r\n{1} Item{2}",
                                                              CurrentImageSource.SourceLocation,
                                                              CurrentImageSource.NumberOfItems,
                                                              CurrentImageSource.NumberOfItems == 1 ? string.Empty : "s");
                                                          break;

                                                      // Any other source type throws inside the dispatched
                                                      // delegate.
                                                      default:
                                                          throw new ArgumentOutOfRangeException();
                                                  }
                                              }
                                          });
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true when there is at least one error, after showing only the first one, because
        /// the loop breaks after a single message box. The sequence is enumerated twice: once by
        /// Any and again by foreach.
        /// </summary>
        bool ProcessValidationErrors(IEnumerable<ValidationError> valErrs)
        {
            if (!valErrs.Any())
                return false;
            foreach (var valErr in valErrs)
            {
                MessageBox.Show(
                    valErr.ErrorMessage,
                    Strings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                break;
            }
            return true;
        }

        /// <summary>
        /// After a batch run, and only when the session asks for it, opens the destination folder
        /// of each enabled profile. Profiles with saving to files switched off are skipped.
        /// </summary>
        void Processor_ProcessingCompletedEvent(object sender, EventArgs e)
        {
            this.Dispatch(
                () =>
                {
                    var wsession = WApp.CurrentSession;
                    if (wsession == null)
                        return;
                    if (wsession.ShowWatermarkedImagesWhenComplete)
                    {
                        foreach (var profile in wsession.Profiles)
                        {
                            if (!profile.Enabled)
                                continue;
                            if (!profile.FileSaveToFileEnabled)
                            {
                                continue;
                            }
                            OpenPathInExplorer(profile.FileDestination);
                        }
                    }
                });
        }


        /// <summary>
        /// Ignores null or empty paths and folders that do not exist. Process.Start on a directory
        /// path opens it in the shell's file browser.
        /// </summary>
        private void OpenPathInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            var di = new DirectoryInfo(path);
            if (di.Exists)
                Process.Start(di.FullName);
        }

        /// <summary>
        /// The first preview is requested once the window content has rendered, which is after the
        /// constructor has loaded any recent session.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            WApp_PreviewRequestEvent(this, e);
            InitWelcome();
        }

        /// <summary>
        /// Shows the welcome window modelessly, owned by this window, unless it is switched off in
        /// settings.
        /// </summary>
        private void InitWelcome()
        {
            if (!Settings.Default.Welcome_Enabled)
                return;
            var nfw = new WelcomeWindow(WApp) { Owner = this };
            nfw.Show();
        }

        /// <summary>
        /// The Upload Preview menu is collapsed when it holds no provider items at this point.
        /// </summary>
        private void InitUploadProviders()
        {
            if (mnuUploadPreview.Items.Count < 1)
                mnuUploadPreview.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each generated menu item's DataContext is the provider it stands for, because the menu's
        /// ItemContainerStyle binds its Header to the provider's Name.
        /// </summary>
        private void UploadPreviewClick(object sender, RoutedEventArgs e)
        {
            var provider = (IUploadProvider) ((MenuItem) sender).DataContext;
            LaunchUploadProviderBrowser(provider, false);
        }

        /// <summary>
        /// A selected profile is required. Without one, the user is told and moved to the save tab,
        /// where profiles are listed. setupMode true opens the provider setup; false uploads the
        /// current preview.
        /// </summary>
        void LaunchUploadProviderBrowser(IUploadProvider provider, bool setupMode)
        {
            var profile = CurrentProfile;
            if (profile == null)
            {
                MessageBox.Show(
                    Strings.PromptErrorSelectProfile,
                    Strings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                tcMain.SelectedItem = tiSaveWatermarkedImages;
                return;
            }
            UploadBrowserWindow uploadWindow = new UploadBrowserWindow(App.Logger, provider, profile, WApp)
                                               {
                                                   Owner = this
                                               };
            if (setupMode)
                uploadWindow.SetupProvider();
            else
                uploadWindow.UploadPreview();
        }

        /// <summary>
        /// Rebuilds the language menu from App.SupportedCultures. Each header is a resource string
        /// keyed by the culture name with hyphens turned into underscores, so "en-GB" looks up
        /// "Culture_en_GB". The item matching App.UserCulture is checked, and the menu stays hidden
        /// unless it has more than one entry.
        /// </summary>
        private void InitCultures()
        {
            if (mnuLanguage == null)
                return;
            // Remove existing items
            mnuLanguage.Items.Clear();
            // Set Culture Items
            if (App.SupportedCultures != null)
            {
                foreach (var culture in App.SupportedCultures)
                {
                    var mnuItem = new MenuItem
                                      {
                                          Header = Strings.ResourceManager.GetString("Culture_" + culture.Name.Replace("-", "_")),
                                          Tag = culture,
                                          IsChecked = App.UserCulture.Name == culture.Name,
                                          IsCheckable = false
                                      };
                    mnuItem.Click += UserCultureChange;
                    mnuLanguage.Items.Add(mnuItem);
                }
            }
            // Hide language menu if only English
            mnuLanguage.Visibility = mnuLanguage.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Stores the chosen culture and tells the user the language change needs a restart. The
        /// open UI is not reloaded.
        /// </summary>
        private void UserCultureChange(object sender, EventArgs e)
        {
            App.UserCulture = (CultureInfo) ((MenuItem) sender).Tag;
            MessageBox.Show(
                Strings.PromptRestartToChangeLanguage,
                Strings.PromptTitleRestart,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Marshals to the UI thread and reacts only when the CurrentSession property is replaced.
        /// </summary>
        void App_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.Dispatch(() =>
                          {
                              // ReSharper disable once SwitchStatementMissingSomeCases
                              switch (e.PropertyName)
                              {
                                  case nameof(WApp.CurrentSession):
                                      CurrentSessionChanged();
                                      break;
                              }
                          });
        }

        /// <summary>
        /// Regenerates the preview for the current session and the selected image source. It is
        /// queued on the window's dispatcher because it is also triggered from model and licensing
        /// events, and a worker that advances a text counter during a run must not wait for it.
        /// </summary>
        private void WApp_PreviewRequestEvent(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => WApp.Processor.GeneratePreview(WApp.CurrentSession, CurrentImageSource)));
        }

        /// <summary>
        /// When the newly current session is flagged to clear its file list on startup, its image
        /// sources are emptied straight away.
        /// </summary>
        void CurrentSessionChanged()
        {
            if (WApp.CurrentSession == null)
                return;
            if (WApp.CurrentSession.ClearFileListOnStartup)
                WApp.CurrentSession.ImageSources.Clear();
        }

        #endregion

        #region Misc

        /// <summary>
        /// Runs on Loaded. The font list keeps only families with a Regular style, wrapped as
        /// objects with a Name, which the combo box both displays and selects by. Output-format
        /// keys are tuples: Item1 is the shown description and Item2 the encoder Guid bound to the
        /// profile. Custom DPI is limited to the range 72 to 2400.
        /// </summary>
        private void InitDialogs()
        {
            // Font
            cmbFont.ItemsSource = new InstalledFontCollection()
                                      .Families
                                      .Where(f => f.IsStyleAvailable(System.Drawing.FontStyle.Regular))
                                      .Select(f => new {Name = f.Name})
                                      .ToArray();
            cmbFont.DisplayMemberPath = "Name";
            cmbFont.SelectedValuePath = "Name";
            // Format Output
            cmbOutputFormat.ItemsSource = ImageIO.SupportedEncoderImageFormats.Keys.ToArray();
            cmbOutputFormat.DisplayMemberPath = "Item1";
            cmbOutputFormat.SelectedValuePath = "Item2";
            // Min / Max
            udCustomDpi.Minimum = 72;
            udCustomDpi.Maximum = 2400;
        }

        /// <summary>
        /// Opens session files with the session filter, starting in the user sessions folder.
        /// </summary>
        OpenFileDialog FileDialog_GetOpenSession()
        {
            return new OpenFileDialog
                       {
                           Filter = Settings.Default.SessionFileFilter,
                           InitialDirectory = App.Dir_UserSessions
                       };
        }

        /// <summary>
        /// Same filter and starting folder as the open dialog, so sessions are saved where they are
        /// later looked for.
        /// </summary>
        SaveFileDialog FileDialog_GetSaveSession()
        {
            return new SaveFileDialog
                       {
                           Filter = Settings.Default.SessionFileFilter,
                           InitialDirectory = App.Dir_UserSessions
                       };
        }

        /// <summary>
        /// Lists every decodable image format, with the combined all-images entry first.
        /// </summary>
        OpenFileDialog FileDialog_GetAddFile()
        {
            return new OpenFileDialog
                       {
                           Filter = GetFilterString(ImageIO.SupportedDecoderImageFormats, false)
                       };
        }

        System.Windows.Forms.FolderBrowserDialog FileDialog_GetAddFolder()
        {
            return new System.Windows.Forms.FolderBrowserDialog();
        }

        /// <summary>
        /// Lists only encodable formats, without the combined entry. It then tries to preselect the
        /// default profile encoder by finding its description among the '|'-separated filter
        /// pieces.
        /// </summary>
        SaveFileDialog FileDialog_GetSaveImage()
        {
            var sfdImage = new SaveFileDialog
                               {
                                   Filter = GetFilterString(ImageIO.SupportedEncoderImageFormats, true)
                               };
            var defaultFormatDescription = ImageIO.EncoderGuidToFormatDescription(Settings.Default.DefaultProfileEncoder);
            // FilterIndex counts description|patterns pairs from 1, so piece 2 (the second
            // description) is pair 2.
            sfdImage.FilterIndex = Array.FindIndex(sfdImage.Filter.Split('|'), d => d == defaultFormatDescription) / 2 + 1;
            return sfdImage;
        }

        /// <summary>
        /// Builds a file-dialog filter from description|patterns pairs. For example, JPEG mapped to
        /// jpg and jpeg plus PNG mapped to png, with suppressAll false, gives
        /// "Images|*.jpg;*.jpeg;*.png|JPEG|*.jpg;*.jpeg|PNG|*.png"; the first label is the
        /// localized Images string. Each pair appends a trailing '|', and the last one is cut off
        /// before the string is returned.
        /// </summary>
        string GetFilterString(IDictionary<Tuple<string, Guid>, IEnumerable<string>> formats, bool suppressAll = false)
        {
            string str = string.Empty;
            if (!suppressAll)
                str = Strings.Images + "|" + string.Join(";", formats.Values.SelectMany(v => v.Select(vv => "*." + vv))) + "|";
            str += formats.Aggregate(
                string.Empty,
                (current, kvp) => current +
                                  kvp.Key.Item1 + "|" + string.Join(";", kvp.Value.Select(v => "*." + v)) + "|");
            // trim off trailing |
            str = str.Substring(0, str.Length - 1);
            return str;
        }

        /// <summary>
        /// Prepares a fresh session: embedded colour information is switched on, and one default
        /// layer and one default profile are appended. The defaults are no user edit, so the
        /// session stays clean.
        /// </summary>
        void CreateSessionDefaults()
        {
            WApp.CurrentSession.UseEmbeddedColourInformation = true;
            CreateDefaultLayer();
            CreateDefaultProfile();
            WApp.SessionDirty = false;
        }

        /// <summary>
        /// Profile defaults are read from application settings. RefreshProviders is called before
        /// the profile is added, so it already carries upload provider options when the grid shows
        /// it.
        /// </summary>
        void CreateDefaultProfile()
        {
            var defaultProfile = new Profile
                                     {
                                         Name = Strings.NewProfile,
                                         Enabled = true,
                                         ImageFormatOriginal =
                                             Settings.Default.DefaultProfileImageFormatOriginal,
                                         ImageFormatCustomDpi = Settings.Default.DefaultProfileImageCustomDPI,
                                         ImageFormatDpi =
                                             Settings.Default.DefaultProfileImageDPI,
                                         ImageFormatOutputQuality =
                                             Settings.Default.DefaultProfileOutputQuality,
                                         ImageFormatOutputFormat =
                                             Settings.Default.DefaultProfileEncoder,
                                         ResizeFormatWidth = Settings.Default.DefaultProfileResizeWidth,
                                         ResizeFormatHeight = Settings.Default.DefaultProfileResizeHeight,
                                         UploadEnable =
                                             Settings.Default.DefaultProfileUploadsEnabled
                                     };
            // set uploads provider options
            defaultProfile.RefreshProviders();
            WApp.CurrentSession.Profiles.Add(defaultProfile);
        }

        /// <summary>
        /// The layer position is parsed from a settings string by enum name, so a setting that does
        /// not match a LayerPosition name throws. The colour entries use nested object
        /// initializers, which set Colour on the ColourWrapper instances the Layer already holds
        /// rather than assigning new wrappers.
        /// </summary>
        void CreateDefaultLayer()
        {
            var defaultLayer = new Layer
                                   {
                                       Name = Strings.NewLayer,
                                       Enabled = true,
                                       LayerPosition =
                                           (LayerPosition) Enum.Parse(
                                               typeof(LayerPosition),
                                               Settings.Default.DefaultLayerPosition),
                                       TextFont = SystemFonts.DefaultFont.Name,
                                       TextColour =
                                       {
                                           Colour = Settings.Default.DefaultLayerTextColour
                                       },
                                       TextSizePercentageOfImage =
                                           Settings.Default.DefaultLayerTextPercentOfImage,
                                       TextSizeUnits =
                                           Settings.Default.DefaultLayerTextSizeUnits,
                                       ImageSizePercent =
                                           Settings.Default.DefaultLayerImageSizePercent,
                                       BarcodeSizePercent =
                                           Settings.Default.DefaultLayerBarcodeSizePercent,
                                       BorderColour =
                                       {
                                           Colour = Color.Black
                                       },
                                       CrossColour =
                                       {
                                           Colour = Color.Black
                                       },
                                       TextBorderColour =
                                       {
                                           Colour = Color.Black
                                       },
                                       TransparencyColour = {Colour = Color.White}
                                   };
            WApp.CurrentSession.Layers.Add(defaultLayer);
        }

        /// <summary>
        /// Selection is fixed up after loading so each grid points at a row of the loaded session.
        /// </summary>
        private void LoadSession(string target)
        {
            WApp.LoadSession(target);
            SelectDefaults();
        }

        /// <summary>
        /// Selects the first row of each grid that has rows but no selection; existing selections
        /// are left alone.
        /// </summary>
        void SelectDefaults()
        {
            if (dgLayers.HasItems && dgLayers.SelectedIndex == -1)
                dgLayers.SelectedIndex = 0;
            if (dgProfiles.HasItems && dgProfiles.SelectedIndex == -1)
                dgProfiles.SelectedIndex = 0;
            if (dgImageSources.HasItems && dgImageSources.SelectedIndex == -1)
                dgImageSources.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true only when the session was written. Unlicensed use with 21 or more
        /// unlicensed days blocks saving and offers the purchase page. With a known path and no
        /// forced Save As, the session is saved in place. Otherwise a dialog writes the file in its
        /// FileOk handler, and a cancel returns false. A successful save moves the path to the top
        /// of the recent list; any exception is shown and returns false.
        /// </summary>
        bool SaveSession(bool forceSaveAs)
        {
            try
            {
                // check trial period
                if (!LicenceManager.IsLicenced(null))
                {
                    var total = LicenceManager.GetTotalUnlicencedDays();
                    if (total >= 21)
                    {
                        if (MessageBoxResult.Yes ==
                            MessageBox.Show(
                                string.Format(Strings.PromptTrialSaveWarning, WApp.AppName),
                                Strings.Trial,
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question))
                            LibExtensions.OpenAsLink(WApp.AppLinkAppPurchaseUrl);
                        return false;
                    }
                }
                if (!string.IsNullOrEmpty(WApp.CurrentSessionPath) && !forceSaveAs)
                {
                    WApp.SaveSession();
                }
                else
                {
                    var sfdSession = FileDialog_GetSaveSession();
                    // Pre-fills the dialog with the current path, which is empty for a session
                    // that has never been saved.
                    sfdSession.FileName = WApp.CurrentSessionPath;
                    sfdSession.FileOk +=
                        (s, e) =>
                        {
                            WApp.SaveSessionAs(sfdSession.FileName);
                        };
                    if (!sfdSession.ShowDialog().GetValueOrDefault())
                        return false;
                }
                AddRecentFile(WApp.CurrentSessionPath);
                return true;
            }
            catch (Exception ex)
            {
                this.DisplayException(ex, Strings.PromptErrorOnSaveFile);
                return false;
            }
        }

        /// <summary>
        /// Keeps the recent list most-recent-first and free of duplicates: an existing entry is
        /// removed and reinserted at index 0. For example, [a, b, c] plus b gives [b, a, c].
        /// </summary>
        private void AddRecentFile(string path)
        {
            if (Settings.Default.UserRecentFiles == null)
                Settings.Default.UserRecentFiles = new StringCollection();
            if (Settings.Default.UserRecentFiles.Contains(path))
                Settings.Default.UserRecentFiles.Remove(path);
            Settings.Default.UserRecentFiles.Insert(0, path);
            RefreshRecentFiles();
        }

        /// <summary>
        /// Removes a path only if it is present, and rebuilds the menu only when something changed.
        /// </summary>
        private void RemoveRecentFile(string path)
        {
            if (Settings.Default.UserRecentFiles == null)
                return;
            if (Settings.Default.UserRecentFiles.Contains(path))
            {
                Settings.Default.UserRecentFiles.Remove(path);
                RefreshRecentFiles();
            }
        }

        /// <summary>
        /// Trims the stored list to RecentFileCount by dropping entries from the end, rebuilds the
        /// menu from settings, and saves user settings. The finally block sets the visibility of
        /// the menu and its separator even when the list is null and the method returns early.
        /// </summary>
        private void RefreshRecentFiles()
        {
            try
            {
                // Reset Recent Files
                mnuRecentFiles.Items.Clear();
                if (Settings.Default.UserRecentFiles == null)
                    return;
                // With RecentFileCount at 5 and 7 stored entries, the last two are removed.
                while (Settings.Default.UserRecentFiles.Count > Settings.Default.RecentFileCount)
                    Settings.Default.UserRecentFiles.RemoveAt(Settings.Default.UserRecentFiles.Count - 1);
                foreach (string path in Settings.Default.UserRecentFiles)
                {
                    MenuItem mnuFile = new MenuItem {Header = path, Height = mnuRecentFiles.Height};
                    mnuFile.Click += RecentFile_Click;
                    mnuRecentFiles.Items.Add(mnuFile);
                }
                App.SaveUserSettings();
            }
            finally
            {
                mnuRecentFiles.Visibility = mnuRecentFiles.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                spRecentFiles.Visibility = mnuRecentFiles.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When the file is not available, the user is offered to drop it from the recent list,
        /// with Yes as the default, and nothing is loaded. Load errors are shown and logged rather
        /// than rethrown, so a bad recent file does not abort LoadLastRecentFile in the
        /// constructor.
        /// </summary>
        private void LoadRecentFile(string target)
        {
            try
            {
                if (!target.IsFileAvailable())
                {
                    if (MessageBoxResult.Yes ==
                        MessageBox.Show(
                            string.Format(Strings.PromptRecentFileRemove, target),
                            Strings.PromptTitleFileNotFound,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            MessageBoxResult.Yes))
                        RemoveRecentFile(target);
                    return;
                }
                LoadSession(target);
            }
            catch (Exception ex)
            {
                this.DisplayException(ex, Strings.PromptErrorOnOpenFile);
                App.Logger.Error("Recent file load fail.", ex);
            }
        }

        /// <summary>
        /// Index 0 is the most recently used session.
        /// </summary>
        private void LoadLastRecentFile()
        {
            if ((Settings.Default.UserRecentFiles == null) || (Settings.Default.UserRecentFiles.Count < 1))
                return;
            LoadRecentFile(Settings.Default.UserRecentFiles[0]);
        }

        /// <summary>
        /// If the session is dirty and the user chooses to save, a failed or cancelled save stops
        /// the switch; answering No discards the changes. The menu item's header holds the full
        /// path.
        /// </summary>
        private void RecentFile_Click(object sender, RoutedEventArgs e)
        {
            if (PromptUserRequestedSaveChanges(Strings.PromptUnsavedChangeSession))
                if (!SaveSession(false))
                    return;
            var path = ((MenuItem) sender).Header.ToString();
            LoadRecentFile(path);
        }

        /// <summary>
        /// Returns false without asking when there are no unsaved changes; otherwise it returns
        /// true only if the user answers Yes.
        /// </summary>
        bool PromptUserRequestedSaveChanges(string message)
        {
            if (!WApp.SessionDirty)
                return false;
            return MessageBoxResult.Yes ==
                   MessageBox.Show(
                       message,
                       Strings.PromptTitleUnsavedChanges,
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question,
                       MessageBoxResult.Yes);
        }

        /// <summary>
        /// Several files can be picked. They are added in FileOk, after which the last source is
        /// selected only if nothing was selected before.
        /// </summary>
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            var ofdAddFile = FileDialog_GetAddFile();
            ofdAddFile.Multiselect = true;
            ofdAddFile.FileName = null;
            ofdAddFile.FileOk +=
                (s, ea) =>
                {
                    foreach (var fn in ofdAddFile.FileNames)
                    {
                        WApp.CurrentSession.AddFile(fn);
                    }
                    SelectLatestImageSource();
                };
            ofdAddFile.ShowDialog();
        }

        /// <summary>
        /// Cancel leaves the session unchanged; otherwise the chosen folder is added as a single
        /// image source.
        /// </summary>
        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlgFold = FileDialog_GetAddFolder())
            {
                dlgFold.SelectedPath = null;
                if (System.Windows.Forms.DialogResult.Cancel == dlgFold.ShowDialog())
                    return;
                WApp.CurrentSession.AddFolder(dlgFold.SelectedPath);
                SelectLatestImageSource();
            }
        }

        /// <summary>
        /// Leaves an existing selection untouched, so adding sources does not move the preview away
        /// from the row the user picked.
        /// </summary>
        void SelectLatestImageSource()
        {
            if (dgImageSources.Items.Count > 0 && dgImageSources.SelectedItem == null)
                dgImageSources.SelectedItem = dgImageSources.Items[dgImageSources.Items.Count - 1];
        }

        /// <summary>
        /// A null notification means the check failed. Versions are compared by stripping the dots
        /// and parsing the rest as integers: "3.0.2" gives 302 against 301 for "3.0.1", so an
        /// update is offered. If either string fails to parse, any difference between the strings
        /// counts as a new version. When nothing newer exists, a message appears only for
        /// non-silent checks.
        /// </summary>
        private void UpdateCheckService_UpdateNotificationEvent(object sender, UpdateNotification notification)
        {
            this.Dispatch(() =>
                          {
                              if (notification == null)
                              {
                                  MessageBox.Show(
                                      Strings.UpdateCheckError,
                                      Strings.Error,
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Error);
                                  return;
                              }
                              // check
                              bool newVersion = notification.ProductVersion != WApp.AppProductVersion;
                              int notVer;
                              int appVer;
                              if (int.TryParse(notification.ProductVersion.Replace(".", string.Empty), out notVer) &&
                                  int.TryParse(WApp.AppProductVersion.Replace(".", string.Empty), out appVer))
                                  newVersion = notVer > appVer;
                              if (!newVersion)
                              {
                                  if (!notification.Silent)
                                      MessageBox.Show(
                                          string.Format(Strings.UpdateCheckLatest, WApp.AppName),
                                          Strings.Update,
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Information);
                                  return;
                              }
                              var unw = new UpdateNotificationWindow(notification);
                              ShowDialogWithOwner(unw);
                          });
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property; callers outside a property
        /// pass the name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Records a telemetry event before opening the link with its default handler.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Telemetry.Instance.Client.TrackEvent("Link_Website");
            e.Uri.ToString().OpenAsLink();
        }

        /// <summary>
        /// Asks for confirmation. No cancels the close; Yes also calls the Windows Forms
        /// Application.Exit.
        /// </summary>
        private void wndMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show("Are you sure you you want to close this application?", "Exit", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
            {
                e.Cancel = true;
            }
            else
            {
                System.Windows.Forms.Application.Exit();
            }
            
        }

        /// <summary>
        /// Opens the purchase page in the default browser. Both the Buy Now menu item and the
        /// upgrade hyperlink use this handler.
        /// </summary>
        private void mnuEval_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://store.payproglobal.com/checkout?products[1][id]=63040");
        }
        
        /// <summary>
        /// Unsaved changes are offered a save first, and a failed or cancelled save keeps the
        /// current session. The new session then gets the default layer and profile, plus first-row
        /// selections.
        /// </summary>
        private void mnuNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PromptUserRequestedSaveChanges(Strings.PromptUnsavedChangeSession))
                    if (!SaveSession(false))
                        return;
                WApp.NewSession();
                CreateSessionDefaults();
                SelectDefaults();
            }
            catch (Exception ex)
            {
                this.DisplayException(ex, null);
            }
        }

        /// <summary>
        /// Loading and the recent-list update happen in FileOk, so cancelling the dialog changes
        /// nothing.
        /// </summary>
        private void mnuOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PromptUserRequestedSaveChanges(Strings.PromptUnsavedChangeSession))
                    if (!SaveSession(false))
                        return;
                var ofdSession = FileDialog_GetOpenSession();
                ofdSession.FileOk +=
                    (s, cea) =>
                    {
                        LoadSession(ofdSession.FileName);
                        AddRecentFile(WApp.CurrentSessionPath);
                    };
                if (!ofdSession.ShowDialog().GetValueOrDefault())
                    return;
            }
            catch (Exception ex)
            {
                this.DisplayException(ex, Strings.PromptErrorOnOpenFile);
            }
        }

        /// <summary>
        /// Writes to the known path when there is one and asks for a file only otherwise.
        /// </summary>
        private void mnuSave_Click(object sender, RoutedEventArgs e)
        {
            SaveSession(false);
        }

        /// <summary>
        /// Always asks for a file name, even when the session already has a path.
        /// </summary>
        private void mnuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveSession(true);
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void mnuUserGuid_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.Instance.Client.TrackEvent("Link_User_Guide");
            WApp.AppLinkUserGuideUrl.OpenAsLink();
        }

        private void mnuContactSupport_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.Instance.Client.TrackEvent("Link_Support");
            WApp.AppLinkSupportUrl.OpenAsLink();
        }

        /// <summary>
        /// Schedules an immediate update check; the outcome arrives through
        /// UpdateNotificationEvent.
        /// </summary>
        private void mnuCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            WApp.UpdateCheckService.ScheduleNextCheck(DateTime.Now, false);
        }

        private void mnuRegister_Click(object sender, RoutedEventArgs e)
        {
            ShowDialogWithOwner(new RegisterWindow());
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            ShowDialogWithOwner(new AboutWindow());
        }

        /// <summary>
        /// Combo-box sources and numeric limits are filled once the XAML controls have loaded.
        /// </summary>
        private void wndMain_Loaded(object sender, RoutedEventArgs e)
        {
            InitDialogs();
            SelectDefaults();
        }

        /// <summary>
        /// Validation errors stop the run after the first one is shown. The image count sums
        /// NumberOfItems across sources, so a folder of 8 images plus 2 single files counts as 10
        /// and triggers the unlicensed warning. A processing window then runs the session.
        /// </summary>
        private void WatermarkImages_Click(object sender, RoutedEventArgs e)
        {
            var valErrs = WApp.Processor.ValidateSession(WApp.CurrentSession);
            if (ProcessValidationErrors(valErrs))
                return;
            // handle unregistered limits
            var totalImageCount = WApp.CurrentSession.ImageSources.Sum(i => i.NumberOfItems);
            if (!LicenceManager.IsLicenced(null) && totalImageCount >= 10)
                MessageBox.Show(
                    string.Format(
                        Strings.PromptTrialMaxImages,
                        WApp.AppName,
                        10),
                    Strings.PromptTitleWarning,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            var pw = new ProcessWindow(this, WApp.Processor);
            pw.Run(WApp.CurrentSession);
        }

        /// <summary>
        /// With nothing selected, the grid just receives focus. Removal walks SelectedItems
        /// backwards because each removal from the bound collection also shrinks the selection.
        /// </summary>
        private void mnuRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            if (dgImageSources.SelectedItems.Count < 1)
            {
                dgImageSources.Focus();
                return;
            }
            for (int i = dgImageSources.SelectedItems.Count - 1; i >= 0; i--)
                WApp.CurrentSession.ImageSources.Remove(dgImageSources.SelectedItems[i] as ImageSource);
            SelectDefaults();
        }

        private void mnuRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            WApp.CurrentSession.ImageSources.Clear();
        }

        /// <summary>
        /// Any selection change in the source grid regenerates the preview for the newly selected
        /// source.
        /// </summary>
        private void dgImageSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WApp_PreviewRequestEvent(sender, e);
        }

        /// <summary>
        /// Only checks whether the drop would be accepted and shows the Link cursor if so; nothing
        /// is added here.
        /// </summary>
        private void dgImageSources_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            bool wasDropped = ProcessDragOp(e, true);
            e.Effects = wasDropped ? DragDropEffects.Link : DragDropEffects.None;
        }

        private void dgImageSources_Drop(object sender, System.Windows.DragEventArgs e)
        {
            ProcessDragOp(e, false);
        }

        /// <summary>
        /// Accepts shell file drops only. In check mode (preventAdd), the first folder or supported
        /// file returns true at once. In drop mode, folders and files are added one by one, and the
        /// first file that is missing or has an unsupported extension returns false, leaving
        /// earlier items already added. The extension match ignores case, so "PHOTO.JPG" matches
        /// "jpg".
        /// </summary>
        bool ProcessDragOp(System.Windows.DragEventArgs e, bool preventAdd)
        {
            if (WApp.CurrentSession == null)
                return false;
            if (!e.Data.GetFormats()
                  .Contains("FileDrop"))
                return false;
            var dataElems = e.Data.GetData("FileDrop") as string[];
            if (dataElems == null)
                return false;
            // check for supported image types
            var extensions = ImageIO.SupportedDecoderImageFormats.Values.SelectMany(v => v);
            foreach (string loc in dataElems)
            {
                FileAttributes attribs = File.GetAttributes(loc);
                if ((attribs & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    if (preventAdd)
                        return true;
                    WApp.CurrentSession.AddFolder(loc);
                    SelectLatestImageSource();
                }
                else
                {
                    if (!File.Exists(loc) ||
                        !extensions.Any(
                            ext => loc.EndsWith(
                                ext,
                                StringComparison.InvariantCultureIgnoreCase)))
                        return false;
                    if (preventAdd)
                        return true;
                    WApp.CurrentSession.AddFile(loc);
                    SelectLatestImageSource();
                }
            }
            return true;
        }

        /// <summary>
        /// Shared by both Next buttons: step 1 moves to the watermark options tab, and step 2 moves
        /// to the save tab.
        /// </summary>
        private void btnNextAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender == btnNextAdd)
                tcMain.SelectedItem = tiWatermarkOptions;
            else if (sender == btnNextWatermark)
                tcMain.SelectedItem = tiSaveWatermarkedImages;
        }

        /// <summary>
        /// The preview is written inside FileOk, so cancelling saves nothing; any exception is
        /// reported as a save failure.
        /// </summary>
        private void mnuSavePreviewAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sfdImage = FileDialog_GetSaveImage();
                sfdImage.FileOk += (s, ea) => WApp.Processor.SavePreviewImage(sfdImage.FileName);
                sfdImage.ShowDialog().GetValueOrDefault();
            }
            catch (Exception ex)
            {
                this.DisplayException(ex, Strings.PromptErrorOnSaveFile);
            }
        }

        /// <summary>
        /// The new layer is appended, so selecting the last layer selects it.
        /// </summary>
        private void btnAddLayer_Click(object sender, RoutedEventArgs e)
        {
            CreateDefaultLayer();
            dgLayers.SelectedItem = WApp?.CurrentSession?.Layers?.LastOrDefault();
        }

        /// <summary>
        /// After removal, SelectDefaults selects the first remaining layer if nothing is selected.
        /// </summary>
        private void btnRemoveLayer_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null)
                return;
            WApp.CurrentSession.Layers.Remove(CurrentLayer);
            SelectDefaults();
        }

        /// <summary>
        /// The clone is appended with a localized " - Copy" suffix and then selected.
        /// </summary>
        private void btnCopyLayer_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null)
                return;
            var layer = CurrentLayer.Clone();
            layer.Name = layer.Name + " - " + Strings.Copy;
            WApp.CurrentSession.Layers.Add(layer);
            dgLayers.SelectedItem = layer;
        }

        /// <summary>
        /// The layer at index 0 cannot move up. Because ndx is at least 1 here, the reinsert index
        /// is always ndx - 1; for example, index 2 is removed and reinserted at 1.
        /// </summary>
        private void btnMoveLayerUp_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null)
                return;
            var ndx = WApp.CurrentSession.Layers.IndexOf(CurrentLayer);
            if (ndx < 1)
                return;
            // move
            var layer = WApp.CurrentSession.Layers[ndx];
            WApp.CurrentSession.Layers.RemoveAt(ndx);
            WApp.CurrentSession.Layers.Insert(ndx >= 1 ? --ndx : 0, layer);
            dgLayers.SelectedItem = layer;
        }

        /// <summary>
        /// The last layer cannot move down. After RemoveAt the count drops by one, and the target
        /// index is compared with the new count. Example with 3 layers at index 1: the count
        /// becomes 2, the index becomes 2, and since 2 &gt;= 2 the layer is inserted at 2, the end.
        /// </summary>
        private void btnMoveLayerDown_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null)
                return;
            var ndx = WApp.CurrentSession.Layers.IndexOf(CurrentLayer);
            if (ndx >= WApp.CurrentSession.Layers.Count - 1)
                return;
            // move
            var layer = WApp.CurrentSession.Layers[ndx];
            WApp.CurrentSession.Layers.RemoveAt(ndx);
            WApp.CurrentSession.Layers.Insert(++ndx >= WApp.CurrentSession.Layers.Count ? WApp.CurrentSession.Layers.Count : ndx, layer);
            dgLayers.SelectedItem = layer;
        }

        /// <summary>
        /// Shared by all colour buttons. Each button's Tag names a Rectangle whose Fill binding
        /// leads to a ColourWrapper, and the rectangle's current solid colour seeds the dialog. The
        /// chosen colour is written to the binding's resolved source, and the binding carries it
        /// back to the rectangle. Nothing happens without a selected layer, a Tag, a matching
        /// rectangle and a Fill binding.
        /// </summary>
        private void SelectColour(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null)
                return;
            Button dlgLauncher = sender as Button;
            if (dlgLauncher?.Tag == null)
                return;
            Rectangle link = FindName(dlgLauncher.Tag.ToString()) as Rectangle;
            if (link == null)
                return;
            using (var colourWindow = new System.Windows.Forms.ColorDialog())
            {
                if (link.Fill is System.Windows.Media.SolidColorBrush currColour)
                    colourWindow.Color = Color.FromArgb(currColour.Color.A, currColour.Color.R, currColour.Color.G, currColour.Color.B);
                if (System.Windows.Forms.DialogResult.Cancel == colourWindow.ShowDialog())
                    return;
                var binding = link.GetBindingExpression(Shape.FillProperty);
                if (binding == null)
                    return;
                var colour = (ColourWrapper) binding.ResolvedSource;
                // change will be carried by the binded source
                colour.Colour = colourWindow.Color;
            }
        }

        /// <summary>
        /// Builds the dialog's starting font from the layer's font name and its bold, italic and
        /// underline flags. In percentage-of-image mode the size is whatever the converter
        /// produced. In points mode it is TextSizeUnits, or the default setting when that is zero
        /// or less. After OK, the name and style flags are copied back, and the size only in points
        /// mode.
        /// </summary>
        private void btnFontSelect_Click(object sender, RoutedEventArgs e)
        {
            using (var fontDlg = new System.Windows.Forms.FontDialog())
            {
                fontDlg.Font = new FontConverter().ConvertFromString(CurrentLayer.TextFont) as Font;
                FontStyle fontStyle = System.Drawing.FontStyle.Regular;
                if (CurrentLayer.TextBold)
                    fontStyle |= System.Drawing.FontStyle.Bold;
                if (CurrentLayer.TextItalic)
                    fontStyle |= System.Drawing.FontStyle.Italic;
                if (CurrentLayer.TextUnderline)
                    fontStyle |= System.Drawing.FontStyle.Underline;
                fontDlg.Font = CurrentLayer.TextSizePercentageOfImage
                                   ? new Font(fontDlg.Font, fontStyle)
                                   : new Font(
                                       fontDlg.Font.FontFamily,
                                       CurrentLayer.TextSizeUnits > 0
                                           ? CurrentLayer.TextSizeUnits
                                           : Settings.Default.DefaultLayerTextSizeUnits,
                                       fontStyle,
                                       GraphicsUnit.Point);
                if (System.Windows.Forms.DialogResult.Cancel == fontDlg.ShowDialog())
                    return;
                CurrentLayer.TextFont = fontDlg.Font.Name;
                CurrentLayer.TextBold = fontDlg.Font.Bold;
                CurrentLayer.TextItalic = fontDlg.Font.Italic;
                CurrentLayer.TextUnderline = fontDlg.Font.Underline;
                if (!CurrentLayer.TextSizePercentageOfImage)
                    CurrentLayer.TextSizeUnits = fontDlg.Font.SizeInPoints;
            }
        }

        /// <summary>
        /// The new profile is appended, so selecting the last profile selects it.
        /// </summary>
        private void btnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            CreateDefaultProfile();
            this.dgProfiles.SelectedItem = this.WApp?.CurrentSession?.Profiles?.LastOrDefault();
        }

        /// <summary>
        /// After removal, SelectDefaults selects the first remaining profile if nothing is
        /// selected.
        /// </summary>
        private void btnRemoveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            WApp.CurrentSession.Profiles.Remove(CurrentProfile);
            SelectDefaults();
        }

        /// <summary>
        /// The cloned profile is appended with a localized " - Copy" suffix and then selected.
        /// </summary>
        private void btnCopyProfile_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            var profile = CurrentProfile.Clone();
            profile.Name = profile.Name + " - " + Strings.Copy;
            WApp.CurrentSession.Profiles.Add(profile);
            dgProfiles.SelectedItem = profile;
        }

        /// <summary>
        /// Same rule as for layers: index 0 stays put, and any other profile is reinserted one
        /// place earlier.
        /// </summary>
        private void btnProfileUp_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            var ndx = WApp.CurrentSession.Profiles.IndexOf(CurrentProfile);
            if (ndx < 1)
                return;
            // move
            var profile = WApp.CurrentSession.Profiles[ndx];
            WApp.CurrentSession.Profiles.RemoveAt(ndx);
            WApp.CurrentSession.Profiles.Insert(ndx >= 1 ? --ndx : 0, profile);
            dgProfiles.SelectedItem = profile;
        }

        /// <summary>
        /// Same rule as for layers. Example with 2 profiles at index 0: the count drops to 1, the
        /// index becomes 1, and the profile is inserted at 1, the end.
        /// </summary>
        private void btnProfileDown_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            var ndx = WApp.CurrentSession.Profiles.IndexOf(CurrentProfile);
            if (ndx >= WApp.CurrentSession.Profiles.Count - 1)
                return;
            // move
            var profile = WApp.CurrentSession.Profiles[ndx];
            WApp.CurrentSession.Profiles.RemoveAt(ndx);
            WApp.CurrentSession.Profiles.Insert(++ndx >= WApp.CurrentSession.Profiles.Count ? WApp.CurrentSession.Profiles.Count : ndx, profile);
            dgProfiles.SelectedItem = profile;
        }

        /// <summary>
        /// Clears the layer's image path, which txtImagePath displays through its binding.
        /// </summary>
        private void btnImageClear_Click(object sender, RoutedEventArgs e)
        {
            CurrentLayer.ImageSource = null;
        }

        /// <summary>
        /// A single file is picked, and its path is stored on the layer in FileOk.
        /// </summary>
        private void btnImageSelect_Click(object sender, RoutedEventArgs e)
        {
            var ofdAddFile = FileDialog_GetAddFile();
            ofdAddFile.FileOk +=
                (s, ev) =>
                {
                    CurrentLayer.ImageSource = ofdAddFile.FileName;
                };
            ofdAddFile.ShowDialog();
        }

        /// <summary>
        /// The folder opens only when it exists.
        /// </summary>
        private void btnOpenSaveDest_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            OpenPathInExplorer(CurrentProfile.FileDestination);
        }

        /// <summary>
        /// Cancel leaves the destination unchanged.
        /// </summary>
        private void btnSelectDest_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            using (var dlgFold = FileDialog_GetAddFolder())
            {
                if (System.Windows.Forms.DialogResult.Cancel == dlgFold.ShowDialog())
                    return;
                CurrentProfile.FileDestination = dlgFold.SelectedPath;
            }
        }

        private void btnClearDest_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            CurrentProfile.FileDestination = null;
        }

        /// <summary>
        /// The symbol is inserted only when the dialog returns true.
        /// </summary>
        private void btnInsertSymbol_Click(object sender, RoutedEventArgs e)
        {
            var symbolWindow = new SymbolWindow();
            if (!ShowDialogWithOwner(symbolWindow).GetValueOrDefault())
                return;
            InsertWatermarkSpecial(symbolWindow.SelectedSymbol);
        }

        /// <summary>
        /// The counter is inserted as a "$(counter)" text token through the same padding and caret
        /// logic.
        /// </summary>
        private void btnInsertCounter_Click(object sender, RoutedEventArgs e)
        {
            InsertWatermarkSpecial("$(counter)");
        }

        /// <summary>
        /// The macro tag is inserted only when the dialog returns true.
        /// </summary>
        private void btnInsertMacro_Click(object sender, RoutedEventArgs e)
        {
            var macroWindow = new MacroWindow();
            if (!ShowDialogWithOwner(macroWindow).GetValueOrDefault())
                return;
            InsertWatermarkSpecial(macroWindow.SelectedTag);
        }

        /// <summary>
        /// Pads the token with spaces and inserts it at the caret; a caret at position 0 counts as
        /// no caret and inserts at the end. Example: the text "Hello" with the caret at 0 and the
        /// token "$(counter)" becomes "Hello $(counter) ", and Trim gives "Hello $(counter)". Trim
        /// affects only the two ends of the whole text.
        /// </summary>
        void InsertWatermarkSpecial(string str)
        {
            var tagStr = (txtWatermarkText.Text.EndsWith(" ") ? string.Empty : " ") + str + " ";
            txtWatermarkText.Text = txtWatermarkText.Text.Insert(txtWatermarkText.SelectionStart > 0 ? txtWatermarkText.SelectionStart : txtWatermarkText.Text.Length, tagStr).Trim();
        }

        /// <summary>
        /// Each upload-grid row's DataContext is an UploadProviderCredential. Only a provider whose
        /// Enabled is true opens in setup mode; a disabled one shows an error instead.
        /// </summary>
        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            if (CurrentProfile == null)
                return;
            Hyperlink hyperlink = sender as Hyperlink;
            if (hyperlink == null)
                return;
            IUploadProvider provider = ((UploadProviderCredential) hyperlink.DataContext).Provider;
            // check to see if it is enabled (not using valid credentials)
            if (!provider.Enabled)
            {
                MessageBox.Show(
                    Strings.UploadProviderDisabled,
                    Strings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            LaunchUploadProviderBrowser(
                provider,
                true);
        }

        /// <summary>
        /// Makes this window the owner and shows the dialog modally, returning its DialogResult.
        /// </summary>
        bool? ShowDialogWithOwner(Window wnd)
        {
            wnd.Owner = this;
            return wnd.ShowDialog();
        }

        /// <summary>
        /// CurrentLayer has no setter, so this notification is what refreshes bindings such as
        /// lblLayer and the layer option controls.
        /// </summary>
        private void dgLayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CurrentLayer));
        }

        /// <summary>
        /// CurrentProfile has no setter, so this notification refreshes lblProfile and the profile
        /// option bindings.
        /// </summary>
        private void dgProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CurrentProfile));
        }

        /// <summary>
        /// Template buttons carry a Template in their DataContext. It is applied only after the
        /// user confirms, and selections are then fixed up for the changed session.
        /// </summary>
        private void TemplateButton_Click(object sender, RoutedEventArgs e)
        {
            Template template = (sender as Button)?.DataContext as Template;
            if (template == null)
                return;
            if (MessageBoxResult.No ==
                MessageBox.Show(
                    Strings.PromptApplyTemplate,
                    Strings.PromptTitleApplyTemplate,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question))
                return;
            WApp.ApplyTemplate(template);
            SelectDefaults();
        }

        #endregion
    }
}
