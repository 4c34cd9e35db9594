/*
 * Returns a public link for a path in the sync folder, first from LinkCache and otherwise by
 * posting the username, the revealed saved password and the path to the web panel's share
 * endpoint. The JSON reply is read with regular expressions rather than a parser, and only a
 * successful URL is written back to the cache. Every failure, including network and HTTP errors,
 * is turned into a ShareResult with Error set instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltalor
{
    // Asks the web control panel for a permanent public link to a file or folder.
    // The saved account password is sent along with that one request.
    internal static class ShareClient
    {
        /// <summary>
        /// Ok stays false whenever Error is set; FromCache is true only when the link came from
        /// LinkCache with no request made.
        /// </summary>
        public class ShareResult
        {
            public bool Ok;
            public string Url;
            public string Error;
            public bool FromCache;
        }

        public static ShareResult GetOrCreateLink(string relativePath)
        {
            ShareResult result = new ShareResult();

            // A cached link is returned without reading the password or contacting the server.
            string cached = LinkCache.Get(relativePath);
            if (!string.IsNullOrEmpty(cached))
            {
                result.Ok = true;
                result.Url = cached;
                result.FromCache = true;
                return result;
            }

            try
            {
                // An empty result stops here, before any request is sent.
                string pass = Engine.RevealPassword(Settings.PassObscured);
                if (string.IsNullOrEmpty(pass))
                {
                    result.Error = "Could not read your saved password. Sign in again from Settings.";
                    return result;
                }

                // Each value is percent-escaped, so an '&' or '=' in the password cannot split the
                // form; backslashes in the path become slashes.
                string form = "username=" + Uri.EscapeDataString(Settings.User) +
                              "&password=" + Uri.EscapeDataString(pass) +
                              "&path=" + Uri.EscapeDataString(relativePath.Replace('\\', '/'));

                string json = Post(Settings.WebBaseUrl + "/teltalor-share-api.php", form);
                if (string.IsNullOrEmpty(json))
                {
                    result.Error = "The server did not reply.";
                    return result;
                }

                Match okm = Regex.Match(json, "\"ok\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
                // Only an explicit "ok": false counts as a refusal; a reply without "ok" goes on
                // to the URL search.
                if (okm.Success && okm.Groups[1].Value.ToLowerInvariant() == "false")
                {
                    // The capture allows backslash-escaped characters inside the message; \/ and
                    // \" are then unescaped for display.
                    Match em = Regex.Match(json, "\"error\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                    result.Error = em.Success ? em.Groups[1].Value.Replace("\\/", "/").Replace("\\\"", "\"")
                                              : "The server refused to create the link.";
                    return result;
                }

                Match m = Regex.Match(json, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                if (!m.Success)
                {
                    result.Error = "The server did not return a link.";
                    return result;
                }

                // JSON may write "/" as "\/", which is undone here before the link is returned and
                // cached.
                result.Url = m.Groups[1].Value.Replace("\\/", "/");
                result.Ok = true;
                LinkCache.Set(relativePath, result.Url);
                return result;
            }
            catch (WebException we)
            {
                // A non-200 reply still carries a JSON explanation; HttpWebRequest throws over it.
                string body = ReadErrorBody(we);
                if (body != null)
                {
                    // Takes the error text up to the next quote and unescapes only \/.
                    Match em = Regex.Match(body, "\"error\"\\s*:\\s*\"(.*?)\"");
                    if (em.Success) { result.Error = em.Groups[1].Value.Replace("\\/", "/"); return result; }
                }
                // A 404 almost always means the server-side half has not been installed yet.
                HttpWebResponse hr = we.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.NotFound)
                {
                    result.Error = "The share service is not installed on the server (teltalor-share-api.php). Ask your administrator.";
                }
                else
                {
                    result.Error = "Could not reach the server: " + we.Message;
                }
                return result;
            }
            catch (Exception e)
            {
                result.Error = e.Message;
                return result;
            }
        }

        private static bool _tlsReady;

        // The framework's defaults lag behind what servers accept, so the newer TLS
        // versions are switched on once before the first request.
        private static void EnsureTls()
        {
            // The flag is set only after the assignment succeeds, so a failure is retried before
            // the next request.
            if (_tlsReady) return;
            try
            {
                // Assignment replaces the process-wide protocol set, affecting every later request
                // in this process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls;

                // Older frameworks do not know this value; enable it only if supported.
                try
                {
                    ServicePointManager.SecurityProtocol |= (SecurityProtocolType)0x3000; // TLS 1.3
                }
                catch (NotSupportedException) { }
                _tlsReady = true;
            }
            catch (Exception) { }
        }

        private static string Post(string url, string formBody)
        {
            EnsureTls();
            // Sends the UTF-8 form body and returns the whole reply as text; network errors
            // propagate to the caller.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.UserAgent = "TeltalorProCloudDrive/2.6";
            // Both limits are 60000 ms, that is 60 seconds, one for getting the response and one
            // for each read or write.
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;
            byte[] bytes = Encoding.UTF8.GetBytes(formBody);
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(bytes, 0, bytes.Length);
            }
            // For a non-success status GetResponse throws WebException, which GetOrCreateLink
            // catches and reads with ReadErrorBody.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        private static string ReadErrorBody(WebException we)
        {
            try
            {
                // No response, as after a timeout or a failed connection, gives null, so the
                // caller falls back to the status check and the exception message.
                if (we.Response == null) return null;
                using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
