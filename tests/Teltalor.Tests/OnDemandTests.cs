/*
 * Exercises files on demand end to end against a real WebDAV drive. The constructor starts rclone
 * serve webdav over a temp folder on a free port and points OnDemand's delegates at the temp
 * Teltalor folder, at that drive and at an on-ever flag the test holds. OnDrive writes seeded
 * random contents with one fixed write time and returns the size-and-nanoseconds entry MakeOnline
 * takes, and Md5 compares contents. The tests cover a placeholder read by another process, a round
 * that frees an unused file, turning off, and a folder the platform will not register.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    // Files on demand against a WebDAV drive (rclone serve webdav over a temp folder), with the
    // Teltalor folder in another temp folder.
    public class OnDemandTests : IDisposable
    {
        /// <summary>
        /// Every drive file gets this UTC write time, so the tests can check it survives as
        /// placeholder and after hydration.
        /// </summary>
        private static readonly DateTime When = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        private readonly string _top = Path.Combine(Path.GetTempPath(), "teltalor-od-" + Guid.NewGuid().ToString("N"));
        private readonly string _local, _drive;
        private readonly Process _server;
        /// <summary>
        /// Backs EverOn and MarkEverOn, so each test instance starts as never turned on.
        /// </summary>
        private bool _ever;

        public OnDemandTests()
        {
            _local = Path.Combine(_top, "Teltalor");
            _drive = Path.Combine(_top, "drive");
            Directory.CreateDirectory(_local);
            Directory.CreateDirectory(_drive);
            // Port 0 makes the OS pick a free port; the listener is stopped so the server can bind
            // it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // --etag-hash MD5 asks the server for MD5-based ETags.
            _server = Process.Start(new ProcessStartInfo("rclone", "serve webdav \"" + _drive + "\" --config \"\" --addr 127.0.0.1:" + port + " --user u --pass p --etag-hash MD5") { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is redirected and read into an empty handler, so the server's output is
            // drained and not shown.
            _server.ErrorDataReceived += delegate { };
            _server.BeginErrorReadLine();
            // Polls for up to about 10 s (100 × 100 ms) until the server accepts a connection.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); }
            }
            string url = "http://127.0.0.1:" + port;
            OnDemand.Folder = delegate { return _local; };
            OnDemand.NewDrive = delegate { return new DavClient(url, "u", "p"); };
            OnDemand.EverOn = delegate { return _ever; };
            OnDemand.MarkEverOn = delegate { _ever = true; };
            OnDemand.Now = delegate { return DateTime.UtcNow; };
            OnDemand.PauseMs = 0;
            OnDemand.Days = 7;
        }

        public void Dispose()
        {
            // OnDemand keeps static state, so it is stopped before the next test sets its
            // delegates again.
            OnDemand.Stop();
            try { _server.Kill(); } catch (Exception) { }
            try { Directory.Delete(_top, true); } catch (Exception) { }
        }

        // A file on the drive, with its entry as MakeOnline takes it.
        private KeyValuePair<string, string> OnDrive(string path, int size, int seed)
        {
            string full = Path.Combine(_drive, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            File.WriteAllBytes(full, b);
            File.SetLastWriteTimeUtc(full, When);
            // A tick is 100 ns, so ticks × 100 gives nanoseconds since the Unix epoch; the entry
            // is the size, a tab and those nanoseconds in invariant culture.
            long nanos = (When - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;
            return new KeyValuePair<string, string>(path, size + "\t" + nanos.ToString(CultureInfo.InvariantCulture));
        }

        private static string Md5(string path)
        {
            using (MD5 h = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(h.ComputeHash(fs));
        }

        private static Dictionary<string, string> Files(params KeyValuePair<string, string>[] all)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            // A later entry for the same path replaces an earlier one.
            foreach (KeyValuePair<string, string> kv in all) d[kv.Key] = kv.Value;
            return d;
        }

        [Fact]
        public void PlaceholderOpenedByAnotherProgramIsBroughtDownWhole()
        {
            // Start gives null on success and a reason string otherwise.
            Assert.Null(OnDemand.Start());
            Assert.True(OnDemand.Active);
            OnDemand.MadeOnline made = OnDemand.MakeOnline(Files(OnDrive("sub/deep/b.bin", 300000, 1)), null);
            Assert.Equal(1, made.Files);
            string local = Path.Combine(_local, "sub", "deep", "b.bin");
            // The placeholder already reports the full size and the drive's write time while its
            // data is still only on the drive.
            Assert.True(OnDemand.IsOnlineOnly(local));
            Assert.Equal(300000, new FileInfo(local).Length);
            Assert.Equal(When, File.GetLastWriteTimeUtc(local));

            // Another program opens it and keeps it open a while.
            using (Process reader = Process.Start(new ProcessStartInfo("/bin/sh", "-c 'exec 3<\"$0\"; sleep 5' \"" + local + "\"") { UseShellExecute = false }))
            {
                // Waits up to 30 s for the placeholder to become a full file before killing the
                // reader.
                for (int i = 0; i < 300 && OnDemand.IsOnlineOnly(local); i++) Thread.Sleep(100);
                try { reader.Kill(); } catch (Exception) { }
            }
            Assert.False(OnDemand.IsOnlineOnly(local));
            Assert.Equal(Md5(Path.Combine(_drive, "sub", "deep", "b.bin")), Md5(local));
            Assert.Equal(When, File.GetLastWriteTimeUtc(local));
        }

        [Fact]
        public void RoundFreesAnUnusedFileAndKeepsALocallyChangedOne()
        {
            OnDrive("a.bin", 100000, 2);
            OnDrive("c.bin", 100000, 3);
            string a = Path.Combine(_local, "a.bin"), c = Path.Combine(_local, "c.bin");
            File.Copy(Path.Combine(_drive, "a.bin"), a);
            byte[] changed = File.ReadAllBytes(Path.Combine(_drive, "c.bin"));
            // Flipping one byte keeps the size, so only the contents tell c apart from the drive
            // copy.
            changed[500] ^= 0xFF;   // the same size, other contents
            File.WriteAllBytes(c, changed);
            Assert.Null(OnDemand.Start());
            // Days 0 and a clock one hour ahead make every file old enough to free in this round.
            OnDemand.Days = 0;
            OnDemand.Now = delegate { return DateTime.UtcNow.AddHours(1); };

            OnDemand.Freed r = OnDemand.Round(0, null);

            // a matches the drive and is freed back to a placeholder of the same length; c
            // differs, is counted in Different and keeps its local bytes.
            Assert.Equal(1, r.Files);
            Assert.Equal(1, r.Different);
            Assert.True(OnDemand.IsOnlineOnly(a));
            Assert.Equal(100000, new FileInfo(a).Length);
            Assert.False(OnDemand.IsOnlineOnly(c));
            Assert.Equal(changed, File.ReadAllBytes(c));
        }

        [Fact]
        public void TurningOffBringsEveryFileBackAsAnOrdinaryFile()
        {
            Assert.Null(OnDemand.Start());
            Assert.Equal(2, OnDemand.MakeOnline(Files(OnDrive("x.bin", 70000, 4), OnDrive("y/z.bin", 80000, 5)), null).Files);
            File.WriteAllText(Path.Combine(_local, "y", "mine.txt"), "kept as it is");

            // The file in y that never came from the drive must come through TurnOff untouched.
            OnDemand.OffResult off = OnDemand.TurnOff(null);

            Assert.True(off.Done, off.Why);
            Assert.Equal(2, off.Brought);
            Assert.False(OnDemand.Active);
            Assert.False(OnDemand.RootIsCloudFolder());
            foreach (string rel in new[] { "x.bin", "y/z.bin" })
            {
                string local = Path.Combine(_local, rel);
                Assert.False(Cf.LookAt(local).IsPlaceholder);
                Assert.Equal(Md5(Path.Combine(_drive, rel)), Md5(local));
                Assert.Equal(When, File.GetLastWriteTimeUtc(local));
            }
            Assert.Equal("kept as it is", File.ReadAllText(Path.Combine(_local, "y", "mine.txt")));
        }

        [Fact]
        public void FolderThePlatformRefusesStaysAnOrdinaryFolder()
        {
            // The Teltalor folder inside another cloud folder: Windows will not register it.
            string outer = _local;
            // The Teltalor folder becomes a folder inside outer, which is registered as another
            // cloud folder first.
            OnDemand.Folder = delegate { return Path.Combine(outer, "inner"); };
            Directory.CreateDirectory(Path.Combine(outer, "inner"));
            // Registers outer as a separate sync root; 0 means the registration took.
            Assert.Equal(0, Cf.Register(outer, "other", "1", Guid.NewGuid(), 2, 4, 3, 0x100u, 3u));
            try
            {
                // Start gives a reason instead of null and leaves OnDemand off, after which
                // MakeOnline places nothing and Round stops at once.
                Assert.StartsWith("Windows would not take the Teltalor folder as a cloud folder", OnDemand.Start());
                Assert.False(OnDemand.Active);
                Assert.Equal(0, OnDemand.MakeOnline(Files(OnDrive("x.bin", 70000, 6)), null).Files);
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(outer, "inner")));
                Assert.Equal("it is not on", OnDemand.Round(0, null).Stopped);
            }
            finally { Cf.CfUnregisterSyncRoot(outer); }
        }
    }
}
