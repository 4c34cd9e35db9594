using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Teltalor
{
    /// <summary>
    /// A Teltalor folder belongs to one login. Into an EMPTY folder, connecting under another login
    /// is harmless: a first sync just downloads that login's files. Into a folder that already
    /// HOLDS files it is not, because those files may be another login's own.
    ///
    /// The folder is marked with the login that filled it (a desktop.ini section), and a folder
    /// that belongs to someone else's login is moved AWAY and replaced by an empty one. Nothing is
    /// deleted: the folder is renamed, so the previous login's content stays as it was.
    /// </summary>
    internal static class FolderOwner
    {
        /// <summary>The section written into the folder's desktop.ini. INI section headers are
        /// matched without case by Windows itself, so this is compared the same way.</summary>
        public const string Section = "[Teltalor]";
        public const string Key = "Account";

        /// <summary>The login that filled this folder, or null when the folder carries no mark -
        /// an empty folder, a folder Teltalor never used, or an INI we cannot read.</summary>
        public static string Read(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return null;
                string ini = Path.Combine(folder, "desktop.ini");
                if (!File.Exists(ini)) return null;
                bool inSection = false;
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string line = (raw ?? "").Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        // Any later header ends our section, so an Account key under another
                        // section is never read.
                        inSection = string.Equals(line, Section, StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inSection) continue;
                    int eq = line.IndexOf('=');
                    // A line with no '=' or one starting with '=' has no key and is skipped.
                    if (eq <= 0) continue;
                    if (!string.Equals(line.Substring(0, eq).Trim(), Key, StringComparison.OrdinalIgnoreCase)) continue;
                    string value = line.Substring(eq + 1).Trim();
                    // An empty value counts as no mark rather than as a login named "".
                    return value.Length > 0 ? value : null;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// The login that filled the folder. When the folder asked about is the recorded sync
        /// folder and Settings.FolderAccount holds a login, that is the answer; otherwise the
        /// desktop.ini mark is read.
        /// </summary>
        public static string OwnerOf(string folder)
        {
            try
            {
                string logged = Settings.FolderAccount;
                // The settings answer only stands for the recorded sync folder; any other folder
                // falls back to its own desktop.ini.
                if (!string.IsNullOrEmpty(logged) && SamePath(Settings.SyncFolder, folder)) return logged;
            }
            catch (Exception) { }
            return Read(folder);
        }

        /// <summary>True when both name the same login. With no login on either side the answer
        /// is false.</summary>
        public static bool SameLogin(string owner, string user)
        {
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(user)) return false;
            return string.Equals(owner.Trim(), user.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the folder must be set aside for this login. A folder that is empty or does not
        /// exist is free for anyone to use, so it never is. A folder holding files is set aside
        /// when it belongs to a different login - and also when it has no mark, because it is not
        /// known to belong to this one.
        /// </summary>
        public static bool NeedsAside(string folder, string user, out string owner)
        {
            owner = null;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            if (!HasContent(folder)) return false;
            owner = OwnerOf(folder);
            // An unmarked folder gives a null owner, and SameLogin is false for null, so a folder
            // holding files with no mark is set aside.
            return !SameLogin(owner, user);
        }

        /// <summary>The section text for a given login, newline-ended. Empty for no login.</summary>
        public static string SectionText(string account)
        {
            if (string.IsNullOrEmpty(account)) return "";
            return "[Teltalor]\r\nAccount=" + account.Trim() + "\r\n";
        }

        /// <summary>
        /// Records the login that now owns the folder in Settings.FolderAccount (the fast answer
        /// OwnerOf reads first) and writes the durable desktop.ini mark, keeping every other
        /// section of that file.
        /// </summary>
        public static void Claim(string folder, string account)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(account)) return;
                // The setting is saved before the ini is written, so the fast answer holds even
                // when the folder is missing or the write fails.
                Settings.FolderAccount = account.Trim();
                Settings.Save();
                if (!Directory.Exists(folder)) return;

                string ini = Path.Combine(folder, "desktop.ini");
                List<string> kept = new List<string>();
                if (File.Exists(ini))
                {
                    bool inOurs = false;
                    foreach (string raw in File.ReadAllLines(ini))
                    {
                        string s = (raw ?? "").Trim();
                        // A header line sets the flag before the skip check, so our own header is
                        // dropped with its keys and the next section's header is kept.
                        if (s.StartsWith("[", StringComparison.Ordinal))
                            inOurs = string.Equals(s, Section, StringComparison.OrdinalIgnoreCase);
                        if (inOurs) continue;
                        kept.Add(raw);
                    }
                    // Trailing blank lines are trimmed so repeated claims do not pile up empty
                    // lines before our section.
                    while (kept.Count > 0 && kept[kept.Count - 1].Trim().Length == 0)
                        kept.RemoveAt(kept.Count - 1);
                    // A Hidden or System desktop.ini can refuse the write, so its attributes are
                    // cleared first and set again after.
                    File.SetAttributes(ini, FileAttributes.Normal);
                }

                StringBuilder sb = new StringBuilder();
                foreach (string line in kept) sb.Append(line).Append("\r\n");
                sb.Append(SectionText(account));
                File.WriteAllText(ini, sb.ToString());
                File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception) { }
        }

        /// <summary>True when the folder holds anything Teltalor would sync. A folder holding
        /// nothing but files such as the mark or a Thumbs.db is still empty as far as the user's
        /// files go, and setting a folder aside over it would move something.</summary>
        public static bool HasContent(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
                foreach (string p in Directory.EnumerateFileSystemEntries(folder))
                {
                    // Any subfolder counts as content, even an empty one.
                    if (Directory.Exists(p)) return true;
                    if (!IsIgnorable(Path.GetFileName(p))) return true;
                }
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Desktop.ini, thumbnail caches and temporary, lock and partial-download files
        /// never make a folder worth setting aside.</summary>
        public static bool IsIgnorable(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            return n == "desktop.ini" || n == "thumbs.db" || n == ".ds_store"
                || n.StartsWith("~$") || n.EndsWith(".tmp") || n.StartsWith(".~lock.")
                || n.EndsWith(".crdownload") || n.EndsWith(".partial");
        }

        /// <summary>
        /// True when the folder is a location Windows owns outright - the profile itself, a
        /// shell folder (Documents, Downloads, Pictures, Desktop), a drive root, ProgramData -
        /// or Teltalor's own data. MoveAside renames a folder, and renaming one of those is
        /// catastrophic, so this refuses.
        /// </summary>
        public static bool IsProtectedFolder(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return true;
                // The trailing separator is trimmed from the full path so "C:\Users\x\" and
                // "C:\Users\x" both compare as one path, and "C:\" stays the root rather than "C:".
                string full = Path.GetFullPath(folder).TrimEnd('\\', '/');
                if (string.IsNullOrEmpty(Path.GetFileName(full))) return true;    // a drive root, e.g. "C:\"
                var guarded = new List<string>();

                foreach (Environment.SpecialFolder sf in new[]
                {
                    Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Personal,
                    Environment.SpecialFolder.Desktop,
                    Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyPictures,
                    Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolder.CommonApplicationData })
                {
                    // Each special folder is looked up on its own so one failed lookup does not
                    // drop the others.
                    try { guarded.Add(Environment.GetFolderPath(sf)); } catch (Exception) { }
                }

                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile))
                {
                    guarded.Add(Path.GetDirectoryName(profile));                  // C:\Users
                    foreach (string s in new[] { "Documents", "Desktop", "Downloads", "Pictures", "Music", "Videos", "OneDrive", "AppData" })
                        guarded.Add(Path.Combine(profile, s));
                }
                // An unset variable adds null, which the loop below skips.
                guarded.Add(Environment.GetEnvironmentVariable("OneDrive"));
                guarded.Add(Environment.GetEnvironmentVariable("OneDriveCommercial"));
                guarded.Add(AppPaths.DataDir);

                foreach (string g in guarded)
                {
                    if (!string.IsNullOrEmpty(g) && SamePath(g, full)) return true;
                }
                return false;
            }
            catch (Exception) { return true; }   // never risk moving what we could not check
        }

        /// <summary>The path a foreign folder is moved to: next to it, under one name per login
        /// and date.</summary>
        public static string AsidePath(string folder, string owner, DateTime when)
        {
            string full = Path.GetFullPath(folder.TrimEnd('\\', '/'));
            string parent = Path.GetDirectoryName(full) ?? full;
            string leaf = Path.GetFileName(full);
            if (leaf.Length == 0) leaf = "Teltalor";
            string login = SafeName(string.IsNullOrEmpty(owner) ? "earlier files" : owner.Trim());
            // The culture is fixed so the date in the name reads the same on every machine locale.
            string day = when.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));
            string target = Path.Combine(parent, leaf + " (" + login + ", " + day + ")");
            string alt = target;
            // A taken name gets " 2", " 3" and so on. After 500 tries the last candidate is
            // returned as it stands, and MoveAside then reports that it already exists.
            for (int i = 2; Directory.Exists(alt) || File.Exists(alt); i++)
            {
                alt = target + " " + i;
                if (i > 500) break;
            }
            return alt;
        }

        private static string SafeName(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                sb.Append((c < 32 || "\\/:*?\"<>|,()".IndexOf(c) >= 0) ? '_' : c);
            // Windows drops trailing dots from folder names, so they are removed here.
            string t = sb.ToString().Trim().TrimEnd('.');
            if (t.Length > 60) t = t.Substring(0, 60);
            return t.Length > 0 ? t : "earlier files";
        }

        /// <summary>
        /// Renames the folder out of the way, so a login's files are never copied over files that
        /// were left here by another one. Nothing is deleted: the content is put back exactly by
        /// renaming the folder back. Returns null on success; otherwise the reason the folder
        /// could not be moved.
        /// </summary>
        public static string MoveAside(string folder, string aside)
        {
            try
            {
                string path = Path.GetFullPath(folder.TrimEnd('\\', '/'));
                string dest = Path.GetFullPath(aside.TrimEnd('\\', '/'));
                // A folder that is already gone counts as moved.
                if (!Directory.Exists(path)) return null;
                if (IsProtectedFolder(path))
                    return "\"" + path + "\" is a standard Windows folder, so Teltalor will not rename it";
                if (Directory.Exists(dest) || File.Exists(dest))
                    return "\"" + dest + "\" already exists";
                // Files on demand is switched off first; if that fails, nothing is moved.
                string convert = OnDemandHost.BeforeFolderGoes();
                if (convert != null)
                    return "files on demand could not be switched off for the folder first (" + convert + ")";
                // Watching stops before the move so the rename is not taken as the user deleting
                // every file.
                try { ChangeCheck.StopWatching(); } catch (Exception) { }
                try { ExplorerIntegration.UnpinFromQuickAccess(path); } catch (Exception) { }
                try { Settings.PinnedFolder = ""; } catch (Exception) { }
                // Directory.Move fails when the target is on another volume. AsidePath always puts
                // the target beside the folder, so the target stays on the same volume.
                Directory.Move(path, dest);
                try
                {
                    // The moved folder's mark is removed so it no longer claims a login, and the
                    // ReadOnly and System bits that go with desktop.ini customisation are cleared.
                    string oldIni = Path.Combine(dest, "desktop.ini");
                    if (File.Exists(oldIni))
                    {
                        File.SetAttributes(oldIni, FileAttributes.Normal);
                        File.Delete(oldIni);
                    }
                    DirectoryInfo moved = new DirectoryInfo(dest);
                    moved.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.System);
                }
                catch (Exception) { }
                // An empty folder is left at the old path so the new login's first sync has a
                // place to download into.
                Directory.CreateDirectory(path);
                Engine.LogLine("One login per folder: the files in " + path
                    + " were moved to " + dest + " (not deleted, not synced).");
                return null;
            }
            catch (IOException ex) { return "a file in the folder is open (" + ex.Message.TrimEnd('.') + ")"; }
            catch (UnauthorizedAccessException ex) { return "Windows refused (" + ex.Message.TrimEnd('.') + ")"; }
            catch (Exception ex) { return ex.Message.TrimEnd('.'); }
        }

        /// <summary>
        /// Drops what was recorded about syncing the folder: the sync work directory is emptied,
        /// the share-link list and the first-download record are removed, and the change check
        /// starts over. Each step is best effort.
        /// </summary>
        public static void ForgetSyncRecords()
        {
            try
            {
                // The work directory is recreated empty below, so a failed delete still leaves a
                // directory in place.
                if (Directory.Exists(AppPaths.BisyncWorkDir)) Directory.Delete(AppPaths.BisyncWorkDir, true);
            }
            catch (Exception) { }
            try { Directory.CreateDirectory(AppPaths.BisyncWorkDir); } catch (Exception) { }

            try
            {
                string links = Path.Combine(AppPaths.DataDir, "sharelinks.txt");
                if (File.Exists(links)) File.Delete(links);
            }
            catch (Exception) { }
            // Unlike its neighbours this call is not wrapped, so an exception from it ends the
            // method before ChangeCheck.Reset.
            FirstDownload.Forget();

            try { ChangeCheck.Reset(); } catch (Exception) { }
        }

        /// <summary>Two paths naming the same place - drive letter, case and a trailing
        /// separator must not make a folder look like it was switched when it was not.</summary>
        public static bool SamePath(string a, string b)
        {
            try
            {
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
                string pa = Path.GetFullPath(a).TrimEnd('\\', '/');
                string pb = Path.GetFullPath(b).TrimEnd('\\', '/');
                // Ordinal ignore-case suits Windows paths. Different spellings of one place, such
                // as a short 8.3 name, still count as different.
                return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
}
