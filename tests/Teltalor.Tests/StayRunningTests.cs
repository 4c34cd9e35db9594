/*
 * Starts the real Teltalor.exe under mono through TrayRun against a TestServer, and checks that it
 * registers itself to start with Windows. It also checks that a start given AppRestart.Arg waits
 * while another tray runs, then records one restart once that tray is killed. The second test
 * drives AppRestart.Count and MayAsk directly with a fixed clock and a handmade record file.
 * TrayRun gives each run its own HOME, TMPDIR and data folder, writes a signed-in settings.txt,
 * and kills every start on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    public class StayRunningTests
    {
        [Fact]
        public void Start_sets_autostart_and_a_restarted_start_waits_for_the_tray_then_counts_itself()
        {
            using (TestServer server = new TestServer())
            using (TrayRun run = new TrayRun(server))
            {
                // Windows always has the Run key; Mono's registry starts empty.
                string runKey = Path.Combine(run.Root, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
                Directory.CreateDirectory(runKey);
                Process first = run.Start();
                // values.xml is the file Mono keeps for a registry key's values; the first start
                // is given 60 s to write it.
                run.WaitFor(() => File.Exists(Path.Combine(runKey, "values.xml")), 60);
                Assert.Contains("TeltalorProCloudDrive", File.ReadAllText(Path.Combine(runKey, "values.xml")));
                // Waiting for the first download in the sync log means the first tray is fully
                // running before the second start.
                run.WaitFor(() => File.Exists(run.Log) && File.ReadAllText(run.Log).Contains("First download finished."), 90);

                Process second = run.Start(AppRestart.Arg);
                // Still running after 4 s means the second start is waiting, not exiting.
                Assert.False(second.WaitForExit(4000), "a restarted start did not wait for the running tray");
                first.Kill();
                string record = Path.Combine(run.Data, "restarts.txt");
                // After the kill, the second start is the process that must keep running while
                // restarts.txt appears.
                run.WaitFor(() => File.Exists(record), 60, second);
                Assert.Single(File.ReadAllLines(record));
            }
        }

        [Fact]
        public void Crash_starts_count_only_the_last_day_and_stop_asking_at_five()
        {
            string data = Path.Combine(Path.GetTempPath(), "teltalor-restarts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            string was = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", data);
            try
            {
                // A fixed "now" makes every stamp's age exact.
                DateTime now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
                Func<double, string> ago = h => now.AddHours(-h).ToString("yyyy-MM-dd HH:mm:ss");
                // A day-old stamp, a stamp from the future (clock put back) and a bad line are dropped.
                File.WriteAllLines(AppRestart.RecordFile, new[] { ago(24), ago(-1), "junk", ago(23.9), ago(5), ago(1) });
                Assert.Equal(3, AppRestart.Count(false, now));
                Assert.Equal(3, File.ReadAllLines(AppRestart.RecordFile).Length);
                Assert.True(AppRestart.MayAsk(4));
                Assert.Equal(4, AppRestart.Count(true, now));
                Assert.False(AppRestart.MayAsk(AppRestart.Count(true, now)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", was);
                Directory.Delete(data, true);
            }
        }
    }

    /// <summary>Teltalor.exe started as a person starts it (mono, the tests' display), signed in
    /// against the stand-in, with its own HOME (Mono's registry), TMPDIR and data folder.
    /// Dispose kills every start and deletes them.</summary>
    internal sealed class TrayRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Data { get { return Path.Combine(Root, "data"); } }
        public string Folder { get { return Path.Combine(Root, "Teltalor"); } }
        public string Log { get { return Path.Combine(Data, "logs", "sync.log"); } }
        private readonly List<Process> _started = new List<Process>();

        public TrayRun(TestServer server, params string[] settings)
        {
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));
            // "--" ends rclone's options, so a password beginning with '-' is not read as a flag.
            ProcessStartInfo psi = new ProcessStartInfo("rclone", "obscure -- " + server.Password) { UseShellExecute = false, RedirectStandardOutput = true };
            string pass;
            // The output is read to the end before WaitForExit, so a full pipe cannot block the
            // child.
            using (Process p = Process.Start(psi)) { pass = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); }
            // Extra settings lines are appended after the base keys.
            File.WriteAllLines(Path.Combine(Data, "settings.txt"), new[] {
                "server_url=" + server.ServerUrl, "user=" + server.User, "pass=" + pass,
                "sync_folder=" + Folder, "initialised=1", "folder_account=" + server.User }.Concat(settings));
        }

        public Process Start(params string[] args)
        {
            string line = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Teltalor.exe") + "\"";
            foreach (string a in args) line += " \"" + a + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("mono", line) { UseShellExecute = false };
            // With HOME set to Root, Mono's registry lands under Root/.mono, where the test looks
            // for the Run key.
            psi.EnvironmentVariables["HOME"] = Root;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "tmp");
            psi.EnvironmentVariables["TELTALOR_TEST_DATA_DIR"] = Data;
            // Mono's path mapping, which ignores case and slash differences in file names.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The started program does not inherit the tests' app folder setting.
            psi.EnvironmentVariables.Remove("TELTALOR_TEST_APP_DIR");
            Process started = Process.Start(psi);
            _started.Add(started);
            return started;
        }

        /// <summary>Waits for done while the tray (the first start, or the one named) runs.</summary>
        public void WaitFor(Func<bool> done, int seconds, Process tray = null)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // A timeout fails with the sync log in the message; otherwise it polls every 250
                // ms.
                Assert.True(DateTime.UtcNow < until, "timed out; sync log: " + (File.Exists(Log) ? File.ReadAllText(Log) : "(none)"));
                // By default the first start is watched; a named process replaces it.
                Assert.False((tray ?? _started[0]).HasExited, "the tray quit");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            foreach (Process p in _started)
            {
                // Each start is killed and given 10 s to exit, ignoring errors, before the root
                // folder is deleted.
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(10000); } } catch (Exception) { }
            }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
