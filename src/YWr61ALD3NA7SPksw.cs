using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal static class ColorMatrixHelper
{
    public static readonly System.Drawing.Imaging.ColorMatrix DefaultMatrix;
    public static readonly Spacing Source;

    internal static void FillArrayFromHandle(System.Array array, System.RuntimeFieldHandle fieldHandle) { System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(array, fieldHandle); }
    internal static System.Drawing.Imaging.ColorMatrix CreateColorMatrix(System.Single[][] values) { return new System.Drawing.Imaging.ColorMatrix(values); }
}

public class FaultEventArgs : EventArgs
{
    private WatermarkRequest context;

    private Exception error;

    public FaultEventArgs(Exception error, WatermarkRequest context) { Context = context; Error = error; }

    public WatermarkRequest Context { get { return context; } set { context = value; } }
    public Exception Error { get { return error; } set { error = value; } }
}
