using System;
using System.Globalization;

namespace Intelledox.Common
{
    /// <summary>
    /// Reads dates that users enter.
    /// </summary>
    public static class DateHelper
    {
        /// <summary>
        /// Parses a date in the culture; a UTC value becomes the time zone's local time.
        /// </summary>
        public static bool TryParseDate(string value, ref DateTime date, TimeZoneInfo timeZone, CultureInfo culture)
        {
            if (!DateTime.TryParse(value, culture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                return false;
            }
            date = parsed.Kind == DateTimeKind.Utc ? TimeZoneInfo.ConvertTimeFromUtc(parsed, timeZone) : parsed;
            return true;
        }
    }
}
