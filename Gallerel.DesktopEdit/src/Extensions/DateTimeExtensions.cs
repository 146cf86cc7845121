/*
 * Converts a DateTime to whole seconds since the Unix epoch in UTC, rounding fractional seconds
 * through Convert.ToInt64.
 */
using System;

namespace Gallerel.DesktopEdit.Extensions
{
    internal static class DateTimeExtensions
    {
        public static long ToUnixTimestamp(this DateTime target)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64((target.ToUniversalTime() - epoch).TotalSeconds);
        }
    }
}
