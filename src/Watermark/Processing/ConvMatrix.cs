/*
 * Holds the nine weights of a 3x3 convolution kernel together with a factor and offset; the
 * defaults give an identity kernel.
 */
namespace Watermark.Processing;

internal class ConvMatrix
{
    public int BottomLeft;
    public int BottomMid;
    public int BottomRight;
    public int Factor = 1;
    public int MidLeft;
    public int MidRight;
    public int Offset = 0;
    public int Pixel = 1;
    public int TopLeft;
    public int TopMid;
    public int TopRight;

    public void SetAll(int nVal)
    {
        // Sets only the nine cells, leaving Factor and Offset unchanged.
        TopLeft = TopMid = TopRight = MidLeft = Pixel = MidRight = BottomLeft = BottomMid = BottomRight = nVal;
    }
}
