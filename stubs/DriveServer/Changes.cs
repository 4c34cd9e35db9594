// A stand-in for the drive's server (see Program.cs): /dav/changes/<user>/, the change list
// (?since=<cursor>) and the folder list (?folders=1), both read from the user's folder.
//
// Each answer looks at the folder afresh and compares every part of it (Tree.Part) with the
// last look. A part that differs is stamped with a new cursor value (milliseconds since 1970,
// always growing), so a cursor from before this server started, or one it never gave, gets a
// full answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace Teltalor.DriveServer
{
    internal static class Changes
    {
        // The client reads the first 4096 characters; a longer list of tops becomes a full answer.
        private const int MostTopsChars = 3000;

        private class Seen
        {
            public long First;
            public long Last;
            public Dictionary<string, string> Signatures = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, long> ChangedAt = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        private static readonly Dictionary<string, Seen> SeenBy = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        private static long _lastStamp;

        public static void Answer(HttpListenerContext ctx, string login, string query)
        {
            if (ctx.Request.HttpMethod != "GET" && ctx.Request.HttpMethod != "HEAD")
            {
                Program.Send(ctx, 405, "text/plain; charset=utf-8", "Only GET\n");
                return;
            }
            string since = null;
            bool folders = false;
            foreach (string pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                string name = eq >= 0 ? pair.Substring(0, eq) : pair;
                string value = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1)) : "";
                if (name == "since") since = value;
                if (name == "folders" && value == "1") folders = true;
            }
            ctx.Response.AddHeader("Cache-Control", "no-store");
            string body = folders ? FolderList(login) : ChangeList(login, since);
            Program.Send(ctx, 200, "application/json; charset=utf-8", body);
        }

        private static string ChangeList(string login, string sinceText)
        {
            long since;
            bool known = long.TryParse(sinceText, NumberStyles.None, CultureInfo.InvariantCulture, out since);
            string sharedRoot;
            Dictionary<string, Tree.Part> parts = Tree.Parts(Program.UserDir(login), out sharedRoot);
            List<string> tops = new List<string>();
            long cursor;
            bool full;
            lock (SeenBy)
            {
                Seen seen;
                if (!SeenBy.TryGetValue(login, out seen))
                {
                    seen = new Seen();
                    seen.First = seen.Last = Stamp();
                    SeenBy[login] = seen;
                }
                else
                {
                    long stamp = 0;
                    HashSet<string> keys = new HashSet<string>(seen.Signatures.Keys);
                    keys.UnionWith(parts.Keys);
                    foreach (string key in keys)
                    {
                        string before;
                        seen.Signatures.TryGetValue(key, out before);
                        Tree.Part now;
                        string after = parts.TryGetValue(key, out now) ? now.Signature() : null;
                        if (before == after) continue;
                        if (stamp == 0) stamp = Stamp();
                        seen.ChangedAt[key] = stamp;
                        seen.Last = stamp;
                    }
                }
                seen.Signatures.Clear();
                foreach (Tree.Part p in parts.Values) seen.Signatures[p.Key] = p.Signature();
                cursor = seen.Last;
                full = !known || since < seen.First || since > seen.Last;
                if (!full)
                {
                    foreach (KeyValuePair<string, long> kv in seen.ChangedAt) if (kv.Value > since) tops.Add(kv.Key);
                }
            }
            tops.Sort(StringComparer.Ordinal);
            StringBuilder list = new StringBuilder();
            foreach (string t in tops) list.Append(list.Length > 0 ? "," : "").Append(Program.Json(t));
            if (list.Length > MostTopsChars) { full = true; list.Length = 0; }
            return "{\"cursor\":" + cursor.ToString(CultureInfo.InvariantCulture) + ",\"full\":" + (full ? "true" : "false")
                + ",\"tops\":[" + list + "]}";
        }

        // A new cursor value: the time in milliseconds, and always above the last one given.
        private static long Stamp()
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            _lastStamp = Math.Max(now, _lastStamp + 1);
            return _lastStamp;
        }

        private static string FolderList(string login)
        {
            string sharedRoot;
            Dictionary<string, Tree.Part> parts = Tree.Parts(Program.UserDir(login), out sharedRoot);
            List<Tree.Part> rows = new List<Tree.Part>();
            foreach (Tree.Part p in parts.Values) if (p.Folder) rows.Add(p);
            // Own folders first, then the shared ones, each by path.
            rows.Sort(delegate(Tree.Part a, Tree.Part b)
            {
                if (a.Shared != b.Shared) return a.Shared ? 1 : -1;
                return string.CompareOrdinal(a.Key, b.Key);
            });
            StringBuilder sb = new StringBuilder("{\"folders\":[");
            for (int i = 0; i < rows.Count; i++)
            {
                Tree.Part p = rows[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"path\":").Append(Program.Json(p.Key))
                  .Append(",\"kind\":").Append(p.Shared ? "\"shared\"" : "\"own\"")
                  .Append(",\"name\":").Append(Program.Json(p.Name))
                  .Append(",\"drive\":").Append(Program.Json(p.Drive))
                  .Append(",\"level\":").Append(!p.Shared ? "\"owner\"" : p.ViewOnly ? "\"view\"" : "\"edit\"")
                  .Append(",\"files\":").Append(p.Files.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"bytes\":").Append(p.Bytes.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            Tree.Part loose;
            if (!parts.TryGetValue("*", out loose)) loose = new Tree.Part();
            sb.Append("],\"sharedRoot\":").Append(Program.Json(sharedRoot ?? "Shared with me"))
              .Append(",\"counted\":true,\"rootFiles\":{\"files\":").Append(loose.Files.ToString(CultureInfo.InvariantCulture))
              .Append(",\"bytes\":").Append(loose.Bytes.ToString(CultureInfo.InvariantCulture)).Append("}}");
            return sb.ToString();
        }
    }
}
