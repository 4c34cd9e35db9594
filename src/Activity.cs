using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Teltalor
{
    /// <summary>One thing Teltalor copied, as it is remembered afterwards - already
    /// grouped into a single entry when a folder went over together.</summary>
    internal class ActivityItem
    {
        public DateTime WhenLocal;
        public bool Down;
        public string Name;     // a file name, or a folder name when grouped
        public string Folder;   // where it lives, inside the space
        public int Count = 1;   // more than one when a folder went over together
        /// <summary>
        /// Folder entries read like "Invoices (1,234 files)"; en-GB is fixed so the separator is a
        /// comma on every machine.
        /// </summary>
        public string Label
        {
            get
            {
                return Count > 1
                    ? Name + " (" + Count.ToString("N0", CultureInfo.GetCultureInfo("en-GB")) + " files)"
                    : Name;
            }
        }
    }

    internal static class Activity
    {
        const int Keep = 100;

        public static string FilePath { get { return Path.Combine(AppPaths.LogsDir, "activity.txt"); } }

        static readonly object Gate = new object();
        static readonly List<ActivityItem> Items = new List<ActivityItem>();
        static bool _loaded;

        /// <summary>What was copied on this sync - newest first, grouped where a
        /// folder went over together.</summary>
        public static List<ActivityItem> Recent(int n)
        {
            EnsureLoaded();
            lock (Gate)
            {
                // Handed as a copy.
                return Items.GetRange(0, Math.Min(n, Items.Count));
            }
        }

        /// <summary>Called once a sync pass is known to have moved something.</summary>
        public static void Record(List<string> downloaded, List<string> uploaded)
        {
            EnsureLoaded();
            DateTime when = DateTime.Now;
            List<ActivityItem> fresh = new List<ActivityItem>();
            fresh.AddRange(Group(downloaded, true, when));
            fresh.AddRange(Group(uploaded, false, when));
            if (fresh.Count == 0) return;

            lock (Gate)
            {
                // Newest entries go to the front; the in-memory list is then cut to Keep.
                Items.InsertRange(0, fresh);
                if (Items.Count > Keep) Items.RemoveRange(Keep, Items.Count - Keep);
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                for (int i = fresh.Count - 1; i >= 0; i--) // oldest first, so a newer line lands after
                {
                    ActivityItem it = fresh[i];
                    sb.Append(it.WhenLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                      .Append('\t').Append(it.Down ? "from the drive" : "to the drive")
                      .Append('\t').Append(it.Count.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(it.Folder.Length == 0 ? "/" : it.Folder)
                      .Append('\t').Append(it.Name).Append("\r\n");
                }
                // Trimmed before appending, so the file grows past its cap by at most one pass.
                TrimFile();
                File.AppendAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Not having somewhere to write the history is not a reason for
                // a sync to have failed.
            }
        }

        /// <summary>Turns a flat list of paths into entries, putting a whole
        /// folder on one line rather than spelling out each item.</summary>
        public static List<ActivityItem> Group(List<string> paths, bool down, DateTime when)
        {
            List<ActivityItem> entries = new List<ActivityItem>();
            if (paths == null || paths.Count == 0) return entries;

            Dictionary<string, List<string>> byFolder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Keeps folders in the order first seen, since the dictionary does not.
            List<string> order = new List<string>();
            foreach (string rel in paths)
            {
                string parent = SyncActivity.Parent(rel);
                List<string> bucket;
                if (!byFolder.TryGetValue(parent, out bucket))
                {
                    bucket = new List<string>();
                    byFolder[parent] = bucket;
                    order.Add(parent);
                }
                bucket.Add(rel);
            }

            foreach (string folder in order)
            {
                List<string> bucket = byFolder[folder];
                // From four in a folder up, the folder's own name carries it -
                // "Invoices (14 files)" rather than fourteen lines of paths.
                if (bucket.Count > 3 && folder.Length > 0)
                {
                    ActivityItem whole = new ActivityItem();
                    whole.WhenLocal = when;
                    whole.Down = down;
                    whole.Name = SyncActivity.NameOf(folder);
                    whole.Folder = SyncActivity.Parent(folder);
                    whole.Count = bucket.Count;
                    entries.Add(whole);
                    continue;
                }
                foreach (string rel in bucket)
                {
                    ActivityItem it = new ActivityItem();
                    it.WhenLocal = when;
                    it.Down = down;
                    it.Name = SyncActivity.NameOf(rel);
                    it.Folder = folder;
                    entries.Add(it);
                }
            }
            return entries;
        }

        static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded) return;
                _loaded = true;
                try
                {
                    if (!File.Exists(FilePath)) return;
                    string[] rows = File.ReadAllLines(FilePath, Encoding.UTF8);
                    // Read newest-first from the end of the file, to match the order Record keeps
                    // in memory.
                    for (int i = rows.Length - 1; i >= 0 && Items.Count < Keep; i--)
                    {
                        string[] cells = rows[i].Split('\t');
                        if (cells.Length < 5) continue;
                        DateTime when;
                        if (!DateTime.TryParseExact(cells[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out when)) continue;
                        int count;
                        if (!int.TryParse(cells[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) count = 1;
                        ActivityItem it = new ActivityItem();
                        it.WhenLocal = when;
                        // Any text other than "from the drive" reads back as an upload.
                        it.Down = cells[1] == "from the drive";
                        it.Count = Math.Max(1, count);
                        it.Folder = cells[3] == "/" ? "" : cells[3];
                        it.Name = cells[4];
                        Items.Add(it);
                    }
                }
                catch (Exception)
                {
                    // An unreadable history simply starts with what was read so far.
                }
            }
        }

        static void TrimFile()
        {
            try
            {
                FileInfo fi = new FileInfo(FilePath);
                // Checks size first so the whole file is only read once it passes 400 KB, then the
                // newest 2000 lines are kept.
                if (!fi.Exists || fi.Length < 400 * 1024) return;
                string[] rows = File.ReadAllLines(FilePath, Encoding.UTF8);
                if (rows.Length <= 2000) return;
                string[] kept = new string[2000];
                Array.Copy(rows, rows.Length - 2000, kept, 0, 2000);
                File.WriteAllLines(FilePath, kept, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>Forgets the in-memory history, so it is read from disk again.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                Items.Clear();
                _loaded = false;
            }
        }
    }
}
