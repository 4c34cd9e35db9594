/*
 * Checks, through a running tray, that a file arriving from the drive raises the "updated" notice
 * and the Done cue only while both switches are on, and that Sounds.Play keeps its switch and
 * per-cue gap. The first test runs the tray on its own STA thread, changes Settings between two
 * syncs and reads what Toast and Sounds recorded. SyncFromDrive drives each of those syncs by
 * pumping the tray's message loop until the file is in Activity and the tray is back to up to
 * date.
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
    /// <summary>The notices and sounds the tray gives, and their switches.</summary>
    public class NoticeTests
    {
        [Fact]
        public void ArrivalsGiveANoticeAndTheDoneSoundOnlyWhileSwitchedOn()
        {
            // The rig is disposed only after the UI thread has been joined, so the tray is quit
            // before the rig's folders go.
            using (var rig = new SyncRig(60, "a.txt"))
            {
                // An assertion thrown on the UI thread would not fail the test by itself, so the
                // first exception is kept here and checked after Join.
                Exception failed = null;
                var ui = new Thread(() =>
                {
                    TrayContext tray = null;
                    try
                    {
                        // Even with Silent set, the Heard checks below see the Done cue, so cues
                        // are still recorded.
                        Sounds.Silent = true;
                        tray = rig.StartTray();

                        Settings.NotifyFilesUpdated = false;
                        Settings.SoundsEnabled = false;
                        SyncFromDrive(tray, rig, "b.txt");
                        // With both switches off, b.txt must arrive with no "updated" notice text
                        // and no Done cue.
                        Assert.DoesNotContain(Toast.Recorded, t => t.Contains("updated from the drive"));
                        Assert.DoesNotContain(Sounds.Cue.Done, Sounds.Heard);

                        Settings.NotifyFilesUpdated = true;
                        Settings.SoundsEnabled = true;
                        SyncFromDrive(tray, rig, "c.txt");
                        Assert.Contains("Info: 1 file updated from the drive | c.txt, in your Teltalor folder.", Toast.Recorded);
                        Assert.Contains(Sounds.Cue.Done, Sounds.Heard);
                        Assert.Equal("Up to date", tray.Snapshot().Headline);
                    }
                    catch (Exception e) { failed = e; }
                    finally
                    {
                        // As Quit does, without its question.
                        if (tray != null) SyncRig.Quit(tray);
                        Sounds.Silent = false;
                    }
                });
                // The tray's WinForms context and DoEvents loop run on this single-threaded
                // apartment thread.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // A tray that hangs fails the test here after 180 s instead of blocking the run.
                Assert.True(ui.Join(180000));
                Assert.Null(failed);
            }
        }

        [Fact]
        public void SoundsKeepTheirSwitchAndGapAndNeverThrowWithoutASoundDevice()
        {
            bool was = Settings.SoundsEnabled;
            try
            {
                Sounds.ForgetGaps();
                Sounds.Heard.Clear();
                Settings.SoundsEnabled = false;
                Assert.False(Sounds.Play(Sounds.Cue.Pop));
                Assert.Empty(Sounds.Heard);

                // Played for real: this machine has no sound device, which must not matter.
                Settings.SoundsEnabled = true;
                Sounds.Play(Sounds.Cue.Problem);
                Assert.Equal(new[] { Sounds.Cue.Problem }, Sounds.Heard.ToArray());
                Assert.False(Sounds.Play(Sounds.Cue.Problem));   // within its 10-minute gap
                Assert.Single(Sounds.Heard);
            }
            finally
            {
                Settings.SoundsEnabled = was;
                Sounds.ForgetGaps();
            }
        }

        /// <summary>Puts a file on the drive, presses Sync now and runs the tray's loop until
        /// the file is in the activity history.</summary>
        private static void SyncFromDrive(TrayContext tray, SyncRig rig, string name)
        {
            rig.OnDrive(name);
            tray.SyncNowPublic();
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            // Waits for both the history entry and the UpToDate state, so the checks after each
            // call see a finished sync and not one still in progress.
            while (!Activity.Recent(1).Any(a => a.Name == name) || tray.Snapshot().State != TrayState.UpToDate)
            {
                // Past the 90 s deadline the failure message carries the tray's current headline.
                Assert.True(DateTime.UtcNow < until, "the sync did not finish: " + tray.Snapshot().Headline);
                // DoEvents lets the tray's timers and callbacks, which run on this same thread,
                // make progress while it waits.
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
