/*
 * Loads an image from a file and caches it together with its path and quality flag, so a repeat
 * request with the same path and flag returns the cached bitmap without reading the file again.
 * Unless high quality is asked for, images wider than MaxTextureSize are resized before caching.
 * Reset disposes the cached bitmap and clears the key.
 */
using log4net;

internal class ImageLoader
{
    private readonly ILog _logger;
    private readonly string _name;
    private bool _highQuality;
    private System.Drawing.Bitmap _image;
    private string _path;
    public ImageLoader(ILog log, string name)
    {
        _logger = log;
        _name = name;
        _image = new System.Drawing.Bitmap(1, 1);
        _path = string.Empty;
        _highQuality = false;
    }

    public void Reset()
    {
        _logger.Debug(string.Format(@"FileUploader {0}", _name));

        if (_image != null) _image.Dispose();
        _image = null;
        _path = null;
        _highQuality = false;
    }

    public System.Drawing.Image LoadImage(string path, bool highQuality, bool useEmbeddedColourInfo)
    {
        // The empty path set by the constructor makes the first call always load from the file.
        if (!string.IsNullOrEmpty(_path) && _path == path && highQuality == _highQuality)
        {
            _logger.Debug(string.Format(@"ImageResizeInMemory 1 {0} ", _name));
            return _image;
        }

        System.Drawing.Bitmap bitmap = (System.Drawing.Bitmap)Watermark.Lib.Extensions.ImageFromFileCloned(path, useEmbeddedColourInfo);
        // A failed load leaves the previous cached image and key untouched.
        if (bitmap == null)
            return null;

        // The earlier bitmap is disposed here, so callers must not keep a returned image across
        // loads.
        if (_image != null) _image.Dispose();
        if (highQuality || bitmap.Width <= MetricConstants.MaxTextureSize)
        {
            _image = bitmap;
        }
        else
        {
            bitmap.SetResolution(72.0f, 72.0f);
            _image = Watermark.Lib.Extensions.CreateNewResizedImage(bitmap, MetricConstants.MaxTextureSize, null);
            bitmap.Dispose();
        }

        _highQuality = highQuality;
        _path = path;
        _logger.Debug(string.Format(@"ImageResizeInMemory  {0} ", _name));
        return _image;
    }
}
