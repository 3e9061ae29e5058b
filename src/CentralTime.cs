/*
 * Converts UTC instants and Unix-second timestamps to Central Time and formats them with a zone
 * suffix; every method shares one zone, looked up once.
 */
using System;
using System.Globalization;

namespace EvtaNix.Launcher
{
    // One clock for the whole launcher: Central Time, daylight saving included.
    internal static class CentralTime
    {
        private static readonly TimeZoneInfo Zone = Find();

        private static TimeZoneInfo Find()
        {
            // If the system lacks this zone id, UTC is used instead and times carry a UTC suffix.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"); }
            catch { return TimeZoneInfo.Utc; }
        }

        public static DateTime From(DateTimeOffset t)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(t.UtcDateTime, Zone);
        }

        public static DateTime From(long unix)
        {
            return From(DateTimeOffset.FromUnixTimeSeconds(unix));
        }

        public static string Abbr(DateTime central)
        {
            if (Zone != TimeZoneInfo.Utc)
                return Zone.IsDaylightSavingTime(central) ? "CDT" : "CST";
            return "UTC";
        }

        public static string Format(long unix, string format, bool withZone)
        {
            DateTime c = From(unix);
            // The invariant culture keeps the output the same whatever the machine's language
            // settings.
            return c.ToString(format, CultureInfo.InvariantCulture) + (withZone ? " " + Abbr(c) : "");
        }

        public static string Now(string format)
        {
            DateTime c = From(DateTimeOffset.UtcNow);
            return c.ToString(format, CultureInfo.InvariantCulture) + " " + Abbr(c);
        }
    }
}
