/*
 * Draws a job's watermark layers onto an image in place. ProcessLayers walks the session's enabled
 * layers in order and then draws one extra layer after they have all been drawn. Each layer is
 * drawn in a fixed order: cross, image overlay, border, QR code, then text. CalculateDestination
 * anchors each part, and RepeatLayerAction tiles the overlay, QR code and text from that anchor.
 * Text first has its counter token and metadata placeholders filled in from the source file.
 * Shared state is the preview-only overlay cache and each layer's counter, which final renders
 * advance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Watermark.Lib;
using Watermark.Models;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using MetadataExtractor;
using static Watermark.I8n.Strings;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.FileSystem;
using Directory = MetadataExtractor.Directory;
using Watermark.I8n;

namespace Watermark.Processing
{

	/// <summary>
	/// One instance keeps a single CachedImage across calls. Only preview renders use that cache;
	/// final renders load the overlay file themselves.
	/// </summary>
	internal class LayerProcessor : ILayerProcessor
	{
		/// <summary>
		/// This placeholder in a layer's text is replaced by the layer's current counter value in
		/// GetWatermarkText.
		/// </summary>
		public const string CounterToken = "$(counter)";
		private readonly log4net.ILog _logger;
		private readonly CachedImage _cachedImage;

		internal LayerProcessor(log4net.ILog logger)
		{
			_cachedImage = new CachedImage(logger, "Image Overlay");
			_logger = logger;
		}

		public void ProcessLayers(Job job, Image procImage, bool isPreview)
		{
			// The loop runs over an array copy, so it never enumerates the session's layer
			// collection directly while drawing.
			foreach (var layer in job.Session.Layers.ToArray())
			{
				if (!layer.Enabled)
					continue;

				_logger.Debug("Rendering Layer: " + layer.Name + ".");

				ProcessLayer(job, layer, procImage, isPreview);
			}

			// This layer is drawn after every user layer, so it sits above them all. It is drawn
			// only after LicenceManager.IsLicenced has been given it.
			var licenceLayer = new Layer();
			LicenceManager.IsLicenced(licenceLayer);
			ProcessLayer(job, licenceLayer, procImage, isPreview);
		}

		/// <summary>
		/// Each entry maps a placeholder token to a tuple: Item1 is a label from the Strings
		/// resources, Item2 is the tag id, and Item3 is the directory type. Directories of that
		/// type or a subclass are searched for the id. A new dictionary is built on every call.
		/// </summary>
		public static IDictionary<string, Tuple<string, int, Type>> GetSupportedMetadataTags()
		{
			return new Dictionary<string, Tuple<string, int, Type>>
			{
				{"$(TagFileName)", new Tuple<string, int, Type>(MetaFileName, 1, typeof(FileMetadataDirectory))},
				{"$(TagModifiedDate)", new Tuple<string, int, Type>(MetaFileLastModified, 3, typeof(FileMetadataDirectory))},
				{"$(TagFileSize)", new Tuple<string, int, Type>(MetaFileSize, 2, typeof(FileMetadataDirectory))},
				{"$(TagDocumentName)", new Tuple<string, int, Type>(ExifDocumentName, 0x10d, typeof(ExifDirectoryBase))},
				{"$(TagArtist)", new Tuple<string, int, Type>(ExifArtist, 0x13b, typeof(ExifDirectoryBase))},
				{"$(TagCameraOwnerName)", new Tuple<string, int, Type>(ExifCameraOwnerInfo, 0xa430, typeof(ExifDirectoryBase))},
				{"$(TagBodySerialNumber)", new Tuple<string, int, Type>(ExifCameraSerial, 0xa431, typeof(ExifDirectoryBase))},
				{"$(TagCopyright)", new Tuple<string, int, Type>(ExifCopyright, 0x8298, typeof(ExifDirectoryBase))},
				{"$(TagDateTime)", new Tuple<string, int, Type>(ExifImageDateTime, 0x132, typeof(ExifDirectoryBase))},
				{"$(TagDateTimeOriginal)", new Tuple<string, int, Type>(ExifOriginalDateTime, 0x9003, typeof(ExifDirectoryBase))},
				{"$(TagRating)", new Tuple<string, int, Type>(ExifRating, 0x4746, typeof(ExifDirectoryBase))},
				{"$(TagUserComment)", new Tuple<string, int, Type>(ExifUserComment, 0x9286, typeof(ExifDirectoryBase))},
				{"$(TagImageWidth)", new Tuple<string, int, Type>(ExifImageWidth, 0x100, typeof(ExifDirectoryBase))},
				{"$(TagImageHeight)", new Tuple<string, int, Type>(ExifImageHeight, 0x101, typeof(ExifDirectoryBase))},
				{"$(TagXResolution)", new Tuple<string, int, Type>(ExifXResolution, 0x11a, typeof(ExifDirectoryBase))},
				{"$(TagYResolution)", new Tuple<string, int, Type>(ExifYResolution, 0x11b, typeof(ExifDirectoryBase))},
				{"$(TagImageNumber)", new Tuple<string, int, Type>(ExifImageNumber, 0x9211, typeof(ExifDirectoryBase))},
				{"$(TagImageDescription)", new Tuple<string, int, Type>(ExifImageDescription, 0x10e, typeof(ExifDirectoryBase))},
				{"$(TagImageUniqueId)", new Tuple<string, int, Type>(ExifUniqueId, 0xa420, typeof(ExifDirectoryBase))},
				{"$(TagOrientation)", new Tuple<string, int, Type>(ExifOrientation, 0x112, typeof(ExifDirectoryBase))},
				{"$(TagFlash)", new Tuple<string, int, Type>(ExifFlash, 0x9209, typeof(ExifDirectoryBase))},
				{"$(TagAperture)", new Tuple<string, int, Type>(ExifAperture, 0x9202, typeof(ExifDirectoryBase))},
				{"$(TagFocalLength)", new Tuple<string, int, Type>(ExifFocalLengh, 0x920a, typeof(ExifDirectoryBase))},
				{"$(TagFnumber)", new Tuple<string, int, Type>(ExifFStop, 0x829d, typeof(ExifDirectoryBase))},
				{"$(TagExposureIndex)", new Tuple<string, int, Type>(ExifExposure, 0xa215, typeof(ExifDirectoryBase))},
				{"$(TagMeteringMode)", new Tuple<string, int, Type>(ExifMeteringMode, 0x9207, typeof(ExifDirectoryBase))},
				{"$(TagShutterSpeed)", new Tuple<string, int, Type>(ExifShutterSpeed, 0x9201, typeof(ExifDirectoryBase))},
				{"$(TagWhiteBalance)", new Tuple<string, int, Type>(ExifWhiteBalance, 0x9208, typeof(ExifDirectoryBase))},
				{"$(TagWhiteBalanceMode)", new Tuple<string, int, Type>(ExifWhiteBalanceMode, 0xa403, typeof(ExifDirectoryBase))},
				{"$(TagBrightnessValue)", new Tuple<string, int, Type>(ExifBrightnessValue, 0x9203, typeof(ExifDirectoryBase))},
				{"$(TagColorSpace)", new Tuple<string, int, Type>(ExifColourSpace, 0xa001, typeof(ExifDirectoryBase))},
				{"$(TagContrast)", new Tuple<string, int, Type>(ExifContrast, 0xa408, typeof(ExifDirectoryBase))},
				{"$(Tag35MMFilmEquivFocalLength)", new Tuple<string, int, Type>(Exif3MMEquiv, 0xa405, typeof(ExifDirectoryBase))},
				{"$(TagBatteryLevel)", new Tuple<string, int, Type>(ExifBatteryLevel, 0x828f, typeof(ExifDirectoryBase))},
				{"$(TagDeviceSettingDescription)", new Tuple<string, int, Type>(ExifDeviceSettingDescription, 0xa40b, typeof(ExifDirectoryBase))},
				{"$(TagFlashEnergy)", new Tuple<string, int, Type>(ExifFlashEnergy, 0xa20b, typeof (ExifDirectoryBase))},
				{"$(TagLens)", new Tuple<string, int, Type>(ExifLens, 0xfdea, typeof (ExifDirectoryBase))},
				{"$(TagLensMake)", new Tuple<string, int, Type>(ExifLensMake, 0xa433, typeof (ExifDirectoryBase))},
				{"$(TagLensModel)", new Tuple<string, int, Type>(ExifLensModel, 0xa434, typeof (ExifDirectoryBase))},
				{"$(TagLensSerialNumber)", new Tuple<string, int, Type>(ExifLensSerial, 0xa435, typeof (ExifDirectoryBase))},
				{"$(TagLensSpecification)", new Tuple<string, int, Type>(ExifLensSpec, 0xa432, typeof (ExifDirectoryBase))},
			};
		}

		/// <summary>
		/// Later parts paint over earlier ones, so text always ends up on top and the cross
		/// underneath. Each helper returns early when its part is not set, so a layer can draw any
		/// mix of parts.
		/// </summary>
		private void ProcessLayer(Job job, Layer layer, Image procImage, bool isPreview)
		{
			ProcessLayer_Cross(layer, procImage);
			ProcessLayer_Image(job, layer, procImage, isPreview);
			ProcessLayer_Border(layer, procImage);
			ProcessLayer_Barcode(layer, procImage);
			ProcessLayer_Text(job, layer, procImage, isPreview);
		}

		/// <summary>
		/// Picks fill, outline and shadow colours by style. Embossed and TransparentEmbossed force
		/// outline and shadow widths to at least 1. TransparentEmbossed fills with black at a
		/// seventh of the layer alpha and uses half the alpha for the white outline and black
		/// shadow. For example, alpha 210 gives 30 for the fill and 105 for the other two.
		/// </summary>
		private void ProcessLayer_Text(Job job, Layer layer, Image procImage, bool isPreview)
		{
			switch (layer.TextStyle)
			{
				case TextStyle.Normal:
					ProcessLayer_Text(job, layer, procImage, isPreview,
						layer.TextColour.Colour.SetTransparency(layer.TransparencyAlpha),
						layer.TextBorderColour.Colour.SetTransparency(layer.TransparencyAlpha),
						layer.TextBorderWidth, 0, Color.Transparent);
					break;

				case TextStyle.Embossed:
					ProcessLayer_Text(job, layer, procImage, isPreview,
						layer.TextColour.Colour.SetTransparency(layer.TransparencyAlpha),
						Color.White.SetTransparency(layer.TransparencyAlpha),
						layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1, layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
						Color.Black.SetTransparency(layer.TransparencyAlpha));
					break;

				case TextStyle.TransparentEmbossed:
					ProcessLayer_Text(job, layer, procImage, isPreview,
						Color.Black.SetTransparency(layer.TransparencyAlpha / 7),
						Color.White.SetTransparency(layer.TransparencyAlpha / 2),
						layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1, layer.TextBorderWidth > 0 ? layer.TextBorderWidth : 1,
						Color.Black.SetTransparency(layer.TransparencyAlpha / 2));
					break;

				default:
					// Any other TextStyle value throws instead of drawing.
					throw new ArgumentOutOfRangeException();
			}
		}

		private void ProcessLayer_Text(Job job, Layer layer, Image procImage, bool isPreview, Color colour, Color borderColour, int borderWidth, int embossWidth, Color embossColour)
		{
			// Without text or a font name, the layer's text part draws nothing.
			if (string.IsNullOrEmpty(layer.TextWatermarkText) || string.IsNullOrEmpty(layer.TextFont)) return;

			var longerSide = Math.Max(procImage.Size.Width, procImage.Size.Height);
			// A size of zero or below is treated as 1.
			var fontSizeRaw = layer.TextSizeUnits > 0 ? layer.TextSizeUnits : 1;

			// As a percentage, the size is a share of the longer side in pixels: on a 4000x3000
			// image a value of 5 gives 40 * 5 = 200 px. Otherwise the value is used as a point
			// size.
			var fontSize = layer.TextSizePercentageOfImage ? (longerSide / 100f) * fontSizeRaw : fontSizeRaw;

			var style = FontStyle.Regular;
			if (layer.TextBold) style |= FontStyle.Bold;
			if (layer.TextItalic) style |= FontStyle.Italic;
			if (layer.TextUnderline) style |= FontStyle.Underline;

			using (var fontFamily = new FontFamily(layer.TextFont))
			using (var font = new Font(fontFamily, fontSize, style, layer.TextSizePercentageOfImage ? GraphicsUnit.Pixel : GraphicsUnit.Point))
			{
				using (var g = Graphics.FromImage(procImage))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.SmoothingMode = SmoothingMode.HighQuality;
					// TextSmooth chooses anti-aliased glyph edges; otherwise the hard single-bit
					// grid-fit mode is used.
					g.TextRenderingHint = layer.TextSmooth ? TextRenderingHint.AntiAlias : TextRenderingHint.SingleBitPerPixelGridFit;

					// The text is resolved once per layer draw, outside the tiling loop, so the
					// counter advances once per image however many tiles are drawn.
					var watermarkText = GetWatermarkText(layer, job.ImageSource, isPreview);

					// The measured box is the tile size used both for placement and for stepping
					// between repeats.
					var measureSize = g.MeasureString(watermarkText, font);

					// Left justification takes priority over centre; with neither set, text is
					// right-aligned.
					var alignment = layer.TextJustifyLeft ? (StringAlignment.Near) : (layer.TextJustifyCentre ? StringAlignment.Center : StringAlignment.Far);
					var dest = CalculateDestination(layer, measureSize, procImage.Size);

					using (var brush = new SolidBrush(colour))
					{
						// For each tile, the rotation is set about the origin and the translation
						// to the tile's centre is appended after it. This turns the text about the
						// tile's centre rather than the image corner.
						RepeatLayerAction(layer, procImage.Size, dest, measureSize, newDest =>
						{
							var state = g.Save();
							g.ResetTransform();
							g.RotateTransform(layer.TextAngle);

							g.TranslateTransform(newDest.X + (newDest.Width / 2), newDest.Y + (newDest.Height / 2), MatrixOrder.Append);

							// These points are relative to the tile centre. The y value is always
							// the box's top. The x value is the box's left edge for Near, the
							// centre line for Center and the right edge for Far, because
							// StringFormat alignment lines the string up against this point.
							var givenPosition = PointF.Empty;
							switch (alignment)
							{
								case StringAlignment.Near:
									givenPosition = new PointF(-(newDest.Width / 2), -(newDest.Height / 2));
									break;
								case StringAlignment.Center:
									givenPosition = new PointF(0, -(newDest.Height / 2));
									break;
								case StringAlignment.Far:
									givenPosition = new PointF((newDest.Width / 2), -(newDest.Height / 2));
									break;
							}

							using (var path = new GraphicsPath())
							{
								// AddString takes the em size in pixels, so a size in points is converted at
								// the image's resolution, as MeasureString does for the box above.
								path.AddString(watermarkText, font.FontFamily, (int)font.Style, font.Unit == GraphicsUnit.Point ? font.Size * g.DpiY / 72 : font.Size, givenPosition, new StringFormat { Alignment = alignment });

								// The fill is drawn first so the outline and shadow strokes sit
								// over its edges.
								g.FillPath(brush, path);

								// A border width of 0 means no outline, and the shadow is drawn
								// only inside this branch. Normal style with width 0 therefore
								// draws the fill alone.
								if (borderWidth > 0)
								{
									using (var borderPen = new Pen(borderColour))
									{
										if (embossWidth > 0)
										{
											using (var embossPen = new Pen(embossColour))
											{
												// This translation is prepended, so the shadow's
												// offset follows the text's rotation. It is undone
												// straight after so the outline lands on the fill.
												g.TranslateTransform(embossWidth, embossWidth);
												// Pen widths scale with image width: on a 4000 px
												// wide image, a width of 2 gives a 4 * 2 = 8 px
												// stroke. The shadow's offset is not scaled.
												embossPen.Width = (procImage.Width / 1000f) * embossWidth;
												g.DrawPath(embossPen, path);
												g.TranslateTransform(-embossWidth, -embossWidth);
											}
										}

										borderPen.Width = (procImage.Width / 1000f) * borderWidth;
										g.DrawPath(borderPen, path);
									}
								}
							}

							// Restoring the saved state keeps each tile's rotation and translation
							// from piling onto the next.
							g.Restore(state);
						});
					}
				}
			}
		}

		private void ProcessLayer_Image(Job job, Layer layer, Image procImage, bool isPreview)
		{
			if (!layer.ImageSource.IsFileAvailable())
			{
				// When the overlay file is missing, a preview clears the preview cache so a later
				// valid file is loaded fresh. Final renders never touch the cache the preview uses.
				if (isPreview)
					_cachedImage.Reset();
				return;
			}

			// A preview takes the bitmap from the cache, passing the session's high-quality
			// preview setting. A final render loads its own clone of the file. Both honour the
			// embedded colour setting.
			var overlay = (Bitmap)(isPreview ? _cachedImage.GetImage(layer.ImageSource, job.Session.HighQualityPreview, job.Session.UseEmbeddedColourInformation) : layer.ImageSource.ImageFromFileCloned(job.Session.UseEmbeddedColourInformation));
			if (overlay != null)
			{
				try
				{
					var maxSize = Math.Max(procImage.Size.Width, procImage.Size.Height);
					var landscape = procImage.Size.Width > procImage.Size.Height;

					// The overlay size is a share of the longer side: on a 3000x2000 image, 25%
					// gives 750. Orientation decides which argument of CreateNewResizedImage
					// receives it, and square images take the portrait branch.
					var calcSize = (int)((maxSize / 100d) * layer.ImageSizePercent);

					// A final render's freshly loaded bitmap is disposed once resized; a preview's
					// stays with the cache.
					var loaded = overlay;
					if (!landscape)
						overlay = overlay.CreateNewResizedImage(null, calcSize);
					else
						overlay = overlay.CreateNewResizedImage(calcSize);
					if (!isPreview) loaded.Dispose();

					var dest = CalculateDestination(layer, overlay.Size, procImage.Size);

					if (layer.ImageEmboss)
					{
						// The depth is clamped to the range -100 to 100, and opacity is the
						// inverse of the layer's transparency percentage.
						var depth = layer.ImageEmbossDepth > 100 ? 100 : layer.ImageEmbossDepth < -100 ? -100 : layer.ImageEmbossDepth;
						var opacity = 100 - layer.Transparency;

						// This path casts the target image to Bitmap and embosses the overlay into
						// it at each tile's top-left corner instead of drawing through Graphics.
						RepeatLayerAction(layer, procImage.Size, Rectangle.Round(dest), overlay.Size,
							newDest => ((Bitmap)procImage).TransparentEmboss(overlay, newDest.Location, Matrices.EmbossConvMatrix, true, depth, opacity));
					}
					else
					{
						using (var g = Graphics.FromImage(procImage))
						{
							var colourMatrix = layer.ImageConvertToGreyscale ? Matrices.GreyScaleMatrix : new ColorMatrix();
							// Matrix33 scales each pixel's alpha, which applies the layer's
							// transparency to the whole overlay.
							colourMatrix.Matrix33 = layer.TransparencyFloat;

							using var attribs = new ImageAttributes();
							attribs.SetColorMatrix(colourMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

							if (layer.TransparencyCustom)
								overlay.MakeTransparent(layer.TransparencyColour.Colour);

							RepeatLayerAction(layer, procImage.Size, Rectangle.Round(dest), overlay.Size,
								newDest => g.DrawImage(overlay, Rectangle.Round(newDest), 0, 0, overlay.Width, overlay.Height, GraphicsUnit.Pixel, attribs));
						}
					}
				}
				finally
				{
					// Disposes the resized copy made for this draw. Disposing the source was
					// handled above.
					overlay?.Dispose();
				}
			}
		}

		private void ProcessLayer_Barcode(Layer layer, Image procImage)
		{
			// An empty content string means no QR code for this layer.
			if (string.IsNullOrEmpty(layer.BarcodeContent)) return;

			var longerSide = Math.Max(procImage.Size.Width, procImage.Size.Height);

			var percent = layer.BarcodeSizePercent > 0 ? layer.BarcodeSizePercent : 1;

			// The code is square and sized from the longer side, with a minimum of 1%. For
			// example, 5% of a 4000 px side gives a 200x200 image with a one-module margin.
			var computedSize = (int)((longerSide / 100d) * percent);
			var size = new Size(computedSize, computedSize);

			var dest = CalculateDestination(layer, size, procImage.Size);

			using (var g = Graphics.FromImage(procImage))
			{
				var barcodeWriter = new BarcodeWriter
				{
					Format = BarcodeFormat.QR_CODE,
					Options = new QrCodeEncodingOptions
					{
						Height = size.Height,
						Width = size.Width,
						Margin = 1
					}
				};

				using (var qrImg = barcodeWriter.Write(layer.BarcodeContent))
				{
					var colourMatrix = new ColorMatrix { Matrix33 = layer.TransparencyFloat };

					using var attribs = new ImageAttributes();
					attribs.SetColorMatrix(colourMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

					RepeatLayerAction(layer, procImage.Size, Rectangle.Round(dest), size, newDest =>
						g.DrawImage(qrImg, Rectangle.Round(newDest), 0, 0, qrImg.Width, qrImg.Height, GraphicsUnit.Pixel, attribs));
				}
			}
		}

		private void ProcessLayer_Border(Layer layer, Image procImage)
		{
			// Widths below 1 percent draw no border.
			if (layer.BorderWidthPercent < 1) return;

			using (var g = Graphics.FromImage(procImage))
			{
				var longerSide = Math.Max(procImage.Size.Width, procImage.Size.Height);
				var borderWidth = (int)Math.Round(longerSide * (layer.BorderWidthPercent / 100d));
				// Width and indent are both shares of the longer side. On a 4000 px side, 2% width
				// and 1% indent give an 80 px pen and a rectangle starting at 40,40, inset by 80
				// px in each dimension. The pen is centred on that line, so half its width falls
				// outside the inset rectangle.
				var borderIndent = (int)Math.Round(longerSide * (layer.BorderIndentPercent / 100d));

				var borderColour = layer.BorderColour.Colour.SetTransparency(layer.TransparencyAlpha);

				using (var borderPen = new Pen(borderColour, borderWidth))
				{
					g.DrawRectangle(borderPen, borderIndent, borderIndent, procImage.Width - (borderIndent * 2), procImage.Height - (borderIndent * 2));
				}
			}
		}

		/// <summary>
		/// Draws both corner-to-corner diagonals across the whole image when the thickness
		/// percentage is at least 1.
		/// </summary>
		private void ProcessLayer_Cross(Layer layer, Image procImage)
		{
			if (layer.CrossThicknessPercent < 1) return;

			using (var g = Graphics.FromImage(procImage))
			{
				var longerSide = Math.Max(procImage.Size.Width, procImage.Size.Height);
				var crossThickness = (int) Math.Round(longerSide * (layer.CrossThicknessPercent/100d));

				var crossColour = layer.CrossColour.Colour.SetTransparency(layer.TransparencyAlpha);
				
				using (var crossPen = new Pen(crossColour, crossThickness))
				{
					g.DrawLine(crossPen, 0, 0, procImage.Width, procImage.Height);
					g.DrawLine(crossPen, procImage.Width, 0, 0, procImage.Height);
				}
			}
		}

		/// <summary>
		/// Tiles start at dest, and one is always drawn. Horizontal-only steps right by the object
		/// width until X reaches the image width; for example, width 1000, tile 300, start 100
		/// draws at 100, 400, 700 and 1000. Vertical-only steps down with X fixed. With both set,
		/// each time X passes the width the next row starts at X 0, one tile lower, until both X
		/// and Y are past the edges. Nothing is drawn to the left of or above the start.
		/// </summary>
		private void RepeatLayerAction(Layer layer, SizeF destSize, RectangleF dest, SizeF objSize, Action<RectangleF> action)
		{
			while (true)
			{
				action(dest);

				if (!layer.RepeatVertically && !layer.RepeatHorizontally) break;
				if (!layer.RepeatVertically && dest.X >= destSize.Width) break;
				if (!layer.RepeatHorizontally && dest.Y >= destSize.Height) break;
				if (layer.RepeatVertically && layer.RepeatHorizontally && dest.X >= destSize.Width && dest.Y >= destSize.Height) break;

				if (layer.RepeatVertically && (!layer.RepeatHorizontally || (layer.RepeatHorizontally && dest.X >= destSize.Width)))
					dest.Y += objSize.Height;

				if (layer.RepeatHorizontally)
					dest.X = dest.X >= destSize.Width ? 0 : dest.X + objSize.Width;
			}
		}

		/// <summary>
		/// The object is anchored to one of nine positions, and the offsets are then added as
		/// percentages of the destination on each axis. For example, a 200x100 object on a 1000x800
		/// image at Bottom_Right lands at 800,700; an OffsetX of -5 moves it to 750,700.
		/// </summary>
		private RectangleF CalculateDestination(Layer layer, SizeF objSize, SizeF destSize)
		{
			var offsetX = (destSize.Width / 100) * layer.OffsetX;
			var offsetY = (destSize.Height / 100) * layer.OffsetY;

			var dest = default(RectangleF);
			dest.Size = objSize;

			switch (layer.LayerPosition)
			{
				case LayerPosition.Top_Left:
					dest.Location = new PointF(offsetX, offsetY);
					break;
				case LayerPosition.Top_Centre:
					dest.Location = new PointF((offsetX) + ((destSize.Width / 2) - (objSize.Width / 2)), offsetY);
					break;
				case LayerPosition.Top_Right:
					dest.Location = new PointF((offsetX) + (destSize.Width - objSize.Width), offsetY);
					break;
				case LayerPosition.Middle_Left:
					dest.Location = new PointF(offsetX, (offsetY) + ((destSize.Height / 2) - (objSize.Height / 2)));
					break;
				case LayerPosition.Middle_Centre:
					dest.Location = new PointF(offsetX + ((destSize.Width / 2) - (objSize.Width / 2)), (offsetY) + ((destSize.Height / 2) - (objSize.Height / 2)));
					break;
				case LayerPosition.Middle_Right:
					dest.Location = new PointF(offsetX + (destSize.Width - objSize.Width), (offsetY) + ((destSize.Height / 2) - (objSize.Height / 2)));
					break;
				case LayerPosition.Bottom_Left:
					dest.Location = new PointF(offsetX, (offsetY) + (destSize.Height - objSize.Height));
					break;
				case LayerPosition.Bottom_Centre:
					dest.Location = new PointF(offsetX + ((destSize.Width / 2) - (objSize.Width / 2)), (offsetY) + (destSize.Height - objSize.Height));
					break;
				case LayerPosition.Bottom_Right:
					dest.Location = new PointF(offsetX + (destSize.Width - objSize.Width), (offsetY) + (destSize.Height - objSize.Height));
					break;
				default:
					// An unknown position throws, so every layer must carry one of the nine
					// values.
					throw new ArgumentOutOfRangeException();
			}
			return dest;
		}

		/// <summary>
		/// Builds the final text by filling in the counter token first and then any metadata
		/// placeholders read from the source image.
		/// </summary>
		private string GetWatermarkText(Layer layer, string imageSource, bool isPreview)
		{
			var result = layer.TextWatermarkText;

			if (layer.TextCounterStart.HasValue)
			{
				// Locking on the layer makes the read and the increment one step, so jobs running
				// at the same time on the same layer each get their own value. With a start of 5
				// and an increment of 1, successive final renders show 5 and then 6. Previews show
				// the current value without advancing it.
				lock (layer)
				{
					result = result.Replace(CounterToken, layer.TextCounterStart.Value.ToString());
					if (!isPreview)
					{
						layer.TextCounterStart = layer.TextCounterStart + layer.TextCounterIncrement;
					}
				}
			}

			// When the source file is not available, metadata placeholders are left in the text as
			// written.
			if (!imageSource.IsFileAvailable()) return result;

			foreach (var watermarkTag in GetSupportedMetadataTags())
			{
				if (!result.Contains(watermarkTag.Key))
					continue;

				var tagDescriptionFound = false;
				// Metadata is read from the file once for each placeholder found in the text, not
				// once per call.
				IReadOnlyList<Directory> directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(imageSource);
				foreach (var dir in directories)
				{
					// A directory matches when its type is the tag's directory type or a subclass.
					// If several match, the first replaces the token and later ones find nothing
					// left to replace.
					if (dir.GetType() == watermarkTag.Value.Item3 ||
						dir.GetType().IsSubclassOf(watermarkTag.Value.Item3))
						if (dir.ContainsTag(watermarkTag.Value.Item2))
						{
							// A tag with no description still removes the token, replacing it with
							// an empty string.
							result = result.Replace(watermarkTag.Key, dir.GetDescription(watermarkTag.Value.Item2) ?? string.Empty);
							tagDescriptionFound = true;
						}
				}

				// A placeholder whose tag is in no directory is removed, not left as literal text.
				if (!tagDescriptionFound)
					result = result.Replace(watermarkTag.Key, string.Empty);
			}

			return result;
		}
	}
}
