using System;

namespace Teltalor
{
    /// <summary>What the engine is doing right now, worked out from the totals it reports. Shared by the
    /// tray tooltip, the progress window and (for the first copy) the balloon.</summary>
    internal class SyncProgress
    {
        public enum Phase { Preparing, Downloading, Uploading, Finishing }

        public long Bytes;            // bytes handled so far this run
        public long TotalBytes;       // 0 until the engine knows the size of the work
        public double Speed;           // bytes per second right now
        public double EtaSeconds;      // -1 when not known yet
        public int Transfers;
        public int TotalTransfers;
        public bool FirstCopy;
        public Phase CurrentPhase = Phase.Preparing;

        public SyncProgress() { EtaSeconds = -1; }

        public int Percent
        {
            get
            {
                if (TotalBytes <= 0) return 0;
                // Bytes is multiplied by 100 before dividing so the percent stays whole-number
                // exact; the result is clamped to 0..100 because Bytes can run past TotalBytes or
                // go below zero.
                long p = (Bytes * 100) / TotalBytes;
                return (int)(p < 0 ? 0 : (p > 100 ? 100 : p));
            }
        }

        /// <summary>One line for the tracker and the progress window.</summary>
        public string PhaseWord
        {
            get
            {
                switch (CurrentPhase)
                {
                    case Phase.Downloading: return FirstCopy ? "Copying your files to this PC" : "Downloading";
                    case Phase.Uploading: return "Uploading";
                    case Phase.Finishing: return "Finishing up";
                    default: return "Checking for changes";
                }
            }
        }

        /// <summary>The full line, e.g. "Downloading - 42% · 1.2 GB of 2.8 GB · about 4 minutes left".</summary>
        public string Describe()
        {
            // With no total yet, percent and sizes would read as "0% · 0 B of 0 B", so only the
            // phase word is shown.
            if (CurrentPhase == Phase.Preparing || TotalBytes <= 0)
                return PhaseWord + "…";

            string left = PhaseWord + " - " + Percent + "% · " + FormatSize(Bytes) + " of " + FormatSize(TotalBytes);
            string eta = FormatEta();
            if (eta != null) left += " · " + eta;
            return left;
        }

        /// <summary>Shorter line for the tooltip, which has room for about sixty characters.</summary>
        public string DescribeShort()
        {
            // The first copy gets its own wording here because "Copying your files to this PC"
            // plus a percent would crowd the tooltip.
            if (FirstCopy && CurrentPhase == Phase.Downloading && TotalBytes > 0) return "Copying files " + Percent + "%";
            if (CurrentPhase == Phase.Preparing || TotalBytes <= 0) return PhaseWord + "…";
            return PhaseWord + " " + Percent + "%";
        }

        private string FormatEta() { return EtaWords(EtaSeconds); }

        /// <summary>The time left, in words, or null when it is not known.</summary>
        public static string EtaWords(double etaSeconds)
        {
            double s = etaSeconds;
            if (s < 0) return null;
            if (s < 45) return "less than a minute left";

            // Rounded to the nearest minute, so 45 to 89 seconds all read as about a minute; 100
            // seconds rounds to 2 minutes.
            int minutes = (int)Math.Round(s / 60.0);
            if (minutes <= 1) return "about a minute left";
            if (minutes < 60) return "about " + minutes + " minutes left";

            int h = minutes / 60, m = minutes % 60;
            // From two days up only whole days are shown; 50 hours rounds to 2 days, 60 hours to 3
            // (2.5 rounds to even).
            if (h >= 48) return "about " + (int)Math.Round(h / 24.0) + " days left";
            // Ten hours or more drops the minutes and rounds up at half an hour, so 10 h 30 min
            // reads as "about 11 hours".
            if (h >= 10) return "about " + (m >= 30 ? h + 1 : h) + " hours left";
            if (h == 1 && m == 0) return "about an hour left";
            if (m == 0) return "about " + h + " hours left";
            if (h == 1) return "about 1 hour " + m + " min left";
            return "about " + h + " hours " + m + " min left";
        }

        public static string FormatSize(long bytes)
        {
            // Negative counts show as 0 B rather than a minus size.
            if (bytes < 0) bytes = 0;
            double b = bytes;
            if (b < 1024) return bytes + " B";
            if (b < 1048576) return (b / 1024.0).ToString("0.#") + " KB";
            if (b < 1073741824) return (b / 1048576.0).ToString("0.#") + " MB";
            return (b / 1073741824.0).ToString("0.##") + " GB";
        }
    }
}
