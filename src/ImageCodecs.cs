/*
 * Builds two lookup tables, one of the GDI+ image decoders and one of the encoders, once in the
 * static constructor. Each table is keyed by format description and format ID and maps to that
 * codec's filename extensions. SaveImage goes through FindEncoder to pick an encoder from the
 * target file's extension, deletes any existing file with retries, then saves with a quality
 * parameter. The two FindBy methods search only the encoder table, by format ID.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

internal static class ImageCodecs
{
    private static readonly ILog Log;

    private static IDictionary<Tuple<string, Guid>, IEnumerable<string>> decoders;

    private static IDictionary<Tuple<string, Guid>, IEnumerable<string>> encoders;

    /// <summary>
    /// Runs once, before the class is first used. Log is assigned before Initialize because
    /// Initialize logs through it.
    /// </summary>
    static ImageCodecs()
    {
        Log = Watermark.App.Logger;
        Initialize();
    }

    public static IDictionary<Tuple<string, Guid>, IEnumerable<string>> Decoders
    {
        get
        {
            return decoders;
        }
        private set
        {
            decoders = value;
        }
    }

    public static IDictionary<Tuple<string, Guid>, IEnumerable<string>> Encoders
    {
        get
        {
            return encoders;
        }
        private set
        {
            encoders = value;
        }
    }

    private static void Initialize()
    {
        Log.Info(Module1.ar<string>(3342319734u));
        Decoders = new Dictionary<Tuple<string, Guid>, IEnumerable<string>>();
        Log.Info(string.Format(Module1.aq<string>(312311513u), Decoders.Keys.Count));
        AddCodecs(ImageCodecInfo.GetImageDecoders(), Decoders);
        Encoders = new Dictionary<Tuple<string, Guid>, IEnumerable<string>>();
        Log.Info(string.Format(Module1.aq<string>(559438443u), Encoders.Keys.Count));
        AddCodecs(ImageCodecInfo.GetImageEncoders(), Encoders);
    }

    /// <summary>
    /// Each codec's FilenameExtension string has one substring removed and is split on another,
    /// dropping empty pieces. Dictionary.Add throws ArgumentException if two codecs share both
    /// description and format ID.
    /// </summary>
    private static void AddCodecs(IEnumerable<ImageCodecInfo> codecs, IDictionary<Tuple<string, Guid>, IEnumerable<string>> map)
    {
        foreach (ImageCodecInfo codec in codecs)
        {
            map.Add(new Tuple<string, Guid>(codec.FormatDescription, codec.FormatID), codec.FilenameExtension.Replace(Module1.ao<string>(2904799254u), string.Empty).Split(new string[]
            {
                Module1.ao<string>(3555040328u)
            }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public static void SaveImage(Image image, string path, long quality = 100L)
    {
        FileInfo file = new FileInfo(path);
        // Deletion gets at most three attempts. The counter goes 2, 1, 0, and only the third
        // IOException is rethrown. Each failure, the last included, sleeps 100 ms first. Other
        // exception types propagate at once.
        int retries = 3;
        while (true)
        {
            try
            {
                retries--;
                if (file.Exists)
                {
                    file.Delete();
                }
            }
            catch (IOException)
            {
                Thread.Sleep(100);
                if (retries >= 1)
                {
                    continue;
                }
                throw;
            }
            break;
        }
        ImageCodecInfo codec = FindEncoder(file.Extension);
        if (codec == null)
        {
            throw new Exception(string.Format(Module1.ar<string>(1340007423u), file.Extension));
        }
        using EncoderParameters parameters = CreateEncoderParameters(quality);
        image.Save(path, codec, parameters);
    }

    public static string FindExtensionByFormatId(Guid formatId)
    {
        // Yields the first extension of the first encoder with this ID. It yields null when no
        // encoder matches or the matching list is empty.
        return (from kvp in Encoders
                where kvp.Key.Item2 == formatId
                select kvp.Value.FirstOrDefault()).FirstOrDefault();
    }

    public static string FindDescriptionByFormatId(Guid formatId)
    {
        return (from kvp in Encoders
                where kvp.Key.Item2 == formatId
                select kvp.Key.Item1).FirstOrDefault();
    }

    private static EncoderParameters CreateEncoderParameters(long quality)
    {
        EncoderParameters parameters = new EncoderParameters();
        // A new EncoderParameters holds one slot, so index 0 is the only parameter passed to Save.
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        return parameters;
    }

    public static ImageCodecInfo FindEncoder(string extension)
    {
        // The extension, with one substring removed, is compared case-insensitively against every
        // extension list. The first matching entry supplies the format ID, which is then looked up
        // again in a fresh encoder list. The exception fires when that lookup finds no encoder.
        Guid formatId = (from kvp in Encoders
                         where kvp.Value.Any(x => x.Equals(extension.Replace(Module1.ao<string>(1849103527u), string.Empty), StringComparison.InvariantCultureIgnoreCase))
                         select kvp.Key.Item2).FirstOrDefault();
        ImageCodecInfo imageCodecInfo = ImageCodecInfo.GetImageEncoders().FirstOrDefault(codecInfo => codecInfo.FormatID == formatId);
        if (imageCodecInfo == null)
        {
            throw new Exception(string.Format(Module1.ar<string>(2746203599u), extension, formatId));
        }
        return imageCodecInfo;
    }
}
