using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Teltalor
{
    /// <summary>
    /// STAND-IN for the program's layer over Windows' Cloud Files API (cldapi.dll, and one ntdll
    /// call), which this machine (Linux, Mono) cannot have. It does the work itself on an
    /// ordinary folder, so that files on demand runs here:
    /// - a placeholder is a sparse file of the right length with the drive's modified time; its
    ///   cloud state is kept in extended attributes, which go with the file when it is renamed:
    ///   user.teltalor.cf ("root", "dir" or "file"), user.teltalor.cf.freed ("1" while its
    ///   contents are not here), user.teltalor.cf.id (its identity) and user.teltalor.cf.pin
    ///   (what Explorer's "Always keep on this device" sets; setfattr here);
    /// - listings report the Windows attribute bits and reparse tags the callers test;
    /// - a fetch is raised through the connection's OnFetch by Hydrate, and when another program
    ///   opens a freed placeholder: every folder of a connected root is watched with inotify
    ///   (IN_OPEN) and the opener is looked up in /proc; the program's own code answers with
    ///   Transfer, Fail and Progress. Unlike Windows nothing holds the opener back: it reads
    ///   zeros until the bytes are in, and opens it for a second look.
    /// </summary>
    internal static class Cf
    {
        private const string KindAttr = "user.teltalor.cf";
        private const string FreedAttr = "user.teltalor.cf.freed";
        private const string IdAttr = "user.teltalor.cf.id";
        private const string PinAttr = "user.teltalor.cf.pin";

        // Windows' attribute bits and reparse tags, as the callers test them.
        private const uint AttrNormal = 0x80u, AttrReparse = 0x400u, AttrPinned = 0x80000u, AttrRecall = 0x400000u;
        private const uint TagCloud = 0x9000001Au, TagSymlink = 0xA000000Cu;

        // Results as Windows numbers them.
        private const int FileNotFound = unchecked((int)0x80070002);
        private const int PathNotFound = unchecked((int)0x80070003);
        private const int InvalidArg = unchecked((int)0x80070057);
        private const int AlreadyExists = unchecked((int)0x800700B7);
        private const int NotRunning = unchecked((int)0x8007016A);      // the provider is not connected
        private const int NotCloudFile = unchecked((int)0x80070178);
        private const int NotInSync = unchecked((int)0x80070179);
        private const int AlreadyConnected = unchecked((int)0x8007017A);
        private const int NotSupported = unchecked((int)0x8007017B);
        private const int InvalidRequest = unchecked((int)0x8007017C);
        private const int NotUnderRoot = unchecked((int)0x80070186);
        private const int Canceled = unchecked((int)0x8007018E);
        private const int TimedOut = unchecked((int)0x800701AA);
        private const int InUse = unchecked((int)0x80070322);
        private const int Unsuccessful = unchecked((int)0xC000CF12);
        private const int EFail = unchecked((int)0x80004005);

        // Windows gives up on a fetch that has not been heard of for a minute.
        private const int StallSeconds = 60;
        // The largest identity a placeholder can carry.
        private const int MaxIdentity = 4096;

        private static readonly object Gate = new object();
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;
        // Connected roots, and the fetches under way by transfer key and by file.
        private static readonly Dictionary<string, Connection> Connected = new Dictionary<string, Connection>(StringComparer.Ordinal);
        private static readonly Dictionary<long, Pending> ByKey = new Dictionary<long, Pending>();
        private static readonly Dictionary<string, Pending> ByPath = new Dictionary<string, Pending>(StringComparer.Ordinal);
        private static long _lastKey;
        // 1 disguises placeholders as ordinary files for this process; anything else shows them.
        private static sbyte _mode;

        public struct CF_PLATFORM_INFO
        {
            public uint BuildNumber;
        }

        // One request for a file's contents.
        public sealed class Fetch
        {
            public long TransferKey;
            public string ProcessImage;
            public uint ProcessId;
            public byte[] Identity;
            // Volume-relative: the full path without what Path.GetPathRoot(...).TrimEnd('\\') gives.
            public string Path;
            public long RequiredOffset;
            public long RequiredLength;
            public long FileSize;
        }

        // One row of a listing.
        public sealed class Entry
        {
            public string Name;
            public bool IsDir;
            public bool IsCloud;
            public bool Freed;
            public long Size;
            public uint Attributes;
            public bool IsLink;
            public long Written;
            public long LastUsed;
            public bool Pinned;
        }

        // One path as it stands.
        public sealed class Look
        {
            public uint Attributes;
            public uint ReparseTag;
            public bool IsPlaceholder;
            public long Size;
            public long OnDisk;
        }

        public sealed class Info
        {
            public byte[] Label;
        }

        public sealed class NewItem
        {
            public string Name;
            public long Size;
            public DateTime ModifiedUtc;
            public byte[] Identity;
            public int Result;
        }

        public sealed class Notice
        {
        }

        // A connected root and the callbacks that serve it.
        public sealed class Connection : IDisposable
        {
            // Listings are never asked for here: the folders hold their own placeholders.
            public bool AnswerFolders;
            public Action<Fetch> OnFetch;
            public Action<Fetch> OnCancel;
            public Action<Notice> OnNotice;
            public Action<string> OnError;
            internal string Root;
            internal Watcher Watch;

            public int Connect(string root)
            {
                string full = Full(root);
                if (KindOf(full) != "root") return NotUnderRoot;
                lock (Gate)
                {
                    if (Root != null || Connected.ContainsKey(full)) return AlreadyConnected;
                    Watcher w;
                    int hr = Watcher.Start(this, full, out w);
                    if (hr != 0) return hr;
                    Root = full;
                    Watch = w;
                    Connected[full] = this;
                }
                return 0;
            }

            // Disconnects; fetches still under way end as "not running".
            public void Dispose()
            {
                Watcher w;
                List<Pending> open = new List<Pending>();
                lock (Gate)
                {
                    if (Root == null) return;
                    Connected.Remove(Root);
                    Root = null;
                    w = Watch;
                    Watch = null;
                    foreach (Pending p in ByKey.Values) if (p.Conn == this) open.Add(p);
                }
                if (w != null) w.Stop();
                foreach (Pending p in open) End(p, NotRunning);
            }

            // Ends a fetch with a failure; what was written of it is dropped again.
            public static int Fail(Fetch f, int status)
            {
                Pending p = Find(f);
                if (p == null) return Canceled;
                lock (p)
                {
                    if (p.Over) return Canceled;
                    if (p.Got > 0)
                    {
                        try { Punch(p.Full, f.FileSize); File.SetLastWriteTimeUtc(p.Full, p.Written); }
                        catch (Exception e) { p.Conn.Error("the part fetched of " + p.Full + " could not be dropped (" + e.Message + ")"); }
                    }
                }
                End(p, status == 0 ? Unsuccessful : status);
                return 0;
            }

            // Writes count bytes at the absolute offset, keeping the file's modified time. The
            // fetch ends once the whole file is in.
            public static int Transfer(Fetch f, byte[] buf, int count, long offset)
            {
                Pending p = Find(f);
                if (p == null) return Canceled;
                if (buf == null || count < 0 || count > buf.Length || offset < 0 || offset + count > f.FileSize) return InvalidArg;
                lock (p)
                {
                    if (p.Over) return Canceled;
                    try
                    {
                        using (FileStream fs = OpenOwn(p.Full, FileMode.Open, FileAccess.Write))
                        {
                            fs.Position = offset;
                            fs.Write(buf, 0, count);
                        }
                        File.SetLastWriteTimeUtc(p.Full, p.Written);
                    }
                    catch (Exception e) { p.Conn.Error("writing " + p.Full + ": " + e.Message); return HResultOf(e); }
                    p.Got += count;
                    p.Heard = DateTime.UtcNow;
                    if (p.Got < f.FileSize) return 0;
                    DropAttr(p.Full, FreedAttr);
                }
                End(p, 0);
                return 0;
            }

            internal void Error(string s)
            {
                Action<string> h = OnError;
                if (h != null) try { h(s); } catch (Exception) { }
            }
        }

        public static int CfGetPlatformInfo(out CF_PLATFORM_INFO info)
        {
            info = new CF_PLATFORM_INFO();
            // The calls this stand-in rests on must be there; without them this throws as a
            // missing cldapi.dll does.
            lgetxattr("/", KindAttr, null, IntPtr.Zero);
            // 16299 (Windows 10 version 1709) has every call the program uses, and so has this.
            info.BuildNumber = 16299;
            return 0;
        }

        // Marks the folder as a sync root. Only whole-file fetches (hydration 2) into folders
        // that hold their own placeholders (population 3) are done here.
        public static int Register(string root, string providerName, string version, Guid providerId, int hydration, int hydrationModifier, int population, uint inSync, uint flags)
        {
            if (hydration != 2 || population != 3) return NotSupported;
            string full = Full(root);
            State s = Read(full);
            if (s == null) return PathNotFound;
            if (!s.Dir || s.Link) return InvalidArg;
            string above = RootOf(full);
            if (above != null && above != full) return InvalidRequest;
            return FromErrno(SetAttr(full, KindAttr, "root"));
        }

        public static int CfUnregisterSyncRoot(string root)
        {
            string full = Full(root);
            if (KindOf(full) != "root") return NotUnderRoot;
            return FromErrno(DropAttr(full, KindAttr));
        }

        // Returns the mode this process had.
        public static sbyte RtlSetProcessPlaceholderCompatibilityMode(sbyte mode)
        {
            lock (Gate)
            {
                sbyte was = _mode;
                _mode = mode;
                return was;
            }
        }

        // Each item's Result tells; the call's result is the first failure.
        public static int CreatePlaceholders(string dir, List<NewItem> items, out uint processed)
        {
            processed = 0;
            string full = Full(dir);
            State d = Read(full);
            if (d == null) return PathNotFound;
            if (!d.Dir || d.Link) return InvalidArg;
            if (RootOf(full) == null) return NotUnderRoot;
            int first = 0;
            foreach (NewItem item in items)
            {
                item.Result = Make(full, item);
                if (item.Result == 0) processed++;
                else if (first == 0) first = item.Result;
            }
            return first;
        }

        private static int Make(string dir, NewItem item)
        {
            if (string.IsNullOrEmpty(item.Name) || item.Name.IndexOf('/') >= 0 || item.Size < 0) return InvalidArg;
            if (item.Identity != null && item.Identity.Length > MaxIdentity) return InvalidArg;
            string p = Path.Combine(dir, item.Name);
            if (Read(p) != null) return AlreadyExists;
            try
            {
                // A length set on an empty file takes no room on the disk.
                using (FileStream fs = OpenOwn(p, FileMode.CreateNew, FileAccess.Write)) fs.SetLength(item.Size);
                int err = SetAttr(p, KindAttr, "file");
                if (err == 0) err = SetAttr(p, FreedAttr, "1");
                if (err == 0) err = SetAttr(p, IdAttr, item.Identity ?? new byte[0]);
                if (err != 0)
                {
                    File.Delete(p);
                    return FromErrno(err);
                }
                File.SetLastWriteTimeUtc(p, item.ModifiedUtc);
                return 0;
            }
            catch (Exception e) { return HResultOf(e); }
        }

        // Brings the whole file down through the connection, and waits for it.
        public static int Hydrate(string path)
        {
            string full = Full(path);
            State s = Read(full);
            if (s == null) return FileNotFound;
            if (s.Dir || s.Link) return InvalidArg;
            if (!s.Cloud) return NotCloudFile;
            if (!s.Freed) return 0;
            Connection conn = ServedBy(full);
            if (conn == null) return NotRunning;
            return Demand(conn, full, ImageOf(OwnPid), OwnPid);
        }

        // One folder level; links are reported, not followed. null when it cannot be read.
        public static List<Entry> ListFolder(string dir)
        {
            List<Entry> list = new List<Entry>();
            try
            {
                foreach (string p in Directory.GetFileSystemEntries(dir))
                {
                    State s = Read(p);
                    if (s == null) continue;
                    Entry e = new Entry();
                    e.Name = Path.GetFileName(p);
                    e.IsDir = s.Dir;
                    e.IsCloud = s.Cloud;
                    e.Freed = s.Freed;
                    e.Size = s.Size;
                    e.Attributes = s.Attributes;
                    e.IsLink = s.Link;
                    e.Written = s.Written;
                    e.LastUsed = s.LastUsed;
                    e.Pinned = s.Pinned;
                    list.Add(e);
                }
            }
            catch (Exception) { return null; }
            return list;
        }

        // null when nothing is there. A link is looked at, not followed.
        public static Look LookAt(string path)
        {
            State s = Read(path);
            if (s == null) return null;
            Look l = new Look();
            l.Attributes = s.Attributes;
            l.ReparseTag = s.Tag;
            l.IsPlaceholder = s.Cloud;
            l.Size = s.Size;
            l.OnDisk = s.Freed ? 0 : s.Size;
            return l;
        }

        // null when it is not a placeholder.
        public static Info InfoOf(string path)
        {
            State s = Read(path);
            if (s == null || !s.Cloud) return null;
            Info i = new Info();
            i.Label = GetAttr(path, IdAttr) ?? new byte[0];
            return i;
        }

        // A placeholder whose contents are here becomes an ordinary file.
        public static int MakeOrdinary(string file)
        {
            State s = Read(file);
            if (s == null) return FileNotFound;
            if (s.Dir || s.Link) return InvalidArg;
            if (!s.Cloud) return NotCloudFile;
            // An ordinary file with no contents would stand for nothing.
            if (s.Freed) return InvalidRequest;
            return Drop(file, KindAttr, FreedAttr, IdAttr, PinAttr);
        }

        public static int MakeOrdinaryFolder(string dir)
        {
            State s = Read(dir);
            if (s == null) return PathNotFound;
            if (!s.Dir || s.Link) return InvalidArg;
            string kind = KindOf(dir);
            if (kind == "root") return InvalidRequest;
            if (kind != "dir") return NotCloudFile;
            return Drop(dir, KindAttr, PinAttr);
        }

        public static int MakeCloudFolder(string dir)
        {
            string full = Full(dir);
            State s = Read(full);
            if (s == null) return PathNotFound;
            if (!s.Dir || s.Link) return InvalidArg;
            if (RootOf(full) == null) return NotUnderRoot;
            if (s.Cloud) return 0;
            return FromErrno(SetAttr(full, KindAttr, "dir"));
        }

        // Deletes the folder and all in it: links are removed, never followed, and
        // placeholders are removed without being fetched. Throws as Directory.Delete does.
        public static void DeleteTree(string dir)
        {
            FileAttributes fa = File.GetAttributes(dir);
            if ((fa & FileAttributes.ReparsePoint) != 0) { File.Delete(dir); return; }
            if ((fa & FileAttributes.Directory) == 0) throw new IOException(dir + " is not a folder");
            foreach (string p in Directory.GetFileSystemEntries(dir))
            {
                FileAttributes a = File.GetAttributes(p);
                if ((a & FileAttributes.Directory) != 0 && (a & FileAttributes.ReparsePoint) == 0) DeleteTree(p);
                else File.Delete(p);
            }
            Directory.Delete(dir, false);
        }

        // Every link below dir, relative to it. Throws when a folder cannot be read.
        public static List<string> FindLinks(string dir)
        {
            List<string> found = new List<string>();
            string top = Full(dir);
            Stack<string> todo = new Stack<string>();
            todo.Push(top);
            while (todo.Count > 0)
            {
                foreach (string p in Directory.GetFileSystemEntries(todo.Pop()))
                {
                    FileAttributes a = File.GetAttributes(p);
                    if ((a & FileAttributes.ReparsePoint) != 0) found.Add(p.Substring(top.Length + 1));
                    else if ((a & FileAttributes.Directory) != 0) todo.Push(p);
                }
            }
            return found;
        }

        // A link that is not a cloud placeholder.
        public static bool IsLinkNotCloud(string dir)
        {
            Look l = LookAt(dir);
            return l != null && (l.Attributes & AttrReparse) != 0 && !IsCloudTag(l.ReparseTag);
        }

        // A symbolic link to a file kept somewhere else.
        public static bool IsRealLink(string path)
        {
            Look l = LookAt(path);
            return l != null && (l.Attributes & AttrReparse) != 0 && l.ReparseTag == TagSymlink;
        }

        // The file was just used: its last-access time is now.
        public static void StampOpened(string path)
        {
            try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); } catch (Exception) { }
        }

        // Gives the file back to the drive when its contents have the drive's MD5: it becomes
        // a placeholder with the label as its identity, and its contents are dropped. 0 = freed,
        // 1 = the contents are not the drive's, 0x80070179 = it changed while it was checked,
        // 0x80070322 = another program has it open.
        public static int FreeChecked(string path, string md5, byte[] label, out string said)
        {
            said = "";
            string full = Full(path);
            State s = Read(full);
            if (s == null) { said = "it is not there"; return FileNotFound; }
            if (s.Dir || s.Link) { said = "it is not a file"; return InvalidArg; }
            if (s.Freed) return 0;
            if (RootOf(full) == null) { said = "it is not in a cloud folder"; return NotUnderRoot; }
            if (label == null || label.Length > MaxIdentity) { said = "its label does not fit"; return InvalidArg; }
            if (HeldByOthers(full)) return InUse;
            string got;
            try
            {
                using (FileStream fs = OpenOwn(full, FileMode.Open, FileAccess.Read))
                using (MD5 h = MD5.Create())
                    got = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception e) { said = e.Message; return HResultOf(e); }
            if (!string.Equals(got, md5, StringComparison.OrdinalIgnoreCase)) return 1;
            State now = Read(full);
            if (now == null || now.Size != s.Size || now.Written != s.Written) return NotInSync;
            if (HeldByOthers(full)) return InUse;
            // Marked freed before the contents go, so a failure half way leaves a placeholder
            // that is fetched again, never an ordinary file with no contents.
            int err = SetAttr(full, KindAttr, "file");
            if (err == 0) err = SetAttr(full, IdAttr, label);
            if (err == 0) err = SetAttr(full, FreedAttr, "1");
            if (err != 0)
            {
                if (!s.Cloud) Drop(full, KindAttr, IdAttr, FreedAttr);
                said = "its cloud state could not be kept (errno " + err + ")";
                return FromErrno(err);
            }
            try
            {
                Punch(full, s.Size);
                File.SetLastWriteTimeUtc(full, DateTime.FromFileTimeUtc(s.Written));
                File.SetLastAccessTimeUtc(full, DateTime.FromFileTimeUtc(s.LastUsed));
            }
            catch (Exception e) { said = e.Message; return HResultOf(e); }
            return 0;
        }

        // The fetch is still going: it is not given up for a stall.
        public static void Progress(Fetch f, long total, long done)
        {
            Pending p = Find(f);
            if (p != null) p.Heard = DateTime.UtcNow;
        }

        // The cloud tag and its variants 0x9000x01A.
        public static bool IsCloudTag(uint tag)
        {
            return (tag & 0xFFFF0FFFu) == TagCloud;
        }

        public static string Hex(int hr)
        {
            return "0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
        }

        // ---- the fetches ----

        internal sealed class Pending
        {
            public Fetch F;
            public Connection Conn;
            public string Full;
            public DateTime Written;
            public long Got;
            public volatile bool Over;
            public int Status;
            private long _heard = DateTime.UtcNow.Ticks;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public DateTime Heard
            {
                get { return new DateTime(Interlocked.Read(ref _heard), DateTimeKind.Utc); }
                set { Interlocked.Exchange(ref _heard, value.Ticks); }
            }
        }

        // Raises a fetch of the whole file (or joins the one under way) and waits for its end.
        private static int Demand(Connection conn, string full, string image, int pid)
        {
            Pending p;
            bool fresh = false;
            lock (Gate)
            {
                if (!ByPath.TryGetValue(full, out p))
                {
                    State s = Read(full);
                    if (s == null) return FileNotFound;
                    if (s.Dir || !s.Cloud) return NotCloudFile;
                    if (!s.Freed) return 0;
                    // An empty file has nothing to bring.
                    if (s.Size == 0) return FromErrno(DropAttr(full, FreedAttr));
                    Fetch f = new Fetch();
                    f.TransferKey = ++_lastKey;
                    f.ProcessImage = image;
                    f.ProcessId = (uint)pid;
                    f.Identity = GetAttr(full, IdAttr) ?? new byte[0];
                    f.Path = full.Substring(Path.GetPathRoot(full).TrimEnd('\\').Length);
                    f.RequiredOffset = 0;
                    f.RequiredLength = s.Size;
                    f.FileSize = s.Size;
                    p = new Pending();
                    p.F = f;
                    p.Conn = conn;
                    p.Full = full;
                    p.Written = DateTime.FromFileTimeUtc(s.Written);
                    ByPath[full] = p;
                    ByKey[f.TransferKey] = p;
                    fresh = true;
                }
            }
            if (fresh)
            {
                try
                {
                    Action<Fetch> h = conn.OnFetch;
                    if (h == null) throw new InvalidOperationException("nothing answers fetches");
                    h(p.F);
                }
                catch (Exception e) { conn.Error("fetch: " + e.Message); End(p, Unsuccessful); }
            }
            while (!p.Done.WaitOne(1000))
            {
                if ((DateTime.UtcNow - p.Heard).TotalSeconds < StallSeconds) continue;
                try { Action<Fetch> c = conn.OnCancel; if (c != null) c(p.F); }
                catch (Exception e) { conn.Error("cancel: " + e.Message); }
                lock (p) { if (!p.Over && p.Got > 0) try { Punch(p.Full, p.F.FileSize); File.SetLastWriteTimeUtc(p.Full, p.Written); } catch (Exception) { } }
                End(p, TimedOut);
            }
            return p.Status;
        }

        private static Pending Find(Fetch f)
        {
            if (f == null) return null;
            lock (Gate)
            {
                Pending p;
                return ByKey.TryGetValue(f.TransferKey, out p) ? p : null;
            }
        }

        private static void End(Pending p, int status)
        {
            lock (Gate)
            {
                if (p.Over) return;
                p.Over = true;
                p.Status = status;
                ByKey.Remove(p.F.TransferKey);
                Pending q;
                if (ByPath.TryGetValue(p.Full, out q) && q == p) ByPath.Remove(p.Full);
            }
            p.Done.Set();
        }

        // The connection serving the root the path is in, or null.
        private static Connection ServedBy(string full)
        {
            string root = RootOf(full);
            if (root == null) return null;
            lock (Gate)
            {
                Connection c;
                return Connected.TryGetValue(root, out c) ? c : null;
            }
        }

        // Drops a file's contents and keeps its length.
        private static void Punch(string full, long size)
        {
            using (FileStream fs = OpenOwn(full, FileMode.Open, FileAccess.Write))
            {
                fs.SetLength(0);
                fs.SetLength(size);
            }
        }

        // Opens a file for this stand-in's own work, so that its watcher does not take the
        // open for one by another program.
        private static FileStream OpenOwn(string full, FileMode mode, FileAccess access)
        {
            Watcher w = null;
            lock (Gate)
            {
                foreach (Connection c in Connected.Values)
                {
                    if (c.Watch != null && full.StartsWith(c.Root + "/", StringComparison.Ordinal)) { w = c.Watch; break; }
                }
            }
            if (w != null) w.Expect(full, 1);
            try { return new FileStream(full, mode, access, FileShare.ReadWrite | FileShare.Delete); }
            catch (Exception) { if (w != null) w.Expect(full, -1); throw; }
        }

        // ---- opened placeholders ----

        // Watches every folder of a connected root for files being opened (inotify), and
        // raises a fetch when another program opens a freed placeholder.
        internal sealed class Watcher
        {
            private const uint InOpen = 0x20, InMovedTo = 0x80, InCreate = 0x100, InQOverflow = 0x4000, InIgnored = 0x8000;
            private const uint InOnlyDir = 0x01000000, InDontFollow = 0x02000000, InIsDir = 0x40000000;

            private readonly Connection _conn;
            private readonly int _fd;
            private readonly Dictionary<int, string> _dirs = new Dictionary<int, string>();
            private readonly Dictionary<string, int> _wds = new Dictionary<string, int>(StringComparer.Ordinal);
            // Opens this stand-in made itself, not yet heard of.
            private readonly Dictionary<string, int> _own = new Dictionary<string, int>(StringComparer.Ordinal);
            private volatile bool _stop;

            private Watcher(Connection conn, int fd) { _conn = conn; _fd = fd; }

            public static int Start(Connection conn, string root, out Watcher w)
            {
                w = null;
                int fd = inotify_init1(0x800 | 0x80000);   // IN_NONBLOCK | IN_CLOEXEC
                if (fd < 0) return FromErrno(Marshal.GetLastWin32Error());
                w = new Watcher(conn, fd);
                w.AddTree(root);
                Thread t = new Thread(w.Run);
                t.IsBackground = true;
                t.Name = "Cf stand-in: opened placeholders";
                t.Start();
                return 0;
            }

            public void Stop() { _stop = true; }

            // The folder is watched first, so the open cannot be heard uncounted.
            public void Expect(string full, int n)
            {
                string dir = Path.GetDirectoryName(full);
                bool watched;
                lock (_dirs) watched = _wds.ContainsKey(dir);
                if (!watched && n > 0) AddTree(dir);
                lock (_dirs)
                {
                    if (!_wds.ContainsKey(dir)) return;
                    int had;
                    _own.TryGetValue(full, out had);
                    if (had + n > 0) _own[full] = had + n; else _own.Remove(full);
                }
            }

            // Watches the folder and every folder below it (the same folder keeps its watch
            // under a new name).
            private void AddTree(string dir)
            {
                Stack<string> todo = new Stack<string>();
                todo.Push(dir);
                while (todo.Count > 0)
                {
                    string d = todo.Pop();
                    int wd = inotify_add_watch(_fd, d, InOpen | InCreate | InMovedTo | InOnlyDir | InDontFollow);
                    if (wd < 0) { _conn.Error("the folder " + d + " cannot be watched for opened files (errno " + Marshal.GetLastWin32Error() + ")"); continue; }
                    lock (_dirs)
                    {
                        string was;
                        if (_dirs.TryGetValue(wd, out was)) _wds.Remove(was);
                        _dirs[wd] = d;
                        _wds[d] = wd;
                    }
                    try
                    {
                        foreach (string sub in Directory.GetDirectories(d))
                            if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) todo.Push(sub);
                    }
                    catch (Exception) { }
                }
            }

            private void Run()
            {
                byte[] buf = new byte[64 * 1024];
                PollFd[] fds = new PollFd[1];
                fds[0].fd = _fd;
                fds[0].events = 1;   // POLLIN
                while (!_stop)
                {
                    fds[0].revents = 0;
                    if (poll(fds, 1, 500) <= 0) continue;
                    long n = (long)read(_fd, buf, (IntPtr)buf.Length);
                    int at = 0;
                    while (at + 16 <= n)
                    {
                        int wd = BitConverter.ToInt32(buf, at);
                        uint mask = BitConverter.ToUInt32(buf, at + 4);
                        int len = (int)BitConverter.ToUInt32(buf, at + 12);
                        string name = len > 0 ? Encoding.UTF8.GetString(buf, at + 16, len).TrimEnd('\0') : "";
                        at += 16 + len;
                        try { Heard(wd, mask, name); }
                        catch (Exception e) { _conn.Error("watching for opened files: " + e.Message); }
                    }
                }
                close(_fd);
            }

            private void Heard(int wd, uint mask, string name)
            {
                string dir;
                lock (_dirs)
                {
                    if ((mask & InQOverflow) != 0) { _own.Clear(); return; }
                    if (!_dirs.TryGetValue(wd, out dir)) return;
                    if ((mask & InIgnored) != 0) { _dirs.Remove(wd); _wds.Remove(dir); return; }
                }
                if (name.Length == 0) return;
                string full = Path.Combine(dir, name);
                if ((mask & InIsDir) != 0)
                {
                    if ((mask & (InCreate | InMovedTo)) != 0) AddTree(full);
                    return;
                }
                if ((mask & InOpen) == 0) return;
                lock (_dirs)
                {
                    int had;
                    if (_own.TryGetValue(full, out had))
                    {
                        if (had > 1) _own[full] = had - 1; else _own.Remove(full);
                        return;
                    }
                }
                State s = Read(full);
                if (s == null || s.Dir || !s.Cloud || !s.Freed) return;
                int pid;
                string image;
                Opener(full, out pid, out image);
                Connection conn = _conn;
                Thread t = new Thread(delegate() { try { Demand(conn, full, image, pid); } catch (Exception e) { conn.Error("fetch: " + e.Message); } });
                t.IsBackground = true;
                t.Start();
            }
        }

        // The process that has the file open, another one before this one; 0 and "" when none
        // has it open any more.
        private static void Opener(string full, out int pid, out string image)
        {
            pid = 0;
            image = "";
            bool own = false;
            foreach (string p in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(p), NumberStyles.None, CultureInfo.InvariantCulture, out id) || !Holds(id, full)) continue;
                if (id == OwnPid) { own = true; continue; }
                pid = id;
                image = ImageOf(id);
                return;
            }
            if (own) { pid = OwnPid; image = ImageOf(OwnPid); }
        }

        private static bool HeldByOthers(string full)
        {
            foreach (string p in Directory.GetDirectories("/proc"))
            {
                int id;
                if (int.TryParse(Path.GetFileName(p), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id != OwnPid && Holds(id, full)) return true;
            }
            return false;
        }

        private static bool Holds(int pid, string full)
        {
            try
            {
                foreach (string fd in Directory.GetFileSystemEntries("/proc/" + pid + "/fd"))
                    if (ReadLink(fd) == full) return true;
            }
            catch (Exception) { }
            return false;
        }

        // The program as it was started (its first argument when that is a full path), else
        // the executable.
        private static string ImageOf(int pid)
        {
            try
            {
                using (FileStream fs = new FileStream("/proc/" + pid + "/cmdline", FileMode.Open, FileAccess.Read))
                {
                    byte[] buf = new byte[4096];
                    int n = fs.Read(buf, 0, buf.Length);
                    int end = Array.IndexOf(buf, (byte)0, 0, Math.Max(0, n));
                    string first = Encoding.UTF8.GetString(buf, 0, end < 0 ? Math.Max(0, n) : end);
                    if (first.StartsWith("/", StringComparison.Ordinal)) return first;
                }
            }
            catch (Exception) { }
            return ReadLink("/proc/" + pid + "/exe") ?? "";
        }

        // ---- the cloud state of one path ----

        private sealed class State
        {
            public uint Attributes;
            public uint Tag;
            public bool Dir, Link, Cloud, Freed, Pinned;
            public long Size, Written, LastUsed;
        }

        // null when nothing is there.
        private static State Read(string path)
        {
            FileAttributes fa;
            try { fa = File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            State s = new State();
            s.Dir = (fa & FileAttributes.Directory) != 0;
            // Mono reports a symbolic link as a reparse point.
            s.Link = (fa & FileAttributes.ReparsePoint) != 0;
            FileSystemInfo fi = s.Dir ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            s.Size = s.Dir ? 0 : ((FileInfo)fi).Length;
            s.Written = fi.LastWriteTimeUtc.ToFileTimeUtc();
            s.LastUsed = fi.LastAccessTimeUtc.ToFileTimeUtc();
            uint a = (uint)fa;
            if (s.Link) s.Tag = TagSymlink;
            else
            {
                string kind = KindOf(path);
                s.Cloud = kind == "root" || kind == (s.Dir ? "dir" : "file");
            }
            if (s.Cloud)
            {
                s.Freed = !s.Dir && GetAttr(path, FreedAttr) != null;
                s.Pinned = GetAttr(path, PinAttr) != null;
                a &= ~AttrNormal;
                if (_mode != 1) { a |= AttrReparse; s.Tag = TagCloud; }
                if (s.Freed) a |= AttrRecall;
                if (s.Pinned) a |= AttrPinned;
            }
            s.Attributes = a;
            return s;
        }

        // The registered root at or above the path, or null.
        private static string RootOf(string full)
        {
            for (string p = full; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            {
                if (KindOf(p) == "root") return p;
            }
            return null;
        }

        private static string Full(string path)
        {
            string f = Path.GetFullPath(path);
            return f.Length > 1 ? f.TrimEnd(Path.DirectorySeparatorChar) : f;
        }

        private static string KindOf(string path)
        {
            byte[] v = GetAttr(path, KindAttr);
            return v == null ? null : Encoding.ASCII.GetString(v);
        }

        // null when the attribute is not there.
        private static byte[] GetAttr(string path, string name)
        {
            for (int tries = 0; tries < 3; tries++)
            {
                long size = (long)lgetxattr(path, name, null, IntPtr.Zero);
                if (size < 0) return null;
                byte[] v = new byte[size];
                if (size == 0) return v;
                long n = (long)lgetxattr(path, name, v, (IntPtr)v.Length);
                if (n == size) return v;
                if (n >= 0) { Array.Resize(ref v, (int)n); return v; }
            }
            return null;
        }

        // 0, or the errno.
        private static int SetAttr(string path, string name, string value)
        {
            return SetAttr(path, name, Encoding.ASCII.GetBytes(value));
        }

        private static int SetAttr(string path, string name, byte[] value)
        {
            return lsetxattr(path, name, value, (IntPtr)value.Length, 0) == 0 ? 0 : Marshal.GetLastWin32Error();
        }

        // 0, or the errno; an attribute that is not there counts as dropped.
        private static int DropAttr(string path, string name)
        {
            if (lremovexattr(path, name) == 0) return 0;
            int err = Marshal.GetLastWin32Error();
            return err == 61 ? 0 : err;   // ENODATA
        }

        private static int Drop(string path, params string[] names)
        {
            int err = 0;
            foreach (string name in names)
            {
                int e = DropAttr(path, name);
                if (err == 0) err = e;
            }
            return FromErrno(err);
        }

        private static int FromErrno(int errno)
        {
            switch (errno)
            {
                case 0: return 0;
                case 2: return FileNotFound;                          // ENOENT
                case 1: case 13: return unchecked((int)0x80070005);   // EPERM, EACCES: access denied
                case 7: case 28: return unchecked((int)0x80070070);   // E2BIG, ENOSPC: no room
                case 95: return unchecked((int)0x80070032);           // EOPNOTSUPP: not supported
                default: return EFail;
            }
        }

        private static int HResultOf(Exception e)
        {
            return e.HResult != 0 ? e.HResult : EFail;
        }

        private static string ReadLink(string path)
        {
            byte[] buf = new byte[4096];
            long n = (long)readlink(path, buf, (IntPtr)buf.Length);
            return n <= 0 ? null : Encoding.UTF8.GetString(buf, 0, (int)n);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr lgetxattr(string path, string name, byte[] value, IntPtr size);

        [DllImport("libc", SetLastError = true)]
        private static extern int lsetxattr(string path, string name, byte[] value, IntPtr size, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int lremovexattr(string path, string name);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buf, IntPtr size);

        [DllImport("libc", SetLastError = true)]
        private static extern int inotify_init1(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int inotify_add_watch(int fd, string path, uint mask);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buf, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
