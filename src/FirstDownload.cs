using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Teltalor
{
    /// <summary>
    /// The first copy of the drive onto a PC whose Teltalor folder is empty. The
    /// drive is downloaded FOLDER BY FOLDER instead of all-or-nothing; the
    /// window shows which folders are already copied, which is copying now,
    /// and out of how much. This PC's free space is checked before every
    /// folder, and the copy stops, naming the folder, when there is no room.
    /// Once the last folder is down the normal sync runs so the records match
    /// what is on the PC.
    ///
    /// Order: the files at the top of the drive first, then the drive's own
    /// folders smallest first, then the "Shared with me" folders smallest
    /// first.
    ///
    /// Stopping, pausing, turning the PC off: the plan file records which
    /// folders are done and the state file keeps the drive's listing, so a
    /// restart carries on from there; the parts already carried are left
    /// alone.
    ///
    /// If the drive cannot be listed, the download is not started; the sync
    /// records are not built from nothing.
    /// </summary>
    internal static class FirstDownload
    {
        /// <summary>
        /// Set when a run finishes the first download and taken once by TakeJustFinished.
        /// </summary>
        private static bool _justFinished;
        /// <summary>
        /// Whether the finished download went online first. It is kept after the view is reset so
        /// the window can still tell.
        /// </summary>
        private static bool _finishedOnline;

        /// <summary>
        /// Test seam: when set, used in place of running one part's copy, to
        /// prove the per-part flow without a copy process. Matches the argument
        /// shape of Engine.CopyDownPart; the return value is the copier's exit
        /// code.
        /// </summary>
        internal static CopyPartFn CopyPartOverride;

        /// <summary>Delegate shape mirrored by <see cref="CopyPartOverride"/>.</summary>
        internal delegate int CopyPartFn(FirstCopyPart part, string filtersFile, string keepDir,
            out string output, Engine.ProgressHandler onProgress);

        private static string StateFile
        {
            get { return Path.Combine(AppPaths.DataDir, "first-download-drive-list.txt"); }
        }

        private static string PlanFile
        {
            get { return Path.Combine(AppPaths.DataDir, "first-download-plan.txt"); }
        }

        private static string PendingFile
        {
            get { return Path.Combine(AppPaths.DataDir, "first-sync-pending.txt"); }
        }

        /// <summary>
        /// The filter list the folder currently being copied uses. Several
        /// copies run, one per part, so a part's list is its folder included
        /// and everything else excluded, written each time.
        /// </summary>
        public static string PartFiltersFile
        {
            get { return Path.Combine(AppPaths.DataDir, "first-download-part-filters.txt"); }
        }

        /// <summary>
        /// Throw away the stored download and the pending flag, so the next
        /// sync builds the records by comparing the two sides instead of
        /// carrying on. The drive keeps what was copied.
        /// </summary>
        public static void Forget()
        {
            // Delete errors are ignored. A pending or state file left behind keeps Pending() true,
            // and a state file left behind keeps Applies() true.
            foreach (string f in new[] { StateFile, PlanFile, PendingFile, PartFiltersFile })
            {
                try { if (File.Exists(f)) File.Delete(f); }
                catch (Exception) { }
            }
            lock (Gate)
            {
                _view = new FirstCopyView();
            }
        }

        public static void Begin()
        {
            try
            {
                // Only this file's existence is read back, by Pending; its text is for a person
                // reading it.
                File.WriteAllText(PendingFile,
                    "set up " + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
                    ". The first sync builds the sync records (and copies the drive down first when the Teltalor folder is empty).",
                    new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        public static bool Pending()
        {
            // Either the flag from Begin or a started download counts. Only the files' existence
            // is checked, never their text.
            try { return File.Exists(PendingFile) || File.Exists(StateFile); }
            catch (Exception) { return false; }
        }

        public static void ClearPending()
        {
            try { if (File.Exists(PendingFile)) File.Delete(PendingFile); }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether this PC needs the opening download: either it already
        /// started (the download state file) or its Teltalor folder holds
        /// nothing but junk or empty files.
        /// </summary>
        public static bool Applies()
        {
            try
            {
                if (File.Exists(StateFile)) return true;
            }
            catch (Exception) { }
            return LocalFolderIsEmpty();
        }

        private static bool LocalFolderIsEmpty()
        {
            // If the folder cannot be read, the answer is false, so no first download starts on a
            // folder whose content is unknown.
            try
            {
                string root = Settings.SyncFolder.TrimEnd('\\');
                if (!Directory.Exists(root)) return true;
                foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    if (IsJunk(Path.GetFileName(path))) continue;
                    try
                    {
                        // Zero-length files do not make the folder count as holding something.
                        if (new FileInfo(path).Length == 0) continue; // a placeholder
                    }
                    catch (Exception) { }
                    return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool IsJunk(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            return n == "desktop.ini" || n == "thumbs.db" || n == ".ds_store"
                || n.StartsWith("~$") || n.EndsWith(".tmp") || n.StartsWith(".~lock.")
                || n.EndsWith(".crdownload") || n.EndsWith(".partial");
        }

        public static FirstCopyView Snapshot()
        {
            FirstCopyView v;
            // The view is copied under the lock; the file checks below run outside it.
            lock (Gate) { v = _view.Copy(); }
            // A copy started earlier and not finished, with no copy process
            // running here: this PC is in its first download.
            v.Pending = !v.Active && !v.NoRoom && Pending() && Applies();
            return v;
        }

        public static bool FinishedOnline
        {
            get { lock (Gate) return _finishedOnline; }
        }

        /// <summary>True exactly once after a run finished the first download.</summary>
        public static bool TakeJustFinished()
        {
            bool v;
            // Read and cleared under one lock, so two callers never both get true.
            lock (Gate) { v = _justFinished; _justFinished = false; }
            return v;
        }

        /// <summary>Test seam: this PC's free space (real disk when unset).</summary>
        internal static Func<long> FreeSpaceOverride
        {
            get { return Room.FreeOverride; }
            set { Room.FreeOverride = value; }
        }

        internal static void ResetForTests()
        {
            Forget();
            lock (Gate) { _justFinished = false; }
            CopyPartOverride = null;
            FreeSpaceOverride = null;
        }

        /// <summary>
        /// One whole first download. Reports overall copy progress as the usual
        /// sync Progress (Phase.Downloading, FirstCopy = true, bytes across the
        /// whole drive) and updates the detail screen's part list as it goes.
        /// </summary>
        public static SyncOutcome Run(bool force, out string output, Engine.ProgressHandler onProgress)
        {
            var all = new StringBuilder();
            string keepDir = Engine.NewKeepDir();
            Engine.LogLine(File.Exists(StateFile)
                ? "First download: carrying on with the download started earlier."
                : "First download: this PC's Teltalor folder is empty, so the drive is downloaded first and the sync records are built after.");

            DateTime planStarted = PlanStartedUtc();
            // MinValue means there is no plan file, or it has no readable start line, so this run
            // counts as the start.
            if (planStarted == DateTime.MinValue) planStarted = DateTime.UtcNow;

            // Publish straight away so the detail screen shows that it is
            // working out the folders.
            lock (Gate)
            {
                var v = new FirstCopyView();
                v.Active = true;
                v.Planning = true;
                v.StartedUtc = planStarted;
                // Totals and parts from the last view are kept, so the detail screen does not go
                // blank while the folders are worked out.
                v.TotalBytes = _view.TotalBytes;
                v.DoneBytes = _view.DoneBytes;
                foreach (FirstCopyPart p in _view.Parts) v.Parts.Add(p.Copy());
                _view = v;
            }

            // Whether the drive's files are placed as online-only files first
            // instead of all being downloaded.
            bool onlineFirst = OnDemandHost.BeforeFirstCopy();
            lock (Gate) { _view.OnlineFirst = onlineFirst; }

            // A saved plan whose next folder still does not fit: stop before
            // listing or copying anything.
            List<FirstCopyPart> reusedPlan = ReadPlan();
            // When going online first, the saved plan's room check is skipped.
            if (!onlineFirst && reusedPlan != null && StillNoRoom(reusedPlan))
            {
                output = "First download: still not enough room on this PC.";
                return SyncOutcome.NoRoom;
            }

            Dictionary<string, string> drive;
            string listOut;
            int listCode = Engine.ListFiles("teltalor:", out drive, out listOut);
            all.Append(listOut);
            // A failed listing stops here, before the state file is written, so no records are
            // built from nothing.
            if (listCode != 0)
            {
                output = all.ToString();
                SetActive(false);
                return Engine.ClassifyRun(listCode, output);
            }

            // The recorded listing is the union of every run's listing. A file seen on the drive
            // in an earlier run still counts after a restart, even if it was deleted on the drive
            // meanwhile. Entries are "path\tvalue" and compare case-insensitively.
            var seen = ReadState();
            foreach (KeyValuePair<string, string> e in drive)
                seen.Add(e.Key + "\t" + e.Value);
            // Written before any copying, so a stop during the copy keeps the listing for the
            // set-aside step.
            WriteState(seen);

            Engine.LogLine("First download: " + drive.Count + " files on the drive.");

            // Online first: the drive's files are placed in the Teltalor folder
            // as online-only files, and nothing is downloaded for them.
            if (OnDemand.Active)
            {
                // Runs whenever on-demand is active, also when not going online first. The
                // delegate lets it stop once a stop is asked for.
                OnDemand.MadeOnline step = OnDemand.MakeOnline(drive, onlineFirst,
                    delegate { return Engine.StopRequested; });
                if (onlineFirst)
                    Engine.LogLine("First download: online first - " + step.Files + " files are in the Teltalor folder now" +
                        " as online-only files (" + DriveFolders.Size(step.Bytes) + " that did not have to be downloaded); " +
                        step.Here + " were on this PC already; " + step.Left + " come down the usual way.");
            }

            // The drive's top folders: the last folder listing when it is
            // there, otherwise fetched now, for the name of the shared root.
            DriveFolderList topDrive = DriveFolders.Last;
            // A missing or failed cached listing is fetched again. If that also fails, the shared
            // root falls back to "Shared with me".
            if (topDrive == null || topDrive.Error != null)
            {
                try { topDrive = DriveFolders.Fetch(); }
                catch (Exception) { topDrive = null; }
            }
            string sharedRoot = topDrive != null && topDrive.Error == null && !string.IsNullOrEmpty(topDrive.SharedRoot)
                ? topDrive.SharedRoot : "Shared with me";
            // The plan is rebuilt from the current listing each run. Only the done marks are taken
            // over from the saved plan, matched by path.
            List<FirstCopyPart> parts = MakePlan(drive, sharedRoot, reusedPlan);
            // Written before the first copy, so a stop at any point leaves a plan to resume from.
            WritePlan(parts, planStarted);
            ShowPlan(parts);
            Engine.LogLine("First download: " + parts.Count + " folders to copy, " + DriveFolders.Size(TotalOf(parts)) + " in all.");

            {
                SyncOutcome partsOutcome = RunParts(parts, keepDir, all, onProgress);
                if (partsOutcome != SyncOutcome.Success)
                {
                    output = all.ToString();
                    return partsOutcome;
                }
            }

            // Files the drive no longer has are set aside instead of being
            // sent back; then the tidy-up runs as usual.
            Engine.NoteKept(keepDir, "changed copies on this PC");
            lock (Gate) { _view.Finishing = true; }
            // Must run before the tidy-up sync. Otherwise a file deleted on the drive but still
            // here would be sent back to the drive.
            SetAsideDeletedOnDrive(seen, keepDir);
            string bisyncOut;
            SyncOutcome tidy = Engine.RunBisync(true, force, keepDir, out bisyncOut, onProgress);
            all.Append(bisyncOut);
            output = all.ToString();

            // The state, plan and filter files are removed only on success, with or without
            // conflicts. Any other result keeps them, so the next run carries on.
            if (tidy == SyncOutcome.Success || tidy == SyncOutcome.SuccessWithConflicts)
            {
                foreach (string f in new[] { StateFile, PlanFile, PartFiltersFile })
                {
                    try { if (File.Exists(f)) File.Delete(f); }
                    catch (Exception) { }
                }
                Engine.LogLine("First download finished.");
                lock (Gate)
                {
                    _view = new FirstCopyView();
                    _justFinished = true;
                    // Say how it was done, so the window can say it.
                    _finishedOnline = onlineFirst;
                }
            }
            else
            {
                // The state and plan files stay, so the next run carries on.
                SetActive(false);
            }
            return tidy;
        }

        /// <summary>
        /// Copies the folders down, one at a time. The part being copied is
        /// recorded as it starts, so a stop or a pause leaves a clear state:
        /// Done, Now or Waiting, and the plan file records which folders are
        /// down, so a restart skips them.
        ///
        /// Free space: a folder is only copied when this PC has room for what
        /// is still missing of it. When it does not, the copy stops before that
        /// folder and names it in the window and in the log with the figures.
        /// </summary>
        internal static SyncOutcome RunParts(List<FirstCopyPart> parts, string keepDir,
            StringBuilder all, Engine.ProgressHandler onProgress)
        {
            // Captured by the progress delegate of every part, so the smoothed speed runs across
            // the whole download.
            double speed = 0;
            lock (Gate)
            {
                _view.Active = true;
                _view.NoRoom = false;
            }
            foreach (FirstCopyPart part in parts)
            {
                if (part.State == PartState.Done) continue;
                // Checked before each part, never in the middle of one. The part not yet started
                // is shown as Waiting.
                if (Engine.StopRequested || Engine.UpdateStopRequested)
                {
                    StopForPause(part);
                    return SyncOutcome.Stopped;
                }

                // What this PC already has inside the folder counts as done;
                // only the rest needs room.
                long present = PresentBytes(part);
                // What is already here counts toward the part; only the rest needs room. Example:
                // a 500 MB part with 120 MB present needs 380 MB. If more is here than the drive
                // lists, need is 0 and the room check is skipped.
                long needBytes = Math.Max(0, part.Bytes - present);

                long free = FreeSpace();
                lock (Gate) { _view.FreeBytes = free; }
                if (needBytes > 0 && !HasRoom(needBytes, free))
                {
                    StopForRoom(part, needBytes, free);
                    return SyncOutcome.NoRoom;
                }
                lock (Gate)
                {
                    FirstCopyPart f = Find(part.Path);
                    // The part starts at what is already here, capped at its size.
                    if (f != null) { f.State = PartState.Now; f.Done = Math.Min(f.Bytes, present); }
                    Recount();
                }
                Engine.LogLine("First download: copying " + (part.Path.Length == 0 ? "the files at the top of the drive" : part.Path) +
                    " (" + DriveFolders.Size(part.Bytes) + ", " + DriveFolders.Size(needBytes) + " still to come).");
                FirstCopyPart current = part;
                long already = Math.Min(part.Bytes, present);

                Engine.ProgressHandler partProgress = delegate(SyncProgress rp)
                {
                    // rp.Bytes counts only what this copy carried, so it is capped at what was
                    // missing when the part started. Example: a 500 MB part with 120 MB present
                    // and rp.Bytes at 400 MB gives of = 380 MB and Done = 500 MB, never more than
                    // the part.
                    long of = Math.Max(0, Math.Min(rp.Bytes, Math.Max(0, current.Bytes - already)));
                    SyncProgress total;
                    lock (Gate)
                    {
                        FirstCopyPart f = Find(current.Path);
                        if (f != null) f.Done = already + of;
                        if (rp.Speed > 0)
                            speed = speed <= 0 ? rp.Speed : speed * 0.9 + rp.Speed * 0.1;
                        _view.Speed = speed;
                        Recount();
                        total = Overall();
                    }
                    // Called outside the lock, so a slow handler does not hold up Snapshot or the
                    // other lock holders.
                    if (onProgress != null) onProgress(total);
                };

                string filters = WritePartFilters(part);
                int code;
                string output;
                CopyPartFn test = CopyPartOverride;
                if (test != null)
                {
                    code = test(part, filters, keepDir, out output, partProgress);
                }
                else
                {
                    code = Engine.CopyDownPart(filters, keepDir, out output, partProgress);
                }
                if (all != null) all.Append(output);

                if (code != 0)
                {
                    // Exit codes -4 and -5 are handled like a stop request: the part stays Waiting
                    // for the next run.
                    if (code == -4 || code == -5)
                    {
                        StopForPause(part);
                        return SyncOutcome.Stopped;
                    }
                    if (code == -3 || Engine.DiskFull(output))
                    {
                        // Need is worked out again because the cut-short copy may already have
                        // brought part of the folder down.
                        StopForRoom(part, Math.Max(0, part.Bytes - PresentBytes(part)), FreeSpace());
                        return SyncOutcome.NoRoom;
                    }
                    SyncOutcome oc = Engine.ClassifyRun(code, output);
                    // These outcomes leave the part Waiting and the plan file unchanged, so the
                    // next run copies this part again.
                    if (code == -2 || code == -1 ||
                        oc == SyncOutcome.Offline || oc == SyncOutcome.AuthFailed)
                    {
                        // Cannot finish here: the part that was cut short is
                        // tried again on the next run.
                        lock (Gate)
                        {
                            FirstCopyPart f = Find(part.Path);
                            if (f != null) f.State = PartState.Waiting;
                            _view.Active = false;
                            Recount();
                        }
                        return oc;
                    }
                    // Any other failure still marks the part done below, so the run moves on; what
                    // is missing is left for the tidy-up sync.
                    Engine.LogLine("First download: some files in " +
                        (part.Path.Length == 0 ? "the top of the drive" : part.Path) +
                        " did not come down yet; they are tried again when the sync records are built.");
                }

                // The list entry and the view's copy are separate objects, so both are marked
                // done. The list entry is what WritePlan saves.
                part.State = PartState.Done;
                part.Done = part.Bytes;
                lock (Gate)
                {
                    FirstCopyPart f = Find(part.Path);
                    if (f != null) { f.State = PartState.Done; f.Done = f.Bytes; }
                    Recount();
                }
                // Written after every finished part, so a restart skips it. The start time is read
                // back so it stays the one from the first run.
                WritePlan(parts, PlanStartedUtc());
            }
            return SyncOutcome.Success;
        }

        /// <summary>
        /// The drive's files as the parts the first download copies one at a
        /// time: grouped by their top-level folder (or, for the "Shared with
        /// me" folder, by the folder two levels underneath it,
        /// SharedRoot/owner/folder). Files at the top of the drive are one
        /// part of their own.
        ///
        /// Order: the top files first, then the drive's own folders, then the
        /// "Shared with me" folders, each by bytes, then by name, then by path,
        /// so the order is the same on every PC. Anything already done (the
        /// plan file) stays marked so and is not copied again.
        /// </summary>
        internal static List<FirstCopyPart> MakePlan(Dictionary<string, string> drive, string sharedRoot,
            List<FirstCopyPart> saved)
        {
            // Paths differing only in case fall into one part.
            var map = new Dictionary<string, FirstCopyPart>(StringComparer.OrdinalIgnoreCase);
            if (sharedRoot == null) sharedRoot = "";
            foreach (var e in drive ?? new Dictionary<string, string>())
            {
                // Slashes at either end are dropped; an empty key adds nothing.
                string rel = (e.Key ?? "").Trim('/');
                if (rel.Length == 0) continue;
                string[] seg = rel.Split('/');
                bool shared = false;
                string path;
                if (seg.Length == 1) path = "";
                else if (sharedRoot.Length > 0 && string.Equals(seg[0], sharedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // SharedRoot/<owner>/<folder>/... : group by the folder.
                    if (seg.Length < 4) continue; // the shared-with-me folder's own files
                    path = seg[0] + "/" + seg[1] + "/" + seg[2];
                    shared = true;
                }
                else path = seg[0];

                FirstCopyPart part;
                if (!map.TryGetValue(path, out part))
                {
                    part = new FirstCopyPart();
                    part.Path = path;
                    part.Shared = shared;
                    if (path.Length == 0) part.Name = "Files at the top of your drive";
                    else if (shared) { part.Name = seg[2]; part.Where = seg[1]; }
                    else part.Name = seg[0];
                    map[path] = part;
                }
                part.Bytes += SizeOf(e.Value);
                part.Files++;
            }
            var top = new List<FirstCopyPart>();    // the files at the top of the drive
            var own = new List<FirstCopyPart>();    // the drive's own folders
            var shared2 = new List<FirstCopyPart>(); // the drive's "Shared with me" root's folders
            foreach (FirstCopyPart p in map.Values)
            {
                if (p.Path.Length == 0) top.Add(p);
                else if (p.Shared) shared2.Add(p);
                else own.Add(p);
            }
            // Ties on size are broken by name, then by path, so the order does not depend on
            // dictionary order and is the same on every PC.
            Comparison<FirstCopyPart> bySize = delegate(FirstCopyPart a, FirstCopyPart b)
            {
                int c = a.Bytes.CompareTo(b.Bytes);
                if (c != 0) return c;
                c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
            };
            own.Sort(bySize);
            shared2.Sort(bySize);
            var parts = new List<FirstCopyPart>();
            // The top list holds at most one part, since all top files share the empty path.
            parts.AddRange(top);
            parts.AddRange(own);
            parts.AddRange(shared2);
            // Two shared folders with the same name keep the folder they were
            // listed under shown.
            var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (FirstCopyPart p in parts)
            {
                int count;
                names.TryGetValue(p.Name, out count);
                names[p.Name] = count + 1;
            }
            foreach (FirstCopyPart p in parts)
                if (p.Shared && names[p.Name] > 1 && p.Where.Length > 0) p.Name = p.Name + " · " + p.Where;

            // Remember what was already carried: a part with the same path
            // that the saved plan marks done stays done.
            if (saved != null)
            {
                // Done marks match by path, case-insensitively. A saved part the drive no longer
                // has drops out, and a folder new on the drive is not taken as done.
                var doneNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FirstCopyPart s in saved)
                    if (s.State == PartState.Done) doneNames.Add(s.Path);
                foreach (FirstCopyPart p in parts)
                    if (doneNames.Contains(p.Path)) { p.State = PartState.Done; p.Done = p.Bytes; }
            }
            return parts;
        }

        private static long SizeOf(string value)
        {
            // The value is the size, optionally followed by a tab and more. NumberStyles.None
            // rejects signs and spaces, and anything unreadable counts as 0.
            if (string.IsNullOrEmpty(value)) return 0;
            int t = value.IndexOf('\t');
            string v = t >= 0 ? value.Substring(0, t) : value;
            long n;
            return long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private static long TotalOf(List<FirstCopyPart> parts)
        {
            long t = 0;
            foreach (FirstCopyPart p in parts) t += p.Bytes;
            return t;
        }

        /// <summary>
        /// The filter rules that copy one part and nothing else: include the
        /// part's folder and everything under it; exclude the rest.
        /// </summary>
        internal static List<string> PartRules(FirstCopyPart part)
        {
            var lines = new List<string>();
            lines.Add("# v2.9.8 first copy: only " + (part.Path.Length == 0 ? "the files at the top of the drive" : part.Path));
            if (part.Path.Length == 0) lines.Add("+ /*");
            else lines.Add("+ /" + Engine.EscapeForFilterPublic(part.Path) + "/**");
            // Placed last, so it excludes whatever the include line above did not take.
            lines.Add("- **");
            return lines;
        }

        /// <summary>
        /// Writes the filter list one copy uses for its part: the saved daily
        /// filters (so the skip rules still apply) with the part's rules added
        /// at the end.
        /// </summary>
        private static string WritePartFilters(FirstCopyPart part)
        {
            var lines = new List<string>();
            try
            {
                // If the daily filters cannot be written or read, the part's rules are still
                // written on their own.
                if (!File.Exists(AppPaths.FiltersFile)) Engine.WriteFiltersFile();
                if (File.Exists(AppPaths.FiltersFile))
                    lines.AddRange(File.ReadAllLines(AppPaths.FiltersFile));
            }
            catch (Exception) { }
            // The part's rules come after the daily filters so the skip rules still apply to the
            // part.
            lines.Add("");
            lines.AddRange(PartRules(part));
            try { File.WriteAllLines(PartFiltersFile, lines.ToArray(), new UTF8Encoding(false)); }
            catch (Exception) { }
            return PartFiltersFile;
        }

        /// <summary>
        /// Whether this PC has room for one more part. <see cref="Room"/> holds
        /// the figures and the wording.
        /// </summary>
        internal static bool HasRoom(long need, long free) { return Room.Fits(need, free); }

        private static long FreeSpace()
        {
            return Room.Free();
        }

        private static string DiskLabel()
        {
            return Room.DiskLabel();
        }

        /// <summary>
        /// The message and the window state for a part that is cut short: it
        /// stays listed as not done and waiting, so the next run finishes it.
        /// </summary>
        private static void StopForPause(FirstCopyPart part)
        {
            Engine.LogLine("First download: paused at " + (part.Path.Length == 0 ? "the files at the top of the drive" : part.Path) +
                ". It carries on from there when syncing is resumed.");
            lock (Gate)
            {
                FirstCopyPart f = Find(part.Path);
                if (f != null) f.State = PartState.Waiting;
                _view.Active = false;
                Recount();
            }
        }

        /// <summary>
        /// What this PC already has inside one drive folder (junk files not
        /// counted): for the files at the top of the drive, the files directly
        /// in the sync folder; otherwise everything under the part's folder.
        /// </summary>
        private static long PresentBytes(FirstCopyPart part)
        {
            long bytes = 0;
            try
            {
                string root = Settings.SyncFolder.TrimEnd('\\', '/');
                if (part.Path.Length == 0)
                {
                    if (!Directory.Exists(root)) return 0;
                    foreach (string file in Directory.GetFiles(root))
                    {
                        string f = file;
                        if (IsJunk(Path.GetFileName(f))) continue;
                        try { bytes += new FileInfo(f).Length; }
                        catch (Exception) { }
                    }
                    return bytes;
                }
                // Drive paths use '/'; here they are turned into this PC's separator.
                string dir = Path.Combine(root, part.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir)) return 0;
                foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string f = file;
                    if (IsJunk(Path.GetFileName(f))) continue;
                    try { bytes += new FileInfo(f).Length; }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // A read error part way through returns what was counted so far. A lower figure only
            // raises the need, so it can only make the room check stricter.
            return bytes;
        }

        /// <summary>
        /// The message and the window state for a part the copy is stopped
        /// before for lack of room: named, with what it needs and this PC's
        /// free space on the named disk. The part stays listed as waiting and
        /// the finished folders stay shown meanwhile.
        /// </summary>
        private static void StopForRoom(FirstCopyPart part, long need, long free)
        {
            string drive = DiskLabel();
            Engine.LogLine("First download: stopped before " + (part.Path.Length == 0 ? "the files at the top of the drive" : part.Path) +
                ": it needs " + DriveFolders.Size(need) + " and " + DriveFolders.Size(Math.Max(0, free)) + " is free on " + drive +
                " (Teltalor keeps " + DriveFolders.Size(Room.Comfort()) + " free). It carries on once there is room.");
            lock (Gate)
            {
                FirstCopyPart f = Find(part.Path);
                if (f != null) f.State = PartState.Waiting;
                _view.Active = false;
                _view.NoRoom = true;
                _view.NoRoomName = part.Name;
                _view.NoRoomNeeded = need;
                _view.NoRoomFree = Math.Max(0, free);
                _view.FreeBytes = free;
                _view.DiskLabel = drive;
                Recount();
            }
        }

        /// <summary>
        /// Whether the next saved, not yet finished, not excluded part would
        /// again be stopped for room right now. When it would, the saved plan
        /// is shown and the part gets its stop report.
        /// </summary>
        internal static bool StillNoRoom(List<FirstCopyPart> saved)
        {
            string[] excluded = Settings.ExcludedFolders;
            foreach (FirstCopyPart p in saved)
            {
                if (p.State == PartState.Done) continue;
                // The top part is never treated as excluded.
                if (p.Path.Length > 0 && ChangeCheck.IsExcluded(p.Path, excluded)) continue;
                long need = Math.Max(0, p.Bytes - PresentBytes(p));
                long free = FreeSpace();
                if (need > 0 && !HasRoom(need, free))
                {
                    ShowPlan(saved);
                    StopForRoom(p, need, free);
                    return true;
                }
                // Only the first unfinished, not excluded part is checked. If it fits, the run
                // goes ahead and later parts get their own check in RunParts.
                return false;
            }
            return false;
        }

        internal static void ShowPlan(List<FirstCopyPart> parts)
        {
            lock (Gate)
            {
                _view.Planning = false;
                _view.Parts.Clear();
                foreach (FirstCopyPart p in parts) _view.Parts.Add(p.Copy());
                _view.DiskLabel = DiskLabel();
                // The drive's own side is empty when there are shared folders
                // but none of the drive's own parts holds anything.
                bool anyOwn = false, anyShared = false;
                foreach (FirstCopyPart p in parts)
                {
                    if (p.Shared) anyShared = true;
                    else if (p.Bytes > 0) anyOwn = true;
                }
                _view.OwnEmpty = anyShared && !anyOwn;
                Recount();
            }
        }

        /// <summary>
        /// Reads _view, so callers must hold Gate. Recount and Overall have the same rule.
        /// </summary>
        private static FirstCopyPart Find(string path)
        {
            foreach (FirstCopyPart p in _view.Parts)
                if (string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        private static void Recount()
        {
            long total = 0, done = 0;
            foreach (FirstCopyPart p in _view.Parts)
            {
                total += p.Bytes;
                // A done part counts in full. Any other part counts its Done, clamped between 0
                // and its size.
                done += p.State == PartState.Done ? p.Bytes : Math.Min(p.Bytes, Math.Max(0, p.Done));
            }
            _view.TotalBytes = total;
            _view.DoneBytes = done;
            // Seconds left = bytes left / speed, or -1 when there is no speed yet or nothing is
            // left. Example: 300 MB left at 10 MB/s gives 30 seconds.
            _view.EtaSeconds = _view.Speed > 0 && total > done ? (total - done) / _view.Speed : -1;
        }

        private static SyncProgress Overall()
        {
            return new SyncProgress
            {
                CurrentPhase = SyncProgress.Phase.Downloading,
                FirstCopy = true,
                Bytes = _view.DoneBytes,
                TotalBytes = _view.TotalBytes,
                Speed = _view.Speed,
                EtaSeconds = _view.EtaSeconds
            };
        }

        private static void SetActive(bool active)
        {
            lock (Gate) { _view.Active = active; }
        }

        private static DateTime PlanStartedUtc()
        {
            try
            {
                if (!File.Exists(PlanFile)) return DateTime.MinValue;
                foreach (string line in File.ReadAllLines(PlanFile, Encoding.UTF8))
                {
                    // "# started " is ten characters, hence Substring(10). The stamp is written
                    // with "o", and these styles read it back as UTC.
                    if (!line.StartsWith("# started ")) continue;
                    DateTime d;
                    if (DateTime.TryParse(line.Substring(10).Trim(), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                        return d;
                }
            }
            catch (Exception) { }
            return DateTime.MinValue;
        }

        internal static void WritePlan(List<FirstCopyPart> parts, DateTime startedUtc)
        {
            try
            {
                if (startedUtc == DateTime.MinValue) startedUtc = DateTime.UtcNow;
                var lines = new List<string>();
                lines.Add("# Teltalor first download: the folders in the order they come down. Removed when it finishes.");
                lines.Add("# started " + startedUtc.ToString("o", CultureInfo.InvariantCulture));
                foreach (FirstCopyPart p in parts)
                {
                    // Field order is done flag, bytes, files, shared flag, name, where, path. The
                    // path goes last and unaltered, while name and where lose their tabs and line
                    // breaks, so each line splits back into exactly seven fields.
                    lines.Add((p.State == PartState.Done ? "1" : "0") + "\t" + p.Bytes.ToString(CultureInfo.InvariantCulture) +
                        "\t" + p.Files.ToString(CultureInfo.InvariantCulture) + "\t" + (p.Shared ? "1" : "0") +
                        "\t" + Clean(p.Name) + "\t" + Clean(p.Where) + "\t" + p.Path);
                }
                File.WriteAllLines(PlanFile, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        private static string Clean(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>The plan as written, or null when there is none to follow.</summary>
        internal static List<FirstCopyPart> ReadPlan()
        {
            try
            {
                if (!File.Exists(PlanFile)) return null;
                var parts = new List<FirstCopyPart>();
                foreach (string line in File.ReadAllLines(PlanFile, Encoding.UTF8))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    // At most seven fields, so a path holding a tab stays whole in the last field.
                    // A line with fewer fields is skipped rather than half read.
                    string[] f = line.Split(new[] { '\t' }, 7);
                    if (f.Length < 7) continue;
                    var p = new FirstCopyPart();
                    p.State = f[0] == "1" ? PartState.Done : PartState.Waiting;
                    long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out p.Bytes);
                    long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out p.Files);
                    p.Shared = f[3] == "1";
                    p.Name = f[4];
                    p.Where = f[5];
                    p.Path = f[6];
                    if (p.State == PartState.Done) p.Done = p.Bytes;
                    parts.Add(p);
                }
                return parts;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Set aside the copies of files the drive no longer has: a file that
        /// was deleted on the drive during the first copy would otherwise come
        /// back as a missing-half conflict and could be sent to the drive as a
        /// new file. Files on this PC that the drive no longer lists, and that
        /// match the drive's listing recorded when the download started (same
        /// path, size and date), are moved out of the sync folder into the
        /// copies folder instead. Files that changed since keep their place.
        /// </summary>
        private static void SetAsideDeletedOnDrive(HashSet<string> seen, string keepDir)
        {
            // Without a copies folder nothing is set aside.
            if (string.IsNullOrEmpty(keepDir)) return;
            try
            {
                Dictionary<string, string> cloud, sync;
                string err;
                // Listed afresh, so a file still on the drive now is never moved. If either
                // listing fails, nothing is moved.
                if (Engine.ListFiles("teltalor:", out cloud, out err) != 0) return;
                if (Engine.ListFiles(Settings.SyncFolder.TrimEnd('\\'), out sync, out err) != 0) return;
                string root = Settings.SyncFolder.TrimEnd('\\', '/');
                int moved = 0;
                foreach (KeyValuePair<string, string> e in sync)
                {
                    if (cloud.ContainsKey(e.Key)) continue;
                    // Only a file whose path, size and date match an entry recorded in the state
                    // file is moved. A file changed on this PC since then, or never listed on the
                    // drive, stays where it is.
                    if (!seen.Contains(e.Key + "\t" + e.Value)) continue;
                    string rel = e.Key.Replace('/', Path.DirectorySeparatorChar);
                    string src = Path.Combine(root, rel);
                    string dst = Path.Combine(keepDir, rel);
                    try
                    {
                        OnDemand.ReadyToLeave(src, false);
                        // The file may be gone by now; then nothing is moved.
                        if (!File.Exists(src)) continue;
                        string dir = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // A name already taken in the copies folder gets the local time appended,
                        // e.g. "a.txt.143005".
                        if (File.Exists(dst)) dst = dst + "." + DateTime.Now.ToString("HHmmss");
                        File.Move(src, dst);
                        moved++;
                    }
                    catch (Exception ex)
                    {
                        Engine.LogLine("First download: could not move aside " + e.Key + ": " + ex.Message);
                    }
                }
                if (moved > 0)
                {
                    Engine.LogLine("First download: " + moved + " file(s) deleted on the drive during the download were moved to " +
                        keepDir + " instead of being sent back.");
                    Engine.NoteKept(keepDir, "copies of files deleted on the drive");
                }
            }
            catch (Exception ex)
            {
                Engine.LogLine("First download: could not check for files deleted on the drive: " + ex.Message);
            }
        }

        private static HashSet<string> ReadState()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(StateFile))
                {
                    foreach (string line in File.ReadAllLines(StateFile, Encoding.UTF8))
                        if (line.Length > 0 && line[0] != '#') set.Add(line);
                }
            }
            catch (Exception) { }
            return set;
        }

        private static void WriteState(HashSet<string> set)
        {
            try
            {
                var lines = new List<string>();
                lines.Add("# Teltalor first download: the drive's files (path, size, date) when the download started. Removed when it finishes.");
                lines.AddRange(set);
                File.WriteAllLines(StateFile, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gate guards _view, _justFinished and _finishedOnline. The view is replaced whole or
        /// copied out only under it.
        /// </summary>
        private static readonly object Gate = new object();
        private static FirstCopyView _view = new FirstCopyView();
    }
}
