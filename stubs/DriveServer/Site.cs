// A stand-in for the drive's server (see Program.cs): what the drive's website answers. The
// share API and its links, the files-on-demand switch file, the app's update files (from the
// folder given with --updates) and the plain pages the client's menus open.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Teltalor.DriveServer
{
    internal static class Site
    {
        private static readonly object LinksGate = new object();

        // The links made so far, one "token<TAB>login<TAB>path" line each, kept in the data
        // folder beside the users' folders (out of reach of the WebDAV paths).
        private static string LinksFile { get { return Path.Combine(Program.DataDir, ".teltalor-links.txt"); } }

        // POST username, password, path: a link anyone can open that serves that file.
        public static void Share(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST")
            {
                ShareAnswer(ctx, 405, "{\"ok\":false,\"error\":\"Send the request as a POST.\"}");
                return;
            }
            string body;
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            Dictionary<string, string> form = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                form[Decode(pair.Substring(0, eq))] = Decode(pair.Substring(eq + 1));
            }
            string user, password, path;
            form.TryGetValue("username", out user);
            form.TryGetValue("password", out password);
            form.TryGetValue("path", out path);
            string login = Program.Login(user, password);
            if (login == null)
            {
                ShareAnswer(ctx, 401, "{\"ok\":false,\"error\":\"Wrong username or password.\"}");
                return;
            }
            List<string> segs = Program.Clean((path ?? "").Replace('\\', '/').Split('/'));
            string file = Program.UserDir(login);
            foreach (string s in segs) file = Path.Combine(file, s);
            if (segs.Count == 0 || segs[segs.Count - 1] == Tree.ViewOnlyMark || !File.Exists(file))
            {
                ShareAnswer(ctx, 404, "{\"ok\":false,\"error\":" + Program.Json("\"" + (path ?? "") + "\" is not a file on the drive.") + "}");
                return;
            }
            string rel = string.Join("/", segs.ToArray());
            string token = TokenFor(login, rel);
            string url = "http://" + ctx.Request.Url.Authority + "/s/" + token + "/" + Uri.EscapeDataString(segs[segs.Count - 1]);
            ShareAnswer(ctx, 200, "{\"ok\":true,\"url\":" + Program.Json(url) + "}");
        }

        private static void ShareAnswer(HttpListenerContext ctx, int status, string json)
        {
            Program.Send(ctx, status, "application/json; charset=utf-8", json);
        }

        private static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        // The token of the link to a file: the one made before, or a new one.
        private static string TokenFor(string login, string rel)
        {
            lock (LinksGate)
            {
                string[] found = FindLink(delegate(string[] f) { return f[1] == login && f[2] == rel; });
                if (found != null) return found[0];
                byte[] random = new byte[12];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
                string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                File.AppendAllText(LinksFile, token + "\t" + login + "\t" + rel + "\n", new UTF8Encoding(false));
                return token;
            }
        }

        private static string[] FindLink(Predicate<string[]> match)
        {
            if (!File.Exists(LinksFile)) return null;
            foreach (string line in File.ReadAllLines(LinksFile, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f.Length == 3 && match(f)) return f;
            }
            return null;
        }

        // GET /s/<token>/<name>: the shared file, to anyone.
        public static void Link(HttpListenerContext ctx, string token)
        {
            string[] found;
            lock (LinksGate) found = FindLink(delegate(string[] f) { return f[0] == token; });
            string file = null;
            if (found != null)
            {
                file = Program.UserDir(found[1]);
                foreach (string s in found[2].Split('/')) file = Path.Combine(file, s);
            }
            if (file == null || !File.Exists(file))
            {
                Program.Send(ctx, 404, "text/html; charset=utf-8", Html("Link not found", "This link does not lead to a file any more."));
                return;
            }
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file).Replace("\"", "") + "\"");
            ServeFile(ctx, file);
        }

        // GET /teltalor-app/on-demand.json: files on demand on for every login, for none, or
        // for the logins named with --on-demand, marked as the client computes them.
        public static void Switch(HttpListenerContext ctx)
        {
            if (Program.OnDemand == null)
            {
                Program.Send(ctx, 404, "text/plain; charset=utf-8", "Not found\n");
                return;
            }
            string json;
            if (Program.OnDemand == "all") json = "{\"v\":1,\"all\":true}";
            else if (Program.OnDemand == "none") json = "{\"v\":1,\"all\":false}";
            else
            {
                StringBuilder marks = new StringBuilder();
                foreach (string login in Program.OnDemand.Split(','))
                {
                    if (login.Trim().Length == 0) continue;
                    marks.Append(marks.Length > 0 ? "," : "").Append('"').Append(LoginMark(login)).Append('"');
                }
                json = "{\"v\":1,\"all\":false,\"logins\":[" + marks + "]}";
            }
            ctx.Response.AddHeader("Cache-Control", "no-store");
            Program.Send(ctx, 200, "application/json; charset=utf-8", json);
        }

        // The first eight bytes (hex) of SHA-256("teltalor-on-demand|" + the trimmed, lowercased login).
        private static string LoginMark(string login)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("teltalor-on-demand|" + login.Trim().ToLowerInvariant()));
                return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        // GET /teltalor-app/<name>: a file of the updates folder (version.json, the installer).
        public static void Update(HttpListenerContext ctx, string name)
        {
            string file = Program.UpdatesDir == null || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.StartsWith(".", StringComparison.Ordinal)
                ? null : Path.Combine(Program.UpdatesDir, name);
            if (file == null || !File.Exists(file))
            {
                Program.Send(ctx, 404, "text/plain; charset=utf-8", "Not found\n");
                return;
            }
            ctx.Response.ContentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
            ctx.Response.AddHeader("Cache-Control", "no-store");
            ServeFile(ctx, file);
        }

        private static void ServeFile(HttpListenerContext ctx, string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentLength64 = fs.Length;
                if (ctx.Request.HttpMethod != "HEAD") fs.CopyTo(ctx.Response.OutputStream, 81920);
            }
        }

        // The website's pages the client opens in the browser.
        public static void Page(HttpListenerContext ctx, string path)
        {
            string title, text;
            switch (path.TrimEnd('/'))
            {
                case "":
                    title = "Teltalor Pro Cloud Drive";
                    text = "The drive's website. Sign in to see your files, your account and what others share with you.";
                    break;
                case "/account":
                    title = "My account";
                    text = "Your login, your password and the space your files take on the drive.";
                    break;
                case "/account/files":
                    title = "My files";
                    text = "Your files on the drive. Choose a file to get a link anyone can open.";
                    break;
                case "/account/shared_with_me":
                    title = "Shared with me";
                    text = "The folders others share with you, by drive.";
                    break;
                case "/help":
                    title = "Help";
                    text = "Answers to common questions about syncing, sharing and files kept online only.";
                    break;
                default:
                    Program.Send(ctx, 404, "text/html; charset=utf-8", Html("Page not found", "There is no page at " + path + "."));
                    return;
            }
            Program.Send(ctx, 200, "text/html; charset=utf-8", Html(title, text));
        }

        private static string Html(string title, string text)
        {
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + Program.Xml(title) + " - Teltalor</title></head>\n"
                + "<body><h1>" + Program.Xml(title) + "</h1>\n<p>" + Program.Xml(text) + "</p>\n"
                + "<p><a href=\"/account/files\">My files</a> | <a href=\"/account/shared_with_me\">Shared with me</a> | "
                + "<a href=\"/account\">My account</a> | <a href=\"/help\">Help</a></p></body></html>\n";
        }
    }
}
