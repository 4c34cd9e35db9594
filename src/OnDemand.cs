using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Teltalor
{
    /// <summary>
    /// Keeps files of the Teltalor folder as online-only files through Windows' cloud files:
    /// Windows keeps the name, the size and the date, and the contents are brought down
    /// from the drive the first time a program reads the file.  Files not used for a while
    /// are given back to the drive, and turning it off makes the folder ordinary again.
    /// </summary>
    internal static class OnDemand
    {
        public const string ProviderName = "Teltalor Pro Cloud Drive";

        private static readonly object Gate = new object();
        private static Cf.Connection _conn;
        private static string _root;

        public static long FetchedFiles;
        public static long FetchedBytes;
        public static long FreedFiles;
        public static long FreedBytes;
        public static long FailedFetches;
        public static long MadeOnlineFiles;
        public static long EngineUnread;
        public static DateTime LastRoundUtc = DateTime.MinValue;

        // Whether the sync engine must keep out of links in the folder: while on, once it
        // was ever on, or while the folder is a cloud folder.  In doubt it must.
        public static bool EngineMustFollow
        {
            // Any exception from the checks counts as "must follow", so a failing EverOn or a disk
            // error never lets the engine walk into links.
            get { try { return Active || EverOn.Invoke() || RootIsCloudFolder(); } catch (Exception) { return true; } }
        }

        // True when the Teltalor folder IS a cloud folder right now.
        public static bool RootIsCloudFolder()
        {
            string root = Folder();
            if (string.IsNullOrEmpty(root)) return false;
            Cf.Look look = Cf.LookAt(root.TrimEnd('\\'));
            // 0x400 is the reparse-point attribute; a cloud folder needs both that bit and a cloud
            // reparse tag.
            return look != null && (look.Attributes & 0x400u) != 0 && Cf.IsCloudTag(look.ReparseTag);
        }

        /// <summary>
        /// Brackets a change this app makes itself so the engine can tell it from a change by the
        /// user; failures in the callback are swallowed so they never stop the change.
        /// </summary>
        private static void Mark(string path, bool starting)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { Working(path, starting); } catch (Exception) { }
        }

        /// <summary>
        /// Logging must never throw into a Windows callback or a fetch, so every failure here is
        /// dropped.
        /// </summary>
        private static void Say(string s)
        {
            try { Log("Files on demand: " + s); } catch (Exception) { }
        }

        // Whether files can be kept online only, and if not, the reason.  Cloud files need
        // Windows 10 version 1709 or later and an NTFS disk.
        public static string WhyNot()
        {
            try
            {
                Cf.CF_PLATFORM_INFO info;
                int hr = Cf.CfGetPlatformInfo(out info);
                if (hr != 0) return "Windows would not say which version of its cloud files it has (" + Cf.Hex(hr) + ")";
                // Build 16299 is Windows 10 version 1709, the first build that has the cloud files
                // calls used here.
                if (info.BuildNumber < 16299) return "it needs Windows 10 version 1709 or later";
            }
            catch (DllNotFoundException) { return "it needs Windows 10 version 1709 or later"; }
            catch (EntryPointNotFoundException) { return "it needs Windows 10 version 1709 or later"; }
            catch (Exception e) { return "Windows' cloud files could not be reached (" + e.GetType().Name + ")"; }
            // The disk is looked at only after the platform check passes, so an older Windows
            // reports the version reason and not a disk one.
            try
            {
                string root = Folder();
                if (string.IsNullOrEmpty(root)) return "the Teltalor folder is not set";
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && !string.Equals(di.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                    return "the Teltalor folder is on a disk that is not NTFS (" + di.DriveFormat + ")";
            }
            catch (Exception) { return "the disk the Teltalor folder is on could not be looked at"; }
            return null;
        }

        /// <summary>
        /// Turns the feature on for the Teltalor folder. Returns null when it is on (or was already
        /// on) and otherwise the reason it is not. Every step runs under Gate, so two callers never
        /// register or connect the folder twice.
        /// </summary>
        public static string Start()
        {
            lock (Gate)
            {
                // Already connected: starting again does nothing and counts as success.
                if (_conn != null) return null;
                string no = WhyNot();
                if (no != null) return no;
                // Trailing backslashes are trimmed so that root + "\\" prefix checks and
                // Substring(root.Length + 1) elsewhere line up.
                string root = Folder().TrimEnd('\\');
                if (!Directory.Exists(root)) return "the Teltalor folder is not there yet";
                try
                {
                    // The mark that the folder has been a cloud folder is saved before anything else.
                    MarkEverOn();
                    // The mark is read back before Windows is touched. If it did not stick, the
                    // engine could later treat the folder as ordinary and follow links, so nothing
                    // goes ahead.
                    if (!EverOn()) return "the setting that keeps the sync engine safe could not be saved";
                    // Failure is ignored: on builds without this call, placeholders simply behave
                    // as the default for this process.
                    try { Cf.RtlSetProcessPlaceholderCompatibilityMode(2); } catch (Exception) { }
                    // Fetches run side by side, each on a connection of its own.
                    if (ServicePointManager.DefaultConnectionLimit < 24) ServicePointManager.DefaultConnectionLimit = 24;
                    // If the first registration is refused it is tried once more with the last
                    // argument at 2 instead of 3; only the second result decides.
                    int hr = Cf.Register(root, ProviderName, Version, ProviderId, 2, 4, 3, 0x100u, 3u);
                    if (hr != 0)
                    {
                        // Tried again with fewer setup flags.
                        hr = Cf.Register(root, ProviderName, Version, ProviderId, 2, 4, 3, 0x100u, 2u);
                    }
                    if (hr != 0) return "Windows would not take the Teltalor folder as a cloud folder (" + Cf.Hex(hr) + ")";
                    // Directory listings are not answered by this app, because the folders hold
                    // their own placeholders.
                    Cf.Connection conn = new Cf.Connection();
                    conn.AnswerFolders = false;
                    conn.OnFetch = OnFetch;
                    conn.OnCancel = OnCancel;
                    // Noticed is copied to a local first so that a handler removed between the
                    // null check and the call is not invoked as null; handler exceptions never
                    // reach Windows.
                    conn.OnNotice = delegate(Cf.Notice n) { Action<Cf.Notice> h = Noticed; if (h != null) try { h(n); } catch (Exception) { } };
                    conn.OnError = delegate(string s) { Say("Windows callback: " + s); };
                    hr = conn.Connect(root);
                    // On this failure the folder stays registered but _conn stays null, so Active
                    // is false and a later Start tries again.
                    if (hr != 0) return "Windows would not connect the Teltalor folder (" + Cf.Hex(hr) + ")";
                    // A folder in which online-only files cannot be told apart is not turned on.
                    string trust = MarksNotSeen(root);
                    // The connection is dropped before returning, so Active stays false and
                    // nothing is served from a folder whose online-only files cannot be
                    // recognised.
                    if (trust != null) { try { conn.Dispose(); } catch (Exception) { } return trust; }
                    // _conn and _root are set only after every check has passed; Active depends on
                    // _conn alone.
                    _conn = conn;
                    _root = root;
                    Say("on for " + root + " (files not used for " + Days + " days are kept online only).");
                    return null;
                }
                catch (Exception e)
                {
                    return "it could not be started (" + e.GetType().Name + ": " + e.Message + ")";
                }
            }
        }

        // Makes one online-only file in the folder and checks that a listing shows it as one,
        // then takes it off again.  null means it worked; any other string is the reason.
        private static string MarksNotSeen(string root)
        {
            // Leftovers from earlier checks.
            try
            {
                // Leftover check files are cleared first so that an earlier run that died part way
                // does not leave them behind.
                foreach (string left in Directory.GetFiles(root, "~$teltalor-check-*.tmp"))
                {
                    try { File.Delete(left); } catch (Exception) { }
                }
            }
            catch (Exception) { }
            // Eight hex digits of a new GUID keep the name unique between runs; the "~$" start and
            // ".tmp" end match the leftover pattern above.
            string name = "~$teltalor-check-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            string full = Path.Combine(root, name);
            try
            {
                OdLabel want = new OdLabel();
                want.Path = "~check";
                // The size 4321 is an arbitrary value that the listing must echo back, which
                // proves the listing reads the placeholder's own size.
                want.Size = 4321L;
                Cf.NewItem item = new Cf.NewItem();
                item.Name = name;
                item.Size = 4321L;
                item.ModifiedUtc = DateTime.UtcNow;
                item.Identity = want.Bytes();
                List<Cf.NewItem> items = new List<Cf.NewItem>();
                items.Add(item);
                uint ignored;
                int made = Cf.CreatePlaceholders(root, items, out ignored);
                if (made != 0 || item.Result != 0)
                    return "Windows would not make an online-only file in the Teltalor folder (" + Cf.Hex(item.Result != 0 ? item.Result : made) + ")";
                List<Cf.Entry> listing = Cf.ListFolder(root);
                if (listing == null) return "the Teltalor folder could not be read";
                foreach (Cf.Entry e in listing)
                {
                    if (!string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // The file must show as a cloud entry, as not present here, and with the given
                    // size; any other combination means the attributes cannot be relied on.
                    if (e.IsCloud && e.Freed && e.Size == 4321L) return null;
                    return "this app cannot see which files are online-only on this PC (Windows shows it attributes 0x" + e.Attributes.ToString("X") + ")";
                }
                return "an online-only file made in the Teltalor folder did not show up in it";
            }
            catch (Exception e) { return "the check that online-only files can be told apart failed (" + e.GetType().Name + ")"; }
            finally
            {
                // The check file is always removed, whether the check passed, failed or threw.
                try { if (File.Exists(full)) File.Delete(full); } catch (Exception) { }
            }
        }

        /// <summary>
        /// _conn is cleared under the lock but disposed outside it, so a slow dispose never holds
        /// Gate while Windows callbacks need it.
        /// </summary>
        public static void Stop()
        {
            Cf.Connection conn;
            lock (Gate) { conn = _conn; _conn = null; }
            if (conn != null) try { conn.Dispose(); } catch (Exception) { }
        }

        public static string Version = "3.0";

        public static readonly Guid ProviderId = new Guid("5a3c3c9e-7f0b-4d0e-9b57-56415558d301");

        // How many KeepWhole calls are under way.
        private static int _keeping;

        /// <summary>
        /// Lets other code tell that a file is being made whole by this app right now, so that
        /// change is not mistaken for one by the user.
        /// </summary>
        public static bool KeepingWhole { get { return Thread.VolatileRead(ref _keeping) > 0; } }

        // Brings an online-only file down and makes it an ordinary file.  Nothing is done
        // while it is not on.
        public static void KeepWhole(string fullPath)
        {
            try
            {
                if (!Active || string.IsNullOrEmpty(fullPath)) return;
                Cf.Look look = Cf.LookAt(fullPath);
                // 0x10 is the directory attribute: folders, non-placeholders and unknown paths are
                // left alone.
                if (look == null || (look.Attributes & 0x10u) != 0 || !look.IsPlaceholder) return;
                // 0x400000 is recall-on-data-access and 0x1000 is offline; with neither bit set
                // the contents are already here, so there is nothing to bring down.
                if ((look.Attributes & 0x401000u) == 0) return;
                Interlocked.Increment(ref _keeping);
                try
                {
                    // The contents come down before the placeholder is turned ordinary; turning it
                    // first would leave an ordinary file with no contents.
                    int hr = Cf.Hydrate(fullPath);
                    if (hr != 0)
                    {
                        Say("\"" + Path.GetFileName(fullPath) + "\" is kept online only and now has a name that is never synced, and it could not be brought down (" + Cf.Hex(hr) + "). Give it its old name back, or open it, so that its contents are not left behind.");
                        return;
                    }
                    Mark(fullPath, true);
                    // The Mark pair always closes, even when MakeOrdinary throws.
                    try { Cf.MakeOrdinary(fullPath); } finally { Mark(fullPath, false); }
                }
                finally
                {
                    Interlocked.Decrement(ref _keeping);
                }
            }
            catch (Exception) { }
        }

        public static string LastProblem = "";

        // True when the on-demand folder is currently connected by this app.
        public static bool Active { get { lock (Gate) { return _conn != null; } } }

        // The Teltalor folder.
        public static Func<string> Folder = delegate { return null; };
        // A fresh authenticated connection to the drive, or null when there is none.
        public static Func<DavClient> NewDrive = delegate { return null; };
        // Report a message to the log.
        public static Action<string> Log = delegate(string s) { };
        // Bytes free on the disk the Teltalor folder is on, and the floor to keep free on it.
        public static Func<long> FreeBytes = delegate { return long.MaxValue; };
        public static Func<long> ComfortBytes = delegate { return 0L; };
        // The clock the freeing round uses (UTC).
        public static Func<DateTime> Now = delegate { return DateTime.UtcNow; };
        // Ask the engine to sync now.
        public static Action AskForSync = delegate { };
        // Whether the folder has ever been a cloud folder, and saving that it is.
        public static Func<bool> EverOn = delegate { return false; };
        public static Action MarkEverOn = delegate { };
        // A path starts or ends being changed by this app itself.
        public static Action<string, bool> Working = delegate(string path, bool starting) { };
        // Bytes that must stay free on the disk after a fetch; 0 means no floor.
        public static Func<long> FloorBytes = delegate { return 0L; };
        // Ask for room to be made, with how many bytes are needed now.
        public static Action<long> WantRoom = delegate(long bytes) { };
        // Show a notice: title and text.
        public static Action<string, string> Tell = delegate(string title, string text) { };
        // Show the notice for a download that is taking a while: title, text and the program waiting for it.
        public static Action<string, string, string> TellComing = delegate(string title, string text, string program) { };
        public static int SlowAfterMs = 2000;
        public static int StillEveryMs = 45000;

        /// <summary>
        /// Days is read by the freeing round; 0 or less puts every file not used in the last ten
        /// minutes up for freeing.
        /// </summary>
        public static int Days = 7;    // Keep online-only: files not used for this many days
        /// <summary>
        /// 64 KB: smaller files save too little disk space to be worth a trip to the drive.
        /// </summary>
        public static long MinBytes = 64 * 1024L;    // Files smaller than this are kept here
        public static int MaxFetches = 8;
        public static int PauseMs = 250;
        /// <summary>
        /// Compared with paths that use '/' by Under; the round converts backslashes and trims
        /// slashes first.
        /// </summary>
        public static string OnlyUnder = "";   // "" = the whole Teltalor folder; a path relative to it = only that folder

        public static Action<Cf.Notice> Noticed;
        public static bool LogEachFetch;
        internal static int HoldFetchMs;

        private static string _linkArgs = "";
        private static string _linkArgsFor = "";
        private static DateTime _linkArgsAt = DateTime.MinValue;
        // The links below a folder, as paths relative to it.
        public static Func<string, List<string>> LinkFinder = Cf.FindLinks;

        public class OffResult
        {
            public bool Done;       // the folder is an ordinary folder again
            public int Brought;     // files brought back from the drive
            public int Ordinary;    // files turned back into ordinary files
            public int Folders;     // folders turned back into ordinary folders
            public int Removed;     // online-only files removed (they are on the drive)
            public int Failed;
            public string Why = "";
        }

        public class Leaving
        {
            public int Shells;      // online-only files that held nothing here, removed
            public int Brought;
            public int Files;
            public int Folders;
            public int Failed;
        }

        // Turning it off: every online-only file is brought down (unless there is not room
        // for all of them), every cloud file and folder is made ordinary, deepest folders
        // first, and the folder is handed back to Windows.
        public static OffResult TurnOff(Func<bool> stop)
        {
            return TurnOff(stop, false);
        }

        // leaveOnline: online-only files are removed from this PC instead of brought down;
        // their copy on the drive is untouched.
        public static OffResult TurnOff(Func<bool> stop, bool leaveOnline)
        {
            OffResult r = new OffResult();
            string root;
            lock (Gate) { root = _root; }
            if (root == null || !Active) { r.Why = "it is not on"; return r; }

            if (!leaveOnline)
            {
                // Every online-only file is sized up front. Turning off refuses to start when
                // bringing all of them down would push free space below ComfortBytes, so the disk
                // is never filled half way through. Example: 30 GB needed, 40 GB free and a 12 GB
                // comfort floor gives 40 - 30 = 10 < 12, so it refuses.
                long need = 0;
                Walk(root, "", delegate(string rel, Cf.Entry e) { if (!e.IsDir && e.Freed) need += e.Size; return true; }, stop);
                long available = FreeBytes();
                if (need > 0 && available - need < ComfortBytes())
                {
                    r.Why = "bringing every file back needs " + Words(need) + " and this PC has " + Words(available) + " free";
                    return r;
                }
            }

            bool stopped = false;
            List<string> folders = new List<string>();
            Walk(root, "", delegate(string rel, Cf.Entry e)
            {
                if (stop != null && stop()) { stopped = true; return false; }
                // Folders are only collected here. Making a folder ordinary while files inside it
                // are still cloud files is not tried.
                if (e.IsDir) { if (e.IsCloud) folders.Add(rel); return true; }
                // Files that are already ordinary are not touched.
                if (!e.IsCloud) return true;
                string full = Local(root, rel);
                if (e.Freed)
                {
                    if (leaveOnline)
                    {
                        // Deleting an online-only placeholder removes only the local entry; the
                        // drive copy is untouched.
                        try { File.Delete(full); r.Removed++; }
                        catch (Exception) { r.Failed++; if (r.Why.Length == 0) r.Why = rel + " could not be taken off this PC"; }
                        return true;
                    }
                    int hr = Cf.Hydrate(full);
                    // A file that could not be brought down is not made ordinary, because that
                    // would leave an empty ordinary file.
                    if (hr != 0) { r.Failed++; if (r.Why.Length == 0) r.Why = rel + " could not be brought back (" + Cf.Hex(hr) + ")"; return true; }
                    r.Brought++;
                }
                Mark(full, true);
                int hr2 = Cf.MakeOrdinary(full);
                Mark(full, false);
                if (hr2 != 0) { r.Failed++; if (r.Why.Length == 0) r.Why = rel + " could not be made an ordinary file (" + Cf.Hex(hr2) + ")"; }
                else r.Ordinary++;
                return true;
            }, stop);

            if (stopped) { r.Why = "stopped part way"; return r; }
            // Any failure leaves the folder registered and connected, so the files that are still
            // online only can still be opened.
            if (r.Failed > 0) return r;   // the folder stays on-demand so the remaining files can still be opened

            // Deepest first.
            folders.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
            foreach (string dir in folders)
            {
                int hr = Cf.MakeOrdinaryFolder(Local(root, dir));
                if (hr != 0) { r.Failed++; if (r.Why.Length == 0) r.Why = "the folder " + dir + " could not be made an ordinary folder (" + Cf.Hex(hr) + ")"; }
                else r.Folders++;
            }
            if (r.Failed > 0) return r;

            // The connection is closed before unregistering, so no callback arrives for a root
            // that is going away.
            Stop();
            int hr3 = Cf.CfUnregisterSyncRoot(root);
            if (hr3 != 0) { r.Why = "Windows would not let go of the folder (" + Cf.Hex(hr3) + ")"; return r; }
            r.Done = true;
            Say("switched off: " + (leaveOnline ? r.Removed + " online-only files taken off this PC (they are on the drive)" : r.Brought + " files brought back") + ", the folder is an ordinary folder again.");
            return r;
        }

        // Makes every folder from the root down to relDir a cloud folder.  known holds the
        // folders already checked (null checks every time).  False when a folder is missing,
        // is a link or junction, or cannot be made a cloud folder.
        private static bool CloudAllTheWay(string root, string relDir, HashSet<string> known)
        {
            if (string.IsNullOrEmpty(relDir)) return true;   // the root itself is already set up
            string cur = "";
            // relDir uses '/' separators; each prefix is checked in turn, from the top down.
            string[] parts = relDir.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                string seg = parts[i];
                cur = cur.Length == 0 ? seg : cur + "/" + seg;
                // known caches prefixes already found to be cloud folders, so a batch pays for
                // each folder only once.
                if (known != null && known.Contains(cur)) continue;

                string full = Local(root, cur);
                Cf.Look look = Cf.LookAt(full);
                if (look == null || (look.Attributes & 0x10u) == 0) return false;
                // 0xA000000C is the symbolic link tag and 0xA0000003 the mount point (junction)
                // tag. These are never turned into cloud folders, so a placeholder can never be
                // made through a link outside the folder.
                if ((look.Attributes & 0x400u) != 0 &&
                    (look.ReparseTag == 0xA000000Cu || look.ReparseTag == 0xA0000003u))
                    return false;

                // A folder that is already a placeholder needs nothing; any other folder is
                // converted, and one refusal stops the whole chain.
                if (!look.IsPlaceholder && MakeCloud(full) != 0) return false;

                if (known != null) known.Add(cur);
            }
            return true;
        }

        private static int MakeCloud(string dir)
        {
            Mark(dir, true);
            try { return Cf.MakeCloudFolder(dir); }
            finally { Mark(dir, false); }
        }

        // Every folder that is not a cloud folder yet is made one.  Returns how many were made.
        public static int CloudFolders(Func<bool> stop)
        {
            string root;
            lock (Gate) { root = _root; }
            if (root == null || !Active) return 0;
            int made = 0;
            try
            {
                Walk(root, "", delegate(string rel, Cf.Entry e)
                {
                    if (!e.IsDir || e.IsCloud) return true;
                    if (MakeCloud(Local(root, rel)) == 0) made++;
                    return true;
                }, stop);
            }
            catch (Exception) { }
            return made;
        }

        // Makes a folder inside the Teltalor folder, the folders above it and every folder
        // below it cloud folders.
        public static void CloudFolder(string fullPath)
        {
            try
            {
                string root;
                lock (Gate) { root = _root; }
                if (root == null || !Active || string.IsNullOrEmpty(fullPath)) return;
                string full = fullPath.TrimEnd('\\');
                // Only paths strictly inside the root are handled. The prefix includes the
                // separator, so "C:\\Fen2" is not mistaken for being inside "C:\\Fen".
                if (full.Length <= root.Length + 1 || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                string rel = full.Substring(root.Length + 1).Replace('\\', '/');
                // The chain above must succeed first; otherwise the subtree is left as it is.
                if (!CloudAllTheWay(root, rel, null)) return;
                Walk(root, rel, delegate(string child, Cf.Entry e)
                {
                    // Folders below are converted one by one on a best-effort basis, and failures
                    // are ignored.
                    if (e.IsDir && !e.IsCloud) MakeCloud(Local(root, child));
                    return true;
                }, null);
            }
            catch (Exception) { }
        }

        // Turns a file or folder back into ordinary files and folders.  An online-only file
        // is brought down when keep is set and there is room for it, and otherwise removed
        // (it is on the drive).
        public static Leaving ReadyToLeave(string path, bool keep)
        {
            Leaving r = new Leaving();
            try
            {
                if (string.IsNullOrEmpty(path) || !EngineMustFollow) return r;
                string top = path.TrimEnd('\\');
                Cf.Look look = Cf.LookAt(top);
                if (look == null) return r;
                // A path that is itself a link or junction is left alone, so nothing outside the
                // folder is changed.
                if ((look.Attributes & 0x400u) != 0 && (look.ReparseTag == 0xA000000Cu || look.ReparseTag == 0xA0000003u)) return r;
                // A one-slot array that LeaveFile fills the first time it is needed, so one drive
                // connection is shared by the whole walk and opened only when something fails.
                DavClient[] drive = new DavClient[1];
                if ((look.Attributes & 0x10u) == 0)
                {
                    LeaveFile(top, look.Size, look.IsPlaceholder, look.IsPlaceholder && (look.Attributes & 0x401000u) != 0, keep, drive, r);
                    return r;
                }
                List<string> folders = new List<string>();
                // The top folder is added to the list last, and it has the shortest path, so the
                // sort below makes it ordinary after everything inside it.
                if (look.IsPlaceholder) folders.Add(top);
                Walk(top, "", delegate(string rel, Cf.Entry e)
                {
                    string full = Local(top, rel);
                    if (e.IsDir) { if (e.IsCloud) folders.Add(full); return true; }
                    LeaveFile(full, e.Size, e.IsCloud, e.IsCloud && e.Freed, keep, drive, r);
                    return true;
                }, null);
                // Folders stay cloud folders when any file failed, so the files still inside them
                // stay openable.
                if (r.Failed > 0) return r;
                folders.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
                foreach (string dir in folders)
                {
                    if (Cf.MakeOrdinaryFolder(dir) == 0) r.Folders++;
                    else r.Failed++;
                }
                if (r.Shells > 0)
                    Say(r.Shells + " online-only file" + (r.Shells == 1 ? "" : "s") + " in \"" + Path.GetFileName(top) + "\" held nothing on this PC and " + (r.Shells == 1 ? "was" : "were") + " not kept with it: " + (r.Shells == 1 ? "it is" : "they are") + " on the drive.");
            }
            catch (Exception) { r.Failed++; }
            return r;
        }

        /// <summary>
        /// shell means the file has no contents on this PC. When keep is not set it is deleted,
        /// because the drive holds it.
        /// </summary>
        private static void LeaveFile(string full, long size, bool cloud, bool shell, bool keep, DavClient[] drive, Leaving r)
        {
            if (!cloud) return;
            try
            {
                if (shell)
                {
                    if (!keep)
                    {
                        File.Delete(full);
                        r.Shells++;
                        return;
                    }
                    // When bringing the file down would push free space below the comfort floor,
                    // the file is counted as a failure and left as a placeholder.
                    if (FreeBytes() - size < ComfortBytes()) { r.Failed++; return; }
                    // 0x8007016A is used as the failure when not connected, because nothing can
                    // serve the fetch then.
                    int hr = Active ? Cf.Hydrate(full) : unchecked((int)0x8007016A);
                    if (hr != 0)
                    {
                        if (drive[0] == null)
                        {
                            try { drive[0] = NewDrive(); } catch (Exception) { }
                        }
                        // A file that could not be brought down is deleted only if the drive shows
                        // it is gone or changed. A placeholder for a file that still exists is
                        // never lost just because a fetch failed.
                        if (drive[0] != null && StandsForNothing(full, drive[0]))
                        {
                            File.Delete(full);
                            r.Shells++;
                            return;
                        }
                        r.Failed++;
                        return;
                    }
                    r.Brought++;
                }
                Mark(full, true);
                int hr2 = Cf.MakeOrdinary(full);
                Mark(full, false);
                if (hr2 == 0) r.Files++; else r.Failed++;
            }
            catch (Exception) { r.Failed++; }
        }

        private static string Local(string root, string rel)
        {
            // An empty rel means the root itself. Otherwise '/' is mapped to the local separator
            // for the local path.
            return rel.Length == 0 ? root : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        // A path relative to the Teltalor folder as the drive names it; null when it has an empty part.
        public static string DrivePath(string localRel)
        {
            // The empty path stands for the root. null (an empty part, as in "a//b" or a leading
            // '/') tells callers that the path has no drive form.
            if (string.IsNullOrEmpty(localRel)) return "";
            string[] parts = localRel.Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) return null;
                parts[i] = LocalNames.ToDrive(parts[i]);
            }
            return string.Join("/", parts);
        }

        // Whether a drive name can be used on this PC as it is.
        public static bool PlainName(string driveName)
        {
            // A name counts as plain only if the PC accepts it and both name mappings leave it
            // unchanged, so the local and drive names are one and the same.
            if (string.IsNullOrEmpty(driveName)) return false;
            if (OdNames.WhyNotOnPc(driveName) != null) return false;
            if (LocalNames.ToLocal(driveName) != driveName) return false;
            if (LocalNames.ToDrive(driveName) != driveName) return false;
            return true;
        }

        public static string Words(long bytes)
        {
            // Binary units: 1073741824 = 1024^3. Example: 1610612736 bytes gives "1.5 GB".
            // Anything under 1 MB shows as KB, with at least "1 KB", so 0 bytes reads "1 KB".
            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1L, bytes / 1024L).ToString(CultureInfo.InvariantCulture) + " KB";
        }

        // Visits everything below root/rel (links are skipped); visit returns false to stop.
        private static void Walk(string root, string rel, Func<string, Cf.Entry, bool> visit, Func<bool> stop)
        {
            Stack<string> todo = new Stack<string>();
            todo.Push(rel);
            while (todo.Count > 0)
            {
                if (stop != null && stop()) return;
                string dir = todo.Pop();
                List<Cf.Entry> listing = Cf.ListFolder(Local(root, dir));
                // An unreadable folder is skipped, and the walk continues with the rest.
                if (listing == null) continue;
                foreach (Cf.Entry e in listing)
                {
                    string child = dir.Length == 0 ? e.Name : dir + "/" + e.Name;
                    // Links are neither visited nor entered, so a walk never leaves the tree or
                    // loops through a junction.
                    if (e.IsLink) continue;
                    if (!visit(child, e)) return;
                    if (e.IsDir) todo.Push(child);
                }
            }
        }

        // The engine's filter arguments that keep it out of every link in the Teltalor folder.
        public static string LinkFilterArgs()
        {
            string folder = null;
            try { folder = Folder(); } catch (Exception) { }
            return LinkFilterArgsFor(folder);
        }

        // Filter arguments for the links below localDir ("" when none are needed, null when
        // the folder could not be looked through).  A result is reused for two seconds.
        public static string LinkFilterArgsFor(string localDir)
        {
            if (string.IsNullOrEmpty(localDir) || !EngineMustFollow) return "";
            string dir = localDir.TrimEnd('\\');
            lock (Gate)
            {
                // Only this check runs under Gate. The tree is walked outside the lock, so Active
                // and Start are never held up by a long walk.
                if (string.Equals(_linkArgsFor, dir, StringComparison.OrdinalIgnoreCase) && (DateTime.UtcNow - _linkArgsAt).TotalSeconds < 2) return _linkArgs;
            }
            StringBuilder s = new StringBuilder();
            try
            {
                if (Directory.Exists(dir))
                {
                    foreach (string link in LinkFinder(dir))
                    {
                        // A link with no drive path (it has an empty part) falls back to its local
                        // relative path.
                        string escaped = FilterEscape(DrivePath(link) ?? link);
                        // A pattern that holds a quote could not be quoted safely on the argument
                        // line, so that link is dropped.
                        if (escaped.IndexOf('"') >= 0) continue;
                        // Two filters for each link: one excludes everything below it and one
                        // excludes the link itself.
                        s.Append(" --filter \"- /" + escaped + "/**\" --filter \"- /" + escaped + "\"");
                    }
                }
            }
            catch (Exception) { return null; }
            lock (Gate)
            {
                _linkArgs = s.ToString();
                _linkArgsFor = dir;
                _linkArgsAt = DateTime.UtcNow;
                return _linkArgs;
            }
        }

        // Escapes the characters a filter pattern gives a meaning to.
        public static string FilterEscape(string path)
        {
            StringBuilder s = new StringBuilder();
            foreach (char ch in path)
            {
                if (ch == '\\' || ch == '*' || ch == '?' || ch == '[' || ch == ']' || ch == '{' || ch == '}') s.Append('\\');
                s.Append(ch);
            }
            return s.ToString();
        }

        // A drive time - epoch nanoseconds, or local "yyyy-MM-dd HH:mm:ss" - as epoch
        // nanoseconds; false when it cannot be told.
        public static bool WhenToNanos(string when, out long nanos)
        {
            nanos = 0;
            if (string.IsNullOrEmpty(when)) return false;
            if (long.TryParse(when, NumberStyles.None, CultureInfo.InvariantCulture, out nanos)) return nanos > 0;
            nanos = 0;
            // Only the first 19 characters, "yyyy-MM-dd HH:mm:ss", are parsed. Any fraction or
            // zone after them is ignored.
            string head = when.Length > 19 ? when.Substring(0, 19) : when;
            DateTime local;
            if (!DateTime.TryParseExact(head, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out local)) return false;
            try
            {
                local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
                // Times that fall in a daylight-saving overlap or gap map to no single instant, so
                // they are refused rather than guessed.
                if (TimeZoneInfo.Local.IsAmbiguousTime(local) || TimeZoneInfo.Local.IsInvalidTime(local)) return false;
                DateTime utc = TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local);
                // 621355968000000000 ticks separate year 1 from 1970. One tick is 100 ns, so
                // nanoseconds are ticks * 100.
                long ticks = utc.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
                if (ticks <= 0) return false;
                nanos = ticks * 100;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Whether an entry has the given size and (within a second) the given time.
        private static bool StandsFor(Cf.Entry e, long size, long nanos)
        {
            if (e.Size != size) return false;
            if (nanos <= 0) return true;
            // 116444736000000000 is the 100 ns interval count from 1601 to 1970, which turns the
            // FILETIME into Unix time. Multiplying by 100 gives nanoseconds.
            long written = (e.Written - 116444736000000000L) * 100;
            long diff = written > nanos ? written - nanos : nanos - written;
            // A one-second tolerance absorbs sub-second precision the drive or the file system
            // drops. A nanos of 0 or less skips the time check.
            return diff < 1000000000L;
        }

        public class MadeOnline
        {
            public int Files;
            public long Bytes;
            public int Left;      // left to be downloaded normally with the next sync
            public int Here;      // the path already had something in it - not touched
            public int Renewed;   // was an online-only file for an older version - given the drive's version
            public int Gone;      // an online-only file for something no longer on the drive - taken off
            public string FirstProblem = "";
        }

        // The drive's files by drive path, with "size<TAB>when" each: each one is written
        // into the Teltalor folder as an online-only file.  Something already at the path is
        // not replaced unless it is an online-only file for another version.  Names this PC
        // cannot hold are left for the usual download.
        public static MadeOnline MakeOnline(IDictionary<string, string> driveFiles, Func<bool> stop)
        {
            return MakeOnline(driveFiles, true, stop);
        }

        /// <summary>
        /// makeNew false only renews or removes existing placeholders and creates no new ones;
        /// every new file is left for the download.
        /// </summary>
        public static MadeOnline MakeOnline(IDictionary<string, string> driveFiles, bool makeNew, Func<bool> stop)
        {
            MadeOnline r = new MadeOnline();
            string root;
            lock (Gate) { root = _root; }
            if (root == null || !Active || driveFiles == null) return r;
            if (makeNew)
            {
                // No connection to the drive means everything is left for the download.
                DavClient probe = null;
                try { probe = NewDrive(); } catch (Exception) { }
                if (probe == null) makeNew = false;
            }

            HashSet<string> cloudDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Online-only files for paths the drive no longer lists are checked and taken off.
            try
            {
                HashSet<string> onDrive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keys are trimmed of slashes so they match DrivePath output, which has none.
                foreach (string dp in driveFiles.Keys) onDrive.Add((dp ?? "").Trim('/'));
                List<string> doubtful = new List<string>();
                Walk(root, "", delegate(string rel, Cf.Entry e)
                {
                    if (e.IsDir || !e.IsCloud || !e.Freed) return true;   // only online-only files
                    string back = DrivePath(rel);
                    // A path with no drive form is never taken off here, because there is nothing
                    // to compare it against.
                    if (back == null || onDrive.Contains(back)) return true;
                    doubtful.Add(rel);
                    return true;
                }, stop);
                // These are only doubtful. TakeOffDead asks the drive before anything is deleted.
                if (doubtful.Count > 0) r.Gone = TakeOffDead(root, doubtful, stop);
            }
            catch (Exception) { }

            // Grouped by folder.
            Dictionary<string, List<Wanted>> perDir = new Dictionary<string, List<Wanted>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> fv in driveFiles)
            {
                string path = (fv.Key ?? "").Trim('/');
                if (path.Length == 0) continue;
                string[] bits = (fv.Value ?? "").Split('\t');
                long size, when;
                // A bad size or time leaves the file for the normal download, never a placeholder
                // with wrong metadata.
                if (bits.Length < 2 || !long.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || !WhenToNanos(bits[1], out when))
                {
                    r.Left++;
                    continue;
                }
                int cut = path.LastIndexOf('/');
                string dir = cut < 0 ? "" : path.Substring(0, cut);
                Wanted w = new Wanted();
                w.Name = cut < 0 ? path : path.Substring(cut + 1);
                w.Size = size;
                w.Nanos = when;
                List<Wanted> list;
                if (!perDir.TryGetValue(dir, out list)) { list = new List<Wanted>(); perDir[dir] = list; }
                list.Add(w);
            }

            List<string> dirKeys = new List<string>(perDir.Keys);
            // Ordinal order means a parent folder's key ("a") sorts before its children's ("a/b"),
            // so parents are handled first.
            dirKeys.Sort(StringComparer.Ordinal);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (string dir in dirKeys)
            {
                if (stop != null && stop()) break;
                List<Wanted> list = perDir[dir];
                // A folder whose name this PC cannot hold as it is is left for the download.
                bool clean = true;
                if (dir.Length > 0)
                {
                    foreach (string part in dir.Split('/'))
                    {
                        if (PlainName(part)) continue;   // the same rules as for file names
                        clean = false;
                        break;
                    }
                }
                if (!clean) { r.Left += list.Count; continue; }
                string localDir = Local(root, dir);
                try
                {
                    // A file standing where the folder should be blocks the folder, and everything
                    // in it is left.
                    if (File.Exists(localDir)) { r.Left += list.Count; continue; }
                    // Without a drive connection, missing folders are not created.
                    if (!makeNew && !Directory.Exists(localDir)) { r.Left += list.Count; continue; }
                    Directory.CreateDirectory(localDir);
                }
                catch (Exception e) { r.Left += list.Count; if (r.FirstProblem.Length == 0) r.FirstProblem = "the folder " + dir + " could not be made (" + e.Message + ")"; continue; }
                if (!CloudAllTheWay(root, dir, cloudDirs)) { r.Left += list.Count; if (r.FirstProblem.Length == 0) r.FirstProblem = "the folder " + dir + " could not be made a cloud folder"; continue; }

                // What this folder holds already; a listing that fails leaves every entry for the download.
                Dictionary<string, Cf.Entry> have = new Dictionary<string, Cf.Entry>(StringComparer.OrdinalIgnoreCase);
                List<Cf.Entry> listing = Cf.ListFolder(localDir);
                if (listing == null) { r.Left += list.Count; continue; }
                foreach (Cf.Entry e in listing) have[e.Name] = e;

                List<Cf.NewItem> batch = new List<Cf.NewItem>();
                foreach (Wanted w in list)
                {
                    Cf.Entry got;
                    if (have.TryGetValue(w.Name, out got))
                    {
                        // Only an online-only file with another size or date is replaced;
                        // anything else in the way stays.
                        bool stale = got != null && !got.IsDir && got.IsCloud && got.Freed &&
                            !StandsFor(got, w.Size, w.Nanos);
                        if (!stale) { r.Here++; continue; }
                        try { File.Delete(Path.Combine(localDir, got.Name)); }
                        catch (Exception) { r.Here++; continue; }
                        r.Renewed++;
                    }
                    if (!makeNew) { r.Left++; continue; }

                    byte[] info = new OdLabel {
                        Path = dir.Length == 0 ? w.Name : dir + "/" + w.Name,
                        Size = w.Size,
                        Mtime = w.Nanos / 1000000000L }.Bytes();
                    // Empty files, names this PC cannot hold as they are, and labels or paths
                    // that are too long are left for the download.
                    if (w.Size <= 0 || !PlainName(w.Name) || OdNames.Skipped(w.Name) || w.Nanos <= 0 ||
                        info.Length > 4000 || localDir.Length + w.Name.Length > 30000) { r.Left++; continue; }
                    Cf.NewItem item = new Cf.NewItem();
                    item.Name = w.Name;
                    item.Size = w.Size;
                    item.ModifiedUtc = epoch.AddTicks(w.Nanos / 100);
                    item.Identity = info;
                    batch.Add(item);
                    // The null entry marks the name as taken for the rest of this list, so a
                    // second entry with the same name counts as Here instead of being created
                    // twice.
                    have[w.Name] = null;
                    // Placeholders are created in batches of 500 to bound each call. Make clears
                    // the batch, so the last Make creates only the remainder.
                    if (batch.Count >= 500) Make(localDir, dir, batch, r);
                }
                Make(localDir, dir, batch, r);
            }

            Interlocked.Add(ref MadeOnlineFiles, r.Files);
            if (r.Files > 0 || r.Left > 0 || r.Gone > 0) Say(r.Files + " files of the drive are now on this PC as online-only files (" + Words(r.Bytes) + " not downloaded)" +
                (r.Here > 0 ? "; " + r.Here + " were here already" : "") +
                (r.Renewed > 0 ? "; " + r.Renewed + " of them stood for an older version and now stand for the drive's" : "") +
                (r.Gone > 0 ? "; " + r.Gone + " online-only files of things no longer on the drive were taken off this PC" : "") +
                (r.Left > 0 ? "; " + r.Left + " are left for the usual download" : "") + "." +
                (r.FirstProblem.Length > 0 ? " First problem: " + r.FirstProblem : ""));
            return r;
        }

        // Takes off the online-only files among rels whose drive file is no longer there with
        // the same size and check.  Returns how many were taken off; none when the drive
        // cannot be reached.
        private static int TakeOffDead(string root, List<string> rels, Func<bool> stop)
        {
            DavClient drive;
            try { drive = NewDrive(); } catch (Exception) { drive = null; }
            if (drive == null) return 0;
            List<KeyValuePair<OdLabel, string>> bits = new List<KeyValuePair<OdLabel, string>>();
            foreach (string rel in rels)
            {
                try
                {
                    string full = Local(root, rel);
                    Cf.Info info = Cf.InfoOf(full);
                    OdLabel bit = info == null ? null : OdLabel.Parse(info.Label);
                    if (bit != null) bits.Add(new KeyValuePair<OdLabel, string>(bit, full));
                }
                catch (Exception) { }
            }
            // Sorted by drive path, so each folder is listed once.
            bits.Sort(delegate(KeyValuePair<OdLabel, string> a, KeyValuePair<OdLabel, string> b) { return string.CompareOrdinal(a.Key.Path, b.Key.Path); });
            DriveLook look = new DriveLook(drive);
            int taken = 0;
            foreach (KeyValuePair<OdLabel, string> pair in bits)
            {
                if (stop != null && stop()) break;
                if (look.GaveUp.Length > 0) break;
                try
                {
                OdLabel want = pair.Key;
                string full = pair.Value;
                int cut = want.Path.LastIndexOf('/');
                string dir = cut < 0 ? "" : want.Path.Substring(0, cut);
                string name = cut < 0 ? want.Path : want.Path.Substring(cut + 1);
                Dictionary<string, OdRemote> talk;
                if (!look.Ask(dir, out talk)) continue;   // no listing, no evidence against anything in it
                OdRemote now = null;
                // A null listing (the folder is not found on the drive) leaves now null, which
                // counts as gone.
                if (talk != null) talk.TryGetValue(name, out now);
                // The same size, and the same MD5 when the label has one.
                bool same = now != null && now.Size == want.Size && (!OdLabel.IsMd5(want.ETag) ||
                    string.Equals(now.ETag, want.ETag, StringComparison.OrdinalIgnoreCase));
                if (same) continue;
                File.Delete(full);
                taken++;
                }
                catch (Exception) { }
            }
            return taken;
        }

        /// <summary>
        /// Creates the batch's placeholders and counts each item by its own result; the call result
        /// is only reported. The batch is always cleared, even on an exception.
        /// </summary>
        private static void Make(string localDir, string dir, List<Cf.NewItem> batch, MadeOnline r)
        {
            if (batch.Count == 0) return;
            try
            {
                uint ignored;
                int hr = Cf.CreatePlaceholders(localDir, batch, out ignored);
                foreach (Cf.NewItem item in batch)
                {
                    if (item.Result == 0)
                    {
                        r.Files++;
                        r.Bytes += item.Size;
                    }
                    else
                    {
                        r.Left++;
                        if (r.FirstProblem.Length == 0) r.FirstProblem = (dir.Length == 0 ? "" : dir + "/") + item.Name + " (" + Cf.Hex(item.Result) + (hr != 0 ? ", call " + Cf.Hex(hr) : "") + ")";
                    }
                }
            }
            catch (Exception e)
            {
                r.Left += batch.Count;
                if (r.FirstProblem.Length == 0) r.FirstProblem = e.GetType().Name + " " + e.Message;
            }
            batch.Clear();
        }

        private sealed class Wanted
        {
            public string Name;
            public long Size;
            public long Nanos;
        }

        // The drive's listings, asked once per folder.  Once the drive refuses to sign in,
        // or is busy or cannot be reached, no more folders are asked about (GaveUp).
        private sealed class DriveLook
        {
            private readonly DavClient _drive;

            public int Asked;
            private readonly Dictionary<string, Dictionary<string, OdRemote>> _seen = new Dictionary<string, Dictionary<string, OdRemote>>(StringComparer.Ordinal);
            private readonly HashSet<string> _unknown = new HashSet<string>(StringComparer.Ordinal);

            public string GaveUp = "";

            public DriveLook(DavClient drive) { _drive = drive; }

            public bool Ask(string dir, out Dictionary<string, OdRemote> files)
            {
                files = null;
                // A cached null means the folder is known to be missing on the drive. That is
                // still a true answer, with no files.
                if (_seen.TryGetValue(dir, out files)) return true;
                if (GaveUp.Length > 0 || _unknown.Contains(dir)) return false;
                try
                {
                    Asked++;
                    List<OdRemote> all = _drive.List(dir);
                    // Files only, by name.
                    Dictionary<string, OdRemote> map = null;
                    if (all != null)
                    {
                        map = new Dictionary<string, OdRemote>(StringComparer.Ordinal);
                        foreach (OdRemote r in all) if (!r.Dir) map[r.Name] = r;
                    }
                    _seen[dir] = map;
                    files = map;
                    if (OnDemand.PauseMs > 0) Thread.Sleep(OnDemand.PauseMs);   // be gentle with the drive's request rate
                    return true;
                }
                catch (OdDriveException ex)
                {
                    if (ex.Kind == OdFail.NotFound) { _seen[dir] = null; return true; }   // nothing there
                    // Sign-in failures, or a drive that is busy or unreachable, stop every later
                    // question. That keeps one round from hammering a drive that refuses.
                    if (ex.Kind == OdFail.Denied || _drive.LoginRefused) GaveUp = "the drive would not sign in";
                    else if (ex.Kind == OdFail.Busy || ex.Kind == OdFail.Broken) GaveUp = "the drive is busy or cannot be reached";
                    _unknown.Add(dir);
                    return false;
                }
                catch (Exception) { _unknown.Add(dir); return false; }
            }
        }

        // Fetches under way, by the transfer key Windows gave each.
        private static readonly Dictionary<long, Job> Jobs = new Dictionary<long, Job>();
        // At most this many fetches run at once; the rest wait their turn.
        private static readonly Semaphore Slots = new Semaphore(8, 8);
        private static int _ownPid = -1;
        // Fetched files and bytes per program.
        private static readonly Dictionary<string, long[]> Askers = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        // Online-only files whose fetch by the engine found the drive's file gone or changed.
        private static readonly List<string> Dead = new List<string>();

        /// <summary>
        /// Cancelled and Taking are volatile because the cancel callback, the fetch thread and the
        /// notice timer read and write them from different threads.
        /// </summary>
        private sealed class Job { public Cf.Fetch F; public volatile bool Cancelled; public bool CountedUnserved; public long Start; public volatile Sink Taking; }

        // A fetch that ended with nothing delivered; counted once, and only for the engine.
        private static void NotServed(Job job)
        {
            try
            {
                // CountedUnserved keeps one fetch that fails on more than one path from being
                // counted twice.
                if (job == null || job.CountedUnserved) return;
                job.CountedUnserved = true;
                string image = job.F.ProcessImage ?? "";
                if (image.EndsWith("teltalor-engine.exe", StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref EngineUnread);
            }
            catch (Exception) { }
        }

        // A failed fetch becomes a notice, unless the engine or this app itself asked for it.
        // The notice names the file, not its path.
        private static void TellPerson(Job job, string problem)
        {
            try
            {
                string image = job.F.ProcessImage ?? "";
                if (image.EndsWith("teltalor-engine.exe", StringComparison.OrdinalIgnoreCase)) return;
                if (_ownPid < 0) _ownPid = Process.GetCurrentProcess().Id;
                if ((int)job.F.ProcessId == _ownPid) return;
                OdLabel label = OdLabel.Parse(job.F.Identity);
                string shown = label == null ? (job.F.Path ?? "") : label.Path;
                int cut = Math.Max(shown.LastIndexOf('/'), shown.LastIndexOf('\\'));
                // When the label path appears quoted in the message, it is swapped for the bare
                // file name so the notice shows no folders.
                string name = cut < 0 || shown.Length <= 0 ? problem : problem.Replace("\"" + shown + "\"", "\"" + shown.Substring(cut + 1) + "\"");
                Tell("A file kept online only could not be brought down", name);
            }
            catch (Exception) { }
        }

        // One fetch, end to end: room on the disk, the drive's version of the file, the
        // download with a few retries, and the counts.
        private static void RunFetch(Job job)
        {
            Cf.Fetch f = job.F;
            OdLabel label = OdLabel.Parse(f.Identity);
            string shown = label == null ? (f.Path ?? "a file") : label.Path;
            // 0xC000CF12 is the failure code Windows receives for every refusal that a retry will
            // not cure.
            if (label == null) { Refuse(job, unchecked((int)0xC000CF12), "\"" + shown + "\" has no label saying which file of the drive it is, so it cannot be brought down."); return; }

            long reqOff = f.RequiredOffset;
            // A negative required length means the rest of the file. The end is clamped to the
            // file size. Example: FileSize 10, offset 4, length 100 gives an end of 10. An empty
            // or backwards range falls back to the whole tail.
            long reqEnd = f.RequiredLength < 0 ? f.FileSize : Math.Min(f.FileSize, f.RequiredOffset + f.RequiredLength);
            if (!(reqEnd > reqOff)) reqEnd = f.FileSize;
            long want = reqEnd - reqOff;
            long free;
            try { free = FreeBytes(); } catch (Exception) { free = long.MaxValue; }
            long floor;
            try { floor = FloorBytes(); } catch (Exception) { floor = 0; }
            // The space check is skipped when free space is unknown (long.MaxValue or negative) or
            // there is no floor. Example: 5 GB free, 3 GB wanted and a 4 GB floor gives 5 - 3 = 2
            // < 4, so the fetch is refused and room is asked for.
            if (floor > 0 && free >= 0 && free != long.MaxValue && free - want < floor)
            {
                try { WantRoom(want); } catch (Exception) { }
                // The status is given back to Windows without waiting. Room is made in the
                // background, so the program can retry later.
                Refuse(job, unchecked((int)0xC000CF10), "\"" + shown + "\" is kept online only and needs " + Words(want) + " to come down; this PC has " + Words(free) + " free. Room is being made - try again in a few minutes.");
                return;
            }

            bool held = false, done = false;
            string local = LocalOf(f);
            Mark(local, true);
            // The notice for a download that takes a while, for fetches asked by other programs.
            Coming showComing = null;
            try
            {
                job.Start = reqOff;
                if (_ownPid < 0) _ownPid = Process.GetCurrentProcess().Id;
                if (ComingFor(f.ProcessImage, f.ProcessId, _ownPid))
                {
                    string image = f.ProcessImage;
                    long total = reqEnd - reqOff;
                    showComing = new Coming(NameOnly(shown), total, image, delegate() { Sink s = job.Taking; return s == null ? 0L : Math.Max(0L, s.At - job.Start); }, delegate() { return job.Cancelled; });
                }
            }
            catch (Exception) { showComing = null; }
            try
            {
            if (HoldFetchMs > 0) Thread.Sleep(HoldFetchMs);
            // The slot is taken after the notice is set up, so a fetch still waiting its turn
            // already shows "Downloading".
            Slots.WaitOne();
            held = true;
            // A fetch cancelled while it waited for a slot ends here and sends nothing.
            if (job.Cancelled) return;
            DavClient drive = NewDrive();
            if (drive == null) { Refuse(job, unchecked((int)0xC000CF11), "\"" + shown + "\" is kept online only and the drive cannot be reached just now."); return; }

            string version = label.ETag;
            // Without an MD5 the label cannot prove which version is wanted. A size change means
            // the placeholder no longer matches, and a different time only asks for a sync.
            if (!OdLabel.IsMd5(version))
            {
                // A label without an MD5: the drive is asked about the file now.
                OdRemote now = drive.Stat(label.Path);
                if (now == null || now.Dir) { Gone(job, shown); return; }
                if (now.Size != f.FileSize) { MovedOn(job, shown); return; }
                if (label.Mtime != 0 && now.Mtime != 0 && now.Mtime != label.Mtime) AskSync();
                version = now.ETag ?? "";
            }

            // A dropped connection is retried from where the download got to, up to 4 times.
            // Only a whole-file fetch is checked against the MD5.
            bool whole = reqOff == 0 && reqEnd == f.FileSize;
            // The MD5 is checked only when the whole file is fetched. A partial range cannot be
            // compared with the whole file's hash.
            using (Sink sink = new Sink(job, reqOff, reqEnd, whole && OdLabel.IsMd5(version) ? version : null))
            {
            job.Taking = sink;
            int tries = 0;
            for (; ; )
            {
                try
                {
                    long at = sink.At;
                    // Each retry resumes at sink.At, so bytes already handed to Windows are never
                    // asked for again.
                    if (at < reqEnd) drive.Fetch(label.Path, version, at, reqEnd - at, sink);
                    sink.Finish();
                    break;
                }
                catch (OdDriveException ex)
                {
                    if (job.Cancelled) return;
                    if (ex.Kind == OdFail.NotFound) { Gone(job, shown); return; }
                    // Refused is treated as the drive's version having changed, as with the no-MD5
                    // size check.
                    if (ex.Kind == OdFail.Refused) { MovedOn(job, shown); return; }
                    if (ex.Kind == OdFail.Denied) { Refuse(job, unchecked((int)0xC000CF12), "The drive would not hand over \"" + shown + "\" (" + ex.Message + ")."); return; }
                    if (++tries > 4)
                    {
                        Refuse(job, unchecked((int)0xC000CF11), "\"" + shown + "\" could not be brought down: the connection kept dropping.");
                        return;
                    }
                    // The backoff grows linearly: 600, 1200, 1800 and 2400 ms before the fourth
                    // retry; a fifth failure gives up.
                    Thread.Sleep(600 * tries);
                }
            }
            }
            done = true;
            Interlocked.Increment(ref FetchedFiles);
            Interlocked.Add(ref FetchedBytes, reqEnd - reqOff);
            NoteAsker(f, shown, reqEnd - reqOff);
            // The local file is marked as just opened, so the next freeing round does not give it
            // straight back.
            if (local != null) Cf.StampOpened(local);
            }
            catch (Stopped) { }
            catch (NotTheSame) { Refuse(job, unchecked((int)0xC000CF12), "\"" + shown + "\" did not arrive whole (its contents did not match the drive's own check), so it was not accepted. Try again."); }
            catch (WindowsSaidNo wsn) { if (!job.Cancelled) Refuse(job, unchecked((int)0xC000CF12), "\"" + shown + "\": " + wsn.Message); }
            finally
            {
                if (showComing != null) showComing.Over();
                job.Taking = null;
                // Every exit that did not finish, including a cancel, counts as unserved. The slot
                // is released only if one was taken.
                if (!done) NotServed(job);
                if (held) Slots.Release();
                Mark(local, false);
            }
        }

        private static void AskSync()
        {
            try { AskForSync(); } catch (Exception) { }
        }

        // Counts one fetched file for the program that asked for it.
        private static void NoteAsker(Cf.Fetch f, string shown, long bytes)
        {
            try
            {
                string image = f.ProcessImage ?? "";
                int cut = Math.Max(image.LastIndexOf('\\'), image.LastIndexOf('/'));
                string asker = cut >= 0 ? image.Substring(cut + 1) : image;
                if (asker.Length == 0) asker = "a program";
                lock (Askers)
                {
                    long[] t;
                    // At most 200 programs are tracked; files for further programs are not
                    // counted.
                    if (!Askers.TryGetValue(asker, out t)) { if (Askers.Count >= 200) return; t = new long[2]; Askers[asker] = t; }
                    t[0]++;
                    t[1] += bytes;
                }
                if (LogEachFetch) Say("brought down \"" + shown + "\" (" + Words(bytes) + ") for " + asker + ".");
            }
            catch (Exception) { }
        }

        // The per-program counts so far as a sentence ("" when there are none), and clears them.
        public static string TakeAskers()
        {
            List<KeyValuePair<string, long[]>> all;
            lock (Askers)
            {
                if (Askers.Count == 0) return "";
                all = new List<KeyValuePair<string, long[]>>(Askers);
                Askers.Clear();
            }
            // Programs are sorted by file count, most first. The top four are named and the rest
            // are summed as "other programs".
            all.Sort(delegate(KeyValuePair<string, long[]> a, KeyValuePair<string, long[]> b) { return b.Value[0].CompareTo(a.Value[0]); });
            long total = 0, bytes = 0;
            foreach (KeyValuePair<string, long[]> p in all) { total += p.Value[0]; bytes += p.Value[1]; }
            StringBuilder s = new StringBuilder();
            s.Append(total).Append(total == 1 ? " file (" : " files (").Append(Words(bytes)).Append(total == 1 ? ") was brought down: " : ") were brought down: ");
            long shown = 0;
            for (int i = 0; i < all.Count; i++)
            {
                if (i >= 4) { shown += all[i].Value[0]; continue; }
                if (i > 0) s.Append(", ");
                s.Append(all[i].Value[0]).Append(" for ").Append(all[i].Key);
            }
            if (shown > 0) s.Append(", ").Append(shown).Append(" for other programs");
            return s.ToString();
        }

        // Remembers the file of an engine fetch that found the drive's file gone or changed.
        private static void NoteDead(Job job)
        {
            try
            {
                string image = job.F.ProcessImage ?? "";
                if (!image.EndsWith("teltalor-engine.exe", StringComparison.OrdinalIgnoreCase)) return;
                string local = LocalOf(job.F);
                if (local == null) return;
                lock (Dead) { if (!Dead.Contains(local)) Dead.Add(local); }
            }
            catch (Exception) { }
        }

        // Removes the remembered online-only files that still stand for nothing on the
        // drive.  Returns how many were removed.
        public static int SweepDead()
        {
            List<string> seen;
            lock (Dead) { if (Dead.Count == 0) return 0; seen = new List<string>(Dead); Dead.Clear(); }
            DavClient drive;
            try { drive = NewDrive(); } catch (Exception) { drive = null; }
            if (drive == null) return 0;
            int zapped = 0;
            foreach (string path in seen)
            {
                try
                {
                    string shown;
                    bool gone;
                    if (!StandsForNothing(path, drive, out shown, out gone)) continue;
                    File.Delete(path);
                    zapped++;
                    Say("\"" + shown + "\" was " + (gone ? "deleted" : "replaced") + " on the drive while it was kept online only here. The online-only copy held no contents and has been removed" + (gone ? "; the file is in the drive's Trash." : "; the new version comes down with the next sync."));
                }
                catch (Exception) { }
            }
            return zapped;
        }

        // Whether an online-only file's drive version is gone or no longer the same.
        private static bool StandsForNothing(string path, DavClient drive) { string shown; bool gone; return StandsForNothing(path, drive, out shown, out gone); }

        // The same, plus the file's drive path (the given path when it is not known) and
        // whether the drive no longer has it at all.
        private static bool StandsForNothing(string path, DavClient drive, out string shown, out bool gone)
        {
            shown = path;
            gone = false;
            try
            {
                Cf.Look look = Cf.LookAt(path);
                // 0x400000 is recall-on-data-access. Only a placeholder that still has no contents
                // can stand for nothing; anything holding data returns false.
                if (look == null || !look.IsPlaceholder || (look.Attributes & 0x400000u) == 0) return false;
                Cf.Info info = Cf.InfoOf(path);
                OdLabel label = info == null ? null : OdLabel.Parse(info.Label);
                if (label == null) return false;
                shown = label.Path;
                OdRemote now = drive.Stat(label.Path);
                gone = now == null;
                bool same = now != null && !now.Dir && now.Size == look.Size &&
                    (!OdLabel.IsMd5(label.ETag) || string.Equals(now.ETag, label.ETag, StringComparison.OrdinalIgnoreCase));
                // Any exception counts as "still stands for something", so a failed lookup never
                // leads to a delete.
                return !same;
            }
            catch (Exception) { return false; }
        }

        // Whether Windows has no contents for a file on this PC.
        public static bool IsOnlineOnly(string path)
        {
            try
            {
                Cf.Look look = Cf.LookAt(path);
                // OnDisk must be 0 as well, so a partly fetched placeholder does not count as
                // online only.
                return look != null && look.IsPlaceholder && (look.Attributes & 0x400000u) != 0 && look.OnDisk == 0;
            }
            catch (Exception) { return false; }
        }

        // The drive no longer has the file.
        private static void Gone(Job job, string shown)
        {
            NoteDead(job);
            Refuse(job, unchecked((int)0xC000CF12), "\"" + shown + "\" is no longer on the drive (somebody deleted or moved it there). It is in the drive's Trash if it was deleted.");
            AskSync();
        }

        // The drive's file has changed since the online-only file was made.
        private static void MovedOn(Job job, string shown)
        {
            NoteDead(job);
            Refuse(job, unchecked((int)0xC000CF12), "\"" + shown + "\" has changed on the drive. The new version is on its way to this PC - try again in a moment.");
            AskSync();
        }

        private static void Refuse(Job job, int status, string problem)
        {
            Interlocked.Increment(ref FailedFetches);
            NotServed(job);
            if (problem != null) { LastProblem = problem; Say(problem); TellPerson(job, problem); }
            // Windows must get an answer for every transfer, or the asking program waits; errors
            // from the call itself are ignored.
            try { Cf.Connection.Fail(job.F, status); } catch (Exception) { }
        }

        /// <summary>
        /// The job is registered before work is queued, so an OnCancel that arrives at once still
        /// finds it.
        /// </summary>
        private static void OnFetch(Cf.Fetch f)
        {
            Job job = new Job();
            job.F = f;
            lock (Jobs) { Jobs[f.TransferKey] = job; }
            // Not the callback thread: it must stay free to hear OnCancel for this transfer.
            ThreadPool.QueueUserWorkItem(delegate(object o) {
                try
                {
                    try { RunFetch(job); }
                    catch (Exception e)
                    {
                        Interlocked.Increment(ref FailedFetches);
                        NotServed(job);
                        LastProblem = "A file could not be brought down (" + e.GetType().Name + ").";
                        try { Cf.Connection.Fail(job.F, unchecked((int)0xC000CF12)); } catch (Exception) { }
                    }
                }
                finally { lock (Jobs) { Jobs.Remove(job.F.TransferKey); } }
            });
        }

        // The text of the notice for a download that is taking a while.
        internal static string ComingText(string name, long total, long done, string image, bool first)
        {
            string by = ProgramWords(image);
            if (first) return "\"" + name + "\" (" + Words(total) + ") is kept online only, so it is being downloaded now" + by + ". It opens as soon as it has arrived.";
            // Progress is capped at 99 so the notice never claims the file is whole before it
            // opens; a total of 0 shows 0%.
            long pct = total > 0 ? Math.Max(0L, Math.Min(99L, done * 100 / total)) : 0;
            return "\"" + name + "\": " + pct + "% of " + Words(total) + " has arrived so far" + by + ". It opens as soon as all of it is here.";
        }

        // " for PROGRAM.EXE", or "" when there is no program or it is Explorer.
        internal static string ProgramWords(string image)
        {
            string name = ProgramName(image);
            if (name.Length == 0 || name.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)) return "";
            return " for " + name;
        }

        // The file name of a process image path.
        internal static string ProgramName(string image)
        {
            try
            {
                if (string.IsNullOrEmpty(image)) return "";
                string name = image.Replace('/', '\\');
                int slash = name.LastIndexOf('\\');
                if (slash >= 0) name = name.Substring(slash + 1);
                return name.Trim();
            }
            catch (Exception) { return ""; }
        }

        // Whether a fetch gets the notice: not for the engine and not for this app itself.
        internal static bool ComingFor(string image, uint processId, int ownProcessId)
        {
            if ((image ?? "").EndsWith("teltalor-engine.exe", StringComparison.OrdinalIgnoreCase)) return false;
            return (int)processId != ownProcessId;
        }

        // The last part of a path with either separator.
        internal static string NameOnly(string shown)
        {
            if (string.IsNullOrEmpty(shown)) return "a file";
            int cut = Math.Max(shown.LastIndexOf('/'), shown.LastIndexOf('\\'));
            // A path that ends in a separator is returned whole, not as an empty name.
            return cut < 0 || cut >= shown.Length - 1 ? shown : shown.Substring(cut + 1);
        }

        private static void OnCancel(Cf.Fetch f)
        {
            Job job;
            lock (Jobs) { if (Jobs.TryGetValue(f.TransferKey, out job)) job.Cancelled = true; }
        }

        // The local path of a fetch's file, or null.
        private static string LocalOf(Cf.Fetch f)
        {
            try
            {
                string root;
                lock (Gate) { root = _root; }
                if (root == null || string.IsNullOrEmpty(f.Path)) return null;
                // The fetch path has no drive letter but starts with a backslash, so the root's
                // volume (without its trailing '\\') is put in front.
                return Path.GetPathRoot(root).TrimEnd('\\') + f.Path;
            }
            catch (Exception) { return null; }
        }

        // Whether a file may be given back to the drive.
        public static bool MayFree(Cf.Entry e)
        {
            if (e == null || e.IsDir || e.IsLink || e.Freed || e.Pinned) return false;
            if (e.Size < MinBytes) return false;
            if (OdNames.Skipped(e.Name)) return false;
            // 0x2 is hidden and 0x4 is system. Such files stay local, as Windows and programs
            // expect them there.
            if ((e.Attributes & 0x6u) != 0) return false;   // hidden or system
            return true;
        }

        // Whether rel lies inside folder ("" = everywhere).
        public static bool Under(string rel, string folder)
        {
            if (string.IsNullOrEmpty(folder)) return true;
            // The check needs a '/' right after the folder and at least one character past it.
            // This stops "ab" matching under "a", and the folder itself does not count as under
            // itself.
            if (rel == null || rel.Length <= folder.Length + 1) return false;
            return rel[folder.Length] == '/' && rel.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        // One freeing round: files not used for Days days are given back to the drive, and
        // when the disk is short of room (plus extraBytes) the least recently used others
        // too.  Files used in the last ten minutes stay.
        public static Freed Round(long extraBytes, Func<bool> stop)
        {
            Freed r = new Freed();
            string root;
            lock (Gate) { root = _root; }
            if (root == null || !Active) { r.Stopped = "it is not on"; return r; }
            DavClient drive;
            try { drive = NewDrive(); } catch (Exception) { drive = null; }
            if (drive == null) { r.Stopped = "the drive cannot be reached just now"; return r; }

            // cutoff and recent are FILETIMEs that are compared with e.LastUsed. Files used in the
            // last ten minutes are skipped, even during a space shortage.
            long cutoff = Now().AddDays(-Math.Max(0, Days)).ToFileTimeUtc();
            long recent = Now().AddMinutes(-10).ToFileTimeUtc();
            // How far free space is below the comfort floor, plus what the caller asks for.
            // Example: 2 GB comfort, 1.5 GB free and 100 MB extra gives about 600 MB to free.
            long shortBy = Math.Max(0L, ComfortBytes() - FreeBytes()) + Math.Max(0L, extraBytes);
            string only = (OnlyUnder ?? "").Replace('\\', '/').Trim('/');
            List<Candidate> old = new List<Candidate>();
            List<Candidate> rest = new List<Candidate>();
            Walk(root, "", delegate(string rel, Cf.Entry e)
            {
                if (!MayFree(e)) return true;
                if (only.Length > 0 && !Under(rel, only)) return true;
                long used = e.LastUsed;
                if (used >= recent) return true;
                Candidate c = new Candidate();
                c.Rel = rel;
                c.Size = e.Size;
                c.LastUsed = used;
                c.Old = used < cutoff;
                if (c.Old) old.Add(c);
                else if (shortBy > 0) rest.Add(c);
                return true;
            }, stop);
            if (old.Count == 0 && rest.Count == 0) { LastRoundUtc = DateTime.UtcNow; return r; }

            RoundState s = new RoundState();
            s.Root = root;
            s.Look = new DriveLook(drive);
            s.R = r;
            old.Sort(delegate(Candidate a, Candidate b) { return string.CompareOrdinal(a.Rel, b.Rel); });
            foreach (Candidate c in old)
            {
                if (stop != null && stop()) { r.Stopped = "stopped for a sync"; break; }
                if (s.Look.GaveUp.Length > 0) { r.Stopped = s.Look.GaveUp; break; }
                FreeOne(s, c);
            }
            if (shortBy > 0 && r.Stopped.Length == 0 && r.Bytes < shortBy)
            {
                // The least recently used files go first. It stops as soon as enough bytes are
                // freed.
                rest.Sort(delegate(Candidate a, Candidate b) { return a.LastUsed.CompareTo(b.LastUsed); });
                foreach (Candidate c in rest)
                {
                    if (r.Bytes >= shortBy) break;
                    if (stop != null && stop()) { r.Stopped = "stopped for a sync"; break; }
                    if (s.Look.GaveUp.Length > 0) { r.Stopped = s.Look.GaveUp; break; }
                    FreeOne(s, c);
                }
            }
            Interlocked.Add(ref FreedFiles, r.Files);
            Interlocked.Add(ref FreedBytes, r.Bytes);
            LastRoundUtc = DateTime.UtcNow;
            if (r.Files > 0)
                Say(r.Files + (Days > 0 ? " files not used for " + Days + " days (or to make room)" : " files not in use") + " are now kept online only: " + Words(r.Bytes) + " given back to this PC" +
                    (r.Different > 0 ? "; " + r.Different + " are not yet the same as the drive's and stay" : "") +
                    (r.Busy > 0 ? "; " + r.Busy + " were in use" : "") + ".");
            return r;
        }

        // Gives one file back to the drive when the drive has it with the same size and an MD5.
        private static void FreeOne(RoundState s, Candidate c)
        {
            Freed r = s.R;
            int cut = c.Rel.LastIndexOf('/');
            string dir = cut < 0 ? "" : c.Rel.Substring(0, cut);
            string name = cut < 0 ? c.Rel : c.Rel.Substring(cut + 1);
            string driveDir = DrivePath(dir);
            Dictionary<string, OdRemote> files = null;
            // A folder with no drive form is never listed, so its files count as not on the drive
            // and stay.
            bool listed = driveDir != null && s.Look.Ask(driveDir, out files);
            r.Looked++;
            OdRemote now = null;
            if (listed && files != null) files.TryGetValue(LocalNames.ToDrive(name), out now);
            if (now == null)
            {
                r.NotOnDrive++;
                r.Note(c.Rel, !listed ? "its folder could not be listed on the drive" : "not on the drive (not synced yet)");
                return;
            }
            if (now.Size != c.Size)
            {
                r.Different++;
                r.Note(c.Rel, "another size on the drive (not synced yet)");
                return;
            }
            // Without an MD5 on the drive, the local contents cannot be proven equal, so the file
            // stays.
            if (!OdLabel.IsMd5(now.ETag))
            {
                r.Different++;
                r.Note(c.Rel, "the drive gave no check for it");
                return;
            }
            OdLabel label = new OdLabel();
            label.Path = driveDir.Length == 0 ? now.Name : driveDir + "/" + now.Name;
            label.ETag = now.ETag.ToLowerInvariant();
            label.Size = now.Size;
            label.Mtime = now.Mtime;
            if (!CloudAllTheWay(s.Root, dir, s.CloudDirs))
            {
                r.Busy++;
                r.Note(c.Rel, "its folder could not be made a cloud folder");
                return;
            }
            string full = Local(s.Root, c.Rel);
            string said;
            int hr;
            Mark(full, true);
            // FreeChecked is given the drive's MD5. A result of 1, or 0x80070179, means the local
            // contents did not match it, so nothing was freed.
            try { hr = Cf.FreeChecked(full, label.ETag, label.Bytes(), out said); }
            finally { Mark(full, false); }
            if (hr == 0)
            {
                r.Files++;
                r.Bytes += c.Size;
            }
            else if (hr == 1 || hr == unchecked((int)0x80070179))
            {
                r.Different++;
                r.Note(c.Rel, "its contents are not the drive's (not synced yet)");
            }
            else
            {
                r.Busy++;
                // 0x80070322 is reported to the user as "in use".
                r.Note(c.Rel, hr == unchecked((int)0x80070322) ? "in use" : "Windows said " + Cf.Hex(hr) + (said.Length > 0 ? " " + said : ""));
            }
        }

        // How many files and bytes are here and how many are online only.
        public static Counts Count(Func<bool> stop)
        {
            Counts n = new Counts();
            string root;
            lock (Gate) { root = _root; }
            if (root == null) return n;
            Walk(root, "", delegate(string rel, Cf.Entry e)
            {
                if (e.IsDir) return true;
                if (e.Freed) { n.OnlineFiles++; n.OnlineBytes += e.Size; }
                else { n.HereFiles++; n.HereBytes += e.Size; }
                return true;
            }, stop);
            return n;
        }

        // The notice for a download that is taking a while: first after SlowAfterMs, then
        // every StillEveryMs until Over.
        internal sealed class Coming
        {
            private readonly string _name;
            private readonly string _image;
            private readonly long _total;
            private readonly Func<long> _done;
            private readonly Func<bool> _stopped;
            private Timer _timer;
            private int _told;
            private volatile bool _over;

            public Coming(string name, long total, string image, Func<long> done, Func<bool> stopped)
            {
                _name = name;
                _total = total;
                _image = image;
                _done = done;
                _stopped = stopped;
                // The timer first fires after SlowAfterMs and then every StillEveryMs. A
                // StillEveryMs of 0 or less shows the notice only once.
                _timer = new Timer(Tick, null, Math.Max(0, SlowAfterMs), StillEveryMs > 0 ? StillEveryMs : Timeout.Infinite);
            }

            private void Tick(object state)
            {
                try
                {
                    // After Over, or a cancel, any tick that still fires does nothing.
                    if (_over || (_stopped != null && _stopped())) return;
                    // The counter is interlocked, so only one tick is ever the first, even if
                    // ticks overlap.
                    bool first = Interlocked.Increment(ref _told) == 1;
                    long done = 0;
                    try { if (_done != null) done = _done(); } catch (Exception) { }
                    TellComing(first ? "Downloading your file" : "Still downloading", ComingText(_name, _total, done, _image, first), ProgramName(_image));
                }
                catch (Exception) { }
            }

            public void Over()
            {
                _over = true;
                try
                {
                    Timer t = _timer;
                    _timer = null;
                    if (t != null) t.Dispose();
                }
                catch (Exception) { }
            }
        }

        private sealed class Stopped : Exception { }
        private sealed class WindowsSaidNo : Exception { public WindowsSaidNo(int hr) : base("Windows would not take the data (" + Cf.Hex(hr) + ")") { } }
        private sealed class NotTheSame : Exception { }

        // Where a fetch's bytes go: collected in 1 MB pieces and handed to Windows, with
        // progress reported at least every twenty seconds, and checked against the MD5
        // when there is one.
        private sealed class Sink : System.IO.Stream
        {
            private readonly Job _job;
            private readonly long _start, _end;
            private int _used;
            private long _sent;
            private readonly System.Security.Cryptography.MD5 _md5;
            private readonly string _want;
            private readonly byte[] _buf = new byte[1 << 20];
            private DateTime _heardUtc = DateTime.UtcNow;

            public Sink(Job job, long start, long end, string wantMd5) { _job = job; _start = start; _end = end; _want = wantMd5; _md5 = wantMd5 != null ? System.Security.Cryptography.MD5.Create() : null; }
            /// <summary>
            /// The absolute file offset reached so far: the bytes handed to Windows plus the bytes
            /// still buffered.
            /// </summary>
            public long At { get { return _start + _sent + _used; } }

            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    // A cancel is checked on every piece, so a cancelled download stops within one
                    // write.
                    if (_job.Cancelled) throw new Stopped();
                    if (_used == _buf.Length) Hand();
                    int take = Math.Min(count, _buf.Length - _used);
                    System.Buffer.BlockCopy(buffer, offset, _buf, _used, take);
                    if (_md5 != null) _md5.TransformBlock(buffer, offset, take, null, 0);
                    _used += take; offset += take; count -= take;
                    // Progress is reported at least every 20 seconds, even inside one 1 MB piece,
                    // so Windows does not treat a slow fetch as stalled.
                    if ((DateTime.UtcNow - _heardUtc).TotalSeconds >= 20) { _heardUtc = DateTime.UtcNow; Cf.Progress(_job.F, _end - _start, _sent + _used); }
                }
            }

            private void Hand()
            {
                if (_used == 0) return;
                // Windows is handed data at its absolute offset (start + sent), so ranges that do
                // not start at 0 land in the right place.
                int hr = Cf.Connection.Transfer(_job.F, _buf, _used, _start + _sent);
                if (hr != 0) throw new WindowsSaidNo(hr);
                _sent += _used; _used = 0; _heardUtc = DateTime.UtcNow;
                Cf.Progress(_job.F, _end - _start, _sent);
            }

            public void Finish()
            {
                // A short download throws a Broken error, which the retry loop resumes from At.
                if (At != _end) throw new OdDriveException(OdFail.Broken, "the download stopped short");
                if (_md5 != null)
                {
                    _md5.TransformFinalBlock(new byte[0], 0, 0);
                    string got = BitConverter.ToString(_md5.Hash).Replace("-", "").ToLowerInvariant();
                    // The hash is checked before the last piece is handed over. On a mismatch, the
                    // final bytes never reach Windows and the transfer is failed.
                    if (!string.Equals(got, _want, StringComparison.OrdinalIgnoreCase)) throw new NotTheSame();
                }
                Hand();
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return At; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, System.IO.SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            protected override void Dispose(bool disposing) { if (disposing && _md5 != null) _md5.Dispose(); base.Dispose(disposing); }
        }

        // What the freeing round did: files given back to the drive, and why the others stayed.
        public class Freed
        {
            public int Files;
            public long Bytes;
            public int Looked;      // files whose folder on the drive was looked at
            public int Different;   // on the drive with another size or no check - stays
            public int Busy;        // in use, or the freeing itself refused
            public int NotOnDrive;  // not there at all (not synced yet, or gone) - left alone
            public void Note(string rel, string why) { if (Notes.Count < 25) Notes.Add(rel + ": " + why); }
            public string Stopped = "";
            public List<string> Notes = new List<string>();
        }

        private sealed class Candidate
        {
            public string Rel;
            public long Size;
            public long LastUsed;
            public bool Old;
        }

        // One round's state, shared by its files.
        private sealed class RoundState
        {
            public string Root;
            public DriveLook Look;
            public Freed R;
            public HashSet<string> CloudDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // How much of the folder is online-only versus an ordinary file on this PC.
        public class Counts
        {
            public int HereFiles, OnlineFiles;
            public long HereBytes, OnlineBytes;
        }
    }
}
