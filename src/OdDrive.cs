using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Teltalor
{
    /// <summary>
    /// What files on demand asks of the drive: a folder's listing, one thing's state, and a
    /// range of a file's contents.
    /// </summary>
    internal interface IOdDrive
    {
        // Set once the drive turned the login down.
        bool LoginRefused { get; }

        // What is in the folder at path; null when nothing is there or it is a file.
        List<OdRemote> List(string path);

        // The thing at path; null when nothing is there.
        OdRemote Stat(string path);

        // From offset, for length bytes (-1 = the rest), while the drive still has version etag.
        void Fetch(string path, string etag, long offset, long length, Stream into);
    }

    /// <summary>One file or folder as the drive lists it.</summary>
    internal sealed class OdRemote
    {
        // The last part of its path, as the drive spells it.
        public string Name;
        public bool Dir;
        // Bytes; 0 for a folder.
        public long Size;
        // Last change, in seconds since 1970 (UTC).
        public long Mtime;
        // The drive's version: its MD5 when it gives one, for a folder its id.
        public string ETag;
    }

    /// <summary>A call to the drive that failed, and which kind of failure it was.</summary>
    internal sealed class OdDriveException : Exception
    {
        public OdFail Kind { get; private set; }

        public OdDriveException(OdFail kind, string message) : base(message)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// The label an online-only file carries: which file of the drive it stands for, and the
    /// size, date and MD5 it had when the placeholder was made.
    /// </summary>
    internal sealed class OdLabel
    {
        // Marks the bytes as a label of this program; the fields follow, one a line, the path
        // last so that it may hold any character.
        private const string Head = "teltalor-label 1";

        // The drive's path, parts split by '/'.
        public string Path;
        public long Size;
        // Seconds since 1970 (UTC).
        public long Mtime;
        // The drive's MD5 in lower case, or null when it is not known.
        public string ETag;

        public byte[] Bytes()
        {
            return Encoding.UTF8.GetBytes(Head + "\n"
                + Size.ToString(CultureInfo.InvariantCulture) + "\n"
                + Mtime.ToString(CultureInfo.InvariantCulture) + "\n"
                + (ETag ?? "") + "\n"
                + (Path ?? ""));
        }

        // The label in these bytes; null when they are not one.
        public static OdLabel Parse(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { return null; }
            string[] parts = text.Split(new[] { '\n' }, 5);
            if (parts.Length != 5 || parts[0] != Head) return null;
            long size, mtime;
            if (!long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out size)) return null;
            if (!long.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out mtime)) return null;
            OdLabel label = new OdLabel();
            label.Size = size;
            label.Mtime = mtime;
            label.ETag = parts[3].Length == 0 ? null : parts[3];
            label.Path = parts[4];
            return label;
        }

        // Whether s is an MD5: 32 hex digits, in either case.
        public static bool IsMd5(string s)
        {
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }
    }

    /// <summary>Which names files on demand leaves alone.</summary>
    internal static class OdNames
    {
        // Whether the engine never syncs a file of this name (Engine.NeverSynced, matched as the
        // engine matches them: '*' stands for any run of characters, and case counts).
        public static bool Skipped(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string rule in Engine.NeverSynced)
            {
                if (Matches(rule, 0, name, 0)) return true;
            }
            return false;
        }

        private static bool Matches(string rule, int r, string name, int n)
        {
            while (r < rule.Length)
            {
                if (rule[r] == '*')
                {
                    for (int k = n; k <= name.Length; k++)
                    {
                        if (Matches(rule, r + 1, name, k)) return true;
                    }
                    return false;
                }
                if (n >= name.Length || rule[r] != name[n]) return false;
                r++;
                n++;
            }
            return n == name.Length;
        }

        // Why Windows cannot hold this drive name as it is; null when it can.
        public static string WhyNotOnPc(string driveName)
        {
            if (string.IsNullOrEmpty(driveName)) return "it has no name";
            if (driveName == "." || driveName == "..") return "Windows keeps \"" + driveName + "\" for the folder itself";
            if (driveName.Length > 255) return "it is longer than the 255 characters Windows allows";
            foreach (char c in driveName)
            {
                if (c < ' ') return "it holds a control character, which Windows does not allow in a name";
                if ("<>:\"/\\|?*".IndexOf(c) >= 0) return "it holds \"" + c + "\", which Windows does not allow in a name";
            }
            char last = driveName[driveName.Length - 1];
            if (last == ' ' || last == '.') return "it ends in a " + (last == ' ' ? "space" : "dot") + ", which Windows drops";
            // Device names stay reserved with any extension: "con.txt" is taken too.
            int dot = driveName.IndexOf('.');
            string stem = (dot < 0 ? driveName : driveName.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
                    && stem[3] >= '1' && stem[3] <= '9'))
                return "Windows keeps the name \"" + stem + "\" for a device";
            return null;
        }
    }
}
