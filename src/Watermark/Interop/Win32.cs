using System;
using System.Runtime.InteropServices;

namespace Watermark.Interop
{
    internal static class Win32
    {
        /// <summary>
        /// Frees a GDI object, such as the HBITMAP that Bitmap.GetHbitmap allocates.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
