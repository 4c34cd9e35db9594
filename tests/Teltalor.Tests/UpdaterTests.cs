/*
 * Calls Updater.Prepare against a small HTTP server on a loopback port that serves chosen files,
 * checking both its result and note and which files it asked for. Each test gets its own data
 * folder through TELTALOR_TEST_DATA_DIR, and the constructor clears the tried-update settings;
 * Dispose removes the folder. Published builds the served files: a version.json naming setup.exe,
 * plus installer bytes read from an assembly on disk when one is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "teltalor-updater-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _asked = new List<string>();

        public UpdaterTests()
        {
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _data);
            Directory.CreateDirectory(_data);
            Settings.UpdateTriedVersion = "";
            Settings.UpdateTriedUtc = "";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", null);
            Directory.Delete(_data, true);
        }

        /// <summary>Runs Prepare against a drive on a free loopback port that serves only the
        /// given files under /teltalor-app/.</summary>
        private string Prepare(Dictionary<string, byte[]> files, out string version, out string note)
        {
            // Port 0 lets the system choose a free port, which the HttpListener takes once the
            // probe has stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // The loop ends when http.Close in the finally below makes GetContext
                        // throw, and the catch swallows that.
                        HttpListenerContext c = http.GetContext();
                        // Each request path under /teltalor-app/ becomes a bare name and is
                        // recorded in _asked, which the tests check for what Prepare fetched.
                        // Names not in the dictionary get a 404.
                        string name = c.Request.Url.AbsolutePath.Replace("/teltalor-app/", "");
                        lock (_asked) _asked.Add(name);
                        byte[] body;
                        if (files.TryGetValue(name, out body)) c.Response.OutputStream.Write(body, 0, body.Length);
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            string saved = Settings.ServerUrl;
            // With this /webdav URL, Prepare requests its files under /teltalor-app/ on the same
            // host, which is where the handler answers.
            Settings.ServerUrl = "http://127.0.0.1:" + port + "/webdav";
            try
            {
                return Updater.Prepare(out version, out note);
            }
            finally
            {
                Settings.ServerUrl = saved;
                http.Close();
            }
        }

        private static Dictionary<string, byte[]> Published(string version, string installer)
        {
            var files = new Dictionary<string, byte[]>();
            files["version.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"setup.exe\"}");
            if (installer != null) files["setup.exe"] = File.ReadAllBytes(installer);
            return files;
        }

        [Fact]
        public void NothingPublishedIsNoUpdateInformation()
        {
            string version, note;
            Assert.Null(Prepare(new Dictionary<string, byte[]>(), out version, out note));
            Assert.Equal("no update information", note);
        }

        [Fact]
        public void SameVersionOrOneThatFailedTodayIsNotDownloaded()
        {
            string version, note;
            // Publishing the running version gives no result and a note starting with up to date.
            Assert.Null(Prepare(Published(Updater.Version, null), out version, out note));
            Assert.StartsWith("up to date", note);

            // A failed try at 9.9.9 two hours ago makes Prepare hold off, with a note naming
            // tomorrow, and setup.exe is never requested.
            Settings.UpdateTriedVersion = "9.9.9";
            Settings.UpdateTriedUtc = DateTime.UtcNow.AddHours(-2).ToString("o");
            Assert.Null(Prepare(Published("9.9.9", null), out version, out note));
            Assert.Contains("tomorrow", note);
            Assert.DoesNotContain("setup.exe", _asked);
        }

        [Fact]
        public void NewerVersionIsDownloadedButRefusedUnlessSignedByTeltalor()
        {
            // This test assembly carries no signature; xunit's carries a valid one from someone else.
            string version, note;
            Assert.Null(Prepare(Published("9.9.9", typeof(UpdaterTests).Assembly.Location), out version, out note));
            Assert.Equal("the download of version 9.9.9 is not signed", note);
            // setup.exe was fetched, so the refusal comes from checking the download and not from
            // skipping it.
            Assert.Contains("setup.exe", _asked);

            Assert.Null(Prepare(Published("9.9.10", typeof(FactAttribute).Assembly.Location), out version, out note));
            Assert.Equal("the download of version 9.9.10 is not signed by a trusted certificate", note);
            // No .exe is left in the data folder after either refusal.
            Assert.Empty(Directory.GetFiles(_data, "*.exe"));
        }
    }
}
