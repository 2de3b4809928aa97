using System;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Time conversions.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>Unix seconds as local time.</summary>
        public static DateTime UnixTimeStampToDateTime(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
    }
}
