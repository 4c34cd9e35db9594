/*
 * Tests the disk-room rules: Room.Fits and GettingFull against the comfort margin, the allowance a
 * run gets once free space is under the stop floor, and whether a retry is worth trying. Two
 * end-to-end tests fake free space with Room.FreeOverride and put it back to null. One shows a
 * watched engine run stopped below the floor with its part files removed. The other shows the tray
 * showing a nearly-full problem until room returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    public class RoomTests
    {
        private const long MB = 1024L * 1024;

        [Fact]
        public void FitsLeavesComfortSpareAndGettingFullIsUnderComfort()
        {
            long comfort = Room.Comfort();
            Assert.True(comfort > Room.Stop());

            // Free space of -1 means unknown, and an unknown amount fits.
            Assert.True(Room.Fits(5 * MB, -1));   // unknown free space fits
            // Fits keeps comfort spare: with comfort + 100 free, 100 bytes fit and 101 do not.
            Assert.True(Room.Fits(100, comfort + 100));
            Assert.False(Room.Fits(101, comfort + 100));
            // The first copy's own rule gives the same answer: 101 bytes still to come.
            Assert.False(new FirstCopyView { FreeBytes = comfort + 100, TotalBytes = 201, DoneBytes = 100 }.Fits);

            Assert.False(Room.GettingFull(-1));
            // GettingFull is true only strictly below comfort, and false for unknown space.
            Assert.True(Room.GettingFull(comfort - 1));
            Assert.False(Room.GettingFull(comfort));
        }

        [Fact]
        public void RunUnderTheFloorMayTakeOnlyTheSlackOncePerSpellAndRetriesWaitForRoom()
        {
            long stop = Room.Stop();
            Room.RunEnded(-1, stop, stop);   // no spell below the floor left from another test

            // A run starting at half the floor may drop 50 MB but not 150 MB, so its allowance
            // lies between those two.
            long start = stop / 2;
            long mark = Room.RunStarting(start, stop);
            Assert.False(Room.ShouldStopEngine(start, start - 50 * MB, stop, mark));
            Assert.True(Room.ShouldStopEngine(start, start - 150 * MB, stop, mark));
            // The run ends 60 MB lower, still under the floor, so the same spell goes on.
            Room.RunEnded(start, start - 60 * MB, stop);

            // A retry still below the floor gets no fresh allowance.
            long again = Room.RunStarting(start - 60 * MB, stop);
            // A further 50 MB is now too much, since the 60 MB already used counts against the
            // same allowance.
            Assert.True(Room.ShouldStopEngine(start - 60 * MB, start - 110 * MB, stop, again));

            // A retry is worth trying only above the floor or when free space is unknown.
            Assert.False(Room.WorthTrying(stop, stop));
            Assert.True(Room.WorthTrying(stop + 100 * MB, stop));
            Assert.True(Room.WorthTrying(-1, stop));

            // Back above the floor, a watched run is stopped at the floor itself.
            Room.RunEnded(start, stop + 1, stop);
            long fresh = Room.RunStarting(stop + 10 * MB, stop);
            // Above the floor a run may go down to the floor exactly; one byte below it stops the
            // run.
            Assert.False(Room.ShouldStopEngine(stop + 10 * MB, stop, stop, fresh));
            Assert.True(Room.ShouldStopEngine(stop + 10 * MB, stop - 1, stop, fresh));
        }

        [Fact]
        public void EngineIsStoppedWhenTheDiskFallsUnderTheFloorAndItsPartFilesGo()
        {
            string root = Path.Combine(Path.GetTempPath(), "teltalor-room-" + Guid.NewGuid().ToString("N"));
            string app = Path.Combine(root, "app"), source = Path.Combine(root, "source");
            string folderWas = Settings.SyncFolder, modeWas = Settings.DavMode;
            Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", app);
            try
            {
                AppPaths.EnsureDirectories();
                Directory.CreateDirectory(app);
                Directory.CreateDirectory(source);
                // The engine path is a symlink to the system rclone binary.
                Process.Start("ln", "-s /usr/bin/rclone \"" + AppPaths.EngineExe + "\"").WaitForExit();
                // 2 MB at --bwlimit 64k takes about 32 s, which leaves time to stop the copy
                // partway.
                File.WriteAllBytes(Path.Combine(source, "big.bin"), new byte[2 * 1024 * 1024]);
                Settings.SyncFolder = Path.Combine(root, "Teltalor");
                Directory.CreateDirectory(Settings.SyncFolder);
                Settings.DavMode = "legacy";

                // Room enough at the start; from the first check on, one byte under the floor.
                long stop = Room.Stop();
                int reads = 0;
                // The first read sees 1024 MB over the floor, so the run starts; every later read
                // sees one byte under it.
                Room.FreeOverride = () => ++reads == 1 ? stop + 1024 * MB : stop - 1;

                string output;
                int code = Engine.RunWatched("copy " + Engine.Quote(source) + " " + Engine.Quote(Settings.SyncFolder) + " --bwlimit 64k",
                    120000, 0, out output, null, false);

                // The run returns StoppedForRoom, writes RoomStopLine into its output, is classed
                // as NoRoom, and leaves neither a .partial file nor the finished file.
                Assert.Equal(Engine.StoppedForRoom, code);
                Assert.Contains(Engine.RoomStopLine, output);
                Assert.Equal(SyncOutcome.NoRoom, Engine.ClassifyRun(code, output));
                Assert.Empty(Directory.GetFiles(Settings.SyncFolder, "*.partial"));
                Assert.False(File.Exists(Path.Combine(Settings.SyncFolder, "big.bin")));
            }
            finally
            {
                Room.FreeOverride = null;
                Settings.SyncFolder = folderWas;
                Settings.DavMode = modeWas;
                Environment.SetEnvironmentVariable("TELTALOR_TEST_DATA_DIR", null);
                Environment.SetEnvironmentVariable("TELTALOR_TEST_APP_DIR", null);
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        // The program's side of a stop for room: the tray's sync is stopped, a "nearly full" card
        // and notice, and Try again now syncs once there is room.
        [Fact]
        public void ASyncStoppedForRoomShowsNearlyFullUntilThereIsRoomAgain()
        {
            using (var rig = new SyncRig(3600, "a.txt"))
            {
                // Free space reads one byte under the floor once more than two files are in Many,
                // as long as full is set.
                for (int i = 0; i < 40; i++) rig.OnDrive("Many/f" + i + ".txt");
                string many = Path.Combine(rig.Local, "Many");
                bool full = true;
                // The disk fills up as the files arrive.
                Room.FreeOverride = () => full && Directory.Exists(many) && Directory.GetFiles(many).Length > 2
                    ? Room.Stop() - 1 : Room.Comfort() + 1024 * MB;
                TrayContext tray = rig.StartTray();
                try
                {
                    tray.SyncNowPublic();
                    // Pumps the tray for up to 90 s until the stopped sync shows as a problem.
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.Problem, 90));
                    Assert.Equal("Make room", tray.Snapshot().RetryText);
                    Assert.Contains(Toast.Recorded, t => t.Contains("This PC is nearly full"));
                    // The stop came partway through, so fewer than 40 files arrived and no part
                    // file was left behind.
                    Assert.True(Directory.GetFiles(many).Length < 40);
                    Assert.Empty(Directory.GetFiles(many, "*.partial"));

                    // With full cleared, free space reads comfort + 1024 MB, so the next Sync now
                    // brings all 40 files.
                    full = false;
                    tray.SyncNowPublic();
                    Assert.True(rig.PumpUntil(() => tray.Snapshot().State == TrayState.UpToDate, 90));
                    Assert.Equal(40, Directory.GetFiles(many).Length);
                }
                finally { Room.FreeOverride = null; SyncRig.Quit(tray); }
            }
        }
    }
}
