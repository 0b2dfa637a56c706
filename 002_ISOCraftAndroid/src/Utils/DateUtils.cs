using System;
using System.Globalization;

namespace ISOCraft.Android.Utils
{
    public static class DateUtils
    {
        /// <summary>
        /// Unix milliseconds as local "yyyy-MM-dd HH:mm".
        /// </summary>
        public static string GetDate(long unixMilliseconds)
        {
            // Invariant culture keeps these digits and separators whatever the device's locale.
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
