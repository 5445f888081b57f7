/*
 * Carries a session, an image source and a subfolder as settable properties for one watermark
 * request.
 */
using System;

public class WatermarkRequest
{
    private Watermark.Models.Session _session;
    private string _imageSource;
    private string _subFolder;

    public WatermarkRequest(Watermark.Models.Session session, string imageSource,string subFolder)
    {
        _session = session;
        ImageSource = imageSource;
        _subFolder = subFolder;
    }
    public Watermark.Models.Session Session
    {
        get { return _session; }
        set { _session = value; }
    }
    public string ImageSource
    {
        get { return _imageSource; }
        set { _imageSource = value; }
    }
    public string SubFolder
    {
        get { return _subFolder; }
        set { _subFolder = value; }
    }
    public override string ToString()
    {
        // A null ImageSource falls back to the sourcelogon resource text, while an empty string is
        // returned as it is.
        return String.Format(@"{0}",
                                 ImageSource ?? WatermarkResources.sourcelogon);
    }
}
