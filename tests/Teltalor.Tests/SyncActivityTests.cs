/*
 * Checks how SyncActivity turns the engine's output lines into the files downloaded and uploaded,
 * counts of deletions on each side, and a snapshot of the file now moving. The first test takes
 * these from a real guarded sync and passes the two lists to Activity.Record. The second feeds
 * lines by hand to show which ones count and which are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Teltalor.Tests
{
    /// <summary>The activity history as the engine's own output fills it.</summary>
    public class SyncActivityTests
    {
        [Fact]
        public void ASyncRecordsWhatCameDownAndWhatWentUp()
        {
            using (var rig = new SyncRig(60, "a.txt"))
            {
                rig.OnDrive("Invoices/march.pdf");
                rig.Here("notes.txt");
                string output;
                AccessGuard.Report guard;
                var activity = new SyncActivity(Settings.SyncFolder);
                // As the tray runs it: the engine feeds its observer only on runs that report progress.
                Engine.Observer = activity;
                try { Assert.Equal(SyncOutcome.Success, AccessGuard.RunGuardedSync(false, false, p => { }, out output, out guard)); }
                finally { Engine.Observer = null; }

                Assert.Equal(new[] { "Invoices/march.pdf" }, activity.Downloaded().ToArray());
                Assert.Equal(new[] { "notes.txt" }, activity.Uploaded().ToArray());
                // Each entry is split at the last slash into Name and Folder: Invoices/march.pdf
                // gives march.pdf in Invoices, and notes.txt gets an empty folder. The assertion
                // shows that Recent still returns what Record stored after ResetForTests, with
                // downloads listed before uploads.
                Activity.Record(activity.Downloaded(), activity.Uploaded());
                Activity.ResetForTests();
                List<ActivityItem> recent = Activity.Recent(4);
                Assert.Equal(new[] { "march.pdf|Invoices|True", "notes.txt||False" },
                             recent.Select(a => a.Name + "|" + a.Folder + "|" + a.Down).ToArray());
            }
        }

        [Fact]
        public void EngineLinesAreReadOnceWithTheirDirectionAndSide()
        {
            var a = new SyncActivity("/home/demo/Teltalor/");
            // Before any phase line, a file queued only one way counts that way.
            a.Feed("2026/12/13 13:22:32 INFO  : - \u001b[34mPath2\u001b[0m    \u001b[35m\u001b[32mQueue copy to\u001b[0m Path1\u001b[0m       - \u001b[36m/home/demo/Teltalor/Work/a.txt\u001b[0m");
            a.Feed("INFO  : Work/a.txt: Copied (new)");
            a.Feed("INFO  : Work/a.txt: Copied (new)");   // named twice, counted once
            // After this phase line, Copied lines count as uploads, and the {path2/} prefix on the
            // next line is dropped to give Work/b.txt.
            a.Feed("INFO  : - Path1    Do queued copies to                - Path2");
            a.Feed("INFO  : {path2/}Work/b.txt: Copied (replaced existing)");
            // A delete queued on Path1 counts toward DeletedHere, and one queued on Path2 counts
            // toward DeletedThere, whatever form its path takes.
            a.Feed("INFO  : - Path1    Queue delete                - /home/demo/Teltalor/old.txt");
            a.Feed("INFO  : - Path2    Queue delete                - teltalor{AbCdE}:/gone.txt");
            // The name and percent go into the snapshot. Down is false because the last phase line
            // was the upload one, and the ERROR line changes nothing.
            a.Feed("* Work/c.txt: 42% /10Mi, 1Mi/s, 9s");
            a.Feed("ERROR : not a line it knows");

            Assert.Equal(new[] { "Work/a.txt" }, a.Downloaded().ToArray());
            Assert.Equal(new[] { "Work/b.txt" }, a.Uploaded().ToArray());
            Assert.Equal(1, a.DeletedHere);
            Assert.Equal(1, a.DeletedThere);
            SyncActivity.Snapshot s = a.Take();
            Assert.False(s.Down);
            Assert.Equal("Work/c.txt", s.Current);
            Assert.Equal(42, s.CurrentPct);
        }
    }
}
