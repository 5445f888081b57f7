/*
 * Keeps one decoded bitmap in memory, keyed by source path and quality flag, so that repeated
 * requests for the same file are served without decoding it again. A miss loads a fresh clone from
 * disk, downsizes it when low quality is asked for, and disposes the bitmap it replaces. The
 * bitmap handed out is the cached instance itself, so a later miss or Reset disposes what earlier
 * callers received.
 */
using System.Drawing;
using log4net;
using Watermark.Lib;

namespace Watermark.Processing;

internal class CachedImage
{
    private readonly ILog _logger;
    private readonly string _name;

    private bool _cacheHighQuality;
    private Bitmap? _cacheImage;
    private string? _cacheItem;

    public CachedImage(ILog logger, string name)
    {
        _logger = logger;
        _name = name;
        // Starts with a 1x1 placeholder and an empty path, which the IsNullOrEmpty check treats as
        // no entry.
        _cacheImage = new Bitmap(1, 1);
        _cacheItem = string.Empty;

        _cacheHighQuality = false;
    }

    public void Reset()
    {
        _logger.Debug($"{_name}: Resetting cache.");
        _cacheImage?.Dispose();
        _cacheImage = null;

        _cacheItem = null;

        _cacheHighQuality = false;
    }

    public Image? GetImage(string path, bool highQuality, bool useEmbeddedColourInfo)
    {
        Image? image = null;

        // A hit needs a stored path, the same path and the same quality flag; a low-quality copy
        // is never served for a high-quality request.
        if (!string.IsNullOrEmpty(_cacheItem) && _cacheItem == path && highQuality == _cacheHighQuality)
        {
            _logger.Debug($"{_name}: Using preview cache.");

            image = _cacheImage;
        }
        else
        {
            Bitmap? cloned = (Bitmap?)path.ImageFromFileCloned(useEmbeddedColourInfo);
            if (cloned is null)
            {
                // A failed load returns before touching the cache, so the previous entry stays
                // valid.
                return null;
            }

            // The old cached bitmap is disposed before it is replaced, as Reset does.
            _cacheImage?.Dispose();

            // Only low-quality requests wider than 2048 pixels are resized; a 4000-wide image is
            // shrunk, while a 2048-wide one is kept as decoded.
            if (!highQuality && cloned.Width > 2048)
            {
                cloned.SetResolution(72, 72);
                _cacheImage = cloned.CreateNewResizedImage(2048);
                cloned.Dispose();
            }
            else
            {
                _cacheImage = cloned;
            }

            _cacheHighQuality = highQuality;
            _cacheItem = path;

            image = _cacheImage;

            _logger.Debug($"{_name}: Preview cached.");
        }

        return image;
    }
}
