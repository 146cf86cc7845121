/*
 * Holds shared constants: a floating-point comparison tolerance, sync schedule intervals in hours,
 * a start switch, a placeholder tag, a date format, a timeout and a WMI class name.
 */
namespace Syncit
{
    public static class Constants
    {
        public const double Tolerance                     = 0.000001;
        public const double SyncScheduleHourly            = 1;
        /// <summary>
        /// A quarter of an hour, in the same unit as the hourly value of 1.
        /// </summary>
        public const double SyncScheduleEvery15Minutes    = 0.25;
        public const string StartHiddenSwitch             = "-starthidden";
        public const string NoneTag                       = "<NoneTag>";
        public const string IsoDate                       = "yyyy-MM-dd";
        public const string Basedir                       = "basedir";
        public const int    TimeoutToStopNormally         = 2000;
        public const string Win32EncryptableVolume        = "Win32_EncryptableVolume";
        /// <summary>
        /// Every this many starts the sync logs are removed (FullResetAtEvery20times).
        /// </summary>
        public const int    FullResetFrequency            = 20;
    }
}
