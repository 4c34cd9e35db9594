// A stand-in for the drive's server, which this machine cannot have. Not part of the program:
// the README's start command and the tests run it on 127.0.0.1. The WebDAV work is done by
// `rclone serve webdav` over the data folder (one subfolder per user); this front checks the
// logins, forwards the WebDAV requests to it and answers the rest itself from that folder.
//
//   mono DriveServer.exe --port 8080 --data <folder> --users <file>
//                        [--updates <folder>] [--on-demand all|none|<login>,<login>...]
//
// The users file holds one `name:password` line per login (# starts a comment); each login's
// files are in <data>/<login>/ (Tree.cs tells the shared folders' layout and the view-only
// mark). It stops on SIGTERM or Ctrl+C, or when its stdin is a pipe and that pipe closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Teltalor.DriveServer
{
    internal static class Program
    {
        public static int Port = 8080;
        public static string DataDir;
        public static string UsersFile;
        public static string UpdatesDir;
        // null: no switch file is published.
        public static string OnDemand;
        public static int RclonePort;

        private static readonly ManualResetEvent Stop = new ManualResetEvent(false);
        private static Process _rclone;
        private static int _exitCode;

        public static int Main(string[] args)
        {
            string bad = ReadOptions(args);
            if (bad != null)
            {
                Console.Error.WriteLine(bad);
                Console.Error.WriteLine("usage: mono DriveServer.exe --port <n> --data <folder> --users <file> [--updates <folder>] [--on-demand all|none|<login>,...]");
                return 2;
            }
            Directory.CreateDirectory(DataDir);
            ThreadPool.SetMinThreads(32, 32);
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.Expect100Continue = false;

            if (!StartRclone()) return 1;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot listen on 127.0.0.1:" + Port + ": " + ex.Message);
                StopRclone();
                return 1;
            }
            WatchForStop();
            Thread accept = new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate(object o) { Handle(ctx); });
                }
            });
            accept.IsBackground = true;
            accept.Start();
            Console.WriteLine("Drive server stand-in listening on http://127.0.0.1:" + Port + "/");
            Console.Out.Flush();

            Stop.WaitOne();
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            StopRclone();
            return _exitCode;
        }

        private static string ReadOptions(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (i + 1 >= args.Length) return "missing a value after " + name;
                string value = args[++i];
                switch (name)
                {
                    case "--port":
                        if (!int.TryParse(value, out Port) || Port <= 0 || Port > 65535) return "bad port: " + value;
                        break;
                    case "--data": DataDir = Path.GetFullPath(value); break;
                    case "--users": UsersFile = Path.GetFullPath(value); break;
                    case "--updates": UpdatesDir = Path.GetFullPath(value); break;
                    case "--on-demand": OnDemand = value.Trim(); break;
                    default: return "unknown option " + name;
                }
            }
            if (DataDir == null) return "--data is needed";
            if (UsersFile == null || !File.Exists(UsersFile)) return "--users must name an existing file";
            return null;
        }

        // `rclone serve webdav` over the whole data folder on a free loopback port, without a
        // login of its own: only this front reaches it, and only after checking the login.
        private static bool StartRclone()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            RclonePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("rclone",
                "serve webdav \"" + DataDir + "\" --addr 127.0.0.1:" + RclonePort
                + " --baseurl /dav/files --etag-hash MD5 --dir-cache-time 0s --exclude " + Tree.ViewOnlyMark);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["RCLONE_CONFIG"] = "/dev/null";
            try
            {
                _rclone = Process.Start(psi);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot start rclone: " + ex.Message);
                return false;
            }
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                if (_rclone.HasExited)
                {
                    Console.Error.WriteLine("rclone serve webdav stopped at once (exit " + _rclone.ExitCode + ").");
                    return false;
                }
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, RclonePort);
                        break;
                    }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            _rclone.EnableRaisingEvents = true;
            _rclone.Exited += delegate
            {
                Console.Error.WriteLine("rclone serve webdav stopped (exit " + _rclone.ExitCode + ").");
                _exitCode = 1;
                Stop.Set();
            };
            return true;
        }

        private static void StopRclone()
        {
            try
            {
                if (_rclone != null && !_rclone.HasExited)
                {
                    _rclone.EnableRaisingEvents = false;
                    _rclone.Kill();
                    _rclone.WaitForExit(5000);
                }
            }
            catch (Exception) { }
        }

        // SIGTERM and SIGINT stop it; so does the end of stdin, but only when stdin is a pipe
        // or socket (a started-in-the-background run reads /dev/null and must keep going).
        private static void WatchForStop()
        {
            Thread signals = new Thread(delegate()
            {
                UnixSignal[] wanted = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
                UnixSignal.WaitAny(wanted, -1);
                Stop.Set();
            });
            signals.IsBackground = true;
            signals.Start();

            Stat st;
            if (Syscall.fstat(0, out st) != 0) return;
            FilePermissions kind = st.st_mode & FilePermissions.S_IFMT;
            if (kind != FilePermissions.S_IFIFO && kind != FilePermissions.S_IFSOCK) return;
            Thread stdin = new Thread(delegate()
            {
                try
                {
                    Stream s = Console.OpenStandardInput();
                    byte[] buf = new byte[256];
                    while (s.Read(buf, 0, buf.Length) > 0) { }
                }
                catch (Exception) { }
                Stop.Set();
            });
            stdin.IsBackground = true;
            stdin.Start();
        }

        private static void Handle(HttpListenerContext ctx)
        {
            try
            {
                Route(ctx);
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, "text/plain; charset=utf-8", "Drive server stand-in: " + ex.Message + "\n"); }
                catch (Exception) { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        private static void Route(HttpListenerContext ctx)
        {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = q >= 0 ? raw.Substring(0, q) : raw;
            string query = q >= 0 ? raw.Substring(q + 1) : "";
            List<string> segs = Segments(path);
            string first = segs.Count > 0 ? segs[0] : "";

            if (first == "teltalor-share-api.php" && segs.Count == 1) { Site.Share(ctx); return; }
            if (first == "s" && segs.Count >= 2) { Site.Link(ctx, segs[1]); return; }
            if (first == "teltalor-app" && segs.Count == 2)
            {
                if (segs[1] == "on-demand.json") Site.Switch(ctx); else Site.Update(ctx, segs[1]);
                return;
            }
            if (first == "dav" || first == "webdav")
            {
                string login = CheckLogin(ctx.Request);
                if (login == null) { Refuse401(ctx); return; }
                if (first == "webdav")
                {
                    // The legacy route: the signed-in user's own files.
                    string rest = path.Length > "/webdav".Length ? path.Substring("/webdav/".Length - 1) : "/";
                    Proxy.Forward(ctx, login, rest, query, "/webdav/");
                    return;
                }
                if (segs.Count >= 3 && (segs[1] == "files" || segs[1] == "changes" || segs[1] == "uploads"))
                {
                    if (!string.Equals(segs[2], login, StringComparison.OrdinalIgnoreCase))
                    {
                        SendSabre(ctx, 403, "Sabre\\DAV\\Exception\\Forbidden", "This is another login's drive.");
                        return;
                    }
                    if (segs[1] == "changes") { Changes.Answer(ctx, login, query); return; }
                    if (segs[1] == "uploads") { Uploads.Handle(ctx, login, segs.GetRange(3, segs.Count - 3)); return; }
                    // The part after /dav/files/<user>, still escaped as it came.
                    int at = path.IndexOf('/', "/dav/files/".Length);
                    string rest = at >= 0 ? path.Substring(at) : "/";
                    Proxy.Forward(ctx, login, rest, query, (at >= 0 ? path.Substring(0, at) : path) + "/");
                    return;
                }
                Send(ctx, 404, "text/plain; charset=utf-8", "Not found\n");
                return;
            }
            Site.Page(ctx, path);
        }

        // The decoded segments of a URL path, with empty and "." segments dropped and ".."
        // taking the one before it away.
        public static List<string> Segments(string path)
        {
            List<string> decoded = new List<string>();
            foreach (string s in path.Split('/')) decoded.Add(Uri.UnescapeDataString(s));
            return Clean(decoded);
        }

        public static List<string> Clean(IEnumerable<string> parts)
        {
            List<string> segs = new List<string>();
            foreach (string s in parts)
            {
                if (s.Length == 0 || s == ".") continue;
                if (s == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); continue; }
                segs.Add(s);
            }
            return segs;
        }

        // The login as the users file writes it, when the request's Basic login matches a line
        // of it; null otherwise. The file is read afresh on every request.
        public static string CheckLogin(HttpListenerRequest req)
        {
            string header = req.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
            catch (FormatException) { return null; }
            int colon = pair.IndexOf(':');
            if (colon < 0) return null;
            return Login(pair.Substring(0, colon), pair.Substring(colon + 1));
        }

        public static string Login(string name, string password)
        {
            if (string.IsNullOrEmpty(name) || password == null) return null;
            foreach (string line in File.ReadAllLines(UsersFile))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#", StringComparison.Ordinal)) continue;
                int colon = l.IndexOf(':');
                if (colon <= 0) continue;
                string user = l.Substring(0, colon);
                if (!string.Equals(user, name.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(l.Substring(colon + 1), password, StringComparison.Ordinal)) return null;
                Directory.CreateDirectory(UserDir(user));
                return user;
            }
            return null;
        }

        public static string UserDir(string login)
        {
            return Path.Combine(DataDir, login);
        }

        public static void Refuse401(HttpListenerContext ctx)
        {
            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Teltalor\", charset=\"UTF-8\"");
            SendSabre(ctx, 401, "Sabre\\DAV\\Exception\\NotAuthenticated", "Username or password was incorrect");
        }

        // An error in the form the drive's WebDAV server (SabreDAV) gives it.
        public static void SendSabre(HttpListenerContext ctx, int status, string exception, string message)
        {
            Send(ctx, status, "application/xml; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:error xmlns:d=\"DAV:\" xmlns:s=\"http://sabredav.org/ns\">"
                + "<s:exception>" + Xml(exception) + "</s:exception><s:message>" + Xml(message) + "</s:message></d:error>\n");
        }

        public static void Send(HttpListenerContext ctx, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static string Xml(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
