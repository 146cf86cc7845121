using System;
using System.Runtime.InteropServices;

namespace Gallerel.Utilities.PInvoke
{
    public static class Gdi32
    {
        /// <summary>
        /// Frees a GDI object handle; the handle must not be used afterwards.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
