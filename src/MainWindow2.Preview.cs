/*
 * Converts the processor's preview image into a frozen WPF bitmap for the preview pane. It also
 * fills the info line with the current source's location and either its item count or its file
 * size. The smaller helpers handle closing by refreshing and then queuing a session save. They
 * collapse two menus when WatermarkService.ConfigureLayer(null) is true, and create output folders
 * for enabled save-to-file profiles when the session shows results on completion.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Watermark.Models;

public partial class MainWindow2
{
	private void HandleClosing(object sender, EventArgs e)
	{
		RefreshOnUiThread();
		// OnWindowRendered only queues SubmitSession on the dispatcher, so the save runs after
		// this handler returns.
		OnWindowRendered(sender, e);
	}

	private void RefreshPreview()
	{
		System.Drawing.Image clone = (System.Drawing.Image)WApp.Processor.PreviewImage.Clone();
		Bitmap bitmap = new Bitmap(clone);
		// The HBITMAP is a GDI handle that outlives the Bitmap. It is freed with DeleteObject only
		// after the BitmapSource has been built from it.
		IntPtr hBitmap = bitmap.GetHbitmap();
		clone.Dispose();
		bitmap.Dispose();
		BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		// Freezing makes the bitmap read-only and usable from any thread.
		bitmapSource.Freeze();
		NativeMethods.DeleteObject(hBitmap);
		PreviewImage.Source = bitmapSource;
		InfoTextBlock.Text = null;
		if (CurrentImageSource == null)
		{
			return;
		}
		ImageSourceType imageSourceType = CurrentImageSource.ImageSourceType;
		switch (imageSourceType)
		{
			case ImageSourceType.Folder:
				if (CurrentImageSource != null)
				{
					// The plural suffix is added unless the count is 1. For example, a folder
					// "Photos" with 3 items shows "Photos 3S", and with 1 item it shows "Photos
					// 1".
					InfoTextBlock.Text = string.Format("{0} {1}{2}", CurrentImageSource.SourceLocation, CurrentImageSource.NumberOfItems, CurrentImageSource.NumberOfItems == 1 ? string.Empty : "S");
				}

				return;
			case ImageSourceType.SingleImage:
				FileInfo fileInfo = new FileInfo(CurrentImageSource.SourceLocation);
				// -1 marks a missing file, so only the location is shown. For example, 2,097,152
				// bytes gives 2 and shows "(2 MB)".
				double num = fileInfo.Exists ? fileInfo.Length / 1024d / 1024d : -1d;
				InfoTextBlock.Text = string.Format("{0} {1}", CurrentImageSource.SourceLocation,
					num == -1d ? string.Empty : string.Format("({0} MB)", num));

				return;
			default:
				// Any other source type throws, so a new type needs its own case here.
				throw new ArgumentOutOfRangeException();
		}
	}

	private void UpdateMenuVisibility()
	{
		// When ConfigureLayer(null) returns true, both the Profile and the Watermark menu items
		// are collapsed.
		bool flag = WatermarkService.ConfigureLayer(null);
		ProfileMenuItem.Visibility = flag ? Visibility.Collapsed : Visibility.Visible;
		WatermarkMenuItem.Visibility = flag ? Visibility.Collapsed : Visibility.Visible;
	}

	private void SubmitSession()
	{
		WApp.Processor.SaveChanges(WApp.CurrentSession, CurrentImageSource);
	}

	private void ProcessProfiles()
	{
		// The folders are created only when the session exists and asks to show watermarked images
		// on completion.
		if (WApp.CurrentSession == null || !WApp.CurrentSession.ShowWatermarkedImagesWhenComplete)
		{
			return;
		}

		foreach (Profile profile in WApp.CurrentSession.Profiles)
		{
			if (!profile.Enabled)
			{
				continue;
			}

			if (profile.FileSaveToFileEnabled)
			{
				CreateDirectory(profile.FileDestination);
			}
		}
	}
}
