/*
 * Shows the current sync status in a fixed-size window and keeps it current. BuildUi creates every
 * control once, and RefreshNow then pulls a fresh StatusView snapshot from the IStatusHost.
 * RefreshNow pushes that snapshot into the hero scene, the labels, the four activity rows or the
 * problem card, the second card and the link list, and repaints only what changed. While the
 * window is visible, a one-second timer calls RefreshNow and a fast timer calls Frame, which
 * animates the hero, the progress shimmer, the button sweeps and the fading highlight on changed
 * rows. UpdateStatus posts a refresh onto the UI thread, and a user close hides the window instead
 * of destroying it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    // The status window. It shows the sync status in words under the same
    // night-sky header scene (HeroScene) used elsewhere in the program.
    internal class MainWindow : Form
    {
        /// <summary>
        /// Width in design pixels handed to Ui.PrepareForm; every other size in this layout is a
        /// design-pixel value passed through S.
        /// </summary>
        private const int DesignWidth = 440;

        /// <summary>
        /// Supplies each snapshot read by RefreshNow and carries out every action the buttons and
        /// links trigger.
        /// </summary>
        private readonly IStatusHost _tray;
        /// <summary>
        /// One-second refresh timer, started and stopped by VisibleChanged so it runs only while
        /// the window is shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Last snapshot applied; it is null until the first RefreshNow, which is why the paint
        /// handlers check it before drawing.
        /// </summary>
        private StatusView _view;

        private HeroScene _hero;
        /// <summary>
        /// About 30 frames per second timer that drives Frame; it runs only while the window is
        /// visible and Motion is enabled.
        /// </summary>
        private readonly System.Windows.Forms.Timer _anim;
        /// <summary>
        /// Stays false until the first RefreshNow finishes, so rows filled at startup do not flash
        /// as if they had just changed.
        /// </summary>
        private bool _drawnOnce;

        private Button _open;
        private Button _together;
        private bool _togetherHover;
        /// <summary>
        /// Motion.Now value at the moment the pointer entered the button; the hover sweep is timed
        /// from it.
        /// </summary>
        private double _togetherHoverAt;
        private ToolTip _tips;
        private bool _openHover;
        private double _openHoverAt;

        private Panel _glyph;
        private Label _headline;
        private Label _subline;
        /// <summary>
        /// Line count (1 or 2) that PlaceStateWords last laid out; it starts at 0 so the first call
        /// always positions the header.
        /// </summary>
        private int _sublineLines;
        private Panel _bar;
        private Label _detail;

        private Panel _card;
        private Label _cardTitle;
        private LinkLabel _cardViewAll;
        /// <summary>
        /// Controls of one activity row together with the CardRow it currently shows; FlashAt holds
        /// the Motion.Now time the row's content changed, or -1 while no highlight is fading.
        /// </summary>
        private class RowParts
        {
            public Panel Glyph;
            public Label Text;
            public Label Meta;
            public CardRow Data;
            public double FlashAt = -1;
        }
        /// <summary>
        /// Filled with exactly four rows by BuildUi; snapshot rows beyond the fourth are never
        /// shown.
        /// </summary>
        private readonly List<RowParts> _rows = new List<RowParts>();
        private Label _cardFooter;

        private Label _probName;
        private Label _probWhy;
        private Label _probWhere;
        private Button _probRetry;
        private Button _probShow;

        private Panel _card2;
        private Label _card2Title;
        private Label _card2Text;
        private LinkLabel _card2Link;

        private FlowLayoutPanel _links;
        /// <summary>
        /// Texts of the links now in _links, joined with '|'; the panel is rebuilt only when a new
        /// snapshot's signature differs.
        /// </summary>
        private string _linkSignature = "";

        private Label _signedIn;
        private Label _version;

        private static readonly Color Line = ColorTranslator.FromHtml("#D7E2EE");
        private static readonly Color ProblemFill = ColorTranslator.FromHtml("#2A1420");
        private static readonly Color ProblemBorder = ColorTranslator.FromHtml("#7F2A3A");
        private static readonly Color ProblemText = ColorTranslator.FromHtml("#F1D5DA");
        private static readonly Color ProblemMuted = ColorTranslator.FromHtml("#D9A9B2");
        private static readonly Color Gold = ColorTranslator.FromHtml("#F6C350");
        private static readonly Color GoldDeep = ColorTranslator.FromHtml("#E9A923");
        /// <summary>
        /// Starting colour of a changed row's highlight, which Frame fades back to Brand.FieldBg.
        /// </summary>
        private static readonly Color Flash = ColorTranslator.FromHtml("#1F4F7A");

        public MainWindow(IStatusHost tray)
        {
            _tray = tray;

            _tick = new System.Windows.Forms.Timer { Interval = 1000 };
            _tick.Tick += (s, e) => RefreshNow();

            _anim = new System.Windows.Forms.Timer { Interval = 33 };
            _anim.Tick += (s, e) => Frame();
            // Built once both timers exist, since BuildUi's first refresh reads them.
            BuildUi();

            // Refreshes immediately on show so the window is not up to a second stale, and stops
            // both timers on hide so nothing repaints while hidden.
            VisibleChanged += (s, e) =>
            {
                if (Visible)
                {
                    RefreshNow();
                    _tick.Start();
                    if (Motion.Enabled) _anim.Start();
                }
                else
                {
                    _tick.Stop();
                    _anim.Stop();
                }
            };
        }

        /// <summary>
        /// Converts a design-pixel size to this form's actual pixels through Ui.Scale.
        /// </summary>
        private int S(int designPixels) { return Ui.Scale(this, designPixels); }

        /// <summary>
        /// Builds a fixed-size label: AutoSize off so text never resizes the layout, AutoEllipsis
        /// trims overflow, and UseMnemonic off so an '&amp;' in a file name shows as written.
        /// </summary>
        private Label Text_(Font font, Color colour, int width, int height)
        {
            return new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                UseMnemonic = false,
                Font = font,
                ForeColor = colour,
                BackColor = Color.Transparent,
                Size = new Size(width, height),
                Margin = Padding.Empty,
            };
        }

        private void BuildUi()
        {
            var body = Ui.PrepareForm(this, "Teltalor Pro Cloud Drive", DesignWidth,
                "Teltalor Pro Cloud Drive", "Your files, here and in the cloud.", false);
            MinimizeBox = true;

            int inner = Ui.Inner(body);

            _hero = new HeroScene();
            // Keeps the scene at a 150:400 aspect ratio, e.g. inner 400 gives a height of 150 and
            // inner 520 gives 195.
            _hero.Size = new Size(inner, (int)Math.Round((double)(inner * 150f / 400f)));
            _hero.Margin = new Padding(0, 0, 0, S(4));
            body.Controls.Add(_hero);

            var head = new Panel { Size = new Size(inner, S(64)), Margin = new Padding(0, 0, 0, S(10)), BackColor = Color.Transparent };
            // Stays hidden (see below) but is still repositioned by PlaceStateWords alongside the
            // headline.
            _glyph = new Panel { Bounds = new Rectangle(0, S(1), S(30), S(30)), BackColor = Color.Transparent };
            _glyph.Paint += (s, e) =>
            {
                if (_view == null) return;
                Glyphs.Draw(e.Graphics, new RectangleF(0, 0, _glyph.Width, _glyph.Height), _view.Glyph, _view.Colour, 2.0f);
            };
            _glyph.Visible = false;

            _headline = Text_(Brand.Heading(15f), Color.White, inner, S(28));
            _headline.Location = new Point(0, 0);

            _subline = Text_(Brand.Body(9.25f), Brand.TextMuted, inner, S(36));
            _subline.Location = new Point(0, S(28));

            head.Controls.Add(_glyph);
            head.Controls.Add(_headline);
            head.Controls.Add(_subline);
            body.Controls.Add(head);

            _bar = new Panel { Size = new Size(inner, S(8)), Margin = new Padding(0, 0, 0, S(8)), BackColor = Brand.Navy };
            _bar.Paint += (s, e) =>
            {
                // Draws the full-width track first, with a corner radius of half the height, so
                // the bar reads as a rounded capsule.
                Rectangle r = _bar.ClientRectangle;
                Glyphs.Card(e.Graphics, r, r.Height / 2, Brand.FieldBg, Color.Empty);
                if (_view == null || _view.Percent <= 0) return;
                // Clamps Percent to 100 and never makes the fill narrower than the bar is tall, so
                // its rounded ends keep their shape. With a 400x8 bar, 1% gives 8, 50% gives 200
                // and 150% gives 400.
                int w = Math.Max(r.Height, (r.Width * Math.Min(100, _view.Percent)) / 100);
                Glyphs.Card(e.Graphics, new Rectangle(0, 0, w, r.Height), r.Height / 2, _view.Colour, Color.Empty);
                // The shimmer runs only while syncing with motion on, and only when the fill is
                // wider than two bar heights.
                if (_view.State == TrayState.Syncing && Motion.Enabled && w > r.Height * 2)
                {
                    double period = 1.4;
                    // (Now*0.8) mod 1.4 runs from 0 to 1.4; subtracting 0.2 gives -0.2 to 1.2 of
                    // the fill width, so the band starts left of the fill and leaves past its end.
                    // At Now=1, the position is 0.6 of w; one pass takes 1.75 units of Motion.Now.
                    float pos = (float)((Motion.Now * 0.8) % period - 0.2) * w;
                    RectangleF band = new RectangleF(pos - S(30), 0, S(60), r.Height);
                    // The brush rectangle is one pixel wider than the band on each side, so the
                    // band's own edges fall inside the gradient.
                    using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(band.X - 1, 0, band.Width + 2, r.Height), Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White), 0f))
                    {
                        ColorBlend blend = new ColorBlend();
                        blend.Colors = new[] { Color.FromArgb(0, Color.White), Color.FromArgb(150, Color.White), Color.FromArgb(0, Color.White) };
                        blend.Positions = new[] { 0.0f, 0.5f, 1.0f };
                        lg.InterpolationColors = blend;
                        // Clipping to the filled width keeps the shimmer off the empty part of the
                        // track.
                        e.Graphics.SetClip(new Rectangle(0, 0, w, r.Height));
                        e.Graphics.FillRectangle(lg, band);
                        e.Graphics.ResetClip();
                    }
                }
            };
            body.Controls.Add(_bar);

            _detail = Text_(Brand.Body(9.75f), Line, inner, S(20));
            _detail.Margin = new Padding(0, 0, 0, S(12));
            body.Controls.Add(_detail);

            // ---- the first answer ----
            _card = new Panel { Size = new Size(inner, S(168)), Margin = new Padding(0, 0, 0, S(10)), BackColor = Brand.Navy };
            _card.Paint += (s, e) =>
            {
                bool prob = _view != null && _view.ProblemCard;
                Rectangle r = _card.ClientRectangle;
                // Problem mode swaps both fill and border to the red palette. The separator above
                // the footer is drawn only in normal mode and only when the footer has text.
                Glyphs.Card(e.Graphics, r, S(10), prob ? ProblemFill : Brand.FieldBg, prob ? ProblemBorder : Brand.FieldLine);
                if (!prob)
                {
                    if (_cardFooter.Visible && _cardFooter.Text.Length > 0)
                    {
                        using (Pen pen = new Pen(Brand.FieldLine))
                        {
                            int y = _cardFooter.Top - S(5);
                            e.Graphics.DrawLine(pen, S(14), y, _card.Width - S(14), y);
                        }
                    }
                }
            };

            // Usable width inside the card after S(14) of padding on each side.
            int inCard = inner - S(28);
            // Leaves S(80) at the right for the "View all" link.
            _cardTitle = Text_(Brand.Heading(9.75f), Color.White, inCard - S(80), S(20));
            _cardTitle.Location = new Point(S(14), S(10));
            _cardTitle.BackColor = Brand.FieldBg;
            // Passing S(14)+inCard as the right edge lines the link up with the card's inner right
            // edge.
            _cardViewAll = RightLink("View all", Brand.Body(9f), S(14) + inCard, S(10), S(20));
            _cardViewAll.Click += (s, e) => _tray.ViewActivityPublic();

            _card.Controls.Add(_cardTitle);
            _card.Controls.Add(_cardViewAll);

            for (int i = 0; i < 4; i++)
            {
                RowParts row = new RowParts();
                // Rows sit at 36, 60, 84 and 108 design pixels; the last one ends at 128, clear of
                // the footer at 140.
                int y = S(36) + i * S(24);
                row.Glyph = new Panel { Bounds = new Rectangle(S(14), y + S(2), S(16), S(16)), BackColor = Brand.FieldBg };
                row.Glyph.Paint += (s, e) =>
                {
                    if (row.Data == null) return;
                    Glyphs.Draw(e.Graphics, new RectangleF(0, 0, row.Glyph.Width, row.Glyph.Height), row.Data.Glyph, row.Data.Colour, 2.4f);
                };
                // Card width less S(26) for the glyph column and S(154) for the meta column (150
                // wide plus a 4-pixel gap).
                row.Text = Text_(Brand.Body(9.5f), Color.White, inCard - S(26) - S(154), S(20));
                row.Text.Tag = "trim-ok"; // the file name must be able to run off the right edge unchanged
                row.Text.TextAlign = ContentAlignment.MiddleLeft;
                row.Text.Location = new Point(S(14) + S(26), y);
                row.Text.BackColor = Brand.FieldBg;
                row.Meta = Text_(Brand.Body(8.75f), Brand.TextMuted, S(150), S(20));
                row.Meta.TextAlign = ContentAlignment.MiddleRight;
                row.Meta.Location = new Point(S(14) + inCard - S(150), y);
                row.Meta.BackColor = Brand.FieldBg;

                _card.Controls.Add(row.Glyph);
                _card.Controls.Add(row.Text);
                _card.Controls.Add(row.Meta);
                _rows.Add(row);
            }

            _cardFooter = Text_(Brand.Body(8.75f), Brand.TextMuted, inCard, S(18));
            _cardFooter.Location = new Point(S(14), S(140));
            _cardFooter.BackColor = Brand.FieldBg;
            _card.Controls.Add(_cardFooter);

            // The problem controls occupy the same area as the rows; RefreshNow shows exactly one
            // of the two sets.
            _probName = Text_(Brand.Heading(10f), Color.White, inCard, S(22));
            _probName.Tag = "trim-ok";
            _probName.Location = new Point(S(14), S(12));
            _probName.BackColor = ProblemFill;
            // A plain label with no ellipsis, S(54) tall, so a long reason wraps over several
            // lines instead of being trimmed.
            _probWhy = new Label
            {
                AutoSize = false,
                UseMnemonic = false,
                Font = Brand.Body(9.25f),
                ForeColor = ProblemText,
                BackColor = ProblemFill,
                Bounds = new Rectangle(S(14), S(36), inCard, S(54)),
            };
            _probWhere = Text_(Brand.Body(8.75f), ProblemMuted, inCard, S(18));
            _probWhere.Location = new Point(S(14), S(92));
            _probWhere.BackColor = ProblemFill;

            // Its caption and width are replaced by RefreshNow from the snapshot the first time a
            // problem card is shown.
            _probRetry = CardButton("Try again now", S(130), true);
            _probRetry.Location = new Point(S(14), S(120));
            _probRetry.Click += (s, e) =>
            {
                // Restart takes priority over choosing folders; if neither flag is set, the button
                // starts a sync.
                if (_view != null && _view.FirstIsRestart) ConnectionDoctor.AskRestartPc(this);
                else if (_view != null && _view.FirstIsChoose) _tray.ChooseFoldersPublic();
                else _tray.SyncNowPublic();
            };
            _probShow = CardButton("Show the file", S(120), false);
            _probShow.Location = new Point(S(14) + S(140), S(120));
            _probShow.Click += (s, e) =>
            {
                if (_view == null) return;
                // The flags are checked in order: retry, choose folders, log; with none set, it
                // reveals the problem file's path.
                if (_view.SecondIsRetry) _tray.SyncNowPublic();
                else if (_view.SecondIsChoose) _tray.ChooseFoldersPublic();
                else if (_view.SecondIsLog) _tray.ViewLogPublic();
                else _tray.ShowFilePublic(_view.ProblemPath);
            };

            _card.Controls.Add(_probName);
            _card.Controls.Add(_probWhy);
            _card.Controls.Add(_probWhere);
            _card.Controls.Add(_probRetry);
            _card.Controls.Add(_probShow);
            body.Controls.Add(_card);

            // ---- the second answer: what it means, or where everything is ----
            _card2 = new Panel { Size = new Size(inner, S(58)), Margin = new Padding(0, 0, 0, S(14)), BackColor = Brand.Navy };
            _card2.Paint += (s, e) =>
            {
                Rectangle r = _card2.ClientRectangle;
                Glyphs.Card(e.Graphics, r, S(10), Brand.FieldBg, Brand.FieldLine);
            };

            // Leaves S(150) at the right for the "Choose folders" link.
            _card2Title = Text_(Brand.Heading(9.75f), Color.White, inner - S(150), S(20));
            _card2Title.Location = new Point(S(14), S(8));
            _card2Title.BackColor = Brand.FieldBg;
            _card2Text = Text_(Brand.Body(9f), Brand.TextMuted, inner - S(28), S(20));
            _card2Text.Location = new Point(S(14), S(30));
            _card2Text.BackColor = Brand.FieldBg;
            // Right edge at inner - S(14) matches the card's inner padding.
            _card2Link = RightLink("Choose folders", Brand.Body(9.25f), inner - S(14), S(8), S(20));
            _card2Link.Click += (s, e) => _tray.ChooseFoldersPublic();

            _card2.Controls.Add(_card2Title);
            _card2.Controls.Add(_card2Text);
            _card2.Controls.Add(_card2Link);
            body.Controls.Add(_card2);

            // ---- the two actions ----
            _open = new Button
            {
                Text = "Open my Teltalor folder",
                FlatStyle = FlatStyle.Flat,
                Font = Brand.Heading(10.5f),
                Size = new Size(inner, S(44)),
                Margin = new Padding(0, 0, 0, S(8)),
                BackColor = Brand.Navy,
            };
            // With no border, the Paint handler below draws the button's whole appearance.
            _open.FlatAppearance.BorderSize = 0;
            _open.Paint += (s, e) =>
            {
                Rectangle r = _open.ClientRectangle;
                // Clearing to the page colour first keeps the corners outside the rounded shape
                // the same colour as the window.
                e.Graphics.Clear(Brand.Navy);
                Glyphs.Card(e.Graphics, r, S(9), _openHover ? Color.FromArgb(0x6E, 0xE2, 0xD7) : Brand.Aqua, Color.Empty);
                if (_openHover && Motion.Enabled)
                {
                    // One pass of light across it on hover, that is the whole of the sweep.
                    double t = (Motion.Now - _openHoverAt) / 0.7;
                    // t goes from 0 to 1 over 0.7 units after the hover began; once it reaches 1
                    // nothing is drawn, so the sweep plays once per entry.
                    if (t < 1)
                    {
                        // x eases from -0.3 to 1.3 of the width, and the slanted polygon spans
                        // x-20 to x+40. On a 400-wide button it starts at -140..-80 and ends at
                        // 500..560, fully outside at both ends.
                        float x = (float)(-0.3 + 1.6 * Motion.EaseInOutSine(t)) * r.Width;
                        using (GraphicsPath path = HeroScene.Rounded(new RectangleF(0, 0, r.Width, r.Height), S(9)))
                        using (SolidBrush lit = new SolidBrush(Color.FromArgb(90, Color.White)))
                        {
                            e.Graphics.SetClip(path);
                            e.Graphics.FillPolygon(lit, new[] { new PointF(x, 0), new PointF(x + S(40), 0), new PointF(x + S(20), r.Height), new PointF(x - S(20), r.Height) });
                            e.Graphics.ResetClip();
                        }
                    }
                }
                // The label is drawn last so it sits on top of the sweep.
                TextRenderer.DrawText(e.Graphics, _open.Text, _open.Font, r, Brand.NavyDeep, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Stores the hover start for the sweep timing and repaints at once; Frame keeps
            // repainting while the hover lasts.
            _open.MouseEnter += (s, e) => { _openHover = true; _openHoverAt = Motion.Now; _open.Invalidate(); };
            _open.MouseLeave += (s, e) => { _openHover = false; _open.Invalidate(); };
            _open.Click += (s, e) => _tray.OpenFolderPublic();
            body.Controls.Add(_open);
            // Gives the main action the initial keyboard focus.
            ActiveControl = _open;

            _together = new Button
            {
                Text = "Edit Together with your team",
                FlatStyle = FlatStyle.Flat,
                Font = Brand.Heading(10f),
                Size = new Size(inner, S(40)),
                Margin = new Padding(0, 0, 0, S(12)),
                BackColor = Brand.Navy,
                TabStop = true,
            };
            _together.FlatAppearance.BorderSize = 0;
            _together.Paint += (s, e) =>
            {
                Rectangle r = _together.ClientRectangle;
                Graphics g = e.Graphics;
                g.Clear(Brand.Navy);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                RectangleF surface = new RectangleF(0, 0, r.Width, r.Height);
                // Vertical (90°) gold gradient, swapped for a lighter pair while hovered.
                using (GraphicsPath path = HeroScene.Rounded(surface, S(9)))
                using (LinearGradientBrush fill = new LinearGradientBrush(surface, _togetherHover ? Color.FromArgb(0xFF, 0xD8, 0x73) : Gold, _togetherHover ? Color.FromArgb(0xF5, 0xB8, 0x3A) : GoldDeep, 90f))
                {
                    g.FillPath(fill, path);
                    if (_togetherHover && Motion.Enabled)
                    {
                        double t = (Motion.Now - _togetherHoverAt) / 0.7;
                        if (t < 1)
                        {
                            float x = (float)(-0.3 + 1.6 * Motion.EaseInOutSine(t)) * r.Width;
                            using (SolidBrush lit = new SolidBrush(Color.FromArgb(90, Color.White)))
                            {
                                g.SetClip(path);
                                g.FillPolygon(lit, new[] { new PointF(x, 0), new PointF(x + S(40), 0), new PointF(x + S(20), r.Height), new PointF(x - S(20), r.Height) });
                                g.ResetClip();
                            }
                        }
                    }
                }

                // The mark and the label move together as one group, centred: measure
                // both, work out the left edge of the group, then lay them out.
                Size textSize = TextRenderer.MeasureText(_together.Text, _together.Font);
                int markSize = S(20);
                int gap = S(8);
                // Example at scale 1 with text 220 wide on a 400-wide button: group = 20+8+220 =
                // 248, left = 76, so the mark covers 76..96 and the text starts at 104.
                int groupWidth = markSize + gap + textSize.Width;
                int left = (r.Width - groupWidth) / 2;

                EditTogetherWindow.DrawPeople(g, new RectangleF(left, (r.Height - markSize) / 2f, markSize, markSize), Brand.NavyDeep);
                // The text rectangle gets S(4) of slack beyond the measured width so NoPadding
                // drawing is not clipped.
                TextRenderer.DrawText(g, _together.Text, _together.Font, new Rectangle(left + markSize + gap, 0, textSize.Width + S(4), r.Height), Brand.NavyDeep, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            _tips = new ToolTip { InitialDelay = 300 };
            _tips.SetToolTip(_together, "Learn how you can edit a file together");
            _together.MouseEnter += (s, e) => { _togetherHover = true; _togetherHoverAt = Motion.Now; _together.Invalidate(); };
            _together.MouseLeave += (s, e) => { _togetherHover = false; _together.Invalidate(); };
            _together.Click += (s, e) => EditTogetherWindow.ShowGuide();
            body.Controls.Add(_together);

            _links = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Size = new Size(inner, S(46)), Margin = new Padding(0, 0, 0, S(10)), BackColor = Color.Transparent };
            body.Controls.Add(_links);

            var bottom = new Panel { Size = new Size(inner, S(18)), Margin = Padding.Empty, BackColor = Color.Transparent };
            _signedIn = Text_(Brand.Body(8.75f), Brand.TextMuted, inner / 2, S(18));
            _signedIn.Location = new Point(0, 0);
            // Each label takes half the width; the right one starts at inner - inner/2, so with an
            // odd width such as 401 it is 200 wide at x=201 and still ends at 401.
            _version = Text_(Brand.Body(8.75f), Brand.TextMuted, inner / 2, S(18));
            _version.TextAlign = ContentAlignment.TopRight;
            _version.Location = new Point(inner - inner / 2, 0);
            bottom.Controls.Add(_signedIn);
            bottom.Controls.Add(_version);
            body.Controls.Add(bottom);

            // Runs last because it touches every control created above.
            RefreshNow();
        }

        /// <summary>
        /// Visited links keep the normal colour, so a clicked link looks the same afterwards.
        /// </summary>
        private void StyleLink(LinkLabel l)
        {
            l.LinkColor = Brand.Aqua;
            l.ActiveLinkColor = Brand.Cyan;
            l.VisitedLinkColor = Brand.Aqua;
            l.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            l.UseMnemonic = false;
        }

        /// <summary>
        /// Measures the text, makes the label that wide plus S(4), and places it so its right edge
        /// sits at the given x.
        /// </summary>
        private LinkLabel RightLink(string text, Font font, int right, int top, int height)
        {
            var l = new LinkLabel { Text = text, AutoSize = false, Font = font };
            StyleLink(l);
            l.BackColor = Brand.FieldBg;
            l.Padding = Padding.Empty;
            int width = TextRenderer.MeasureText(text, font).Width + S(4);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Bounds = new Rectangle(right - width, top, width, height);
            return l;
        }

        /// <summary>
        /// A strong button gets the red border on the problem fill; a plain one blends into the
        /// card field.
        /// </summary>
        private Button CardButton(string text, int width, bool strong)
        {
            var b = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = strong ? Glyphs.Red : Brand.FieldLine, BorderSize = 1 },
                BackColor = strong ? ProblemFill : Brand.FieldBg,
                ForeColor = Color.White,
                Font = strong ? Brand.Heading(9f) : Brand.Body(9f),
                Size = new Size(width, S(32)),
                UseMnemonic = false,
            };
            return b;
        }

        /// <summary>
        /// Reads a fresh snapshot and applies it everywhere. Any exception ends this pass silently,
        /// and the next tick runs it again.
        /// </summary>
        public void RefreshNow()
        {
            try
            {
                // The timers and the BeginInvoke in UpdateStatus can still reach here after the
                // form is disposed.
                if (IsDisposed) return;

                StatusView v = _tray.Snapshot();
                // True when there was no earlier view, or when glyph, colour, percent or the
                // problem flag differ. Short-circuiting means _view.ProblemCard is read only when
                // _view is not null.
                bool changedState = !(_view != null && _view.Glyph == v.Glyph && _view.Colour == v.Colour && _view.Percent == v.Percent)
                    || _view.ProblemCard != v.ProblemCard;
                _view = v;

                // Compared before the scene's values are overwritten below, so the test sees the
                // old state.
                bool changedScene = !(_hero.State == v.State && _hero.Colour == v.Colour && _hero.Percent == v.Percent) || _hero.Flow != v.Flow;
                _hero.State = v.State;
                _hero.Colour = v.Colour;
                _hero.Percent = v.Percent;
                _hero.Flow = v.Flow;
                // A sync with zero flow is shown as the scene's checking state.
                _hero.Checking = v.State == TrayState.Syncing && v.Flow == 0;
                // While the animation runs, Frame repaints the scene anyway; an explicit repaint
                // is needed only when it is stopped.
                if (changedScene && !_anim.Enabled) _hero.Invalidate();

                Set(_headline, v.Headline);
                Set(_subline, v.Subline);
                // Must follow the subline update, since it measures the new text.
                PlaceStateWords(v.Subline);
                Set(_detail, v.Detail);

                // the first answer
                _cardTitle.Visible = !v.ProblemCard;
                _cardViewAll.Visible = !v.ProblemCard && v.CardViewAll;
                Set(_cardTitle, v.CardTitle);
                for (int i = 0; i < _rows.Count; i++)
                {
                    RowParts row = _rows[i];
                    // A row has no data in problem mode or when the snapshot has fewer rows than
                    // this index.
                    CardRow data = !v.ProblemCard && i < v.Rows.Count ? v.Rows[i] : null;
                    bool rowChanged = !Same(row.Data, data);
                    // Flashes only rows that changed and now hold data, after the first refresh,
                    // with motion on; e.g. a new file landing in row 0 sets FlashAt, and Frame
                    // fades it out.
                    if (rowChanged && data != null && _drawnOnce && Motion.Enabled) row.FlashAt = Motion.Now;
                    row.Data = data;
                    row.Glyph.Visible = data != null;
                    row.Text.Visible = !v.ProblemCard;
                    row.Meta.Visible = data != null;
                    // Only the first row shows "Nothing yet.", and only in normal mode with an
                    // empty snapshot; other empty rows are blank.
                    Set(row.Text, data == null ? (i == 0 && !v.ProblemCard && v.Rows.Count == 0 ? "Nothing yet." : "") : data.Text);
                    row.Text.ForeColor = data == null ? Brand.TextMuted : Color.White;
                    row.Text.Font = data != null && data.Bold ? Brand.Heading(9.5f) : Brand.Body(9.5f);
                    Set(row.Meta, data == null ? "" : data.Meta);
                    if (rowChanged) row.Glyph.Invalidate();
                }
                _cardFooter.Visible = !v.ProblemCard;
                Set(_cardFooter, v.CardFooter);

                // The problem controls are visible exactly when the title, rows and footer are
                // hidden.
                Control[] probControls = new Control[] { _probName, _probWhy, _probWhere, _probRetry, _probShow };
                foreach (Control c in probControls) c.Visible = v.ProblemCard;
                if (v.ProblemCard)
                {
                    Set(_probName, v.ProblemName);
                    Set(_probWhy, v.ProblemWhy);
                    Set(_probWhere, v.ProblemWhere);
                    // The buttons are resized only when a caption changes; the second button is
                    // then placed S(10) after the first one's new right edge.
                    if (_probRetry.Text != v.RetryText || _probShow.Text != v.SecondText)
                    {
                        _probRetry.Text = v.RetryText;
                        _probShow.Text = v.SecondText;
                        _probRetry.Width = ButtonWidth(_probRetry);
                        _probShow.Width = ButtonWidth(_probShow);
                        _probShow.Left = _probRetry.Right + S(10);
                    }
                }

                // the second answer
                if (v.MeaningCard)
                {
                    Set(_card2Title, "What it means for you");
                    Set(_card2Text, v.Meaning);
                    _card2Link.Visible = false;
                }
                else
                {
                    Set(_card2Title, "On this PC");
                    Set(_card2Text, v.OnThisPc);
                    _card2Link.Visible = true;
                }

                // the links
                string sig = Signature(v.Links);
                // Comparing by text alone avoids clearing and recreating link labels every second.
                if (sig != _linkSignature)
                {
                    _linkSignature = sig;
                    // Suspending layout lets the flow panel arrange the new links once, after all
                    // of them are added.
                    _links.SuspendLayout();
                    _links.Controls.Clear();
                    foreach (StatusLink link in v.Links)
                    {
                        var l = new LinkLabel { Text = link.Text, AutoSize = true, Font = Brand.Body(9.75f) };
                        StyleLink(l);
                        l.BackColor = Color.Transparent;
                        l.Margin = new Padding(0, 0, S(16), S(6));
                        // Copying to a local gives each label's handler the action of its own
                        // link.
                        Action act = link.Click;
                        l.Click += (s, e) => act();
                        _links.Controls.Add(l);
                    }
                    _links.ResumeLayout();
                }

                Set(_signedIn, v.SignedIn);
                Set(_version, v.VersionLine);

                // From here on, row changes count as real changes and flash.
                _drawnOnce = true;
                // Restarts the animation if motion was switched on while the window was open; if
                // it was switched off, stops it and repaints a still scene.
                if (Visible && Motion.Enabled && !_anim.Enabled) _anim.Start();
                if (!Motion.Enabled && _anim.Enabled) { _anim.Stop(); _hero.Invalidate(); }

                // Repaint the pieces whose meaning may have changed. The card is only
                // painted when its sync state or its problem flag changed.
                if (changedState)
                {
                    _glyph.Invalidate();
                    _bar.Invalidate();
                    _card.Invalidate();
                }
                else
                {
                    // The bar is repainted on every refresh either way, so percent and shimmer
                    // stay current.
                    _bar.Invalidate();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on each tick of the animation timer.
        /// </summary>
        private void Frame()
        {
            try
            {
                // Stops itself once hidden or disposed; VisibleChanged starts it again on the next
                // show.
                if (IsDisposed || !Visible) { _anim.Stop(); return; }
                // With motion disabled, it stops and paints one final still frame.
                if (!Motion.Enabled) { _anim.Stop(); _hero.Invalidate(); return; }

                _hero.Invalidate();
                // Only a syncing bar carries the moving shimmer, so the bar is otherwise left
                // alone.
                if (_view != null && _view.State == TrayState.Syncing) _bar.Invalidate();
                if (_openHover) _open.Invalidate();
                if (_togetherHover) _together.Invalidate();

                double now = Motion.Now;
                foreach (RowParts row in _rows)
                {
                    if (row.FlashAt < 0) continue;
                    // The highlight fades over 1.2 units of Motion.Now. At t >= 1 the row returns
                    // to plain FieldBg and FlashAt goes back to -1, so it is skipped afterwards.
                    double t = (now - row.FlashAt) / 1.2;
                    Color c = t >= 1 ? Brand.FieldBg : Motion.Mix(Flash, Brand.FieldBg, Motion.EaseOutCubic(t));
                    if (t >= 1) row.FlashAt = -1;
                    row.Text.BackColor = c;
                    row.Meta.BackColor = c;
                    row.Glyph.BackColor = c;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Exposes the header scene to callers outside the window.
        /// </summary>
        public HeroScene Scene { get { return _hero; } }

        /// <summary>
        /// Lays out the header for a one- or two-line subline. Text wider than the label minus S(6)
        /// counts as two lines, and a failed measurement keeps one line. A single line moves the
        /// group down S(7), putting the headline at 7 and the subline at 36; two lines put them at
        /// 0 and 29. Nothing moves while the line count stays the same.
        /// </summary>
        private void PlaceStateWords(string subline)
        {
            int lines = 1;
            try
            {
                if (TextRenderer.MeasureText(subline ?? "", _subline.Font).Width > _subline.Width - S(6)) lines = 2;
            }
            catch (Exception) { }
            if (lines == _sublineLines) return;
            _sublineLines = lines;
            int rise = lines == 1 ? S(7) : 0;
            _glyph.Location = new Point(0, rise + S(1));
            _headline.Location = new Point(0, rise);
            _subline.Location = new Point(0, rise + S(29));
        }

        /// <summary>
        /// At least S(120) wide, otherwise the text width plus S(30); e.g. text measuring 90 gives
        /// 120, and text measuring 110 gives 140.
        /// </summary>
        private int ButtonWidth(Button b)
        {
            return Math.Max(S(120), TextRenderer.MeasureText(b.Text, b.Font).Width + S(30));
        }

        /// <summary>
        /// Treats null as empty and writes only when the text differs, so unchanged labels are not
        /// reassigned every second.
        /// </summary>
        private static void Set(Control c, string text)
        {
            string t = text ?? "";
            if (c.Text != t) c.Text = t;
        }

        /// <summary>
        /// Both null is equal and one null is not; otherwise every shown field must match. The
        /// object casts compare references.
        /// </summary>
        private static bool Same(CardRow a, CardRow b)
        {
            if (a == null || b == null) return (object)a == (object)b;
            return a.Glyph == b.Glyph && a.Colour == b.Colour && a.Text == b.Text && a.Meta == b.Meta && a.Bold == b.Bold;
        }

        /// <summary>
        /// Builds "A|B|" from the link texts; an empty list gives "", the initial signature, so no
        /// rebuild happens.
        /// </summary>
        private static string Signature(List<StatusLink> links)
        {
            var sb = new System.Text.StringBuilder();
            foreach (StatusLink l in links) sb.Append(l.Text).Append('|');
            return sb.ToString();
        }

        /// <summary>
        /// Ignores its arguments, because RefreshNow reads a fresh snapshot anyway. The refresh is
        /// posted to the UI thread, and nothing happens before the window handle exists.
        /// </summary>
        public void UpdateStatus(string status, SyncProgress progress)
        {
            MethodInvoker act = delegate { RefreshNow(); };
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(act);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Refreshes synchronously on the calling thread.
        /// </summary>
        public void Refresh_() { RefreshNow(); }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close hides the window, which stops the timers through VisibleChanged; any
            // other close reason closes the form normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else base.OnFormClosing(e);
        }
    }
}
