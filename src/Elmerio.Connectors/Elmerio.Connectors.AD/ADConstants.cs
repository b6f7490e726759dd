using System;

namespace Elmerio.Connectors.AD
{
    public static class ADConstants
    {
        /// <summary>
        /// The time from which accountExpires counts its 100-nanosecond intervals.
        /// </summary>
        public static readonly DateTime AccountExpiresEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The accountExpires values of an account that never expires.
        /// </summary>
        public static readonly long[] AccountExpiresNeverValues = { 0L, long.MaxValue };
    }
}
