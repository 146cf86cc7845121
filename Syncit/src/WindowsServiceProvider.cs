/*
 * Logs the current Windows user off through ExitWindowsEx in user32.dll, passing the logoff flag
 * (zero) and a zero reason code.
 */
namespace Syncit
{
    using System.Runtime.InteropServices;

    public static class WindowsServiceProvider
    {
        private const uint EWX_LOGOFF = 0;

        [DllImport("user32.dll")]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        /// <summary>
        /// Logs the Windows user off.
        /// </summary>
        public static void LogOff()
        {
            ExitWindowsEx(EWX_LOGOFF, 0);
        }
    }
}
