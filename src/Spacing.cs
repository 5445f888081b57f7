/// <summary>
/// Holds integer spacing values for sides and positions, plus two scale factors that start at 1.
/// </summary>
internal class Spacing
{
    public int ScaleX = 1;
    public int ScaleY = 1;
    public int Top;
    public int Bottom;
    public int Left;
    public int Right;
    public int Inner;
    public int Outer;
    public int Start;
    public int Middle;
    public int End;

    /// <summary>
    /// ScaleX and Outer are not assigned here and keep their values.
    /// </summary>
    public void SetAll(int pct)
    {
        Start = Middle = End = Right = ScaleY = Inner
                 = Top = Bottom = Left = pct;
    }

    public Spacing()
    {
    }
}
