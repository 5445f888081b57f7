/*
 * Lists the image codecs available to System.Drawing and saves images through them. The static
 * constructor builds two lookup tables on first use, one for decoders and one for encoders, each
 * mapping a (format description, format GUID) pair to that format's file extensions. Saving
 * resolves the encoder from the output file's extension through these tables, and the GUID helpers
 * read the encoder table back the other way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;

#nullable enable

namespace Watermark.Processing;

internal static class ImageIO
{
    private static readonly ILog _logger;

    static ImageIO()
    {
        _logger = App.Logger;

        InitSupportedFormats();
    }

    /// <summary>
    /// Keys pair the codec's format description with its format GUID; values are extensions without
    /// the "*." prefix.
    /// </summary>
    public static IDictionary<Tuple<string, Guid>, IEnumerable<string>> SupportedDecoderImageFormats { get; private set; }

    public static IDictionary<Tuple<string, Guid>, IEnumerable<string>> SupportedEncoderImageFormats { get; private set; }

    private static void InitSupportedFormats()
    {
        _logger.Info("Initialising Supported Image Formats.");

        SupportedDecoderImageFormats = new Dictionary<Tuple<string, Guid>, IEnumerable<string>>();
        PopulateFormats(ImageCodecInfo.GetImageDecoders(), SupportedDecoderImageFormats);
        _logger.Info($"{SupportedDecoderImageFormats.Keys.Count} decoder formats.");

        SupportedEncoderImageFormats = new Dictionary<Tuple<string, Guid>, IEnumerable<string>>();
        PopulateFormats(ImageCodecInfo.GetImageEncoders(), SupportedEncoderImageFormats);
        _logger.Info($"{SupportedEncoderImageFormats.Keys.Count} encoder formats.");
    }

    private static void PopulateFormats(
        IEnumerable<ImageCodecInfo> codecs,
        IDictionary<Tuple<string, Guid>, IEnumerable<string>> formats)
    {
        foreach (ImageCodecInfo i in codecs)
        {
            // An extension string such as "*.JPG;*.JPEG" becomes "JPG" and "JPEG". Dictionary.Add
            // throws if two codecs produce the same description and GUID pair.
            formats.Add(
                new Tuple<string, Guid>(i.FormatDescription, i.FormatID),
                i.FilenameExtension.Replace("*.", string.Empty).Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public static void SaveImage(Image image, string path, long quality = 100)
    {
        FileInfo outputFileInfo = new(path);

        // Deleting an existing file is tried up to three times, with a 100 ms wait after each
        // IOException. The counter goes 3→2→1→0, and the third failure is rethrown.
        int triesLeft = 3;
        while (true)
        {
            try
            {
                --triesLeft;
                if (outputFileInfo.Exists)
                {
                    outputFileInfo.Delete();
                }
            }
            catch (IOException)
            {
                Thread.Sleep(100);
                if (triesLeft < 1)
                {
                    throw;
                }

                continue;
            }

            break;
        }

        // Extension includes the leading dot, which GetEncoder strips. A file with no extension
        // matches no format and ends up in this exception.
        ImageCodecInfo encoder = GetEncoder(outputFileInfo.Extension) ?? throw new Exception("Image format extension '" + outputFileInfo.Extension + "' is unknown or not supported!");
        using EncoderParameters eps = GetEncoderParameters(quality);

        // Quality is passed as an Encoder.Quality parameter; the default of 100 asks the codec for
        // its highest setting.
        image.Save(path, encoder, eps);
    }

    public static string EncoderGuidToExtension(Guid guid)
    {
        // Returns the first extension listed for the first format with this GUID, or null if none
        // matches.
        return SupportedEncoderImageFormats.Where(f => f.Key.Item2 == guid).Select(f => f.Value.FirstOrDefault()).FirstOrDefault();
    }

    public static string EncoderGuidToFormatDescription(Guid guid)
    {
        // Returns the description of the first format with this GUID, or null if none matches.
        return SupportedEncoderImageFormats.Where(f => f.Key.Item2 == guid).Select(f => f.Key.Item1).FirstOrDefault();
    }

    private static EncoderParameters GetEncoderParameters(long quality)
    {
        EncoderParameters eps = new(1);
        eps.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        return eps;
    }

    public static ImageCodecInfo? GetEncoder(string imageType)
    {
        // Dots are removed and matching ignores case, so ".jpg", "jpg" and "JPG" all select the
        // same format.
        Guid formatGuid = SupportedEncoderImageFormats.Where(
            kvp =>
                kvp.Value.Any(v => v.Equals(imageType.Replace(".", string.Empty), StringComparison.InvariantCultureIgnoreCase))).Select(kvp => kvp.Key.Item2)
            .FirstOrDefault();

        // No matching extension yields the default GUID, reported as null rather than as an
        // exception.
        if (formatGuid == Guid.Empty)
        {
            return null;
        }

        // The codec is looked up again by GUID because the tables store only descriptions, GUIDs
        // and extensions.
        ImageCodecInfo? codec =
            ImageCodecInfo.GetImageEncoders().FirstOrDefault(e => e.FormatID == formatGuid);

        return codec is null ? throw new Exception(string.Format("Image type: {0}, Encoder codec: {1} not found!", imageType, formatGuid)) : codec;
    }
}
