using System;

namespace ALVALIX.Utility
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Whole seconds since the Unix epoch, in UTC.
        /// </summary>
        public static int GetSecondsSinceEpoch() => (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
