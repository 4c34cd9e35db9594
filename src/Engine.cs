using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Teltalor
{
    /// <summary>
    /// Runs the bundled rclone engine as a hidden child process.
    /// Every call redirects stdout/stderr, hides the console window and enforces a hard
    /// timeout that rclone's own flags cannot guarantee.
    /// </summary>
    internal static class Engine
    {
        public const string RemoteName = "teltalor";

        // Why a watched run was stopped. These come back as exit codes.
        public const int StoppedForRoom = -3;
        public const int StoppedByPerson = -4;
        public const int StoppedForUpdate = -5;
        public const string RoomStopLine = "Teltalor stopped the engine: this PC is nearly full";

        // Receives every engine line of a run that reports progress.
        public static volatile SyncActivity Observer;
        private static volatile bool _updateStop;

        /// <summary>
        /// Set by the person pausing. A run that watches the person stops when it sees this.
        /// </summary>
        private static volatile bool _stopRequested;

        /// <summary>
        /// Log lines that could not be appended yet because the log file was busy. Queued lines are written before any newer line. Bounded: once the queue reaches its cap, further lines are counted rather than kept.
        /// </summary>
        internal static int LogWaiting
        {
            get { lock (LogGate) return _logWaiting.Count; }
        }

        // Flags for work that only touches this PC.
        private const string LocalOnlyFlags = "--retries 1 --low-level-retries 1 ";

        /// <summary>
        /// How long a sync run may go without the engine printing anything before we treat it as stuck.
        /// </summary>
        public const int SyncStallMs = 30 * 60 * 1000;

        /// <summary>
        /// Ceiling on one sync run's total elapsed time.
        /// </summary>
        public const int SyncHardLimitMs = 24 * 3600 * 1000;

        /// <summary>
        /// rclone's exit code for "directory not found". Listing a folder that does not exist is the normal answer for a folder that was never made, not an offline condition.
        /// </summary>
        public const int FolderNotFound = 3;

        // How long a single listing may go quiet before it is stopped.
        public const int ListStallMs = 3 * 60 * 1000;

        // ------------------ chunked WebDAV (server v2.10.0) ------------------

        // One decision per run, cached. -1 = not decided yet. The setting can force
        // either answer; otherwise we probe once and remember the answer.
        private static int _davDecision = -1;

        public static bool UseDav()
        {
            if (_davDecision >= 0) return _davDecision == 1;

            string pref = Settings.DavMode;
            if (pref == "legacy") { _davDecision = 0; return false; }
            if (pref == "dav")    { _davDecision = 1; return true; }

            // "Auto". A confirmed answer is reused for ever, so a normal start makes
            // no extra request at all.
            if (Settings.DavConfirmed) { _davDecision = 1; return true; }
            // Before sign-in (the wizard obscures the password first) there is nothing to probe
            // with: legacy for that call only, decided once the login is there.
            if (string.IsNullOrEmpty(Settings.User) || string.IsNullOrEmpty(Settings.PassObscured)) return false;

            // Written before the probe, so a UseDav call made while the probe is still running,
            // including one reached through the password reveal that the probe starts, sees
            // "legacy" and never probes again.
            _davDecision = 0;
            // Only a 207 turns on chunked uploads; any other answer keeps the legacy route for
            // this run only.
            int probe = ProbeDav();
            if (probe == 1)
            {
                // Only a real 207 is kept for ever.
                Settings.DavConfirmed = true;
                // A failed save costs only one extra probe on the next start, so it must not stop
                // the decision.
                try { Settings.Save(); } catch (Exception) { }
                LogHelperSafe("Server supports chunked uploads - using " + DavUrl());
            }
            else
            {
                LogHelperSafe("Server has no chunked uploads yet - using "
                    + Settings.ServerUrl
                    + (probe == 0 ? "" : " (will ask again next start)"));
            }
            // 0 = they said no, 2 = nobody answered. Both are the legacy route for this run.
            _davDecision = probe == 1 ? 1 : 0;
            return _davDecision == 1;
        }

        /// <summary>
        /// The base URL of this customer's vault, with the trailing slash rclone's
        /// nextcloud vendor expects.
        /// </summary>
        public static string DavUrl()
        {
            // A null user becomes an empty path segment rather than an exception; the user name is
            // escaped because it forms one segment of the path.
            return Settings.WebBaseUrl + "/dav/files/" + Uri.EscapeDataString(Settings.User ?? "") + "/";
        }

        /// <summary>
        /// One small authenticated PROPFIND on this customer's vault.
        ///
        ///   1 - the server answers 207, so its chunked uploads are there
        ///   0 - the server answers 404, 405 or 501: no chunked uploads
        ///   2 - any other answer, or none at all: legacy for now, ask again next start
        /// </summary>
        private static int ProbeDav()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.User) || string.IsNullOrEmpty(Settings.PassObscured)) return 2;
                // RevealPassword starts the engine itself, and BuildStartInfo calls UseDav;
                // _davDecision is already 0 at this point, so that nested call returns at once
                // instead of probing again.
                string gw = RevealPassword(Settings.PassObscured);
                if (string.IsNullOrEmpty(gw)) return 2;

                // Turned on with OR so the protocols that are already enabled stay enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(DavUrl());
                req.Method = "PROPFIND";
                // Depth 0 asks only about the vault root, which keeps the probe to one small
                // answer.
                req.Headers["Depth"] = "0";
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                req.UserAgent = "Teltalor Pro Cloud Drive";
                req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings.User + ":" + gw));
                // A PROPFIND with no body still needs Content-Length 0.
                req.ContentLength = 0;

                // HttpWebRequest raises WebException for 4xx/5xx, so only 2xx and 3xx answers
                // reach this line; any of them other than 207 counts as unknown.
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == (System.Net.HttpStatusCode)207 ? 1 : 2;
            }
            catch (System.Net.WebException wex)
            {
                var er = wex.Response as System.Net.HttpWebResponse;
                if (er != null)
                {
                    int code = (int)er.StatusCode;
                    // The error response is closed so its connection goes back to the pool.
                    er.Close();
                    // Checked here as well because some stacks raise a 207 as an exception.
                    if (code == 207) return 1;
                    if (code == 404 || code == 405 || code == 501) return 0;
                }
                return 2;
            }
            catch (Exception) { return 2; }
        }

        /// <summary>
        /// Is the bundled engine present? Everything degrades gracefully without it.
        /// </summary>
        public static bool EngineExists()
        {
            return File.Exists(AppPaths.EngineExe);
        }

        /// <summary>
        /// Deletes a folder on this PC. When files on demand is in charge of the tree its own delete is used; otherwise a plain recursive delete.
        /// </summary>
        public static void DeleteFolderTree(string folder)
        {
            // Cf.DeleteTree is used while files on demand controls the tree; otherwise a plain
            // recursive delete.
            if (OnDemand.EngineMustFollow) Cf.DeleteTree(folder);
            else                           Directory.Delete(folder, true);
        }

        /// <summary>
        /// Build a hidden, redirected process for the engine.
        /// </summary>
        internal static ProcessStartInfo BuildStartInfo(string arguments)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = AppPaths.EngineExe;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // UTF-8 without a byte-order mark, so the first line read from the engine starts with
            // no stray BOM character.
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            // Relative paths the engine writes end up in the data folder, never in the current
            // folder of the tray app.
            psi.WorkingDirectory = AppPaths.DataDir;
            // Point rclone at our private config file, never at the user's own rclone.conf.
            psi.EnvironmentVariables["RCLONE_CONFIG"] = AppPaths.RcloneConfigFile;
            // Configure the "teltalor:" remote entirely through environment variables.
            psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_TYPE"] = "webdav";
            psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_USER"] = Settings.User;
            // Passed in its obscured form; rclone reveals it itself.
            psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_PASS"] = Settings.PassObscured;
            // Guarded so that a ClientId that cannot be read leaves the header out rather than
            // stopping the run.
            try { psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_HEADERS"] = "X-Teltalor-Client," + Settings.ClientId; }
            catch (Exception) { }

            // With chunked uploads the remote points at the per-user DAV URL with the nextcloud
            // vendor; otherwise at ServerUrl with the generic vendor.
            if (UseDav())
            {
                psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_URL"] = DavUrl();
                psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_VENDOR"] = "nextcloud";
                psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_NEXTCLOUD_CHUNK_SIZE"] = "100M";
            }
            else
            {
                psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_URL"] = Settings.ServerUrl;
                psi.EnvironmentVariables["RCLONE_CONFIG_TELTALOR_VENDOR"] = "other";
            }

            // Wire runs before EngineMustFollow is read, so the flag reflects the current
            // files-on-demand state.
            OnDemandHost.Wire();
            if (OnDemand.EngineMustFollow)
            {
                // Follow links to the real file in every operation. LinkCare adds the
                // rules for a folder that holds links; a folder that cannot be looked
                // at refuses the run rather than guessing.
                psi.EnvironmentVariables["RCLONE_COPY_LINKS"] = "true";
                string care = LinkCare(arguments);
                // Null means the folder could not be looked at; the run is refused rather than
                // started without the link rules.
                if (care == null)
                    throw new InvalidOperationException(
                        "the links in the Teltalor folder could not be looked up, so the engine was not started");
                // An empty string means no extra rules; the flags are appended to the end of the
                // arguments.
                if (care.Length > 0) psi.Arguments = arguments + care;
                // An ordinary two-way sync carries the record of each side over.
                if (IsOrdinarySync(arguments)) SyncRecords.CarryOver();
            }

            return psi;
        }

        /// <summary>
        /// An ordinary two-way sync: a bisync that is not the rebuild (--resync).
        /// </summary>
        internal static bool IsOrdinarySync(string arguments)
        {
            try
            {
                var a = SplitArguments(arguments);
                // A malformed argument line counts as "not ordinary" rather than throwing inside
                // BuildStartInfo.
                return a.Count > 0 && a[0] == "bisync" && !a.Contains("--resync");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The way rclone tells one word from two: a space ends a word unless a
        /// quote is open, and \" is a literal quote inside or out.
        /// </summary>
        internal static List<string> SplitArguments(string arguments)
        {
            var args = new List<string>();
            var cur = new StringBuilder();
            bool inQuotes = false;
            // Tracks whether a word has begun, so that "" still adds an empty argument. Example:
            // `a "" b` gives ["a", "", "b"].
            bool started = false;
            string line = arguments ?? "";
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // \" becomes a literal quote and does not open or close quoting. Example: `x\"y`
                // gives [x"y].
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                    started = true;
                }
                else if (c == '"') { inQuotes = !inQuotes; started = true; }
                else if (c == ' ' && !inQuotes)
                {
                    // Several spaces in a row add no empty words, because started and cur are both
                    // empty after the first one.
                    if (started || cur.Length > 0) args.Add(cur.ToString());
                    cur.Length = 0; started = false;
                }
                else cur.Append(c);
            }
            // The last word has no trailing space, so it is added here. An unclosed quote takes in
            // everything to the end of the line.
            if (started || cur.Length > 0) args.Add(cur.ToString());
            return args;
        }

        /// <summary>
        /// The local folder an argument list works on: any argument equal to the sync
        /// folder, or sitting under it. Null for a remote side, and for anything that
        /// does not touch the Teltalor folder at all.
        /// </summary>
        internal static string LocalFolderOf(string arguments, string syncFolder)
        {
            if (string.IsNullOrEmpty(syncFolder)) return null;
            // Slashes are normalised and the trailing separator removed so both sides can be
            // compared the same way. Example: "D:/Fen/" gives "D:\Fen".
            string root = syncFolder.Replace('/', '\\').TrimEnd('\\');
            // A root under two characters (empty or a single letter) could match far too much, so
            // nothing is returned.
            if (root.Length < 2) return null; // never act on drives, and never on the machine as a whole

            foreach (string raw in SplitArguments(arguments))
            {
                // Flags, and anything shorter than the root, cannot be the folder or a path under
                // it.
                if (raw.Length < root.Length || raw[0] == '-') continue;
                string tail = raw.TrimEnd('\\', '/');
                // The \\?\ long-path prefix is dropped before comparing, so "\\?\D:\Fen\a" is
                // matched as "D:\Fen\a".
                if (tail.StartsWith(@"\\?\", StringComparison.Ordinal)) tail = tail.Substring(4);
                string norm = tail.Replace('/', '\\');
                if (string.Equals(norm, root, StringComparison.OrdinalIgnoreCase))
                    return tail; // the folder itself, same form as it came in
                // A separator must follow the root, so "D:\Teltalor2" does not count as under
                // "D:\Fen".
                if (norm.Length > root.Length + 1
                    && norm[root.Length] == '\\'
                    && norm.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return tail;
            }
            return null;
        }

        /// <summary>
        /// What to add to the arguments, worked out from the Teltalor folder itself: the
        /// empty string for something it has nothing to say about, the flags from
        /// OnDemand.LinkFilterArgsFor for a local folder, or null when the folder
        /// cannot be looked at.
        /// </summary>
        internal static string LinkCare(string arguments)
        {
            try
            {
                // A copy from a finished list of files needs no link rules.
                if ((arguments ?? "").IndexOf("--files-from", StringComparison.Ordinal) >= 0)
                    return "";
                string folder = LocalFolderOf(arguments, Settings.SyncFolder);
                if (folder == null) return "";

                string local = folder;
                // A folder whose name on disk differs from the argument is looked up through
                // LocalNames using its path relative to the sync folder.
                if (!System.IO.Directory.Exists(local))
                {
                    var root = Settings.SyncFolder.TrimEnd('\\', '/');
                    local = folder.Length > root.Length + 1
                        ? LocalNames.DirOnThisPc(root, folder.Substring(root.Length + 1).Replace('\\', '/'))
                        : null;
                }
                // A missing folder adds no rules rather than refusing the run; only an exception
                // gives null.
                if (local == null || !System.IO.Directory.Exists(local)) return "";
                return OnDemand.LinkFilterArgsFor(local);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Quote a value for rclone's argument parser.
        /// </summary>
        public static string Quote(string s)
        {
            if (s == null) s = "";
            // Inner quotes are escaped to match SplitArguments. Example: a"b gives "a\"b"; null
            // gives "". Backslashes before a quote or the end are doubled, so a\ gives "a\\".
            return "\"" + Regex.Replace(s, "(\\\\+)(?=\"|\\z)", "$1$1").Replace("\"", "\\\"") + "\"";
        }

        public delegate void ProgressHandler(SyncProgress progress);

        public static int Run(string arguments, int timeoutMs, out string output)
        {
            return Run(arguments, timeoutMs, out output, null);
        }

        public static int Run(string arguments, int timeoutMs, out string output, ProgressHandler onProgress)
        {
            return Run(arguments, timeoutMs, 0, out output, onProgress);
        }

        public static int Run(string arguments, int timeoutMs, int stallMs, out string output, ProgressHandler onProgress)
        {
            return Run(arguments, timeoutMs, stallMs, out output, onProgress, true);
        }

        public static int Run(string arguments, int timeoutMs, int stallMs, out string output,
            ProgressHandler onProgress, bool logOutput)
        {
            return Run(arguments, timeoutMs, stallMs, out output, onProgress, logOutput, false, false);
        }

        public static void RequestUpdateStop() { _updateStop = true; }
        public static void ClearUpdateStop() { _updateStop = false; }
        public static bool UpdateStopRequested { get { return _updateStop; } }

        public static void RequestStop() { _stopRequested = true; }
        public static void ClearStop() { _stopRequested = false; }
        public static bool StopRequested { get { return _stopRequested; } }

        /// <summary>
        /// A run that also watches free room on this PC and, when asked, the person's pause.
        /// </summary>
        public static int RunWatched(string arguments, int timeoutMs, int stallMs, out string output,
            ProgressHandler onProgress, bool watchPerson)
        {
            return Run(arguments, timeoutMs, stallMs, out output, onProgress, true, true, watchPerson);
        }

        /// <summary>
        /// Run the engine and wait for it. With stallMs above zero the run is stopped when
        /// it prints nothing new for that long; otherwise only the timeout applies. A run
        /// stopped for room, for the person or for an update returns its own exit code.
        /// </summary>
        public static int Run(string arguments, int timeoutMs, int stallMs, out string output,
            ProgressHandler onProgress, bool logOutput, bool watchRoom, bool watchPerson)
        {
            var sb = new StringBuilder();
            var gate = new object();
            output = "";
            var progress = new SyncProgress();
            TrimLogIfHuge();
            // The arguments are logged after Redact, so obscure/reveal never write their value.
            AppendLog("--- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  rclone " + Redact(arguments));
            // A one-element array so the output callback and the polling loop share one mutable
            // timestamp under gate.
            var lastActivity = new long[] { DateTime.UtcNow.Ticks };
            // Last value seen for each stats counter in this run, so a repeated value does not
            // count as progress.
            var counters = new Dictionary<string, string>();

            DataReceivedEventHandler onLine = (sender, e) =>
            {
                // Null Data marks the end of a stream and is not a line.
                if (e.Data == null) return;
                lock (gate)
                {
                    sb.AppendLine(e.Data);
                    // Updated under gate together with sb, because the polling thread reads
                    // lastActivity under the same lock.
                    if (IsActivity(e.Data, counters)) lastActivity[0] = DateTime.UtcNow.Ticks;
                }
                if (logOutput) AppendLog(e.Data);
                if (onProgress == null) return;
                // The progress reader and the observer both read the line with colour codes removed.
                string clean = AnsiCodes.Replace(e.Data, "");
                if (ParseProgressLine(clean, progress)) onProgress(progress);
                SyncActivity observer = Observer;
                // The observer is read once into a local because it is volatile and can be set to
                // null between the check and the call. It is fed only for runs that report
                // progress, with colour codes removed.
                if (observer != null) observer.Feed(clean);
            };

            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = BuildStartInfo(arguments);
                    process.OutputDataReceived += onLine;
                    process.ErrorDataReceived += onLine;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    DateTime started = DateTime.UtcNow;
                    string stopReason = null;
                    int stopCode = -2;
                    bool watching = watchRoom || watchPerson;
                    // The free space at the start and the amount to keep free are read once and
                    // passed to every room check in this run.
                    long freeAtStart = watchRoom ? Room.Free() : -1;
                    long keepFree = watchRoom ? Room.Stop() : 0;
                    long runMark = watchRoom ? Room.RunStarting(freeAtStart, keepFree) : 0;
                    // A 2-second poll when watching, 15 s for stall checks, otherwise the timeout;
                    // then capped at 2 s either way. Example: timeoutMs 30000 with no stall and no
                    // watch still polls every 2000 ms.
                    int pollMs = watching ? 2000 : stallMs > 0 ? 15000 : timeoutMs;
                    pollMs = Math.Min(pollMs, 2000);

                    while (!process.WaitForExit(pollMs))
                    {
                        // An update stop is checked on every run, even ones that do not watch the
                        // person, and comes before the other checks.
                        if (_updateStop)
                        {
                            stopReason = "a new version of Teltalor is ready to install";
                            stopCode = StoppedForUpdate;
                            break;
                        }
                        if (watchPerson && _stopRequested)
                        {
                            stopReason = "paused by the person";
                            stopCode = StoppedByPerson;
                            break;
                        }
                        if (watchRoom)
                        {
                            long free = Room.Free();
                            if (Room.ShouldStopEngine(freeAtStart, free, keepFree, runMark))
                            {
                                stopReason = "this PC is nearly full (" + Room.FreeWords(free)
                                    + "; Teltalor keeps " + DriveFolders.Size(keepFree) + " free)";
                                stopCode = StoppedForRoom;
                                break;
                            }
                        }
                        // Without a stall limit only total time counts. Such runs carry no stop
                        // code, so they return -2.
                        if (stallMs <= 0)
                        {
                            if ((DateTime.UtcNow - started).TotalMilliseconds >= timeoutMs)
                            {
                                stopReason = "time limit reached";
                                break;
                            }
                        }
                        else
                        {
                            long quietTicks;
                            lock (gate) quietTicks = DateTime.UtcNow.Ticks - lastActivity[0];
                            // Ticks are 100 ns, so dividing by 10000 gives milliseconds. Example:
                            // 30 quiet minutes are 18,000,000,000 ticks, which is 1,800,000 ms.
                            if (quietTicks / 10000 > stallMs)
                            {
                                // Whole minutes only: a 90 s stall limit reads "1 minutes".
                                stopReason = "no progress for " + (stallMs / 60000) + " minutes";
                                break;
                            }
                            if ((DateTime.UtcNow - started).TotalMilliseconds > timeoutMs)
                            {
                                // Whole hours only: a timeout under an hour reads "0 hours".
                                stopReason = "still running after " + (timeoutMs / 3600000) + " hours";
                                break;
                            }
                        }
                    }

                    if (stopReason != null)
                    {
                        AppendLog("--- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  stopped the engine: " + stopReason);
                        int pid = -1;
                        // The Id is read before Kill, since it may not be readable once the
                        // process has exited.
                        try { pid = process.Id; } catch (Exception) { }
                        try { process.Kill(); } catch (Exception) { }
                        // The lock and the part files are cleaned only when the engine really
                        // exited within 10 s, so they are never touched while it could still be
                        // writing them.
                        bool exited = process.WaitForExit(10000);
                        if (exited && pid > 0) ReleaseLockOf(pid);
                        if (exited && (watchRoom || stopCode == StoppedForUpdate)) RemovePartFiles(started);
                        if (watchRoom) Room.RunEnded(freeAtStart, Room.Free(), keepFree);
                        lock (gate)
                        {
                            // This fixed line is added to the output for a room stop so callers
                            // can spot it in the text.
                            if (stopCode == StoppedForRoom) sb.AppendLine(RoomStopLine + ".");
                            output = sb.ToString();
                        }
                        return stopCode;
                    }

                    // The wait with no argument also waits for the redirected streams to drain, so
                    // sb holds every line before it is read.
                    process.WaitForExit();
                    if (watchRoom) Room.RunEnded(freeAtStart, Room.Free(), keepFree);
                    lock (gate) output = sb.ToString();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    // Also reached when BuildStartInfo throws, for example because of the link
                    // refusal; the reason goes into the output, and the return is -1.
                    sb.AppendLine("Failed to start engine: " + ex.Message);
                    output = sb.ToString();
                }
                return -1;
            }
        }

        /// <summary>
        /// Does this engine line show the run moving? A log line with text does; a stats
        /// counter does only when its value changed since it was last seen.
        /// </summary>
        private static bool IsActivity(string raw, Dictionary<string, string> counters)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            string line = AnsiCodes.Replace(raw, "").TrimEnd();
            if (line.Trim().Length == 0) return false;

            Match logLine = RcloneLogLine.Match(line);
            // A dated rclone log line counts as activity only when it has a message after the
            // level.
            if (logLine.Success) return logLine.Groups[2].Value.Trim().Length > 0;

            Match counter = CounterLine.Match(line);
            if (counter.Success)
            {
                string rest = counter.Groups[2].Value;
                int comma = rest.IndexOf(',');
                // The value is the text before the first comma. Example: "Transferred: 1.5 GiB / 3
                // GiB, 50%" gives "1.5 GiB / 3 GiB".
                string value = (comma >= 0 ? rest.Substring(0, comma) : rest).Trim();
                Match listed = Regex.Match(rest, @"Listed\s+(\d+)");
                // The listed count is added so a changing "Listed N" counts as progress even when
                // the first field does not change.
                if (listed.Success) value = value + " listed " + listed.Groups[1].Value;
                string key = counter.Groups[1].Value
                    + (Regex.IsMatch(value, @"\d\s*[KMGTP]?i?B\b") ? ":bytes" : ":count");
                string previous;
                if (counters.TryGetValue(key, out previous) && previous == value) return false;
                counters[key] = value;
                return true;
            }

            // Any other non-empty line counts, except the stats lines that rclone prints every
            // second.
            return !StatsNoise.IsMatch(line);
        }

        /// <summary>
        /// Obscure a password the way rclone stores it. The command line is redacted in the log.
        /// </summary>
        public static string ObscurePassword(string plain, out bool ok)
        {
            string output;
            // logOutput is false, so the engine's answer, which holds the secret, never goes into
            // the log.
            int code = Run("obscure -- " + Quote(plain), 30000, 0, out output, null, false);
            // A zero exit with empty output also counts as failure, so an empty string is never
            // stored as a password.
            ok = code == 0 && output.Trim().Length > 0;
            if (!ok) return "";
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[0].Trim() : "";
        }

        public static string RevealPassword(string obscured)
        {
            if (string.IsNullOrEmpty(obscured)) return "";
            string output;
            // Also unlogged, because the output is the plain password.
            int code = Run("reveal -- " + Quote(obscured), 30000, 0, out output, null, false);
            if (code != 0) return "";
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[0].Trim() : "";
        }

        /// <summary>
        /// Move one file's bytes up to the cloud. When files on demand is in charge, an
        /// online-only file is left alone and a link to a file kept elsewhere is refused.
        /// </summary>
        public static bool PushSingleFile(string localFullPath, string relativePath, out string output)
        {
            string remote = "teltalor:" + relativePath.Replace('\\', '/');

            OnDemandHost.Wire();
            if (OnDemand.EngineMustFollow)
            {
                // An online-only file is reported as done without being uploaded, so the file is
                // not pulled down to this PC.
                if (OnDemand.IsOnlineOnly(localFullPath))
                {
                    output = "";
                    return true;
                }
                if (Cf.IsRealLink(localFullPath))
                {
                    output = "ERROR : " + relativePath + ": this is a link to a file kept somewhere else, so it was not uploaded";
                    return false;
                }
            }

            // Talk to the remote directly, not through the bisync workdir. copyto writes
            // exactly the bytes of the named file, to the named path.
            int code = Run("copyto " + Quote(localFullPath) + " " + Quote(remote),
                timeoutMs: 10 * 60 * 1000, output: out output);
            return code == 0;
        }

        /// <summary>
        /// Cheap reachability check against the remote. Returns true when the account
        /// is authenticated and the endpoint answers.
        /// </summary>
        public static bool TestConnection(out string detail)
        {
            int code = Run("lsd teltalor: --max-depth 1", 60 * 1000, out detail);
            return code == 0;
        }

        public static string EscapeForFilterPublic(string path)
        {
            return EscapeForFilter(path);
        }

        /// <summary>
        /// Escape rclone's filter pattern characters in a FOLDER NAME ONLY. Folder names may contain [ ] { } * ? - fine on a normal drive but filter-pattern characters to rclone, so an unescaped name matches nothing. This escaping must NEVER be applied to a whole path.
        /// </summary>
        private static string EscapeForFilter(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var sb = new StringBuilder(path.Length + 8);
            foreach (char c in path)
            {
                // The backslash is escaped too, since rclone's filter patterns treat it as the
                // escape character. Example: "a[1]" gives "a\[1\]".
                if (c == '*' || c == '?' || c == '[' || c == ']' || c == '{' || c == '}' || c == '\\')
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A folder's path in the form the filters read: forward slashes, no empty segments.</summary>
        public static string ExclusionPath(string folder)
        {
            if (folder == null) return "";

            var parts = folder.Replace('\\', '/').Split('/');
            var kept = new System.Collections.Generic.List<string>();
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length == 0) continue;
                // A "." or ".." anywhere makes the whole path empty, and callers treat empty as
                // "no rule". Example: "a/../b" gives "".
                if (t == "." || t == "..") return ""; // a path that walks out of the account has no rule
                // The untrimmed segment is kept so leading or trailing spaces in real folder names
                // survive; only blank segments are dropped.
                kept.Add(p);
            }
            return string.Join("/", kept.ToArray());
        }

        // The core built-in exclusions (rclone filter patterns); OdNames.Skipped reads the same list.
        internal static readonly string[] NeverSynced = { "~$*", "*.tmp", ".~lock.*", "*.crdownload", "desktop.ini", "Thumbs.db", ".DS_Store" };

        /// <summary>
        /// Write the filter file rclone uses. Kept as a real method so it can be
        /// regenerated whenever the set of folders changes.
        /// </summary>
        public static void WriteFiltersFile()
        {
            try
            {
                var lines = new System.Collections.Generic.List<string>();

                if (System.IO.File.Exists(AppPaths.FiltersBaseFile))
                {
                    lines.AddRange(System.IO.File.ReadAllLines(AppPaths.FiltersBaseFile));
                }
                else
                {
                    // No base file shipped: fall back to the core built-in exclusions.
                    lines.Add("# Teltalor Pro Cloud Drive - files that never sync");
                    foreach (string rule in NeverSynced) lines.Add("- " + rule);
                }

                // One exclusion per folder the person has unticked.
                var excluded = Settings.ExcludedFolders;
                if (excluded.Length > 0)
                {
                    lines.Add("");
                    lines.Add("# Folders you chose not to sync (Settings > Choose folders)");
                    foreach (var folder in excluded)
                    {
                        var path = ExclusionPath(folder);
                        if (path.Length == 0) continue; // no account to match it in
                        lines.Add("- /" + EscapeForFilter(path) + "/**");
                    }
                }

                // The file is replaced whole each time, so folders that were ticked again lose
                // their rules.
                System.IO.File.WriteAllLines(AppPaths.FiltersFile, lines.ToArray());
            }
            catch (Exception ex)
            {
                LogHelperSafe("Could not write filters file: " + ex.Message);
            }
        }

        /// <summary>
        /// Public wrapper that routes through the core logger.
        /// </summary>
        public static void LogLine(string message)
        {
            LogHelperSafe(message);
        }

        private static void LogHelperSafe(string message)
        {
            WriteLogText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message
                + Environment.NewLine);
        }

        /// <summary>
        /// Append text to the sync log in ONE piece under <see cref="LogGate"/>. Queued lines go first, so an older line can never land after a newer one. See <see cref="LogWaiting"/>.
        /// </summary>
        internal static void WriteLogText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (LogGate)
            {
                try
                {
                    // The fast path is taken only when nothing is waiting; otherwise the new text
                    // would land ahead of older lines.
                    if (_logWaiting.Count == 0 && _logLost == 0)
                    {
                        System.IO.File.AppendAllText(AppPaths.SyncLogFile, text);
                        return;
                    }
                    var batch = new StringBuilder();
                    if (_logLost > 0)
                        batch.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                            + " (" + _logLost + " lines before this could not be written: the log was open in another program for too long.)" + Environment.NewLine);
                    foreach (string line in _logWaiting) batch.Append(line);
                    batch.Append(text);
                    // The notice, the waiting lines and the new text go in one append, so a
                    // partial failure leaves them all waiting together.
                    System.IO.File.AppendAllText(AppPaths.SyncLogFile, batch.ToString());
                    _logWaiting.Clear();
                    _logLost = 0;
                }
                catch (Exception)
                {
                    // If the write fails, the text joins the queue up to LogWaitingMost entries;
                    // after that only a count is kept, so memory stays bounded.
                    if (_logWaiting.Count < LogWaitingMost) _logWaiting.Add(text);
                    else _logLost++;
                }
            }
        }

        internal const int LogWaitingMost = 2000;
        private static readonly List<string> _logWaiting = new List<string>();
        /// <summary>
        /// Lines dropped because the waiting queue was full; written as a notice at the head of the next batch that gets through.
        /// </summary>
        private static int _logLost;

        /// <summary>
        /// Remove a LOCAL folder the person has unticked in "Choose folders". The cloud copy is NOT touched here - unticking a folder only stops it syncing to this machine. This only removes what is already on this PC, and only inside the Teltalor folder.
        /// </summary>
        public static bool RemoveLocalFolder(string folderName, out string error)
        {
            error = null;
            try
            {
                string root = Settings.SyncFolder.TrimEnd('\\');
                // The same normalisation as the filter rules, so ".." or an empty name is refused
                // before any path is built.
                string rel = ExclusionPath(folderName); // same normalisation as the filters file
                if (rel.Length == 0) { error = "Refused to remove '" + folderName + "'."; return false; }

                string path = System.IO.Path.Combine(root, rel.Replace('/', '\\'));
                // Hard safety: only ever act strictly inside the configured sync folder.
                string full = System.IO.Path.GetFullPath(path);
                // A trailing separator is added so "D:\Fen2" does not pass as inside "D:\Fen"; the
                // root itself also fails, because full then has no trailing slash.
                string rootFull = System.IO.Path.GetFullPath(root).TrimEnd('\\') + "\\";
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Refused to remove a folder outside your Teltalor folder.";
                    return false;
                }
                // A folder that is already gone counts as success.
                if (!System.IO.Directory.Exists(full)) return true; // already absent

                // Strip read-only attributes first so deletion does not fail on read-only files.
                try
                {
                    var di = new System.IO.DirectoryInfo(full);
                    // Attribute changes are best effort; a failure here still lets the delete run.
                    di.Attributes = System.IO.FileAttributes.Normal;
                    foreach (var fi in di.GetFiles("*", System.IO.SearchOption.AllDirectories))
                    {
                        try { fi.Attributes = System.IO.FileAttributes.Normal; }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }

                DeleteFolderTree(full);
                LogHelperSafe("Removed local folder (unticked in Choose folders): " + folderName);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not remove '" + folderName + "': " + ex.Message;
                LogHelperSafe(error);
                return false;
            }
        }

        /// <summary>How much the drive holds, in bytes, as rclone's size reports it; -1 when it cannot be read.</summary>
        public static long GetRemoteSizeBytes()
        {
            try
            {
                string output;
                int code = Run("size teltalor: --json", 120 * 1000, out output);
                if (code != 0 || string.IsNullOrEmpty(output)) return -1;
                // The first "bytes" field in the JSON is read; a missing or overflowing value
                // gives -1.
                Match m = Regex.Match(output, "\"bytes\"\\s*:\\s*(\\d+)");
                if (!m.Success) return -1;
                long bytes;
                return long.TryParse(m.Groups[1].Value, out bytes) ? bytes : -1;
            }
            catch (Exception) { return -1; }
        }

        public static string HumanSize(long bytes)
        {
            if (bytes < 0) return "an unknown amount";
            string[] u = { "bytes", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides until the value is under 1024 or the unit is TB. Example: 1536 gives "1.5
            // KB"; 1023 gives "1023 bytes".
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? ((long)v).ToString() : v.ToString("0.#")) + " " + u[i];
        }

        /// <summary>
        /// List the top-level folders the Teltalor drive has, by asking rclone for the
        /// folders one level down the remote root. Returns folder names as rclone reports
        /// them (e.g. "Documents"). Used by the Choose folders dialog so the list is
        /// genuinely what is on the drive rather than whatever folders happen to exist on
        /// disk. Error is set when the engine could not list the drive.
        /// </summary>
        public static System.Collections.Generic.List<string> ListRemoteTopLevelFolders(out string error)
        {
            var folders = new System.Collections.Generic.List<string>();
            error = null;

            string output;
            // "teltalor:" with --max-depth 1 prints only the top-level entries on the root.
            int code = Run("lsd teltalor: --max-depth 1", timeoutMs: 120 * 1000, output: out output);
            if (code != 0)
            {
                error = "Could not read your folders. Check you are online and signed in.";
                return folders;
            }

            var lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // rclone's `lsd` prints lines like:
            //   -1 2025-12-02 17:02:07        -1 Documents
            foreach (var line in lines)
            {
                // Takes everything after the fourth field, so folder names with spaces stay whole.
                var nameMatch = Regex.Match(line, @"^\s*-?\d+\s+\S+\s+\S+\s+-?\d+\s+(.+)$");
                if (!nameMatch.Success) continue;
                var name = nameMatch.Groups[1].Value.Trim();
                if (name.Length > 0) folders.Add(name);
            }
            return folders;
        }

        // ------------------------------------------------------------------
        // Quota / progress parsing (v2.9.4)
        // ------------------------------------------------------------------

        /// <summary>
        /// Pull useful file/byte progress out of rclone's stats lines. rclone is started
        /// with --stats 1s, so it prints a block every second; we read a few fields from
        /// it and stash them on the SyncProgress.
        /// </summary>
        private static bool ParseProgressLine(string line, SyncProgress p)
        {
            if (string.IsNullOrEmpty(line)) return false;

            try
            {
                // Which way the transfer is going, so the panel can say "Downloading"
                // or "Uploading" rather than a bare percentage. It is the side after "to"
                // ("to Path1", "to - Path1"); a line's leading "- Path1" only says where a
                // change was seen.
                if (Regex.IsMatch(line, @"to\s+(-\s*)?Path1", RegexOptions.IgnoreCase))
                {
                    p.CurrentPhase = SyncProgress.Phase.Downloading;
                    return true;
                }
                if (Regex.IsMatch(line, @"to\s+(-\s*)?Path2", RegexOptions.IgnoreCase))
                {
                    p.CurrentPhase = SyncProgress.Phase.Uploading;
                    return true;
                }
                if (line.IndexOf("Updating listings", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("Validating listings", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    p.CurrentPhase = SyncProgress.Phase.Finishing;
                    return true;
                }

                // Transferred:   1.536 GiB / 1.536 GiB, 100%, 61.309 MiB/s, ETA 0s
                var bytesMatch = Regex.Match(line,
                    @"Transferred:\s+([\d.]+)\s*([KMGTP]?i?B)\s*/\s*([\d.]+)\s*([KMGTP]?i?B)");
                if (bytesMatch.Success)
                {
                    p.Bytes = ToBytes(bytesMatch.Groups[1].Value, bytesMatch.Groups[2].Value);
                    p.TotalBytes = ToBytes(bytesMatch.Groups[3].Value, bytesMatch.Groups[4].Value);

                    // Speed appears later in the same comma-separated line as "61.309 MiB/s".
                    var speedMatch = Regex.Match(line,
                        @",\s*([\d.]+)\s*([KMGTP]?i?B)/s");
                    p.Speed = speedMatch.Success
                        ? ToBytes(speedMatch.Groups[1].Value, speedMatch.Groups[2].Value)
                        : 0;

                    // ETA 0s / ETA 1m3s / ETA 2h1m4s
                    var etaMatch = Regex.Match(line, @"ETA\s+(\S+)");
                    // A "-" ETA or one that cannot be read gives -1.
                    p.EtaSeconds = etaMatch.Success ? ParseDuration(etaMatch.Groups[1].Value) : -1;

                    // When rclone prints no usable ETA, derive the time left from the
                    // two fields above whenever a real speed is present.
                    if (p.EtaSeconds < 0 && p.Speed > 0 && p.TotalBytes > p.Bytes)
                    {
                        // Example: 1 GiB left at 64 MiB/s gives 16 seconds.
                        p.EtaSeconds = (p.TotalBytes - p.Bytes) / (double)p.Speed;
                    }
                    return true;
                }

                // "Transferred: 5 / 25, 20%" - file count rather than bytes.
                var filesMatch = Regex.Match(line, @"Transferred:\s+(\d+)\s*/\s*(\d+),");
                if (filesMatch.Success)
                {
                    int done;
                    if (int.TryParse(filesMatch.Groups[1].Value, out done)) p.Transfers = done;
                    int total;
                    if (int.TryParse(filesMatch.Groups[2].Value, out total)) p.TotalTransfers = total;
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static long ToBytes(string number, string unit)
        {
            double value;
            if (!double.TryParse(number, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value)) return 0;
            switch ((unit ?? "").ToUpperInvariant())
            {
                // Units are powers of 1024 whether spelt "K" or "KiB"; a plain "B", or an unknown
                // unit, is taken as bytes.
                case "KIB": case "K": value *= 1024.0; break;
                case "MIB": case "M": value *= 1024.0 * 1024.0; break;
                case "GIB": case "G": value *= 1024.0 * 1024.0 * 1024.0; break;
                case "TIB": case "T": value *= 1024.0 * 1024.0 * 1024.0 * 1024.0; break;
            }
            // Cast from double, so fractions of a byte are dropped.
            return (long)value;
        }

        private static double ParseDuration(string text)
        {
            if (string.IsNullOrEmpty(text) || text == "-") return -1;
            double total = 0;
            var any = false;
            // Sums every unit in the text. Example: "2h1m4s" gives 7200 + 60 + 4 = 7264 seconds.
            foreach (Match m in Regex.Matches(text, @"([\d.]+)([hms])"))
            {
                double v;
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) continue;
                switch (m.Groups[2].Value)
                {
                    case "h": total += v * 3600; break;
                    case "m": total += v * 60; break;
                    default: total += v; break;
                }
                any = true;
            }
            return any ? total : -1;
        }

        /// <summary>
        /// The file name rclone writes while a transfer is in flight: the finished name, then a dot, then eight hex characters, then .partial.
        /// </summary>
        private static readonly Regex PartFile = new Regex(
            @"\.[0-9a-f]{8}\.partial$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Guards the count of older copies each rebuild set aside, per folder.
        /// </summary>
        private static readonly object KeptGate = new object();
        private static readonly System.Collections.Generic.Dictionary<string, int> _kept
            = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serialises every write, trim and scrub of the sync log.
        /// </summary>
        private static readonly object LogGate = new object();

        /// <summary>
        /// Remove the part-written files a stopped engine left in the Teltalor folder. Only
        /// files written or created since the run began (less a minute) are removed, so
        /// nothing older is touched. Returns the bytes reclaimed.
        /// </summary>
        internal static long RemovePartFiles(DateTime runStartedUtc)
        {
            long freed = 0;
            int count = 0;
            try
            {
                string root = Settings.SyncFolder.TrimEnd('\\', '/');
                if (!Directory.Exists(root)) return 0;
                // One minute earlier than the start, to allow for clock and timestamp rounding.
                DateTime since = runStartedUtc.AddMinutes(-1);
                var pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    string dir = pending.Pop();
                    try
                    {
                        foreach (string file in Directory.GetFiles(dir, "*.partial"))
                        {
                            try
                            {
                                // The glob only narrows the search; the regex needs the dot and
                                // eight hex characters before .partial, so other files ending in
                                // .partial stay.
                                if (!PartFile.IsMatch(file)) continue;
                                var info = new FileInfo(file);
                                // A file is kept only if both its write time and its creation time
                                // are older than the cutoff; either one being recent is enough to
                                // remove it.
                                if (info.LastWriteTimeUtc < since && info.CreationTimeUtc < since) continue;
                                long length = info.Length;
                                // Read-only is cleared first so Delete does not fail on it.
                                info.Attributes = FileAttributes.Normal;
                                info.Delete();
                                freed += length;
                                count++;
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        foreach (string sub in Directory.GetDirectories(dir))
                        {
                            // Linked folders are not walked into, so files outside the sync folder
                            // are never deleted; a folder whose status cannot be read is skipped.
                            try { if (Cf.IsLinkNotCloud(sub)) continue; }
                            catch (Exception) { continue; }
                            pending.Push(sub);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            if (count > 0)
                LogHelperSafe("v2.9.9: removed " + count + " part-written file(s) the stopped engine left ("
                    + DriveFolders.Size(freed) + ").");
            return freed;
        }

        /// <summary>
        /// Delete the bisync lock file held by the engine process that was just stopped.
        /// </summary>
        private static void ReleaseLockOf(int pid)
        {
            try
            {
                if (pid <= 0 || !Directory.Exists(AppPaths.BisyncWorkDir)) return;
                foreach (string file in Directory.GetFiles(AppPaths.BisyncWorkDir))
                {
                    if (!file.EndsWith(".lck", StringComparison.OrdinalIgnoreCase)) continue;
                    string text = File.ReadAllText(file);
                    // The PID must be followed by a comma or brace, so PID 12 does not match 123.
                    if (!Regex.IsMatch(text, "\"PID\"\\s*:\\s*\"?" + pid.ToString() + "\"?\\s*[,}]")) continue;
                    File.Delete(file);
                    LogHelperSafe("v2.9.9: released the sync lock of the engine that was just stopped (process " + pid + ").");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Delete bisync lock files whose engine process is no longer running. Returns how many.
        /// </summary>
        public static int ReleaseDeadLocks()
        {
            int released = 0;
            try
            {
                if (!Directory.Exists(AppPaths.BisyncWorkDir)) return 0;
                foreach (string file in Directory.GetFiles(AppPaths.BisyncWorkDir, "*.lck"))
                {
                    string text = File.ReadAllText(file);
                    Match m = Regex.Match(text, "\"PID\"\\s*:\\s*\"?(\\d+)\"?");
                    if (!m.Success) continue;
                    // Safe to parse because the regex captured digits only; a value too big for
                    // int throws and ends the whole loop through the outer catch.
                    int pid = int.Parse(m.Groups[1].Value);
                    bool alive;
                    try
                    {
                        using (Process p = Process.GetProcessById(pid))
                        {
                            // A reused PID that belongs to another program counts as dead, so its
                            // lock is released.
                            alive = !p.HasExited
                                && p.ProcessName.IndexOf("teltalor-engine", StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                    }
                    catch (Exception) { alive = false; }
                    if (alive) continue;
                    File.Delete(file);
                    released++;
                    LogHelperSafe("v3.0.4: released a sync lock left by an engine that is no longer running (process "
                        + pid + "), so syncing need not wait 15 minutes.");
                }
            }
            catch (Exception) { }
            return released;
        }

        public static string BuildSyncArguments(bool resync, bool force)
        {
            return BuildSyncArguments(resync, force, null);
        }

        /// <summary>
        /// The bisync command line between the Teltalor folder and the drive. A rebuild
        /// (resync) takes the drive's copy and, given keepDir, keeps this PC's older copies there.
        /// </summary>
        public static string BuildSyncArguments(bool resync, bool force, string keepDir)
        {
            var sb = new StringBuilder();
            sb.Append("bisync ");
            sb.Append(Quote(Settings.SyncFolder.TrimEnd('\\')));
            sb.Append(" teltalor: ");
            sb.Append("--workdir " + Quote(AppPaths.BisyncWorkDir) + " ");
            sb.Append("--filters-file " + Quote(AppPaths.FiltersFile) + " ");
            sb.Append("--log-level INFO ");
            sb.Append("--stats 1s ");
            sb.Append("--stats-log-level NOTICE ");
            // --min-size 1b leaves zero-byte files out of the sync.
            sb.Append("--min-size 1b ");
            // At most 25 deletions per run; a bigger batch stops the run, which Classify reports
            // as TooManyDeletes.
            sb.Append("--max-delete 25 ");
            int maxMb = Settings.EffectiveMaxFileMb;
            if (maxMb > 0)
                sb.Append("--max-size " + maxMb.ToString() + "M ");
            sb.Append("--conflict-resolve none ");
            sb.Append("--resilient --recover ");
            sb.Append("--create-empty-src-dirs ");
            sb.Append("--max-lock 15m ");
            // Multi-thread streams only on the chunked DAV route; 0 turns them off on the legacy
            // route.
            sb.Append(UseDav() ? "--multi-thread-streams 4 " : "--multi-thread-streams 0 ");
            sb.Append("--order-by size,ascending ");
            int tps = Settings.TpsLimit;
            sb.Append("--transfers 2 ");
            sb.Append("--checkers 8 ");
            sb.Append("--tpslimit " + tps.ToString() + " ");
            // Burst equals the limit, so up to one second's allowance can go at once.
            sb.Append("--tpslimit-burst " + tps.ToString() + " ");
            sb.Append("--bwlimit 0 ");
            if (resync)
            {
                // In a rebuild the drive's copy (Path2) wins; the local versions that differ move
                // to keepDir when one is given.
                sb.Append("--resync --resync-mode path2 ");
                if (!string.IsNullOrEmpty(keepDir)) sb.Append("--backup-dir1 " + Quote(keepDir) + " ");
            }
            if (force) sb.Append("--force ");
            return sb.ToString().Trim();
        }

        public static SyncOutcome RunSync(bool resync, bool force, out string output)
        {
            return RunSync(resync, force, out output, null);
        }

        public static SyncOutcome RunSync(bool resync, bool force, out string output, ProgressHandler onProgress)
        {
            SyncOutcome outcome;
            // The first-download route handles its own rebuild; its pending mark is cleared only
            // after a successful rebuild.
            if (resync && FirstDownload.Applies())
            {
                outcome = FirstDownload.Run(force, out output, onProgress);
            }
            else
            {
                if (resync) OnlineBeforeRebuild();
                // NewKeepDir can be null, and then BuildSyncArguments leaves out --backup-dir1.
                outcome = RunBisync(resync, force, resync ? NewKeepDir() : null, out output, onProgress);
            }
            if (resync && (outcome == SyncOutcome.Success || outcome == SyncOutcome.SuccessWithConflicts))
            {
                FirstDownload.ClearPending();
            }
            return outcome;
        }

        /// <summary>
        /// Before a rebuild, bring online-only files the drive holds back onto this PC.
        /// </summary>
        private static void OnlineBeforeRebuild()
        {
            try
            {
                OnDemandHost.Wire();
                bool firstCopy = OnDemandHost.BeforeFirstCopy();
                if (!OnDemand.Active) return;
                Dictionary<string, string> files;
                string output;
                if (ListFiles("teltalor:", out files, out output) != 0) return;
                OnDemand.MakeOnline(files, firstCopy, () => StopRequested);
            }
            catch (Exception ex)
            {
                LogHelperSafe("Files on demand: could not look at the online-only files before the rebuild (" + ex.Message + ").");
            }
        }

        public static SyncOutcome RunBisync(bool resync, bool force, string keepDir, out string output, ProgressHandler onProgress)
        {
            // The unread counter is compared before and after, so only files this run met mark the
            // result.
            long unreadBefore = OnDemand.EngineUnread;
            int code = Run(BuildSyncArguments(resync, force, keepDir), SyncHardLimitMs, SyncStallMs,
                out output, onProgress, true, true, false);
            if (resync) NoteKept(keepDir, "older copies on this PC");
            return WithUnread(Classify(code, output), code, OnDemand.EngineUnread != unreadBefore);
        }

        /// <summary>
        /// A failed run during which the engine met online-only files it could not read is reported as that.
        /// </summary>
        internal static SyncOutcome WithUnread(SyncOutcome outcome, int exitCode, bool unread)
        {
            // A successful exit keeps its outcome even when some files could not be read.
            if (!unread || exitCode == 0) return outcome;
            if (outcome == SyncOutcome.NeedsResync || outcome == SyncOutcome.Error) return SyncOutcome.OnlineOnlyUnread;
            return outcome;
        }

        /// <summary>
        /// A new folder to keep this PC's older copies in during a rebuild: on the same drive
        /// as the Teltalor folder and never overlapping it. Null when no such place is found.
        /// </summary>
        public static string NewKeepDir()
        {
            // The name is stamped to the minute, so two rebuilds in the same minute share one
            // folder.
            string name = DateTime.Now.ToString("yyyy-MM-dd HHmm") + " older copies";
            string syncRoot = Path.GetFullPath(Settings.SyncFolder.TrimEnd('\\', '/'));
            string[] candidates =
            {
                AccessGuard.SetAsideRoot,
                Path.Combine(Path.GetDirectoryName(syncRoot) ?? syncRoot, "Teltalor - Not Uploaded"),
                Path.Combine(AppPaths.DataDir, "Teltalor - Not Uploaded")
            };
            foreach (string candidate in candidates)
            {
                try
                {
                    string full = Path.GetFullPath(candidate);
                    // Same drive root only, so moves into it are renames rather than copies.
                    if (!string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(syncRoot), StringComparison.OrdinalIgnoreCase)) continue;
                    if (Overlaps(full, syncRoot)) continue;
                    return Path.Combine(full, name);
                }
                catch (Exception) { }
            }
            return null;
        }

        private static bool Overlaps(string a, string b)
        {
            string first = a.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string second = b.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return first.StartsWith(second, StringComparison.OrdinalIgnoreCase)
                || second.StartsWith(first, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Log how many files were newly moved into a keep folder since it was last counted.
        /// </summary>
        public static void NoteKept(string keepDir, string what)
        {
            try
            {
                if (string.IsNullOrEmpty(keepDir) || !Directory.Exists(keepDir)) return;
                // A running total of files under the folder; only the rise since the last count is
                // logged.
                int now = Directory.GetFiles(keepDir, "*", SearchOption.AllDirectories).Length;
                if (now == 0) return;
                int before;
                lock (KeptGate)
                {
                    if (!_kept.TryGetValue(keepDir, out before)) before = 0;
                    _kept[keepDir] = now;
                }
                if (now > before)
                    LogHelperSafe("Rebuild: " + (now - before) + " " + what + " moved to " + keepDir + " (the drive's copy was kept).");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A sentence for the person about the copies kept since the last report, or null. Clears the count.
        /// </summary>
        public static string TakeKeptReport()
        {
            lock (KeptGate)
            {
                int total = 0;
                string last = null;
                foreach (KeyValuePair<string, int> entry in _kept)
                {
                    // The stored numbers are running totals per folder, and the newest-looking key
                    // names the folder in the message.
                    total += entry.Value;
                    last = entry.Key;
                }
                _kept.Clear();
                if (total == 0 || last == null) return null;
                return (total == 1 ? "1 file on this PC differed" : total + " files on this PC differed")
                    + " from the drive. The drive's copy is now on this PC and "
                    + (total == 1 ? "this PC's copy is" : "this PC's copies are")
                    + " kept in \"Teltalor - Not Uploaded\\" + Path.GetFileName(last) + "\".";
            }
        }

        public static string CopyFilterFlags()
        {
            var sb = new StringBuilder();
            sb.Append("--filter-from " + Quote(AppPaths.FiltersFile) + " ");
            sb.Append("--min-size 1b ");
            int maxMb = Settings.EffectiveMaxFileMb;
            if (maxMb > 0) sb.Append("--max-size " + maxMb.ToString() + "M ");
            return sb.ToString();
        }

        /// <summary>
        /// List every file under target with its size and modification time, filtered the
        /// way sync filters. Keys are paths; values are "size\ttime".
        /// </summary>
        public static int ListFiles(string target, out Dictionary<string, string> files, out string output)
        {
            files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int code = Run("lsf -R --files-only --format pst --separator " + Quote("\t") + " "
                + CopyFilterFlags() + Quote(target), SyncHardLimitMs, SyncStallMs, out output, null, false);
            if (code != 0)
            {
                LogHelperSafe("Listing " + target + " failed (" + code + "): " + (ExplainFailure(output) ?? "no detail"));
                return code;
            }
            ParseListing(output, files);
            LogHelperSafe("Listed " + files.Count + " files in " + target + ".");
            return 0;
        }

        private static void ParseListing(string output, Dictionary<string, string> files)
        {
            foreach (string line in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int last = line.LastIndexOf('\t');
                // Split on the last two tabs, so a path that itself contains tabs stays whole.
                // Example: "a\tb\t12\t2024-01-01 00:00:00" gives path "a\tb".
                if (last <= 0) continue;
                int prev = line.LastIndexOf('\t', last - 1);
                if (prev <= 0) continue;
                string path = line.Substring(0, prev);
                string size = line.Substring(prev + 1, last - prev - 1);
                string time = line.Substring(last + 1);
                if (!Regex.IsMatch(size, @"^\d+$") || !Regex.IsMatch(time, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$")) continue;
                files[path] = size + "\t" + time;
            }
        }

        internal static void ParseFolderListing(string output, Dictionary<string, string> files)
        {
            foreach (string line in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int last = line.LastIndexOf('\t');
                if (last <= 0) continue;
                int prev = line.LastIndexOf('\t', last - 1);
                if (prev <= 0) continue;
                string path = line.Substring(0, prev);
                string size = line.Substring(prev + 1, last - prev - 1);
                string time = line.Substring(last + 1);
                // The time here is Unix nanoseconds, an optionally signed integer of up to 19
                // digits.
                if (!Regex.IsMatch(size, @"^\d+$") || !Regex.IsMatch(time, @"^-?\d{1,19}$")) continue;
                files[path] = size + "\t" + time;
            }
        }

        public static int ListFolder(string target, out Dictionary<string, string> files, out string output)
        {
            return ListFolder(target, null, out files, out output);
        }

        /// <summary>
        /// List the files under target with size and Unix-nanosecond time, optionally only
        /// the named ones. Returns FolderNotFound for a folder that is not there.
        /// </summary>
        public static int ListFolder(string target, ICollection<string> only, out Dictionary<string, string> files, out string output)
        {
            files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string listFile = null;
            try
            {
                var sb = new StringBuilder();
                sb.Append("lsf -R --files-only --format pst --separator " + Quote("\t") + " --time-format unixnano ");
                if (only != null)
                {
                    // An empty "only" set returns at once without running the engine, since there
                    // is nothing to look up.
                    if (only.Count == 0)
                    {
                        output = "";
                        return 0;
                    }
                    listFile = WriteListFile(only);
                    if (listFile == null)
                    {
                        output = "could not write the list of files";
                        return -1;
                    }
                    sb.Append("--files-from-raw " + Quote(listFile) + " ");
                }
                int tps = Settings.TpsLimit;
                sb.Append("--checkers 8 --tpslimit " + tps.ToString() + " --tpslimit-burst " + tps.ToString() + " ");
                sb.Append("--contimeout 20s --timeout 2m --retries 2 --low-level-retries 3 ");
                sb.Append(Quote(target));

                int code = Run(sb.ToString(), SyncHardLimitMs, ListStallMs, out output, null, false);
                if (code != 0)
                {
                    string low = (output ?? "").ToLowerInvariant();
                    // A missing folder is the normal answer for a folder never made, so it is not
                    // logged as a failure.
                    if (code == FolderNotFound || low.Contains("directory not found")) return FolderNotFound;
                    LogHelperSafe("Listing " + target + " failed (" + code + "): " + (ExplainFailure(output) ?? "no detail"));
                    return code;
                }
                ParseFolderListing(output, files);
                LogHelperSafe((only != null ? "Looked up " + only.Count + " files in " : "Listed " + files.Count + " files in ")
                    + target + (only != null ? " (" + files.Count + " there)." : "."));
                return 0;
            }
            finally
            {
                // The temporary list file is deleted on every path out of the method.
                try { if (listFile != null) File.Delete(listFile); } catch (Exception) { }
            }
        }

        private static string WriteListFile(ICollection<string> paths)
        {
            try
            {
                string file = Path.Combine(AppPaths.DataDir, "list-" + Guid.NewGuid().ToString("N") + ".txt");
                var sb = new StringBuilder();
                foreach (string p in paths)
                {
                    // Entries that are empty or that contain a line break are left out, since one
                    // could split into extra paths in the raw list.
                    if (string.IsNullOrEmpty(p) || p.IndexOf('\n') >= 0 || p.IndexOf('\r') >= 0) continue;
                    sb.Append(p).Append('\n');
                }
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                return file;
            }
            catch (Exception ex)
            {
                LogHelperSafe("Could not write a list of files for the engine: " + ex.Message);
                return null;
            }
        }

        private static bool IsInsideSyncFolder(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(dir)) return false;
                string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                string root = Path.GetFullPath(Settings.SyncFolder.TrimEnd('\\', '/')).TrimEnd('\\', '/');
                // Must be strictly under the root; the root itself and its siblings return false.
                if (root.Length == 0 || full.Length <= root.Length + 1) return false;
                char sep = full[root.Length];
                return (sep == '\\' || sep == '/') && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        public static long LocalFolderBytes(string localDir)
        {
            try
            {
                if (string.IsNullOrEmpty(localDir) || !Path.IsPathRooted(localDir)) return -1;
                string output;
                // Arguments are in timeout/stall order: a 30-minute total limit with a 10-minute
                // stall limit.
                int code = Run("size " + Quote(localDir) + " --json", SyncStallMs, 600000, out output, null, false);
                if (code != 0 || string.IsNullOrEmpty(output)) return -1;
                Match m = Regex.Match(output, "\"bytes\"\\s*:\\s*(\\d+)");
                long bytes;
                return m.Success && long.TryParse(m.Groups[1].Value, out bytes) ? bytes : -1;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Delete the listed files under a folder inside the Teltalor folder, on this PC only.
        /// </summary>
        public static int DeleteLocalListed(string localDir, ICollection<string> inside, out string output)
        {
            output = "";
            if (!IsInsideSyncFolder(localDir))
            {
                output = "refused: not a folder inside the Teltalor folder";
                return -1;
            }
            if (inside == null || inside.Count == 0) return 0;
            string listFile = WriteListFile(inside);
            if (listFile == null) return -1;
            try
            {
                return Run("delete " + Quote(localDir) + " --files-from-raw " + Quote(listFile) + " " + LocalOnlyFlags.Trim(),
                    3600000, 600000, out output, null, true);
            }
            finally
            {
                try { File.Delete(listFile); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Move the listed files from a folder inside the Teltalor folder to a place outside it.
        /// </summary>
        public static int MoveLocalListed(string localDir, string toDir, ICollection<string> inside, out string output)
        {
            output = "";
            if (!IsInsideSyncFolder(localDir))
            {
                output = "refused: not a folder inside the Teltalor folder";
                return -1;
            }
            // The destination must be rooted and neither the sync folder itself nor anything
            // inside it.
            bool outside = !string.IsNullOrEmpty(toDir) && Path.IsPathRooted(toDir) && !IsInsideSyncFolder(toDir)
                && !string.Equals(Path.GetFullPath(toDir).TrimEnd('\\', '/'),
                    Path.GetFullPath(Settings.SyncFolder.TrimEnd('\\', '/')).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            if (!outside)
            {
                output = "refused: the place to keep the files must be outside the Teltalor folder";
                return -1;
            }
            if (inside == null || inside.Count == 0) return 0;
            string listFile = WriteListFile(inside);
            if (listFile == null) return -1;
            try
            {
                return Run("move " + Quote(localDir) + " " + Quote(toDir) + " --files-from-raw " + Quote(listFile) + " " + LocalOnlyFlags.Trim(),
                    3600000, 600000, out output, null, true);
            }
            finally
            {
                try { File.Delete(listFile); } catch (Exception) { }
            }
        }

        public static int RemoveEmptyLocalFolders(string localDir, out string output)
        {
            output = "";
            if (!IsInsideSyncFolder(localDir))
            {
                output = "refused: not a folder inside the Teltalor folder";
                return -1;
            }
            return Run("rmdirs " + Quote(localDir) + " " + LocalOnlyFlags.Trim(), 3600000, 600000, out output, null, true);
        }

        public static string FilterRuleFor(string folder)
        {
            string path = ExclusionPath(folder);
            return path.Length == 0 ? null : "- /" + EscapeForFilter(path) + "/**";
        }

        /// <summary>
        /// Does the current filters file leave this folder out?
        /// </summary>
        public static bool FiltersLeaveOut(string folder)
        {
            try
            {
                string rule = FilterRuleFor(folder);
                if (rule == null || !File.Exists(AppPaths.FiltersFile)) return false;
                foreach (string line in File.ReadAllLines(AppPaths.FiltersFile))
                {
                    // Exact text match against what FilterRuleFor makes, so a hand-edited or
                    // differently escaped rule does not count.
                    if (string.Equals(line.TrimEnd(), rule, StringComparison.Ordinal)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public static int CopyDown(string keepDir, out string output, ProgressHandler onProgress)
        {
            return CopyDownWith(CopyFilterFlags(), keepDir, out output, onProgress);
        }

        public static int CopyDownPart(string filtersFile, string keepDir, out string output, ProgressHandler onProgress)
        {
            var sb = new StringBuilder();
            sb.Append("--filter-from " + Quote(filtersFile) + " ");
            sb.Append("--min-size 1b ");
            int maxMb = Settings.EffectiveMaxFileMb;
            if (maxMb > 0) sb.Append("--max-size " + maxMb.ToString() + "M ");
            return CopyDownWith(sb.ToString(), keepDir, out output, onProgress);
        }

        /// <summary>
        /// Copy the drive down into the Teltalor folder. Every progress report is marked as downloading.
        /// </summary>
        private static int CopyDownWith(string filterFlags, string keepDir, out string output, ProgressHandler onProgress)
        {
            var sb = new StringBuilder();
            sb.Append("copy teltalor: " + Quote(Settings.SyncFolder.TrimEnd('\\')) + " ");
            sb.Append(filterFlags);
            if (!string.IsNullOrEmpty(keepDir)) sb.Append("--backup-dir " + Quote(keepDir) + " ");
            sb.Append("--create-empty-src-dirs ");
            sb.Append("--log-level INFO --stats 1s --stats-log-level NOTICE ");
            sb.Append(UseDav() ? "--multi-thread-streams 4 " : "--multi-thread-streams 0 ");
            sb.Append("--order-by size,ascending ");
            int tps = Settings.TpsLimit;
            sb.Append("--transfers 2 --checkers 8 ");
            sb.Append("--tpslimit " + tps.ToString() + " --tpslimit-burst " + tps.ToString() + " ");
            sb.Append("--bwlimit 0");

            SyncActivity observer = Observer;
            // The observer is told the run goes down before any line arrives.
            if (observer != null) observer.DefaultDown();

            ProgressHandler forward = null;
            if (onProgress != null)
            {
                forward = p =>
                {
                    // Copy output has no Path1/Path2 lines, so the phase is forced to Downloading.
                    p.CurrentPhase = SyncProgress.Phase.Downloading;
                    onProgress(p);
                };
            }
            return RunWatched(sb.ToString(), SyncHardLimitMs, SyncStallMs, out output, forward, true);
        }

        public static SyncOutcome ClassifyRun(int exitCode, string output)
        {
            return Classify(exitCode, output);
        }

        /// <summary>
        /// The argument line as it may be logged: password commands lose their value.
        /// </summary>
        private static string Redact(string arguments)
        {
            if (string.IsNullOrEmpty(arguments)) return arguments;
            if (arguments.StartsWith("obscure ")) return "obscure -- <redacted>";
            if (arguments.StartsWith("reveal ")) return "reveal -- <redacted>";
            return arguments;
        }

        private static void AppendLog(string line)
        {
            if (line == null) return;
            // One complete line per write, appended under LogGate.
            WriteLogText(line + Environment.NewLine);
        }

        /// <summary>
        /// Remove the account password, in either form, from the sync log written so far.
        /// </summary>
        public static int ScrubPasswordsFromLog()
        {
            string plain = "";
            try { plain = RevealPassword(Settings.PassObscured); } catch (Exception) { plain = ""; }
            return ScrubPasswordsFromLog(plain, Settings.PassObscured);
        }

        /// <summary>
        /// Replace both readings of the password wherever they appear in the log, and drop
        /// the output lines that followed a password command. Returns how many lines changed.
        /// </summary>
        public static int ScrubPasswordsFromLog(string plain, string obscured)
        {
            int changed = 0;
            lock (LogGate)
            {
                try
                {
                    if (!File.Exists(AppPaths.SyncLogFile)) return 0;
                    string[] lines = File.ReadAllLines(AppPaths.SyncLogFile);
                    var kept = new List<string>(lines.Length);
                    bool skipping = false;
                    string plainText = (plain ?? "").Trim();
                    string obscuredText = (obscured ?? "").Trim();
                    foreach (string line in lines)
                    {
                        // A new entry, either a "---" header or a dated line, ends the skipping
                        // after a password command.
                        bool startsEntry = line.StartsWith("--- ") || SecretLogDated.IsMatch(line);
                        if (skipping && !startsEntry)
                        {
                            changed++;
                            continue;
                        }
                        // Set from the current line before the lines after it are checked, so the
                        // header stays and its output lines go.
                        skipping = SecretLogCommand.IsMatch(line);
                        string cleaned = line;
                        // Short values are not replaced (plain under 4, obscured under 8
                        // characters), so common fragments of ordinary text are left alone.
                        if (plainText.Length >= 4 && cleaned.Contains(plainText)) cleaned = cleaned.Replace(plainText, "<redacted>");
                        if (obscuredText.Length >= 8 && cleaned.Contains(obscuredText)) cleaned = cleaned.Replace(obscuredText, "<redacted>");
                        if (cleaned != line) changed++;
                        kept.Add(cleaned);
                    }
                    // The file is rewritten only when something changed, and under LogGate so no
                    // append lands in between.
                    if (changed > 0) File.WriteAllLines(AppPaths.SyncLogFile, kept.ToArray());
                }
                catch (Exception) { }
            }
            return changed;
        }

        /// <summary>
        /// Once the log passes 4 MB, keep only its last 2000 lines.
        /// </summary>
        private static void TrimLogIfHuge()
        {
            lock (LogGate)
            {
                try
                {
                    var info = new FileInfo(AppPaths.SyncLogFile);
                    if (info.Exists && info.Length > 4L * 1024 * 1024)
                    {
                        string[] lines = File.ReadAllLines(AppPaths.SyncLogFile);
                        // Example: a 5 MB log of 60,000 lines keeps lines 58,001 to 60,000.
                        int keep = Math.Min(lines.Length, 2000);
                        var tail = new string[keep];
                        Array.Copy(lines, lines.Length - keep, tail, 0, keep);
                        File.WriteAllLines(AppPaths.SyncLogFile, tail);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The most telling line of engine output: a critical error first, then the first
        /// ERROR line, then the last line that mentions an error or failure.
        /// </summary>
        public static string ExplainFailure(string output)
        {
            if (string.IsNullOrEmpty(output)) return null;
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string critical = null;
            string firstError = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (critical == null && t.IndexOf("critical error", StringComparison.OrdinalIgnoreCase) >= 0)
                    critical = Clean(t);
                // Case-sensitive "ERROR" matches rclone's level tag; the generic "Failed to
                // bisync" summary is passed over for a more specific line.
                if (firstError == null && t.IndexOf("ERROR", StringComparison.Ordinal) >= 0
                    && t.IndexOf("Failed to bisync", StringComparison.OrdinalIgnoreCase) < 0)
                    firstError = Clean(t);
            }
            if (critical != null) return critical;
            if (firstError != null) return firstError;
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (lines[i].IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                    || lines[i].IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Clean(lines[i]);
            }
            return null;
        }

        public static string CleanLine(string line)
        {
            return Clean(line);
        }

        private static string Clean(string line)
        {
            if (line == null) return "";
            string s = AnsiCodes.Replace(line, "").Trim();
            s = Regex.Replace(s, @"^\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2}\s+(ERROR|NOTICE|INFO|CRITICAL)\s*:\s*", "");
            s = Regex.Replace(s, @"^(ERROR|NOTICE|INFO|CRITICAL)\s*:\s*", "");
            s = s.Trim();
            // Cut to 200 characters plus an ellipsis.
            if (s.Length > 200) s = s.Substring(0, 200) + "…";
            return s.Trim();
        }

        public static string FailingFile(string output)
        {
            string[] files = FailingFiles(output);
            return files.Length > 0 ? files[0] : null;
        }

        /// <summary>
        /// The paths rclone reported it failed to transfer, each once.
        /// </summary>
        public static string[] FailingFiles(string output)
        {
            var files = new List<string>();
            if (string.IsNullOrEmpty(output)) return files.ToArray();
            try
            {
                MatchCollection matches = Regex.Matches(AnsiCodes.Replace(output, ""),
                    @"ERROR\s*:\s*(?<path>[^\r\n]+?):\s*Failed to (?:copy|update|open|delete|move|set)\b",
                    RegexOptions.IgnoreCase);
                foreach (Match m in matches)
                {
                    string path = CleanPath(m.Groups["path"].Value);
                    if (path == null) continue;
                    bool seen = false;
                    foreach (string f in files)
                    {
                        if (string.Equals(f, path, StringComparison.OrdinalIgnoreCase))
                        {
                            seen = true;
                            break;
                        }
                    }
                    if (!seen) files.Add(path);
                }
            }
            catch (Exception) { }
            return files.ToArray();
        }

        private static string CleanPath(string raw)
        {
            try
            {
                string s = (raw ?? "").Trim();
                // Over 260 characters is treated as not a path.
                if (s.Length == 0 || s.Length > 260) return null;
                if (s.IndexOf("Bisync", StringComparison.OrdinalIgnoreCase) >= 0) return null;
                return s;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// One short sentence for the person about what went wrong.
        /// </summary>
        public static string DescribeProblem(string output)
        {
            string why = Tidy(ExplainFailure(output));
            string file = FailingFile(output);
            if (file == null) return Shorten(why, 190);
            string name = file;
            int slash = name.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0 && slash < name.Length - 1) name = name.Substring(slash + 1);
            string text = "The server could not transfer \"" + name + "\".";
            if (why != null)
            {
                int at = why.IndexOf("Failed to", StringComparison.OrdinalIgnoreCase);
                // Keeps the reason from "Failed to" on, since the file name is already given.
                text = text + " " + (at > 0 ? why.Substring(at) : why);
            }
            return Shorten(text, 190);
        }

        private static string Tidy(string why)
        {
            if (why == null) return null;
            if (why.StartsWith("Bisync critical error:", StringComparison.OrdinalIgnoreCase))
                why = why.Substring("Bisync critical error:".Length);
            // The server's internal detail after this marker is dropped.
            int sabre = why.IndexOf("Sabre\\", StringComparison.OrdinalIgnoreCase);
            if (sabre > 0) why = why.Substring(0, sabre);
            why = why.Replace("The error has been logged.", " ");
            why = why.Trim().TrimEnd(':', '.', ' ');
            if (why.Length == 0) return null;
            why = char.ToUpperInvariant(why[0]) + why.Substring(1);
            return why + ".";
        }

        private static string Shorten(string s, int max)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.Length <= max) return s;
            return s.Substring(0, max).TrimEnd() + "…";
        }

        public static bool DiskFull(string output)
        {
            string low = (output ?? "").ToLowerInvariant();
            return low.Contains("not enough space on the disk")
                || low.Contains("no space left on device")
                || low.Contains("file too big for remaining disk space");
        }

        private static SyncOutcome Classify(int exitCode, string output)
        {
            // The watched-run stop codes are checked first, before the output text.
            if (exitCode == StoppedByPerson) return SyncOutcome.Stopped;
            if (exitCode == StoppedForUpdate) return SyncOutcome.Stopped;
            if (exitCode == StoppedForRoom) return SyncOutcome.NoRoom;

            string low = (output ?? "").ToLowerInvariant();
            // Auth comes before network checks, so a 401 with a retry timeout still reads as a
            // sign-in problem.
            if (Regex.IsMatch(low, @"\b401\s+unauthorized\b") || low.Contains("unauthorized:")
                || low.Contains("401 unauthorized") || low.Contains("authentication required")
                || low.Contains("authentication failed"))
                return SyncOutcome.AuthFailed;
            if (low.Contains("no such host") || low.Contains("connection refused") || low.Contains("i/o timeout")
                || low.Contains("tls handshake") || low.Contains("dial tcp") || low.Contains("network is unreachable"))
                return SyncOutcome.Offline;
            if (low.Contains("too many deletes") || low.Contains("safety abort")
                || Regex.IsMatch(low, @"max[- ]delete\s+(limit\s+)?exceeded")
                || Regex.IsMatch(low, @"exceeded\s+--?max-delete"))
                return SyncOutcome.TooManyDeletes;
            if (low.Contains("413 request entity too large") || low.Contains("request entity too large")
                || low.Contains("entity too large"))
                return SyncOutcome.FileTooLarge;
            if (low.Contains("object not found") || low.Contains("not configured to serve this file")
                || low.Contains("could not be opened from storage") || low.Contains("came back from storage incomplete"))
                return SyncOutcome.FileUnavailable;
            // A disk-full message counts only on a failed exit, so a success that mentions it
            // stays a success.
            if (exitCode != 0 && DiskFull(low)) return SyncOutcome.NoRoom;
            if (exitCode != 0 && (low.Contains("must run --resync") || low.Contains("run --resync to recover")
                || low.Contains("cannot find prior") || low.Contains("empty prior")))
                return SyncOutcome.NeedsResync;
            if (exitCode == 0)
                return low.Contains(".conflict") ? SyncOutcome.SuccessWithConflicts : SyncOutcome.Success;
            return SyncOutcome.Error;
        }

        private static readonly Regex RcloneLogLine = new Regex(
            @"^\d{4}/\d{2}/\d{2}\s+\d{2}:\d{2}:\d{2}\s+(INFO|NOTICE|ERROR|DEBUG|CRITICAL)\s*:\s*(.*)$",
            RegexOptions.Compiled);

        private static readonly Regex CounterLine = new Regex(
            @"^\s*(Transferred|Checks|Deleted|Renamed|Server Side Copies|Server Side Moves):\s*(.*)$",
            RegexOptions.Compiled);

        private static readonly Regex StatsNoise = new Regex(
            @"^\s*(Elapsed time:|Transferring:|Errors:|\*\s)", RegexOptions.Compiled);

        private static readonly Regex SecretLogCommand = new Regex(
            @"^--- \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\s+rclone (reveal|obscure) -- <redacted>\s*$");

        private static readonly Regex SecretLogDated = new Regex(
            @"^\d{4}[-/]\d{2}[-/]\d{2}[ T]\d{2}:\d{2}");

        private static readonly Regex AnsiCodes = new Regex(
            @"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
    }
}
