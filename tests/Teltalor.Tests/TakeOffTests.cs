/*
 * Checks TakeOff on folders excluded from sync. The tidy removes files the drive is shown to hold
 * and moves the rest into a set-aside folder. When the drive cannot be reached, Prepare returns an
 * error and leaves every file in place. TELTALOR_TEST_ASIDE_DIR puts the set-aside folder inside
 * the rig's temp folder and is cleared in the finally. The last lines pin the junk-name rule and
 * the listing comparison.
 */
using System;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    // Taking a folder kept online only off this PC, as the tray's background tidy runs it:
    // every file proven on the drive first, anything unproven set aside, never deleted.
    public class TakeOffTests
    {
        [Fact]
        public void TheTidyRemovesProvenFilesAndSetsAsideTheRest()
        {
            using (var rig = new SyncRig(3600, "Music/song.mp3", "Music/live/b.mp3", "top.txt"))
            {
                string aside = Path.Combine(rig.Top, "aside");
                Environment.SetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR", aside);
                try
                {
                    // Excluding Music and rewriting the filters file makes Music an excluded
                    // folder whose files are still on this PC.
                    Settings.ExcludedFolders = new[] { "Music" };
                    Engine.WriteFiltersFile();
                    // Three local-only states: b.mp3 now differs from the drive, new.txt exists
                    // only here, and empty.txt exists only here and has no bytes.
                    File.WriteAllText(Path.Combine(rig.Local, "Music", "live", "b.mp3"), "changed on this PC only");
                    rig.Here("Music/new.txt");
                    File.WriteAllText(Path.Combine(rig.Local, "Music", "empty.txt"), "");
                    Assert.Equal(new[] { "Music" }, TakeOff.ExcludedStillHere());

                    // The callback always answers false, and no second argument is given.
                    TakeOff.Result r = TakeOff.TidyExcluded(() => false, null);

                    Assert.Equal(new[] { "Music" }, r.Folders);
                    // Two files are set aside, b.mp3 and new.txt. song.mp3 matches the drive and
                    // empty.txt is not counted, yet the whole Music folder is gone.
                    Assert.Equal(2, r.SetAside);
                    Assert.False(Directory.Exists(Path.Combine(rig.Local, "Music")));
                    Assert.True(File.Exists(Path.Combine(rig.Local, "top.txt")));
                    // The set-aside folder's name ends with a space and AsideWords. It keeps each
                    // path below the sync folder, so b.mp3 sits under Music/live with this PC's
                    // text.
                    string kept = Directory.GetDirectories(aside, "* " + TakeOff.AsideWords)[0];
                    Assert.Equal("changed on this PC only", File.ReadAllText(Path.Combine(kept, "Music", "live", "b.mp3")));
                    Assert.True(File.Exists(Path.Combine(kept, "Music", "new.txt")));
                    Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "Music", "song.mp3")));
                    Assert.Empty(TakeOff.ExcludedStillHere());
                }
                finally { Environment.SetEnvironmentVariable("TELTALOR_TEST_ASIDE_DIR", null); }
            }
        }

        [Fact]
        public void NothingIsRemovedWhenTheDriveCannotBeAsked()
        {
            using (var rig = new SyncRig(3600, "Music/song.mp3"))
            {
                rig.Here("Music/new.txt");
                // The server is stopped before Prepare, so nothing can be proven: Error is set and
                // both files stay.
                rig.Server.Dispose();
                TakeOff.Plan plan = TakeOff.Prepare(new[] { "Music" }, null);
                Assert.NotNull(plan.Error);
                Assert.True(File.Exists(Path.Combine(rig.Local, "Music", "song.mp3")));
                Assert.True(File.Exists(Path.Combine(rig.Local, "Music", "new.txt")));
            }

            // IsJunk matches a ~$ prefix and a .partial ending, but not a plain document name.
            Assert.True(TakeOff.IsJunk("~$report.docx") && TakeOff.IsJunk("x.partial") && !TakeOff.IsJunk("report.docx"));
            // SameListing needs an equal first field, and lets the second differ by 999,999,999
            // but not by 1,000,000,000.
            Assert.True(TakeOff.SameListing("5\t1000000000", "5\t1999999999"));
            Assert.False(TakeOff.SameListing("5\t1000000000", "5\t2000000000"));
            Assert.False(TakeOff.SameListing("5\t1000000000", "6\t1000000000"));
        }
    }
}
