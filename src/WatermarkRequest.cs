using System;
using System.Drawing.Text;
using System.Windows;
using System.Xaml;

public class WatermarkRequest
{
    private Watermark.Models.Session _session;
    private string _imageSource;
    private string _html;

    public WatermarkRequest(Watermark.Models.Session session, string imageSource,string html)
    {
        _session = session;
        ImageSource = imageSource;
        _html = html;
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
    public string Caption
    {
        get { return _html; }
        set { _html = value; }
    }
    public override string ToString()
    {
        return String.Format(@"{0}",
                                 ImageSource ?? WatermarkResources.sourcelogon);
    }
}
