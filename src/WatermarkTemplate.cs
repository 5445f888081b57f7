/*
 * Holds a watermark template as three plain properties: a name, a Session and an image path. Each
 * property reads and writes its private field directly, with no validation.
 */
using Newtonsoft.Json;
using Watermark.Models;

public class WatermarkTemplate
{
    private string _templateName;
    private Session _session;
    private string _templateImagePath;
    public string TemplateName
    {
        get
        {
            return _templateName;
        }
        set
        {
            _templateName = value;
        }
    }

    public Session Session
    {
        get
        {
            return _session;
        }
        set
        {
            _session = value;
        }
    }

    /// <summary>
    /// The path is stored exactly as given; nothing here checks that the file exists.
    /// </summary>
    public string TemplateImagePath
    {
        get
        {
            return _templateImagePath;
        }
        set
        {
            _templateImagePath = value;
        }
    }
}
