/*
 * Reads rclone bisync output line by line and keeps a running picture of the pass: files queued
 * and copied in each direction, deletions on each side, and the file now moving with its
 * percentage. Every shared field is touched under one lock, so Feed can run while Take and the
 * getters read. Take builds a display Snapshot, and Downloaded and Uploaded hand out the copied
 * lists. Parent, NameOf and CommonFolder are path helpers also used by Activity.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Teltalor
{
    /// <summary>What the current sync pass is doing right now, built from
    /// rclone's own log lines.</summary>
    internal class SyncActivity
    {
        // Queue copy to Path1 - <file>
        static readonly Regex QueueDown = new Regex(@"Queue copy to\s+Path1\s+-\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Path1 is treated as the local side and Path2 as the drive: copies queued to Path1 are
        /// downloads, those to Path2 uploads.
        /// </summary>
        static readonly Regex QueueUp = new Regex(@"Queue copy to\s+Path2\s+-\s+(.+)$", RegexOptions.Compiled);
        static readonly Regex DoQueued = new Regex(@"Do queued copies to\s+-\s+Path([12])", RegexOptions.Compiled);
        static readonly Regex Copied = new Regex(@"^(.+?): Copied \(", RegexOptions.Compiled);
        static readonly Regex QueueDelete = new Regex(@"Queue delete\s+-\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches progress lines such as "* a/b.txt: 42%". It is tried on the trimmed raw line,
        /// before any prefix is stripped.
        /// </summary>
        static readonly Regex Moving = new Regex(@"^\*\s+(.+?):\s+(\d{1,3})%", RegexOptions.Compiled);
        static readonly Regex Ansi = new Regex(@"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
        /// <summary>
        /// An optional timestamp, then a level word and colon, as in "NOTICE: ". It is stripped so
        /// the later patterns see only the message.
        /// </summary>
        static readonly Regex Prefix = new Regex(@"^(\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2}\s+)?(ERROR|NOTICE|INFO|DEBUG|CRITICAL)\s*:\s*", RegexOptions.Compiled);
        /// <summary>
        /// Upper bound on the copied-name lists. The counters keep going past it, so counts stay
        /// exact when names are dropped.
        /// </summary>
        const int ListCap = 20000;

        readonly object _gate = new object();
        public readonly DateTime StartedUtc = DateTime.UtcNow;
        readonly List<string> _queuedDown = new List<string>();
        readonly List<string> _queuedUp = new List<string>();
        readonly List<string> _doneDown = new List<string>();
        readonly List<string> _doneUp = new List<string>();
        /// <summary>
        /// Keys are path plus "|" plus phase. The same file copied in both phases counts twice, but
        /// a repeated log line counts only once.
        /// </summary>
        readonly HashSet<string> _done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly string _localRoot;

        int _phase;                       // 1 = down, 2 = up, 0 = not started
        string _current;
        int _currentPct = -1;
        int _deletedHere, _deletedThere;
        int _countDown, _countUp;
        /// <summary>
        /// Set by DefaultDown. It decides the direction when neither a phase line nor the queues
        /// settle it.
        /// </summary>
        bool _defaultDown;
        public bool Resync;

        public SyncActivity(string localRoot)
        {
            // Normalised to forward slashes with one trailing slash. For example,
            // C:\Users\x\Teltalor becomes C:/Users/x/Teltalor/, so prefix checks cannot match a
            // sibling such as Teltalor2.
            string r = (localRoot ?? "").Replace('\\', '/').TrimEnd('/');
            _localRoot = r.Length > 0 ? r + "/" : "";
        }

        /// <summary>Feed one raw line of rclone output. Never throws.</summary>
        public void Feed(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return;
            try
            {
                string line = raw.Trim();
                Match m = Moving.Match(line);
                if (m.Success)
                {
                    lock (_gate)
                    {
                        _current = m.Groups[1].Value.Trim();
                        int p;
                        // A three-digit value such as 150 is capped at 100.
                        _currentPct = int.TryParse(m.Groups[2].Value, out p) ? Math.Min(100, p) : -1;
                    }
                    return;
                }

                string msg = Strip(raw);
                if (msg.Length == 0) return;

                m = QueueDown.Match(msg);
                if (m.Success) { Add(_queuedDown, Relative(m.Groups[1].Value)); return; }
                m = QueueUp.Match(msg);
                if (m.Success) { Add(_queuedUp, Relative(m.Groups[1].Value)); return; }
                m = DoQueued.Match(msg);
                if (m.Success)
                {
                    lock (_gate) _phase = m.Groups[1].Value == "1" ? 1 : 2;
                    return;
                }
                m = QueueDelete.Match(msg);
                if (m.Success)
                {
                    string p = m.Groups[1].Value.Trim();
                    // A path under the local root counts as deleted here. Anything else, including
                    // every path when no root was given, counts as deleted on the drive.
                    lock (_gate) { if (IsLocal(p)) _deletedHere++; else _deletedThere++; }
                    return;
                }
                m = Copied.Match(msg);
                if (m.Success)
                {
                    string rel = Relative(m.Groups[1].Value);
                    if (rel.Length == 0) return;
                    lock (_gate)
                    {
                        // A file can be named in several log lines at once and
                        // would otherwise be counted more than once.
                        if (!_done.Add(rel + "|" + _phase)) return;
                        // Before any phase line, direction falls back to the default flag, then to
                        // being queued down and not up. A file queued both ways counts as an
                        // upload.
                        bool down = _phase == 1 || (_phase == 0 &&
                            (_defaultDown || (Contains(_queuedDown, rel) && !Contains(_queuedUp, rel))));
                        if (down) { _countDown++; if (_doneDown.Count < ListCap) _doneDown.Add(rel); }
                        else      { _countUp++;   if (_doneUp.Count < ListCap) _doneUp.Add(rel); }
                        // Clears the progress line once its file is reported copied. EndsWith lets
                        // a bare name match its full relative path.
                        if (_current != null && rel.EndsWith(_current, StringComparison.OrdinalIgnoreCase))
                        { _current = null; _currentPct = -1; }
                    }
                    return;
                }
            }
            catch (Exception)
            {
                // A line that cannot be read is skipped.
            }
        }

        static string Strip(string raw)
        {
            string s = Ansi.Replace(raw ?? "", "").Trim();
            return Prefix.Replace(s, "").Trim();
        }

        void Add(List<string> list, string rel)
        {
            if (rel.Length == 0) return;
            // Queues stop growing at 5,000 names, well below ListCap for the copied lists.
            lock (_gate) { if (list.Count < 5000) list.Add(rel); }
        }

        static bool Contains(List<string> list, string rel)
        {
            foreach (string e in list)
                if (string.Equals(e, rel, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        bool IsLocal(string path)
        {
            string p = Unwrap(path);
            return _localRoot.Length > 0 && p.StartsWith(_localRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A log path as a path inside the space, without its leading slash.</summary>
        public string Relative(string path)
        {
            string p = Unwrap(path);
            if (_localRoot.Length > 0 && p.StartsWith(_localRoot, StringComparison.OrdinalIgnoreCase))
                return p.Substring(_localRoot.Length).Trim('/');
            // Matches a remote path such as "teltalor:a/b" or "teltalor{x}:/a/b", leaving "a/b".
            Match m = Regex.Match(p, "^" + Regex.Escape("teltalor") + @"(\{[^}]*\})?:/?(.*)$");
            // Group 2 is the part after the colon, with slashes trimmed. A path matching neither
            // form is only trimmed of slashes.
            if (m.Success) return m.Groups[2].Value.Trim('/');
            return p.Trim('/');
        }

        /// <summary>Strips the long-path prefix and bisync's leading {path1} or
        /// {path2} marker from a log path.</summary>
        static string Unwrap(string path)
        {
            string p = (path ?? "").Trim().Replace('\\', '/');
            if (p.StartsWith("//?/", StringComparison.Ordinal)) p = p.Substring(4);
            // For example, "{path2}/docs/a.txt" becomes "/docs/a.txt", and Relative then trims the
            // leading slash.
            return Regex.Replace(p, @"^\{path[12]/?\}", "");
        }

        public class Snapshot
        {
            public bool Down;                 // which way the current pass runs
            public int Planned;               // files that pass is to move
            public int Done;                  // files it has moved so far
            public string Current;            // file it is moving now
            public string Folder;             // where this pass is working
            public List<string> DoneNames = new List<string>();
            public int CurrentPct = -1;
            public List<string> NextNames = new List<string>();
        }

        public Snapshot Take()
        {
            Snapshot s = new Snapshot();
            lock (_gate)
            {
                // Before a phase is known, the direction with at least as many queued names is
                // shown, with ties going down. With both queues empty, the default flag decides.
                bool down = _phase == 1 || (_phase == 0 && _queuedDown.Count >= _queuedUp.Count);
                if (_phase == 0 && _queuedDown.Count == 0 && _queuedUp.Count == 0) down = _defaultDown;
                List<string> queue = down ? _queuedDown : _queuedUp;
                List<string> done = down ? _doneDown : _doneUp;
                s.Down = down;
                int finished = down ? _countDown : _countUp;
                // Planned never falls below Done, since queues are capped and copies may be
                // reported that were never queued.
                s.Planned = Math.Max(queue.Count, finished);
                s.Done = finished;
                for (int i = Math.Max(0, done.Count - 2); i < done.Count; i++) s.DoneNames.Add(done[i]);
                s.Current = _current;
                s.CurrentPct = _currentPct;
                // What is to come: a few names still queued, none already
                // done and not the one moving now.
                HashSet<string> finishedNames = new HashSet<string>(done, StringComparer.OrdinalIgnoreCase);
                foreach (string q in queue)
                {
                    if (s.NextNames.Count >= 3) break;
                    if (finishedNames.Contains(q)) continue;
                    // Skips the moving file using the same suffix match as Feed.
                    if (s.Current != null && q.EndsWith(s.Current, StringComparison.OrdinalIgnoreCase)) continue;
                    s.NextNames.Add(q);
                }
                // Folder comes from what is queued, or from what is done when nothing was queued.
                s.Folder = CommonFolder(queue.Count > 0 ? queue : done);
            }
            return s;
        }

        /// <summary>Nearest folder holding every path.</summary>
        public static string CommonFolder(List<string> paths)
        {
            if (paths == null || paths.Count == 0) return "";
            // The first path's parent sets the starting prefix, and each later path can only
            // shorten it. For example, a/b/x.txt and a/c/y.txt give depth 1 and "a".
            string first = Parent(paths[0]);
            string[] shared = first.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int depth = shared.Length;
            foreach (string p in paths)
            {
                string[] seg = Parent(p).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                int n = Math.Min(depth, seg.Length), i = 0;
                while (i < n && string.Equals(seg[i], shared[i], StringComparison.OrdinalIgnoreCase)) i++;
                depth = i;
                if (depth == 0) break;
            }
            string[] keep = new string[depth];
            Array.Copy(shared, keep, depth);
            return string.Join("/", keep);
        }

        public static string Parent(string rel)
        {
            int i = rel == null ? -1 : rel.Replace('\\', '/').LastIndexOf('/');
            // A path with no slash, or whose only slash is its first character, has the empty
            // parent. For example, "/x.txt" gives "".
            return i > 0 ? rel.Substring(0, i).Replace('\\', '/') : "";
        }

        public static string NameOf(string rel)
        {
            if (rel == null) return "";
            string r = rel.Replace('\\', '/');
            int i = r.LastIndexOf('/');
            return i >= 0 ? r.Substring(i + 1) : r;
        }

        /// <summary>A folder path written for display.</summary>
        public static string Pretty(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return "the top of your Teltalor folder";
            return folder.Replace("/", " › ");
        }

        /// <summary>
        /// These return copies, so callers can read them while Feed keeps adding.
        /// </summary>
        public List<string> Downloaded() { lock (_gate) return new List<string>(_doneDown); }
        public List<string> Uploaded() { lock (_gate) return new List<string>(_doneUp); }
        public int DownloadedCount { get { lock (_gate) return _countDown; } }
        public int UploadedCount { get { lock (_gate) return _countUp; } }
        public int DeletedHere { get { lock (_gate) return _deletedHere; } }
        public int DeletedThere { get { lock (_gate) return _deletedThere; } }
        /// <summary>
        /// Marks copies as downloads when no phase or queue information settles their direction.
        /// </summary>
        public void DefaultDown() { lock (_gate) _defaultDown = true; }
    }
}
