/*
 * Event handlers for the main watermarking window, all acting on the shared WApp.CurrentSession.
 * Menu commands open, save and close sessions, buttons edit the session's image sources and its
 * ordered layer list, and drag-and-drop feeds files and folders into the session. Layer and image
 * handlers act on the layer reported by CurrentLayer and then reset or move the grid selection to
 * match. File dialogs come from helpers and are wired to a context object whose handler runs when
 * the user confirms a file.
 */
using Watermark.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MsgBox = System.Windows.MessageBox;

public partial class MainWindow2 : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
	#region Event Handlers
	private void ExportAsync(object e, RoutedEventArgs eventArgs)
	{
		try
		{
			var context = new ExportContext();
			context.Owner = this;
			// The open dialog is skipped only when ConfirmDiscardChanges returns true and
			// ConfirmCloseSession(false) then returns false; in every other case it is shown.
			if (ConfirmDiscardChanges(ResourceStrings.OpenSessionPrompt) && !ConfirmCloseSession(false))
			{
				return;
			}

			context.ExportTask = CreateSessionOpenDialog();
			// OnExportCancelling runs on the dialog's file-OK event and receives CancelEventArgs,
			// so it can keep the dialog open; the context supplies the owner window.
			AddFileOkHandler(context.ExportTask, new CancelEventHandler(context.OnExportCancelling));
			context.ExportTask.ShowDialog();
		}
		catch (Exception exception)
		{
			UiHelpers.ShowErrorDialog(this, exception, ResourceStrings.LocalizedText075);
		}
	}

	private void ClearBusyState(object e, RoutedEventArgs eventArgs)
	{
		ConfirmCloseSession(false);
	}

	private void ShowBusyState(object e, RoutedEventArgs eventArgs)
	{
		ConfirmCloseSession(true);
	}

	private void InitializeWindowState(object e, RoutedEventArgs eventArgs)
	{
		CloseWindow(this);
	}

	private void OpenUserGuide(object e, RoutedEventArgs eventArgs)
	{
		// The telemetry event is recorded before the external link is opened.
		TrackEvent(Analytics.Default.Telemetry, Module1.ar<String>(869146307u), null, null);
		UiHelpers.OpenFile(AppInfo.AppLinkUserGuideUrl);
	}

	private void OpenSupportPage(object e, RoutedEventArgs eventArgs)
	{
		TrackEvent(Analytics.Default.Telemetry, Module1.aq<String>(1078682196u), null, null);
		UiHelpers.OpenFile(AppInfo.AppLinkSupportUrl);
	}

	private void CheckForUpdates(object e, RoutedEventArgs eventArgs)
	{
		WApp.UpdateCheckService.Check(DateTime.Now, false);
	}

	private void OpenSettings(object e, RoutedEventArgs eventArgs)
	{
		ShowChildWindow(new SettingsWindow());
	}

	private void OpenAboutDialog(object e, RoutedEventArgs eventArgs)
	{
		ShowChildWindow(new MainWindow());
	}

	private void ResetSession(object e, RoutedEventArgs eventArgs)
	{
		PopulateFormOptions();
	}

	private void ApplyWatermarks(object e, RoutedEventArgs eventArgs)
	{
		var fonts = WApp.Processor.CollectSettings(WApp.CurrentSession);
		// When the check on the collected settings reports true, processing stops here.
		if (ValidateImageSources(fonts))
		{
			return;
		}

		// Counts every image across all sources; sources holding 4 and 7 images give 11.
		var imageCount = WApp.CurrentSession.ImageSources.Sum(p => p.Images.Count);
		// With 11 images and ConfigureLayer(null) false, the limit message naming 10 is shown, and
		// execution then goes on to the upload window.
		if (!WatermarkService.ConfigureLayer(null) && imageCount >= 10)
		{
			MsgBox.Show(string.Format(ResourceStrings.ImageLimitMessage, AppInfo.AppName, 10),
				ResourceStrings.LocalizedText097, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		var proofSheetCreator = new UploadWindow(this, WApp.Processor);
		proofSheetCreator.ApplySession(WApp.CurrentSession);
	}

	private void RemoveSelectedImages(object e, RoutedEventArgs eventArgs)
	{
		if (ProfileGrid.SelectedItems.Count < 1)
		{
			ProfileGrid.Focus();
			return;
		}

		// Walks the selection from last to first because removing an item from the bound
		// collection also drops it from SelectedItems, which would shift indexes in a forward
		// loop.
		for (var num = ProfileGrid.SelectedItems.Count - 1; num >= 0; num--)
		{
			WApp.CurrentSession.ImageSources.Remove(ProfileGrid.SelectedItems[num] as Watermark.Models.ImageSource);
		}

		ResetGridSelections();
		ProfileGrid.Focus();
	}

	private void ClearImages(object e, RoutedEventArgs eventArgs)
	{
		WApp.CurrentSession.ImageSources.Clear();
	}



	private void OnImageSelectionChanged(object e, SelectionChangedEventArgs eventArgs)
	{
		OnWindowRendered(e, eventArgs);
	}

	private void HandleDragEnter(object e, DragEventArgs eventArgs)
	{
		var allowDrop = ImportDroppedFiles(eventArgs, true);

		// Link is reported when the drop would be accepted; None shows the drop as refused.
		eventArgs.Effects = allowDrop ? DragDropEffects.Link : DragDropEffects.None;
	}

	private void HandleDragLeave(object e, DragEventArgs eventArgs)
	{
		ImportDroppedFiles(eventArgs, validateOnly: false);
	}

	private bool ImportDroppedFiles(DragEventArgs e, bool validateOnly)
	{
		if (WApp.CurrentSession == null)
		{
			return false;
		}

		// Only file drops are handled; other data formats are refused.
		var acceptableFormats = e.Data.GetFormats().Contains("FileDrop");
		if (!acceptableFormats)
		{
			return false;
		}

		var filenames = e.Data.GetData("FileDrop") as string[];

		if (filenames == null)
		{
			return false;
		}

		// Flattened list of the extensions the registered decoders accept, compared with
		// Path.GetExtension output, which includes the leading dot.
		var acceptableExtensions = ImageCodecs.Decoders.Values.SelectMany(p => p);

		//Iterate over the filenames and check if the current filename's extension matches an extension from 'acceptableExtensions'
		for (var i = 0; i < filenames.Length; i++)
		{
			var currentFile = filenames[i];
			if ((new FileInfo(currentFile).Attributes & FileAttributes.Directory) == FileAttributes.Directory)
			{
				// In validate mode the first directory or acceptable file decides the whole drop,
				// so later entries are not checked.
				if (validateOnly)
				{
					return true;
				}

				WApp.CurrentSession.AddFolder(currentFile);
				RemoveMissingGridItems();
				continue;
			}

			// A missing or unsupported file ends the import with false, but entries added before
			// it stay in the session.
			if (!File.Exists(currentFile))
			{
				return false;
			}

			if (!acceptableExtensions.Contains(Path.GetExtension(currentFile)))
			{
				return false;
			}

			if (validateOnly)
			{
				return true;
			}

			WApp.CurrentSession.AddFile(currentFile);
			RemoveMissingGridItems();
		}

		return true;
	}

	private void UpdateTabSelection(object e, RoutedEventArgs eventArgs)
	{
		if (e is Button button && button == addLayerButton)
		{
			SetSelectedItem(MainTabControl, firstTab);
			return;
		}

		if (e == addProfileButton)
		{
			SetSelectedItem(MainTabControl, ProfilesTab);
		}
	}

	private void SaveProjectAsync(object e, RoutedEventArgs eventArgs)
	{
		try
		{
			var dialog = new CloseContext();
			dialog.Owner = this;
			dialog.ClosingTask = CreateExportDialog();
			AddFileOkHandler(dialog.ClosingTask, new CancelEventHandler(dialog.OnClosingCancelled));
			dialog.ClosingTask.ShowDialog();
		}
		catch (Exception exception)
		{
			UiHelpers.ShowErrorDialog(this, exception, ResourceStrings.LocalizedText076);
		}
	}
	#endregion

	private void AddNewLayer(object e, RoutedEventArgs eventArgs)
	{
		CreateLayer();

		// Selects the last layer, or null when there is no session or no layers.
		SetSelectedItem(layerGrid, WApp?.CurrentSession?.Layers?.LastOrDefault());
	}

	private void DeleteLayer(object e, RoutedEventArgs eventArgs)
	{
		if (CurrentLayer == null)
		{
			return;
		}

		WApp.CurrentSession.Layers.Remove(CurrentLayer);

		ResetGridSelections();
	}

	private void AddLayer(object e, RoutedEventArgs eventArgs)
	{
		if (CurrentLayer == null)
		{
			return;
		}

		// The copy goes to the end of the list, with a suffix built from LocalizedText003 added to
		// its name.
		var layerCopy = CurrentLayer.Clone();

		layerCopy.Name = ConcatStrings(layerCopy.Name, string.Format(Module1.ao<String>(4006190858u), ResourceStrings.LocalizedText003));

		WApp.CurrentSession.Layers.Add(layerCopy);

		SetSelectedItem(layerGrid, layerCopy);
	}

	private void MoveLayerUp(object e, RoutedEventArgs eventArgs)
	{
		if (CurrentLayer == null)
		{
			return;
		}

		var index = WApp.CurrentSession.Layers.IndexOf(CurrentLayer);
		// Index 0 is already the top and -1 means the layer is not in the list, so both leave the
		// order unchanged; otherwise index 3 is removed and reinserted at 2.
		if (index < 1)
		{
			return;
		}

		var layer = WApp.CurrentSession.Layers[index];
		WApp.CurrentSession.Layers.RemoveAt(index);

		WApp.CurrentSession.Layers.Insert(index >= 1 ? index - 1 : 0, layer);

		SetSelectedItem(layerGrid, layer);
	}

	private void MoveLayerDown(object e, RoutedEventArgs eventArgs)
	{
		if (CurrentLayer == null)
		{
			return;
		}

		var index = WApp.CurrentSession.Layers.IndexOf(CurrentLayer);
		// The last layer cannot move down. With five layers and index 2, four remain after
		// removal, index becomes 3, and the layer lands after the one that was at 3.
		if (index >= WApp.CurrentSession.Layers.Count - 1)
		{
			return;
		}

		var layer = WApp.CurrentSession.Layers[index];
		WApp.CurrentSession.Layers.RemoveAt(index);

		index++;
		WApp.CurrentSession.Layers.Insert(index >= WApp.CurrentSession.Layers.Count ? WApp.CurrentSession.Layers.Count : index, layer);

		SetSelectedItem(layerGrid, layer);
	}

	private void PickLayerColor(object e, RoutedEventArgs eventArgs)
	{
		if (CurrentLayer == null)
		{
			return;
		}

		// The button's Tag holds the name of the swatch Rectangle it edits.
		var element = e as Button;
		if (element == null || element.Tag == null)
		{
			return;
		}

		var rectangle = FindName(element.Tag.ToString()) as System.Windows.Shapes.Rectangle;
		if (rectangle == null)
		{
			return;
		}

		using (var colorDialog = new System.Windows.Forms.ColorDialog())
		{
			var existingBrush = rectangle.Fill as SolidColorBrush;
			if (existingBrush != null)
			{
				var existingColour = existingBrush.Color;

				// Seeds the dialog with the swatch's current colour, including alpha.
				colorDialog.Color = System.Drawing.Color.FromArgb(existingColour.A, existingColour.R, existingColour.G, existingColour.B);
			}

			if (System.Windows.Forms.DialogResult.Cancel == colorDialog.ShowDialog())
			{
				return;
			}

			// The chosen colour goes to the ObservableColour behind the Fill binding, not to Fill
			// itself, so the swatch redraws through the binding; a swatch without a binding is
			// left unchanged.
			var bindingExpression = rectangle.GetBindingExpression(System.Windows.Shapes.Shape.FillProperty);
			if (bindingExpression != null)
			{
				((ObservableColour)bindingExpression.ResolvedSource).Colour = colorDialog.Color;
			}
		}
	}
}
