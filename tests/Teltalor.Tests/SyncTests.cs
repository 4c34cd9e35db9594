/*
 * Runs the real engine against a local test server to check two-way sync, Sync now, pause and
 * resume, problem states, progress reports, reading outcomes and the sync log. SyncRig sets up
 * each case. It points the program's app and data folders at a temp folder through environment
 * variables, writes signed-in settings and resets static helpers. When files are given, it writes
 * matching copies on both sides and runs a rebuild so the sync records exist. Tray tests create a
 * TrayContext, drive it through its public hooks, pump its message loop with PumpUntil and stop it
 * with Quit. The other tests call AccessGuard.RunGuardedSync or Engine directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Teltalor.Tests
{
    // Two-way sync, Sync now, pause and problem handling through the tray as Program starts it,
    // with the real engine against the drive server stand-in; and the sync log.
    public class SyncTests
    {
        [Fact]
        public void ScheduledSyncCarriesChangesBothWaysAndSaysWhatArrived()
        {
            using (var rig = new SyncRig(1, "Docs/a.txt"))
            {
                rig.OnDrive("Docs/from-drive.txt");
                rig.Here("from-pc.txt");
                TrayContext tray = rig.StartTray();
                try
                {
                    // Only the tray's timers start a sync here.
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.UpToDate
                        && File.Exists(Path.Combine(rig.Local, "Docs", "from-drive.txt")), 60));
                    Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "from-pc.txt")));
                    // Only from-drive.txt changed on the drive, so the toast counts one file;
                    // Docs/a.txt was already the same on both sides after the rig's rebuild.
                    Assert.Contains(Toast.Recorded, t => t.Contains("1 file updated from the drive"));
                    // Recent(4) holds both directions of this one run: the arrival with Down true
                    // and the upload with Down false.
                    Assert.Contains(Activity.Recent(4), a => a.Name == "from-drive.txt" && a.Down);
                    Assert.Contains(Activity.Recent(4), a => a.Name == "from-pc.txt" && !a.Down);
                }
                finally { SyncRig.Quit(tray); }
            }
        }

        [Fact]
        public void TooManyDeletesStopsAndTheNextSyncNowCarriesThemOut()
        {
            using (var rig = new SyncRig(3600, "a.txt", "b.txt", "c.txt", "d.txt"))
            {
                // Deleting two of the four files here is enough for the engine to refuse the run.
                // The drive keeps a.txt, and the tray turns to Problem and shows a toast.
                File.Delete(Path.Combine(rig.Local, "a.txt"));
                File.Delete(Path.Combine(rig.Local, "b.txt"));
                TrayContext tray = rig.StartTray();
                try
                {
                    tray.SyncNowPublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.Problem, 60));
                    Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "a.txt")));
                    Assert.Contains(Toast.Recorded, t => t.Contains("Sync paused for safety"));
                    // The card's first button, like Sync now, calls SyncNowPublic.
                    Assert.Equal("Carry out the deletions", tray.Snapshot().RetryText);

                    // This second press comes while the tray shows the deletions problem, and it
                    // lets them go through: a.txt and b.txt leave the drive and c.txt stays.
                    tray.SyncNowPublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.UpToDate, 60));
                    Assert.False(File.Exists(Path.Combine(rig.Server.UserDir, "a.txt")));
                    Assert.False(File.Exists(Path.Combine(rig.Server.UserDir, "b.txt")));
                    Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "c.txt")));
                }
                finally { SyncRig.Quit(tray); }
            }
        }

        [Fact]
        public void PauseHoldsTheTimersAndResumeSyncs()
        {
            using (var rig = new SyncRig(1, "a.txt"))
            {
                TrayContext tray = rig.StartTray();
                try
                {
                    // PausePublic toggles: this first call pauses, and the call below resumes.
                    tray.PausePublic();
                    rig.Here("while-paused.txt");
                    // Past the first tick of a one-second check (its jitter is up to 10 s).
                    rig.PumpUntil(() => false, 12);
                    Assert.Equal(TrayState.Paused, tray.Snapshot().State);
                    Assert.False(File.Exists(Path.Combine(rig.Server.UserDir, "while-paused.txt")));
                    // The pause is saved at once, as a settings line reading exactly paused=1.
                    Assert.Contains("paused=1", File.ReadAllLines(AppPaths.SettingsFile));

                    tray.PausePublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.UpToDate
                        && File.Exists(Path.Combine(rig.Server.UserDir, "while-paused.txt")), 60));
                    Assert.False(Settings.Paused);
                }
                finally { SyncRig.Quit(tray); }
            }
        }

        [Fact]
        public void NoToTheRebuildQuestionLeavesTheTrayShowingTheProblem()
        {
            using (var rig = new SyncRig(3600, "a.txt"))
            {
                // Removing the listing files from the bisync work folder leaves the engine without
                // its records, so the next run asks for a rebuild.
                foreach (string f in Directory.GetFiles(AppPaths.BisyncWorkDir, "*.lst*")) File.Delete(f);
                TrayContext tray = rig.StartTray();
                try
                {
                    // The No answer is queued before the question can appear, because the sync
                    // that asks it starts on the next line.
                    SetupTests.Answer(SetupTests.Press("No"));
                    tray.SyncNowPublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.Problem, 60));
                    // _lastStatus is private, so it is read by reflection. Its text is Needs
                    // attention followed by an opening parenthesis.
                    string status = (string)typeof(TrayContext).GetField("_lastStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                    Assert.StartsWith("Needs attention (", status);
                }
                finally { SyncRig.Quit(tray); }
            }
        }

        [Fact]
        public void ASyncReportsWhichWayAndHowManyBytes()
        {
            using (var rig = new SyncRig(3600, "a.txt"))
            {
                // 3 << 20 is 3,145,728 bytes and exists only on the drive, so this run is a
                // download.
                File.WriteAllBytes(Path.Combine(rig.Server.UserDir, "big.bin"), new byte[3 << 20]);
                var seen = new System.Collections.Generic.List<string>();
                Engine.ProgressHandler record = p => seen.Add(p.CurrentPhase + " " + p.TotalBytes);
                string output;
                AccessGuard.Report guard;
                AccessGuard.RunGuardedSync(false, false, record, out output, out guard);
                // At least one Downloading report carries a total of 0, and at least one report
                // ends with the full 3,145,728.
                Assert.Contains("Downloading 0", seen);
                Assert.Contains(seen, s => s.EndsWith(" " + (3 << 20)));

                // A sync that only sends files says Uploading, never Downloading.
                File.WriteAllBytes(Path.Combine(rig.Local, "up.bin"), new byte[1 << 20]);
                // The list is cleared so the second run is judged on its own reports.
                seen.Clear();
                AccessGuard.RunGuardedSync(false, false, record, out output, out guard);
                Assert.Contains(seen, s => s.StartsWith("Uploading"));
                Assert.DoesNotContain(seen, s => s.StartsWith("Downloading"));
            }
        }

        [Fact]
        public void ARefusedPasswordShowsSignInFailed()
        {
            using (var rig = new SyncRig(3600, "a.txt"))
            {
                bool ok;
                // The wrong password is obscured the same way as the real one, so only the
                // server's refusal sets it apart.
                Settings.PassObscured = Engine.ObscurePassword("not-the-password", out ok);
                TrayContext tray = rig.StartTray();
                try
                {
                    tray.SyncNowPublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.SignInFailed, 60));
                    Assert.Equal("Sign-in needed", tray.Snapshot().Headline);
                    Assert.Contains(Toast.Recorded, t => t.Contains("Sign-in failed"));
                }
                finally { SyncRig.Quit(tray); }
            }
        }

        // What each run of the real engine comes to, read from its output (as StartSync runs it).
        [Fact]
        public void OutcomesAreReadFromTheEnginesOutput()
        {
            using (var rig = new SyncRig(3600, "a.txt", "b.txt", "c.txt", "d.txt"))
            {
                File.WriteAllText(Path.Combine(rig.Local, "a.txt"), "changed on this PC");
                File.WriteAllText(Path.Combine(rig.Server.UserDir, "a.txt"), "changed on the drive, too");
                // Both sides changed a.txt since the last run, so the engine keeps both copies and
                // the drive gains a.txt.conflict1.
                Assert.Equal(SyncOutcome.SuccessWithConflicts, rig.Sync(false));
                Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "a.txt.conflict1")));

                File.Delete(Path.Combine(rig.Local, "b.txt"));
                File.Delete(Path.Combine(rig.Local, "c.txt"));
                File.Delete(Path.Combine(rig.Local, "d.txt"));
                // Three deletions out of four hit the same limit as in the tray test, and b.txt
                // stays on the drive.
                Assert.Equal(SyncOutcome.TooManyDeletes, rig.Sync(false));
                Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "b.txt")));

                foreach (string f in Directory.GetFiles(AppPaths.BisyncWorkDir, "*.lst*")) File.Delete(f);
                Assert.Equal(SyncOutcome.NeedsResync, rig.Sync(false));
                // The rebuild takes the drive's copy.
                Assert.Equal(SyncOutcome.Success, rig.Sync(true));
                // b.txt was deleted only on this PC, so the rebuild brings it back from the drive
                // instead of removing it there.
                Assert.True(File.Exists(Path.Combine(rig.Local, "b.txt")));

                rig.Server.Dispose();
                // With the server stopped, the run reads as Offline.
                Assert.Equal(SyncOutcome.Offline, rig.Sync(false));
            }
        }

        [Fact]
        public void AnEmptyDriveAndFolderAreRebuiltRatherThanRetriedForEver()
        {
            // No files are given, so the rig skips its first rebuild and both sides start empty.
            using (var rig = new SyncRig(3600))
            {
                Assert.Equal(SyncOutcome.Success, rig.Sync(true));
                // The engine will not go on from an empty listing, even with --resilient.
                Assert.Equal(SyncOutcome.NeedsResync, rig.Sync(false));
                // Once a file exists, the rebuild leaves a listing that the next ordinary sync can
                // carry on from.
                rig.Here("first.txt");
                Assert.Equal(SyncOutcome.Success, rig.Sync(true));
                Assert.Equal(SyncOutcome.Success, rig.Sync(false));
                Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "first.txt")));
            }
        }

        [Fact]
        public void EveryEngineRunIsLoggedWithoutThePassword()
        {
            using (var rig = new SyncRig(3600))
            {
                bool ok;
                // ObscurePassword runs the engine itself, and that run is logged with its argument
                // shown as <redacted>.
                string obscured = Engine.ObscurePassword("Sesame-1234", out ok);
                Assert.True(ok);
                string output;
                // An ordinary run is logged as a timestamped header line that holds the full
                // command.
                Assert.Equal(0, Engine.Run("lsd teltalor: --max-depth 1", 60000, out output));

                string log = File.ReadAllText(AppPaths.SyncLogFile);
                Assert.Matches(@"--- \d{4}-\d\d-\d\d \d\d:\d\d:\d\d  rclone obscure -- <redacted>", log);
                Assert.Contains("  rclone lsd teltalor: --max-depth 1", log);
                Assert.DoesNotContain("Sesame-1234", log);
                Assert.DoesNotContain(obscured, log);
            }
        }

        [Fact]
        public void TheLogIsScrubbedOfPasswordsAndTrimmedWhenHuge()
        {
            using (var rig = new SyncRig(3600))
            {
                // Four lines: a header, a line holding only the password, a line holding both the
                // obscured form and the password, and another header.
                File.WriteAllLines(AppPaths.SyncLogFile, new[]
                {
                    "--- 2024-01-02 03:04:05  rclone reveal -- <redacted>",
                    "Sesame-1234",
                    "2024-01-02 03:04:06 pass=Ab3dEf6hIj and Sesame-1234 and abc",
                    "--- 2024-01-02 03:04:07  rclone lsd teltalor:",
                });
                Assert.Equal(2, Engine.ScrubPasswordsFromLog("Sesame-1234", "Ab3dEf6hIj"));
                // The line that held only the password is dropped, both values are replaced by
                // <redacted> in the mixed line, and the headers stay as they were.
                Assert.Equal(new[]
                {
                    "--- 2024-01-02 03:04:05  rclone reveal -- <redacted>",
                    "2024-01-02 03:04:06 pass=<redacted> and <redacted> and abc",
                    "--- 2024-01-02 03:04:07  rclone lsd teltalor:",
                }, File.ReadAllLines(AppPaths.SyncLogFile));
                // abc does appear in the log, yet the count is 0, so values this short are not
                // scrubbed.
                Assert.Equal(0, Engine.ScrubPasswordsFromLog("abc", "short"));

                // Over 4 MB: the next run keeps the last 2000 lines, then logs itself.
                string line = new string('x', 100);
                File.WriteAllLines(AppPaths.SyncLogFile, Enumerable.Range(0, 45000).Select(i => i + " " + line));
                string output;
                Engine.Run("version", 60000, out output);
                string[] lines = File.ReadAllLines(AppPaths.SyncLogFile);
                Assert.StartsWith("43000 ", lines[0]);
                Assert.StartsWith("44999 ", lines[1999]);
                Assert.StartsWith("--- ", lines[2000]);
            }
        }
    }

    /// <summary>A signed-in PC for the tests above: the stand-in drive, the program's data and
    /// Teltalor folders in a temp folder, the engine beside the tests, the given files on both
    /// sides with the sync records built, and a check every checkSeconds.</summary>
    internal sealed class SyncRig : IDisposable
    {
        /// <summary>
        /// Each rig has its own test server and a fresh temp folder, so tests share no drive or
        /// local contents.
        /// </summary>
        public readonly TestServer Server = new TestServer();
        public readonly string Top = Path.Combine(Path.GetTempPath(), "teltalor-sync-" + Guid.NewGuid().ToString("N"));
        public readonly string Local;
        /// <summary>
        /// These are the earlier values of the two variables, which Dispose puts back.
        /// </summary>
        private readonly string _appWas = Environment.GetEnvironmentVariable("TELTALOR_TEST_APP_DIR");
        private readonly string _dataWas = Environment.GetEnvironmentVariable("TELTALOR_TEST_DATA_DIR");

        public SyncRig(int checkSeconds, params string[] files)
        {
            Local = Path.Combine(Top, "Teltalor");
            Directory.CreateDirectory(Local);
            // The app folder is the test output folder, where the engine sits beside the tests.
            // The data folder goes under Top, and the AppPaths and Settings calls below come after
            // both are set.
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", Path.Combine(Top, "data"));
            AppPaths.EnsureDirectories();
            File.WriteAllLines(AppPaths.SettingsFile, new[]
            {
                "server_url=" + Server.ServerUrl, "user=" + Server.User, "sync_folder=" + Local,
                "initialised=1", "check_seconds=" + checkSeconds, "sounds_enabled=0", "auto_update_enabled=0",
            });
            Settings.Load();
            bool ok;
            // The server's password is obscured by the engine and then saved with the rest of the
            // settings.
            Settings.PassObscured = Engine.ObscurePassword(Server.Password, out ok);
            Settings.Save();
            // Static state left by earlier tests is cleared, and toasts are recorded instead of
            // shown.
            ChangeCheck.Reset();
            Activity.ResetForTests();
            FirstDownload.ResetForTests();
            Engine.WriteFiltersFile();
            Toast.NeverShow = true;
            Toast.Recorded.Clear();
            // Each file goes to both sides. When there are any, the rebuild that creates the sync
            // records must succeed, or the test stops here.
            foreach (string f in files) { OnDrive(f); Here(f); }
            if (files.Length > 0) Assert.Equal(SyncOutcome.Success, Sync(true));
        }

        public void OnDrive(string rel) { Write(Path.Combine(Server.UserDir, rel)); }
        public void Here(string rel) { Write(Path.Combine(Local, rel)); }

        /// <summary>
        /// The same text and the same fixed write time go to each side, so the two copies of a path
        /// match in size and time.
        /// </summary>
        private static void Write(string full)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, "some words in " + Path.GetFileName(full));
            File.SetLastWriteTimeUtc(full, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        }

        /// <summary>One sync as the tray's worker runs it.</summary>
        public SyncOutcome Sync(bool resync)
        {
            string output;
            AccessGuard.Report guard;
            return AccessGuard.RunGuardedSync(resync, false, null, out output, out guard);
        }

        public TrayContext StartTray()
        {
            return new TrayContext();
        }

        /// <summary>Runs the tray's message loop until done() or the time is up.</summary>
        public bool PumpUntil(Func<bool> done, int seconds)
        {
            // DoEvents runs the tray's timers and posted work on this thread, with a check every
            // 50 ms. After the time is up, done() is asked once more, so a state reached at the
            // deadline still counts.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(50);
            }
            return done();
        }

        /// <summary>Quit as the menu does, without its question; syncs stay held, so a start-up
        /// timer that has not fired yet cannot start one later.</summary>
        public static void Quit(TrayContext tray)
        {
            // QuitApp and _holdSyncs are private, so both are reached by reflection; the hold is
            // set after quitting.
            typeof(TrayContext).GetMethod("QuitApp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null);
            typeof(TrayContext).GetField("_holdSyncs", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tray, true);
        }

        public void Dispose()
        {
            // Watching stops and toasts are unmuted first. The earlier variables then come back,
            // and Settings.Load reads settings from wherever they now point.
            ChangeCheck.StopWatching();
            Toast.NeverShow = false;
            Server.Dispose();
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", _appWas);
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", _dataWas);
            Settings.Load();
            // Deletion errors are ignored, so a file still held open leaves the temp folder behind
            // instead of failing the test.
            try { Directory.Delete(Top, true); } catch (Exception) { }
        }
    }
}
