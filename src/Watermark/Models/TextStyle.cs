/*
 * Three styles a text can take: Normal, Embossed and TransparentEmbossed.
 */
namespace Watermark.Models
{
    public enum TextStyle
    {
        Normal,
        Embossed,
        TransparentEmbossed
    }
}
