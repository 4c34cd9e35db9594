/*
 * Turns times and counts into short English phrases. Ago and In describe a UTC time relative to
 * now in widening steps, falling back to a local HH:mm time beyond an hour. Number uses British
 * thousands separators.
 */
using System;
using System.Globalization;

namespace Teltalor {
    static class Words {
        public static string Ago(DateTime utc) {
            if (utc == DateTime.MinValue) return "not yet";
            double seconds = (DateTime.UtcNow - utc).TotalSeconds;
            // A future time gives negative seconds and also reads "just now"; 150 seconds gives "2
            // minutes ago".
            if (seconds < 5) return "just now";
            if (seconds < 60) return (int)seconds + " seconds ago";
            if (seconds < 120) return "a minute ago";
            if (seconds < 3600) return (int)(seconds / 60) + " minutes ago";
            return "at " + utc.ToLocalTime().ToString("HH:mm");
        }

        public static string In(DateTime utc) {
            if (utc == DateTime.MinValue) return "soon";
            double seconds = (utc - DateTime.UtcNow).TotalSeconds;
            if (seconds < 2) return "in a moment";
            if (seconds < 100) return "in " + (int)Math.Ceiling(seconds) + " seconds";
            // Math.Round rounds halves to even, so 150 seconds ahead reads "in 2 minutes".
            if (seconds < 3600) return "in " + (int)Math.Round(seconds / 60) + " minutes";
            return "at " + utc.ToLocalTime().ToString("HH:mm");
        }

        public static string Plural(int n, string one, string many) {
            // Only exactly 1 takes the singular, so 0 gives "0 files".
            return Number(n) + " " + (n == 1 ? one : many);
        }

        public static string Number(long n) {
            return n.ToString("N0", CultureInfo.GetCultureInfo("en-GB"));
        }
    }
}
