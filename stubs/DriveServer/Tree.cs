// A stand-in for the drive's server (see Program.cs): what a user's folder holds, read from
// the data folder. The layout is the drive's:
//
//   <data>/<user>/<folder>/...                         the user's own folders
//   <data>/<user>/Shared with me/<drive>/<folder>/...  folders others share with the user
//
// The shared folders' root is the top-level folder named "Shared with me" (or "Shared (...)"
// or "Shared", the names the client knows); it and its drive folders always carry the date
// 2000-01-01, as the drive's virtual folders do. A shared folder holding a file named
// .teltalor-view-only is view-only; that file is never served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mono.Unix.Native;

namespace Teltalor.DriveServer
{
    internal static class Tree
    {
        public const string ViewOnlyMark = ".teltalor-view-only";

        private static readonly DateTime VirtualDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // One part of a user's files: an own folder, a shared folder, or the loose files at the
        // top ("*"), in the shared root, or in a drive folder.
        public class Part
        {
            public string Key;
            public bool Folder;
            public bool Shared;
            public string Drive = "";
            public string Name = "";
            public bool ViewOnly;
            public long Files;
            public long Bytes;
            public StringBuilder Facts = new StringBuilder();

            // What the part holds, as one value that changes when any entry does.
            public string Signature()
            {
                using (MD5 md5 = MD5.Create())
                {
                    return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(Facts.ToString())));
                }
            }
        }

        public static string SharedRoot(string userDir)
        {
            if (!Directory.Exists(userDir)) return null;
            List<string> names = new List<string>();
            foreach (string d in Directory.GetDirectories(userDir)) names.Add(Path.GetFileName(d));
            names.Sort(StringComparer.Ordinal);
            if (names.Contains("Shared with me")) return "Shared with me";
            foreach (string n in names) if (n.StartsWith("Shared (", StringComparison.Ordinal)) return n;
            return names.Contains("Shared") ? "Shared" : null;
        }

        // Puts the virtual folders' date back on the shared root and its drive folders, which
        // the file system moves whenever something inside them changes.
        public static void KeepSharedDates(string userDir, string sharedRoot)
        {
            if (sharedRoot == null) return;
            try
            {
                string root = Path.Combine(userDir, sharedRoot);
                List<string> dirs = new List<string>(Directory.GetDirectories(root));
                dirs.Add(root);
                foreach (string d in dirs)
                {
                    if (Directory.GetLastWriteTimeUtc(d) != VirtualDate) Directory.SetLastWriteTimeUtc(d, VirtualDate);
                }
            }
            catch (Exception) { }
        }

        // True when the path (segments below the user's root) lies in a view-only shared folder.
        public static bool ViewOnly(string userDir, string sharedRoot, List<string> segs)
        {
            if (sharedRoot == null || segs.Count < 3 || segs[0] != sharedRoot) return false;
            return File.Exists(Path.Combine(Path.Combine(userDir, segs[0], segs[1], segs[2]), ViewOnlyMark));
        }

        // Every part of the user's files, by key: the folder's path ("Docs",
        // "Shared with me/DriveA/Plans"), or for loose files "*", the shared root's name, or
        // "<shared root>/<drive>".
        public static Dictionary<string, Part> Parts(string userDir, out string sharedRoot)
        {
            Dictionary<string, Part> parts = new Dictionary<string, Part>(StringComparer.Ordinal);
            sharedRoot = SharedRoot(userDir);
            if (!Directory.Exists(userDir)) return parts;
            Part loose = Get(parts, "*");
            foreach (string entry in Sorted(userDir))
            {
                string name = Path.GetFileName(entry);
                if (!Directory.Exists(entry)) { AddFile(loose, entry, name); continue; }
                if (IsLink(entry)) continue;
                if (name != sharedRoot)
                {
                    Part own = Get(parts, name);
                    own.Folder = true;
                    own.Name = name;
                    AddTree(own, entry, name);
                    continue;
                }
                foreach (string drive in Sorted(entry))
                {
                    string driveName = Path.GetFileName(drive);
                    if (!Directory.Exists(drive)) { AddFile(Get(parts, name), drive, name + "/" + driveName); continue; }
                    if (IsLink(drive)) continue;
                    foreach (string folder in Sorted(drive))
                    {
                        string folderName = Path.GetFileName(folder);
                        string key = name + "/" + driveName + "/" + folderName;
                        if (!Directory.Exists(folder)) { AddFile(Get(parts, name + "/" + driveName), folder, key); continue; }
                        if (IsLink(folder)) continue;
                        Part shared = Get(parts, key);
                        shared.Folder = true;
                        shared.Shared = true;
                        shared.Drive = driveName;
                        shared.Name = folderName;
                        shared.ViewOnly = File.Exists(Path.Combine(folder, ViewOnlyMark));
                        AddTree(shared, folder, key);
                    }
                }
            }
            return parts;
        }

        private static Part Get(Dictionary<string, Part> parts, string key)
        {
            Part p;
            if (!parts.TryGetValue(key, out p)) { p = new Part { Key = key }; parts[key] = p; }
            return p;
        }

        private static void AddTree(Part part, string dir, string rel)
        {
            foreach (string entry in Sorted(dir))
            {
                string r = rel + "/" + Path.GetFileName(entry);
                if (!Directory.Exists(entry)) { AddFile(part, entry, r); continue; }
                if (IsLink(entry)) continue;
                part.Facts.Append("d|").Append(r).Append('\n');
                AddTree(part, entry, r);
            }
        }

        private static void AddFile(Part part, string path, string rel)
        {
            if (Path.GetFileName(path) == ViewOnlyMark) return;
            FileInfo f = new FileInfo(path);
            if (!f.Exists) return;
            Stat st;
            long changed = Syscall.lstat(path, out st) == 0 ? st.st_ctime * 1000000000L + st.st_ctime_nsec : 0;
            part.Facts.Append("f|").Append(rel).Append('|').Append(f.Length).Append('|')
                .Append(f.LastWriteTimeUtc.Ticks).Append('|').Append(changed).Append('\n');
            part.Files++;
            part.Bytes += f.Length;
        }

        private static bool IsLink(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        private static List<string> Sorted(string dir)
        {
            List<string> entries = new List<string>();
            try { entries.AddRange(Directory.GetFileSystemEntries(dir)); }
            catch (Exception) { }
            entries.Sort(StringComparer.Ordinal);
            return entries;
        }
    }
}
