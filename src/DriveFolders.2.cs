using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Teltalor {
  /// <summary>
  /// The facts a list of your folders is drawn from. The plan is read
  /// on the server -- the one place that holds it -- and carried back
  /// whole: every folder you own or use, with its size and who holds
  /// what, and the shared folder's top-level entries. No request names
  /// one folder.
  ///
  /// Where the server has no such action, or has never seen one of our
  /// tokens, the same list is read with rclone: owned folders are the
  /// drive root's directories, and the shared drive's are its top two
  /// levels.
  /// </summary>
  internal static class DriveFolders {
    private static readonly object Gate = new object();
    private static DriveFolderList _last;

    // The list last presented, for the dialog's safety judgement.

    public static DriveFolderList Last {
      get { lock (Gate) return _last; }
    }

    /// <summary>
    /// The server is asked first, and the first answer read. It holds
    /// the plan, so it knows every kind of folder, where rclone can know
    /// only the ones of its own drive. Where the server gives no usable
    /// answer, the list is read with rclone.
    /// </summary>
    public static DriveFolderList Fetch() {
      DriveFolderList list = null;
      try {
        int code;
        // The wait is 60 seconds and the answer is capped at 2 MB; a null body or a failed parse
        // falls through to rclone.
        string body = ChangeCheck.Ask("folders=1", 60000, 2097152, out code);
        if (body != null) list = ParseServer(body);
      } catch (Exception) {
        list = null;
      }
      if (list == null) {
        try { list = ListWithEngine(); }
        catch (Exception) { list = null; }
      }
      if (list == null) {
        list = new DriveFolderList();
        list.Error = "Could not read your folders. Check you are online and signed in.";
        return list;
      }
      // Only a list without an error becomes Last, so the dialog never judges against a failed
      // read.
      if (list.Error == null) {
        lock (Gate) _last = list;
      }
      return list;
    }

    // -- the answer of the server ------------------------------------

    public static DriveFolderList ParseServer(string body) {
      Dictionary<string, object> doc = JsonLite.Object(JsonLite.Parse(body));
      if (doc == null || !JsonLite.Has(doc, "folders")) return null;
      object foldersObj;
      doc.TryGetValue("folders", out foldersObj);
      List<object> rows = JsonLite.Array(foldersObj);
      if (rows == null) return null;
      DriveFolderList list = new DriveFolderList();
      list.FromServer = true;                 // the plan is the answer
      string root = JsonLite.Str(doc, "sharedRoot");
      if (!string.IsNullOrEmpty(root)) list.SharedRoot = root;
      list.Counted = JsonLite.Bool(doc, "counted", false);
      object filesObj;
      doc.TryGetValue("rootFiles", out filesObj);
      Dictionary<string, object> rootFiles = JsonLite.Object(filesObj);
      if (rootFiles != null) {
        list.RootFiles = JsonLite.Long(rootFiles, "files", -1);
        list.RootBytes = JsonLite.Long(rootFiles, "bytes", -1);
      }
      foreach (object o in rows) {
        Dictionary<string, object> row = JsonLite.Object(o);
        string path = JsonLite.Str(row, "path");
        // Rows without a path are skipped, since the path is what exclusion and display both key
        // on.
        if (row == null || string.IsNullOrEmpty(path)) continue;
        DriveFolder f = new DriveFolder();
        f.Path = path;
        f.Shared = JsonLite.Str(row, "kind") == "shared";
        f.Drive = JsonLite.Str(row, "drive") ?? "";
        // Missing name, drive or level become a name taken from the path or an empty string, never
        // null.
        f.Name = JsonLite.Str(row, "name") ?? SyncActivity.NameOf(path);
        f.Level = JsonLite.Str(row, "level") ?? "";
        // -1 marks a count the server did not give, which Count treats as unknown.
        f.Files = JsonLite.Long(row, "files", -1);
        f.Bytes = JsonLite.Long(row, "bytes", -1);
        list.Folders.Add(f);
      }
      return list;
    }

    // -- the two commands ----------------------------------------------

    private static DriveFolderList ListWithEngine() {
      string owned;
      int c1 = Engine.Run("lsf --dirs-only teltalor:", 120000, out owned);
      // A failed owned listing gives no list at all, so Fetch reports the error; a failed shared
      // listing only leaves shared folders out.
      if (c1 != 0) return null;

      DriveFolderList list = new DriveFolderList();
      List<string> top = Lines(owned);
      string sharedRoot = null;
      foreach (string line in top) {
        // The shared root is kept apart from owned folders so that it is listed two levels deep
        // below, not shown as one folder.
        if (line == "Shared with me" ||
            line.StartsWith("Shared (", StringComparison.Ordinal) ||
            line == "Shared") { sharedRoot = line; continue; }
        list.Folders.Add(new DriveFolder { Path = line, Name = line,
                                           Level = "owner" });
      }
      if (sharedRoot != null) {
        // One command, every folder a person has been given access
        // to: the shared drive's directories, the drive, then each one
        // inside it -- two levels deep from the root.
        list.SharedRoot = sharedRoot;
        string body;
        int code = Engine.Run("lsf --dirs-only --max-depth 2 " +
                              Engine.Quote("teltalor:" + sharedRoot), 120000, out body);
        if (code == 0) {
          foreach (string line in Lines(body)) {
            int cut = line.IndexOf('/');
            // A line with no slash is the drive itself at the first level; a leading or trailing
            // slash would leave an empty drive or folder name.
            if (cut <= 0 || cut == line.Length - 1) continue;
            DriveFolder f = new DriveFolder();
            f.Shared = true;
            f.Drive = line.Substring(0, cut);
            f.Name = line.Substring(cut + 1);
            f.Path = sharedRoot + "/" + line;
            list.Folders.Add(f);
          }
        }
      }
      return list;
    }

    private static List<string> Lines(string output) {
      List<string> lines = new List<string>();
      foreach (string raw in (output ?? "").Split(new[] { '\r', '\n' },
                                                  StringSplitOptions.RemoveEmptyEntries)) {
        string line = raw.Trim();
        if (!line.EndsWith("/")) continue;                     // directories only
        // A line opening with a date such as "2024/01/31 " holds slashes without being a directory
        // name, so it is dropped before the trailing slash is trimmed.
        if (Regex.IsMatch(line, @"^\d{4}/\d{2}/\d{2} ")) continue; // not a directory at all
        line = line.TrimEnd('/');
        if (line.Length > 0) lines.Add(line);
      }
      return lines;
    }

    // -- what a choice comes to --------------------------------------

    /// <summary>
    /// What the questions are asked with: the size and count kept, and
    /// whether both are known -- an unknown one is dropped from the
    /// questions rather than guessed, and "size not known" is what is
    /// then said. Only chosen folders count; a folder excluded is never
    /// counted. The root files count only when every chosen folder's
    /// does, for the same reason.
    /// </summary>
    public static Totals Count(DriveFolderList list, string[] excluded) {
      Totals t = new Totals();
      if (list == null) return t;
      bool counted = list.Counted;
      // A negative root count means the server gave none; it adds nothing here, and the result
      // still rests on counted.
      long files = list.RootFiles >= 0 ? list.RootFiles : 0;
      long bytes = list.RootBytes >= 0 ? list.RootBytes : 0;
      foreach (DriveFolder f in list.Folders) {
        t.All++;
        if (ChangeCheck.IsExcluded(f.Path, excluded)) continue;
        t.Kept++;
        // One folder with an unknown count or size makes the whole total unknown, root files
        // included, so Files and Bytes stay -1 rather than show a partial sum.
        if (f.Files < 0 || f.Bytes < 0) { counted = false; continue; }
        files += f.Files;
        bytes += f.Bytes;
      }
      if (counted) { t.Files = files; t.Bytes = bytes; }
      return t;
    }

    /// <summary>"3.8 GB" -- a size rounded for reading.</summary>
    public static string Size(long bytes) {
      if (bytes < 0) return "size not known";
      double value = bytes;
      CultureInfo c = CultureInfo.GetCultureInfo("en-GB");
      // Sizes under 1 KB are shown exactly with digit grouping, so 1023 gives "1,023 bytes".
      if (value < 1024) return bytes.ToString("N0", c) + " bytes";
      if (value < 1024 * 1024) return (value / 1024).ToString("0", c) + " KB";
      if (value < 1024.0 * 1024 * 1024) return (value / (1024 * 1024)).ToString("0", c) + " MB";
      if (value < 1024.0 * 1024 * 1024 * 1024)
        return (value / (1024 * 1024 * 1024)).ToString(value < 1024.0 * 1024 * 1024 * 10 ? "0.0" : "0", c) + " GB";
      return (value / (1024.0 * 1024 * 1024 * 1024)).ToString("0.0", c) + " TB";
    }

    /// <summary>
    /// A rough guess at the download time, at 10 MB a second.
    /// </summary>
    public static string DownloadTime(long bytes) {
      // Zero or a negative, unknown size both read as "a moment".
      if (bytes <= 0) return "a moment";
      // At 10 MB a second, 3 GB is 307.2 seconds, about 5 minutes; 500 GB is about 14 hours.
      double seconds = bytes / (10.0 * 1024 * 1024);
      double minutes = seconds / 60;
      if (minutes < 1.5) return "about a minute";
      // Up to 90 minutes is phrased in minutes and up to 36 hours in hours, so 40 hours reads as
      // "about 2 days".
      if (minutes < 90) return "about " + Math.Round(minutes).ToString(CultureInfo.InvariantCulture) + " minutes";
      double hours = minutes / 60;
      if (hours < 36) return "about " + Math.Round(hours).ToString(CultureInfo.InvariantCulture) + " hours";
      return "about " + (Math.Round(hours / 24)).ToString(CultureInfo.InvariantCulture) + " days";
    }

    /// <summary>
    /// Seeds the list the dialog judges against with what was shown,
    /// for a test of the save path alone.
    /// </summary>
    public static void SetLastForTests(DriveFolderList list) {
      lock (Gate) _last = list;
    }

    public class Totals {
      public int Kept;
      public int All;
      /// <summary>
      /// -1 means not known; Size turns that into "size not known".
      /// </summary>
      public long Files = -1;
      public long Bytes = -1;
    }
  }
}
