using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Teltalor
{
    /// <summary>The engine's sync records: the listings in its work folder, and the fingerprint of the
    /// filters file they were made with.</summary>
    internal static class SyncRecords
    {
        /// <summary>
        /// The listing suffixes, current and previous, for both sides; Forget and CarryOver act on
        /// all four.
        /// </summary>
        private static readonly string[] Kinds = { ".path1.lst", ".path2.lst", ".path1.lst-old", ".path2.lst-old" };

        /// <summary>The prefix the listings are carried over to: the engine's name for a followed
        /// local side puts "local:" before the path, "local_____" on Windows, "local__" before "/tmp/...".</summary>
        internal static string FollowPrefix = Path.DirectorySeparatorChar == '\\' ? "local_____" : "local__";

        public class Entry
        {
            public long Size;
            public DateTime ModUtc;
        }

        /// <summary>How many listings CarryOver moved to the prefixed name and how many it removed.</summary>
        public class Carried
        {
            public int Moved;
            public int Removed;
        }

        private static List<string> Find(string suffix)
        {
            List<string> found = new List<string>();
            try
            {
                // A missing or unreadable work folder gives an empty list rather than an error.
                if (!Directory.Exists(AppPaths.BisyncWorkDir)) return found;
                foreach (string file in Directory.GetFiles(AppPaths.BisyncWorkDir))
                    if (file.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) found.Add(file);
            }
            catch (Exception)
            {
            }
            return found;
        }

        /// <summary>The freshest of the local listings, the one a sync checks first.</summary>
        public static string LocalListing()
        {
            // The current listing is tried before the older one; only when no current listing
            // exists at all is an older one returned.
            string[] listings = { ".path1.lst", ".path1.lst-old" };
            foreach (string suffix in listings)
            {
                string best = null;
                DateTime when = DateTime.MinValue;
                foreach (string file in Find(suffix))
                {
                    DateTime t;
                    try { t = File.GetLastWriteTimeUtc(file); }
                    catch (Exception) { continue; }
                    // Several matching files can exist (one per sync pair); the most recently
                    // written one wins.
                    if (best == null || t > when) { best = file; when = t; }
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>True when there is a local listing and a fingerprint of the filters file.</summary>
        public static bool Exist()
        {
            try
            {
                // Both a listing and the fingerprint record are needed before the records count as
                // present.
                return LocalListing() != null && File.Exists(AppPaths.FiltersFile + ".md5");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>One listing line: five space-separated fields, the time the fifth, then a Go-quoted path.
        /// False when the line is not one.</summary>
        internal static bool ParseLine(string line, out bool isDir, out long size, out DateTime modUtc, out string path)
        {
            isDir = false; size = -1; modUtc = DateTime.MinValue; path = null;
            if (line == null) return false;
            line = line.TrimEnd('\r');
            // Lines starting with '#' are header or comment lines, not entries.
            if (line.Length < 8 || line[0] == '#') return false;
            // The path starts at the first space followed by a quote; the head before it must
            // split into exactly five fields.
            int quote = line.IndexOf(" \"", StringComparison.Ordinal);
            if (quote < 0 || line[line.Length - 1] != '"' || line.Length - (quote + 1) < 2) return false;
            string[] head = line.Substring(0, quote).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (head.Length != 5) return false;
            // A "d" in the first field marks a folder.
            isDir = head[0] == "d";
            if (!long.TryParse(head[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out size)) return false;
            modUtc = ParseTime(head[4]);
            path = GoUnquote(line.Substring(quote + 1));
            return path != null;
        }

        /// <summary>A listing time as UTC, or MinValue when it cannot be read.</summary>
        internal static DateTime ParseTime(string s)
        {
            try
            {
                if (s == null || s.Length < 19) return DateTime.MinValue;

                // Fractions are kept to seven digits (whole ticks), and an "+HHMM" offset is taken off by hand
                // so the result is UTC.
                DateTime t = DateTime.ParseExact(s.Substring(0, 19), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                // The first 19 characters are the whole-second time; fraction and offset are read
                // after them.
                int i = 19;
                long ticks = 0;
                if (i < s.Length && s[i] == '.')
                {
                    i++;
                    int digits = 0;
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                    {
                        // Digits past the seventh are read but dropped, so ".123456789" becomes
                        // 1234567 ticks.
                        if (digits < 7) { ticks = (ticks * 10) + (s[i] - '0'); digits++; }
                        i++;
                    }
                    // Short fractions are padded to seven digits, so ".5" becomes 5000000 ticks,
                    // half a second.
                    while (digits < 7) { ticks *= 10; digits++; }
                }
                t = t.AddTicks(ticks);
                if (i < s.Length && (s[i] == '+' || s[i] == '-') && s.Length >= i + 5)
                {
                    int hours = int.Parse(s.Substring(i + 1, 2), CultureInfo.InvariantCulture);
                    int minutes = int.Parse(s.Substring(i + 3, 2), CultureInfo.InvariantCulture);
                    TimeSpan offset = new TimeSpan(hours, minutes, 0);
                    // A "+0200" time is two hours ahead of UTC, so the offset is subtracted; a
                    // "-0500" time has it added.
                    t = s[i] == '+' ? t - offset : t + offset;
                }
                return DateTime.SpecifyKind(t, DateTimeKind.Utc);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>A Go double-quoted string with its escapes undone. Null when it is not one.</summary>
        internal static string GoUnquote(string quoted)
        {
            if (quoted == null || quoted.Length < 2 || quoted[0] != '"' || quoted[quoted.Length - 1] != '"') return null;
            string s = quoted.Substring(1, quoted.Length - 2);
            // With no escapes the inner text is returned as is, but a bare quote inside still
            // makes it invalid.
            if (s.IndexOf('\\') < 0) return s.IndexOf('"') < 0 ? s : null;

            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') return null;
                if (c != '\\') { b.Append(c); continue; }
                if (++i >= s.Length) return null;
                char e = s[i];
                switch (e)
                {
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '\'': b.Append('\''); break;
                    case 'a': b.Append('\a'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'v': b.Append('\v'); break;
                    case 'u': case 'x': case 'U':
                    {
                        int width = e == 'x' ? 2 : (e == 'u' ? 4 : 8);
                        if (i + width > s.Length - 1) return null;
                        int code;
                        if (!int.TryParse(s.Substring(i + 1, width), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) return null;
                        i += width;
                        // Codes above 0xFFFF become a surrogate pair; ones ConvertFromUtf32
                        // rejects make the whole string invalid.
                        if (code <= 0xFFFF) b.Append((char)code);
                        else
                        {
                            try { b.Append(char.ConvertFromUtf32(code)); }
                            catch (Exception) { return null; }
                        }
                        break;
                    }
                    default:
                        // An octal escape is exactly three digits, as in "\101"; anything else
                        // after a backslash is rejected.
                        if (e >= '0' && e <= '7' && i + 2 < s.Length)
                        {
                            int octal = 0;
                            for (int k = 0; k < 3; k++)
                            {
                                char d = s[i + k];
                                if (d < '0' || d > '7') return null;
                                octal = (octal * 8) + (d - '0');
                            }
                            i += 2;
                            b.Append((char)octal);
                        }
                        else return null;
                        break;
                }
            }
            return b.ToString();
        }

        private static string Norm(string folder)
        {
            return ChangeCheck.NormPath(folder);
        }

        /// <summary>True when the path is inside the folder, or is the folder itself.</summary>
        internal static bool Under(string path, string folder)
        {
            if (path == null || folder == null || folder.Length == 0) return false;
            // Equal length means the path must be the folder itself; otherwise the next character
            // must be '/', so "a/bc" is not under "a/b".
            if (path.Length == folder.Length) return string.Equals(path, folder, StringComparison.Ordinal);
            return path.Length > folder.Length && path[folder.Length] == '/' && path.StartsWith(folder, StringComparison.Ordinal);
        }

        private static string[] ReadLines(string file)
        {
            // Split on '\n' only; ParseLine trims a trailing '\r' from each line.
            return File.ReadAllText(file, new UTF8Encoding(false)).Split('\n');
        }

        /// <summary>Size and modified time of every file under the folder in the local listing, by path.
        /// Null when the records cannot be read.</summary>
        public static Dictionary<string, Entry> LoadLocal(string folder)
        {
            string prefix = Norm(folder);
            string file = LocalListing();
            // An empty normalized folder would match nothing useful, so no map is given rather
            // than an empty one.
            if (file == null || prefix.Length == 0) return null;
            try
            {
                // Paths are keyed case-insensitively; a later line for the same path replaces an
                // earlier one.
                Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                bool isDir;
                long size;
                DateTime mod;
                string path;
                foreach (string line in ReadLines(file))
                {
                    // Folders are left out; only files carry a size and time worth comparing.
                    if (!ParseLine(line, out isDir, out size, out mod, out path) || isDir || !Under(path, prefix)) continue;
                    Entry e = new Entry();
                    e.Size = size;
                    e.ModUtc = mod;
                    map[path] = e;
                }
                return map;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>1 when the records hold anything under the folder, 0 when they do not, -1 when unsure.</summary>
        public static int Has(string folder)
        {
            string prefix = Norm(folder);
            string file = LocalListing();
            // No listing means nothing has been recorded, so the answer is a definite 0.
            if (file == null) return 0;
            if (prefix.Length == 0) return -1;
            try
            {
                bool isDir;
                long size;
                DateTime mod;
                string path;
                foreach (string line in ReadLines(file))
                {
                    if (!ParseLine(line, out isDir, out size, out mod, out path)) continue;
                    // Unlike LoadLocal, folder entries count here as well as files.
                    if (Under(path, prefix)) return 1;
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>The MD5 of a file as lowercase hex, the form the fingerprint record holds.</summary>
        internal static string Md5Of(string file)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(File.ReadAllBytes(file));
                StringBuilder hex = new StringBuilder(32);
                foreach (byte b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>True when the records were made with the filters file on disk now.</summary>
        public static bool FiltersAccepted()
        {
            try
            {
                string file = AppPaths.FiltersFile;
                string record = file + ".md5";
                if (!File.Exists(file) || !File.Exists(record)) return false;
                // The record is compared trimmed and without regard to case, so a trailing newline
                // or uppercase hex still matches.
                return string.Equals(File.ReadAllText(record).Trim(), Md5Of(file), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes the fingerprint of the filters file as it is on disk now. Only done when the engine
        /// has already written a fingerprint of its own; false with a reason otherwise.</summary>
        public static bool AcceptFilters(out string error)
        {
            error = null;
            try
            {
                string file = AppPaths.FiltersFile;
                string record = file + ".md5";
                if (!File.Exists(file)) { error = "there is no filters file"; return false; }
                // The fingerprint is only overwritten, never created, so the engine's own first
                // run still decides whether the records were made with filters.
                if (!File.Exists(record))
                {
                    error = "the engine has not synced with a filters file yet";
                    return false;
                }
                // Written as plain hex with no newline, the form Md5Of gives.
                File.WriteAllText(record, Md5Of(file), new ASCIIEncoding());
                return true;
            }
            catch (Exception e)
            {
                error = "the filters fingerprint could not be written: " + e.Message;
                Engine.LogLine("v2.9.9: " + error);
                return false;
            }
        }

        /// <summary>Takes the given folders out of every one of the engine's listings. Every file is written
        /// to the side and swapped in. Returns false with a reason on failure.</summary>
        public static bool Forget(string[] folders, out string error)
        {
            error = null;
            List<string> prefixes = new List<string>();
            foreach (string f in folders ?? new string[0])
            {
                string p = Norm(f);
                if (p.Length > 0) prefixes.Add(p);
            }
            // No usable folder means nothing to remove, which counts as success.
            if (prefixes.Count == 0) return true;

            int removed = 0;
            foreach (string suffix in Kinds)
            {
                foreach (string file in Find(suffix))
                {
                    string tmp = file + ".vx-tmp";
                    try
                    {
                        string[] lines = ReadLines(file);
                        List<string> kept = new List<string>(lines.Length);
                        int dropped = 0;
                        foreach (string line in lines)
                        {
                            bool isDir;
                            long size;
                            DateTime mod;
                            string path;
                            bool drop = false;
                            // Lines that do not parse, such as headers, are always kept.
                            if (ParseLine(line, out isDir, out size, out mod, out path))
                                foreach (string p in prefixes)
                                    if (Under(path, p)) { drop = true; break; }
                            if (drop) dropped++;
                            else kept.Add(line);
                        }
                        // Files with nothing to drop are left untouched on disk.
                        if (dropped == 0) continue;
                        // The new text goes to a side file first, so a failed write leaves the
                        // listing as it was.
                        File.WriteAllText(tmp, string.Join("\n", kept.ToArray()), new UTF8Encoding(false));
                        Replace(tmp, file);
                        removed += dropped;
                    }
                    catch (Exception e)
                    {
                        // On failure the side file is removed and the run stops; files already
                        // rewritten stay rewritten.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                        error = "the sync records could not be updated (" + Path.GetFileName(file) + "): " + e.Message;
                        Engine.LogLine("v2.9.9: " + error);
                        return false;
                    }
                }
            }
            Engine.LogLine("v2.9.9: took " + string.Join(", ", prefixes.ToArray()) + " out of the sync records (" + removed + " lines), so no rebuild is needed.");
            return true;
        }

        /// <summary>Swaps the new file in, falling back to delete and move when File.Replace fails.</summary>
        private static void Replace(string tmp, string file)
        {
            try
            {
                File.Replace(tmp, file, null);
            }
            catch (Exception)
            {
                // The fallback is not atomic: between the delete and the move the listing is
                // absent.
                File.Delete(file);
                File.Move(tmp, file);
            }
        }

        /// <summary>Moves the engine's listings to the prefixed name when none is there yet, or removes the
        /// unprefixed ones when a complete prefixed pair already exists.</summary>
        public static Carried CarryOver()
        {
            Carried carried = new Carried();
            try
            {
                string folder = AppPaths.BisyncWorkDir;
                if (!Directory.Exists(folder)) return carried;

                List<string> candidates = new List<string>();
                bool hasPreviousName = false;
                bool hasLocal = false;
                bool hasCloud = false;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    // Prefixed files are only noted, never moved or deleted, so a second run does
                    // not prefix them twice.
                    if (name.StartsWith(FollowPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Any prefixed listing, current or old, means the move has been done
                        // before.
                        if (name.IndexOf(".path1.lst", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf(".path2.lst", StringComparison.OrdinalIgnoreCase) >= 0) hasPreviousName = true;
                        if (name.EndsWith(".path1.lst", StringComparison.OrdinalIgnoreCase)) hasLocal = true;
                        if (name.EndsWith(".path2.lst", StringComparison.OrdinalIgnoreCase)) hasCloud = true;
                        continue;
                    }
                    foreach (string kind in Kinds)
                        if (name.EndsWith(kind, StringComparison.OrdinalIgnoreCase)) { candidates.Add(file); break; }
                }
                if (candidates.Count == 0) return carried;

                // Moved only when nothing is prefixed yet, so an existing prefixed listing is
                // never overwritten.
                if (!hasPreviousName)
                {
                    // No listing under the prefix yet: move the existing ones over.
                    foreach (string file in candidates)
                    {
                        string name = Path.GetFileName(file);
                        File.Move(file, Path.Combine(folder, FollowPrefix + name));
                        carried.Moved++;
                    }
                }
                else if (hasLocal && hasCloud)
                {
                    // A complete pair under the prefix already: the unprefixed ones are out of date.
                    foreach (string file in candidates) { File.Delete(file); carried.Removed++; }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (carried.Moved > 0) Engine.LogLine("Files on demand: the sync records were carried over to the name the engine keeps them under from now on ("
                    + carried.Moved + (carried.Moved == 1 ? " file" : " files") + "), so this sync is an ordinary one.");
                if (carried.Removed > 0) Engine.LogLine("Files on demand: " + carried.Removed + (carried.Removed == 1 ? " sync record" : " sync records")
                    + " from before files on demand were out of date and were removed (the engine keeps its records under another name now).");
            }
            catch (Exception) { }
            return carried;
        }
    }
}
