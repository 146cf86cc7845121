using System;
using System.Runtime.InteropServices;

namespace Gallerel.Utilities.PInvoke
{
    public static class User32
    {
        /// <summary>
        /// A message posted to this handle reaches all top-level windows.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        private const int SW_RESTORE = 9;

        /// <summary>
        /// The same string gives the same message id in every process, so separate instances can
        /// agree on a message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int cmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Restores the window if minimized and brings it to the foreground.
        /// </summary>
        public static void ShowToFront(IntPtr hwnd)
        {
            // Restoring first makes a minimized window visible. Windows may refuse the foreground
            // change when the caller is not in the foreground.
            ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
        }
    }
}
