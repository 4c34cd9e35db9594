using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Teltalor.Tests
{
    // The change check before each scheduled sync, against the stand-in's change list, called the
    // way the tray's sync worker calls it.
    public class ChangeCheckTests
    {
        [Fact]
        public void AScheduledSyncRunsWaitsOrIsSkippedAsTheDriveAndThisPcSay()
        {
            using (var rig = new SyncRig(3600, "Docs/a.txt", "Music/m.txt"))
            {
                Settings.ExcludedFolders = new[] { "Music" };   // for the check only
                ChangeCheck.Watch(rig.Local);
                SyncOnce(rig);
                Assert.Equal(CheckDecision.Skip, Check());

                // The regular full sync, then back to the last sync's time.
                ChangeCheck.AgeLastSyncForTests(TimeSpan.FromHours(Settings.FullSyncHours));
                Assert.Equal(CheckDecision.Sync, Check());
                ChangeCheck.AgeLastSyncForTests(TimeSpan.FromHours(-Settings.FullSyncHours));

                rig.OnDrive("Music/n.txt");   // a folder kept online only
                Assert.Equal(CheckDecision.Skip, Check());
                rig.OnDrive("Docs/b.txt");
                Assert.Equal(CheckDecision.Sync, Check());

                // An edit here waits for quiet first.
                rig.Here("Docs/here.txt");
                DateTime until = DateTime.UtcNow.AddSeconds(10);
                while (!ChangeCheck.ChangedWithinSeconds(30) && DateTime.UtcNow < until) Thread.Sleep(100);
                Assert.Equal(CheckDecision.Wait, Check());
                Assert.Equal(WaitKind.Settling, ChangeCheck.LastWait);
                ChangeCheck.AgeLocalChangesForTests(TimeSpan.FromSeconds(ChangeCheck.QuietSeconds));
                Assert.Equal(CheckDecision.Sync, Check());
                SyncOnce(rig);
                Assert.True(File.Exists(Path.Combine(rig.Server.UserDir, "Docs", "here.txt")));

                // Lost watcher events: the next check syncs and the watcher starts again.
                ChangeCheck.SimulateWatcherErrorForTests();
                Assert.Equal(CheckDecision.Sync, Check());
                Assert.False(ChangeCheck.WatcherBroken);

                // An edit here while a drive-driven sync runs still gets a sync of its own, even
                // when that sync moved nothing.
                SyncOnce(rig);
                rig.OnDrive("Docs/c.txt");
                CheckDecision d;
                ChangeCheck.SyncStarting(ChangeCheck.BeforeSync(true, out d));
                Assert.Equal(CheckDecision.Sync, d);
                rig.Here("Docs/during.txt");
                until = DateTime.UtcNow.AddSeconds(10);
                while (!ChangeCheck.Pending && DateTime.UtcNow < until) Thread.Sleep(100);
                ChangeCheck.SyncEnded(true, false);
                Assert.True(ChangeCheck.Pending);
            }
        }

        [Fact]
        public void TheDrivesAnswerIsReadAndAMissingChangeListTurnsTheCheckOff()
        {
            ChangeCheck.Answer a = ChangeCheck.ParseAnswer("{\"cursor\":5,\"full\":false,\"tops\":[\"Docs\",7]}");
            Assert.True(a.V2 && !a.Full);
            Assert.Equal(new List<string> { "Docs", "*" }, a.Tops);
            Assert.True(ChangeCheck.ParseAnswer("{\"cursor\":5,\"full\":false}").Full);
            Assert.Null(ChangeCheck.ParseAnswer("{\"cursor\":-1,\"tops\":[]}"));
            string stamp = new string('a', 40);
            Assert.Equal(stamp, ChangeCheck.ParseAnswer("{\"stamp\":\"" + stamp + "\"}").Stamp);

            Assert.False(ChangeCheck.Relevant(new List<string> { "Photos/2020" }, new[] { "Photos" }));
            Assert.True(ChangeCheck.Relevant(new List<string> { "Photos2" }, new[] { "Photos" }));
            Assert.True(ChangeCheck.Relevant(new List<string> { "*" }, new[] { "Photos" }));

            using (var rig = new SyncRig(3600))
            {
                ChangeCheck.UrlOverride = rig.Server.BaseUrl + "/no-change-list/";
                try
                {
                    Assert.Equal(CheckDecision.Sync, Check());
                    Assert.False(ChangeCheck.Active);   // the tray falls back to the interval
                }
                finally { ChangeCheck.UrlOverride = null; ChangeCheck.Reset(); }
            }
        }

        private static CheckDecision Check()
        {
            CheckDecision d;
            ChangeCheck.BeforeSync(true, out d);
            return d;
        }

        // A sync as the tray's worker runs it, between the check and its end.
        private static void SyncOnce(SyncRig rig)
        {
            CheckDecision d;
            ChangeCheck.SyncStarting(ChangeCheck.BeforeSync(false, out d));
            SyncOutcome outcome = rig.Sync(false);
            ChangeCheck.SyncEnded(outcome == SyncOutcome.Success, false);
            Assert.Equal(SyncOutcome.Success, outcome);
        }
    }
}
