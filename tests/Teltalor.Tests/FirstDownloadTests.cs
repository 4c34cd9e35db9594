/*
 * Runs the first copy of the drive into an empty local folder through SyncRig. FirstDownload.Begin
 * marks a copy as pending, and Sync(true) carries it out folder by folder. It finishes by writing
 * the bisync listing files, clearing the pending flag and raising a just-finished flag. The second
 * test fakes free space through Room.FreeOverride so one folder fits and the next does not. It
 * then checks that the saved plan stops a later run early and that a run with room finishes
 * without copying the first folder again.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Teltalor.Tests
{
    // The first copy of the drive into an empty Teltalor folder, run as the tray's sync worker
    // runs a pending first copy (a rebuild), with the real engine against the stand-in.
    public class FirstDownloadTests
    {
        [Fact]
        public void AnEmptyFolderIsFilledFolderByFolderAndEndsWithTheRecordsBuilt()
        {
            using (var rig = new SyncRig(3600))
            {
                rig.OnDrive("top.txt");
                rig.OnDrive("Docs/a.txt");
                rig.OnDrive("Photos/2020/b.jpg");
                // Begin marks the first copy as pending, which Pending reports before any sync
                // runs.
                FirstDownload.Begin();
                Assert.True(FirstDownload.Pending());

                Assert.Equal(SyncOutcome.Success, rig.Sync(true));
                Assert.True(File.Exists(Path.Combine(rig.Local, "top.txt")));
                Assert.True(File.Exists(Path.Combine(rig.Local, "Photos", "2020", "b.jpg")));
                string log = File.ReadAllText(AppPaths.SyncLogFile);
                Assert.Contains("First download: copying Docs (", log);
                Assert.Contains("First download finished.", log);
                // The .lst files in BisyncWorkDir are the records the first copy builds, so later
                // runs can sync normally.
                Assert.NotEmpty(Directory.GetFiles(AppPaths.BisyncWorkDir, "*.lst"));
                Assert.False(FirstDownload.Pending());
                // TakeJustFinished reports true once the copy completes.
                Assert.True(FirstDownload.TakeJustFinished());
            }
        }

        [Fact]
        public void AFolderThatDoesNotFitStopsTheCopyAndALaterRunCarriesOnFromThere()
        {
            using (var rig = new SyncRig(3600))
            {
                rig.OnDrive("Docs/a.txt");
                Directory.CreateDirectory(Path.Combine(rig.Server.UserDir, "Photos"));
                // A 300000-byte file makes Photos far larger than the room allowed below.
                File.WriteAllBytes(Path.Combine(rig.Server.UserDir, "Photos", "big.bin"), new byte[300000]);
                FirstDownload.Begin();
                // Room for the small folder only.
                long free = Room.Comfort() + 1000;
                Room.FreeOverride = () => free;
                try
                {
                    Assert.Equal(SyncOutcome.NoRoom, rig.Sync(true));
                    FirstCopyView view = FirstDownload.Snapshot();
                    Assert.True(view.NoRoom);
                    Assert.Equal("Photos", view.NoRoomName);
                    Assert.True(File.Exists(Path.Combine(rig.Local, "Docs", "a.txt")));
                    Assert.False(Directory.Exists(Path.Combine(rig.Local, "Photos")));

                    // Still no room: stopped again from the saved plan, before the drive is listed.
                    int logged = File.ReadAllText(AppPaths.SyncLogFile).Length;
                    Assert.Equal(SyncOutcome.NoRoom, rig.Sync(true));
                    // Only log text written by this run is searched (from the earlier length
                    // onward), and it must not contain a drive listing.
                    Assert.DoesNotContain("rclone lsf", File.ReadAllText(AppPaths.SyncLogFile).Substring(logged));

                    // With 10 MiB above the comfort margin, Photos now fits.
                    free = Room.Comfort() + 10 * 1024 * 1024;
                    Assert.Equal(SyncOutcome.Success, rig.Sync(true));
                    Assert.True(File.Exists(Path.Combine(rig.Local, "Photos", "big.bin")));
                    string log = File.ReadAllText(AppPaths.SyncLogFile);
                    // Across the whole log "copying Docs (" appears once, so the last run resumed
                    // at Photos instead of copying Docs again.
                    Assert.Single(Regex.Matches(log, "copying Docs \\("));
                }
                finally { Room.FreeOverride = null; }
            }
        }
    }
}
