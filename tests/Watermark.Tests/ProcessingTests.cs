/*
 * Renders layers onto plain white bitmaps through LayerProcessor and reads back chosen pixels to
 * check each layer element. It also drives Processor for previews, batch runs, per-file failures,
 * output naming and EXIF copying. Every image is set to 96 dpi so that point and percent sizes
 * work out to known pixel counts. Files go to fresh temp folders from TempFolder, which AppTests
 * also uses, as it does SaveImage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Watermark.Lib;
using Watermark.Models;
using Watermark.Processing;
using Xunit;
using Directory = System.IO.Directory;
using ImageSource = Watermark.Models.ImageSource;

namespace Watermark.Tests
{
    public class ProcessingTests
    {
        private static readonly ILog Logger = LogManager.GetLogger("Tests");
        private static readonly Guid Jpeg = ImageFormat.Jpeg.Guid;

        internal static string TempFolder()
        {
            // Each call makes a new folder under the temp path, named with a fresh guid in "N"
            // form (32 hex digits, no hyphens), so tests never share files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wm-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Returns the path it was given, so a call can be used inline where a file name is needed.
        /// With no format given, it saves a PNG.
        /// </summary>
        internal static string SaveImage(string path, Color colour, int width = 40, int height = 40, ImageFormat format = null)
        {
            using (var bmp = new Bitmap(width, height))
            {
                bmp.SetResolution(96, 96);
                using (var g = Graphics.FromImage(bmp)) g.Clear(colour);
                bmp.Save(path, format ?? ImageFormat.Png);
            }

            return path;
        }

        /// <summary>
        /// Draws the layer, if any, onto a white square as a job for imageSource with no subfolder.
        /// The layers are drawn into the bitmap in place, and that same bitmap is returned.
        /// </summary>
        private static Bitmap Render(Layer layer, int size = 200, string imageSource = null, bool isPreview = false)
        {
            var session = new Session();
            if (layer != null) session.Layers.Add(layer);
            var image = new Bitmap(size, size);
            image.SetResolution(96, 96);
            using (var g = Graphics.FromImage(image)) g.Clear(Color.White);
            new LayerProcessor(Logger).ProcessLayers(new Job(session, imageSource, null), image, isPreview);
            return image;
        }

        /// <summary>
        /// Allows a difference of up to 11 in each channel, to absorb rounding from blending and
        /// antialiasing.
        /// </summary>
        private static bool IsNear(Color actual, int r, int g, int b) =>
            Math.Abs(actual.R - r) < 12 && Math.Abs(actual.G - g) < 12 && Math.Abs(actual.B - b) < 12;

        /// <summary>
        /// A pixel counts as dark when its HSL brightness is below one half. Black text qualifies,
        /// and white or pale tints do not.
        /// </summary>
        private static bool AnyDark(Bitmap image, Rectangle area)
        {
            for (var x = area.Left; x < area.Right; x++)
            for (var y = area.Top; y < area.Bottom; y++)
                if (image.GetPixel(x, y).GetBrightness() < .5f) return true;
            return false;
        }

        [Fact]
        public void LayersDrawEachElementWhereAndAsTransparentAsAsked()
        {
            // 5 percent of 200 px gives a 10 px border, so x 1 lies inside its left edge.
            var border = new Layer {Enabled = true, BorderWidthPercent = 5};
            border.BorderColour.Colour = Color.Red;
            Assert.True(IsNear(Render(border).GetPixel(1, 100), 255, 0, 0));
            border.Transparency = 50;
            // At 50 percent transparency the red is blended half and half with the white below.
            // The green and blue channels land near 255 × 0.5 = 127.
            Assert.True(IsNear(Render(border).GetPixel(1, 100), 255, 127, 127));

            var cross = new Layer {Enabled = true, CrossThicknessPercent = 4};
            cross.CrossColour.Colour = Color.Blue;
            var crossed = Render(cross);
            // The two arms of the cross run corner to corner. (30,30) and (170,30) lie on the two
            // diagonals, while (100,30), between them, stays white.
            Assert.True(IsNear(crossed.GetPixel(30, 30), 0, 0, 255));
            Assert.True(IsNear(crossed.GetPixel(170, 30), 0, 0, 255));
            Assert.True(IsNear(crossed.GetPixel(100, 30), 255, 255, 255));

            var text = new Layer {Enabled = true, TextWatermarkText = "WWW", TextFont = FontFamily.GenericSansSerif.Name, TextSizePercentageOfImage = true, TextSizeUnits = 15, LayerPosition = LayerPosition.Top_Left};
            text.TextColour.Colour = Color.Black;
            var written = Render(text);
            // Text 30 px high placed top left must darken part of the top 100 × 40 area and leave
            // the bottom 50 rows white.
            Assert.True(AnyDark(written, new Rectangle(0, 0, 100, 40)));
            Assert.False(AnyDark(written, new Rectangle(0, 150, 200, 50)));
            // 22.5 points at 96 dpi are the same 30 px as 15 percent of 200 px.
            text.TextSizePercentageOfImage = false;
            text.TextSizeUnits = 22.5f;
            Assert.True(SamePixels(written, Render(text)));

            var folder = TempFolder();
            // 25 percent of 200 px makes a 50 px logo in the bottom-right corner, covering x and y
            // from 150 to 200. So (190,190) is inside it and (140,190) is just outside.
            var overlay = new Layer {Enabled = true, ImageSource = SaveImage(Path.Combine(folder, "logo.png"), Color.Lime), ImageSizePercent = 25, LayerPosition = LayerPosition.Bottom_Right};
            var stamped = Render(overlay);
            Assert.True(IsNear(stamped.GetPixel(190, 190), 0, 255, 0));
            Assert.True(IsNear(stamped.GetPixel(140, 190), 255, 255, 255));
            overlay.ImageConvertToGreyscale = true;
            var grey = Render(overlay).GetPixel(190, 190);
            // In greyscale the channels are equal, and lime drops below 200 in them.
            Assert.True(grey.R == grey.G && grey.G == grey.B && grey.R < 200);

            using (var edge = new Bitmap(40, 40))
            {
                edge.SetResolution(96, 96);
                using (var g = Graphics.FromImage(edge))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 0, 0, 40, 20);
                }

                // The logo file is replaced by a 40 px mark, black on top and white below. Scaled
                // to 50 px in the corner, the line between the halves lands near y 175.
                edge.Save(overlay.ImageSource);
            }

            overlay.ImageEmboss = true;
            var embossed = Render(overlay);
            // After embossing, a flat part of the mark, here inside its black half, leaves the
            // photo white. Only pixels near the black-to-white edge get darker.
            Assert.True(IsNear(embossed.GetPixel(165, 160), 255, 255, 255));
            Assert.Contains(Enumerable.Range(170, 10), y => embossed.GetPixel(175, y).GetBrightness() < .5f);
            using (var photo = new Bitmap(4096, 4200))
            using (var mark = new Bitmap(5, 5))
            {
                photo.SetResolution(96, 96);
                using (var g = Graphics.FromImage(photo)) g.Clear(Color.White);
                using (var g = Graphics.FromImage(mark)) g.Clear(Color.Black);
                // Low in a large photo the byte offset is past what a float holds exactly.
                photo.TransparentEmboss(mark, new PointF(101, 4150), Matrices.EmbossConvMatrix, true, 50, 100);
                // Only columns 102 to 104 of that row may be darkened. If the byte offset were
                // rounded through a float, the darkening would land in other columns.
                Assert.Equal(new[] {102, 103, 104}, Enumerable.Range(95, 15).Where(x => photo.GetPixel(x, 4150).R < 255));
            }

            var qr = new Layer {Enabled = true, BarcodeContent = "https://example.org/qr", BarcodeSizePercent = 40, LayerPosition = LayerPosition.Top_Left};
            // 40 percent of 400 px gives a 160 px code at top left, so the 170 px crop holds all
            // of it. ZXing must read the original content back from it.
            using (var corner = Render(qr, 400).Clone(new Rectangle(0, 0, 170, 170), PixelFormat.Format32bppArgb))
                Assert.Equal("https://example.org/qr", new ZXing.BarcodeReader().Decode(corner)?.Text);
        }

        [Fact]
        public void UnlicensedRendersCarryTheTrialStamp()
        {
            var stamp = new Layer();
            // The default layer is the trial stamp. It is not licensed and it carries text.
            Assert.False(LicenceManager.IsLicenced(stamp));
            Assert.False(string.IsNullOrEmpty(stamp.TextWatermarkText));
            // Even with no layers at all, the render is darkened in the middle band (rows 80 to
            // 120), so the stamp is added to unlicensed output.
            Assert.True(AnyDark(Render(null), new Rectangle(0, 80, 200, 40)));
        }

        [Fact]
        public void CounterAdvancesPerImageButNotInPreview()
        {
            var layer = new Layer {Enabled = true, TextWatermarkText = "No. " + LayerProcessor.CounterToken, TextFont = FontFamily.GenericSansSerif.Name, TextCounterStart = 5, TextCounterIncrement = 2};
            Render(layer, isPreview: true);
            // A preview leaves the counter where it was.
            Assert.Equal(5, layer.TextCounterStart);
            Render(layer);
            Render(layer);
            // Each real render moves the stored start on by the increment: 5 → 7 → 9.
            Assert.Equal(9, layer.TextCounterStart);
        }

        [Fact]
        public void MetadataTagIsReplacedFromTheFile()
        {
            var file = SaveImage(Path.Combine(TempFolder(), "holiday.png"), Color.White);
            Layer Text(string t) => new Layer {Enabled = true, TextWatermarkText = t, TextFont = FontFamily.GenericSansSerif.Name, TextSizeUnits = 20};

            // The tag becomes the source file's name, so it must draw exactly like the literal
            // "holiday.png". With no source file the tag stays as it is, and the pixels differ.
            var tagged = Render(Text("$(TagFileName)"), imageSource: file);
            var plain = Render(Text("holiday.png"), imageSource: file);
            var raw = Render(Text("$(TagFileName)"));

            Assert.True(SamePixels(tagged, plain));
            Assert.False(SamePixels(tagged, raw));
        }

        /// <summary>
        /// Compares every second pixel in both directions, a quarter of the image, and reads b at
        /// a's coordinates, so both bitmaps must be at least a's size.
        /// </summary>
        private static bool SamePixels(Bitmap a, Bitmap b)
        {
            for (var x = 0; x < a.Width; x += 2)
            for (var y = 0; y < a.Height; y += 2)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return true;
        }

        [Fact]
        public void PreviewRendersTheSelectedFileOrTheDefaultImage()
        {
            var file = SaveImage(Path.Combine(TempFolder(), "photo.png"), Color.Yellow, 120, 80);
            var defaultImage = new Bitmap(30, 20);
            defaultImage.SetResolution(96, 96);
            var processor = new Processor(Logger, defaultImage, 1, Jpeg);
            var session = new Session();
            session.AddFile(file);
            var border = new Layer {Enabled = true, BorderWidthPercent = 5};
            border.BorderColour.Colour = Color.Red;
            session.Layers.Add(border);
            var changed = new List<string>();
            processor.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            processor.GeneratePreview(session, session.ImageSources[0]);

            // One preview raises exactly one change event, for PreviewImage.
            Assert.Equal(new[] {nameof(IProcessor.PreviewImage)}, changed);
            // The preview bitmap is read under PreviewImageSync, the lock the processor exposes
            // for it.
            lock (processor.PreviewImageSync)
            {
                var preview = (Bitmap) processor.PreviewImage;
                // The preview has the selected file's size (120 × 80), with a red border at x 1
                // and the file's yellow inside.
                Assert.Equal(new Size(120, 80), preview.Size);
                Assert.True(IsNear(preview.GetPixel(1, 40), 255, 0, 0));
                Assert.True(IsNear(preview.GetPixel(30, 20), 255, 255, 0));
            }

            processor.GeneratePreview(session, null);
            // With no source selected, the preview falls back to the 30 × 20 default image.
            Assert.Equal(new Size(30, 20), processor.PreviewImage.Size);
        }

        [Fact]
        public void RunTakesEveryJobAndCompletes()
        {
            var folder = TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            SaveImage(Path.Combine(folder, "a.png"), Color.Red);
            SaveImage(Path.Combine(folder, "sub", "b.png"), Color.Red);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
            var session = new Session();
            session.AddFolder(folder);
            session.Profiles.Add(new Profile {Enabled = false});

            var jobs = Processor.CreateJobs(session, new[] {".png"});
            // Only the two .png files become jobs. Each job's SubFolder is its folder relative to
            // the source: empty for a.png and the separator plus "sub" for sub/b.png.
            Assert.Equal(new[] {string.Empty, Path.DirectorySeparatorChar + "sub"}, jobs.OrderBy(j => j.ImageSource).Select(j => j.SubFolder));

            var processor = new Processor(Logger, null, 2, Jpeg);
            var processed = new List<string>();
            var done = new ManualResetEventSlim();
            // The handler may run on worker threads, so the list is locked while adding.
            processor.ItemProcessedEvent += (s, e) => { lock (processed) processed.Add(e.Job.ImageSource); };
            processor.ProcessingCompletedEvent += (s, e) => done.Set();
            processor.Run(session, new[] {".png"});

            // Run returns before the work is done, so the test waits up to 10 seconds for the
            // completion event before checking the counts.
            Assert.True(done.Wait(10000));
            Assert.Equal(2, processed.Count);
            // Both jobs are counted as processed even though the only profile is disabled.
            Assert.Equal(2, processor.ProcessInfo.Processed);
            Assert.Equal(2, processor.ProcessInfo.TotalToProcess);
            Assert.False(processor.ProcessInfo.IsProcessing);
        }

        [Fact]
        public void FailuresAreReportedPerFile()
        {
            var folder = TempFolder();
            File.WriteAllText(Path.Combine(folder, "broken.png"), "not an image");
            var session = new Session();
            session.AddFolder(folder);
            session.Profiles.Add(new Profile {Enabled = true, FileSaveToFileEnabled = true, FileDestination = folder});
            var processor = new Processor(Logger, null, 1, Jpeg);
            var errors = new List<ProcessingEventArgs>();
            var done = new ManualResetEventSlim();
            processor.ProcessInfo.ProcessExceptionEvent += (s, e) => errors.Add(e);
            processor.ProcessingCompletedEvent += (s, e) => done.Set();

            processor.Run(session, new[] {".png"});

            Assert.True(done.Wait(10000));
            // A file that cannot be decoded raises one error event, carrying its own job. The
            // batch still finishes.
            Assert.Equal(Path.Combine(folder, "broken.png"), errors.Single().Job.ImageSource);
        }

        [Fact]
        public void OutputFilesAreNamedAsTheProfileSays()
        {
            var destination = TempFolder();
            var processor = new Processor(Logger, null, 1, Jpeg);
            var job = new Job(new Session(), Path.Combine("in", "photo.png"), Path.DirectorySeparatorChar + "sub");
            var profile = new Profile {FileSaveToFileEnabled = true, FileDestination = destination, ImageFormatOriginal = true};

            // With ImageFormatOriginal the extension stays .png, and without folder structure the
            // subfolder is dropped.
            Assert.Equal(Path.Combine(destination, "photo.png"), processor.GetOutputFile(job, profile).FullName);

            profile.FileMaintainFolderStructure = true;
            profile.FileRenameFiles = true;
            profile.FilePrefix = "img_";
            profile.FileCounterStart = 7;
            profile.FileCounterIncrement = 3;
            // Keeping the folder structure adds "sub". Renaming builds prefix plus counter, so the
            // first name is img_7.png.
            Assert.Equal(Path.Combine(destination, "sub", "img_7.png"), processor.GetOutputFile(job, profile).FullName);
            var next = processor.GetOutputFile(job, profile);
            // Each call moves the profile's counter on by the increment, 7 → 10, which is why this
            // call gives img_10.
            Assert.Equal("img_10.png", next.Name);

            File.WriteAllText(Path.Combine(destination, "sub", "img_13.png"), string.Empty);
            // The counter is now at 13 and img_13.png exists, so without overwrite no output file
            // is given.
            Assert.Null(processor.GetOutputFile(job, profile));
            profile.FileCounterStart = 13;
            profile.FileOverwriteExistingFiles = true;
            // With overwrite on, the existing img_13.png no longer blocks the name.
            Assert.NotNull(processor.GetOutputFile(job, profile));
        }

        [Fact]
        public void KeepMetadataCopiesTheSourceExif()
        {
            var folder = TempFolder();
            var source = SaveImage(Path.Combine(folder, "source.jpg"), Color.Red, format: ImageFormat.Jpeg);
            WithArtist(source, "Ansel");
            var output = SaveImage(Path.Combine(folder, "output.jpg"), Color.Blue, format: ImageFormat.Jpeg);

            Processor.CopyExif(source, output);

            var artist = ImageMetadataReader.ReadMetadata(output).OfType<ExifIfd0Directory>().Single().GetDescription(ExifDirectoryBase.TagArtist);
            Assert.Equal("Ansel", artist);
            // The copied EXIF must leave the output's own image intact: it still decodes and is
            // still 40 px wide.
            using (var image = Image.FromFile(output)) Assert.Equal(40, image.Width);
        }

        /// <summary>
        /// Puts an EXIF segment holding one Artist tag right after the JPEG's start marker.
        /// </summary>
        private static void WithArtist(string jpeg, string artist)
        {
            var value = Encoding.ASCII.GetBytes(artist + "\0");
            var tiff = new List<byte> {0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x3B, 0x01, 2, 0};
            tiff.AddRange(BitConverter.GetBytes(value.Length));
            tiff.AddRange(BitConverter.GetBytes(26));
            tiff.AddRange(new byte[4]);
            tiff.AddRange(value);
            // The length field is filled in below, once the whole segment is built.
            var segment = new List<byte> {0xFF, 0xE1, 0, 0};
            segment.AddRange(Encoding.ASCII.GetBytes("Exif\0\0"));
            segment.AddRange(tiff);
            // The big-endian length counts itself and the payload but not the two marker bytes.
            // For "Ansel" the tiff part is 32 bytes, the segment 42, so the field holds 40 (bytes
            // 0 and 40).
            segment[2] = (byte) ((segment.Count - 2) >> 8);
            segment[3] = (byte) (segment.Count - 2);
            var data = File.ReadAllBytes(jpeg).ToList();
            data.InsertRange(2, segment);
            File.WriteAllBytes(jpeg, data.ToArray());
        }
    }
}
