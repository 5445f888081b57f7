/*
 * Builds the main window around a single AppInfo context. The constructor loads a default preview
 * image and creates the context from the shared logger, that image and a default encoder setting.
 * It then attaches window handlers to events on the context, its processor and its update-check
 * service. Menu and view setup run next, then the most recent file is opened and the saved window
 * placement is applied last. The selection properties read the selected item of specific grids and
 * give null when a grid is absent, nothing is selected or the item has another type. Processor
 * changes reach the preview only while the window is visible.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Shapes;
using Microsoft.ApplicationInsights;
using Watermark;
using Watermark.Models;
using Xceed.Wpf.Toolkit;

public partial class MainWindow2 : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
    /// <summary>
    /// Backing store for WApp; only assignments made through the WApp setter raise a change
    /// notification, so writing this field directly leaves bindings on WApp unaware.
    /// </summary>
    private AppInfo appContext;
    /// <summary>
    /// The internal control fields from here on are filled from the window's markup through the
    /// component connector, so they stay null until InitializeComponent has run in the constructor.
    /// </summary>
    internal MainWindow2 selfWindow;
    internal Menu mainMenu;
    internal MenuItem fileMenuItem;
    internal MenuItem fileOpenMenuItem;
    internal MenuItem fileSaveMenuItem;
    internal MenuItem fileExportMenuItem;
    internal MenuItem fileCloseMenuItem;
    internal MenuItem RecentFilesMenu;
    internal Separator RecentFilesSeparator;
    internal MenuItem editMenuItem;
    internal MenuItem LanguageMenu;
    internal MenuItem editCutMenuItem;
    internal MenuItem editCopyMenuItem;
    internal MenuItem editPasteMenuItem;
    internal MenuItem editDeleteMenuItem;
    internal MenuItem WatermarkMenuItem;
    internal Separator editSeparator;
    internal MenuItem helpMenuItem;
    internal MenuItem ProfileMenuItem;
    internal StatusBar statusBar;
    internal StatusBarItem statusTextItem;
    internal StatusBarItem statusProgressItem;
    internal TabControl MainTabControl;
    internal TabItem layersTabItem;
    internal Menu toolsMenu;
    internal MenuItem toolsOptionsMenuItem;
    internal MenuItem toolsImportMenuItem;
    internal MenuItem toolsExportMenuItem;
    internal MenuItem toolsResetMenuItem;
    internal DataGrid ProfileGrid;
    internal CheckBox autoApplyCheckBox;
    internal CheckBox showPreviewCheckBox;
    internal Button addLayerButton;
    internal TextBlock layerStatusText;
    internal TabItem firstTab;
    internal Button addProfileButton;
    internal Label profileLabel;
    internal StackPanel encoderPanel;
    internal ComboBox FontComboBox;
    internal RadioButton positionTopLeftRadio;
    internal RadioButton positionTopRightRadio;
    internal RadioButton positionCenterRadio;
    internal Button resetPositionButton;
    internal ToggleButton boldToggle;
    internal ToggleButton italicToggle;
    internal ToggleButton underlineToggle;
    internal Button browseFontButton;
    internal Rectangle colorSwatchRect;
    internal Button pickColorButton;
    internal Rectangle shadowSwatchRect;
    internal IntegerUpDown opacityUpDown;
    internal TextBox watermarkTextBox;
    internal ToggleButton alignLeftToggle;
    internal ToggleButton alignCenterToggle;
    internal ToggleButton alignRightToggle;
    internal Button saveLayerButton;
    internal Button deleteLayerButton;
    internal Button moveLayerUpButton;
    internal CheckBox tileCheckBox;
    internal IntegerUpDown marginUpDown;
    internal RadioButton anchorNorthRadio;
    internal RadioButton anchorSouthRadio;
    internal IntegerUpDown rotationUpDown;
    internal IntegerUpDown scaleUpDown;
    internal IntegerUpDown widthUpDown;
    internal CheckBox lockAspectCheckBox;
    internal Slider opacitySlider;
    internal Label opacityLabel;
    internal Label sizeLabel;
    internal ToggleButton fontFamilyToggle;
    internal ToggleButton fontSizeToggle;
    internal ToggleButton fontStyleToggle;
    internal ToggleButton textShadowToggle;
    internal ToggleButton textOutlineToggle;
    internal ToggleButton textGlowToggle;
    internal ToggleButton blurToggle;
    internal ToggleButton tintToggle;
    internal ToggleButton invertToggle;
    internal CheckBox exportPngCheckBox;
    internal CheckBox exportJpegCheckBox;
    internal IntegerUpDown paddingUpDown;
    internal IntegerUpDown spacingUpDown;
    internal Button applyButton;
    internal Button cancelButton;
    internal TextBox outputPathTextBox;
    internal Border previewBorder;
    internal Image previewImage;
    internal CheckBox overwriteCheckBox;
    internal CheckBox openAfterSaveCheckBox;
    internal IntegerUpDown qualityUpDown;
    internal IntegerUpDown dpiUpDown;
    internal RadioButton qualityLowRadio;
    internal RadioButton qualityHighRadio;
    internal Rectangle borderSwatchRect;
    internal Button browseOutputButton;
    internal Button openOutputButton;
    internal Rectangle highlightSwatchRect;
    internal IntegerUpDown offsetXUpDown;
    internal IntegerUpDown offsetYUpDown;
    internal Button resetOffsetButton;
    internal Rectangle glowSwatchRect;
    internal IntegerUpDown cropTopUpDown;
    internal IntegerUpDown cropBottomUpDown;
    internal TextBox fontNameTextBox;
    internal Button loadProfileButton;
    internal Button saveProfileButton;
    internal Button deleteProfileButton;
    internal Button duplicateProfileButton;
    internal Button renameProfileButton;
    internal DataGrid layerGrid;
    internal TabItem ProfilesTab;
    internal Button refreshPreviewButton;
    internal Label previewInfoLabel;
    internal TabControl detailTabControl;
    internal Button exportButton;
    internal TextBox filenameTextBox;
    internal CheckBox keepAspectCheckBox;
    internal RadioButton formatPngRadio;
    internal RadioButton formatJpegRadio;
    internal Button browseFileButton;
    internal Button clearFileButton;
    internal CheckBox autoNumberCheckBox;
    internal TextBox prefixTextBox;
    internal CheckBox recursiveCheckBox;
    internal IntegerUpDown thresholdUpDown;
    internal IntegerUpDown gammaUpDown;
    internal CheckBox debugCheckBox;
    internal CheckBox verboseCheckBox;
    internal DataGrid profileGrid;
    internal GroupBox positionGroup;
    internal ComboBox FormatComboBox;
    internal Label fontLabel;
    internal Label colorLabel;
    internal CheckBox shadowEnabledCheckBox;
    internal GroupBox shadowGroup;
    internal IntegerUpDown DpiUpDown;
    internal RadioButton shadowLeftRadio;
    internal RadioButton shadowRightRadio;
    internal GroupBox outlineGroup;
    internal CheckBox outlineEnabledCheckBox;
    internal CheckBox glowEnabledCheckBox;
    internal CheckBox borderEnabledCheckBox;
    internal IntegerUpDown borderWidthUpDown;
    internal IntegerUpDown glowRadiusUpDown;
    internal CheckBox tilingEnabledCheckBox;
    internal RadioButton tileHorizontalRadio;
    internal RadioButton tileVerticalRadio;
    internal Button undoButton;
    internal Button redoButton;
    internal Button zoomInButton;
    internal Button zoomOutButton;
    internal Button zoomResetButton;
    internal DataGrid ImageGrid;
    internal Border thumbnailBorder;
    internal Image PreviewImage;
    internal Menu previewMenu;
    internal MenuItem contextCopyMenuItem;
    internal MenuItem ProfilesMenuItem;
    internal CheckBox showGridCheckBox;
    internal CheckBox snapToGridCheckBox;
    internal Button clearCacheButton;
    internal Expander advancedExpander;
    internal TextBlock InfoTextBlock;
    internal GridSplitter layoutSplitter;
    private bool isLoaded;
    public MainWindow2() {
        System.Drawing.Image preview = null;
        // Logged before InitializeComponent, so this entry appears even if loading the markup
        // throws.
        MainApplication.Logger.Info(Module1.ao<string>(2948750385u));
        // Must precede every later step in the constructor that touches named controls, such as
        // the menu and view setup calls below, which would otherwise see null fields.
        InitializeComponent();
        // Path.Combine joins the settings value to the application directory, but if the setting
        // is itself a rooted path it is used unchanged and the directory is ignored.
        preview = WpfHelper.LoadImage(System.IO.Path.Combine(MainApplication.AppDirectory, Watermark.Properties.Settings.Default.DefaultPreviewImage), true);
        // Assigned through the WApp setter so a change notification fires for the new context; the
        // subscriptions that follow hang off this new instance and so must come after it.
        WApp = new AppInfo(MainApplication.Logger, preview, Watermark.Properties.Settings.Default.DefaultProfileEncoder);
        WApp.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnModelPropertyChanged);
        WApp.SettingsChanged += new System.EventHandler(OnWindowRendered);
        // The processor's preview-image event is routed to OnWindowLoaded, so that handler runs
        // each time this event fires, not just once.
        WApp.Processor.PreviewImageChanged += new System.EventHandler(OnWindowLoaded);
        WApp.UpdateCheckService.NewReleaseReady += new UpdateAvailableHandler(OnUpdateAvailable);
        ((INotifyPropertyChanged)WApp.Processor).PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnProcessorPropertyChanged);
        // Runs after all context events are wired, so the handler registration and menu refresh it
        // performs see a fully connected context.
        EnsureRequiredFeatures();
        RebuildLanguageMenu();
        UpdateProfilesMenuVisibility();
        InitializeViewState();
        RebuildRecentFilesMenu();
        // Records the version, build string and user culture name once setup and wiring are
        // complete, before any file is opened.
        MainApplication.Logger.Info(string.Format(Module1.ap<string>(23012172u), AppInfo.AppVersion, AppInfo.AppBuildString, MainApplication.UserCulture.Name));
        // The most recent file is opened before the window placement is restored, so the stored
        // geometry is applied last, over the loaded content.
        OpenMostRecentFile();
        RestoreWindowGeometry();
    }
    public AppInfo WApp {
        get {
            return appContext;
        }
        set {
            appContext = value;
            // Fires on every assignment, even when the same instance is set again, using one fixed
            // property name.
            OnPropertyChanged(Module1.aq<string>(651169065u));
        }
    }
    private bool Visible {
        get {
            // Only Visibility.Visible counts; both Hidden and Collapsed make this false.
            return base.Visibility == System.Windows.Visibility.Visible;
        }
    }
    public Watermark.Models.Layer CurrentLayer {
        get {
            // The null-conditional gives null when layerGrid is not connected yet; the as cast
            // gives null when nothing is selected or the item is not a Layer.
            return layerGrid?.SelectedItem as Watermark.Models.Layer;
        }
    }
    public Watermark.Models.Profile CurrentProfile {
        get {
            // Reads the selection of ImageGrid; a missing grid, an empty selection or a
            // non-Profile item all give null.
            return ImageGrid?.SelectedItem as Watermark.Models.Profile;
        }
    }
    private Watermark.Models.ImageSource CurrentImageSource {
        get {
            // Reads the selection of ProfileGrid and yields null unless the selected item is an
            // ImageSource.
            return ProfileGrid?.SelectedItem as Watermark.Models.ImageSource;
        }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    private void EnsureRequiredFeatures() {
        // Attaches HandleClosing to the static service's Changed event, so the service holds a
        // reference to this window from construction on.
        WatermarkService.Changed += new System.EventHandler(HandleClosing);
        // Telemetry is recorded only when ConfigureLayer(null) returns false, with the days since
        // first run as the metric value; the menu refresh below runs in both cases.
        if (!WatermarkService.ConfigureLayer(null)) {
            Analytics.Instance.Telemetry.TrackMetric(Module1.aq<string>(3596856239u), WatermarkService.GetDaysSinceFirstRun(), null);
        }
        RefreshOnUiThread();
    }
    private void RefreshOnUiThread() {
        // Hands UpdateMenuVisibility to WpfHelper.RunOnDispatcher with this window as the target,
        // which lets it be reached from the constructor and from service callbacks alike.
        WpfHelper.RunOnDispatcher(this, new System.Action(UpdateMenuVisibility));
    }
    private void RestoreWindowGeometry() {
        // Applies the placement string kept in settings to this window; it is the last step of the
        // constructor.
        WindowPlacement.Restore(Watermark.Properties.Settings.Default.Geometry_MainWindow, this);
    }
    private void OnProcessorPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Only one specific property name triggers a refresh, and only while the window is
        // visible; changes that arrive while it is hidden or collapsed are dropped rather than
        // queued.
        if (string.Equals(e.PropertyName, Module1.ap<string>(290447790u)) && Visible) {
            var previewLock = WApp.Processor.PreviewImageSync;
            // The dispatcher hand-off is made while holding the processor's preview lock, which
            // orders it against any other code that locks PreviewImageSync.
            lock (previewLock) {
                WpfHelper.RunOnDispatcher(this, new System.Action(RefreshPreview));
            }
        }
    }
}
