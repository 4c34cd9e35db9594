// A stand-in for the drive's server (see Program.cs): the WebDAV part. Requests for a user's
// files are handed to `rclone serve webdav` unchanged apart from the path (/webdav/... and
// /dav/files/<user>/... both become /dav/files/<user>/... there). The Host header is passed
// on as it came, so the Destination of a MOVE or COPY, mapped the same way, still names the
// server rclone believes it is. Writes into a view-only shared folder are refused here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltalor.DriveServer
{
    internal static class Proxy
    {
        public const string ViewOnlyWhy = "Teltalor access: this folder is view-only, so changes cannot be saved to the drive.";

        private static readonly HashSet<string> Writes = new HashSet<string> { "PUT", "DELETE", "MKCOL", "MOVE", "PROPPATCH", "LOCK", "UNLOCK" };

        // Not passed on: hop-by-hop headers, the login (rclone has none), the headers
        // HttpWebRequest sets itself, and Accept-Encoding, so answers come back plain and their
        // hrefs can be rewritten.
        private static readonly HashSet<string> Dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Connection", "Keep-Alive", "Proxy-Connection", "Proxy-Authorization", "Transfer-Encoding",
            "TE", "Trailer", "Upgrade", "Expect", "Content-Length", "Authorization", "Destination", "Date",
            "Accept-Encoding",
        };

        // rest: the path below the user's root, still escaped, starting with "/". clientPrefix:
        // the path of the user's root as the client named it (ending in "/").
        public static void Forward(HttpListenerContext ctx, string login, string rest, string query, string clientPrefix)
        {
            HttpListenerRequest inReq = ctx.Request;
            string method = inReq.HttpMethod;
            string userDir = Program.UserDir(login);
            string backendPrefix = "/dav/files/" + Uri.EscapeDataString(login) + "/";
            string sharedRoot = Tree.SharedRoot(userDir);
            Tree.KeepSharedDates(userDir, sharedRoot);

            bool refuse = Writes.Contains(method) && Tree.ViewOnly(userDir, sharedRoot, Program.Segments(rest));
            string destination = inReq.Headers["Destination"];
            if (destination != null)
            {
                // An absolute URL keeps its scheme and host; only the path is mapped.
                string origin = "";
                string dpath = destination;
                int scheme = destination.IndexOf("://", StringComparison.Ordinal);
                if (scheme >= 0)
                {
                    int slash = destination.IndexOf('/', scheme + 3);
                    origin = slash >= 0 ? destination.Substring(0, slash) : destination;
                    dpath = slash >= 0 ? destination.Substring(slash) : "/";
                }
                string drest = Below(dpath, clientPrefix);
                if (drest == null)
                {
                    Drain(inReq);
                    Program.SendSabre(ctx, 403, "Sabre\\DAV\\Exception\\Forbidden", "The destination is not in this drive.");
                    return;
                }
                destination = origin + backendPrefix.TrimEnd('/') + drest;
                if ((method == "MOVE" || method == "COPY") && Tree.ViewOnly(userDir, sharedRoot, Program.Segments(drest))) refuse = true;
            }
            if (refuse)
            {
                Drain(inReq);
                Program.SendSabre(ctx, 403, "Sabre\\DAV\\Exception\\Forbidden", ViewOnlyWhy);
                return;
            }

            if (method == "PATCH" && inReq.Headers["X-Recalculate-Hash"] != null)
            {
                Recalculate(ctx, userDir, Program.Segments(rest), inReq.Headers["X-Recalculate-Hash"]);
                return;
            }

            string url = "http://127.0.0.1:" + Program.RclonePort + backendPrefix.TrimEnd('/') + rest + (query.Length > 0 ? "?" + query : "");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Proxy = null;
            req.AllowAutoRedirect = false;
            req.Timeout = 30 * 60 * 1000;
            req.ReadWriteTimeout = 10 * 60 * 1000;
            req.Host = inReq.Headers["Host"] ?? ("127.0.0.1:" + Program.Port);
            if (destination != null) req.Headers["Destination"] = destination;
            foreach (string name in inReq.Headers.AllKeys)
            {
                if (Dropped.Contains(name)) continue;
                string value = inReq.Headers[name];
                try
                {
                    switch (name.ToLowerInvariant())
                    {
                        case "content-type": req.ContentType = value; break;
                        case "accept": req.Accept = value; break;
                        case "user-agent": req.UserAgent = value; break;
                        case "referer": req.Referer = value; break;
                        case "if-modified-since": req.IfModifiedSince = DateTime.Parse(value); break;
                        case "range": SetRange(req, value); break;
                        default: req.Headers[name] = value; break;
                    }
                }
                catch (Exception) { }
            }
            if (inReq.HasEntityBody)
            {
                if (inReq.ContentLength64 >= 0) req.ContentLength = inReq.ContentLength64; else req.SendChunked = true;
                req.AllowWriteStreamBuffering = false;
                using (Stream up = req.GetRequestStream()) inReq.InputStream.CopyTo(up, 81920);
            }
            else if (method != "GET" && method != "HEAD")
            {
                req.ContentLength = 0;
            }

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                resp = (HttpWebResponse)ex.Response;
            }
            catch (WebException ex)
            {
                Program.Send(ctx, 502, "text/plain; charset=utf-8", "The WebDAV server did not answer: " + ex.Message + "\n");
                return;
            }
            using (resp)
            {
                Answer(ctx, resp, backendPrefix, clientPrefix);
            }
            if (Writes.Contains(method) || method == "COPY") Tree.KeepSharedDates(userDir, Tree.SharedRoot(userDir));
        }

        private static void Answer(HttpListenerContext ctx, HttpWebResponse resp, string backendPrefix, string clientPrefix)
        {
            HttpListenerResponse outResp = ctx.Response;
            int status = (int)resp.StatusCode;
            outResp.StatusCode = status;
            outResp.StatusDescription = resp.StatusDescription;
            foreach (string name in resp.Headers.AllKeys)
            {
                string lower = name.ToLowerInvariant();
                if (lower == "transfer-encoding" || lower == "content-length" || lower == "connection" || lower == "keep-alive"
                    || lower == "date" || lower == "server" || lower == "content-type") continue;
                try { outResp.AddHeader(name, resp.Headers[name]); } catch (Exception) { }
            }
            if (!string.IsNullOrEmpty(resp.ContentType)) outResp.ContentType = resp.ContentType;
            bool head = ctx.Request.HttpMethod == "HEAD";
            using (Stream down = resp.GetResponseStream())
            {
                if (status == 207 && backendPrefix != clientPrefix)
                {
                    // The hrefs name the paths as rclone serves them; the client is told its own.
                    string xml;
                    using (StreamReader sr = new StreamReader(down, Encoding.UTF8)) xml = sr.ReadToEnd();
                    xml = Regex.Replace(xml, "(<(?:[A-Za-z0-9]+:)?href>)" + Regex.Escape(backendPrefix), "${1}" + clientPrefix.Replace("$", "$$"));
                    byte[] bytes = Encoding.UTF8.GetBytes(xml);
                    outResp.ContentLength64 = bytes.Length;
                    if (!head) outResp.OutputStream.Write(bytes, 0, bytes.Length);
                    return;
                }
                if (resp.ContentLength >= 0) outResp.ContentLength64 = resp.ContentLength; else if (!head) outResp.SendChunked = true;
                if (!head && status != 204 && status != 304) down.CopyTo(outResp.OutputStream, 81920);
            }
        }

        // After an upload rclone's nextcloud side asks the drive to work out the file's hash
        // again (PATCH with X-Recalculate-Hash), which rclone serve does not know: the hash is
        // given back in OC-Checksum, as the drive gives it.
        private static void Recalculate(HttpListenerContext ctx, string userDir, List<string> segs, string type)
        {
            string file = userDir;
            foreach (string s in segs) file = Path.Combine(file, s);
            HashAlgorithm algorithm = null;
            switch (type.Trim().ToLowerInvariant())
            {
                case "md5": algorithm = MD5.Create(); break;
                case "sha1": algorithm = SHA1.Create(); break;
                case "sha256": algorithm = SHA256.Create(); break;
            }
            if (algorithm == null || segs.Count == 0 || !File.Exists(file))
            {
                if (algorithm == null) Program.SendSabre(ctx, 400, "Sabre\\DAV\\Exception\\BadRequest", "No hash of that kind.");
                else Program.SendSabre(ctx, 404, "Sabre\\DAV\\Exception\\NotFound", "No file at that path.");
                return;
            }
            string hex;
            using (algorithm)
            using (FileStream fs = File.OpenRead(file))
            {
                hex = BitConverter.ToString(algorithm.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            ctx.Response.AddHeader("OC-Checksum", type.Trim().ToUpperInvariant() + ":" + hex);
            ctx.Response.StatusCode = 204;
        }

        // The part of a destination path below the client's prefix for the user's root,
        // still escaped and starting with "/"; null when it is not below it.
        public static string Below(string dpath, string clientPrefix)
        {
            List<string> want = Program.Segments(clientPrefix);
            string[] parts = dpath.Split('/');
            int seen = 0;
            int i = 0;
            for (; i < parts.Length && seen < want.Count; i++)
            {
                if (parts[i].Length == 0) continue;
                if (!string.Equals(Uri.UnescapeDataString(parts[i]), want[seen], StringComparison.OrdinalIgnoreCase)) return null;
                seen++;
            }
            if (seen < want.Count) return null;
            List<string> tail = new List<string>();
            for (; i < parts.Length; i++) if (parts[i].Length > 0) tail.Add(parts[i]);
            return "/" + string.Join("/", tail.ToArray()) + (tail.Count > 0 && dpath.EndsWith("/", StringComparison.Ordinal) ? "/" : "");
        }

        // "bytes=a-b", "bytes=a-" and "bytes=-n", one or more; anything else is left out.
        private static void SetRange(HttpWebRequest req, string value)
        {
            if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return;
            foreach (string spec in value.Substring(6).Split(','))
            {
                string s = spec.Trim();
                int dash = s.IndexOf('-');
                if (dash < 0) return;
                string from = s.Substring(0, dash).Trim();
                string to = s.Substring(dash + 1).Trim();
                if (from.Length == 0) req.AddRange("bytes", -long.Parse(to));
                else if (to.Length == 0) req.AddRange("bytes", long.Parse(from));
                else req.AddRange("bytes", long.Parse(from), long.Parse(to));
            }
        }

        // Reads a refused request's body to its end, so the client can read the answer.
        public static void Drain(HttpListenerRequest req)
        {
            try
            {
                if (req.HasEntityBody) req.InputStream.CopyTo(Stream.Null);
            }
            catch (Exception) { }
        }
    }
}
