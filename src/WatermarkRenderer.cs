/*
 * Draws watermark layers onto a System.Drawing image in place and fills text placeholders from a
 * counter and from file and EXIF metadata. RenderLayers walks the session's enabled layers in
 * order and then one extra configured layer. Each layer passes through RenderLayer, which paints a
 * cross, a border, a QR code, an image and text, each skipped when its settings are empty. Every
 * step places its item with GetLayerBounds and, for the barcode, image and text, tiles it with
 * RepeatLayer. Text goes through BuildText, which advances the layer's counter on final renders
 * and so changes layer state between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using log4net;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.FileSystem;
using Watermark.Models;
using ZXing;
using ZXing.QrCode;

/// <summary>
/// Each drawing step creates its own Graphics on the target image, so later steps paint over
/// earlier ones and nothing is held between calls apart from the preview loader.
/// </summary>
internal class WatermarkRenderer : WatermarkContext //Process Image
{
    /// <summary>
    /// Placeholder that BuildText swaps for the layer's current counter value; it is left as
    /// literal text when the layer has no counter start.
    /// </summary>
    public const string CounterToken = @"$(counter)";

    /// <summary>
    /// Used only for preview loads of a layer's overlay image; RenderImage resets it whenever a
    /// layer has no existing image file.
    /// </summary>
    private readonly ImageLoader _imageLoader;
    private readonly ILog _log;

    internal WatermarkRenderer(ILog log)
    {
        _imageLoader = new ImageLoader(log, @"Processed Image");
        _log = log;
    }

    /// <summary>
    /// The layer list is copied with ToArray before iterating, so the loop walks a fixed snapshot
    /// of the session's layers. Disabled layers are skipped but keep their place in the order, and
    /// each later layer draws over the earlier ones.
    /// </summary>
    public void RenderLayers(WatermarkRequest request, Image image, bool preview)
    {
        foreach (var layer in request.Session.Layers.ToArray())
        {
            if (!layer.Enabled)
            {
                continue;
            }

            _log.Debug(string.Format(@"Layer: {0}", layer.Name));
            RenderLayer(request, layer, image, preview);
        }

        // A fresh Layer set up by WatermarkService.ConfigureLayer is always rendered last,
        // whatever the session holds, so it sits above every session layer.
        var overlay = new Layer();
        WatermarkService.ConfigureLayer(overlay);
        RenderLayer(request, overlay, image, preview);
    }

    /// <summary>
    /// Maps each placeholder that BuildText looks for in watermark text to a tuple: Item1 is a
    /// localized label, Item2 the tag id looked up in a metadata directory, and Item3 the directory
    /// type, which subclasses also match. A new dictionary is built on every call.
    /// </summary>
    public static IDictionary<string, Tuple<string, int, Type>> GetMetadataTagMap()
    {
        //Filesystem data
        return new Dictionary<string, Tuple<string, int, Type>>
                {
                    {@"FILE_FILE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText050, 1, typeof (FileMetadataDirectory))},
                    {@"FILE_DIR", new Tuple<string, int, Type>(ResourceStrings.LocalizedFileModifiedDate, 3, typeof (FileMetadataDirectory))},
                    {@"FILE_ABSOLUTE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText051, 2, typeof (FileMetadataDirectory))},
                    //EXIF data
                    {@"EXIF_MODEL", new Tuple<string, int, Type>(ResourceStrings.LocalizedText021, 272, typeof (ExifDirectoryBase))},
                    {@"EXIF_MAKE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText012, 271, typeof (ExifDirectoryBase))},
                    {@"EXIF_SENSING_METHOD", new Tuple<string, int, Type>(ResourceStrings.LocalizedText015, 42032, typeof (ExifDirectoryBase))},
                    {@"EXIF_ISO", new Tuple<string, int, Type>(ResourceStrings.LocalizedText016, 34855, typeof (ExifDirectoryBase))},
                    {@"EXIF_EXPOSURE_PROGRAM", new Tuple<string, int, Type>(ResourceStrings.LocalizedText019, 34850, typeof (ExifDirectoryBase))},
                    {@"EXIF_EXPOSURE_MODE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText027, 41986, typeof (ExifDirectoryBase))},
                    {@"EXIF_METERING_MODE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText039, 37383, typeof (ExifDirectoryBase))},
                    {@"EXIF_FOCAL_LENGTH", new Tuple<string, int, Type>(ResourceStrings.LocalizedText040, 37386, typeof (ExifDirectoryBase))},
                    {@"EXIF_MAX_APERTURE", new Tuple<string, int, Type>(ResourceStrings.LocalizedUserComment, 37510, typeof (ExifDirectoryBase))},
                    {@"EXIF_APERTURE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText031, 256, typeof (ExifDirectoryBase))},
                    {@"EXIF_FNUMBER", new Tuple<string, int, Type>(ResourceStrings.LocalizedText029, 257, typeof (ExifDirectoryBase))},
                    {@"EXIF_EXPOSURE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText046, 282, typeof (ExifDirectoryBase))},
                    {@"EXIF_FLASH", new Tuple<string, int, Type>(ResourceStrings.LocalizedText047, 283, typeof (ExifDirectoryBase))},
                    {@"EXIF_WB", new Tuple<string, int, Type>(ResourceStrings.LocalizedText030, 37393, typeof (ExifDirectoryBase))},
                    {@"EXIF_LIGHT_SOURCE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText028, 270, typeof (ExifDirectoryBase))},
                    {@"EXIF_FOCAL_LENGTH_35MM", new Tuple<string, int, Type>(ResourceStrings.LocalizedText042, 42016, typeof (ExifDirectoryBase))},
                    {@"EXIF_LENS_MODEL", new Tuple<string, int, Type>(ResourceStrings.LocalizedText038, 274, typeof (ExifDirectoryBase))},
                    {@"EXIF_LENS_MAKE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText023, 37385, typeof (ExifDirectoryBase))},
                    {@"EXIF_LENS_APERTURES", new Tuple<string, int, Type>(ResourceStrings.LocalizedApertureValue, 37378, typeof (ExifDirectoryBase))},
                    {@"EXIF_LENS_SPEC", new Tuple<string, int, Type>(ResourceStrings.LocalizedText025, 37386, typeof (ExifDirectoryBase))},
                    {@"EXIF_SHARPNESS", new Tuple<string, int, Type>(ResourceStrings.LocalizedFNumber, 33437, typeof (ExifDirectoryBase))},
                    {@"EXIF_CONTRAST", new Tuple<string, int, Type>(ResourceStrings.LocalizedText022, 41493, typeof (ExifDirectoryBase))},
                    {@"EXIF_DEVICE_SETTINGS", new Tuple<string, int, Type>(ResourceStrings.LocalizedText037, 37383, typeof (ExifDirectoryBase))},
                    {@"EXIF_SATURATION", new Tuple<string, int, Type>(ResourceStrings.LocalizedText041, 37377, typeof (ExifDirectoryBase))},
                    {@"EXIF_GAIN", new Tuple<string, int, Type>(ResourceStrings.LocalizedText044, 37384, typeof (ExifDirectoryBase))},
                    {@"EXIF_FPX_VER", new Tuple<string, int, Type>(ResourceStrings.LocalizedText045, 41987, typeof (ExifDirectoryBase))},
                    {@"EXIF_FOCAL_PLANE_RESOLUTION_UNIT", new Tuple<string, int, Type>(ResourceStrings.LocalizedText014, 37379, typeof (ExifDirectoryBase))},
                    {@"EXIF_X_RESOLUTION", new Tuple<string, int, Type>(ResourceStrings.LocalizedText017, 40961, typeof (ExifDirectoryBase))},
                    {@"EXIF_Y_RESOLUTION", new Tuple<string, int, Type>(ResourceStrings.LocalizedText018, 41992, typeof (ExifDirectoryBase))},
                    {@"EXIF_EQUIP_VER", new Tuple<string, int, Type>(ResourceStrings.LocalizedText010, 41989, typeof (ExifDirectoryBase))},
                    {@"EXIF_FLASH_STROBE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText013, 33423, typeof (ExifDirectoryBase))},
                    {@"EXIF_SPECTRAL", new Tuple<string, int, Type>(ResourceStrings.LocalizedText020, 41995, typeof (ExifDirectoryBase))},
                    {@"EXIF_SCENE_MODE", new Tuple<string, int, Type>(ResourceStrings.LocalizedText024, 41483, typeof (ExifDirectoryBase))},
                    {@"EXIF_CONTROL_BY", new Tuple<string, int, Type>(ResourceStrings.LocalizedText032, 65002, typeof (ExifDirectoryBase))},
                    {@"EXIF_GPS_LAT", new Tuple<string, int, Type>(ResourceStrings.LocalizedText033, 42035, typeof (ExifDirectoryBase))},
                    {@"EXIF_GPS_LONG", new Tuple<string, int, Type>(ResourceStrings.LocalizedText034, 42036, typeof (ExifDirectoryBase))},
                    {@"EXIF_GPS_ALT", new Tuple<string, int, Type>(ResourceStrings.LocalizedText035, 42037, typeof (ExifDirectoryBase))},
                    {@"EXIF_MODEL_SERIAL", new Tuple<string, int, Type>(ResourceStrings.LocalizedText036, 42034, typeof (ExifDirectoryBase))},
        };
    }

    /// <summary>
    /// The order fixes the stacking within one layer: cross at the bottom, then border, barcode and
    /// image, with text on top.
    /// </summary>
    private void RenderLayer(WatermarkRequest request, Layer layer, Image image, bool preview)
    {
        RenderCross(layer, image);
        RenderBorder(layer, image);
        RenderBarcode(layer, image);
        RenderImage(request, layer, image, preview);
        RenderText(request, layer, image, preview);
    }

    /// <summary>
    /// Maps the layer's text style onto fill, outline and shadow settings for the drawing overload
    /// below; an unknown style throws ArgumentOutOfRangeException.
    /// </summary>
    private void RenderText(WatermarkRequest request, Layer layer, Image image, bool preview)
    {
        var textStyle = layer.TextStyle;

        switch (textStyle)
        {
            case TextStyle.Normal:
                {
                    RenderText(request, layer, image, preview,
                        layer.TextColour.Colour.WithAlpha(layer.TransparencyAlpha),
                        layer.TextBorderColour.Colour.WithAlpha(layer.TransparencyAlpha),
                        layer.TextBorderWidth, 0, Color.Transparent);
                    break;
                }
            // Embossed forces a white outline and a black shadow; with a border width of 0 both
            // outline width and shadow offset fall back to 1.
            case TextStyle.Embossed:
                {
                    RenderText(request, layer, image, preview,
                        layer.TextColour.Colour.WithAlpha(layer.TransparencyAlpha),
                        Color.White.WithAlpha(layer.TransparencyAlpha), layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
                        layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
                        Color.Black.WithAlpha(layer.TransparencyAlpha));
                    break;
                }
            // Fill, outline and shadow alphas are fractions of the layer alpha: with
            // TransparencyAlpha 210 the fill gets 30 and the outline and shadow get 105.
            case TextStyle.TransparentEmbossed:
                {
                    RenderText(request, layer, image, preview,
                        Color.Black.WithAlpha(layer.TransparencyAlpha / 7),
                        Color.White.WithAlpha(layer.TransparencyAlpha / 2), layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
                        layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
                        Color.Black.WithAlpha(layer.TransparencyAlpha / 2));
                    break;
                }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }


    /// <summary>
    /// Measures the built text, places it with GetLayerBounds, then for each tile turns the text
    /// into a path and fills it, adding an offset shadow outline and a border outline when
    /// borderWidth is above 0.
    /// </summary>
    private void RenderText(WatermarkRequest request, Layer layer, Image image, bool preview,
                            Color textColour, Color borderColour, int borderWidth, int shadowOffset,
                            Color shadowColour)
    {
        // No text means nothing is drawn and BuildText is not called, so the counter does not
        // advance for this layer.
        if (string.IsNullOrEmpty(layer.TextWatermarkText))
        {
            return;
        }

        var imageSize = image.Size;
        var maxDimension = Math.Max(imageSize.Width, imageSize.Height);
        var sizeUnits = layer.TextSizeUnits > 0f ? layer.TextSizeUnits : 1f;
        // In percentage mode the size is a share of the longer image side in pixels: a 4000x3000
        // image with 5 units gives a 200 px font. Otherwise the units are used as points. Units of
        // 0 or less become 1.
        var fontSize = layer.TextSizePercentageOfImage ? maxDimension / 100f * sizeUnits : sizeUnits;

        var fontStyle = FontStyle.Regular;

        if (layer.TextBold)
        {
            fontStyle |= FontStyle.Bold;
        }

        if (layer.TextItalic)
        {
            fontStyle |= FontStyle.Italic;
        }

        if (layer.TextUnderline)
        {
            fontStyle |= FontStyle.Underline;
        }

        // A layer with no font name draws nothing, even when it has text.
        if (string.IsNullOrEmpty(layer.TextFont))
        {
            return;
        }

        // The font unit follows the size mode, so MeasureString and the path size below work in
        // the same unit.
        using (var fontFamily = new FontFamily(layer.TextFont))
        using (var font = new Font(fontFamily, fontSize, fontStyle,
                                   layer.TextSizePercentageOfImage ? GraphicsUnit.Pixel : GraphicsUnit.Point))
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.TextRenderingHint = layer.TextSmooth ? TextRenderingHint.AntiAlias : TextRenderingHint.SingleBitPerPixelGridFit;

            var text = BuildText(layer, request.ImageSource, preview);

            // Left justification wins over centre; with neither set the text aligns to the far
            // side.
            var alignment = layer.TextJustifyLeft
                                ? StringAlignment.Near
                                : layer.TextJustifyCentre ? StringAlignment.Center : StringAlignment.Far;

            var textSize = graphics.MeasureString(text, font);
            // Bounds use the measured, unrotated text size, so rotated text is positioned by its
            // unrotated box.
            var bounds = GetLayerBounds(layer, textSize, image.Size);

            using (var brush = new SolidBrush(textColour))
            {
                //Iterate and render all copies
                RepeatLayer(layer, image.Size, bounds, textSize, tile =>
                    {
                        // Saving the state and restoring it after each tile keeps one tile's
                        // rotation and translation from carrying into the next.
                        var state = graphics.Save();

                        graphics.ResetTransform();
                        // The rotation is applied first and the translation appended after it, so
                        // the text turns about the path origin and is then moved to the tile
                        // centre.
                        graphics.RotateTransform(layer.TextAngle);
                        graphics.TranslateTransform(tile.X + tile.Width / 2f, tile.Y + tile.Height / 2f, MatrixOrder.Append);

                        var origin = PointF.Empty;

                        // The origin is relative to the tile centre and pairs with the
                        // StringFormat alignment: Near starts the text at the tile's left edge,
                        // Center centres it on the middle, and Far ends it at the right edge, all
                        // from the tile's top.
                        switch (alignment)
                        {
                            case StringAlignment.Near:
                                origin = new PointF(-(tile.Width / 2f), -(tile.Height / 2f));
                                break;
                            case StringAlignment.Center:
                                origin = new PointF(0f, -(tile.Height / 2f));
                                break;
                            case StringAlignment.Far:
                                origin = new PointF(tile.Width / 2f, -(tile.Height / 2f));
                                break;
                        }

                        using (var path = new GraphicsPath())
                        {
                            //AddString takes pixels, so points are converted at the image's resolution as MeasureString does
                            path.AddString(text, font.FontFamily, (int)font.Style, font.Unit == GraphicsUnit.Point ? font.Size * graphics.DpiY / MetricConstants.PointsPerInch : font.Size, origin, new StringFormat { Alignment = alignment });

                            // The fill is drawn first, so the shadow and border outlines that
                            // follow are painted over its edges.
                            graphics.FillPath(brush, path);

                            if (borderWidth > 0)
                            {
                                using (var pen = new Pen(borderColour))
                                {
                                    // The shadow outline is drawn shifted right and down by the
                                    // offset, and the shift is undone at once so the border
                                    // outline lands on the unshifted path.
                                    if (shadowOffset > 0)
                                    {
                                        using (var shadowPen = new Pen(shadowColour))
                                        {
                                            graphics.TranslateTransform(shadowOffset, shadowOffset);
                                            // Outline widths grow with the image width and with
                                            // the offset or border width, so the same settings
                                            // give comparable strokes on large and small images.
                                            shadowPen.Width = image.Width / MetricConstants.ThousandScale * shadowOffset;
                                            graphics.DrawPath(shadowPen, path);
                                            graphics.TranslateTransform(-shadowOffset, -shadowOffset);
                                        }
                                    }

                                    pen.Width = image.Width / MetricConstants.ThousandScale * borderWidth;
                                    graphics.DrawPath(pen, path);
                                }
                            }
                        }

                        graphics.Restore(state);
                    });
            }
        }
    }

    /// <summary>
    /// Places an item of itemSize inside areaSize by one of nine anchors, then shifts it by offsets
    /// given as percentages of the area. Example: area 1000x800, item 200x100, Bottom_Right and
    /// OffsetX 5 give location (850, 700), so the item runs 50 px past the right edge. Only the
    /// location is computed; the size stays itemSize.
    /// </summary>
    private RectangleF GetLayerBounds(Layer layer, SizeF itemSize, SizeF areaSize)
    {
        // Offsets are added for every anchor, including right and bottom ones, so a positive
        // offset always moves right or down.
        var offsetX = areaSize.Width / 100 * layer.OffsetX;
        var offsetY = areaSize.Height / 100 * layer.OffsetY;
        var bounds = new RectangleF { Size = itemSize };

        switch (layer.LayerPosition)
        {
            case LayerPosition.Top_Left:
                bounds.Location = new PointF(offsetX, offsetY);
                break;
            case LayerPosition.Top_Centre:
                bounds.Location = new PointF(offsetX + ((areaSize.Width / 2f) - itemSize.Width / 2), offsetY);
                break;
            case LayerPosition.Top_Right:
                bounds.Location = new PointF(offsetX + areaSize.Width - itemSize.Width, offsetY);
                break;
            case LayerPosition.Middle_Left:
                bounds.Location = new PointF(offsetX, offsetY + ((areaSize.Height / 2f) - itemSize.Height / 2));
                break;
            case LayerPosition.Middle_Centre:
                bounds.Location = new PointF(offsetX + ((areaSize.Width / 2f) - itemSize.Width / 2), offsetY + ((areaSize.Height / 2f) - itemSize.Height / 2));
                break;
            case LayerPosition.Middle_Right:
                bounds.Location = new PointF(offsetX + areaSize.Width - itemSize.Width, offsetY + ((areaSize.Height / 2f) - itemSize.Height / 2));
                break;
            case LayerPosition.Bottom_Left:
                bounds.Location = new PointF(offsetX, offsetY + areaSize.Height - itemSize.Height);
                break;
            case LayerPosition.Bottom_Centre:
                bounds.Location = new PointF(offsetX + ((areaSize.Width / 2f) - itemSize.Width / 2), offsetY + areaSize.Height - itemSize.Height);
                break;
            case LayerPosition.Bottom_Right:
                bounds.Location = new PointF(offsetX + areaSize.Width - itemSize.Width, offsetY + areaSize.Height - itemSize.Height);
                break;
            // Any anchor outside the nine handled values throws.
            default:
                throw new ArgumentOutOfRangeException();
        }

        return bounds;
    }

    /// <summary>
    /// Calls draw at the first bounds and then steps by the item size. Horizontal repeat keeps
    /// adding the item width while X is still inside the area, and vertical repeat moves down one
    /// item height and restarts rows at X = 0. With neither flag set it draws exactly once.
    /// </summary>
    private void RepeatLayer(Layer layer, SizeF areaSize, RectangleF bounds, SizeF itemSize, Action<RectangleF> draw)
    {
        while (true)
        {
            draw.Invoke(bounds);

            // The check happens after drawing, so a row ends with a copy placed at or past the
            // right edge: width 100, item 30 and start 10 give copies at 10, 40, 70 and 100.
            if (layer.RepeatHorizontally && bounds.X < areaSize.Width)
            {
                bounds.X += itemSize.Width;
                continue;
            }

            if (!layer.RepeatVertically || bounds.Y >= areaSize.Height)
            {
                break;
            }

            bounds.Y += itemSize.Height;

            // Only the first row starts at the anchored X; later rows begin at the left edge, and
            // without horizontal repeat they keep the original X.
            if (layer.RepeatHorizontally)
            {
                bounds.X = 0f;
            }
        }
    }

    /// <summary>
    /// Loads the layer's image file, scales it to a percentage of the target's longer side, then
    /// either embosses it into the target or draws it with alpha, optional greyscale and an
    /// optional transparent colour, tiled by RepeatLayer.
    /// </summary>
    private void RenderImage(WatermarkRequest request, Layer layer, Image image, bool preview)
    {
        // A missing file also clears the preview loader.
        if (!layer.ImageSource.IsExistingFilePath())
        {
            _imageLoader.Reset();
            return;
        }

        // Previews go through the shared loader, while final renders load straight from the path
        // and honour the session's embedded colour setting.
        var bitmap =
            (Bitmap)(preview
                         ? _imageLoader.LoadImage(layer.ImageSource, true, true)
                         : layer.ImageSource.LoadImage(request.Session.UseEmbeddedColourInformation));

        if (bitmap == null)
        {
            return;
        }

        try
        {
            var imageSize = image.Size;
            var maxDimension = Math.Max(imageSize.Width, imageSize.Height);
            var isLandscape = imageSize.Width > imageSize.Height;
            // The size is a share of the target's longer side: a 4000x3000 target with
            // ImageSizePercent 10 gives 400.
            var targetSize = (int)(maxDimension / 100d * layer.ImageSizePercent);

            //A final render's loaded bitmap is disposed once resized; a preview's stays with the loader
            var loaded = bitmap;
            // A landscape target fixes the overlay width, any other target fixes its height, and
            // the other side is left to ResizeImage. The finally block disposes the resized
            // bitmap.
            bitmap = isLandscape ? bitmap.ResizeImage(targetSize, null) : bitmap.ResizeImage(null, targetSize);
            if (!preview) loaded.Dispose();

            var bounds = GetLayerBounds(layer, bitmap.Size, image.Size);

            //Iterate and render all copies
            if (layer.ImageEmboss)
            {
                // The emboss depth is clamped to the range -100 to 100 before it reaches the
                // filter.
                var depth = layer.ImageEmbossDepth > 100 ? 100 : layer.ImageEmbossDepth < -100 ? -100 : layer.ImageEmbossDepth;
                // Embossing takes opacity as 100 minus the layer's Transparency, not the alpha
                // used by the plain drawing path.
                var opacity = 100 - layer.Transparency;

                // Embossing writes into the target by casting it to Bitmap, so this path needs the
                // target to be a Bitmap.
                RepeatLayer(layer, image.Size, Rectangle.Round(bounds), bitmap.Size,
                            tile => ((Bitmap)image).ApplyConvolutionFilter(bitmap, tile.Location, ColorMatrixHelper.Source, true, depth, opacity));

                return;
            }

            using (var graphics = Graphics.FromImage(image))
            {
                // Greyscale layers start from ColorMatrixHelper.DefaultMatrix, others from an
                // identity matrix; either way Matrix33 is then set so the drawn alpha follows the
                // layer transparency.
                var matrix = layer.ImageConvertToGreyscale ? ColorMatrixHelper.DefaultMatrix : new ColorMatrix();
                matrix.Matrix33 = layer.TransparencyFloat;

                using var attributes = new ImageAttributes();
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                // The chosen colour is made transparent on the resized copy before any tile is
                // drawn, so every copy shares the same mask.
                if (layer.TransparencyCustom)
                {
                    bitmap.MakeTransparent(layer.TransparencyColour.Colour);
                }

                //Iterate and render all copies
                RepeatLayer(layer, image.Size, Rectangle.Round(bounds), bitmap.Size,
                            tile => graphics.DrawImage(bitmap, Rectangle.Round(tile), 0, 0, bitmap.Width, bitmap.Height,
                                                       GraphicsUnit.Pixel, attributes));
            }
        }
        finally
        {
            // The null check covers a null result from ResizeImage.
            bitmap?.Dispose();
        }
    }


    /// <summary>
    /// Encodes the layer's barcode content as a square QR code sized to a share of the image's
    /// longer side and draws it, tiled, with the layer's alpha.
    /// </summary>
    private void RenderBarcode(Layer layer, Image image)
    {
        if (string.IsNullOrEmpty(layer.BarcodeContent))
        {
            return;
        }

        var imageSize = image.Size;

        var maxDimension = Math.Max(imageSize.Width, imageSize.Height);
        // BarcodeSizePercent of 0 or less is treated as 1; a 4000x3000 image at 5 gives a 200x200
        // code.
        var barcodeSide = (int)(maxDimension / 100d * (layer.BarcodeSizePercent > 0 ? layer.BarcodeSizePercent : 1));

        var barcodeSize = new Size(barcodeSide, barcodeSide);

        var bounds = GetLayerBounds(layer, barcodeSize, image.Size);

        using (var graphics = Graphics.FromImage(image))
        {
            // ZXing renders the code at the requested width and height with a one-module quiet
            // zone, so each tile is drawn from a bitmap that already matches barcodeSize.
            var barcode = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                        {
                            Height = barcodeSize.Height,
                            Width = barcodeSize.Width,
                            Margin = 1
                        }
                }.Write(layer.BarcodeContent);

            try
            {
                var matrix = new ColorMatrix();

                // Only the alpha channel is scaled, so the code's colours are kept and only its
                // opacity changes.
                matrix.Matrix33 = layer.TransparencyFloat;

                using var attributes = new ImageAttributes();
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                RepeatLayer(layer, image.Size, Rectangle.Round(bounds), barcodeSize,
                            tile => graphics.DrawImage(barcode, Rectangle.Round(tile),
                                                       0, 0, barcode.Width, barcode.Height,
                                                       GraphicsUnit.Pixel, attributes));
            }
            finally
            {
                // The generated bitmap is disposed once every tile has been drawn.
                barcode?.Dispose();
            }
        }
    }

    /// <summary>
    /// Draws one rectangle inset from the image edges, with width and inset given as percentages of
    /// the longer side.
    /// </summary>
    private void RenderBorder(Layer layer, Image image)
    {
        // Percentages below 1 turn the border off, so fractional widths such as 0.5 draw nothing.
        if (layer.BorderWidthPercent < 1)
        {
            return;
        }

        var graphics = Graphics.FromImage(image);
        try
        {
            var imageSize = image.Size;

            var maxDimension = Math.Max(imageSize.Width, imageSize.Height);

            // On a 2000x1000 image, 2 percent width and 1 percent indent give a 40 px pen and a 20
            // px inset.
            var borderWidth = (int)Math.Round(maxDimension * (layer.BorderWidthPercent / (double)100));
            var borderIndent = (int)Math.Round(maxDimension * (layer.BorderIndentPercent / (double)100));

            var pen = new Pen(layer.BorderColour.Colour.WithAlpha(layer.TransparencyAlpha), borderWidth);

            try
            {
                // The rectangle shrinks by the indent on every side, giving (20, 20, 1960, 960) in
                // that example; the pen straddles this outline, so part of its width lies outside
                // it.
                graphics.DrawRectangle(pen, borderIndent, borderIndent, image.Width - borderIndent * 2, image.Height - borderIndent * 2);
            }
            finally
            {
                pen?.Dispose();
            }
        }
        finally
        {
            graphics?.Dispose();
        }
    }

    /// <summary>
    /// Draws both corner-to-corner diagonals across the whole image with one pen, ignoring the
    /// layer's position, offsets and repeat flags.
    /// </summary>
    private void RenderCross(Layer layer, Image image)
    {
        if (layer.CrossThicknessPercent < 1)
        {
            return;
        }

        var graphics = Graphics.FromImage(image);
        try
        {
            var imageSize = image.Size;

            // Thickness uses the same rule as the border: 1 percent of a 3000 px longer side is 30
            // px, and values below 1 percent are skipped above.
            var thickness = (int)Math.Round(Math.Max(imageSize.Width, imageSize.Height) * (layer.CrossThicknessPercent / (double)100));

            var pen = new Pen(layer.CrossColour.Colour.WithAlpha(layer.TransparencyAlpha), thickness);

            try
            {
                graphics.DrawLine(pen, 0, 0, image.Width, image.Height);
                graphics.DrawLine(pen, image.Width, 0, 0, image.Height);
            }
            finally
            {
                pen?.Dispose();
            }
        }
        finally
        {
            graphics?.Dispose();
        }
    }

    /// <summary>
    /// Expands placeholders in the layer text: first the counter token, then each metadata tag from
    /// the tag map found in the text, read from the file at imagePath. Tags with no matching value
    /// are removed, so they never show as raw names.
    /// </summary>
    private string BuildText(Layer layer, string imagePath, bool preview)
    {
        //Build Special Tags
        var text = layer.TextWatermarkText;

        // The lock makes reading and advancing the counter one step when several renders share the
        // layer.
        if (layer.TextCounterStart != null)
        {
            lock (layer)
            {
                text = text.Replace(CounterToken, layer.TextCounterStart.Value.ToString());

                // Previews show the current value without consuming it; final renders advance it,
                // so start 5 and increment 2 yield 5, 7, 9 across three images.
                if (!preview)
                {
                    layer.TextCounterStart = layer.TextCounterStart + layer.TextCounterIncrement;
                }
            }
        }

        // Without an existing source file only the counter is substituted, and any metadata tags
        // stay in the text as written.
        if (!imagePath.IsExistingFilePath())
        {
            return text;
        }

        var tagMap = GetMetadataTagMap();

        //Longer tags first, so EXIF_FLASH is not replaced inside EXIF_FLASH_STROBE
        foreach (var tag in tagMap.OrderByDescending(t => t.Key.Length))
        {
            //Do replacements by looking into tags and applying Directory and Type if specified.
            if (!text.Contains(tag.Key))
            {
                //Ignore tags not included in original text
                continue;
            }

            //Look for instance of tag
            var tagFound = false;

            // Metadata is read again for each tag that appears in the text, not once per call.
            var directories = ImageMetadataReader.ReadMetadata(imagePath);


            // A directory matches when it is the tag's directory type or derives from it, and also
            // holds the tag id. Once one directory has replaced the placeholder, later matches
            // find nothing left to replace.
            foreach (var directory in directories)
            {
                //Skip directories of another type or without the tag
                if (
                    !directory.GetType().IsSubclassOf(tag.Value.Item3)
                    &&
                    directory.GetType() != tag.Value.Item3
                    ||
                    !directory.ContainsTag(tag.Value.Item2)
                    )
                {
                    continue;
                }

                // A null description becomes empty text, so a tag that exists without a
                // description still disappears.
                text = text.Replace(tag.Key, directory.GetDescription(tag.Value.Item2) ?? string.Empty);

                tagFound = true;
            }

            //Remove empty tag
            if (!tagFound)
            {
                // The tag was not found in any matching directory, so its placeholder is blanked.
                text = text.Replace(tag.Key, string.Empty);
            }
        }
        return text;
    }
}
