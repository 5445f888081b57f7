/*
 * Ties one source image to the session it belongs to and to the sub-folder it is assigned to.
 */
using Watermark.Models;

namespace Watermark.Processing;

public class Job
{
    public Job(Session session, string imageSource, string subFolder)
    {
        Session = session;
        ImageSource = imageSource;
        SubFolder = subFolder;
    }

    public Session Session { get; set; }

    public string ImageSource { get; set; }

    public string SubFolder { get; set; }


    public override string ToString()
    {
        // Shows the source path, or "[N/A]" when the path is null.
        return ImageSource ?? "[N/A]";
    }
}
