/*
 * Extension helpers for WPF windows, file paths and GDI+ images. Window helpers log and show
 * errors and run actions on the window's UI thread. Path helpers expand environment variables
 * before checking that a file exists. LoadImage uses that check, then expands the path again
 * itself to open the file. The image helpers load detached bitmap copies, resize proportionally,
 * recolour in place through a colour matrix, and darken a target bitmap using a kernel computed
 * over an overlay bitmap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;

internal static class Extensions {
    /// <summary>
    /// Logs the full exception before showing the dialog. The dialog text is the caller's prefix,
    /// or a localized default when it is null, followed by the exception message.
    /// </summary>
    public static void ShowErrorDialog(this Window window, Exception ex, string message = null) {
        MainApplication.Logger.Error(ex.Message, ex);
        MessageBox.Show(string.Format("{0} {1}", message ?? ResourceStrings.LocalizedText081, ex.Message), ResourceStrings.LocalizedText091, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static void OpenFile(this string filePath) {
        // The path goes straight to Process.Start with no existence check, so callers can use
        // IsExistingFilePath first.
        Process.Start(filePath);
    }

    public static bool IsExistingFilePath(this string filePath) {
        if (!string.IsNullOrEmpty(filePath)) {
            // Expansion lets paths such as %TEMP%\a.png resolve. A null or empty path returns
            // false without touching the file system.
            filePath = Environment.ExpandEnvironmentVariables(filePath);
            return File.Exists(filePath);
        }
        return false;
    }

    public static Color WithAlpha(this Color color, int alpha) {
        // Color.FromArgb throws ArgumentException when alpha is outside 0–255.
        return Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    public static Bitmap ResizeImage(this Image image, int? width = null, int? height = null) {
        if (width == null && height == null) {
            throw new InvalidOperationException("A width or height is required");
        }
        // A missing side is derived from the aspect ratio and truncated. For a 400x200 image,
        // height 100 gives ratio 2 and width 200, while width 150 alone gives height 75.
        double ratio = image.Size.Width / (double)image.Size.Height;
        width = width ?? (int)(height.Value * ratio);
        height = height ?? (int)(width.Value / ratio);
        var destRect = new Rectangle(0, 0, width.Value, height.Value);
        // A Bitmap cannot have a zero side, so a computed 0 becomes 1 while destRect keeps the
        // computed size.
        var thumbnailBitmap = new Bitmap(width > 0 ? width.Value : 1, height > 0 ? height.Value : 1);
        thumbnailBitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
        using (var graphics = Graphics.FromImage(thumbnailBitmap)) {
            // SourceCopy overwrites the new bitmap's pixels, alpha included, instead of blending
            // with its transparent start.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (var imageAttributes = new ImageAttributes()) {
                // Mirroring the edges stops bicubic sampling past the source border from pulling
                // in faint transparent fringes.
                imageAttributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }
        }
        return thumbnailBitmap;
    }

    /// <summary>
    /// Returns null when the file is missing or GDI+ rejects its data with ArgumentException. Other
    /// exceptions, such as I/O errors, propagate.
    /// </summary>
    public static Image LoadImage(string imagePath, bool useEmbeddedColourInfo) {
        Image image = null;
        try {
            if (!IsExistingFilePath(imagePath)) {
                return null;
            }
            using (var stream = new FileStream(Environment.ExpandEnvironmentVariables(imagePath), FileMode.Open, FileAccess.Read)) {
                using (var orgImage = Image.FromStream(stream)) {
                    // Image.FromStream needs its stream for the image's lifetime, so the copy
                    // keeps the result usable after both are disposed.
                    image = new Bitmap(orgImage);
                }
            }
        }
        catch (ArgumentException) {
            image = null;
        }
        return image;
    }

    public static void ApplyColorMatrix(this Image image) {
        // Redraws the image onto itself through DefaultMatrix, so its pixels are replaced in place
        // and SourceCopy keeps transformed alpha rather than blending it.
        using (var graphics = Graphics.FromImage(image)) {
            using ImageAttributes imageAttributes = new ImageAttributes();
            imageAttributes.SetColorMatrix(ColorMatrixHelper.DefaultMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
        }
    }

    /// <summary>
    /// Returns false without touching either bitmap when ScaleX is zero, because ScaleX is the
    /// divisor below. Otherwise it changes image in place.
    /// </summary>
    public unsafe static bool ApplyConvolutionFilter(this Bitmap image, Bitmap overlay, PointF position, Spacing filter, bool skipTransparentPixels, int depth, int opacity) {
        if (filter.ScaleX == 0) {
            return false;
        }

        overlay.SetResolution(image.HorizontalResolution, image.VerticalResolution);

        // Lock the images bits (like pointers in Win32 API's).
        BitmapData imgBmData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        BitmapData overlayBmData = overlay.LockBits(new Rectangle(0, 0, overlay.Width, overlay.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

        int imgBmStride = imgBmData.Stride;
        int overlayBmStride = overlayBmData.Stride;
        int overlayTwoLines = overlayBmStride * 2;

        //Gets the address of the first line.
        byte* ptrFirstPixelOfImage = (byte*)imgBmData.Scan0;
        byte* ptrFirstPixelOverlay = (byte*)overlayBmData.Scan0;

        int imgDifferenceInStride = imgBmStride - image.Width * 4;
        int overlayDifferenceInStride = overlayBmStride - overlay.Width * 4;

        // The loops stop two short because the kernel reads pixels x to x+2 on rows y and y+2.
        for (int y = 0; y < overlay.Height - 2; y++) {
            float destY = position.Y + y;
            // Overlay coordinates shift by position. With position.Y = -5, the first five overlay
            // rows fall outside the target and are skipped.
            if (destY < 0 || destY >= image.Height - 2) {
                continue;
            }

            for (int x = 0; x < overlay.Width - 2; x++) {
                float destX = position.X + x;
                if (destX < 0 || destX >= image.Width - 2) {
                    continue;
                }

                byte* ptrPixelOverlay = ptrFirstPixelOverlay + (y * (overlayBmStride + overlayDifferenceInStride * 4) + x * 4);

                // The offset 7 plus one stride is the alpha byte of pixel x+1 on row y+1, the
                // middle of the 3x3 neighbourhood.
                if (skipTransparentPixels && ptrPixelOverlay[7 + overlayBmStride] == 0) {
                    continue;
                }

                // Row y is weighted by Start, Middle and End; row y+2 by Right, Center and Left.
                // Offsets 2, 1 and 0 select red, green and blue.
                int rSum = ptrPixelOverlay[2] * filter.Start + ptrPixelOverlay[6] * filter.Middle + ptrPixelOverlay[10] * filter.End + ptrPixelOverlay[2 + overlayTwoLines] * filter.Right + ptrPixelOverlay[6 + overlayTwoLines] * filter.Center + ptrPixelOverlay[10 + overlayTwoLines] * filter.Left;
                int gSum = ptrPixelOverlay[1] * filter.Start + ptrPixelOverlay[5] * filter.Middle + ptrPixelOverlay[9] * filter.End + ptrPixelOverlay[1 + overlayTwoLines] * filter.Right + ptrPixelOverlay[5 + overlayTwoLines] * filter.Center + ptrPixelOverlay[9 + overlayTwoLines] * filter.Left;
                int bSum = ptrPixelOverlay[0] * filter.Start + ptrPixelOverlay[4] * filter.Middle + ptrPixelOverlay[8] * filter.End + ptrPixelOverlay[overlayTwoLines] * filter.Right + ptrPixelOverlay[4 + overlayTwoLines] * filter.Center + ptrPixelOverlay[8 + overlayTwoLines] * filter.Left;

                // With channel sums of 900 and ScaleX 3, the value is 300 and is capped at 255.
                // Only the upper bound is clamped here.
                int newValueForPixel = (rSum + gSum + bSum) / filter.ScaleX;
                newValueForPixel += filter.Offset;

                if (newValueForPixel > 255) {
                    newValueForPixel = 255;
                }

                // Depth is a percentage of 255, so 100 adds 255. Opacity then scales the value
                // down: value 100 at opacity 50 loses round(50), leaving 50.
                newValueForPixel += (int)Math.Round(depth * 2.55);
                newValueForPixel -= (int)Math.Round(newValueForPixel * ((100L - opacity) / 100d));

                byte* ptrMarkPixel = ptrFirstPixelOfImage + ((int)destY * (imgBmStride + imgDifferenceInStride * 4) + (int)destX * 4);

                // The same amount is subtracted from bytes 4 to 6 past the destination address,
                // which are the blue, green and red of the following pixel.
                int b = ptrMarkPixel[4] - newValueForPixel;
                int g = ptrMarkPixel[5] - newValueForPixel;
                int r = ptrMarkPixel[6] - newValueForPixel;

                // Clamping is needed before the byte casts, which would otherwise wrap, turning
                // -20 into 236.
                if (b < 0) {
                    b = 0;
                }
                if (b > 255) {
                    b = 255;
                }

                if (g < 0) {
                    g = 0;
                }
                if (g > 255) {
                    g = 255;
                }

                if (r < 0) {
                    r = 0;
                }
                if (r > 255) {
                    r = 255;
                }

                ptrMarkPixel[4] = (byte)b;
                ptrMarkPixel[5] = (byte)g;
                ptrMarkPixel[6] = (byte)r;
            }
        }

        // The overlay was locked read-only. Unlocking the image commits the written bytes back to
        // it.
        overlay.UnlockBits(overlayBmData);
        image.UnlockBits(imgBmData);
        return true;
    }

    public static void RunOnDispatcher(this Window window, Action action) {
        // Runs inline on the owning thread. From any other thread, Invoke blocks the caller until
        // the UI thread has run the action.
        if (window.Dispatcher.CheckAccess()) {
            action();
        }
        else {
            window.Dispatcher.Invoke(action);
        }
    }
}
