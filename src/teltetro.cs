using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Teltalor
{
    // Hosts the Files on demand part (OnDemand.cs) for the tray: wires it to the settings and
    // the engine, and runs its housekeeping loop while the client runs.
    static class OnDemandHost
    {
        // A running client sweeps every three hours; while the drive is getting full it sweeps
        // more often, starting at every ten minutes.
        private const int RoundEveryMinutes = 180;
        private const int TightEveryMinutes = 10;

        private static readonly object Gate = new object();
        private static volatile bool _wired = false;
        private static Thread _worker;
        private static volatile bool _quit = false;
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        private static volatile bool _makingRoom = false;

        // Is a sync running right now? Supplied by the host.
        private static Func<bool> _syncRunning = delegate() { return false; };
        // Pause / low disk / updates / sign in: nothing new while the host says hold.
        private static Func<bool> _hold = delegate() { return false; };
        // Asks the host for a sync.
        private static Action _askForSync = delegate() { };
        // Tells the engine whether a room round it ordered freed anything.
        private static Action<bool> _roomRoundEnded = delegate(bool freed) { };

        // How many loop steps a room order has waited without being met.
        private static int _roomWaits = 0;

        private static DateTime _startedUtc   = DateTime.MinValue;
        private static DateTime _lastRoundUtc = DateTime.MinValue;
        private static DateTime _lastFoldersUtc = DateTime.MinValue;
        private static DateTime _lastCountUtc = DateTime.MinValue;
        private static DateTime _lastSwitchUtc = DateTime.MinValue;
        private static DateTime _lastOffTryUtc = DateTime.MinValue;
        private static int _tightEvery = TightEveryMinutes;
        // The last line SayOnce wrote.
        private static string _lastSaid = "";
        // Set from another thread after a sync, read here.
        private static volatile bool _afterSync = false;
        // The latest counts for the status line.
        private static volatile OnDemand.Counts _counts;
        // Tests only: when set, the switch is asked at this exact address.
        public static string SwitchUrlOverride = null;

        // Where notices to the user go.
        public static Action<string, string> Tell;
        public static Action<string, string> Coming;

        public static bool MakingRoom
        {
            get { return _makingRoom; }
        }

        // Hands the host's pieces to OnDemand.cs. Wired once, whether files on demand is on
        // or off.
        public static void Wire()
        {
            // Checked twice: the unlocked read is a cheap exit, the locked one stops two first
            // callers from wiring together.
            if (_wired) return;
            lock (Gate)
            {
                if (_wired) return;
                OnDemand.Folder     = delegate() { return Settings.SyncFolder; };
                OnDemand.NewDrive   = NewDrive;
                OnDemand.Log        = delegate(string s) { Engine.LogLine(s); };
                OnDemand.FreeBytes   = delegate() { return Room.Free(); };
                OnDemand.ComfortBytes = delegate() { return Room.Comfort(); };
                OnDemand.EverOn = delegate() { return Settings.OnDemandEver; };
                OnDemand.MarkEverOn = delegate()
                {
                    if (Settings.OnDemandEver) return;
                    Settings.OnDemandEver = true;
                    Settings.Save();
                };
                OnDemand.Working    = OwnWork.Note;
                // The floor is the smaller of Room.Stop() and 1,073,741,824 bytes, for example 500
                // MB stays 500 MB and 4 GB becomes 1 GiB.
                OnDemand.FloorBytes = delegate() { return Math.Min(Room.Stop(), 1073741824L); };   // at most 1 GiB
                OnDemand.WantRoom   = WantRoom;
                OnDemand.Tell         = TellPerson;
                OnDemand.TellComing   = TellComing;
                OnDemand.AskForSync   = delegate() { Action a = _askForSync; if (a != null) { try { a(); } catch (Exception) { } } };
                OnDemand.Days       = Settings.FreeAfterDays;
                OnDemand.OnlyUnder  = Settings.OnDemandOnly;
                OnDemand.LogEachFetch = Settings.OnDemandLog;
                OnDemand.Version = "3.0.4";
                _wired = true;
            }
        }

        private static string _passFor;
        private static string _passPlain;

        // Unscrambled once per password.
        private static string Password()
        {
            string obscured = Settings.PassObscured;
            lock (Gate)
            {
                // Ordinal compare of the obscured form: the cached plain text is reused only while
                // the stored password is unchanged. The reveal runs outside the lock, so two
                // threads may both reveal; the last write wins with the same value.
                if (_passFor != null && string.Equals(_passFor, obscured, StringComparison.Ordinal))
                    return _passPlain;
            }
            string plain = Engine.RevealPassword(obscured);
            lock (Gate) { _passPlain = plain; _passFor = obscured; }
            return plain;
        }

        private static DavClient NewDrive()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.User) || string.IsNullOrEmpty(Settings.PassObscured))
                    return null;
                if (!Engine.UseDav())
                    return null;
                string plain = Password();
                if (string.IsNullOrEmpty(plain))
                    return null;
                return new DavClient(Engine.DavUrl(), Settings.User, plain) { ClientId = Settings.ClientId };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Is this PC taking files off?
        public static bool Freeing
        {
            get
            {
                try
                {
                    return OnDemand.Active && Settings.OnDemandWanted && Engine.UseDav();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // Freeing, and not limited to some folders only.
        public static bool OnlineFirst
        {
            get
            {
                try
                {
                    return Freeing
                        && Settings.OnDemandOnly.Length == 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private static DateTime _lastComingUtc = DateTime.MinValue;
        internal static int ComingGapSeconds = 20;
        internal static int ComingMost = 8;
        internal static int ComingQuietMinutes = 120;
        // A test can set the clock.
        internal static Func<DateTime> ComingClock = delegate() { return DateTime.UtcNow; };
        // Per program, when it asked in the last ten minutes.
        private static readonly Dictionary<string, List<DateTime>> ComingTimes
            = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
        // Per program, until when its downloads are not mentioned.
        private static readonly Dictionary<string, DateTime> ComingQuiet
            = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // A notice about downloads a program asked for; a program that keeps asking is
        // not mentioned again for a while.
        private static void TellComing(string title, string text, string program)
        {
            try
            {
                Action<string, string> t = Coming;
                if (t == null) return;
                string p = (program ?? "").Trim();
                bool stopsNotes = false;
                lock (Gate)
                {
                    DateTime now = ComingClock();
                    DateTime untilQuiet;
                    if (ComingQuiet.TryGetValue(p, out untilQuiet))
                    {
                        // The quiet entry is removed once expired, so the program starts counting
                        // afresh.
                        if (now < untilQuiet) return;
                        ComingQuiet.Remove(p);
                    }
                    double sinceShared = (now - _lastComingUtc).TotalSeconds;
                    // A negative gap, a clock set back, does not block the notice; otherwise one
                    // notice per 20 s is shared across all programs.
                    if (sinceShared >= 0 && sinceShared < ComingGapSeconds) return;
                    _lastComingUtc = now;
                    List<DateTime> times;
                    if (!ComingTimes.TryGetValue(p, out times))
                    {
                        times = new List<DateTime>();
                        ComingTimes[p] = times;
                    }
                    // Only the last ten minutes count. With the defaults, the eighth notice within
                    // ten minutes silences that program for 120 minutes and resets its count.
                    times.RemoveAll(delegate(DateTime x) { return (now - x).TotalMinutes >= 10; });
                    times.Add(now);
                    if (times.Count >= ComingMost)
                    {
                        ComingQuiet[p] = now.AddMinutes(ComingQuietMinutes);
                        times.Clear();
                        stopsNotes = true;
                    }
                }
                if (stopsNotes)
                {
                    // An empty or whitespace program name is tracked under the key "" and worded
                    // as "that program".
                    string who = p.Length > 0 ? p : "that program";
                    text += " (" + who + " keeps asking for files: Teltalor will not mention its downloads again for " + QuietWords() + ".)";
                    Engine.LogLine("Files on demand: downloads for " + who + " were announced "
                                   + ComingMost + " times in ten minutes; no more notes about them for " + QuietWords()
                                   + ". They go on all the same.");
                }
                // The notice is raised outside the lock so a slow UI handler does not hold Gate.
                t(title, text);
            }
            catch (Exception) { }
        }

        private static string QuietWords()
        {
            int m = ComingQuietMinutes;
            // Whole hours are worded as hours: 120 gives "2 hours", 60 "1 hour", 90 "90 minutes".
            return m >= 60 && m % 60 == 0 ? ((m / 60) + (m == 60 ? " hour" : " hours")) : (m + " minutes");
        }

        private static DateTime _lastToldUtc = DateTime.MinValue;
        // One notice every two minutes at most.
        internal static int ToldGapSeconds = 120;
        private static void TellPerson(string title, string text)
        {
            try
            {
                Action<string, string> t = Tell;
                if (t == null) return;
                lock (Gate)
                {
                    DateTime now = DateTime.UtcNow;
                    double since = (now - _lastToldUtc).TotalSeconds;
                    // Same rule as the shared gap: a clock step backwards lets one notice through
                    // and restarts the two-minute gap.
                    if (since >= 0 && since < ToldGapSeconds) return;
                    _lastToldUtc = now;
                }
                t(title, text);
            }
            catch (Exception) { }
        }

        // Asks for a sweep to make `bytes` of room; keeps the largest request and wakes the loop.
        private static long _wantBytes = 0;
        private static void WantRoom(long bytes)
        {
            if (bytes <= 0) return;
            for (;;)
            {
                long cur = Interlocked.Read(ref _wantBytes);
                if (bytes <= cur) break;
                // Lock-free maximum: retry while another thread changed _wantBytes between the
                // read and the swap; stop as soon as the stored value is already as large.
                if (Interlocked.CompareExchange(ref _wantBytes, bytes, cur) == cur) break;
            }
            try { Wake.Set(); } catch (Exception) { }
        }

        // The client asks this once, before its first copy. Does not sweep.
        public static bool BeforeFirstCopy()
        {
            try
            {
                Wire();
                if (Settings.OnDemandChoice.Length == 0
                    && (DateTime.UtcNow - _lastSwitchUtc).TotalMinutes >= 30)
                {
                    _lastSwitchUtc = DateTime.UtcNow;
                    AskSwitch();
                }
                if (!Settings.OnDemandWanted) return false;
                if (!OnDemand.Active)
                {
                    string why = OnDemand.Start();
                    if (why != null)
                    {
                        SayOnce("Files on demand is switched on for this PC but could not start: " + why
                                + ". The first copy comes down the usual way.");
                        return false;
                    }
                }
                return OnlineFirst;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The Files on demand part of the status line, ready to append ("" when there is none).
        public static string StatusSuffix()
        {
            try
            {
                OnDemand.Counts c = _counts;
                if (c == null || c.OnlineFiles <= 0) return "";
                return " · " + c.OnlineFiles.ToString("N0", CultureInfo.GetCultureInfo("en-GB"))
                    + (c.OnlineFiles == 1 ? " file" : " files") + " kept online only ("
                    + DriveFolders.Size(c.OnlineBytes) + ")";
            }
            catch (Exception)
            {
                return "";
            }
        }

        // Takes the host's callbacks and starts the worker thread once.
        public static void Begin(Func<bool> syncRunning,
                                 Func<bool> hold,
                                 Action askForSync,
                                 Action<bool> roomRoundEnded)
        {
            Wire();
            lock (Gate)
            {
                if (syncRunning != null) _syncRunning = syncRunning;
                if (hold != null) _hold = hold;
                if (askForSync != null) _askForSync = askForSync;
                if (roomRoundEnded != null) _roomRoundEnded = roomRoundEnded;
                if (_worker != null) return;
                _quit = false;
                _startedUtc = DateTime.UtcNow;
                // Backdating the last round puts the first sweep about five minutes after start
                // instead of three hours later. The loop wakes every 30 s, so it runs within that
                // window.
                _lastRoundUtc = _startedUtc.AddMinutes(-RoundEveryMinutes + 5); // first round soon after start
                _worker = new Thread(Loop);
                _worker.IsBackground = true;
                _worker.Priority = ThreadPriority.BelowNormal;
                _worker.Name = "Teltalor files on demand";
                _worker.Start();
            }
        }

        // Application exit.
        public static void End()
        {
            _quit = true;
            try { Wake.Set(); } catch (Exception) { }
            try { OnDemand.Stop(); } catch (Exception) { }
        }

        // The engine calls this after every sync.
        public static void AfterSync()
        {
            if (!OnDemand.EngineMustFollow) return;
            _afterSync = true;
            try { Wake.Set(); } catch (Exception) { }
        }

        // The engine orders room for a copy; the worker runs a round for it at once.
        public static bool MakeRoom(long needBytes)
        {
            // Without a running worker nobody would ever take the order, so the engine is told no
            // room is coming.
            if (!Freeing || _worker == null)
                return false;
            // At least one byte is stored, so an order for zero still reads as pending: the Step
            // check treats exactly zero as "no order".
            Interlocked.Exchange(ref _needBytes, Math.Max(1L, needBytes));
            _roomWaits = 0;
            _makingRoom = true;
            try { Wake.Set(); } catch (Exception) { }
            return true;
        }

        // Before a folder goes away: undoes files on demand there. Null when all went well,
        // otherwise why not.
        public static string BeforeFolderGoes()
        {
            try
            {
                Wire();
                if (!OnDemand.EngineMustFollow) return null;
                if (!OnDemand.Active)
                {
                    string why = OnDemand.Start();
                    if (why != null)
                        return OnDemand.RootIsCloudFolder() ? "files on demand could not be started to undo it (" + why + ")" : null;
                }
                OnDemand.OffResult off = OnDemand.TurnOff(null, true);
                // Removing online-only files invalidates the sync records, so they are cleared and
                // a first-download pass begins.
                if (off.Removed > 0) ForgetRecords(off.Removed);
                if (off.Done) return null;
                return off.Why.Length > 0 ? off.Why : "files on demand could not be switched off";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static void ForgetRecords(int removed)
        {
            try { FolderOwner.ForgetSyncRecords(); } catch (Exception) { }
            try { FirstDownload.Begin(); } catch (Exception) { }
            try
            {
                Engine.LogLine("Files on demand: " + removed + " online-only files were taken off this PC, so the sync records were cleared."
                               + " The next sync builds them again (it only copies; nothing is deleted on the drive).");
            }
            catch (Exception) { }
        }

        // The room the engine asked for, until a round takes it.
        private static long _needBytes = 0;

        private static void Loop()
        {
            // A short first wait lets startup settle; a Wake set before this returns early.
            Wake.WaitOne(3000);
            while (!_quit)
            {
                try
                {
                    Step();
                }
                catch (Exception ex)
                {
                    SayOnce("Files on demand: its housekeeping met a problem (" + ex.GetType().Name + ": " + ex.Message + ").");
                }
                // Wake is an auto-reset event, so several Set calls between steps collapse into
                // one early step.
                try { Wake.WaitOne(30000); } catch (Exception) { Thread.Sleep(30000); }
            }
        }

        // Once per kind of problem, however often the loop stumbles over it.
        private static void SayOnce(string line)
        {
            // Only a change from the last line is logged; a problem that alternates with another
            // is logged each time it returns.
            if (string.Equals(_lastSaid, line, StringComparison.Ordinal)) return;
            _lastSaid = line;
            Engine.LogLine(line);
        }

        private static void Step()
        {
            try
            {
                StepInner();
            }
            finally
            {
                // A room order still standing after four steps is given up.
                if (_makingRoom)
                {
                    if (Interlocked.Read(ref _needBytes) == 0)
                        _makingRoom = false;
                    else if (++_roomWaits >= 4)
                    {
                        // Clearing the order here keeps a later round from acting on an order the
                        // engine has already been told failed.
                        Interlocked.Exchange(ref _needBytes, 0);
                        RoomRoundEnded(false);
                    }
                }
            }
        }

        private static void RoomRoundEnded(bool freed)
        {
            _makingRoom = false;
            Action<bool> a = _roomRoundEnded;
            if (a != null)
            {
                try { a(freed); } catch (Exception) { }
            }
        }

        private static void StepInner()
        {
            if (_quit || _hold()) return;
            if (string.IsNullOrEmpty(Settings.User) || string.IsNullOrEmpty(Settings.SyncFolder)
                || !Settings.Initialised)
                return;
            DateTime now = DateTime.UtcNow;
            if ((now - _lastSwitchUtc).TotalMinutes >= 30
                && (now - _startedUtc).TotalSeconds >= 90)
            {
                _lastSwitchUtc = now;
                AskSwitch();
            }
            bool wanted = Settings.OnDemandWanted;
            bool everOff = Settings.OnDemandChoice == "0";

            if (!OnDemand.Active)
            {
                // Started only when wanted, or when a cloud folder must be followed.
                bool must = OnDemand.EngineMustFollow && OnDemand.RootIsCloudFolder();
                if (!wanted && !must) return;
                // Not while the engine is working.
                if (!must && _syncRunning()) return;
                string why = OnDemand.Start();
                if (why != null)
                {
                    SayOnce("Files on demand is " + (wanted ? "switched on" : "needed") + " for this PC but could not start: " + why + ".");
                    return;
                }
                // After a fresh start both timers are reset so folders and counts are rebuilt on
                // this step.
                _lastFoldersUtc = DateTime.MinValue;
                _lastCountUtc = DateTime.MinValue;
            }
            if (_quit) return;
            if (everOff)
            {
                // Switched off: bring the online-only files back, retried every half hour.
                if (!_syncRunning() && (now - _lastOffTryUtc).TotalMinutes >= 30)
                {
                    _lastOffTryUtc = now;
                    OnDemand.OffResult off = OnDemand.TurnOff(delegate() { return _quit || _syncRunning(); });
                    if (off.Done)
                    {
                        _counts = null;
                        return;
                    }
                    SayOnce("Files on demand is switched off for this PC (on_demand=0), but the files kept online only are not all back yet: "
                            + off.Why + ". Trying again later.");
                }
                Tally(now);
                return;
            }
            bool folderAsk = _afterSync;
            if (folderAsk)
            {
                _afterSync = false;
                int left = OnDemand.SweepDead();
                if (left > 0)
                {
                    Action a = _askForSync;
                    if (a != null) { try { a(); } catch (Exception) { } }
                }
            }
            double folders = (now - _lastFoldersUtc).TotalMinutes;
            // Cloud folders are rescanned every ten minutes, or after a sync if two minutes have
            // passed since the last scan.
            if ((folderAsk && folders >= 2) || folders >= 10)
            {
                OnDemand.CloudFolders(delegate() { return _quit; });
                _lastFoldersUtc = now;
            }
            if (_quit) return;
            // A paused PC takes nothing off.
            if (Settings.Paused)
            {
                Tally(now);
                return;
            }
            if (wanted)
            {
                // The limits are read fresh each round.
                OnDemand.Days = Settings.FreeAfterDays;
                OnDemand.OnlyUnder = Settings.OnDemandOnly;
                // Exchange takes the engine's order and clears it in one step. An order arriving
                // after this line stays for the next step instead of being lost.
                long need = Interlocked.Exchange(ref _needBytes, 0);
                bool getting;
                try { getting = Room.GettingFull(Room.Free()); }
                catch (Exception) { getting = false; }
                // Once the disk is no longer getting full the backoff is forgotten, so the next
                // tight spell starts again at ten minutes.
                if (!getting) _tightEvery = TightEveryMinutes;
                double elapsed = (now - _lastRoundUtc).TotalMinutes;
                bool wanting = (Interlocked.Read(ref _wantBytes) > 0 && elapsed >= 2);
                // A sweep is due for an engine order (need), for a pending WantRoom request at
                // least two minutes after the last round, every _tightEvery minutes while the disk
                // is getting full, or every three hours regardless.
                bool due = need > 0 || wanting || (getting ? elapsed >= _tightEvery : false) || elapsed >= RoundEveryMinutes;
                if (due)
                {
                    _lastRoundUtc = now;
                    long want = Interlocked.Exchange(ref _wantBytes, 0);
                    OnDemand.Freed r = OnDemand.Round(Math.Max(need, want), delegate() { return _quit; });
                    if (r.Stopped.Length > 0 && r.Files == 0)
                        SayOnce("Files on demand: this round freed nothing (" + r.Stopped + ").");
                    LogStayed(r);
                    // Only a round that carried an engine order reports back to the engine; rounds
                    // run for WantRoom or on schedule do not.
                    if (need > 0) RoomRoundEnded(r.Files > 0);
                    if (r.Files > 0) _tightEvery = TightEveryMinutes;
                    else if (getting) _tightEvery = Math.Min(RoundEveryMinutes, _tightEvery * 2);
                    // MinValue forces Tally to recount on this step instead of waiting out its
                    // half hour.
                    _lastCountUtc = DateTime.MinValue;      // the counts move: count again
                }
            }
            else
            {
                Interlocked.Exchange(ref _wantBytes, 0);
                // With freeing not wanted, a standing engine order can never be met, so it is
                // answered as not freed at once rather than waiting out four steps.
                if (Interlocked.Exchange(ref _needBytes, 0) > 0) RoomRoundEnded(false);
            }
            Tally(now);
        }

        // Logs why files stayed on this PC, once per distinct line.
        private static string _lastStayed = "";
        private static void LogStayed(OnDemand.Freed r)
        {
            try
            {
                int left = r.NotOnDrive + r.Different + r.Busy;
                if (left == 0) { _lastStayed = ""; return; }
                StringBuilder sb = new StringBuilder();
                sb.Append("Files on demand: ").Append(left).Append(left == 1 ? " file" : " files").Append(" looked at stayed on this PC");
                sb.Append(" (").Append(r.NotOnDrive).Append(" not on the drive yet, ")
                  .Append(r.Different).Append(" not the same as the drive's, ")
                  .Append(r.Busy).Append(" in use)");
                int k = 0;
                foreach (string n in r.Notes)
                {
                    // At most five notes go into the line, then "..." marks the rest.
                    if (++k > 5) break;
                    sb.Append(k == 1 ? ": " : "; ").Append(n);
                }
                if (r.Notes.Count > 5) sb.Append("; ...");
                string line = sb.ToString();
                // An identical line is not logged twice in a row; an all-clear round resets this
                // so the same line can appear again later.
                if (string.Equals(line, _lastStayed, StringComparison.Ordinal)) return;
                _lastStayed = line;
                Engine.LogLine(line);
            }
            catch (Exception) { }
        }

        // Refreshes the counts and logs the programs that asked for files, at most every half hour.
        private static void Tally(DateTime now)
        {
            if ((now - _lastCountUtc).TotalMinutes < 30) return;
            _lastCountUtc = now;
            try
            {
                OnDemand.LogEachFetch = Settings.OnDemandLog;
                string askers = OnDemand.TakeAskers();
                if (askers.Length > 0) Engine.LogLine("Files on demand: " + askers + ".");
            }
            catch (Exception) { }
            try { _counts = OnDemand.Count(delegate() { return _quit; }); }
            catch (Exception) { }
        }

        // ---- the switch ------------

        // The login as the switch file names it: the first eight bytes of a SHA-256 (hex).
        public static string LoginMark(string login)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The login is trimmed and lowercased before hashing, so case and surrounding
                // spaces do not change the mark; a null login hashes as empty.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("teltalor-on-demand|" + (login ?? "").Trim().ToLowerInvariant()));
                StringBuilder sb = new StringBuilder();
                // Eight bytes as two lowercase hex digits each give the 16 characters the switch
                // file's entries are matched against.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        // What the switch file says for this login: -1 — no answer, 0 — off, 1 — on.
        public static int ParseSwitch(string body, string login)
        {
            try
            {
                if (string.IsNullOrEmpty(body)) return -1;
                Match v = Regex.Match(body, "\"v\"\\s*:\\s*(\\d+)");
                // Only format version 1 is understood; any other or missing version means no
                // answer.
                if (!v.Success || v.Groups[1].Value != "1") return -1;
                Match logins = Regex.Match(body, "\"logins\"\\s*:\\s*\\[([^\\]]*)\\]");
                Match all = Regex.Match(body, "\"all\"\\s*:\\s*(true|false)");
                if (!logins.Success && !all.Success) return -1;
                // "all": true turns it on for every login before the list is even looked at.
                if (all.Success && all.Groups[1].Value == "true") return 1;
                // "all": false with no list means off for everyone.
                if (!logins.Success) return 0;
                string mark = LoginMark(login);
                foreach (Match m in Regex.Matches(logins.Groups[1].Value, "\"([0-9a-fA-F]{16})\""))
                {
                    if (string.Equals(m.Groups[1].Value, mark, StringComparison.OrdinalIgnoreCase)) return 1;
                }
                return 0;
            }
            catch (Exception) { return -1; }
        }

        // Fetches the switch file and stores a changed answer.
        private static void AskSwitch()
        {
            try
            {
                string url = !string.IsNullOrEmpty(SwitchUrlOverride)
                    ? SwitchUrlOverride
                    : Settings.WebBaseUrl + "/teltalor-app/on-demand.json?t="
                      + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                req.UserAgent = "Teltalor Pro Cloud Drive 3.0.4";
                string body;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return;
                    using (Stream s = resp.GetResponseStream())
                    using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                    {
                        // At most 64 Ki characters are read; a longer body is cut off and then
                        // parsed as it stands.
                        char[] buf = new char[65536];
                        int n = sr.ReadBlock(buf, 0, buf.Length);
                        body = new string(buf, 0, n);
                    }
                }
                int mark = ParseSwitch(body, Settings.User);
                if (mark < 0) return;
                bool from = (mark == 1);
                // Only a changed answer is saved and logged, so the half-hourly checks stay quiet
                // otherwise.
                if (from == Settings.OnDemandFromDrive) return;
                Settings.OnDemandFromDrive = from;
                Settings.Save();
                Engine.LogLine("Files on demand: the drive now says " + (from ? "ON" : "OFF") + " for this login."
                               + (Settings.OnDemandChoice.Length > 0
                                  ? " (This PC's own setting on_demand=" + Settings.OnDemandChoice + " comes first.)"
                                  : ""));
            }
            catch (Exception) { }
        }
    }

    // The sweep's own downloads: each path it is working on, and how the path looked when
    // the download started.
    static class OwnWork
    {
        private sealed class Mark
        {
            public long Size;        // what the file was when the download started; -1 — it was not there
            public long WriteTicks;  // its LastWriteTimeUtc.Ticks then
            public int Busy;         // downloads running on it
            public DateTime UntilUtc; // quiet period after the download's last notice
        }

        private static readonly Dictionary<string, Mark> Marks =
            new Dictionary<string, Mark>(StringComparer.OrdinalIgnoreCase);

        // How many times a path was found to be the sweep's own work.
        public static long Explained;

        // The quiet period after a download ends.
        public static int QuietSeconds = 15;

        private static string Key(string fullPath)
        {
            // Trailing backslashes are dropped so a folder path with or without one maps to the
            // same entry.
            return fullPath.TrimEnd('\\');
        }

        // File length and write time; -2 for a folder, -1 for not there at all.
        private static void Stamp(string fullPath, out long size, out long ticks)
        {
            size = -1; ticks = 0;
            try
            {
                FileInfo fi = new FileInfo(fullPath);
                if (fi.Exists) { size = fi.Length; ticks = fi.LastWriteTimeUtc.Ticks; return; }
                DirectoryInfo di = new DirectoryInfo(fullPath);
                // Folders get -2 so they compare equal to each other by length and are told apart
                // only by write time.
                if (di.Exists) { size = -2; ticks = di.LastWriteTimeUtc.Ticks; }   // folders have no length
            }
            catch (Exception) { size = -1; }
        }

        // `starting`: a download on this path begins; false: it ended.
        public static void Note(string fullPath, bool starting)
        {
            if (string.IsNullOrEmpty(fullPath)) return;
            try
            {
                long size = -1, ticks = 0;
                // Only a start takes a stamp; an end never changes the recorded length or write
                // time.
                if (starting) Stamp(fullPath, out size, out ticks);
                string key = Key(fullPath);
                lock (Marks)
                {
                    Mark m;
                    if (!Marks.TryGetValue(key, out m))
                    {
                        // An end with no matching start is ignored rather than creating an entry.
                        if (!starting) return;
                        m = new Mark();
                        Marks[key] = m;
                    }
                    if (starting)
                    {
                        // The first download on the path sets the stamp.
                        if (m.Busy == 0)
                        {
                            m.Size = size;
                            m.WriteTicks = ticks;
                        }
                        m.Busy++;
                    }
                    else
                    {
                        if (m.Busy > 0) m.Busy--;
                        m.UntilUtc = DateTime.UtcNow.AddSeconds(QuietSeconds);
                    }
                    // Past 5000 entries idle expired ones are dropped; busy or still-quiet ones
                    // stay, so the table can stay above 5000.
                    if (Marks.Count > 5000) Prune();
                }
            }
            catch (Exception) { }
        }

        // Drops entries that are idle and past their quiet period.
        private static void Prune()
        {
            DateTime now = DateTime.UtcNow;
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, Mark> kv in Marks)
                if (kv.Value.Busy == 0 && now > kv.Value.UntilUtc) gone.Add(kv.Key);
            foreach (string k in gone) Marks.Remove(k);
        }

        // Is the sweep working on this path right now, or was it within the quiet period?
        public static bool Busy(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            try
            {
                string key = Key(fullPath);
                lock (Marks)
                {
                    if (Marks.Count == 0) return false;
                    Mark m;
                    if (!Marks.TryGetValue(key, out m)) return false;
                    // An expired entry found on lookup is removed here, so old paths are dropped
                    // without a prune.
                    if (m.Busy == 0 && DateTime.UtcNow > m.UntilUtc) { Marks.Remove(key); return false; }
                }
                Interlocked.Increment(ref Explained);
                return true;
            }
            catch (Exception) { return false; }
        }

        // As Busy, but only when the path still has the length and write time it had when
        // the download started.
        public static bool Explains(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            try
            {
                string key = Key(fullPath);
                Mark m;
                lock (Marks)
                {
                    if (Marks.Count == 0) return false;
                    if (!Marks.TryGetValue(key, out m)) return false;
                    if (m.Busy == 0 && DateTime.UtcNow > m.UntilUtc) { Marks.Remove(key); return false; }
                }
                long size, ticks;
                Stamp(fullPath, out size, out ticks);
                // A path that was absent at the start, or is gone now, never counts; only an
                // unchanged length and write time do, so a change made by someone else during the
                // quiet period is not taken for the sweep's own.
                if (size == -1 || m.Size == -1 || size != m.Size || ticks != m.WriteTicks) return false;
                Interlocked.Increment(ref Explained);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void ResetForTests()
        {
            lock (Marks) Marks.Clear();
            Explained = 0;
        }
    }
}
