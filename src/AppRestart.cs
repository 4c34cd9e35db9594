using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Teltalor
{
    /// <summary>Puts Teltalor back if it ever fails unexpectedly, while not
    /// spinning in a loop if what keeps killing it is the machine itself.</summary>
    internal static class AppRestart
    {
        internal const int MostInADay = 5;

        /// <summary>
        /// Flag values passed to RegisterApplicationRestart: no restart after a patch or after a
        /// reboot, only after a crash or hang.
        /// </summary>
        const int NoPatch = 4;
        const int NoReboot = 8;
        const string Stamp = "yyyy-MM-dd HH:mm:ss";   // always UTC, so a clock change cannot rewrite the past
        public const string Arg = "--restarted";
        public static bool Asked;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterApplicationRestart(
            [MarshalAs(UnmanagedType.LPWStr)] string commandLine, int flags);

        /// <summary>Where the stamps of the times this started in a crash are kept.</summary>
        internal static string RecordFile
        {
            get { return Path.Combine(AppPaths.DataDir, "restarts.txt"); }
        }

        /// <summary>The stamps still inside the last day, oldest first.</summary>
        internal static List<DateTime> LastDay(IEnumerable<string> lines, DateTime nowUtc)
        {
            List<DateTime> kept = new List<DateTime>();
            if (lines == null) return kept;
            foreach (string raw in lines)
            {
                if (raw == null) continue;
                DateTime t;
                if (!DateTime.TryParseExact(raw.Trim(), Stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) continue;
                // Stamps in the future are dropped rather than trusted.
                if (t > nowUtc) continue;                        // clock put back: not counted, not an error
                // A stamp exactly 24 hours old no longer counts.
                if ((nowUtc - t).TotalHours >= 24) continue;
                kept.Add(t);
            }
            kept.Sort();
            return kept;
        }

        /// <summary>May Windows still be asked to restart Teltalor, given the
        /// restarts already made in the last day?</summary>
        internal static bool MayAsk(int restartsInLastDay)
        {
            // With five restarts already in the day, no more restarts are asked for.
            return restartsInLastDay < MostInADay;
        }

        /// <summary>How many times Teltalor has started after a crash in the last day,
        /// this start included. Recorded, so that a crash loop gives up rather
        /// than starting the program, crashing and starting it again forever.</summary>
        internal static int Count(bool restarted, DateTime nowUtc)
        {
            int n = restarted ? 1 : 0;
            try
            {
                string file = RecordFile;
                string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                List<DateTime> kept = LastDay(lines, nowUtc);
                // This start is counted before the cap check, so the fifth crash-start in a day is
                // the one that stops further requests.
                if (restarted) kept.Add(nowUtc);
                n = kept.Count;
                // Rewritten only on a restart or when old or bad lines were dropped, so an
                // ordinary start leaves the file alone.
                if (restarted || kept.Count != lines.Length)
                {
                    string[] out_ = new string[kept.Count];
                    for (int i = 0; i < kept.Count; i++) out_[i] = kept[i].ToString(Stamp, CultureInfo.InvariantCulture);
                    File.WriteAllLines(file, out_);
                }
            }
            catch (Exception)
            {
                // If the count cannot be kept the loop cap is lost for now,
                // not the ability to open the program.
            }
            return n;
        }

        /// <summary>Called from Teltalor's own process. Asks Windows to start it
        /// again should it stop unexpectedly, unless that has happened too often
        /// in the last day.</summary>
        public static void Begin(bool restarted)
        {
            int count = Count(restarted, DateTime.UtcNow);
            if (restarted)
                Log("Teltalor had stopped unexpectedly and Windows started it again (" +
                    count + (count == 1 ? " time" : " times") + " in the last 24 hours).");

            if (!MayAsk(count))
            {
                Log("Teltalor has stopped unexpectedly " + count + " times in 24 hours: " +
                    "should it stop again, it stays closed until it is opened or until the next sign-in.");
                return;
            }

            try
            {
                // Arg is the command line Windows passes on relaunch, which is how the next start
                // knows it was restarted.
                int hr = RegisterApplicationRestart(Arg, NoPatch | NoReboot);
                Asked = hr == 0;
                Log(hr == 0
                    ? "Windows will start Teltalor again should it ever stop unexpectedly."
                    : "Windows did not take the request to start Teltalor again after an unexpected stop (0x" + hr.ToString("X8") + ").");
            }
            catch (Exception)
            {
                // Without the request Teltalor still runs; it is only not restarted.
            }
        }

        static void Log(string line)
        {
            // Logging must not throw from restart setup.
            try { Engine.LogLine(line); }
            catch (Exception) { }
        }
    }
}
