using System;
using System.Drawing.Imaging;

namespace Watermark.Processing
{
    /// <summary>
    /// The colour and convolution matrices the layer rendering uses. Each read gives a new matrix,
    /// so a caller may change its copy (as the transparency in Matrix33) without touching another's.
    /// </summary>
    internal static class Matrices
    {
        /// <summary>
        /// Luminance weights for red, green and blue in every output channel; alpha passes through.
        /// </summary>
        public static ColorMatrix GreyScaleMatrix => new ColorMatrix(new[]
        {
            new[] {.3f, .3f, .3f, 0, 0},
            new[] {.59f, .59f, .59f, 0, 0},
            new[] {.11f, .11f, .11f, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {0, 0, 0, 0, 1}
        });

        /// <summary>
        /// Emboss kernel: the top row weighs against the bottom row and their weights add up to 0, so
        /// flat areas give 0 and leave the target untouched while edges darken it.
        /// </summary>
        public static ConvMatrix EmbossConvMatrix => new ConvMatrix
        {
            TopLeft = -1, TopMid = -1, TopRight = 0,
            BottomLeft = 0, BottomMid = 1, BottomRight = 1,
            Pixel = 0, Factor = 1, Offset = 0
        };
    }

    public delegate void ProcessingEvent(object sender, ProcessingEventArgs e);

    public class ProcessingEventArgs : EventArgs
    {
        private Job job;

        private Exception exception;

        public ProcessingEventArgs(Exception exception, Job job) { Job = job; Exception = exception; }

        public Job Job { get { return job; } set { job = value; } }
        public Exception Exception { get { return exception; } set { exception = value; } }
    }
}
