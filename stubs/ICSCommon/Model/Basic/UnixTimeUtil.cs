// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;

namespace Brimerel.ICSCommon.Model.Basic
{
    /// <summary>Unix time stamps in whole seconds since 1970-01-01 UTC.</summary>
    public static class UnixTimeUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UnixTimeNow()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        }

        /// <summary>The UTC time of a Unix time stamp.</summary>
        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            return Epoch.AddSeconds(unixTimeStamp);
        }
    }
}
