/*
 * Turns a snapshot of sync facts into the text, glyph, colour, progress and links of the tray
 * popup. Build sets the shared fields and picks a branch on TrayState. Each branch either fills
 * the lower card itself or hands the same StatusView to a card helper: first copy, transfer,
 * waiting, problem or recent activity. Each helper writes its own title, rows and footer. Links
 * are added in order, state-specific ones first and the common ones last. The first-copy "On this
 * PC" line is applied after the switch, so it replaces whatever the facts supplied in every state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Teltalor
{
    // Turns the facts into what the popup shows. Pure except for the handlers it hangs
    // on the buttons, which call back into the host's menu actions. No drawing here.
    internal static class StatusBuilder
    {
        // What is shown under the first copy's folder rows.
        public const string WebsiteLine = "Need a file sooner? Everything is already on the website.";

        /// <summary>
        /// Fills a new StatusView in one pass and returns it. The host's methods are only stored as
        /// link handlers and are never called here, so building a view has no side effects on the
        /// host. The links always end with Quick tips, Settings, My account where shown, and View
        /// sync log, after whatever the state added.
        /// </summary>
        public static StatusView Build(StatusFacts f, IStatusHost host)
        {
            var v = new StatusView();
            v.State = f.State;
            // An empty user name counts as not signed in. User is read with Length, so it is
            // expected to be non-null.
            v.SignedIn = f.User.Length > 0 ? "Signed in as " + f.User : "Not signed in";
            v.VersionLine = "Version 3.0.4"
                + (f.AutoUpdate ? " · updates itself" : "");
            v.OnThisPc = f.OnThisPc;

            // Takes whichever is later, the last drive read or the last answer. For example, a
            // drive read at 10:05 and an answer at 10:02 give "Checked" relative to 10:05.
            string lastChecked = Words.Ago(f.LastDriveReadUtc > f.AnswerUtc
                ? f.LastDriveReadUtc : f.AnswerUtc);
            string nextWhen = Words.In(f.NextTickUtc);

            // Each case sets glyph, colour, headline, subline, percent and detail, then fills the
            // card. Starting, and any state value not listed here, falls into default.
            switch (f.State)
            {
                case TrayState.UpToDate:
                    v.Glyph = GlyphKind.UpToDate;
                    v.Colour = Glyphs.Green;
                    v.Headline = "Up to date";
                    v.Subline = "Checked " + lastChecked + " · next check " + nextWhen;
                    v.Percent = 100;
                    v.Detail = "Everything on this PC matches the drive.";
                    // RecentCard writes only the card title, rows, view-all flag and footer.
                    // Replacing Detail afterwards in the getting-full case therefore leaves the
                    // card intact.
                    RecentCard(v, f);
                    // Near the limit is a heads-up, not an emergency. Green stays green.
                    if (GettingFull(f))
                    {
                        v.Detail = "This PC is getting full: " + FreeWords(f) + ".";
                        // Added before the two usual links, so "Make room" comes first when the
                        // disk is getting full.
                        v.Links.Add(new StatusLink("Make room", host.ChooseFoldersPublic));
                    }
                    v.Links.Add(new StatusLink("Get a shareable link", host.ShareOnlinePublic));
                    v.Links.Add(new StatusLink("Sync now", host.SyncNowPublic));
                    break;

                case TrayState.Syncing:
                    v.Glyph = GlyphKind.Syncing;
                    v.Colour = Glyphs.Blue;
                    // The first copy takes over the Syncing card only while it is Active.
                    // Otherwise the ordinary transfer card is shown.
                    if (f.FirstCopy != null && f.FirstCopy.Active)
                    {
                        FirstCopyCard(v, f);
                        v.Links.Add(new StatusLink("Open the website", host.OpenWebsitePublic));
                        v.Links.Add(new StatusLink("Pause syncing", host.PausePublic));
                    }
                    else
                    {
                        SyncingCard(v, f);
                        v.Links.Add(new StatusLink("Get a shareable link", host.ShareOnlinePublic));
                        v.Links.Add(new StatusLink("Pause syncing", host.PausePublic));
                    }
                    break;

                case TrayState.Waiting:
                    v.Glyph = GlyphKind.Waiting;
                    v.Colour = Glyphs.Amber;
                    WaitingCard(v, f, lastChecked);
                    // Only the label changes with the wait kind. Both labels run SyncNowPublic, so
                    // "Send them now" skips the settling wait through the same action.
                    v.Links.Add(new StatusLink(
                        f.Wait == WaitKind.Settling ? "Send them now" : "Sync now", host.SyncNowPublic));
                    v.Links.Add(new StatusLink("Get a shareable link", host.ShareOnlinePublic));
                    break;

                case TrayState.Problem:
                    v.Glyph = GlyphKind.Problem;
                    v.Colour = Glyphs.Red;
                    // Only the help link is added here. The card's own buttons are described by
                    // the RetryText and Second* fields that ProblemCard sets.
                    ProblemCard(v, f, lastChecked);
                    v.Links.Add(new StatusLink("Get help with this", host.HelpPublic));
                    break;

                case TrayState.Paused:
                    v.Glyph = GlyphKind.Paused;
                    v.Colour = Glyphs.Amber;
                    v.Headline = "Paused";
                    v.Subline = "Nothing syncs until you resume";
                    v.Percent = 0;
                    v.Detail = "Changes on this PC and on the drive wait until then.";
                    RecentCard(v, f);
                    // Resuming uses the same PausePublic handler that "Pause syncing" uses in the
                    // Syncing state.
                    v.Links.Add(new StatusLink("Resume syncing", host.PausePublic));
                    break;

                case TrayState.Offline:
                    // Offline reuses the Waiting glyph and amber colour and adds its own headline.
                    v.Glyph = GlyphKind.Waiting;
                    v.Colour = Glyphs.Amber;
                    v.Headline = "Offline";
                    v.Subline = "The drive could not be reached · trying again " + nextWhen;
                    v.Percent = 0;
                    v.Detail = "Your files are safe here. Changes go up once back online.";
                    RecentCard(v, f);
                    v.Links.Add(new StatusLink("Try again now", host.SyncNowPublic));
                    break;

                case TrayState.SignInFailed:
                    v.Glyph = GlyphKind.Problem;
                    v.Colour = Glyphs.Red;
                    v.Headline = "Sign-in needed";
                    v.Subline = "Your username or password was not accepted";
                    v.Percent = 100;
                    v.Detail = "Open Settings and enter them again. Your files are safe.";
                    // No state-specific link is added. The Settings link added after the switch is
                    // where the detail line sends the user.
                    RecentCard(v, f);
                    break;

                case TrayState.Updating:
                    v.Glyph = GlyphKind.Syncing;
                    v.Colour = Glyphs.Blue;
                    v.Headline = "Updating";
                    v.Subline = "The new version starts by itself in a moment";
                    v.Percent = 100;
                    v.Detail = "";
                    RecentCard(v, f);
                    break;

                // Also catches any state value not listed above.
                default: // Starting: no answer yet, or the first sync is still to begin.
                    v.Glyph = GlyphKind.Syncing;
                    v.Colour = Glyphs.Blue;
                    // A first copy that has not even begun. Say that, not "Starting".
                    if (f.FirstCopy != null && f.FirstCopy.Pending)
                    {
                        v.Headline = "Copying your files to this PC";
                        v.Subline = "Starting " + nextWhen;
                        // 3 percent keeps the bar from looking empty and matches the floor
                        // FirstCopyCard uses once counts are known.
                        v.Percent = 3;
                        v.Detail = "Finding out what is on the drive…";
                        FolderRows(v, f.FirstCopy);
                        v.CardFooter = WebsiteLine;
                        v.Links.Add(new StatusLink("Open the website", host.OpenWebsitePublic));
                    }
                    else
                    {
                        v.Headline = "Starting";
                        v.Subline = "First check " + nextWhen;
                        v.Percent = 0;
                        v.Detail = "";
                        RecentCard(v, f);
                    }
                    break;
            }

            // Keep "On this PC" as the whole first folder's picture all the way to done, so
            // it never jumps a few files back when the folder moves on to the next one.
            string keep = FirstCopyOnThisPc(f.FirstCopy);
            if (keep != null) v.OnThisPc = keep;

            v.Links.Add(new StatusLink("Quick tips", host.QuickTipsPublic));
            v.Links.Add(new StatusLink("Settings", host.SettingsPublic));
            // Right under Settings and before View sync log, except on the problem card.
            if (f.State != TrayState.Problem)
                v.Links.Add(new StatusLink("My account", host.AccountPublic));
            v.Links.Add(new StatusLink("View sync log", host.ViewLogPublic));
            return v;
        }

        /// <summary>
        /// A negative RoomFree means the free space is unknown, and a zero comfort level turns the
        /// check off. For example, 2 GB free against a 5 GB comfort level is true, and -1 free is
        /// always false.
        /// </summary>
        static bool GettingFull(StatusFacts f)
        {
            return f.RoomFree >= 0 && f.RoomComfort > 0 && f.RoomFree < f.RoomComfort;
        }

        // "3 GB free on Local Disk" without the "on" when Windows named no disk.
        static string FreeWords(StatusFacts f)
        {
            // Negative (unknown) free space is clamped to zero before formatting. The " on " part
            // is added only when a disk label exists.
            return DriveFolders.Size(Math.Max(0, f.RoomFree))
                + " free" + (string.IsNullOrEmpty(f.DiskLabel) ? "" : " on " + f.DiskLabel);
        }

        // When the first copy started, for the starting screens that have no clock of
        // their own. "just now" until the first run has read the start stamp, which is
        // only a moment after the start screen appears.
        static string StartedWords(DateTime utc)
        {
            // MinValue means the start stamp has not been read yet.
            if (utc == DateTime.MinValue) return "started just now";
            DateTime local = utc.ToLocalTime();
            // Today's starts read relative to now. Older starts show day, short month and 24-hour
            // time, using the en-GB culture so the wording does not follow the user's locale.
            if (local.Date == DateTime.Today) return "started " + Words.Ago(utc);
            return "started on " + local.ToString("d MMM 'at' HH:mm",
                System.Globalization.CultureInfo.GetCultureInfo("en-GB"));
        }

        // ── Flow 1 of 4: the first copy to this PC. Its own card, and its own wording ──
        static void FirstCopyCard(StatusView v, StatusFacts f)
        {
            // Only reached from the Syncing case after checking that FirstCopy is non-null and
            // Active, so c is not null here.
            FirstCopyView c = f.FirstCopy;

            v.Flow = 1;
            v.Headline = "Copying your files to this PC";
            v.Subline = "First copy to this PC · " + StartedWords(c.StartedUtc);
            // On-line-first slots the files in far sooner and has nothing left to finish
            // once that is done, so it does not say "Finishing the copy" for an hour.
            if (c.OnlineFirst)
            {
                v.Headline = "Putting your files in your Teltalor folder";
                v.Subline = "Every file shows straight away and downloads when you open it · "
                    + StartedWords(c.StartedUtc);
            }
            if (c.Finishing)
            {
                v.Headline = "Nearly done";
                v.Subline = c.OnlineFirst
                    ? "Every file is in your Teltalor folder · now checking each one against the drive"
                    : "Every folder is on this PC · now checking each file against the drive";
                v.Percent = 100;
                v.Detail = "You can use your files now. On a very large drive this last check can take a few hours.";
            }
            else if (!c.Known)
            {
                // Before the folder sizes are known there is no byte total, so a fixed 3 percent
                // and a "finding out" line are shown.
                v.Percent = 3;
                v.Detail = "Finding out what is on the drive…";
            }
            else
            {
                // Computed in long to avoid overflow on large drives, capped at 100, and 100 when
                // the total is zero. For example, 250 of 1000 bytes gives 25, and 10 of 1000 gives
                // 1, which is raised to 3 on the next line.
                int p = c.TotalBytes > 0
                    ? (int) Math.Min(100L, c.DoneBytes * 100L / c.TotalBytes) : 100;
                v.Percent = Math.Max(3, p);
                // A null ETA leaves the " · " part out, so the detail is just done and total
                // sizes.
                string eta = SyncProgress.EtaWords(c.EtaSeconds);
                v.Detail = DriveFolders.Size(c.DoneBytes) + " of " + DriveFolders.Size(c.TotalBytes)
                    + (eta != null ? " · " + eta : "");
            }

            // The folder rows are filled in every branch, including Finishing and unknown, where
            // FolderRows picks done folders or shows nothing.
            FolderRows(v, c);

            // The website line is shown when the copy fits or is finishing. Otherwise it states
            // the bytes still to come against free space, both clamped at zero. For example, 8 GB
            // total with 5 GB done and 1 GB free reads as 3 GB to go and 1 GB free.
            v.CardFooter = c.Fits || c.Finishing
                ? WebsiteLine
                : "Not enough room for it all: " + DriveFolders.Size(Math.Max(0, c.TotalBytes - c.DoneBytes))
                    + " to go, " + DriveFolders.Size(Math.Max(0, c.FreeBytes)) + " free"
                    + (c.DiskLabel.Length > 0 ? " on " + c.DiskLabel : "") + ".";
            // On-line-first replaces either footer, because files there take no room until opened.
            if (c.OnlineFirst)
                v.CardFooter = "Files download when you open them, so they take no room on this PC until then.";
        }

        // Four rows: what is just done, what is going now, what is next, and what is waiting.
        // When nothing is in flight (a pause was picked up, for instance) it shows the last
        // folders worked on and what is waiting.
        static void FolderRows(StatusView v, FirstCopyView c)
        {
            // Counts appear in the title only once the folder list is known.
            v.CardTitle = c.Known
                ? "Folders · " + Words.Number(c.DoneFolders) + " of " + Words.Number(c.TotalFolders) + " done"
                : "Folders";
            v.CardViewAll = false;
            // The rows are cleared first because the Starting case and FirstCopyCard both call
            // this on a view that may already hold rows.
            v.Rows.Clear();

            // Holds at most four parts, chosen by index lookups over c.Parts. A lookup returns -1
            // when no part is in that state.
            var picked = new List<FirstCopyPart>();
            int now = c.Parts.FindIndex(p => p.State == PartState.Now);
            int next = c.Parts.FindIndex(p => p.State == PartState.Waiting);
            int lastDone = c.Parts.FindLastIndex(p => p.State == PartState.Done);
            // When finishing, or when nothing is in flight or waiting, the last four Done parts
            // are picked. They are inserted at the front while walking backwards, so they keep
            // list order. For example, done parts A to E give B, C, D, E.
            if (c.Finishing || (now < 0 && next < 0))
            {
                for (int i = c.Parts.Count - 1; i >= 0 && picked.Count < 4; i--)
                    if (c.Parts[i].State == PartState.Done) picked.Insert(0, c.Parts[i]);
            }
            else
            {
                // Otherwise the order is the latest done part, the current one, then waiting parts
                // in list order until four rows are filled. With a done and a current part, at
                // most two waiting parts fit. With neither, up to four waiting parts fit.
                if (lastDone >= 0) picked.Add(c.Parts[lastDone]);
                if (now >= 0) picked.Add(c.Parts[now]);
                foreach (FirstCopyPart p in c.Parts)
                    if (picked.Count < 4 && p.State == PartState.Waiting) picked.Add(p);
            }

            // The first waiting row is labelled "next" and every later one "waiting".
            bool nextNamed = false;
            foreach (FirstCopyPart p in picked)
            {
                var row = new CardRow();
                row.Text = p.Name;
                if (p.State == PartState.Done)
                {
                    row.Glyph = GlyphKind.Done;
                    row.Colour = Glyphs.Green;
                    row.Meta = (c.OnlineFirst ? "in your folder · " : "done · ") + DriveFolders.Size(p.Bytes);
                }
                else if (p.State == PartState.Now)
                {
                    row.Glyph = GlyphKind.Down;
                    row.Colour = Brand.Aqua;
                    row.Bold = true;
                    // Progress within the current folder: a negative Done counts as zero, the
                    // result is capped at 100, and a folder of zero bytes shows 0 percent. For
                    // example, 300 of 1200 bytes gives 25.
                    int pct = p.Bytes > 0
                        ? (int) Math.Min(100L, Math.Max(0L, p.Done) * 100L / p.Bytes) : 0;
                    row.Meta = pct + "% of " + DriveFolders.Size(p.Bytes);
                }
                else
                {
                    row.Glyph = GlyphKind.Next;
                    row.Colour = Brand.TextMuted;
                    row.Meta = (nextNamed ? "waiting · " : "next · ") + DriveFolders.Size(p.Bytes);
                    nextNamed = true;
                }
                v.Rows.Add(row);
            }
        }

        // The one line the whole first copy shows. Null when there is no first copy, so the
        // line the sync files gave is used instead.
        public static string FirstCopyOnThisPc(FirstCopyView c)
        {
            // Finishing returns null so the caller keeps the line from the facts once the copy is
            // checking files.
            if (c == null || c.Finishing) return null;
            // A first copy that is neither active, out of room nor pending shows no line of its
            // own.
            if (!c.Active && !c.NoRoom && !c.Pending) return null;
            if (!c.Known) return "Nothing yet. Folders arrive one at a time.";
            // Uses the singular "folder" only when there is exactly one folder in total. For
            // example: "2 of 5 folders · 1 GB of 4 GB so far".
            return Words.Number(c.DoneFolders) + " of " + Words.Number(c.TotalFolders)
                + (c.TotalFolders == 1 ? " folder · " : " folders · ")
                + DriveFolders.Size(c.DoneBytes) + " of " + DriveFolders.Size(c.TotalBytes) + " so far";
        }

        // Recent activity (flow 4): the last few folder-level events, newest first. It comes
        // from the work log, so it is there in every state, not only while something moves.
        static void RecentCard(StatusView v, StatusFacts f)
        {
            v.CardTitle = "Recent activity";
            // "View all" is offered only when there is at least one recent item.
            v.CardViewAll = f.Recent.Count > 0;
            v.Rows.Clear();
            foreach (ActivityItem a in f.Recent)
            {
                // Shows the first four items in the order Recent already has, with no sorting
                // here.
                if (v.Rows.Count >= 4) break;
                var row = new CardRow();
                row.Glyph = a.Down ? GlyphKind.Down : GlyphKind.Up;
                row.Colour = a.Down ? Brand.Aqua : Glyphs.Blue;
                row.Text = a.Label;
                // Today's events show the clock time and older ones show day and month. Both use
                // the current culture.
                row.Meta = (a.Down ? "from the drive · " : "to the drive · ")
                    + (a.WhenLocal.Date == DateTime.Today
                        ? a.WhenLocal.ToString("HH:mm")
                        : a.WhenLocal.ToString("d MMM"));
                v.Rows.Add(row);
            }
            // The placeholder footer appears only when there are no rows. Otherwise the footer is
            // set to empty so nothing stale is kept.
            v.CardFooter = v.Rows.Count == 0
                ? "Files you save here, and files from the drive, show here."
                : "";
        }

        // Flow 2: current content transfer. Count-based if the file work is known
        // (needs at least one file planned), otherwise progress by durable summary only.
        static void SyncingCard(StatusView v, StatusFacts f)
        {
            SyncProgress p = f.Progress;
            SyncActivity.Snapshot m = f.Moving;
            // A file count is used only when there is a snapshot of moving work with at least one
            // planned file. Otherwise the card falls back to a summary and recent activity.
            bool counted = m != null && m.Planned > 0;

            if (counted)
            {
                int left = Math.Max(0, m.Planned - m.Done);
                // Downloads are marked as flow 1 and uploads as flow 2.
                v.Flow = m.Down ? 1 : 2;
                v.Headline = m.Down
                    ? (m.Planned == 1 ? "Downloading 1 file" : "Downloading " + Words.Plural(m.Planned, "file", "files"))
                    : (m.Planned == 1 ? "Sending 1 change to the drive" : "Sending " + Words.Plural(m.Planned, "change", "changes") + " to the drive");
                // Once every planned file is done, the count headline is replaced while the run
                // winds down.
                if (left == 0) v.Headline = "Finishing up";
            }
            else if (f.RunIsRebuild)
            {
                v.Headline = "Checking every file";
            }
            else
            {
                v.Headline = "Checking for changes";
            }

            // The second line says what woke this sync. Enough to explain "I didn't change
            // anything here, so why is it working" without exposing any internals.
            if (f.RunForDrive && f.DriveChangeSeenUtc != DateTime.MinValue)
                v.Subline = "Spotted on the drive " + Words.Ago(f.DriveChangeSeenUtc);
            else
                v.Subline = "Started " + Words.Ago(f.SyncStartedUtc);

            // Byte progress is used only in the download or upload phase, and only with a positive
            // byte total.
            bool byteLive = p != null && p.TotalBytes > 0 &&
                            (p.CurrentPhase == SyncProgress.Phase.Downloading || p.CurrentPhase == SyncProgress.Phase.Uploading);
            // The percentage comes from byte progress first, then the file count, then a fixed 6.
            // For example, 3 of 8 files gives 37. The first two are floored at 3 so the bar is
            // never empty.
            v.Percent = byteLive ? Math.Max(3, p.Percent)
                : counted ? Math.Max(3, Math.Min(100, m.Done * 100 / Math.Max(1, m.Planned)))
                : 6;

            if (counted)
            {
                // Shows the file being worked on, so Done is counted plus one and capped at
                // Planned. For example, 3 done of 8 reads "4 of 8", and 8 of 8 stays "8 of 8".
                v.Detail = Words.Number(Math.Min(m.Planned, m.Done + 1)) + " of "
                    + Words.Number(m.Planned)
                    + (byteLive ? " · " + SyncProgress.FormatSize(p.Bytes) + " of " + SyncProgress.FormatSize(p.TotalBytes) : "");
            }
            else
            {
                // Without a count, the detail is the byte description when one is live, otherwise
                // wording for a full rebuild or for a normal change check.
                v.Detail = byteLive && p != null ? p.Describe()
                    : f.RunIsRebuild ? "Comparing every file with the drive. This can take a while."
                    : "Looking at what changed on this PC and on the drive.";
            }

            if (!counted)
            {
                RecentCard(v, f);
            }
            else
            {
                // Rows are added as done names, then the current file, then next names. The
                // next-name loop stops at four rows, but the done names are not capped. The trim
                // below therefore drops rows from the front, keeping the latest. For example, five
                // done plus a current file keeps the last three done and the current one.
                v.CardTitle = m.Down ? "Coming in now" : "Going up now";
                foreach (string q in m.DoneNames)
                {
                    var row = new CardRow();
                    row.Glyph = GlyphKind.Done;
                    row.Colour = Glyphs.Green;
                    row.Text = SyncActivity.NameOf(q);
                    row.Meta = "done";
                    v.Rows.Add(row);
                }
                if (m.Current != null)
                {
                    var row = new CardRow();
                    row.Glyph = m.Down ? GlyphKind.Down : GlyphKind.Up;
                    row.Colour = Brand.Aqua;
                    row.Text = SyncActivity.NameOf(m.Current);
                    row.Meta = m.CurrentPct >= 0 ? m.CurrentPct + "%" : "now";
                    row.Bold = true;
                    v.Rows.Add(row);
                }
                foreach (string q in m.NextNames)
                {
                    if (v.Rows.Count >= 4) break;
                    var row = new CardRow();
                    row.Glyph = GlyphKind.Next;
                    row.Colour = Brand.TextMuted;
                    row.Text = SyncActivity.NameOf(q);
                    row.Meta = "next";
                    v.Rows.Add(row);
                }
                while (v.Rows.Count > 4) v.Rows.RemoveAt(0);
                // Downloads that came from a drive-triggered run add a note that the change came
                // from elsewhere.
                v.CardFooter = (m.Down ? "From " : "To ") + SyncActivity.Pretty(m.Folder)
                    + (m.Down && f.RunForDrive ? " · changed on another PC or the website" : "");
            }
        }

        // Flow 3: waiting and what happens next. One reason at a time, in the user's words,
        // counting back to when it will happen instead of repeating the same line every tick.
        static void WaitingCard(StatusView v, StatusFacts f, string ago)
        {
            // Null pending changes are treated as an empty list, so the counts and the card still
            // work.
            List<ChangeCheck.PendingChange> pend = f.Pending ?? new List<ChangeCheck.PendingChange>();
            int fileCount = 0;
            // Each pending entry can stand for several files, so their counts are added up rather
            // than the entries counted.
            foreach (ChangeCheck.PendingChange pc in pend) fileCount += pc.Count;

            switch (f.Wait)
            {
                case WaitKind.Settling:
                    // Seconds until the folder has been quiet long enough. With no quiet time set
                    // this is zero, which reads as " now".
                    double left = f.QuietAtUtc == DateTime.MinValue ? 0
                        : (f.QuietAtUtc - DateTime.UtcNow).TotalSeconds;
                    // More than a second left is rounded up, so 4.2 seconds reads "in 5 seconds".
                    // A second or less, or a time already passed, reads "now".
                    string when = left > 1 ? " in " + Words.Plural((int) Math.Ceiling(left), "second", "seconds") : " now";
                    // One change uses the singular. Zero counted changes fall back to a bare
                    // "Changes".
                    v.Headline = fileCount == 1
                        ? "1 change goes up" + when
                        : (fileCount > 0 ? Words.Plural(fileCount, "change", "changes") : "Changes")
                            + " go up" + when;
                    v.Subline = "Waiting until nothing has changed for " + f.QuietSeconds
                        + " seconds, so a copy that is still going finishes first";
                    // The share of the quiet window already passed. For example, a 10-second
                    // window with 4 seconds left gives 100 - 40 = 60. The value is clamped to
                    // 0..100, and the line below floors it at 4.
                    int p = (int) (100 - Math.Max(0, Math.Min(100,
                        left * 100.0 / Math.Max(1, f.QuietSeconds))));
                    v.Percent = Math.Max(4, p);
                    break;
                case WaitKind.BusyDrive:
                    v.Headline = "Next sync " + Words.In(f.NextSyncUtc);
                    v.Subline = "The drive is busy with other people's changes, so this PC takes them in batches";
                    v.Percent = 30;
                    break;
                case WaitKind.Retry:
                    // Without a planned next sync time the retry headline uses the next tick time
                    // instead.
                    v.Headline = "Trying again " + Words.In(f.NextSyncUtc != DateTime.MinValue
                        ? f.NextSyncUtc : f.NextTickUtc);
                    v.Subline = "The last sync did not finish, so it waits a few minutes before the next go";
                    v.Percent = 30;
                    break;
                default:
                    v.Headline = "Checking for changes";
                    v.Subline = "Next check " + Words.In(f.NextTickUtc);
                    v.Percent = 30;
                    break;
            }

            // Checked in order: no answer yet gives no detail, a busy drive gives a plain line, a
            // seen drive change mentions incoming changes, and a change list with nothing new says
            // so.
            if (f.AnswerUtc == DateTime.MinValue)
                v.Detail = "";
            else if (f.Wait == WaitKind.BusyDrive)
                v.Detail = "Checked the drive " + ago + ".";
            else if (f.DriveChangeSeenUtc != DateTime.MinValue)
                v.Detail = "Drive changes come down too (checked " + ago + ").";
            else if (f.ChangeList)
                v.Detail = "Nothing new on the drive (checked " + ago + ").";
            else
                v.Detail = "Checked the drive " + ago + ".";

            // With nothing pending, the card shows recent activity instead of a waiting list.
            if (pend.Count == 0)
            {
                RecentCard(v, f);
            }
            else
            {
                v.CardTitle = "Waiting to go up";
                foreach (ChangeCheck.PendingChange pc in pend)
                {
                    // At most three entries get their own row. The rest are summed into one extra
                    // row below, giving up to four rows.
                    if (v.Rows.Count >= 3) break;
                    var row = new CardRow();
                    row.Glyph = GlyphKind.Up;
                    row.Colour = Glyphs.Amber;
                    row.Text = pc.Count > 1 ? pc.Name + " (" + Words.Plural(pc.Count, "file", "files") + ")" : pc.Name;
                    // A file saved less than 3 seconds ago is shown as still changing instead of
                    // with a time.
                    double secs = (DateTime.UtcNow - pc.LastUtc).TotalSeconds;
                    row.Meta = secs < 3 ? "still changing" : "saved " + Words.Ago(pc.LastUtc);
                    v.Rows.Add(row);
                }
                if (pend.Count > 3)
                {
                    int more = 0;
                    // Adds file counts from the fourth entry on. For example, entries holding 2,
                    // 1, 4 and 3 files give three rows and "and 3 more files".
                    for (int i = 3; i < pend.Count; i++) more += pend[i].Count;
                    var row = new CardRow();
                    row.Glyph = GlyphKind.Next;
                    row.Colour = Brand.TextMuted;
                    row.Text = "and " + Words.Plural(more, "more file", "more files");
                    row.Meta = "";
                    v.Rows.Add(row);
                }
                v.CardFooter = "Your other PCs get these about a minute after they go up.";
            }
        }

        // Flow 4: the problem card. Plain words first ("3 GB free on Local Disk"), the
        // technical term only if there is one, and always "nothing has been lost", which is
        // the whole reason anyone buys this. When files are named, the card offers to show
        // them; otherwise it points at the sync log.
        static void ProblemCard(StatusView v, StatusFacts f, string ago)
        {
            // A null file list is treated as empty, so the named-files branch is skipped.
            string[] examples = f.ProblemFiles ?? new string[0];
            // The start time is shown as HH:mm only when it is known. A null value makes every
            // line below use its wording without a time.
            string since = f.ProblemSinceLocal != DateTime.MinValue
                ? f.ProblemSinceLocal.ToString("HH:mm") : null;
            string why = (f.ProblemText ?? "").Trim();
            // A trailing full stop is added so the fixed sentences appended later read correctly.
            if (why.Length > 0 && !why.EndsWith(".")) why += ".";

            v.ProblemCard = true;
            v.Percent = 100;
            v.MeaningCard = true;

            // A full disk always shows as this, whoever reported it. Changes here wait and
            // go up again by themselves once there is room again.
            if (f.ProblemKind == ProblemKind.NoRoom
                && (f.FirstCopy == null || !f.FirstCopy.NoRoom))
            {
                v.Headline = "This PC is nearly full";
                v.Subline = (since != null ? "Stopped at " + since : "Stopped") + " before the disk filled up";
                v.Detail = "Nothing is lost. Everything is still safe on the drive.";
                // A negative RoomFree means the free space is unknown, so generic wording is used
                // instead of a size.
                v.ProblemName = f.RoomFree >= 0 ? FreeWords(f) : "Not enough free space";
                v.ProblemWhy = "Untick folders you don't need on this PC, or free up space. "
                    + "Teltalor then carries on by itself.";
                // When a stop level is set, the card explains the reserve instead of giving the
                // time.
                v.ProblemWhere = f.RoomStop > 0
                    ? "Teltalor keeps " + DriveFolders.Size(f.RoomStop) + " free so this PC keeps working"
                    : (since != null ? "Since " + since : "");
                v.RetryText = "Make room";
                // The first button chooses folders and the second retries.
                v.FirstIsChoose = true;
                v.SecondText = "Try again now";
                v.SecondIsRetry = true;
                v.SecondIsLog = false;
                v.Meaning = "Changes on this PC wait to go up until there is room.";
                return;
            }

            // This PC's connection to the drive has got stuck. A restart is not a last
            // resort here, it is the fix.
            if (f.ProblemKind == ProblemKind.RestartPc)
            {
                v.Headline = "Restart required";
                v.Subline = (since != null ? "Since " + since + " · " : "")
                    + "this PC's connection to the drive is stuck";
                v.Detail = "The drive is working. Restarting this PC fixes the connection.";
                v.ProblemName = "Syncing has stopped on this PC";
                v.ProblemWhy = "Save your work, then press Restart now. Windows restarts this "
                    + "PC and Teltalor carries on by itself afterwards. Nothing has been lost.";
                v.ProblemWhere = "Teltalor already restarted itself once and that did not clear it";
                v.RetryText = "Restart now";
                v.FirstIsRestart = true;
                v.SecondText = "Try again now";
                v.SecondIsRetry = true;
                v.SecondIsLog = false;
                v.Meaning = "Nothing syncs here until this PC restarts. Your files are safe.";
                return;
            }

            // Reached only when the first copy reported no room, because the full-disk check above
            // catches every other no-room case.
            if (f.ProblemKind == ProblemKind.NoRoom)
            {
                FirstCopyView c = f.FirstCopy ?? new FirstCopyView();
                v.Headline = "Not enough room on this PC";
                v.Subline = (since != null ? "Stopped at " + since : "Stopped") + " before the disk filled up";
                v.Detail = "Nothing is lost. Everything is still safe on the drive.";
                // A nameless folder is called "The next folder". Needed and free sizes come from
                // the first copy, not from the general room figures.
                v.ProblemName = (c.NoRoomName.Length > 0 ? c.NoRoomName : "The next folder")
                    + " needs " + DriveFolders.Size(c.NoRoomNeeded)
                    + " · " + DriveFolders.Size(c.NoRoomFree) + " free"
                    + (c.DiskLabel.Length > 0 ? " on " + c.DiskLabel : "");
                v.ProblemWhy = "Free up space on this PC, or untick folders you don't need here. "
                    + "Teltalor then carries on by itself.";
                // Folder progress replaces the time once the folder list is known.
                v.ProblemWhere = c.Known
                    ? Words.Number(c.DoneFolders) + " of " + Words.Number(c.TotalFolders) + " folders are on this PC"
                    : (since != null ? "Since " + since : "");
                v.RetryText = "Try again now";
                v.SecondText = "Choose folders";
                // Unlike the full-disk card, choosing folders is the second button here and retry
                // is the first.
                v.SecondIsChoose = true;
                v.SecondIsLog = false;
                v.Meaning = "Folders already here work as normal. The rest open online.";
                return;
            }

            // When files are named, only the first is detailed. The rest are counted in the
            // "where" line.
            if (examples.Length > 0)
            {
                v.Headline = examples.Length == 1
                    ? "1 file could not be synced"
                    : Words.Plural(examples.Length, "file", "files") + " could not be synced";
                v.Subline = "Everything else is up to date (checked " + ago + ")";
                v.Detail = "Teltalor tries again by itself every 15 minutes.";

                // Separators are turned into slashes before the name and parent are split, so
                // either kind of path gives the same result.
                string rel = examples[0].Replace('\\', '/');
                v.ProblemName = SyncActivity.NameOf(rel);
                string parent = SyncActivity.Parent(rel);
                v.ProblemWhere = (parent.Length > 0 ? SyncActivity.Pretty(parent) : "Top of your Teltalor folder")
                    + (examples.Length > 1 ? " · and " + Words.Plural(examples.Length - 1, "more", "more") : "")
                    + (since != null ? " · since " + since : "");
                // A missing reason gets a default, and a too-large file adds a sentence, before
                // the closing reassurance.
                if (why.Length == 0) why = "It could not be sent or fetched.";
                if (f.ProblemKind == ProblemKind.TooLarge)
                    why += " A file this big cannot go up as it is.";
                v.ProblemWhy = why + " Nothing has been lost.";

                // One click straight at the file when there is one to click.
                try
                {
                    string local = Path.Combine(f.SyncFolder ?? "", rel.Replace('/', Path.DirectorySeparatorChar));
                    // Set only when the file exists on this PC.
                    v.ProblemPath = File.Exists(local) ? local : null;
                }
                catch (Exception) { v.ProblemPath = null; }

                v.Meaning = examples.Length == 1
                    ? "Only this file is held back. Every other file syncs as normal."
                    : "Only these files are held back. Every other file syncs as normal.";
            }
            else
            {
                // With no named files, the second button opens the sync log, and the "where" line
                // is the start time or empty.
                v.SecondText = "View sync log";
                v.SecondIsLog = true;
                v.ProblemWhere = since != null ? "Since " + since : "";

                // Nothing is deleted until the user chooses to carry the deletions out.
                if (f.PendingForce)
                {
                    v.Headline = "Paused for safety";
                    v.Subline = (since != null ? "Stopped at " + since : "Stopped") + " before deleting anything";
                    v.Detail = "Nothing is deleted until you choose.";
                    v.ProblemName = "A lot of files would be deleted";
                    v.ProblemWhy = (why.Length > 0 ? why : "So many files have gone from one side that syncing would "
                        + "delete them from the other too, so it stopped first.") + " Nothing has been deleted.";
                    v.RetryText = "Carry out the deletions";
                    v.Meaning = "If the files went by mistake, choose Get help with this.";
                }
                else
                {
                    // Any other failure gets the generic wording, with the problem text as the
                    // reason when one was given.
                    v.Headline = "Sync could not finish";
                    v.Subline = (since != null ? "Since " + since + " · " : "") + "checked " + ago;
                    v.Detail = "Teltalor tries again by itself every 15 minutes.";
                    v.ProblemName = "The last sync stopped part way";
                    v.ProblemWhy = (why.Length > 0 ? why : "Something stopped the sync.") + " Nothing has been lost.";
                    v.Meaning = "Nothing moves until this is sorted. Your files are safe.";
                }
            }
        }
    }
}
