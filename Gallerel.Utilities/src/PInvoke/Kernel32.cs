using System.Runtime.InteropServices;

namespace Gallerel.Utilities.PInvoke
{
    public static class Kernel32
    {
        /// <summary>
        /// Field order must match the native SYSTEMTIME. GetLocalTime fills it with local time, not
        /// UTC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }

        [DllImport("kernel32.dll")]
        public static extern void GetLocalTime(out SYSTEMTIME systemTime);
    }
}
