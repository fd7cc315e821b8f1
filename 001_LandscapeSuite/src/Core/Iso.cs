/*
 * Formats dates and times as fixed text with the invariant culture, so digits and month names
 * don't change with the machine's settings.
 */
using System;
using System.Globalization;

namespace LandscapeSuite.Core {
    // ISO 8601 dates (yyyy-mm-dd) and a short display form
    internal static class Iso {
        public static string Today() { return Day(DateTime.Now); }
        public static string Day(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        public static string Minute(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        public static string Second(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        // display: 6 May this year, 6 May 2025 otherwise
        public static string Short(string isoDay) {
            DateTime d;
            // The exact day pattern is tried first, then a looser invariant parse; if both fail,
            // the input comes back unchanged, or empty for null.
            if (!DateTime.TryParseExact((isoDay ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                if (!DateTime.TryParse(isoDay ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return isoDay ?? "";
            return d.ToString(d.Year == DateTime.Today.Year ? "d MMM" : "d MMM yyyy", CultureInfo.InvariantCulture);
        }
    }
}
