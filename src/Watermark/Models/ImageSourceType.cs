/*
 * Kinds of image source: a single file or a whole folder.
 */
namespace Watermark.Models
{
    public enum ImageSourceType
    {
        File,
        Folder
    }
}
