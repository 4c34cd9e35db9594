using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltalor
{
    // Guards a sync against two kinds of trouble: shared folders whose access was taken back,
    // and changes the drive refuses to save.
    //
    // * Before the sync: compare the drive's shared folders with what this PC holds and with
    //   the list saved at the previous sync. Shared folders missing here are put back (or kept
    //   online only when there is no room), folders the drive no longer lists are reported or
    //   moved aside, and new items placed straight into the shared folder are moved aside.
    // * After a sync that refused changes: every "Teltalor access:" line names a path. The local
    //   copy is moved aside and the drive's version is brought back down.
    // Everything moved aside goes under "Teltalor - Not Uploaded" in the user folder and is kept
    // until the person deletes it.
    internal static class AccessGuard
    {
        public const string SetAsideRootName = "Teltalor - Not Uploaded";

        public class Report
        {
            public List<string> Restored = new List<string>();
            public List<string> SetAside = new List<string>();
            public List<string> Revoked = new List<string>();
            public List<string> Regrouped = new List<string>();
            public List<string> KeptOnline = new List<string>();
            public List<string> Reasons = new List<string>();
            public string SetAsideFolder;

            // Asks the sync that follows the checks to run with force.
            public bool ForceNextRun;

            /// <summary>
            /// Reasons alone do not count, so a report holding only reasons reads as nothing done.
            /// </summary>
            public bool Any { get { return Restored.Count + SetAside.Count + Revoked.Count + Regrouped.Count + KeptOnline.Count > 0; } }

            public void Merge(Report other)
            {
                if (other == null) return;
                Restored.AddRange(other.Restored);
                SetAside.AddRange(other.SetAside);
                Revoked.AddRange(other.Revoked);
                Regrouped.AddRange(other.Regrouped);
                KeptOnline.AddRange(other.KeptOnline);
                foreach (string reason in other.Reasons) AddReason(reason);
                if (other.SetAsideFolder != null) SetAsideFolder = other.SetAsideFolder;
                // Once any merged part asks for a forced run, the merged report keeps asking.
                ForceNextRun = ForceNextRun || other.ForceNextRun;
            }

            public void AddReason(string reason)
            {
                if (string.IsNullOrEmpty(reason)) return;
                // Reasons that differ only in case are kept once.
                foreach (string existing in Reasons) if (string.Equals(existing, reason, StringComparison.OrdinalIgnoreCase)) return;
                Reasons.Add(reason);
            }

            public string Describe()
            {
                StringBuilder text = new StringBuilder();
                if (Regrouped.Count > 0)
                    text.Append("Shared folders are now grouped by drive inside \"" + FirstPart(Regrouped[0]) + "\". The previous copy is in the \"" + SetAsideRootName + "\" folder in your user folder, in case anything in it had not been uploaded. ");
                if (Revoked.Count > 0)
                    text.Append(Revoked.Count == 1
                        ? "Your access to \"" + LastPart(Revoked[0]) + "\" was removed by its owner, so it has been taken off this PC. "
                        : Revoked.Count + " shared folders were removed by their owners, so they have been taken off this PC. ");
                if (SetAside.Count > 0)
                {
                    text.Append(SetAside.Count == 1 ? "\"" + LastPart(SetAside[0]) + "\" could not be saved to the drive" : SetAside.Count + " changes could not be saved to the drive");
                    // Only the first reason is shown, with its final full stops trimmed so the
                    // sentence ends once.
                    text.Append(Reasons.Count > 0 ? " (" + Reasons[0].TrimEnd('.') + "). " : ". ");
                    text.Append("Your copy is safe in the \"" + SetAsideRootName + "\" folder in your user folder. ");
                }
                if (Restored.Count > 0)
                    text.Append(Restored.Count == 1 ? "\"" + LastPart(Restored[0]) + "\" was put back from the drive. " : Restored.Count + " items were put back from the drive. ");
                if (KeptOnline.Count > 0)
                {
                    text.Append(KeptOnline.Count == 1
                        ? "\"" + LastPart(KeptOnline[0]) + "\" was removed from this PC and there is not room to put it back, so it now stays online only. "
                        : KeptOnline.Count + " shared folders were removed from this PC and there is not room to put them back, so they now stay online only. ");
                    text.Append("Nothing is lost: tick " + (KeptOnline.Count == 1 ? "it" : "them") + " in Choose folders to bring " + (KeptOnline.Count == 1 ? "it" : "them") + " back.");
                }
                return text.ToString().Trim();
            }

            private static string FirstPart(string path)
            {
                // "Shared/DriveA/Plans" gives "Shared", and "Plans" gives "Plans".
                string p = (path ?? "").Replace('\\', '/').Trim('/');
                int i = p.IndexOf('/');
                return i >= 0 ? p.Substring(0, i) : p;
            }

            private static string LastPart(string path)
            {
                // "Shared/Plans/" gives "Plans"; both slash kinds are accepted.
                string p = (path ?? "").TrimEnd('/', '\\');
                int i = p.LastIndexOfAny(new[] { '/', '\\' });
                return i >= 0 ? p.Substring(i + 1) : p;
            }
        }

        private class Entry { public string Name; public bool IsDir; public bool Virtual; }

        // The drive's layout at the last scan: whether the shared folders are grouped in
        // per-drive folders, and which folders and files each level holds ("" is the shared
        // folder itself, a drive's name is that drive's folder).
        private class Layout
        {
            public bool PerDrive;
            public List<string> Drives = new List<string>();
            public HashSet<string> Tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, HashSet<string>> DirsIn = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, HashSet<string>> FilesIn = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            public bool IsDrive(string relative)
            {
                foreach (string drive in Drives) if (string.Equals(drive, relative, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        // The shared folders seen at the last sync.
        private static string SnapshotFile { get { return Path.Combine(AppPaths.DataDir, "shared-folders-v2.txt"); } }
        private static string SyncRoot { get { return Settings.SyncFolder.TrimEnd('\\', '/'); } }

        // The modification date the drive's virtual folders carry.
        private const string VirtualFolderDate = "2000-01-01T00:00:00";

        // Remembered for the rest of a sync, since the checks run both before and after it.
        private static string _sharedName;
        private static Layout _layout;
        private static string SharedName { get { return _sharedName; } }

        // Where this PC's copies with a problem are put: "Teltalor - Not Uploaded" in the user's
        // profile folder, outside the synced folder, in a dated subfolder.
        public static string SetAsideRoot
        {
            get
            {
                string test = Environment.GetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR");
                if (!String.IsNullOrEmpty(test)) return test;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), SetAsideRootName);
            }
        }

        // The name of the shared folder on the drive: the one top-level folder that carries the
        // virtual folders' date. null when the list cannot be read, none is there, or more than
        // one is.
        public static string DetectSharedFolder()
        {
            string json;
            int code = Engine.Run("lsjson " + Engine.Quote("teltalor:") + " --dirs-only --max-depth 1", 60000, out json);
            if (code != 0) return null;

            string name = null;
            // Each flat {...} object is read by pattern rather than by a JSON parser, which works
            // only while the entries hold no nested objects.
            foreach (Match obj in Regex.Matches(json ?? "", @"\{[^{}]*\}"))
            {
                Match date = Regex.Match(obj.Value, @"""ModTime""\s*:\s*""([^""]*)""");
                Match nameMatch = Regex.Match(obj.Value, @"""Name""\s*:\s*""((?:[^""\\]|\\.)*)""");
                if (!date.Success || !nameMatch.Success) continue;
                // Only folders carrying the virtual folders' date can be the shared folder.
                if (!date.Groups[1].Value.StartsWith(VirtualFolderDate, StringComparison.Ordinal)) continue;
                // A second candidate makes the answer ambiguous, so nothing is chosen.
                if (name != null) return null;
                name = JsonUnescape(nameMatch.Groups[1].Value);
            }
            return !string.IsNullOrEmpty(name) && name.Trim().Length > 0 ? name : null;
        }

        private static string JsonUnescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as it is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < s.Length)
                        {
                            int code;
                            if (int.TryParse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out code)) { sb.Append((char)code); i += 4; break; }
                        }
                        sb.Append('u');
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        // The entries directly inside a folder on the drive, or null when it cannot be listed.
        private static List<Entry> ListRemoteEntries(string relative)
        {
            string json;
            int code = Engine.Run("lsjson " + Engine.Quote(Remote(relative)) + " --max-depth 1", 60000, out json);
            if (code != 0) return null;
            List<Entry> entries = new List<Entry>();
            foreach (Match obj in Regex.Matches(json ?? "", @"\{[^{}]*\}"))
            {
                Match nameMatch = Regex.Match(obj.Value, @"""Name""\s*:\s*""((?:[^""\\]|\\.)*)""");
                if (!nameMatch.Success) continue;
                Match date = Regex.Match(obj.Value, @"""ModTime""\s*:\s*""([^""]*)""");
                Entry e = new Entry();
                e.Name = JsonUnescape(nameMatch.Groups[1].Value);
                e.IsDir = Regex.IsMatch(obj.Value, @"""IsDir""\s*:\s*true");
                // Only folders can be virtual; a file with that date is an ordinary file.
                e.Virtual = e.IsDir && date.Success && date.Groups[1].Value.StartsWith(VirtualFolderDate, StringComparison.Ordinal);
                // Names that are blank after trimming are dropped.
                if (e.Name.Trim().Length > 0) entries.Add(e);
            }
            return entries;
        }

        // Lists the shared folder and, when it holds virtual folders, each of them as a
        // per-drive folder. The whole layout, or null when any listing cannot be read.
        private static Layout ScanRemote()
        {
            List<Entry> entries = ListRemoteEntries(SharedName);
            if (entries == null) return null;
            Layout layout = new Layout();
            // A single virtual folder switches the whole level to per-drive grouping.
            foreach (Entry e in entries) if (e.IsDir && e.Virtual) layout.PerDrive = true;
            layout.DirsIn[""] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            layout.FilesIn[""] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in entries)
            {
                if (!e.IsDir) { layout.FilesIn[""].Add(e.Name); continue; }
                layout.DirsIn[""].Add(e.Name);
                // In a per-drive layout an ordinary folder at the top stays a shared folder in its
                // own right, next to the drive folders.
                if (layout.PerDrive && e.Virtual) layout.Drives.Add(e.Name); else layout.Tops.Add(e.Name);
            }
            foreach (string drive in layout.Drives)
            {
                List<Entry> inside = ListRemoteEntries(SharedName + "/" + drive);
                // One per-drive folder that cannot be listed voids the whole scan.
                if (inside == null) return null;
                HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in inside)
                {
                    // Shared folders inside a drive are named "Drive/Folder", the same form the
                    // snapshot uses.
                    if (e.IsDir) { dirs.Add(e.Name); layout.Tops.Add(drive + "/" + e.Name); }
                    else files.Add(e.Name);
                }
                layout.DirsIn[drive] = dirs;
                layout.FilesIn[drive] = files;
            }
            return layout;
        }

        // Runs a sync with the pre-checks before it and the repair after it, so every caller
        // gets the safety net, and a refused change that arrived in the sync itself is sorted
        // out without waiting for the next one.
        public static SyncOutcome RunGuardedSync(bool resync, bool force, Engine.ProgressHandler onProgress, out string output, out Report guard)
        {
            guard = BeforeSync();
            // A force asked for by the checks is added to the caller's force and never clears it,
            // and the same value is kept for every run below.
            bool force1 = force || guard.ForceNextRun;
            SyncOutcome outcome = Engine.RunSync(resync, force1, out output, onProgress);

            // A repair can let the next attempt succeed, so the sync runs again while the repairs
            // change something, at most two more times.
            for (int round = 0; round < 2 && outcome != SyncOutcome.Error && outcome != SyncOutcome.SuccessWithConflicts && HasRefusals(output); round++)
            {
                Report more = AfterRefusedSync(output);
                guard.Merge(more);
                // Merging before this check keeps reasons from an empty round, but an empty round
                // stops the retries.
                if (!more.Any) break;
                Log("Access guard: running the sync again after setting aside refused changes (pass " + (round + 1) + ").");
                outcome = Engine.RunSync(resync, force1, out output, onProgress);
            }

            // Something moved aside above can leave the sync records out of step with this PC:
            // rebuild them and run once more instead of asking the person to sync again.
            if (guard.Any && outcome == SyncOutcome.NeedsResync && !resync)
            {
                Log("Access guard: rebuilding the sync records after the refused changes were set aside.");
                outcome = Engine.RunSync(true, force1, out output, onProgress);
            }
            return outcome;
        }

        // Runs before a sync: puts back shared folders missing on this PC, notices folders whose
        // access was taken back or that were regrouped, and moves aside new items placed straight
        // into the shared folder or a per-drive folder.
        public static Report BeforeSync()
        {
            Report report = new Report();
            try
            {
                // Cleared first, so a failed detection or scan cannot leave the previous sync's
                // layout for the after-sync repair to use.
                _layout = null;
                _sharedName = DetectSharedFolder();
                if (_sharedName == null) return report;
                // A shared folder the person left out of the sync as a whole gets no checks at
                // all.
                if (IsExcludedTopLevel(SharedName)) return report;

                Layout layout = ScanRemote();
                // Any unreadable listing stops every check, because a partial picture would make
                // present folders look revoked or new.
                if (layout == null)
                {
                    return report;
                }
                _layout = layout;
                // Taken before the snapshot is read or written. On the very first run everything
                // local looks new, which is why a force is asked for further down.
                bool firstRun = !File.Exists(SnapshotFile);
                HashSet<string> previous = ReadSnapshot();
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");

                // While the first download is still running, a folder missing here is only
                // waiting its turn.
                bool firstDownload = FirstDownload.Pending();

                foreach (string top in layout.Tops)
                {
                    string name = top;
                    string remote = SharedName + "/" + name;
                    string local = LocalPath(remote);
                    // Present on this PC under either its drive name or its local name, so there
                    // is nothing to put back.
                    if (LocalNames.DirOnThisPc(SyncRoot, remote) != null) continue;
                    if (ChangeCheck.IsExcluded(remote, Settings.ExcludedFolders)) continue;

                    // Not on this PC any more. Only put back what the sync records (or, without
                    // them, the last snapshot) show was downloaded before.
                    if (firstDownload) { continue; }
                    // 0 means the records show it was never downloaded. A negative value means the
                    // records cannot answer, and only then does the last snapshot decide.
                    int has = SyncRecords.Has(remote);
                    if (has == 0) continue;
                    if (has < 0 && !previous.Contains(name)) continue;
                    // When it would not fit in what is free on this PC, keep it online only.
                    long size = SizeOnDrive(remote);
                    long free = Room.Free();
                    // An unknown size (-1) or a zero size does not block the copy; only a known
                    // size that does not fit sends it online only.
                    if (size > 0 && !Room.Fits(size, free))
                    {
                        Log("Access guard: " + remote + " is missing on this PC and needs " + DriveFolders.Size(size) + " to put back; " + Room.FreeWords(free) + ".");
                        KeepOnline(remote, report);
                        continue;
                    }
                    {
                        string why;
                        int outcome = CopyDownCode(remote, local, true, out why);
                        if (outcome == 0) report.Restored.Add(remote);
                        else if (outcome == -3 || Engine.DiskFull(why)) KeepOnline(remote, report);
                    }
                }

                // Folders seen at the last sync that the drive no longer lists but this PC still has.
                foreach (string name in previous)
                {
                    // Still listed by the drive, so it was neither revoked nor regrouped.
                    if (layout.Tops.Contains(name)) continue;
                    string remote = SharedName + "/" + name;
                    // Already gone from this PC: nothing to report or move.
                    if (LocalNames.DirOnThisPc(SyncRoot, remote) == null) continue;
                    bool topLevel = name.IndexOf('/') < 0;

                    // A folder whose level no longer matches the drive's grouping was regrouped
                    // rather than taken back: its old copy goes aside.
                    if (topLevel == layout.PerDrive) { if (MoveAside(remote, stamp, report)) report.Regrouped.Add(remote); report.ForceNextRun = true; continue; }

                    // Revoked folders are only reported and forced through the sync; they are not
                    // moved aside here.
                    report.Revoked.Add(remote);
                    report.ForceNextRun = true;
                }

                // New folders and files placed straight into the shared folder or a per-drive
                // folder: whatever the drive does not list there, under its local or its drive
                // name, and the last snapshot does not know, is moved aside.
                List<string> parents = new List<string>();
                parents.Add("");
                // The shared folder itself ("") and every per-drive folder are the levels where
                // stray items can appear.
                parents.AddRange(layout.Drives);

                // Per-drive folders seen at the last sync.
                HashSet<string> knownTops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string old in previous)
                {
                    int cut = old.IndexOf('/');
                    // cut > 0 skips names with no "/" and names starting with one; "DriveA/Plans"
                    // gives "DriveA".
                    if (cut > 0) knownTops.Add(old.Substring(0, cut));
                }
                foreach (string parent in parents)
                {
                    string remote = parent.Length == 0 ? SharedName : SharedName + "/" + parent;
                    string local = LocalNames.DirOnThisPc(SyncRoot, remote);
                    if (local == null) continue;
                    HashSet<string> shadowDirs = layout.DirsIn.ContainsKey(parent) ? layout.DirsIn[parent] : new HashSet<string>();
                    HashSet<string> shadowFiles = layout.FilesIn.ContainsKey(parent) ? layout.FilesIn[parent] : new HashSet<string>();
                    foreach (string dir in Directory.GetDirectories(local))
                    {
                        string display = Path.GetFileName(dir);
                        string drive = LocalNames.ToDrive(display);
                        string drivePath = parent.Length == 0 ? drive : parent + "/" + drive;
                        // Matched under the drive name, the local display name or a path from the
                        // last snapshot. Any match means the folder belongs to the drive.
                        if (shadowDirs.Contains(drive) || shadowDirs.Contains(display) || previous.Contains(drivePath)) continue;
                        // At the top level, a per-drive folder the snapshot knew is kept even when
                        // the drive no longer lists it, so it is never taken for a new item.
                        if (parent.Length == 0 && (knownTops.Contains(drive) || knownTops.Contains(display))) continue;
                        if (!SetAsideItem(remote + "/" + display, stamp, report)) continue;
                        report.AddReason("new folders go inside one of the shared folders, not straight into \"" + Path.GetFileName(remote) + "\"");
                        // Only on the first run: with no snapshot yet, the force lets the sync
                        // accept the changed tree.
                        if (firstRun) report.ForceNextRun = true;
                    }
                    foreach (string file in Directory.GetFiles(local))
                    {
                        string display = Path.GetFileName(file);
                        // Windows bookkeeping and lock files are left where they are, even when
                        // the drive does not list them.
                        if (shadowFiles.Contains(display) || shadowFiles.Contains(LocalNames.ToDrive(display)) || IsJunk(display)) continue;
                        if (SetAsideItem(remote + "/" + display, stamp, report))
                            report.AddReason("files go inside one of the shared folders, not straight into \"" + Path.GetFileName(remote) + "\"");
                    }
                }
                // Reached only when every step above ran without an exception, so an aborted check
                // keeps the older snapshot.
                WriteSnapshot(new List<string>(layout.Tops));
            }
            catch (Exception ex)
            {
                Log("Access guard (before sync) skipped: " + ex.Message);
            }
            return report;
        }

        // Whether a sync's output holds any refused change.
        public static bool HasRefusals(string output)
        {
            return !string.IsNullOrEmpty(output) && output.IndexOf("Teltalor access:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Runs after a sync, from its output. Only the paths the engine complained about are
        // touched.
        public static Report AfterRefusedSync(string output)
        {
            Report report = new Report();
            try
            {
                // The after-sync repair can run without a before-sync check in the same process,
                // so the shared folder is detected here when needed. The layout may still stay
                // null, and IsContainerOrAbove then only knows the shared folder itself.
                if (_sharedName == null) _sharedName = DetectSharedFolder();
                if (_sharedName == null) return report;
                if (_layout == null) _layout = ScanRemote();

                // Colour codes go, so they cannot split the phrase being looked for.
                string clean = AnsiCodes.Replace(output ?? "", "");
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");

                // The engine can say the same thing about a file more than once; one entry
                // per path is enough.
                Dictionary<string, string> refusals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in RefusalLine.Matches(clean))
                {
                    string path = CleanRelative(m.Groups["path"].Value);
                    if (path == null) continue;
                    // Paths outside the shared folder are never touched, whatever the engine
                    // printed.
                    if (!path.StartsWith(SharedName + "/", StringComparison.OrdinalIgnoreCase)) continue;
                    // The first reason seen for a path is kept; later lines about the same path
                    // are dropped.
                    if (!refusals.ContainsKey(path)) refusals[path] = m.Groups["why"].Value.Trim();
                }

                List<string> copyDown = new List<string>();
                foreach (KeyValuePair<string, string> entry in refusals)
                {
                    string relative = entry.Key;
                    string why = entry.Value;
                    report.AddReason(why);

                    // A folder that exists only on this PC is moved aside as a whole, rather than
                    // the one entry inside it the engine complained about.
                    string highest = HighestLocalOnlyFolder(relative);
                    // continue: the whole folder has gone aside, so no single-path restore or
                    // view-only mirror follows for this entry.
                    if (highest != null) { SetAsideItem(highest, stamp, report); continue; }

                    // A view-only folder: its parent is put back to the drive's version afterwards,
                    // unless that is the shared folder itself or a per-drive folder.
                    if (why.IndexOf("view-only", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string parent = ParentOf(relative);
                        // Deduplicated without regard to case; nested folders are collapsed
                        // further down by TopMostOnly.
                        if (parent != null && !IsContainerOrAbove(parent)) AddUnique(copyDown, parent);
                    }

                    // Runs for view-only paths too, so the file itself is dealt with even when its
                    // parent is also mirrored afterwards.
                    ResolveOne(relative, stamp, report);
                }

                // Folders restored from the drive, collapsed to the highest of them: restoring a
                // folder restores everything in it.
                foreach (string top in TopMostOnly(copyDown))
                {
                    // A folder mirrored here also brings back anything ResolveOne restored inside
                    // it, and its replaced files go to the same dated folder.
                    MirrorDown(top, stamp, report);
                }
            }
            catch (Exception ex)
            {
                Log("Access guard (after sync) skipped: " + ex.Message);
            }
            return report;
        }

        // Deals with one refused path, whether a file or a folder: this PC's copy is moved
        // aside, and if the drive still has an item there, it is put back down.
        private static void ResolveOne(string relative, string stamp, Report report)
        {
            string local = LocalPath(relative);
            bool isDir, known;
            bool remote = RemoteExists(relative, out isDir, out known);
            // Without a clear answer from the drive nothing is moved, so a local copy is never set
            // aside when its drive version might not come back.
            if (!known) return;

            bool localFile = File.Exists(local);
            bool localDir = Directory.Exists(local);
            if (localFile || localDir)
            {
                // The local copy goes aside before the copy-down, so the drive's version never
                // overwrites it in place; while it is still there, nothing is copied down.
                if (!SetAsideItem(relative, stamp, report) && (File.Exists(local) || Directory.Exists(local))) return;
            }
            if (remote)
            {
                // isDir comes from the drive's answer, not from what this PC holds, so a local
                // folder can be replaced by a drive file or the other way round.
                if (CopyDown(relative, local, isDir))
                {
                    report.Restored.Add(relative);
                }
            }
        }

        // The highest folder on the way to a refused path that the drive does not have and this
        // PC does; for a path directly in the shared folder, the path itself when the drive does
        // not have it and it is a file here. Null otherwise, or when the drive could not be asked.
        private static string HighestLocalOnlyFolder(string relative)
        {
            string[] parts = relative.Split('/');
            // Only paths below the shared folder count; the bare shared folder name gives null.
            if (parts.Length < 2) return null;
            if (!string.Equals(parts[0], SharedName, StringComparison.OrdinalIgnoreCase)) return null;
            if (parts.Length == 2)
            {
                bool isDir; bool known;
                bool remote = RemoteExists(relative, out isDir, out known);
                // For "Shared/report.docx", it is returned only when the drive definitely lacks it
                // and it is a file here. A local folder at that level is left to ResolveOne.
                if (known && !remote && File.Exists(LocalPath(relative))) return relative;
                return null;
            }
            string highest = null;
            string path = parts[0];
            // Only the ancestors are walked, not the refused entry itself. For "Shared/A/B/c.txt",
            // "Shared/A" is asked first and then "Shared/A/B", and the first one the drive lacks
            // is the answer.
            for (int i = 1; i < parts.Length - 1; i++)
            {
                path = path + "/" + parts[i];
                bool dir; bool known;
                bool remote = RemoteExists(path, out dir, out known);
                // One unclear answer gives up entirely rather than risk picking a folder the drive
                // does have.
                if (!known) return null;
                if (!remote) { highest = path; break; }
            }
            // The folder must exist here as a folder; otherwise there is nothing to move as a
            // whole.
            return highest != null && Directory.Exists(LocalPath(highest)) ? highest : null;
        }

        private static string Remote(string relative)
        {
            return "teltalor:" + relative.Replace('\\', '/');
        }

        // The arguments every folder copy from the drive shares: this PC's filters, the size
        // limits, the transfer streams, the pacing and the retries.
        private static string CommonCopyFlags()
        {
            StringBuilder f = new StringBuilder();
            if (File.Exists(AppPaths.FiltersBaseFile)) f.Append(" --filter-from " + Engine.Quote(AppPaths.FiltersBaseFile));
            // --min-size 1b leaves zero-byte files out of folder copies.
            f.Append(" --min-size 1b");
            if (Settings.EffectiveMaxFileMb > 0) f.Append(" --max-size " + Settings.EffectiveMaxFileMb + "M");
            // Multi-thread streams are used only when Engine.UseDav() is true; otherwise
            // single-stream transfers are forced.
            f.Append(Engine.UseDav() ? " --multi-thread-streams 4" : " --multi-thread-streams 0");
            f.Append(" --transfers 2 --checkers 8");
            // The burst equals the steady rate, so requests never exceed TpsLimit even briefly.
            f.Append(" --tpslimit " + Settings.TpsLimit + " --tpslimit-burst " + Settings.TpsLimit);
            f.Append(" --retries 2 --low-level-retries 3");
            return f.ToString();
        }

        // Whether an item exists at a path on the drive, asked of the drive itself.
        // known=false when the answer was not a clear yes or no.
        private static bool RemoteExists(string relative, out bool isDir, out bool known)
        {
            isDir = false; known = false;
            string json;
            int code = Engine.Run("lsjson --stat " + Engine.Quote(Remote(relative)), 60000, out json);
            string text = (json ?? "").ToLowerInvariant();
            // Success needs both a zero exit code and a "path" field in the answer; an empty
            // answer is not taken as a yes.
            if (code == 0 && text.Contains("\"path\""))
            {
                known = true;
                isDir = Regex.IsMatch(text, "\"isdir\"\\s*:\\s*true");
                return true;
            }
            // Only a missing-path answer counts as a definite no.
            if (text.Contains("not found") || text.Contains("doesn't exist") || text.Contains("404"))
            {
                known = true;
                return false;
            }
            // Timeouts and other errors land here with known still false.
            return false;
        }

        // Pulls what the drive holds at a path down to the same place on this PC: a folder by
        // copy, a file by an exact copy.
        private static bool CopyDown(string relative, string localTarget, bool isDir)
        {
            string why;
            return CopyDownCode(relative, localTarget, isDir, out why) == 0;
        }

        // As above, but also gives the engine's last output, so a caller can tell a full disk
        // (Engine.DiskFull) from any other failure.
        private static int CopyDownCode(string relative, string localTarget, bool isDir, out string output)
        {
            string args;
            if (isDir)
            {
                // The target folder is created before the copy, so an empty drive folder still
                // comes back as a folder.
                Directory.CreateDirectory(localTarget);
                args = "copy " + Engine.Quote(Remote(relative)) + " " + Engine.Quote(localTarget) + " --create-empty-src-dirs" + CommonCopyFlags();
            }
            else
            {
                string folder = Path.GetDirectoryName(localTarget);
                if (!String.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // A single file skips the shared copy flags, so filters and size limits do not
                // stop the one file being restored.
                args = "copyto " + Engine.Quote(Remote(relative)) + " " + Engine.Quote(localTarget) + " --multi-thread-streams 0 --retries 2 --low-level-retries 3";
            }
            // The limits are six hours for a folder and one hour for a file.
            int code = Engine.RunWatched(args, isDir ? 6 * 60 * 60 * 1000 : 60 * 60 * 1000, 0, out output, null, false);
            if (code != 0) Log("Access guard: could not restore " + relative + " from the drive.");
            return code;
        }

        // How much the drive holds at a path, from the last folder listing the rest of the app
        // reads. -1 when the path is not in it or there is no listing.
        private static long SizeOnDrive(string relative)
        {
            try
            {
                DriveFolderList list = DriveFolders.Last;
                // A listing that carries an error is treated like no listing, which gives -1 and
                // lets the restore go ahead.
                if (list == null || list.Error != null) return -1;
                string want = ChangeCheck.NormPath(relative);
                foreach (DriveFolder folder in list.Folders)
                {
                    if (string.Equals(ChangeCheck.NormPath(folder.Path), want, StringComparison.OrdinalIgnoreCase)) return folder.Bytes;
                }
            }
            catch (Exception) { }
            return -1;
        }

        // A shared folder that was removed from this PC and cannot be put back for lack of room:
        // it is left out of the sync from now on, so it stays online only. What this PC already
        // has of it is not deleted.
        private static void KeepOnline(string relative, Report report)
        {
            try
            {
                List<string> excluded = new List<string>(Settings.ExcludedFolders);
                // Added only when no existing entry already covers it, so the list does not grow
                // duplicates across syncs.
                if (!ChangeCheck.IsExcluded(relative, excluded.ToArray())) excluded.Add(relative);
                Settings.ExcludedFolders = excluded.ToArray();
                Settings.Save();
                // The settings are saved before the filters file is written from them; the check
                // below confirms the result.
                Engine.WriteFiltersFile();

                // Unless the filters file actually leaves the folder out, it is not kept online only.
                if (!Engine.FiltersLeaveOut(relative))
                {
                    Log("Access guard: could not keep " + relative + " online only (the filters file was not written).");
                    return;
                }

                // The folder is also dropped from the sync records; the filters are only accepted
                // there when that worked.
                string error;
                // When there are no records, or forgetting fails, the filters are not accepted,
                // but the folder is still reported as kept online.
                if (SyncRecords.Exist() && SyncRecords.Forget(new[] { relative }, out error))
                {
                    SyncRecords.AcceptFilters(out error);
                }
                report.KeptOnline.Add(relative);
                Log("Access guard: " + relative + " was removed from this PC and there is not room to put it back, so it is now kept online only.");
            }
            catch (Exception ex)
            {
                Log("Access guard: could not keep " + relative + " online only: " + ex.Message);
            }
        }

        // A folder that cannot take local changes is put back to the drive's version; the local
        // files the sync replaces or removes go into "Teltalor - Not Uploaded".
        private static void MirrorDown(string relative, string stamp, Report report)
        {
            string local = LocalPath(relative);
            if (!Directory.Exists(local)) return;

            // The same dated folder as SetAsideItem, with the folder's relative path beneath it,
            // so both repairs of one sync land together.
            string setAside = Path.Combine(Path.Combine(SetAsideRoot, stamp), relative.Replace('/', Path.DirectorySeparatorChar));

            // The files this PC had before, so what came down can be told apart.
            List<string> nonDrive = ListFilesRelative(local);
            // What this sync's earlier repairs already set aside there, and counted.
            List<string> asideBefore = ListFilesRelative(setAside);

            string output;
            int code = Engine.RunWatched(
                "sync " + Engine.Quote(Remote(relative)) + " " + Engine.Quote(local)
                + " --backup-dir " + Engine.Quote(setAside)
                + " --create-empty-src-dirs"
                + CommonCopyFlags(), 6 * 60 * 60 * 1000, 0, out output, null, false);

            if (code != 0)
            {
                Log("Access guard: could not put " + relative + " back to the drive's version.");
                return;
            }
            // The backup folder exists only when the sync displaced something.
            if (Directory.Exists(setAside))
            {
                report.SetAsideFolder = Path.Combine(SetAsideRoot, stamp);
                foreach (string f in ListFilesRelative(setAside))
                    if (!asideBefore.Contains(f)) report.SetAside.Add(relative + "/" + f);
            }
            foreach (string f in ListFilesRelative(local))
            {
                // Files absent before the sync are counted as restored. A file that was replaced
                // keeps its name, so it appears as set aside, not restored.
                if (!nonDrive.Contains(f)) report.Restored.Add(relative + "/" + f);
            }
        }

        private static string LocalPath(string relative)
        {
            return Path.Combine(SyncRoot, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        // Moves one file or folder of the synced tree out into "Teltalor - Not Uploaded",
        // under a dated folder with its relative path under it. Returns false when there is
        // nothing there or the move did not happen.
        private static bool SetAsideItem(string relative, string stamp, Report report)
        {
            string local = LocalPath(relative);
            bool isFile = File.Exists(local);
            bool isDir = !isFile && Directory.Exists(local);
            if (!isFile && !isDir) return false;
            // Extra care here: the source is this PC's own synced tree, nothing else.
            string full = Path.GetFullPath(local);
            // The full path must sit under the synced folder, so a path climbing out of it is
            // never moved. This is a plain prefix test without a separator.
            if (!full.StartsWith(Path.GetFullPath(SyncRoot), StringComparison.OrdinalIgnoreCase)) return false;

            // Files kept online only are brought down first; when any cannot be, nothing is
            // moved this time.
            OnDemand.Leaving scan = OnDemand.ReadyToLeave(local, true);
            if (scan.Failed > 0)
            {
                Log("Access guard: " + relative + " was not moved aside yet: " + scan.Failed + " file(s) kept online only could not be brought down first. It is tried again at the next sync.");
                return false;
            }
            // The item can be gone once its online-only files were dealt with.
            isFile = File.Exists(local);
            isDir = !isFile && Directory.Exists(local);
            if (!isFile && !isDir)
            {
                Log("Access guard: " + relative + " was kept online only and is no longer on the drive; there was nothing on this PC to move aside.");
                return false;
            }

            string folder = Path.Combine(SetAsideRoot, stamp);
            // A name already taken in the same dated folder gets a numbered suffix rather than
            // being overwritten.
            string target = UniqueTarget(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
            try
            {
                string parent = Path.GetDirectoryName(target);
                if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                if (isFile)
                {
                    // Attributes are reset before the move; a failure there is ignored and the
                    // move is still tried.
                    try { File.SetAttributes(local, FileAttributes.Normal); }
                    catch (Exception) { }
                    File.Move(local, target);
                }
                else
                {
                    MoveDirectory(local, target);
                }
                report.SetAside.Add(relative);
                // The last successful move decides which dated folder the report points to.
                report.SetAsideFolder = folder;
                Log("Access guard: moved " + relative + " to " + target);
                return true;
            }
            catch (Exception ex)
            {
                Log("Access guard: could not move " + relative + " aside: " + ex.Message);
                return false;
            }
        }

        private static bool MoveAside(string relative, string stamp, Report report)
        {
            // Counted before and after, so only an entry this call added is removed, and the
            // caller records the folder under its own heading.
            int before = report.SetAside.Count;
            bool moved = SetAsideItem(relative, stamp, report);
            if (moved && report.SetAside.Count > before) report.SetAside.RemoveAt(report.SetAside.Count - 1);
            return moved;
        }

        // Directory.Move first (a rename, when the target is on the same disk); when that fails,
        // fall back to a copy whose source is removed only afterwards.
        private static void MoveDirectory(string source, string target)
        {
            // Only an IOException, such as a move across disks, leads to the copy. Other
            // exceptions reach the caller.
            try { Directory.Move(source, target); return; } catch (IOException) { }
            Directory.CreateDirectory(target);
            string[] files = Directory.GetFiles(source);
            for (int i = 0; i < files.Length; i++)
            {
                string f = files[i];
                string dest = Path.Combine(target, Path.GetFileName(f));
                try { File.SetAttributes(f, FileAttributes.Normal); } catch (Exception) { }
                File.Copy(f, dest, true);
                // Each file is deleted right after its copy, so a failure midway leaves every file
                // in exactly one of the two places.
                File.Delete(f);
            }
            string[] dirs = Directory.GetDirectories(source);
            for (int i = 0; i < dirs.Length; i++)
            {
                string d = dirs[i];
                // Subfolders go through the same routine, so each first tries a plain move of its
                // own.
                MoveDirectory(d, Path.Combine(target, Path.GetFileName(d)));
            }
            // Not recursive: it succeeds only when everything has been moved out, and throws if
            // anything is left behind.
            Directory.Delete(source, false);
        }

        private static string UniqueTarget(string target)
        {
            if (!File.Exists(target) && !Directory.Exists(target)) return target;
            string folder = Path.GetDirectoryName(target);
            string name = Path.GetFileNameWithoutExtension(target);
            string ext = Path.GetExtension(target);
            // "a.txt" taken gives "a (2).txt", then "a (3).txt" up to "a (999).txt". After that
            // the suffix is the first six hex digits of a new GUID.
            for (int i = 2; i < 1000; i++)
            {
                string candidate = Path.Combine(folder, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
            return Path.Combine(folder, name + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")" + ext);
        }

        private static List<string> ListFilesRelative(string root)
        {
            List<string> result = new List<string>();
            try
            {
                if (!Directory.Exists(root)) return result;
                // The trailing separator stops a sibling such as "Docs2" passing as a child of
                // "Docs".
                string baseUri = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Walks the whole tree; any error returns the files found so far or an empty list.
                string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string f = files[i];
                    string full = Path.GetFullPath(f);
                    if (full.StartsWith(baseUri, StringComparison.OrdinalIgnoreCase))
                        result.Add(full.Substring(baseUri.Length).Replace(Path.DirectorySeparatorChar, '/'));
                }
            }
            catch (Exception) { }
            return result;
        }

        private static string CleanRelative(string raw)
        {
            string path = (raw ?? "").Trim().Replace('\\', '/').Trim('/');
            // Empty paths and paths over 400 characters are taken as a misread line, not a real
            // path.
            if (path.Length == 0 || path.Length > 400) return null;
            // Engine status text caught by the refusal pattern is discarded rather than taken for
            // a path.
            if (path.IndexOf("Bisync", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            if (path.StartsWith("webdav root", StringComparison.OrdinalIgnoreCase)) return null;
            if (path.StartsWith("Attempt ", StringComparison.OrdinalIgnoreCase)) return null;
            // Any ".." is refused, so a reported path cannot point above the synced folder.
            if (path.IndexOf("..", StringComparison.Ordinal) >= 0) return null;
            return path;
        }

        private static string ParentOf(string relative)
        {
            int cut = relative.LastIndexOf('/');
            // cut > 0 gives null both for a path with no "/" and for one starting with "/";
            // "Shared/A/b.txt" gives "Shared/A".
            return cut > 0 ? relative.Substring(0, cut) : null;
        }

        // Whether a path is the shared folder itself, one of its per-drive folders, or above
        // them: those the drive owns, and they are never put back as a whole.
        private static bool IsContainerOrAbove(string relative)
        {
            // An empty path counts as above the shared folder.
            if (relative.Length == 0 || string.Equals(relative, SharedName, StringComparison.OrdinalIgnoreCase)) return true;
            if (_layout == null || !relative.StartsWith(SharedName + "/", StringComparison.OrdinalIgnoreCase)) return false;
            // With no layout known, only the shared folder itself is protected.
            return _layout.IsDrive(relative.Substring(SharedName.Length + 1));
        }

        private static void AddUnique(List<string> list, string item)
        {
            foreach (string s in list) if (string.Equals(s, item, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(item);
        }

        private static List<string> TopMostOnly(List<string> dirs)
        {
            List<string> result = new List<string>();
            foreach (string d in dirs)
            {
                bool covered = false;
                foreach (string other in dirs)
                {
                    // Compared by reference so an entry does not cover itself. For "Shared/A" and
                    // "Shared/A/B", only "Shared/A" is kept. AddUnique keeps equal paths out, so
                    // each path appears once.
                    if (!object.ReferenceEquals(d, other) && d.StartsWith(other + "/", StringComparison.OrdinalIgnoreCase)) { covered = true; break; }
                }
                if (!covered) result.Add(d);
            }
            return result;
        }

        // Windows' own bookkeeping and "someone is editing this" files: never worth setting
        // aside.
        private static bool IsJunk(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // Matched without regard to case, by whole name, prefix or extension.
            return n == "desktop.ini" || n == "thumbs.db" || n == ".ds_store" || n.StartsWith("~$") || n.EndsWith(".tmp")
                || n.StartsWith(".~lock.") || n.EndsWith(".crdownload") || n.EndsWith(".partial");
        }

        private static bool IsExcludedTopLevel(string name)
        {
            foreach (string raw in Settings.ExcludedFolders)
            {
                // Slashes at either end are trimmed so "/Shared/" still matches "Shared". Only a
                // whole-name match counts, not a subfolder.
                string f = raw.Trim().Trim('/', '\\');
                if (string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The previous sync's shared folders. Missing or unreadable gives an empty set.
        private static HashSet<string> ReadSnapshot()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(SnapshotFile))
                {
                    foreach (string line in File.ReadAllLines(SnapshotFile, Encoding.UTF8))
                    {
                        string t = line.Trim();
                        // Lines starting with "#" are skipped, which keeps the header written by
                        // WriteSnapshot out of the set.
                        if (t.Length > 0 && !t.StartsWith("#")) names.Add(t);
                    }
                }
            }
            catch (Exception) { }
            return names;
        }

        private static void WriteSnapshot(List<string> names)
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("# shared folders seen on the drive at the last sync (used to spot one deleted on this PC)");
                lines.AddRange(names);
                // Written without a byte order mark, so the first name read back carries no stray
                // mark.
                File.WriteAllLines(SnapshotFile, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        // A refusal line names the path and carries the phrase "Teltalor access:", followed by
        // the reason.
        private static readonly Regex RefusalLine = new Regex(@"(?:^|\s)ERROR\s:\s(?<path>[^\r\n]+?):\s[^\r\n]*?Teltalor access:\s*(?<why>[^\r\n]*?)(?:\.?:\s*Sabre\\|\s*$)", RegexOptions.Multiline);
        /// <summary>
        /// Removes colour sequences such as ESC[31m or ESC[0m before the refusal lines are matched.
        /// </summary>
        private static readonly Regex AnsiCodes = new Regex(@"\x1B\[[0-9;]*[A-Za-z]");

        private static void Log(string message) { Engine.LogLine(message); }
    }
}
