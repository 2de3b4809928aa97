/*
 * Formats a byte count in 1024-step units, keeping the sign.
 */
using System;
using System.Globalization;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Value-to-text conversions.
    /// </summary>
    public static class ConversionHelper
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>A byte count as text, such as "1.5 MB".</summary>
        public static string ConvertBytesCountToString(long bytes)
        {
            double value = Math.Abs((double)bytes);
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB: 1536 gives 1.5 KB,
            // while 500 stays "500 B" with no decimals.
            while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
            return (bytes < 0 ? "-" : "") + value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}
