// A stand-in for the drive's server (see Program.cs): chunked uploads under
// /dav/uploads/<user>/<upload>/, the way rclone's nextcloud side sends files larger than its
// chunk size (rclone serve has none of it). MKCOL starts an upload, each PUT stores a chunk,
// MOVE of <upload>/.file to the file's /dav/files/ URL joins the chunks there, DELETE drops an
// upload. The chunks wait in <data>/.teltalor-uploads/<user>/, beside the users' folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace Teltalor.DriveServer
{
    internal static class Uploads
    {
        public static void Handle(HttpListenerContext ctx, string login, List<string> segs)
        {
            HttpListenerRequest req = ctx.Request;
            string method = req.HttpMethod;
            string userDir = Program.UserDir(login);
            string dir = segs.Count > 0 ? Path.Combine(Program.DataDir, ".teltalor-uploads", login, segs[0]) : null;

            // Where the file is to go, below the user's root, when the request names it.
            List<string> target = null;
            string destination = req.Headers["Destination"];
            if (destination != null)
            {
                int scheme = destination.IndexOf("://", StringComparison.Ordinal);
                int slash = scheme >= 0 ? destination.IndexOf('/', scheme + 3) : 0;
                string below = slash >= 0 ? Proxy.Below(destination.Substring(slash), "/dav/files/" + login + "/") : null;
                if (below == null)
                {
                    Program.SendSabre(ctx, 403, "Sabre\\DAV\\Exception\\Forbidden", "The destination is not in this drive.");
                    return;
                }
                target = Program.Segments(below);
                if (Tree.ViewOnly(userDir, Tree.SharedRoot(userDir), target))
                {
                    Proxy.Drain(req);
                    Program.SendSabre(ctx, 403, "Sabre\\DAV\\Exception\\Forbidden", Proxy.ViewOnlyWhy);
                    return;
                }
            }

            if (method == "MKCOL" && segs.Count == 1)
            {
                // An upload folder that already exists still gets 201 here, whereas WebDAV's MKCOL
                // answers 405 when the collection is already there.
                Directory.CreateDirectory(dir);
                ctx.Response.StatusCode = 201;
            }
            else if (method == "DELETE" && segs.Count == 1)
            {
                bool there = Directory.Exists(dir);
                if (there) Directory.Delete(dir, true);
                ctx.Response.StatusCode = there ? 204 : 404;
            }
            else if (method == "PUT" && segs.Count == 2 && Directory.Exists(dir))
            {
                using (FileStream fs = File.Create(Path.Combine(dir, segs[1]))) req.InputStream.CopyTo(fs, 81920);
                ctx.Response.StatusCode = 201;
            }
            else if (method == "MOVE" && segs.Count == 2 && segs[1] == ".file" && Directory.Exists(dir) && target != null && target.Count > 0)
            {
                Join(ctx, dir, userDir, target);
            }
            else
            {
                Proxy.Drain(req);
                Program.SendSabre(ctx, method == "PUT" || method == "MOVE" ? 404 : 405, "Sabre\\DAV\\Exception\\NotFound", "No such upload, or not a step of one.");
            }
        }

        // Joins the chunks, in the order of their numbers, into the file and dates it as
        // X-OC-Mtime says.
        private static void Join(HttpListenerContext ctx, string dir, string userDir, List<string> target)
        {
            string file = userDir;
            foreach (string s in target) file = Path.Combine(file, s);
            string parent = Path.GetDirectoryName(file);
            if (!Directory.Exists(parent))
            {
                Program.SendSabre(ctx, 409, "Sabre\\DAV\\Exception\\Conflict", "The folder for the file is not there.");
                return;
            }
            List<string> chunks = new List<string>(Directory.GetFiles(dir));
            chunks.Sort(delegate(string a, string b)
            {
                string x = Path.GetFileName(a), y = Path.GetFileName(b);
                return x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
            });
            string joining = Path.Combine(parent, "." + Path.GetFileName(file) + ".joining");
            string md5;
            using (FileStream output = File.Create(joining))
            using (MD5 hash = MD5.Create())
            using (CryptoStream hashing = new CryptoStream(output, hash, CryptoStreamMode.Write))
            {
                foreach (string chunk in chunks)
                {
                    using (FileStream input = File.OpenRead(chunk)) input.CopyTo(hashing, 81920);
                }
                hashing.FlushFinalBlock();
                md5 = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
            bool existed = File.Exists(file);
            if (existed) File.Delete(file);
            File.Move(joining, file);
            Directory.Delete(dir, true);
            double seconds;
            string mtime = ctx.Request.Headers["X-OC-Mtime"];
            if (mtime != null && double.TryParse(mtime, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                File.SetLastWriteTimeUtc(file, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds));
                ctx.Response.AddHeader("X-OC-Mtime", "accepted");
            }
            Tree.KeepSharedDates(userDir, Tree.SharedRoot(userDir));
            ctx.Response.AddHeader("ETag", "\"" + md5 + "\"");
            ctx.Response.AddHeader("OC-ETag", "\"" + md5 + "\"");
            ctx.Response.StatusCode = existed ? 204 : 201;
        }
    }
}
