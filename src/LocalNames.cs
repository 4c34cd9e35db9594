using System;
using System.IO;
using System.Text;

namespace Teltalor
{
    /// <summary>
    /// The engine's mapping between a name as the drive spells it and the name a Windows
    /// folder can hold. Characters Windows refuses become their look-alikes (':' is written
    /// '：', a control character its ␀-␟ picture, a space or dot at the end '␠' or '．'), and
    /// a look-alike that was in the drive name already is marked with '‛' in front, so the
    /// way back gives the drive name exactly.
    /// </summary>
    internal static class LocalNames
    {
        private const char Quote = '\u201B';
        private const string Refused = "/\\:*?\"<>|";

        // The name on this PC for a drive name.
        public static string ToLocal(string driveName)
        {
            if (string.IsNullOrEmpty(driveName)) return driveName;
            if (driveName == ".") return "\uFF0E";
            if (driveName == "..") return "\uFF0E\uFF0E";
            StringBuilder sb = new StringBuilder(driveName.Length + 4);
            for (int i = 0; i < driveName.Length; i++)
            {
                char c = driveName[i];
                bool last = i == driveName.Length - 1;
                if (c < ' ') sb.Append((char)(0x2400 + c));
                else if (Refused.IndexOf(c) >= 0) sb.Append((char)(c + 0xFEE0));
                else if (last && c == ' ') sb.Append('\u2420');
                else if (last && c == '.') sb.Append('\uFF0E');
                else
                {
                    // The marker itself, and a look-alike that would be read back as what it
                    // stands for, are marked.
                    if (c == Quote || Stands(c, last)) sb.Append(Quote);
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // The drive name for a name on this PC.
        public static string ToDrive(string localName)
        {
            if (string.IsNullOrEmpty(localName)) return localName;
            if (localName == "\uFF0E") return ".";
            if (localName == "\uFF0E\uFF0E") return "..";
            StringBuilder sb = new StringBuilder(localName.Length);
            for (int i = 0; i < localName.Length; i++)
            {
                char c = localName[i];
                bool last = i == localName.Length - 1;
                if (c == Quote && !last)
                {
                    char next = localName[i + 1];
                    // A marked character is taken as it is; a marker before anything else is
                    // an ordinary character.
                    if (next == Quote || Stands(next, i + 1 == localName.Length - 1))
                    {
                        sb.Append(next);
                        i++;
                        continue;
                    }
                    sb.Append(c);
                }
                else if (c >= '\u2400' && c <= '\u241F') sb.Append((char)(c - 0x2400));
                else if (c > 0xFEE0 && Refused.IndexOf((char)(c - 0xFEE0)) >= 0) sb.Append((char)(c - 0xFEE0));
                else if (last && c == '\u2420') sb.Append(' ');
                else if (last && c == '\uFF0E') sb.Append('.');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Whether c, found on this PC, stands for another character there (at the end of the
        // name when last).
        private static bool Stands(char c, bool last)
        {
            if (c >= '\u2400' && c <= '\u241F') return true;
            if (c > 0xFEE0 && Refused.IndexOf((char)(c - 0xFEE0)) >= 0) return true;
            return last && (c == '\u2420' || c == '\uFF0E');
        }

        // A path on this PC relative to the Teltalor folder, parts split by '/', as the drive
        // names it.
        public static string ToDrivePath(string localRelPath)
        {
            if (string.IsNullOrEmpty(localRelPath)) return localRelPath;
            string[] parts = localRelPath.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = ToDrive(parts[i]);
            return string.Join("/", parts);
        }

        // The full path of the folder the drive calls driveRelPath (relative to root, parts split
        // by '/') when it is on this PC, each part under its drive name or its name here; null
        // when it is not.
        public static string DirOnThisPc(string root, string driveRelPath)
        {
            if (string.IsNullOrEmpty(root) || driveRelPath == null) return null;
            string at = root;
            foreach (string part in driveRelPath.Split('/'))
            {
                if (part.Length == 0) continue;
                // "." and ".." on the drive are names of their own, never this folder or the one above.
                string same = part == "." || part == ".." ? null : DirIn(at, part);
                if (same != null) { at = same; continue; }
                string local = ToLocal(part);
                string mapped = local == part ? null : DirIn(at, local);
                if (mapped == null) return null;
                at = mapped;
            }
            return Directory.Exists(at) ? at : null;
        }

        // The folder name inside dir, when it is there.
        private static string DirIn(string dir, string name)
        {
            // A name Windows cannot hold throws in Path.Combine; it is simply not here.
            try
            {
                string path = Path.Combine(dir, name);
                return Directory.Exists(path) ? path : null;
            }
            catch (ArgumentException) { return null; }
        }
    }
}
