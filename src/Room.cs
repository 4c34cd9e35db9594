using System;
using System.IO;

namespace Teltalor
{
    /// <summary>
    /// Room on this PC: the free space on the disk the Teltalor folder is on, and the two
    /// figures measured against it.
    ///
    ///   - Comfort is the line plans keep spare: a first copy, a folder choice or a file
    ///     coming back must leave this much free, and below it the PC is "getting full".
    ///
    ///   - Stop is the floor: a watched engine run is stopped before free space falls under
    ///     it, and syncing waits until there is room again.
    ///
    /// Both grow with the size of the disk, and Stop always stays well under Comfort.
    /// </summary>
    internal static class Room
    {
        private const long MB = 1024L * 1024;
        private const long GB = 1024L * MB;

        // A small allowance for the engine's own listings and logs. A run that starts below the
        // floor may take this much and no more, and a scheduled retry waits for this much above
        // the floor.
        private const long Slack = 100 * MB;

        private static readonly object Gate = new object();

        // The line a run that started below the floor is stopped at. It holds for every run until
        // one ends back above the floor, so retry after retry cannot each take the allowance
        // again. -1 while the disk is above the floor.
        private static long _underLine = -1;

        /// <summary>Test seam: replaces the disk's free space when set.</summary>
        public static Func<long> FreeOverride;

        /// <summary>Bytes free on the disk the Teltalor folder is on; -1 when unknown.</summary>
        public static long Free()
        {
            Func<long> over = FreeOverride;
            if (over != null) return over();
            try
            {
                DriveInfo d = Disk();
                return d == null ? -1 : d.AvailableFreeSpace;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// The margin every plan leaves spare: a tenth of the disk, at least 2 GB and at most
        /// 20 GB. For example, a 120 GB disk gives 12 GB. An unknown disk gives 2 GB.
        /// </summary>
        public static long Comfort()
        {
            return Share(10, 2 * GB, 20 * GB);
        }

        /// <summary>
        /// The floor the engine is stopped at: a fiftieth of the disk, at least 500 MB and at
        /// most 4 GB. For example, a 100 GB disk gives 2 GB. An unknown disk gives 500 MB.
        /// </summary>
        public static long Stop()
        {
            return Share(50, 500 * MB, 4 * GB);
        }

        /// <summary>
        /// The disk's name for wording, as Windows shows it: "Local Disk (C:)", or "Data (D:)"
        /// for a named disk. Empty when the disk cannot be read.
        /// </summary>
        public static string DiskLabel()
        {
            try
            {
                DriveInfo d = Disk();
                if (d == null) return "";
                string name = d.Name.TrimEnd('\\', '/');
                string label = "";
                try { label = d.VolumeLabel; } catch (Exception) { }
                // Windows calls a fixed disk with no name of its own "Local Disk".
                if (string.IsNullOrEmpty(label) && d.DriveType == DriveType.Fixed) label = "Local Disk";
                if (string.IsNullOrEmpty(label)) return name;
                return name.Length == 0 ? label : label + " (" + name + ")";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// "3.0 GB free on Local Disk (C:)", without the "on" when the disk has no name. An
        /// unknown free count of -1 prints as zero.
        /// </summary>
        public static string FreeWords(long free)
        {
            string label = DiskLabel();
            return DriveFolders.Size(Math.Max(0, free)) + " free" + (label.Length == 0 ? "" : " on " + label);
        }

        /// <summary>
        /// Whether need bytes can come down and still leave Comfort spare. Unknown free space
        /// is taken as fitting: 10 GB free and 3 GB needed leaves 7 GB, which fits a 2 GB comfort.
        /// </summary>
        public static bool Fits(long need, long free)
        {
            if (free < 0) return true;
            return free - Math.Max(0L, need) >= Comfort();
        }

        /// <summary>
        /// Under the comfort line. Unknown free space, or a comfort of zero, is never getting full.
        /// </summary>
        public static bool GettingFull(long free)
        {
            long comfort = Comfort();
            return free >= 0 && comfort > 0 && free < comfort;
        }

        /// <summary>
        /// After a stop for room, whether a scheduled sync is worth starting: free space is
        /// unknown, or back above the floor by at least the slack. Just at the floor, a run would
        /// be stopped again as soon as it brought anything down.
        /// </summary>
        public static bool WorthTrying(long free, long stop)
        {
            return free < 0 || free - stop >= Slack;
        }

        /// <summary>
        /// The start of a watched run: returns the line this run is stopped at. Normally that is
        /// keepFree. A run that starts below it, as when a person presses Try again now, is not
        /// stopped at its first check, since it can still send changes up and take files away;
        /// its line is where it started less the slack. For example, 300 MB free and a 500 MB
        /// floor give a line of 200 MB.
        /// </summary>
        public static long RunStarting(long freeAtStart, long keepFree)
        {
            lock (Gate)
            {
                if (freeAtStart < 0 || freeAtStart >= keepFree) return keepFree;
                if (_underLine < 0) _underLine = Math.Max(0, freeAtStart - Slack);
                return Math.Min(keepFree, _underLine);
            }
        }

        /// <summary>
        /// Polled during a watched run: true once known free space falls under the line
        /// RunStarting gave the run (runMark). Unknown free space never stops a run.
        /// </summary>
        public static bool ShouldStopEngine(long freeAtStart, long free, long keepFree, long runMark)
        {
            return free >= 0 && free < runMark;
        }

        /// <summary>
        /// The end of a watched run. A run that ends back above the floor ends a spell below
        /// it, so the next dip starts with a fresh allowance.
        /// </summary>
        public static void RunEnded(long freeAtStart, long freeNow, long keepFree)
        {
            lock (Gate)
            {
                if (freeNow >= keepFree) _underLine = -1;
            }
        }

        // The disk the Teltalor folder is on, or null when there is no folder yet.
        private static DriveInfo Disk()
        {
            string folder = Settings.SyncFolder;
            if (string.IsNullOrEmpty(folder)) return null;
            string root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            return new DriveInfo(root);
        }

        // One part in parts of the disk's size, kept between low and high. An unknown size
        // gives low.
        private static long Share(long parts, long low, long high)
        {
            long size = -1;
            try
            {
                DriveInfo d = Disk();
                if (d != null) size = d.TotalSize;
            }
            catch (Exception) { }
            if (size <= 0) return low;
            return Math.Max(low, Math.Min(high, size / parts));
        }
    }
}
