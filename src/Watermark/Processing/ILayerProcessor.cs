using System.Drawing;

namespace Watermark.Processing;

/// <summary>
/// Draws a job's session layers, and the licence layer after them, onto an image.
/// </summary>
public interface ILayerProcessor
{
    void ProcessLayers(Job job, Image procImage, bool isPreview);
}
