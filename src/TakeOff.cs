/*
 * TakeOff - take folders that are now kept online only off this PC.
 *
 * Each folder is checked against the drive first. A file the drive holds in
 * the same form is removed; any other file is moved aside to a dated folder,
 * never deleted. If the drive cannot be reached, nothing in that folder is
 * removed. A file that changed since it was looked at is moved aside instead
 * of being removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Teltalor {

    internal static class TakeOff {

        private static readonly object Gate = new object();

        internal delegate int ListFn(string target, ICollection<string> only, out Dictionary<string, string> files);
        internal delegate int ListedFn(string localDir, ICollection<string> inside);
        internal delegate int MoveFn(string localDir, string toDir, ICollection<string> inside);
        internal delegate int DirFn(string localDir);

        internal static ListFn ListOverride = null;
        internal static ListedFn DeleteOverride = null;
        internal static MoveFn MoveOverride = null;
        internal static DirFn RmdirsOverride = null;

        internal static Func<string, bool> BlindForTests = null;

        // Whether the sync records on disk are trusted in a test run.
        internal static bool? RecordsTrustedForTests = null;

        // Up to this many names are asked about by name; above it the whole
        // folder is listed.
        internal static int LookupLimit = 200;

        public const string AsideWords = "not on the drive yet";

        // Whether the sync records on disk can be relied on; false whenever the
        // engine cannot say.
        private static bool RecordsTrusted() {
            bool? over = RecordsTrustedForTests;
            if (over.HasValue) return over.Value;
            try { return Engine.UseDav(); } catch (Exception) { return false; }
        }

        // One listing of a folder, through the test override if one is set.
        private static int List(string target, ICollection<string> only, out Dictionary<string, string> files) {
            ListFn over = ListOverride;
            if (over != null) return over(target, only, out files);
            string err;
            return Engine.ListFolder(target, only, out files, out err);
        }

        // The listing of these files in a folder on the drive: empty when the
        // folder is not there, null when the drive cannot be listed.
        private static Dictionary<string, string> OnDrive(string rel, ICollection<string> inside) {
            Dictionary<string, string> d;
            int s = List("teltalor:" + rel,
                   inside.Count <= LookupLimit ? inside : (ICollection<string>)null, out d);
            // Status 3 means the folder is not on the drive. That gives an empty listing, so every
            // candidate goes aside rather than failing the whole plan.
            if (s == 3) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // not there
            if (s != 0 || d == null) return null;
            return d;
        }

        // The full path of the sync folder.
        private static string SyncRoot() {
            return Path.GetFullPath(Settings.SyncFolder.TrimEnd('\\', '/'));
        }

        internal static string LocalDirOf(string folder) {
            string c = ChangeCheck.NormPath(folder);
            return Path.Combine(SyncRoot(), c.Replace('/', Path.DirectorySeparatorChar));
        }

        // The folder on this PC that is really it, as LocalNames finds it; null
        // for an empty name.
        internal static string DiskDirOf(string folder) {
            string c = ChangeCheck.NormPath(folder);
            if (c.Length == 0) return null;
            return LocalNames.DirOnThisPc(SyncRoot(), c);
        }

        private static bool Inside(string path, string root) {
            string p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The path must be strictly deeper than the root, so the sync folder itself does not
            // count as inside.
            return p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        // A working copy or filesystem debris, never something a person keeps.
        internal static bool IsJunk(string name) {
            string n = (name ?? "").ToLowerInvariant();
            return n == "desktop.ini" || n == "thumbs.db" || n == ".ds_store"
                || n.StartsWith("~$") || n.EndsWith(".tmp") || n.StartsWith(".~lock.")
                || n.EndsWith(".crdownload") || n.EndsWith(".partial");
        }

        // Every file under a folder, without following folder links (Cf.IsLinkNotCloud).
        private static List<string> Walk(string dir) {
            List<string> r = new List<string>();
            Stack<string> stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0) {
                string d = stack.Pop();
                Func<string, bool> blind = BlindForTests;
                // Folders that cannot be read are skipped without notice, so the walk can come
                // back with fewer files than are there.
                try {
                    foreach (string f in Directory.GetFiles(d)) {
                        if (blind != null && blind(f)) continue;   // test: cannot be read
                        r.Add(f);
                    }
                } catch (Exception) { }
                try {
                    foreach (string sub in Directory.GetDirectories(d)) {
                        // A folder that cannot be checked is skipped rather than walked.
                        try { if (Cf.IsLinkNotCloud(sub)) continue; } catch (Exception) { continue; }
                        stack.Push(sub);
                    }
                } catch (Exception) { }
            }
            return r;
        }

        private static string Relative(string file, string dir) {
            string head = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string rel = file.StartsWith(head, StringComparison.OrdinalIgnoreCase)
                ? file.Substring(head.Length) : Path.GetFileName(file);
            return rel.Replace(Path.DirectorySeparatorChar, '/');
        }

        // The file's name relative to the folder, as the drive writes it.
        private static string OnDriveName(string file, string dir) {
            return LocalNames.ToDrivePath(Relative(file, dir));
        }

        // Two write times no more than a millisecond apart.
        internal static bool SameMoment(DateTime a, DateTime b) {
            // 10000 ticks is 1 ms.
            return Math.Abs((a - b).Ticks) <= 10000;
        }

        // Whether two listing lines "<size>\t<time>" have the same size and
        // times less than 10^9 apart.
        internal static bool SameListing(string a, string b) {
            if (a == null || b == null) return false;
            int i = a.IndexOf('\t');
            int j = b.IndexOf('\t');
            if (i <= 0 || j <= 0) return false;
            // The sizes must match exactly as text. Only the time part is parsed.
            if (!string.Equals(a.Substring(0, i), b.Substring(0, j), StringComparison.Ordinal)) return false;
            long sa, sb;
            if (!long.TryParse(a.Substring(i + 1), NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out sa)) return false;
            if (!long.TryParse(b.Substring(j + 1), NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out sb)) return false;
            long d = sa > sb ? sa - sb : sb - sa;
            // For example, times of 1000000000 and 1999999999 match, but times of 1000000000 and
            // 2000000000 do not.
            return d >= 0 && d < 1000000000L;
        }

        // Works out what taking these folders off this PC would remove and what
        // it would move aside. One folder or a group. Changes nothing.
        public static Plan Prepare(string[] folders, Action<string> say) {
            Plan plan = new Plan();
            string syncRoot = SyncRoot();
            foreach (string raw in folders ?? new string[0]) {
                string folder = ChangeCheck.NormPath(raw);
                // Empty names are skipped, and so are folders for which the engine gives no
                // exclusion path.
                if (folder.Length == 0 || Engine.ExclusionPath(folder).Length == 0) continue;
                FolderPlan fp = new FolderPlan();
                fp.Folder = folder;
                fp.LocalDir = LocalDirOf(folder);
                fp.DiskDir = DiskDirOf(folder);
                {
                    // Anything outside the Teltalor folder is never removed, whatever
                    // names were offered.
                    bool inside;
                    // When the folder has no directory on this PC, the computed local path is
                    // checked instead. If that check throws, the folder is still accepted, since
                    // there is nothing on disk to remove.
                    try { inside = fp.DiskDir != null ? Inside(fp.DiskDir, syncRoot) : Inside(fp.LocalDir, syncRoot); }
                    catch (Exception) { inside = fp.DiskDir == null; }
                    if (!inside) {
                        plan.Error = "Refused to remove a folder outside your Teltalor folder.";
                        return plan;
                    }
                }
                plan.Folders.Add(fp);
                // With no directory on this PC there is nothing to remove, but the folder stays in
                // the plan so that Execute still records it.
                if (fp.DiskDir == null) continue;   // is only going online only

                string name = SyncActivity.NameOf(folder);
                if (say != null) say("Checking \"" + name + "\" on this PC…");
                Dictionary<string, SyncRecords.Entry> local = RecordsTrusted() ? SyncRecords.LoadLocal(folder) : null;
                List<Item> candidates = new List<Item>();
                foreach (string f in Walk(fp.DiskDir)) {
                    Item it = new Item();
                    it.Path = f;
                    it.Inside = OnDriveName(f, fp.DiskDir);
                    try {
                        FileInfo fi = new FileInfo(f);
                        it.Length = fi.Length;
                        it.ModUtc = fi.LastWriteTimeUtc;
                    } catch (Exception) {
                        // Could not be read: left to the drive check.
                        it.Length = -1;
                        candidates.Add(it);
                        continue;
                    }
                    if (it.Length == 0 || IsJunk(Path.GetFileName(f))) {
                        fp.Remove.Add(it);
                        fp.RemoveBytes += it.Length;
                    } else {
                        SyncRecords.Entry e;
                        // Records are only consulted when they are trusted. The key is the folder
                        // plus the name as the drive writes it, and the write times have to be
                        // within 1 ms of each other.
                        if (local != null && local.TryGetValue(folder + "/" + it.Inside, out e)
                            && e.Size == it.Length && SameMoment(e.ModUtc, it.ModUtc)) {
                            fp.Remove.Add(it);
                            fp.RemoveBytes += it.Length;
                        } else candidates.Add(it);
                    }
                }
                if (candidates.Count == 0) continue;

                if (say != null) say("Checking \"" + name + "\" against the drive…");
                // The names to ask the drive about, in candidate order.
                List<string> wanted = new List<string>();
                foreach (Item it in candidates) wanted.Add(it.Inside);
                Dictionary<string, string> onDrive = OnDrive(folder, wanted);
                if (onDrive == null) {
                    plan.Error = "Teltalor could not reach the drive to check \"" + name
                        + "\" first. Check you are online, then try again. Nothing has been removed.";
                    return plan;
                }
                Dictionary<string, string> onDisk;
                // The local listing is made in the same form as the drive listing, so that the two
                // lines can be compared by SameListing.
                if (List(fp.LocalDir,
                        wanted.Count <= LookupLimit ? wanted : (ICollection<string>)null, out onDisk) != 0
                    || onDisk == null) {
                    // Without a listing here nothing matches, so every candidate
                    // goes aside.
                    onDisk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                foreach (Item it in candidates) {
                    string key = it.Inside;
                    string driveListed, diskListed;
                    // Both sides must list the file, with the same size and a time difference
                    // under 10^9. A file missing from either listing goes aside.
                    if (it.Length > 0 && onDisk.TryGetValue(key, out diskListed)
                        && onDrive.TryGetValue(key, out driveListed)
                        && SameListing(diskListed, driveListed)) {
                        fp.Remove.Add(it);
                        fp.RemoveBytes += it.Length;
                    } else {
                        fp.Aside.Add(it);
                        if (it.Length > 0) fp.AsideBytes += it.Length;
                    }
                }
            }
            return plan;
        }

        // The whole thing, one at a time. Saves the folder choices, checks the
        // filters file leaves each folder out, then takes each off this PC and
        // brings the records in line.
        public static Result Execute(Plan plan, string[] excludedAfter, Action<string> say) {
         lock (Gate) {
            Result r = new Result();
            foreach (FolderPlan fp in plan.Folders) r.Folders.Add(fp.Folder);
            try {
                if (excludedAfter != null) {
                    Settings.ExcludedFolders = excludedAfter;
                    Settings.Save();
                    Engine.WriteFiltersFile();
                    Engine.LogLine("v2.9.9: folders kept online only: "
                        + (excludedAfter.Length == 0 ? "none" : string.Join(", ", excludedAfter)));
                }
                foreach (FolderPlan fp in plan.Folders) {
                    // The filters must leave out every folder before any file is touched;
                    // otherwise the sync could bring the removed files back down or treat them as
                    // deleted.
                    if (!Engine.FiltersLeaveOut(fp.Folder)) {
                        r.Error = "Your folder choices could not be saved, so nothing was removed from this PC. Try again in a moment.";
                        Engine.LogLine("v2.9.9: the filters file does not leave out " + fp.Folder + "; nothing was removed.");
                        return r;
                    }
                }
                // One dated set-aside folder, to the minute, is shared by every folder in this
                // run.
                string asideRoot = Path.Combine(AccessGuard.SetAsideRoot,
                    DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " " + AsideWords);
                foreach (FolderPlan fp in plan.Folders) {
                    if (say != null) say("Taking \"" + SyncActivity.NameOf(fp.Folder) + "\" off this PC…");
                    RemoveFiles(fp, asideRoot, r);
                }
                // Records are brought in line only after every folder was handled. If that fails,
                // the result asks for a rebuild.
                r.NeedsRebuild = !UpdateRecords(r.Folders.ToArray());
                r.Ok = true;
                Engine.LogLine("v2.9.9: took " + string.Join(", ", r.Folders.ToArray())
                    + " off this PC: " + r.Removed + " files removed (" + DriveFolders.Size(r.FreedBytes) + ")"
                    + (r.SetAside > 0 ? ", " + r.SetAside + " not on the drive yet moved to " + r.AsideFolder : "")
                    + (r.LeftBehind > 0 ? ", " + r.LeftBehind + " could not be removed" : "")
                    + (r.NeedsRebuild ? ". The sync records are rebuilt next." : ". No rebuild needed."));
            } catch (Exception ex) {
                r.Error = "Something went wrong while taking the folders off this PC: " + ex.Message;
                // Any records this did not get to bring in line are rebuilt.
                r.NeedsRebuild = true;
                Engine.LogLine("v2.9.9: take-off failed: " + ex.Message);
            }
            return r;
         }
        }

        // The folders come out of the records and the filters are accepted;
        // false when the records are to be rebuilt instead.
        private static bool UpdateRecords(string[] folders) {
            if (FirstDownload.Pending()) return false;
            if (!SyncRecords.Exist()) return false;   // a later run builds them fresh
            string err;
            if (!SyncRecords.Forget(folders, out err)) return false;
            return SyncRecords.AcceptFilters(out err);
        }

        private static void RemoveFiles(FolderPlan fp, string asideRoot, Result r) {
            if (fp.DiskDir == null || !Directory.Exists(fp.DiskDir)) return;
            // The count before this folder is kept so that the sweep can work out this folder's
            // own share of the files left behind.
            int leftBefore = r.LeftBehind;   // only growth here is this folder's

            foreach (Item it in fp.Remove) {
                try {
                    FileInfo fi = new FileInfo(it.Path);
                    if (!fi.Exists) continue;
                    // The size and write time are compared exactly against the values taken when
                    // the plan was made. Any difference means the file was written since then, so
                    // it is moved aside.
                    if (fi.Length != it.Length || fi.LastWriteTimeUtc != it.ModUtc) {
                        MoveAside(it.Path, fp, asideRoot, r);   // changed since it was looked at: never deleted
                        continue;
                    }
                    // The attributes are cleared first because FileInfo.Delete throws on a
                    // read-only file.
                    try { fi.Attributes = FileAttributes.Normal; } catch (Exception) { }
                    fi.Delete();
                    r.Removed++;
                    if (it.Length > 0) r.FreedBytes += it.Length;
                } catch (Exception) { r.LeftBehind++; }
            }
            foreach (Item it in fp.Aside) MoveAside(it.Path, fp, asideRoot, r);

            HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Item it in fp.Remove) handled.Add(it.Path);
            foreach (Item it in fp.Aside) handled.Add(it.Path);
            // Files that appeared after the plan was made are never deleted. Debris is dropped,
            // and anything else not in the plan is moved aside.
            foreach (string f in Walk(fp.DiskDir)) {
                if (IsJunk(Path.GetFileName(f))) {
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch (Exception) { }
                } else if (!handled.Contains(f)) MoveAside(f, fp, asideRoot, r);
            }
            PruneEmpty(fp.DiskDir);
            // Whatever is still in the folder after the files were handled one by one is passed to
            // the engine sweep. leftBefore lets the sweep tell this folder's own failures apart
            // from earlier ones.
            if (Directory.Exists(fp.DiskDir)) Sweep(fp, asideRoot, r, leftBefore);
        }

        // Removes the folder and its sub-folders when they are empty, never
        // following folder links; true when it is gone.
        private static bool PruneEmpty(string dir) {
            try {
                if (Cf.IsLinkNotCloud(dir)) return false;
                bool empty = true;
                // Every sub-folder is tried even after one of them stays, so that the empty ones
                // still go.
                foreach (string d in Directory.GetDirectories(dir)) if (!PruneEmpty(d)) empty = false;
                if (Directory.GetFiles(dir).Length > 0) empty = false;
                if (!empty) return false;
                try { new DirectoryInfo(dir).Attributes = FileAttributes.Normal; } catch (Exception) { }
                // The delete is not recursive, so a file that arrives after the check makes it
                // throw instead of being lost.
                Directory.Delete(dir, false);
                return true;
            } catch (Exception) { return false; }
        }

        // --- sweep -------------------------------------------------------------------
        // What is still in the folder after the files were handled one by one is
        // left to the engine: listed twice, checked against the drive, and then
        // removed or moved aside.

        // Decides what a sweep listing says, with the drive compared against.
        // Pure, so a test can drive it without Teltalor or a login.
        internal static void SweepPlan(Dictionary<string, string> first, Dictionary<string, string> now,
                Dictionary<string, string> drive, out List<string> remove, out List<string> aside) {
            remove = new List<string>();
            aside = new List<string>();
            foreach (KeyValuePair<string, string> kv in now) {
                string key = kv.Key;
                int cut = key.LastIndexOf('/');
                string name = cut < 0 ? key : key.Substring(cut + 1);
                // A line that starts with "0\t" is a file of length zero, which is treated like
                // debris and removed without asking the drive.
                if (IsJunk(name) || kv.Value.StartsWith("0\t", StringComparison.Ordinal)) {
                    remove.Add(key);                    // debris: removed as it stands
                    continue;
                }
                string seen;
                // A file is removed only when both listings agree exactly and the drive's listing
                // matches. With a null first listing or a null drive listing every file goes
                // aside.
                if (first != null && first.TryGetValue(key, out seen)
                    && string.Equals(seen, kv.Value, StringComparison.Ordinal)
                    && drive != null && drive.TryGetValue(key, out string there)
                    && SameListing(kv.Value, there))
                    remove.Add(key);                    // still the drive's file: gone
                else
                    aside.Add(key);                     // a real file: set aside
            }
        }

        // The length out of an engine listing line: "<size>\t<time>".
        private static long SizeIn(string listed) {
            try {
                int t = listed == null ? -1 : listed.IndexOf('\t');
                long n;
                if (t > 0 && long.TryParse(listed.Substring(0, t), NumberStyles.None,
                        CultureInfo.InvariantCulture, out n)) return n;
            } catch (Exception) { }
            return 0;
        }

        private static int EngineDelete(string dir, ICollection<string> inside) {
            ListedFn over = DeleteOverride;
            if (over != null) return over(dir, inside);
            string err;
            return Engine.DeleteLocalListed(dir, inside, out err);
        }
        private static int EngineMove(string dir, string to, ICollection<string> inside) {
            MoveFn over = MoveOverride;
            if (over != null) return over(dir, to, inside);
            string err;
            return Engine.MoveLocalListed(dir, to, inside, out err);
        }
        private static int EngineRmdirs(string dir) {
            DirFn over = RmdirsOverride;
            if (over != null) return over(dir);
            string err;
            return Engine.RemoveEmptyLocalFolders(dir, out err);
        }

        // Takes what is left of the folder off this PC through the engine.
        private static void Sweep(FolderPlan fp, string asideRoot, Result r, int leftBefore) {
            try {
                Dictionary<string, string> first;
                int s = List(fp.LocalDir, null, out first);
                // Status 3 means the folder is not on this PC, so nothing is left behind here and
                // any count this folder added earlier is undone.
                if (s == 3) { r.LeftBehind = leftBefore; return; }
                // A failed listing counts as at least one file left behind, but never adds on top
                // of what this folder already counted.
                if (s != 0 || first == null) { if (r.LeftBehind == leftBefore) r.LeftBehind++; return; }
                // An empty listing still gets the empty folders removed, and then nothing of this
                // folder is counted as left behind.
                if (first.Count == 0) { EngineRmdirs(fp.LocalDir); r.LeftBehind = leftBefore; return; }

                Dictionary<string, string> drive = OnDrive(fp.Folder, first.Keys);
                if (drive == null) {
                    // The drive could not be asked; not one file is removed or
                    // moved on that reading.
                    r.LeftBehind = leftBefore + first.Count;
                    Engine.LogLine("v2.9.9: " + first.Count + " files of " + fp.Folder
                        + " are still on this PC; the drive could not be asked about them just now.");
                    return;
                }
                // The folder is listed a second time after the drive was asked, so that a file
                // that changed in between no longer matches the first listing and goes aside
                // instead of being removed.
                Dictionary<string, string> second;
                if (List(fp.LocalDir, null, out second) != 0 || second == null) {
                    r.LeftBehind = leftBefore + first.Count;
                    return;
                }

                List<string> remove, aside;
                SweepPlan(first, second, drive, out remove, out aside);
                if (remove.Count > 0) EngineDelete(fp.LocalDir, remove);
                if (aside.Count > 0) {
                    EngineMove(fp.LocalDir, Path.Combine(asideRoot,
                        fp.Folder.Replace('/', Path.DirectorySeparatorChar)), aside);
                }
                EngineRmdirs(fp.LocalDir);

                Dictionary<string, string> left;
                s = List(fp.LocalDir, null, out left);
                // When the folder is gone from this PC, every file it listed counts as handled,
                // whatever the listing status says.
                if (s == 3 || fp.DiskDir == null || !Directory.Exists(fp.DiskDir))
                    left = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (s != 0 || left == null) { r.LeftBehind = Math.Max(r.LeftBehind, leftBefore + 1); return; }

                int removed = 0, moved = 0;
                foreach (string k in remove) {
                    // A file the engine was told to remove but that is still listed is not counted
                    // as removed, so it shows up in the left-behind count below.
                    if (left.ContainsKey(k)) continue;   // still there: counted as left behind
                    removed++;
                    // The freed bytes come from the second listing, the one the decision was made
                    // on, because the file itself is already gone. A line that cannot be read adds
                    // 0.
                    r.FreedBytes += SizeIn(second[k]);
                }
                foreach (string k in aside) if (!left.ContainsKey(k)) moved++;
                r.Removed += removed;
                r.SetAside += moved;
                if (moved > 0) r.AsideFolder = asideRoot;
                // The left-behind count is reset to what came before this folder plus what the
                // engine still lists, so failures counted one by one earlier for this folder are
                // not counted twice.
                r.LeftBehind = leftBefore + left.Count;
                Engine.LogLine("v2.9.9: the engine finished taking " + fp.Folder
                    + " off this PC (files this app could not reach): " + removed + " removed, " + moved
                    + " not on the drive yet moved to " + asideRoot + ", " + left.Count + " still there.");
            } catch (Exception ex) {
                if (r.LeftBehind == leftBefore) r.LeftBehind++;
                Engine.LogLine("v2.9.9: could not finish taking " + fp.Folder + " off this PC: " + ex.Message);
            }
        }

        // Moves a file into the set-aside folder, under the folder's own path.
        private static void MoveAside(string file, FolderPlan fp, string asideRoot, Result r) {
            try {
                if (!File.Exists(file)) return;
                // Online-only files are brought down first; if that fails the
                // file stays where it is, counted as left behind.
                OnDemand.Leaving l = OnDemand.ReadyToLeave(file, true);
                // Bringing the file down can make it vanish, and that is counted as removed.
                if (!File.Exists(file)) { r.Removed++; return; }   // it went on its own
                if (l.Failed > 0) {
                    r.LeftBehind++;
                    Engine.LogLine("v3.0: " + file + " is kept online only and could not be brought down to keep it (left where it is)");
                    return;
                }
                string folderDir = fp.DiskDir ?? fp.LocalDir;
                string inFolder = Relative(file, folderDir).Replace('/', Path.DirectorySeparatorChar);
                string target = Path.Combine(Path.Combine(asideRoot,
                    fp.Folder.Replace('/', Path.DirectorySeparatorChar)), inFolder);
                string td = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(td)) Directory.CreateDirectory(td);
                // If a file of that name is already set aside, the time of day is appended to the
                // name rather than overwriting the earlier copy.
                if (File.Exists(target)) target += "." + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
                try { File.SetAttributes(file, FileAttributes.Normal); } catch (Exception) { }
                File.Move(file, target);
                r.SetAside++;
                r.AsideFolder = asideRoot;
            } catch (Exception ex) {
                r.LeftBehind++;
                Engine.LogLine("v2.9.9: could not move " + file + " aside: " + ex.Message + " (left where it is)");
            }
        }

        // The excluded folders that still have a folder on this PC.
        public static List<string> ExcludedStillHere() {
            List<string> found = new List<string>();
            try {
                foreach (string excluded in Settings.ExcludedFolders) {
                    string folder = ChangeCheck.NormPath(excluded);
                    if (folder.Length == 0) continue;
                    if (DiskDirOf(folder) != null) found.Add(folder);
                }
            } catch (Exception) { }
            return found;
        }

        // Takes every excluded folder that is still here off this PC; a folder
        // that fails does not stop the rest.
        public static Result TidyExcluded(Func<bool> syncRunning, Action<string> say) {
            Result done = new Result();
            done.Ok = true;
            foreach (string folder in ExcludedStillHere()) {
                // The filters file is checked again per folder, because it may have changed after
                // the list of folders was taken.
                if (!Engine.FiltersLeaveOut(folder)) continue;   // the filters file changed just now
                Plan plan = Prepare(new string[] { folder }, say);
                if (plan.Error != null) {
                    done.Error = plan.Error;
                    continue;
                }
                if (plan.Folders.Count == 0) continue;
                lock (Gate) {
                    Result r = new Result();
                    try {
                        string asideRoot = Path.Combine(AccessGuard.SetAsideRoot,
                            DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " " + AsideWords);
                        RemoveFiles(plan.Folders[0], asideRoot, r);
                        // Its records are forgotten, unless a sync is running.
                        if (syncRunning == null || !syncRunning()) {
                            if (SyncRecords.Has(folder) == 1) {
                                string unused;
                                SyncRecords.Forget(new string[] { folder }, out unused);
                            }
                        }
                    } catch (Exception ex) {
                        Engine.LogLine("v2.9.9: could not tidy " + folder + ": " + ex.Message);
                        continue;
                    }
                    // Folders where nothing was removed or set aside are left out of the summary,
                    // including the count of files they left behind.
                    if (r.Removed + r.SetAside == 0) continue;
                    done.Folders.Add(folder);
                    done.Removed += r.Removed;
                    done.SetAside += r.SetAside;
                    done.FreedBytes += r.FreedBytes;
                    done.LeftBehind += r.LeftBehind;
                    if (r.AsideFolder != null) done.AsideFolder = r.AsideFolder;
                    Engine.LogLine("v2.9.9: " + folder + " is kept online only but a copy was on this PC;"
                        + " it has been taken off: " + r.Removed + " files removed (" + DriveFolders.Size(r.FreedBytes) + ")"
                        + (r.SetAside > 0 ? ", " + r.SetAside + " that differ from the drive moved to " + r.AsideFolder : "") + ".");
                }
            }
            return done;
        }

        public class Item {
            public string Path;
            public string Inside;
            public long Length;
            public DateTime ModUtc;
        }

        public class FolderPlan {
            public string Folder;
            public string LocalDir;
            public string DiskDir;
            public long RemoveBytes;
            public long AsideBytes;
            public List<Item> Remove = new List<Item>();
            public List<Item> Aside = new List<Item>();
        }

        public class Plan {
            public List<FolderPlan> Folders = new List<FolderPlan>();
            public string Error;
            public long RemoveBytes { get { long n = 0; foreach (FolderPlan f in Folders) n += f.RemoveBytes; return n; } }
            public int AsideCount { get { int n = 0; foreach (FolderPlan f in Folders) n += f.Aside.Count; return n; } }
        }

        public class Result {
            public bool Ok;
            public string Error;
            public List<string> Folders = new List<string>();
            public long FreedBytes;
            public int Removed;
            public int SetAside;
            public string AsideFolder;
            public int LeftBehind;
            public bool NeedsRebuild;

            // The folders as said in words, every one in quotes.
            public string FolderWords() {
                List<string> names = new List<string>();
                foreach (string f in Folders) names.Add("\"" + SyncActivity.NameOf(f) + "\"");
                // Three or more folders are given as a count rather than by name.
                if (names.Count == 0) return "";
                if (names.Count == 1) return names[0];
                if (names.Count == 2) return names[0] + " and " + names[1];
                return names.Count + " folders";
            }

            public string Describe() {
                string r = FolderWords() + (Folders.Count == 1 ? " now stays online only" : " now stay online only");
                if (FreedBytes > 0) r += " (" + DriveFolders.Size(FreedBytes) + " freed on this PC)";
                r += ".";
                if (SetAside > 0) r += " " + (SetAside == 1 ? "1 file that was" : Words.Number(SetAside) + " files that were")
                    + " not on the drive yet " + (SetAside == 1 ? "is" : "are") + " kept in \"Teltalor - Not Uploaded\".";
                if (LeftBehind > 0) r += " " + (LeftBehind == 1 ? "1 file" : Words.Number(LeftBehind) + " files")
                    + " could not be removed (open in another program).";
                return r;
            }
        }
    }
}
