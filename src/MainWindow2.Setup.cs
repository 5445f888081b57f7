/*
 * Sets up the main window. It fills the font, format and DPI controls and builds file dialogs
 * whose filters come from the image codec tables. It also builds the language menu, seeds a new
 * session with one default layer and one profile, and selects first rows after a load. Several
 * handlers only queue work on the window's dispatcher: loading queues ProcessProfiles, rendering
 * queues SubmitSession, and model property changes are wrapped in a ModelChangeContext. This keeps
 * that work on the UI thread and after the current event.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Serialization;
using Watermark;
using Watermark.Models;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;
using log4net;

public partial class MainWindow2 : Window, INotifyPropertyChanged
{
	/// <summary>
	/// Returns true when there is at least one problem descriptor, showing only the first one's
	/// description. For example, three descriptors give one message box and true. An empty sequence
	/// returns false with no message.
	/// </summary>
	private bool ValidateImageSources(IEnumerable<SettingDescriptor> descriptors)
	{
		if (!descriptors.Any())
		{
			return false;
		}
		using (IEnumerator<SettingDescriptor> enumerator = descriptors.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				ShowMessageBox(enumerator.Current.Description, ResourceStrings.LocalizedText009, MessageBoxButton.OK, MessageBoxImage.Hand);
				break;
			}
		}
		return true;
	}

	private void OnWindowLoaded(object sender, EventArgs e)
	{
		WindowExtensions.RunOnDispatcher(this, ProcessProfiles);
	}

	private void OpenDirectory(string path)
	{
		DirectoryInfo directory;
		// A blank path or a directory that does not exist is ignored.
		if (!IsNullOrEmptyText(path))
		{
			directory = CreateDirectoryInfo(path);
			if (IsExisting(directory))
			{
				StartProcess(GetFullName(directory));
			}
		}
	}

	protected override void OnContentRendered(EventArgs e)
	{
		// The base call runs first; then the welcome dialog is shown and a session save is queued.
		base.OnContentRendered(e);
		ShowWelcomeScreen();
		OnWindowRendered(this, e);
	}

	private void ShowWelcomeScreen()
	{
		// The welcome ProfileDialog is shown only while the Welcome_Enabled setting is on.
		if (!Watermark.Properties.Settings.Default.Welcome_Enabled)
		{
			return;
		}
		ProfileDialog profileDialog = new ProfileDialog(WApp);
		SetOwner(profileDialog, this);
		ShowWindow(profileDialog);
	}

	private void UpdateProfilesMenuVisibility()
	{
		// The Profiles menu is only ever hidden here, never shown again.
		if (GetItemCount(GetItems(ProfilesMenuItem)) < 1)
		{
			SetVisibility(ProfilesMenuItem, Visibility.Collapsed);
		}
	}

	private void OnProfileMenuClick(object sender, RoutedEventArgs e)
	{
		// The menu item's DataContext must be an UploadDestination, or the cast throws. Passing
		// false leads to Reauthorise.
		UploadDestination uploadDestination = (UploadDestination)GetDataContext((MenuItem)sender);
		ApplyProfile(uploadDestination, false);
	}

	private void ApplyProfile(UploadDestination destination, bool authorise)
	{
		UploadAuthorisationWindow authorisationWindow;
		Profile currentProfile = CurrentProfile;
		// Without a current profile, an error is shown and the Profiles tab is selected instead. A
		// true authorise calls Authorise, and false calls Reauthorise.
		if (currentProfile != null)
		{
			authorisationWindow = new UploadAuthorisationWindow(MainApplication.Logger, destination, currentProfile, WApp);
			SetOwner(authorisationWindow, this);
			if (!authorise)
			{
				authorisationWindow.Reauthorise();
				return;
			}
			authorisationWindow.Authorise();
			return;
		}
		ShowMessageBox(ResourceStrings.LocalizedText078, ResourceStrings.LocalizedText009, MessageBoxButton.OK, MessageBoxImage.Hand);
		SetSelectedItem(MainTabControl, ProfilesTab);
	}

	private void RebuildLanguageMenu()
	{
		MenuItem value;
		// The menu may not exist yet, in which case there is nothing to build.
		if (LanguageMenu == null)
		{
			return;
		}
		ClearItems(GetItems(LanguageMenu));
		if (MainApplication.SupportedCultures != null)
		{
			using (IEnumerator<CultureInfo> enumerator = MainApplication.SupportedCultures.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					CultureInfo current = enumerator.Current;
					value = CreateMenuItem();
					// Each header is looked up in ResourceStrings under a key built from the
					// culture's name.
					SetHeader(value, GetResourceString(ResourceStrings.ResourceManager, FormatOneArg(Module1.ar<string>(2030775392u), ReplaceText(GetCultureName(current), Module1.ar<string>(2806893191u), Module1.ap<string>(3120984896u)))));
					SetTag(value, current);
					// The item is checked when its culture name equals the user culture's name. It
					// is not checkable, so a click does not toggle the mark.
					SetIsChecked(value, AreStringsEqual(GetCultureName(MainApplication.UserCulture), GetCultureName(current)));
					SetIsCheckable(value, false);
					AddMenuClickHandler(value, OnLanguageSelected);
					AddItem(GetItems(LanguageMenu), value);
				}
			}
		}
		// The menu appears only with at least two languages, since a single choice offers nothing.
		SetVisibility(LanguageMenu, (GetItemCount(GetItems(LanguageMenu)) > 1) ? Visibility.Visible : Visibility.Collapsed);
	}

	private void OnLanguageSelected(object sender, EventArgs e)
	{
		// The chosen culture comes from the item's Tag. Nothing is reloaded here beyond showing
		// the message.
		MainApplication.UserCulture = (CultureInfo)GetTag((MenuItem)sender);
		ShowMessageBox(ResourceStrings.LocalizedText088, ResourceStrings.LocalizedText094, MessageBoxButton.OK, MessageBoxImage.Asterisk);
	}

	private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		ModelChangeContext modelChangeContext = new ModelChangeContext();
		modelChangeContext.Owner = this;
		modelChangeContext.Args = e;
		// The event arguments travel in the context object so that Handle can run later on the
		// window's dispatcher, whichever thread raised the change.
		WindowExtensions.RunOnDispatcher(this, modelChangeContext.Handle);
	}

	private void OnWindowRendered(object sender, EventArgs e)
	{
		WindowExtensions.RunOnDispatcher(this, SubmitSession);
	}

	private void ClearImagesOnStartup()
	{
		// The list is cleared only when a session exists and its ClearFileListOnStartup flag is
		// set.
		if (WApp.CurrentSession != null && WApp.CurrentSession.ClearFileListOnStartup)
		{
			WApp.CurrentSession.ImageSources.Clear();
		}
	}

	private void PopulateFormOptions()
	{
		// Lists only the installed font families that CanUseFontFamily accepts, each wrapped as a
		// font item.
		SetItemsSource(FontComboBox, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(GetFontFamilies(CreateInstalledFontCollection()), Handlers.Functions.CanUseFontFamily), Handlers.Functions.CreateFontItem)));
		SetDisplayMemberPath(FontComboBox, Module1.at<string>(1634787320u));
		SetSelectedValuePath(FontComboBox, Module1.ar<string>(2042588733u));
		SetItemsSource(FormatComboBox, System.Linq.Enumerable.ToArray(ImageCodecs.Encoders.Keys));
		SetSelectedValuePath(FormatComboBox, Module1.aq<string>(2741829977u));
		SetDisplayMemberPath(FormatComboBox, Module1.ap<string>(3226275834u));
		// The DPI box is limited to the range 72 to 2400.
		DpiUpDown.Minimum = 72;
		DpiUpDown.Maximum = 2400;
	}

	private OpenFileDialog CreateSessionOpenDialog()
	{
		OpenFileDialog openFileDialog = CreateOpenFileDialog();
		SetFilter(openFileDialog, Watermark.Properties.Settings.Default.SessionFileFilter);
		SetInitialDirectory(openFileDialog, MainApplication.UserDataFolder);
		return openFileDialog;
	}

	private SaveFileDialog CreateSessionSaveDialog()
	{
		SaveFileDialog saveFileDialog = CreateSaveFileDialog();
		SetFilter(saveFileDialog, Watermark.Properties.Settings.Default.SessionFileFilter);
		SetInitialDirectory(saveFileDialog, MainApplication.UserDataFolder);
		return saveFileDialog;
	}

	private OpenFileDialog CreateImageOpenDialog()
	{
		OpenFileDialog openFileDialog = CreateOpenFileDialog();
		SetFilter(openFileDialog, BuildFileFilter(ImageCodecs.Decoders));
		return openFileDialog;
	}

	private System.Windows.Forms.FolderBrowserDialog CreateFolderBrowserDialog()
	{
		return CreateFolderBrowserDialog2();
	}

	private SaveFileDialog CreateExportDialog()
	{
		FileFilterContext fileFilterContext = new FileFilterContext();
		SaveFileDialog saveFileDialog = CreateSaveFileDialog();
		SetFilter(saveFileDialog, BuildFileFilter(ImageCodecs.Encoders, true));
		SaveFileDialog saveFileDialog2 = saveFileDialog;
		fileFilterContext.DefaultDescription = ImageCodecs.FindDescriptionByFormatId(Watermark.Properties.Settings.Default.DefaultProfileEncoder);
		// The filter splits into description/pattern pairs, so index / 2 + 1 gives the 1-based
		// filter index. For example, a match at split index 4 gives 3. No match gives -1, and -1 /
		// 2 truncates to 0, which selects the first filter.
		SetFilterIndex(saveFileDialog2, Array.FindIndex(SplitString(GetFilter(saveFileDialog2), new char[] { '|' }), fileFilterContext.MatchesDefault) / 2 + 1);
		return saveFileDialog2;
	}

	private string BuildFileFilter(IDictionary<Tuple<string, Guid>, IEnumerable<string>> codecs, bool excludeAllImages = false)
	{
		string text = string.Empty;
		if (!excludeAllImages)
		{
			// The combined "all images" entry comes first and lists every extension from every
			// codec.
			text = FormatTwoArgs(Module1.ar<string>(196651404u), ResourceStrings.AllImagesFilterText, JoinStrings(Module1.ar<string>(3311716549u), System.Linq.Enumerable.SelectMany(codecs.Values, Handlers.Functions.SelectExtensions)));
		}
		text = ConcatStrings(text, System.Linq.Enumerable.Aggregate(codecs, string.Empty, Handlers.Functions.AppendFilterEntry));
		// Removes the final character of the combined text.
		text = GetSubstring(text, 0, GetLength(text) - 1);
		return text;
	}

	/// <summary>
	/// Requires a current session. The default layer is added before the default profile.
	/// </summary>
	private void AddSessionDefaults()
	{
		WApp.CurrentSession.UseEmbeddedColourInformation = true;
		AddDefaultLayer();
		AddDefaultProfile();
	}

	private void AddDefaultProfile()
	{
		Profile profile = new Profile
		{
			Name = ResourceStrings.LocalizedText054,
			Enabled = true,
			ImageFormatOriginal = Watermark.Properties.Settings.Default.DefaultProfileImageFormatOriginal,
			ImageFormatCustomDpi = Watermark.Properties.Settings.Default.DefaultProfileImageCustomDPI,
			ImageFormatDpi = Watermark.Properties.Settings.Default.DefaultProfileImageDPI,
			ImageFormatOutputQuality = Watermark.Properties.Settings.Default.DefaultProfileOutputQuality,
			ImageFormatOutputFormat = new Guid?(Watermark.Properties.Settings.Default.DefaultProfileEncoder),
			ResizeFormatWidth = Watermark.Properties.Settings.Default.DefaultProfileResizeWidth,
			ResizeFormatHeight = Watermark.Properties.Settings.Default.DefaultProfileResizeHeight,
			UploadEnable = Watermark.Properties.Settings.Default.DefaultProfileUploadsEnabled
		};
		// Initialise runs before the profile joins the session's list.
		profile.Initialise();
		WApp.CurrentSession.Profiles.Add(profile);
	}

	private void AddDefaultLayer()
	{
		Layer item = new Layer
		{
			Name = ResourceStrings.LocalizedText053,
			Enabled = true,
			LayerPosition = (LayerPosition)ParseEnum(GetTypeFromHandle(typeof(LayerPosition).TypeHandle), Watermark.Properties.Settings.Default.DefaultLayerPosition),
			TextFont = GetFontName(GetDefaultFont()),
			TextColour = 
			{
				Colour = Watermark.Properties.Settings.Default.DefaultLayerTextColour
			},
			TextSizePercentageOfImage = Watermark.Properties.Settings.Default.DefaultLayerTextPercentOfImage,
			TextSizeUnits = Watermark.Properties.Settings.Default.DefaultLayerTextSizeUnits,
			ImageSizePercent = Watermark.Properties.Settings.Default.DefaultLayerImageSizePercent,
			BarcodeSizePercent = Watermark.Properties.Settings.Default.DefaultLayerBarcodeSizePercent,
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
			TransparencyColour = 
			{
				Colour = Color.White
			}
		};
		WApp.CurrentSession.Layers.Add(item);
	}

	private void LoadSession(string path)
	{
		WApp.LoadSession(path);
		ResetGridSelections();
	}

	/// <summary>
	/// Each of the layer, image and profile grids that has rows but no selection gets its first row
	/// selected.
	/// </summary>
	private void ResetGridSelections()
	{
		if (HasItems(layerGrid) && GetSelectedIndex(layerGrid) == -1)
		{
			SetSelectedIndex(layerGrid, 0);
		}
		if (HasItems(ImageGrid) && GetSelectedIndex(ImageGrid) == -1)
		{
			SetSelectedIndex(ImageGrid, 0);
		}
		if (HasItems(ProfileGrid) && GetSelectedIndex(ProfileGrid) == -1)
		{
			SetSelectedIndex(ProfileGrid, 0);
		}
	}
}
