/*
 * Drives the FolderPicker window as the tray opens it, with dialog answers replaced by override
 * delegates. Unticking a folder saves it as excluded, deletes the local copy, keeps the server's
 * copy and writes a filter rule, and ticking it again brings the files back on the next sync. The
 * second test leaves no free room beyond the comfort margin so ticking is refused, then checks
 * FitPlan's starting ticks directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Teltalor.Tests
{
    // Choose folders as the tray opens it: the folder list read from the stand-in, the room on
    // this PC, and an unticked folder taken off this PC.
    public class FolderPickerTests
    {
        [Fact]
        public void AnUntickedFolderIsTakenOffThisPcAndKeptOnlineOnly()
        {
            using (var rig = new SyncRig(3600, "Docs/a.txt", "Photos/b.jpg"))
            {
                // Collects every value the picker passes to its last constructor argument.
                var held = new List<bool>();
                // Every question the picker asks is answered yes, so no dialog waits for input.
                FolderPicker.AskOverride = text => true;
                // Fetching first lets the picker's own request for the folder list return quickly.
                DriveFolders.Fetch();   // the tray has asked the drive before, so the next answer is quick
                try
                {
                    using (var picker = new FolderPicker(false, null, () => false, false, held.Add))
                    {
                        picker.Show();
                        // PumpUntil processes window messages until the tick can be set, which
                        // needs the folder list loaded, with a limit of 30.
                        Assert.True(rig.PumpUntil(() => picker.SetTickForTests("Docs", false), 30));
                        // With Docs unticked only Photos/b.jpg is left, hence one file.
                        Assert.StartsWith("This PC will hold 1 file", picker.TotalsForTests());
                        picker.SaveForTests();

                        Assert.True(picker.Changed);
                        Assert.Equal(new[] { "Docs" }, Settings.ExcludedFolders);
                        // The callback was called twice, first with true and then with false.
                        Assert.Equal(new[] { true, false }, held);
                        Assert.False(Directory.Exists(Path.Combine(rig.Local, "Docs")));
                        Assert.True(File.Exists(Path.Combine(rig.Local, "Photos", "b.jpg")));
                        Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "Docs", "a.txt")));
                        Assert.Contains("- /Docs/**", File.ReadAllText(AppPaths.FiltersFile));
                        // The next sync uses the picker's Rebuild flag, as the tray would after
                        // saving.
                        Assert.Equal(SyncOutcome.Success, rig.Sync(picker.Rebuild));
                    }

                    // Ticked again: it comes back with the next sync.
                    using (var picker = new FolderPicker(false, null, () => false, false, held.Add))
                    {
                        picker.Show();
                        Assert.True(rig.PumpUntil(() => picker.SetTickForTests("Docs", true), 30));
                        picker.SaveForTests();
                        Assert.Empty(Settings.ExcludedFolders);
                        Assert.Equal(SyncOutcome.Success, rig.Sync(picker.Rebuild));
                        Assert.True(File.Exists(Path.Combine(rig.Local, "Docs", "a.txt")));
                    }
                }
                finally { FolderPicker.AskOverride = null; }
            }
        }

        [Fact]
        public void TickingMoreThanTheDiskHoldsIsRefused()
        {
            using (var rig = new SyncRig(3600, "Docs/a.txt"))
            {
                Settings.ExcludedFolders = new[] { "Docs" };
                // Docs starts excluded and absent from this PC, so ticking it would need to
                // download it.
                Directory.Delete(Path.Combine(rig.Local, "Docs"), true);
                string told = null;
                FolderPicker.TellOverride = text => told = text;
                // Free space exactly at Room.Comfort() leaves no room above the margin.
                Room.FreeOverride = () => Room.Comfort();
                try
                {
                    using (var picker = new FolderPicker(false, null, () => false, false, null))
                    {
                        picker.Show();
                        Assert.True(rig.PumpUntil(() => picker.SetTickForTests("Docs", true), 30));
                        // The totals line shows the shortage before saving is tried.
                        Assert.True(rig.PumpUntil(() => picker.TotalsForTests().Contains("Not enough room on"), 30));
                        picker.SaveForTests();
                        Assert.StartsWith("There is not room on this PC", told);
                        Assert.False(picker.Changed);
                        // Saving was refused: the user was told, Changed stays false and Docs
                        // stays excluded.
                        Assert.Equal(new[] { "Docs" }, Settings.ExcludedFolders);
                    }
                }
                finally { FolderPicker.TellOverride = null; Room.FreeOverride = null; }
            }

            // At set-up the biggest folders start unticked until the rest fits; unknown sizes stay.
            Assert.Equal(new[] { false, true, true, true },
                FolderPicker.FitPlan(new List<long> { 50, 30, 20, -1 }, 5, 100, 10));
            // In the first case only the 50 starts unticked and the unknown size (-1) stays
            // ticked; lowering the third argument from 100 to 60 unticks 30 as well, leaving only
            // 20 ticked.
            Assert.Equal(new[] { false, false, true },
                FolderPicker.FitPlan(new List<long> { 50, 30, 20 }, 5, 60, 10));
        }
    }
}
