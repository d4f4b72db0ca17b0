using System;

namespace Lannoro
{
    // helpers shared by the products: Unix time and the scenario archives' password
    static class Util
    {
        static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // seconds since 1970-01-01 UTC; a time that is not local is taken as UTC
        public static long DateTimeToUnixTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            return (long)(time - UnixEpoch).TotalSeconds;
        }

        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return UnixEpoch.AddSeconds(unixTime);
        }

        // the password of every scenario archive and the key of Crypt: part of the file format
        public static string GetZipPassword()
        {
            return "Lannoro scenario archive 1";
        }
    }
}
