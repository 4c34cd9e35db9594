/*
 * A window that tells the user why syncing stopped and offers a way forward, with its title,
 * wording and pair of buttons chosen by the ProblemKind it is given. The constructor keeps the
 * paths and reason, works out the bare name of the first file, then builds every control at once
 * in BuildUi. The caller reads the public Result after the window closes, and it stays
 * ResultDismiss unless a button changes it. Finish closes the window for most buttons, but opening
 * the files page leaves the window open.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>Shown when a problem means the sync had to stop, with the choices for dealing with it.</summary>
    internal class SyncProblemDialog : Form
    {
        /// <summary>
        /// The width passed to Ui.PrepareForm; the width given to each control comes back from
        /// Ui.Inner.
        /// </summary>
        private const int DesignWidth = 480;

        /// <summary>
        /// The choices a caller can read from Result once the window has closed.
        /// </summary>
        public const int ResultOpenSite = 1;
        public const int ResultRetry = 2;
        public const int ResultDismiss = 3;
        public const int ResultSkip = 4;

        private readonly ProblemKind _kind;
        private readonly string[] _filePaths;
        private readonly string _fileName;
        private readonly string _reason;
        /// <summary>
        /// Starts as ResultDismiss, so closing the window from its title bar reads the same as "Not
        /// now" or "Close".
        /// </summary>
        public int Result = ResultDismiss;

        public SyncProblemDialog(string[] filePaths, string reason, ProblemKind kind)
        {
            // A null list becomes empty, so Many and the Length checks below can run without a
            // null test.
            _filePaths = filePaths ?? new string[0];
            _reason = reason;
            _kind = kind;

            // The part after the last forward or back slash, e.g. "docs/2024/report.pdf" gives
            // "report.pdf"; a path that ends in a slash is kept whole, and no files gives "".
            string shown = _filePaths.Length > 0 ? _filePaths[0] : "";
            int cut = shown.LastIndexOfAny(new[] { '/', '\\' });
            if (cut >= 0 && cut < shown.Length - 1) shown = shown.Substring(cut + 1);
            _fileName = shown;

            BuildUi();
        }

        /// <summary>
        /// True for two or more paths; one path, or none, counts as a single file for the wording.
        /// </summary>
        private bool Many { get { return _filePaths.Length > 1; } }

        private void BuildUi()
        {
            string title;
            string lead;
            switch (_kind)
            {
                case ProblemKind.TooLarge:
                    // The count goes into the title, so three files read "3 files are stopping
                    // your sync".
                    title = Many ? _filePaths.Length + " files are stopping your sync" : "One file is too big to sync";
                    lead = "Everything else can carry on as soon as they are skipped.";
                    break;
                case ProblemKind.CannotServe:
                    title = Many ? _filePaths.Length + " files are stopping your sync" : "One file is stopping your sync";
                    lead = "Everything else on this computer is safe.";
                    break;
                default:
                    // The fallback title never mentions files, whatever the count.
                    title = "Your sync has stopped";
                    lead = "Everything else on this computer is safe.";
                    break;
            }

            FlowLayoutPanel panel = Ui.PrepareForm(this, "Teltalor Pro Cloud Drive", DesignWidth, title, lead);
            int inner = Ui.Inner(panel);
            // Design sizes go through Ui.Scale so the gaps follow the window's scaling.
            int gap = Ui.Scale(this, 12);
            int small = Ui.Scale(this, 4);

            Add(panel, Ui.Body(this, Explanation(), inner), 0, gap);

            if (_filePaths.Length > 0)
            {
                Add(panel, Ui.Caption(this, Many ? "The files" : "The file", inner), 0, small);
                if (Many)
                {
                    // Several files, a box that shows a handful and scrolls the rest - the window
                    // never grows past the screen, whatever the count.
                    TextBox list = new TextBox();
                    list.Multiline = true;
                    list.ReadOnly = true;
                    list.ScrollBars = ScrollBars.Vertical;
                    list.WordWrap = false;
                    list.BorderStyle = BorderStyle.FixedSingle;
                    list.BackColor = Brand.FieldBg;
                    list.ForeColor = Brand.TextLight;
                    list.Font = Brand.Body(9f);
                    list.Width = inner;
                    // Up to five files get 20 plus 14 per line, e.g. three files give 62 before
                    // scaling; six or more stop at 96 and the box scrolls instead.
                    list.Height = Ui.Scale(this, _filePaths.Length > 5 ? 96 : 20 + 14 * _filePaths.Length);
                    // A multiline TextBox breaks lines on "\r\n", so each path gets its own row.
                    list.Text = string.Join("\r\n", _filePaths);
                    list.Margin = Padding.Empty;
                    Add(panel, list, 0, gap);
                }
                else
                {
                    TextBox field = Ui.Field(this, _filePaths[0], inner);
                    field.ReadOnly = true;
                    Add(panel, field, 0, gap);
                }
            }

            Add(panel, Ui.Caption(this, "What happens next", inner), 0, small);
            Add(panel, Ui.Body(this, NextSteps(), inner), 0, gap);

            // The details caption appears only when a reason was given, which keeps an empty
            // "Details: " line out of the window.
            if (!string.IsNullOrEmpty(_reason))
            {
                Add(panel, Ui.Caption(this, "Details: " + _reason, inner), 0, gap);
            }

            Button primary, secondary;
            // Both buttons and their click handlers depend on the kind, so they are made before
            // the row that holds them.
            BuildButtons(out primary, out secondary);
            panel.Controls.Add(Ui.ButtonRow(this, inner, primary, secondary));

            // Pressing Enter acts like a click on the primary button.
            AcceptButton = primary;
            ShowInTaskbar = true;
            // Keeps the window above other windows so the stopped sync is not hidden behind them.
            TopMost = true;
        }

        private string Explanation()
        {
            switch (_kind)
            {
                case ProblemKind.TooLarge:
                    return (Many ? "These files cannot be sent to your cloud drive - at least one is larger than it will "
                                   + "accept in one piece. " : "This file is larger than your cloud drive will accept in "
                                   + "one piece, so it cannot be uploaded. ")
                               + "Until they are left out, they stop everything else in your Teltalor folder from syncing as well.";
                case ProblemKind.CannotServe:
                    return Many
                        ? "Your cloud drive lists these files but cannot send them to your computer, so syncing has stopped until they are dealt with."
                        : "Your cloud drive lists this file but cannot send it to your computer, so syncing has stopped until it is sorted out.";
                default:
                    return "Something stopped your sync and it did not clear on its own.";
            }
        }

        private string NextSteps()
        {
            switch (_kind)
            {
                case ProblemKind.TooLarge:
                    return "Press “Skip and carry on” below. " + (Many ? "They stay" : "The file stays") + " exactly where "
                           + (Many ? "they are" : "it is") + " on this computer - nothing is deleted - "
                           + (Many ? "they" : "it") + " simply will not be copied to the cloud, and everything else starts "
                           + "syncing again.\r\n\r\nTo get a large file backed up, upload it through the website instead, or split it into smaller parts.";
                case ProblemKind.CannotServe:
                    return "1.  Press “Open my files online” and sign in.\r\n"
                           + "2.  Find " + (Many ? "the files listed above" : "“" + _fileName + "”")
                           + ", delete " + (Many ? "them" : "it") + " there, and upload again.\r\n"
                           + "3.  Come back and press “Sync now” on the Teltalor icon.\r\n\r\n"
                           + "If you do not need " + (Many ? "them" : "it") + ", or " + (Many ? "they are" : "it is")
                           + " in a folder someone else shares with you, press “Skip and carry on” instead and the rest of your files will sync straight away.";
                default:
                    return "Use “View sync log” on the Teltalor icon for the full detail, or send us the message above and we will look into it.";
            }
        }

        private void BuildButtons(out Button primary, out Button secondary)
        {
            switch (_kind)
            {
                case ProblemKind.TooLarge:
                    primary = Ui.Primary(this, "Skip and carry on", Ui.Scale(this, 180), 36);
                    primary.Click += (s, e) => Finish(ResultSkip);
                    secondary = Ui.Secondary(this, "Not now", Ui.Scale(this, 100), 36);
                    secondary.Click += (s, e) => Finish(ResultDismiss);
                    break;
                case ProblemKind.CannotServe:
                    primary = Ui.Primary(this, "Open my files online", Ui.Scale(this, 180), 36);
                    // This button does not close the window: Result becomes ResultOpenSite and the
                    // page opens, so the user can still press "Skip and carry on", which
                    // overwrites Result.
                    primary.Click += (s, e) => { Result = ResultOpenSite; OpenFilesPage(); };
                    secondary = Ui.Secondary(this, "Skip and carry on", Ui.Scale(this, 150), 36);
                    secondary.Click += (s, e) => Finish(ResultSkip);
                    break;
                default:
                    primary = Ui.Primary(this, "Try again", Ui.Scale(this, 150), 36);
                    primary.Click += (s, e) => Finish(ResultRetry);
                    secondary = Ui.Secondary(this, "Close", Ui.Scale(this, 100), 36);
                    secondary.Click += (s, e) => Finish(ResultDismiss);
                    break;
            }
        }

        /// <summary>
        /// Every closing button goes through here, so ShowDialog returns OK and the caller tells
        /// the choices apart by Result alone.
        /// </summary>
        private void Finish(int result) { Result = result; DialogResult = DialogResult.OK; Close(); }

        private void OpenFilesPage()
        {
            try
            {
                Uri uri;
                // Only an absolute http or https address is opened; any other setting makes the
                // button do nothing.
                if (!Uri.TryCreate(Settings.FilesUrl, UriKind.Absolute, out uri)) return;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
                // Any exception from starting the browser is caught and dropped, so the window
                // stays open as it was.
                Process.Start(uri.AbsoluteUri);
            }
            catch (Exception)
            {
            }
        }

        private void Add(Control parent, Control c, int gapAbove, int gapBelow)
        {
            // Only the space above and below is set; zero side margins keep every control lined up
            // with the panel's inner width.
            c.Margin = new Padding(0, gapAbove, 0, gapBelow);
            parent.Controls.Add(c);
        }
    }
}
