/// <summary>
/// Shared numeric limits and scale factors, plus one writable static integer.
/// </summary>
internal static class MetricConstants {
    public const float ThousandScale = 1000f;
    public const float PointsPerInch = 72f;
    public const float MaxDpi = 2400f;
    public const int MaxTextureSize = 2048;
    public static int LastValue;
}
