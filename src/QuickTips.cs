/*
 * Builds a window of tips stacked top to bottom in the panel that Ui.PrepareForm returns; each tip
 * is a heading, a body and, when given, a link. The links and the Open my files button call back
 * into the IStatusHost passed in, except the edit-together link, which opens its guide directly.
 * Every action runs through Do, so an exception from one never leaves a click handler. The button
 * row is added after the tips, so it sits below them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// "Quick tips": the everyday things Teltalor does, each with a link that does it. Opened from
    /// the tray menu and from the status window; the tray keeps only one open.
    /// </summary>
    internal class QuickTips : Form
    {
        /// <summary>
        /// Handed to Ui.PrepareForm; the tips wrap to the width Ui.Inner reports for the content
        /// panel, not to this number.
        /// </summary>
        private const int DesignWidth = 460;

        private readonly IStatusHost _host;

        public QuickTips(IStatusHost host)
        {
            _host = host;

            var content = Ui.PrepareForm(this, "Quick tips - Teltalor Pro Cloud Drive", DesignWidth,
                "Quick tips", "A few things that make Teltalor easier.");
            // These are set after Ui.PrepareForm, so they override whatever it set: the window can
            // be minimised and shows in the taskbar.
            MinimizeBox = true;
            ShowInTaskbar = true;
            int w = Ui.Inner(content);

            // Each Tip call appends to the flow panel, so the order of these calls is the order on
            // screen.
            Tip(content, w, "Your files are in your Teltalor folder",
                "Work on them there as on any folder of this PC. Changes go to the drive by themselves, and changes on the drive come to this PC.",
                null, null);
            Tip(content, w, "The dashboard and the menu",
                "Click the Teltalor icon by the clock for the dashboard; right-click it for the menu.",
                null, null);
            // A tip with a link passes its action as a lambda; tips with a null link get no
            // LinkLabel at all.
            Tip(content, w, "Share a file",
                "Right-click a file in your Teltalor folder and choose Get a shareable link. Anyone with the link can open it.",
                "Share a file online", () => _host.ShareOnlinePublic());
            Tip(content, w, "Choose the folders on this PC",
                "Folders you untick stay safely online and open in your browser.",
                "Choose folders", () => _host.ChooseFoldersPublic());
            Tip(content, w, "Edit a file together",
                "Work in the same Excel, Word or PowerPoint file as your team, at the same time.",
                "How it works", () => EditTogetherWindow.ShowGuide());
            Tip(content, w, "Sync now, or pause",
                "Teltalor syncs by itself. Sync now sends your latest changes straight away; Pause syncing holds everything until you resume.",
                "Sync now", () => _host.SyncNowPublic());
            Tip(content, w, "Animations and sounds",
                "Each can be turned off in the menu, under Motion and sounds.",
                null, null);
            Tip(content, w, "If something looks wrong",
                "The sync log says what Teltalor did and when.",
                "View sync log", () => _host.ViewLogPublic());

            var open = Ui.Primary(this, "Open my files", Ui.Scale(this, 160), 38);
            open.Click += (s, e) => Do(() => _host.OpenFolderPublic());
            var bye = Ui.Secondary(this, "Close", Ui.Scale(this, 100), 38);
            bye.Click += (s, e) => Close();
            Panel row = Ui.ButtonRow(this, w, open, bye);
            row.Margin = new Padding(0, Ui.Scale(this, 8), 0, 0);
            content.Controls.Add(row);

            // Enter presses Open my files and Esc presses Close.
            AcceptButton = open;
            CancelButton = bye;
        }

        /// <summary>One tip: a heading, a line or two, and a link when there is something to do.</summary>
        private void Tip(FlowLayoutPanel content, int w, string heading, string text, string link, Action act)
        {
            // With UseMnemonic off, an '&' in a heading shows as written. A MaximumSize height of
            // 0 sets no height limit, so the AutoSize label wraps at w and grows downwards.
            content.Controls.Add(new Label
            {
                Text = heading,
                Font = Brand.Heading(10f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(w, 0),
                Margin = new Padding(0, 0, 0, Ui.Scale(this, 2))
            });
            Label body = Ui.Body(this, text, w);
            body.ForeColor = ColorTranslator.FromHtml("#D7E2EE");
            body.UseMnemonic = false;
            // A tip without a link puts its 12 (scaled) gap under the body. With a link, the body
            // keeps 2 and the link carries the 12, so every tip ends with the same space.
            body.Margin = new Padding(0, 0, 0, Ui.Scale(this, link == null ? 12 : 2));
            content.Controls.Add(body);
            if (link == null) return;

            var l = new LinkLabel
            {
                Text = link,
                AutoSize = true,
                Font = Brand.Body(9.25f),
                LinkColor = Brand.Aqua,
                ActiveLinkColor = Brand.Cyan,
                VisitedLinkColor = Brand.Aqua,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.Transparent,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, Ui.Scale(this, 12))
            };
            // Each lambda captures its own act, so every link runs the action given for its tip.
            l.Click += (s, e) => Do(act);
            content.Controls.Add(l);
        }

        /// <summary>Runs a tip's action; a failure there leaves the tips window as it was.</summary>
        private static void Do(Action act)
        {
            // Every exception is swallowed with nothing logged or shown, so a failed action gives
            // no sign on screen.
            try { act(); } catch (Exception) { }
        }
    }
}
