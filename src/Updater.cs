using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>Finds a newer version on the drive, downloads it, makes sure it is
    /// really from Teltalor Group Ltd, and starts its installer.</summary>
    internal static class Updater
    {
        /// <summary>The command-line flag the new version starts with after an update,
        /// so Main opens TrayContext(justUpdated: true).</summary>
        public const string Arg = "--updated";

        // The content type of an Authenticode signature (SpcIndirectDataContent).
        const string AuthenticodeContent = "1.3.6.1.4.1.311.2.1.4";

        /// <summary>The running version, in the same form as the published one.</summary>
        public static string Version
        {
            get { return AppInfo.Version; }
        }

        /// <summary>
        /// Asks the drive whether a newer version is published, downloads it into the data folder
        /// and checks its signature. Returns the checked file, or null with the reason in note:
        /// "up to date …", "no update information" when nothing is published, or why not.
        /// </summary>
        public static string Prepare(out string version, out string note)
        {
            version = null;
            note = null;
            try
            {
                // The drive publishes {"version":"3.0.5","url":"…"} beside on-demand.json; the
                // time stamp keeps a cache from answering with an old copy.
                string infoUrl = Settings.WebBaseUrl + "/teltalor-app/version.json?t="
                                 + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                string body;
                try
                {
                    body = Fetch(infoUrl);
                }
                catch (WebException e)
                {
                    // No file there is every drive's normal state until a version is published.
                    HttpWebResponse r = e.Response as HttpWebResponse;
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                    {
                        note = "no update information";
                        return null;
                    }
                    throw;
                }

                Dictionary<string, object> info = JsonLite.Object(JsonLite.Parse(body));
                string published = (JsonLite.Str(info, "version") ?? "").Trim();
                string link = JsonLite.Str(info, "url");
                System.Version offered, running;
                if (!System.Version.TryParse(published, out offered) || string.IsNullOrEmpty(link))
                {
                    note = "the update information on the drive could not be read";
                    return null;
                }
                if (System.Version.TryParse(Version, out running) && offered <= running)
                {
                    note = "up to date (version " + Version + ")";
                    return null;
                }
                version = published;

                // A version whose install failed is left alone for a day, as ReportUpdate
                // promises ("it will be tried again tomorrow").
                DateTime tried;
                if (string.Equals(Settings.UpdateTriedVersion, published, StringComparison.Ordinal)
                    && DateTime.TryParse(Settings.UpdateTriedUtc, CultureInfo.InvariantCulture,
                                         DateTimeStyles.RoundtripKind, out tried)
                    && DateTime.UtcNow - tried.ToUniversalTime() < TimeSpan.FromDays(1))
                {
                    note = "version " + published + " did not install less than a day ago; it is tried again tomorrow";
                    return null;
                }

                // The download address may be relative to the information file.
                Uri from = new Uri(new Uri(infoUrl), link);
                Directory.CreateDirectory(AppPaths.DataDir);
                string file = Path.Combine(AppPaths.DataDir, "teltalor-setup-" + published + ".exe");
                Download(from, file);

                string why;
                if (!SignedByPublisher(file, out why))
                {
                    // A file that fails the check is never kept where it could be started.
                    try { File.Delete(file); } catch (Exception) { }
                    note = "the download of version " + published + " " + why;
                    return null;
                }
                return file;
            }
            catch (Exception e)
            {
                // A web error keeps its own text, so "(404)" reaches the callers.
                note = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Starts the checked installer quietly, its log in LogsDir\update-&lt;version&gt;.log. When
        /// it has finished, Teltalor starts again with Arg, so the first run can say what
        /// happened. False, with the reason, when it cannot be started.
        /// </summary>
        public static bool Launch(string path, string version, out string fail)
        {
            fail = null;
            try
            {
                if (!File.Exists(path))
                {
                    fail = "the downloaded file is gone";
                    return false;
                }
                // The file has waited in the data folder since Prepare, so it is checked again
                // just before it runs.
                string why;
                if (!SignedByPublisher(path, out why))
                {
                    fail = "the installer " + why;
                    return false;
                }
                Directory.CreateDirectory(AppPaths.LogsDir);
                string log = Path.Combine(AppPaths.LogsDir, "update-" + version + ".log");

                // cmd waits for the installer (silent, no reboot, its own log), then starts
                // Teltalor with Arg - the new version, or the old one if the install failed, which
                // then reports it. This process quits as soon as the installer has started.
                string line = "start \"\" /wait " + Engine.Quote(path) + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=" + Engine.Quote(log)
                              + " & start \"\" " + Engine.Quote(Application.ExecutablePath) + " " + Arg;
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                                                            "/s /c \"" + line + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                if (p == null)
                {
                    fail = "Windows did not start it";
                    return false;
                }
                p.Dispose();
                return true;
            }
            catch (Exception e)
            {
                fail = e.Message;
                return false;
            }
        }

        static HttpWebRequest Request(Uri url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = 20000; req.ReadWriteTimeout = 60000;
            req.UserAgent = "Teltalor Pro Cloud Drive " + AppInfo.Version;
            return req;
        }

        static string Fetch(string url)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Request(new Uri(url)).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        static void Download(Uri url, string file)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Request(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                s.CopyTo(fs);
            }
        }

        /// <summary>
        /// Is the file a program with an Authenticode signature that is whole, covers the file as
        /// it is now, and was made with a trusted certificate issued to AppInfo.Publisher? When
        /// not, why says so ("is not signed", …).
        /// </summary>
        static bool SignedByPublisher(string file, out string why)
        {
            byte[] b = File.ReadAllBytes(file);
            int checksumAt, entryAt, tableAt, tableSize;
            if (!CertificateTable(b, out checksumAt, out entryAt, out tableAt, out tableSize))
            {
                why = "is not signed";
                return false;
            }
            // WIN_CERTIFICATE: length, revision, type (2: PKCS #7 signed data), then the signature.
            int length = BitConverter.ToInt32(b, tableAt);
            int type = BitConverter.ToUInt16(b, tableAt + 6);
            if (type != 2 || length <= 8 || length > tableSize)
            {
                why = "is not signed";
                return false;
            }
            byte[] pkcs7 = new byte[length - 8];
            Array.Copy(b, tableAt + 8, pkcs7, 0, pkcs7.Length);

            SignedCms cms = new SignedCms();
            X509Certificate2 signer;
            try
            {
                cms.Decode(pkcs7);
                // The signer's signature over what it signed. Trust comes from the thumbprint
                // below, not from a certificate chain.
                cms.CheckSignature(true);
                signer = cms.SignerInfos[0].Certificate;
            }
            catch (Exception)
            {
                why = "has a damaged signature";
                return false;
            }
            if (signer == null || cms.ContentInfo.ContentType.Value != AuthenticodeContent)
            {
                why = "has a damaged signature";
                return false;
            }

            // What was signed is a digest of the file; it must be the digest of the file as it is.
            byte[] signedDigest = SignedDigest(cms.ContentInfo.Content);
            byte[] digest = signedDigest == null ? null
                : ImageDigest(b, signedDigest.Length, checksumAt, entryAt, tableAt, tableSize);
            if (digest == null || !Same(digest, signedDigest))
            {
                why = "was changed after it was signed";
                return false;
            }

            bool trusted = false;
            foreach (string t in AppInfo.TrustedThumbprints)
            {
                if (string.Equals(t, signer.Thumbprint, StringComparison.OrdinalIgnoreCase)) trusted = true;
            }
            if (!trusted)
            {
                why = "is not signed by a trusted certificate";
                return false;
            }
            if (!string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), AppInfo.Publisher, StringComparison.Ordinal))
            {
                why = "is not signed by " + AppInfo.Publisher;
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>Where a PE file keeps its checksum, its certificate table entry and the
        /// table itself. False when it is no program or carries no table.</summary>
        static bool CertificateTable(byte[] b, out int checksumAt, out int entryAt, out int tableAt, out int tableSize)
        {
            checksumAt = entryAt = tableAt = tableSize = 0;
            if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return false;
            int pe = BitConverter.ToInt32(b, 0x3c);
            if (pe < 0 || pe + 24 + 2 > b.Length) return false;
            if (b[pe] != 'P' || b[pe + 1] != 'E' || b[pe + 2] != 0 || b[pe + 3] != 0) return false;
            int opt = pe + 24;
            int magic = BitConverter.ToUInt16(b, opt);
            // The data directories start 96 bytes into a 32-bit optional header, 112 into a 64-bit one;
            // the certificate table is the fifth.
            int dirs;
            if (magic == 0x10b) dirs = opt + 96;
            else if (magic == 0x20b) dirs = opt + 112;
            else return false;
            if (dirs + 5 * 8 > b.Length || BitConverter.ToInt32(b, dirs - 4) < 5) return false;
            checksumAt = opt + 64;
            entryAt = dirs + 4 * 8;
            tableAt = BitConverter.ToInt32(b, entryAt);
            tableSize = BitConverter.ToInt32(b, entryAt + 4);
            return tableSize >= 8 && tableAt >= entryAt + 8 && tableAt <= b.Length - tableSize;
        }

        /// <summary>The Authenticode digest of the file: all of it except the checksum, the
        /// certificate table entry and the table. The digest's length names the algorithm.</summary>
        static byte[] ImageDigest(byte[] b, int size, int checksumAt, int entryAt, int tableAt, int tableSize)
        {
            HashAlgorithm h;
            if (size == 20) h = SHA1.Create();
            else if (size == 32) h = SHA256.Create();
            else if (size == 48) h = SHA384.Create();
            else if (size == 64) h = SHA512.Create();
            else return null;
            using (h)
            {
                h.TransformBlock(b, 0, checksumAt, null, 0);
                h.TransformBlock(b, checksumAt + 4, entryAt - checksumAt - 4, null, 0);
                h.TransformBlock(b, entryAt + 8, tableAt - entryAt - 8, null, 0);
                h.TransformFinalBlock(b, tableAt + tableSize, b.Length - tableAt - tableSize);
                return h.Hash;
            }
        }

        /// <summary>The digest inside SpcIndirectDataContent ::= SEQUENCE { data SEQUENCE,
        /// messageDigest SEQUENCE { algorithm SEQUENCE, digest OCTET STRING } }; null when the
        /// content is not shaped so.</summary>
        static byte[] SignedDigest(byte[] content)
        {
            int pos = 0, start, len;
            // Some runtimes hand over the whole SEQUENCE, others only what is inside it.
            if (Tlv(content, ref pos, out start, out len) == 0x30 && start + len == content.Length) pos = start;
            else pos = 0;
            if (Tlv(content, ref pos, out start, out len) != 0x30) return null;
            if (Tlv(content, ref pos, out start, out len) != 0x30) return null;
            pos = start;
            if (Tlv(content, ref pos, out start, out len) != 0x30) return null;
            if (Tlv(content, ref pos, out start, out len) != 0x04) return null;
            byte[] d = new byte[len];
            Array.Copy(content, start, d, 0, len);
            return d;
        }

        /// <summary>Reads one DER element at pos: its tag, where its value starts and how long it
        /// is; pos moves past it. -1 when the bytes run out.</summary>
        static int Tlv(byte[] b, ref int pos, out int start, out int len)
        {
            start = len = 0;
            if (b == null || pos < 0 || pos + 2 > b.Length) return -1;
            int tag = b[pos];
            int n = b[pos + 1];
            int at = pos + 2;
            if (n == 0x80) return -1;
            if (n > 0x80)
            {
                int count = n & 0x7f;
                if (count > 3 || at + count > b.Length) return -1;
                n = 0;
                for (int i = 0; i < count; i++) n = (n << 8) | b[at++];
            }
            if (n > b.Length - at) return -1;
            start = at;
            len = n;
            pos = at + n;
            return tag;
        }

        static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
