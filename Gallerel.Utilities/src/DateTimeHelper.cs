/*
 * Converts between Unix timestamps in seconds and DateTime values measured from UnixZeroTime.
 */
using System;

namespace Gallerel.Utilities
{
    public class DateTimeHelper
    {
        /// <summary>
        /// Kind is Unspecified and no zone conversion is made. For example, 90 yields UnixZeroTime
        /// plus 1 minute 30 seconds.
        /// </summary>
        private static readonly DateTime UnixZeroTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        public static DateTime UnixTimeStampToDateTime( double unixTimeStamp )
        {
            return UnixZeroTime.AddSeconds( unixTimeStamp );
        }

        public static double DateTimeToUnixTimestamp( DateTime dateTime )
        {
            return ( dateTime - UnixZeroTime ).TotalSeconds;
        }
	}
}
