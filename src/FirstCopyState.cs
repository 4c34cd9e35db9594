/*
 * Holds the window's picture of the first copy: byte totals, speed, ETA, free disk space,
 * per-folder parts and state flags. Copy() returns a copy with its own Parts list holding a copy
 * of each part.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Timers;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>The first copy, as the window sees it. Copy() hands out a snapshot that shares
    /// no list or part with the running copy, so the paint only ever reads its own data.</summary>
    internal class FirstCopyView
    {
        public DateTime StartedUtc = DateTime.MinValue;
        /// <summary>
        /// TotalBytes of -1 means the size is not yet known, and both Known and Fits test for it.
        /// </summary>
        public long TotalBytes = -1, DoneBytes;
        public double EtaSeconds = -1, Speed;
        public long FreeBytes = -1;
        public string DiskLabel = "";
        public List<FirstCopyPart> Parts = new List<FirstCopyPart>();
        public int TotalFolders { get { return Parts.Count; } }
        public int DoneFolders { get { int n = 0; foreach (var p in Parts) if (p.State == PartState.Done) n++; return n; } }
        public bool Known { get { return TotalBytes >= 0 && Parts.Count > 0; } }
        public bool Pending, Active, Planning, Finishing;
        public bool OnlineFirst;
        public bool OwnEmpty;
        public bool Fits
        {
            // Unknown free space or size counts as fitting; otherwise the bytes still to copy must
            // leave Room.Comfort() free, e.g. 10 GB free, 8 total, 3 done leaves 5 GB.
            get { if (FreeBytes < 0 || TotalBytes < 0) return true; return FreeBytes - Math.Max(0L, TotalBytes - DoneBytes) >= Room.Comfort(); }
        }
        public bool NoRoom;
        public long NoRoomNeeded, NoRoomFree;
        public string NoRoomName = "";

        public FirstCopyView Copy()
        {
            // MemberwiseClone shares the reference to Parts, so the next line swaps in a new list.
            FirstCopyView v = (FirstCopyView)MemberwiseClone();
            v.Parts = new List<FirstCopyPart>();
            foreach (FirstCopyPart p in Parts) v.Parts.Add(p.Copy());
            return v;
        }
    }

    internal class FirstCopyPart
    {
        public string Path = "", Name = "", Where = "";
        public bool Shared;
        public PartState State = PartState.Waiting;
        public long Bytes, Files, Done;
        /// <summary>
        /// Every field is a value or a string, so a shallow clone gives a separate part.
        /// </summary>
        public FirstCopyPart Copy() { return (FirstCopyPart)MemberwiseClone(); }
    }
}
