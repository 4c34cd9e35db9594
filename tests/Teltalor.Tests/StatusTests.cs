/*
 * Builds StatusFacts by hand, passes them to StatusBuilder.Build with a Host that records which
 * tray actions are called, and checks the resulting StatusView's words, colour, rows and links.
 * The syncing case first feeds engine log lines through SyncActivity and passes its Take() result
 * as the moving files. The problem case makes a real temp file so the builder can point at it on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Teltalor.Tests
{
    /// <summary>What the dashboard and the tray show, as StatusBuilder words it from the facts.</summary>
    public class StatusTests
    {
        [Fact]
        public void UpToDateShowsRecentActivityAndItsLinksCallTheTray()
        {
            var host = new Host();
            var f = new StatusFacts { State = TrayState.UpToDate, User = "demo", LastDriveReadUtc = DateTime.UtcNow };
            // Five items: the first is a downloaded group of 5 files named "Invoices", and the
            // other four are single uploads.
            for (int i = 0; i < 5; i++)
                f.Recent.Add(new ActivityItem { WhenLocal = DateTime.Now, Down = i == 0, Name = i == 0 ? "Invoices" : "f" + i + ".txt", Folder = "", Count = i == 0 ? 5 : 1 });

            StatusView v = StatusBuilder.Build(f, host);

            Assert.Equal("Up to date", v.Headline);
            Assert.StartsWith("Checked just now", v.Subline);
            // The window's colour is the tray badge's colour for the same state.
            Assert.Equal(TrayIcons.ColourFor(v.Glyph), v.Colour);
            Assert.Equal("Recent activity", v.CardTitle);
            Assert.True(v.CardViewAll);
            // Only 4 of the 5 items are shown, with "view all" offered for the rest.
            Assert.Equal(4, v.Rows.Count);
            Assert.Equal("Invoices (5 files)", v.Rows[0].Text);
            // Down true reads "from the drive", false reads "to the drive".
            Assert.StartsWith("from the drive · ", v.Rows[0].Meta);
            Assert.StartsWith("to the drive · ", v.Rows[1].Meta);
            Assert.Equal(new[] { "Get a shareable link", "Sync now", "Quick tips", "Settings", "My account", "View sync log" },
                         v.Links.Select(l => l.Text).ToArray());
            // A link's Click calls the matching host method, here SyncNowPublic only.
            v.Links.First(l => l.Text == "Sync now").Click();
            Assert.Equal(new[] { "SyncNow" }, host.Called.ToArray());
            Assert.Equal("Signed in as demo", v.SignedIn);
        }

        [Fact]
        public void SyncingCountsTheFilesTheEngineSaysItIsMoving()
        {
            var act = new SyncActivity("/home/demo/Teltalor");
            foreach (string n in new[] { "a.txt", "b.txt", "c.txt" })
                act.Feed("INFO  : - Path2    Queue copy to Path1       - /home/demo/Teltalor/Invoices/" + n);
            act.Feed("INFO  : - Path2    Do queued copies to                - Path1");
            act.Feed("INFO  : Invoices/a.txt: Copied (new)");
            // RunForDrive with a drive change just seen gives the "Spotted on the drive" subline.
            var f = new StatusFacts { State = TrayState.Syncing, Moving = act.Take(), RunForDrive = true, DriveChangeSeenUtc = DateTime.UtcNow };

            StatusView v = StatusBuilder.Build(f, new Host());

            Assert.Equal("Downloading 3 files", v.Headline);
            Assert.Equal("Spotted on the drive just now", v.Subline);
            // One of three copied: Percent is 33 (1 × 100 / 3), while Detail counts the file now
            // under way, 2 of 3.
            Assert.Equal("2 of 3", v.Detail);
            Assert.Equal(33, v.Percent);
            Assert.Equal("Coming in now", v.CardTitle);
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, v.Rows.Select(r => r.Text).ToArray());
            // The footer names the folder all three files share, Invoices.
            Assert.Equal("From Invoices · changed on another PC or the website", v.CardFooter);
            Assert.Contains(v.Links, l => l.Text == "Pause syncing");
        }

        [Fact]
        public void WaitingPausedOfflineAndSignInFailedSayWhatComesNext()
        {
            // Quiet time 30.5 s ahead. The regex accepts 30 or 31 seconds, since a little time
            // passes before Build reads the clock.
            var settling = new StatusFacts { State = TrayState.Waiting, Wait = WaitKind.Settling, QuietAtUtc = DateTime.UtcNow.AddSeconds(30.5) };
            settling.Pending.Add(new ChangeCheck.PendingChange { Name = "Reports", Count = 2, LastUtc = DateTime.UtcNow });
            StatusView v = StatusBuilder.Build(settling, new Host());
            Assert.Matches("^2 changes go up in (30|31) seconds$", v.Headline);
            Assert.Equal("Waiting to go up", v.CardTitle);
            Assert.Equal("still changing", v.Rows[0].Meta);
            Assert.Equal("Send them now", v.Links[0].Text);

            var host = new Host();
            v = StatusBuilder.Build(new StatusFacts { State = TrayState.Paused }, host);
            Assert.Equal("Paused", v.Headline);
            v.Links.First(l => l.Text == "Resume syncing").Click();
            // "Resume syncing" calls the same PausePublic that pausing uses.
            Assert.Equal(new[] { "Pause" }, host.Called.ToArray());

            v = StatusBuilder.Build(new StatusFacts { State = TrayState.Offline }, new Host());
            Assert.Equal("Offline", v.Headline);
            Assert.Equal("Try again now", v.Links[0].Text);
            // Offline borrows the Waiting glyph's colour, while sign-in failure below uses the
            // Problem colour.
            Assert.Equal(TrayIcons.ColourFor(GlyphKind.Waiting), v.Colour);

            v = StatusBuilder.Build(new StatusFacts { State = TrayState.SignInFailed }, new Host());
            Assert.Equal("Sign-in needed", v.Headline);
            Assert.Equal(TrayIcons.ColourFor(GlyphKind.Problem), v.Colour);
        }

        [Fact]
        public void ProblemCardsOfferTheRightButtons()
        {
            // A full disk: make room first.
            StatusView v = StatusBuilder.Build(new StatusFacts { State = TrayState.Problem, ProblemKind = ProblemKind.NoRoom, RoomFree = 0 }, new Host());
            Assert.True(v.ProblemCard);
            Assert.Equal("This PC is nearly full", v.Headline);
            // For a full disk, the first button chooses folders and the second retries, and the My
            // account link is left out.
            Assert.True(v.FirstIsChoose && v.SecondIsRetry);
            Assert.DoesNotContain(v.Links, l => l.Text == "My account");

            // Too many deletes: nothing goes until the person says so.
            v = StatusBuilder.Build(new StatusFacts { State = TrayState.Problem, PendingForce = true }, new Host());
            Assert.Equal("Paused for safety", v.Headline);
            Assert.Equal("Carry out the deletions", v.RetryText);
            Assert.True(v.SecondIsLog);

            // Named files: the first is shown, and can be shown in the folder when it is here.
            string folder = Path.Combine(Path.GetTempPath(), "teltalor-status-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Work"));
            try
            {
                File.WriteAllText(Path.Combine(folder, "Work", "big.iso"), "");
                v = StatusBuilder.Build(new StatusFacts
                {
                    State = TrayState.Problem, ProblemKind = ProblemKind.TooLarge, SyncFolder = folder,
                    ProblemFiles = new[] { "Work/big.iso", "other.bin" }, ProblemText = "Too big"
                }, new Host());
                Assert.Equal("2 files could not be synced", v.Headline);
                Assert.Equal("big.iso", v.ProblemName);
                // Where the first file sits, plus a count of the other named files.
                Assert.Equal("Work · and 1 more", v.ProblemWhere);
                Assert.Equal(Path.Combine(folder, "Work", "big.iso"), v.ProblemPath);
                // ProblemText is kept and followed by a sentence chosen for TooLarge.
                Assert.Equal("Too big. A file this big cannot go up as it is. Nothing has been lost.", v.ProblemWhy);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>The tray's side of the window: remembers which of its actions were asked for.</summary>
        private sealed class Host : IStatusHost
        {
            /// <summary>
            /// Method names in the order they were called.
            /// </summary>
            public readonly List<string> Called = new List<string>();
            public StatusView Snapshot() { return null; }
            public void AccountPublic() { Called.Add("Account"); }
            public void ChooseFoldersPublic() { Called.Add("ChooseFolders"); }
            public void HelpPublic() { Called.Add("Help"); }
            public void OpenFolderPublic() { Called.Add("OpenFolder"); }
            public void OpenWebsitePublic() { Called.Add("OpenWebsite"); }
            public void PausePublic() { Called.Add("Pause"); }
            public void QuickTipsPublic() { Called.Add("QuickTips"); }
            public void SettingsPublic() { Called.Add("Settings"); }
            public void ShareOnlinePublic() { Called.Add("ShareOnline"); }
            public void ShowFilePublic(string fullPath) { Called.Add("ShowFile"); }
            public void SyncNowPublic() { Called.Add("SyncNow"); }
            public void ViewActivityPublic() { Called.Add("ViewActivity"); }
            public void ViewLogPublic() { Called.Add("ViewLog"); }
        }
    }
}
