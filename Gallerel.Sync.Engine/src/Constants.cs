/*
 * Holds a shared time format string with millisecond precision.
 */
namespace Gallerel.Sync.Engine
{
    public static class Constants
    {
        /// <summary>
        /// Uses a 12-hour clock with milliseconds and an AM/PM designator, for example 03:07:09.042
        /// PM.
        /// </summary>
        public const string TimeWithMillisecond = "hh:mm:ss.fff tt";
    }
}
