using log4net;

internal class ImageLoader
{
    private readonly ILog _logger;
    private readonly string _sessionId;
    private bool _isJob;
    private System.Drawing.Bitmap _preview;
    private string _message;
    public ImageLoader(ILog log, string sessionId)
    {
        _logger = log;
        _sessionId = sessionId;
        _preview = new System.Drawing.Bitmap(1, 1);
        _message = string.Empty;
        _isJob = false;
    }

    public void Reset()
    {
        _logger.Debug(string.Format(@"FileUploader {0}", _sessionId));

        if (_preview != null) _preview.Dispose();
        _preview = null;
        _message = null;
        _isJob = false;
    }

    public System.Drawing.Image ImageResizeInMemory(string formName, bool whichside, bool isJob)
    {
        if (!string.IsNullOrEmpty(_message) && _message == formName && whichside == _isJob)
        {
            _logger.Debug(string.Format(@"ImageResizeInMemory 1 {0} ", _sessionId));
            return _preview;
        }

        System.Drawing.Bitmap bitmap = (System.Drawing.Bitmap)Watermark.Lib.Extensions.ImageFromFileCloned(formName, isJob);
        if (bitmap == null)
            return null;

        if (_preview != null) _preview.Dispose();
        if (whichside || bitmap.Width <= 2048)
        {
            _preview = bitmap;
        }
        else
        {
            bitmap.SetResolution(72.0f, 72.0f);
            _preview = Watermark.Lib.Extensions.CreateNewResizedImage(bitmap, 2048, null);
            bitmap.Dispose();
        }

        _isJob = whichside;
        _message = formName;
        _logger.Debug(string.Format(@"ImageResizeInMemory  {0} ", _sessionId));
        return _preview;
    }
}
