/*
 * Extension helpers for WPF windows, file paths and System.Drawing images, plus one for running
 * work on a window's UI thread. CreateNewResizedImage and ImageFromFileCloned return new bitmaps
 * that the caller must dispose. ConvertToGreyscale and TransparentEmboss change the bitmap passed
 * to them in place. TransparentEmboss works on raw pixel memory under LockBits: it filters an
 * overlay through a convolution kernel and subtracts the result from the target image's colour
 * bytes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using Watermark.Processing;
using Size = System.Drawing.Size;

namespace Watermark.Lib
{
    static class Extensions
    {
        /// <summary>
        /// Logs the exception first, then shows a blocking error box. Its text is the given
        /// message, or a generic prompt when that is null, followed by a blank line and the
        /// exception's own message.
        /// </summary>
        public static void DisplayException(this Window form,
            Exception ex,
            string message = null)
        {
            App.Logger.Error(ex.Message, ex);

            string txt = (message ?? I8n.Strings.PromptGenericExceptionMessage) + "\r\n\r\n" + ex.Message;

            MessageBox.Show(txt, I8n.Strings.PromptTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void OpenAsLink(this string link)
        {
            Process.Start(link);
        }

        public static bool IsFileAvailable(this string path)
        {
            // Environment variables in the path, such as %TEMP%, are expanded before the existence
            // check; a null or empty path returns false without touching the file system.
            return !string.IsNullOrEmpty(path) && File.Exists(Environment.ExpandEnvironmentVariables(path));
        }

        /// <summary>
        /// Keeps the RGB channels and replaces only alpha, which must be 0 to 255 because
        /// Color.FromArgb throws outside that range.
        /// </summary>
        public static Color SetTransparency(this Color colour, int alpha)
        {
            return Color.FromArgb(alpha, colour.R, colour.G, colour.B);
        }

        /// <summary>
        /// If only one dimension is given, the other follows the source aspect ratio; if both are
        /// given, the image is stretched to fit them.
        /// </summary>
        public static Bitmap CreateNewResizedImage(this Image image, int? width = null, int? height = null)
        {
            if (!width.HasValue && !height.HasValue)
                throw new InvalidOperationException("Resize Image: Width and height cannot be both null!");

            Size original = image.Size;
            // Example: a 1000x500 source gives a ratio of 2.0, so width 400 alone yields h = 200
            // and height 100 alone yields w = 200; the int casts truncate any fraction.
            double ratio = (double)original.Width / original.Height;

            int w = width ?? (int)(height.Value * ratio);
            int h = height ?? (int)(width.Value / ratio);

            var destRect = new Rectangle(0, 0, w, h);
            // A size that truncates to zero is raised to 1 because Bitmap rejects zero dimensions;
            // destRect still uses the raw values.
            var destImage = new Bitmap(w > 0 ? w : 1, h > 0 ? h : 1);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics g = Graphics.FromImage(destImage))
            {
                // SourceCopy writes source pixels, alpha included, instead of blending them onto
                // the new bitmap's transparent background.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // With mirrored tiling, the bicubic filter samples reflected edge pixels past
                    // the source border instead of empty space, which keeps the edges from fading.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);

                    g.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// Returns a bitmap that no longer depends on the file, so the file is closed when this
        /// returns; the caller owns and disposes the result.
        /// </summary>
        public static Image ImageFromFileCloned(this string path, bool useEmbeddedColourInfo)
        {
            try
            {
                // A missing path gives null rather than an exception.
                if (!IsFileAvailable(path))
                    return null;

                Bitmap bmpClone;

                using (var fs = new FileStream(Environment.ExpandEnvironmentVariables(path), FileMode.Open, FileAccess.Read))
                {
                    using (Image img = Image.FromStream(fs))
                    {
                        // Copying into a new Bitmap is what allows the stream to be closed, since
                        // an image from Image.FromStream needs its stream open for its whole
                        // lifetime.
                        bmpClone = new Bitmap(img);
                        // The copy keeps the source's DPI, which output saved as is preserves.
                        bmpClone.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                    }
                }

                return bmpClone;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Draws the image onto itself through the greyscale colour matrix; SourceCopy makes each
        /// new pixel replace the old one rather than blend with it.
        /// </summary>
        public static void ConvertToGreyscale(this Image image)
        {
            using (Graphics gfx = Graphics.FromImage(image))
            {
                using var attributes = new ImageAttributes();
                attributes.SetColorMatrix(Matrices.GreyScaleMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                gfx.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                gfx.DrawImage(image,
                    new Rectangle(0, 0, image.Width, image.Height),
                    0,
                    0,
                    image.Width,
                    image.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
        }

        /// <summary>
        /// Filters the overlay with kernel m and subtracts the result from the blue, green and red
        /// bytes of image at dest, leaving its alpha bytes alone. Returns false without changing
        /// anything when m.Factor is 0, which would divide by zero; otherwise it returns true. The
        /// overlay's resolution is set to match image's.
        /// </summary>
        public static unsafe bool TransparentEmboss(this Bitmap image,
            Bitmap overlay,
            PointF dest,
            ConvMatrix m,
            bool skipTransparentPixels,
            int offset3D,
            int opacity)
        {
            if (m.Factor == 0) return false;

            overlay.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            // Both bitmaps are locked as 32-bit ARGB, so each pixel is four bytes in B, G, R, A
            // order whatever format they are stored in.
            BitmapData bmData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            BitmapData bmSrc = overlay.LockBits(new Rectangle(0, 0, overlay.Width, overlay.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int stride = bmData.Stride;
            int strideSrc = bmSrc.Stride;
            int strideSrc2 = strideSrc * 2;
            System.IntPtr scan0 = bmData.Scan0;
            System.IntPtr scanSrc = bmSrc.Scan0;
            byte* p = (byte*)(void*)scan0;
            byte* pSrc = (byte*)(void*)scanSrc;
            int nOffset = stride - image.Width * 4;
            int nOffsetSrc = strideSrc - overlay.Width * 4;
            // Rows and columns stop two short of the overlay's size because each step reads a 3x3
            // block reaching x + 2 and y + 2.
            for (int y = 0; y < overlay.Height - 2; ++y)
            {
                float destY = dest.Y + y;
                if (destY < 0)
                    continue;

                // Negative positions, and those within two pixels of the target's right or bottom
                // edge, are skipped, so an overlay hanging off any side is clipped.
                if (destY >= image.Height - 2)
                    continue;

                for (int x = 0; x < overlay.Width - 2; ++x)
                {
                    float destX = dest.X + x;
                    if (destX < 0)
                        continue;

                    if (destX >= image.Width - 2)
                        continue;

                    byte* addr = pSrc + (y*(strideSrc + nOffsetSrc*4) + x*4);

                    // Reads the alpha byte of the neighbourhood's centre pixel (bytes run B, G,
                    // R, A); a fully transparent centre leaves the target untouched.
                    if (skipTransparentPixels && addr[7 + strideSrc] == 0)
                        continue;

                    // Weighted sum of the red bytes over the top and bottom rows of the 3x3 block;
                    // the middle row's weights are not used. nPixel2 and nPixel3 do the same for
                    // green and blue.
                    int nPixel = ((addr[2]*m.TopLeft) + (addr[6]*m.TopMid) + (addr[10]*m.TopRight) +
                                  (addr[2 + strideSrc2]*m.BottomLeft) + (addr[6 + strideSrc2]*m.BottomMid) +
                                  (addr[10 + strideSrc2]*m.BottomRight));

                    int nPixel2 = ((addr[1]*m.TopLeft) + (addr[5]*m.TopMid) + (addr[9]*m.TopRight) +
                                   (addr[1 + strideSrc2]*m.BottomLeft) + (addr[5 + strideSrc2]*m.BottomMid) +
                                   (addr[9 + strideSrc2]*m.BottomRight));

                    int nPixel3 = ((addr[0]*m.TopLeft) + (addr[4]*m.TopMid) + (addr[8]*m.TopRight) +
                                   (addr[0 + strideSrc2]*m.BottomLeft) + (addr[4 + strideSrc2]*m.BottomMid) +
                                   (addr[8 + strideSrc2]*m.BottomRight));

                    // Example: red, green and blue sums of 30, 20 and 10 with Factor 1 and Offset
                    // 0 give 60. The cap of 255 only limits from above, and a negative total
                    // brightens the target because it is later subtracted.
                    int nPixelTotal = (nPixel + nPixel2 + nPixel3) / m.Factor;
                    nPixelTotal += m.Offset;

                    if (nPixelTotal > 255)
                        nPixelTotal = 255;

                    // offset3D is scaled as a percentage of 255 and added after the cap, so 50
                    // adds round(127.5) = 128.
                    nPixelTotal += (int)Math.Round(offset3D * 2.55);

                    // Keeps opacity percent of the value: at 40, 200 becomes 200 - round(120) = 80.
                    nPixelTotal -= (int)Math.Round(nPixelTotal * ((100 - opacity) / (double)100));

                    // IMAGE
                    byte* dPixel = p + ((int)destY * (stride + nOffset * 4) + (int)destX * 4);

                    // Bytes 4 to 6 from the computed address are the blue, green and red of the
                    // pixel after the one addressed. Each loses the same amount and is clamped to
                    // 0..255; for example, 100 minus 60 gives 40 and 30 minus 60 gives 0.
                    int b = (dPixel[4] - nPixelTotal);
                    int g = (dPixel[5] - nPixelTotal);
                    int r = (dPixel[6] - nPixelTotal);

                    if (r < 0) r = 0;
                    if (r > 255) r = 255;
                    if (g < 0) g = 0;
                    if (g > 255) g = 255;
                    if (b < 0) b = 0;
                    if (b > 255) b = 255;

                    dPixel[4] = (byte)b;
                    dPixel[5] = (byte)g;
                    dPixel[6] = (byte)r;
                }
            }

            // Unlocking writes the changed bytes back into image; both locks must be released
            // before either bitmap is used again.
            overlay.UnlockBits(bmSrc);
            image.UnlockBits(bmData);

            return true;
        }

        /// <summary>
        /// Runs action on the window's UI thread, directly if already on it, otherwise through
        /// Dispatcher.Invoke. Invoke blocks until the action finishes and rethrows its exceptions
        /// to the caller.
        /// </summary>
        public static void Dispatch(this Window wnd, Action action)
        {
            if (wnd.Dispatcher.CheckAccess())
                action();
            else
                wnd.Dispatcher.Invoke(action);
        }
    }
}
