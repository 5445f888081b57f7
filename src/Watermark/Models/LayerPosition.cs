/*
 * Nine anchor points for placing a layer: three rows by three columns.
 */
namespace Watermark.Models
{
    public enum LayerPosition
    {
        Top_Left,
        Top_Centre,
        Top_Right,
        Middle_Left,
        Middle_Centre,
        Middle_Right,
        Bottom_Left,
        Bottom_Centre,
        Bottom_Right
    }
}
