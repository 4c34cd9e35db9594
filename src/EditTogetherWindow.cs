/*
 * A Windows Forms window that explains the Edit Together feature. ShowGuide reuses the window it
 * last opened rather than creating a second one. The constructor adds an animated picture,
 * numbered steps, bullet notes and two buttons to a container built by Ui.PrepareForm. A 33 ms
 * timer then keeps repainting the picture. The nested Art control draws one frame from a time
 * value in a design space 440 units wide, repeating every 9 seconds: two cursors fill grid cells,
 * a "Saved" pill pops in, and a file icon flies to a PC drawing. When Motion.Enabled is false, the
 * timer stops on its first tick and Art paints one fixed moment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// "Edit together" explainer. The graphic shows two people filling one spreadsheet, then the
    /// saved file going to everyone's PC.
    /// </summary>
    internal class EditTogetherWindow : Form
    {
        private const int DesignWidth = 480;

        /// <summary>Opens the website. Set from outside this window.</summary>
        public static Action OpenWebsite;

        private readonly Art _art;
        private readonly Timer _timer;
        /// <summary>
        /// The window ShowGuide hands back; FormClosed sets it to null so the next call builds a
        /// fresh window.
        /// </summary>
        private static EditTogetherWindow _open;

        /// <summary>
        /// Each entry becomes one StepRow, numbered from 1 in array order.
        /// </summary>
        public static readonly string[] Steps = {
            "Put the file in a folder you share with your team. A file in your own private files cannot be opened together.",
            "Everyone signs in at cloudportal.example with the same username and password as this app.",
            "Click once on the file, then press the blue Edit Together button at the top. (Or right-click the file and choose Edit Together.) It opens in a new tab.",
            "Everyone else does the same with the same file. You see each other's typing as it happens." };

        /// <summary>
        /// Each entry becomes one bulleted label under the "Good to know" heading.
        /// </summary>
        public static readonly string[] GoodToKnow = {
            "Everyone must open it with Edit Together. Someone who opens the file the normal way can only read it.",
            "It saves by itself, every few minutes and when the last person closes it. The saved file then arrives on everyone's PC as normal.",
            "Works with Excel, Word and PowerPoint files. As many people as you like can be in a file at once.",
            "Don't open the same file in Excel on your PC at the same time - you would end up with a separate copy.",
            "Macros don't run in it. Ordinary sheets, formulas, filters and charts all work." };

        public static void ShowGuide()
        {
            try
            {
                // IsDisposed is checked as well as null, so a window that was disposed without
                // FormClosed running is replaced rather than activated.
                if (_open != null && !_open.IsDisposed) { _open.Activate(); return; }
                // Any exception while creating or showing the window is swallowed, so a failure
                // leaves no window and no error.
                _open = new EditTogetherWindow();
                _open.Show();
                _open.Activate();
            }
            catch (Exception) { }
        }

        public EditTogetherWindow()
        {
            _timer = new Timer();

            // Every later control goes into the container this returns, in the order it is added.
            var content = Ui.PrepareForm(this, "Edit Together - Teltalor Pro Cloud Drive", DesignWidth,
                "Edit Together", "Work in the same file as your team, at the same time.");
            MinimizeBox = true;
            ShowInTaskbar = true;
            // w is the usable width of the container, and every child below is sized to it.
            int w = Ui.Inner(content);

            _art = new Art();
            // Only the height is set from a design value; Art itself scales its drawing by width
            // alone.
            _art.Size = new Size(w, Ui.Scale(this, 168));
            _art.Margin = new Padding(0, 0, 0, Ui.Scale(this, 14));
            content.Controls.Add(_art);

            content.Controls.Add(Heading("How to use it", w, 0));
            for (int i = 0; i < Steps.Length; i++)
                content.Controls.Add(new StepRow(this, i + 1, Steps[i], w));

            content.Controls.Add(Heading("Good to know", w, Ui.Scale(this, 8)));
            foreach (string g in GoodToKnow)
            {
                // Six scaled pixels are taken off the width to make room for the 4-pixel left
                // margin set below. UseMnemonic is off so an ampersand prints as itself instead of
                // underlining the next letter.
                Label l = Ui.Body(this, "•  " + g, w - Ui.Scale(this, 6));
                l.ForeColor = ColorTranslator.FromHtml("#D7E2EE");
                l.UseMnemonic = false;
                l.Margin = new Padding(Ui.Scale(this, 4), 0, 0, Ui.Scale(this, 5));
                content.Controls.Add(l);
            }

            var open = Ui.Primary(this, "Open Secure My Files", Ui.Scale(this, 200), 38);
            open.Click += (s, e) =>
            {
                var a = OpenWebsite;
                // The delegate is copied before the null check and its exceptions are swallowed,
                // so a failing handler cannot close or crash the window.
                if (a != null) { try { a(); } catch (Exception) { } }
            };
            var bye = Ui.Secondary(this, "Close", Ui.Scale(this, 100), 38);
            bye.Click += (s, e) => Close();
            Panel row = Ui.ButtonRow(this, w, open, bye);
            row.Margin = new Padding(0, Ui.Scale(this, 10), 0, 0);
            content.Controls.Add(row);

            // Enter presses the Open button and Escape presses Close.
            AcceptButton = open;
            CancelButton = bye;

            // A 33 ms interval gives roughly 30 repaints a second.
            _timer.Interval = 33;
            // When motion is off, the first tick repaints once and stops the timer, and Art then
            // keeps painting its fixed still frame.
            _timer.Tick += (s, e) => { _art.Invalidate(); if (!Motion.Enabled) _timer.Stop(); };
            Shown += (s, e) => { _timer.Start(); _art.Invalidate(); };
            // Stopping the timer here ends the repaints, and clearing _open makes ShowGuide build
            // a new window next time.
            FormClosed += (s, e) => { _timer.Stop(); _open = null; };
        }

        /// <summary>Two people's heads and shoulders in outline, scaled to the rectangle.</summary>
        public static void DrawPeople(Graphics g, System.Drawing.RectangleF r, Color colour)
        {
            // The figure is designed in a 24-unit box and only the width sets the scale. For
            // example, a 48-wide rectangle gives s = 2 and a pen 3.8 pixels wide.
            float s = r.Width / 24f;
            using (var pen = new Pen(colour, 1.9f * s))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawEllipse(pen, r.X + 12.5f * s, r.Y + 2f * s, 7f * s, 7f * s);
                // GDI+ angles run clockwise from the x-axis, so a sweep from 200° through 340° is
                // the upper part of the circle, which reads as shoulders under the head.
                g.DrawArc(pen, r.X + 11f * s, r.Y + 12f * s, 12f * s, 12f * s, 200f, 140f);
                g.DrawEllipse(pen, r.X + 3.5f * s, r.Y + 4f * s, 8f * s, 8f * s);
                g.DrawArc(pen, r.X + 1f * s, r.Y + 14.5f * s, 13f * s, 13f * s, 190f, 160f);
            }
        }

        private Label Heading(string text, int w, int top)
        {
            // A MaximumSize height of 0 leaves the height free, so AutoSize wraps the heading at
            // w. The top margin comes from the caller, which lets the second heading sit further
            // from the steps above it.
            return new Label
            {
                Text = text,
                Font = Brand.Heading(10.5f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true,
                MaximumSize = new Size(w, 0),
                Margin = new Padding(0, top, 0, Ui.Scale(this, 8))
            };
        }

        /// <summary>A numbered disc followed by the step's text.</summary>
        private class StepRow : Panel
        {
            private readonly int _n;
            private readonly int _disc;

            /// <summary>
            /// The label is measured and sized by hand with AutoSize off, so the row can read its
            /// real wrapped height. The row is then made tall enough for both the disc and the
            /// text. For example, a one-line label 17 pixels high at y 3 gets size 19 and a bottom
            /// of 22, and the row takes max(26 + 2, 24) = 28.
            /// </summary>
            public StepRow(Control scaleFrom, int n, string text, int w)
            {
                _n = n;
                _disc = Ui.Scale(scaleFrom, 26);
                int gap = Ui.Scale(scaleFrom, 12);
                BackColor = Color.Transparent;
                Margin = new Padding(0, 0, 0, Ui.Scale(scaleFrom, 9));
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

                int textWidth = w - _disc - gap;
                Label label = Ui.Body(scaleFrom, text, textWidth);
                label.Font = Brand.Body(9.5f);
                label.ForeColor = Color.White;
                label.UseMnemonic = false;
                Size measured = TextRenderer.MeasureText(text, label.Font, new Size(textWidth, int.MaxValue),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                label.AutoSize = false;
                label.Size = new Size(textWidth, measured.Height + 2);
                label.Location = new Point(_disc + gap, Ui.Scale(scaleFrom, 3));
                Controls.Add(label);
                // Two spare pixels under the disc keep its anti-aliased edge from being clipped by
                // the row's bottom.
                Size = new Size(w, Math.Max(_disc + 2, label.Bottom + 2));
            }

            /// <summary>
            /// Only the disc and its number are painted here; the child label covers the area to
            /// the right of the disc.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var disc = new SolidBrush(Brand.Aqua))
                    e.Graphics.FillEllipse(disc, 0, 0, _disc, _disc);
                TextRenderer.DrawText(e.Graphics, _n.ToString(), Brand.Heading(9.5f),
                    new Rectangle(0, 0, _disc, _disc), Brand.NavyDeep,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // ------------------------------------------------------------------- animation

        /// <summary>A spreadsheet with two people editing different cells, and the saved file travelling to everyone's PC.</summary>
        public class Art : Control
        {
            // The cells each person fills, in order.
            private static readonly int[,] YouCells = { { 1, 1 }, { 2, 1 }, { 3, 1 }, { 1, 2 }, { 2, 2 }, { 3, 2 } };
            /// <summary>
            /// Each pair is {column, row} in CellRect order. Indexes start at 1 because column 0
            /// and row 0 are the shaded header band.
            /// </summary>
            private static readonly int[,] ThemCells = { { 1, 4 }, { 2, 4 }, { 3, 4 }, { 4, 1 }, { 4, 2 }, { 4, 4 } };
            private static readonly Color You = ColorTranslator.FromHtml("#4FD1C5");
            private static readonly Color Them = ColorTranslator.FromHtml("#F5A524");
            /// <summary>
            /// Length of one animation cycle in seconds; Draw takes the time modulo this value.
            /// </summary>
            public const double Loop = 9d;

            public Art()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Brand.Navy;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    // 7.7 is the frame shown when motion is off. Tracing Draw at t = 7.7: both
                    // people are past their sixth cell, the Saved pill is 0.3 s into its 0.4 s
                    // pop, and the file icon is hidden because its flight starts at 7.75.
                    Draw(e.Graphics, ClientSize, Motion.Enabled ? Motion.Now : 7.7);
                }
                catch (Exception) { }
            }

            public void Draw(Graphics g, Size size, double now)
            {
                // The scene is laid out 440 units wide: the sheet frame spans 0 to 330 and the PC
                // spans 352 to 432. Everything is then scaled uniformly by the control's width.
                float s = size.Width / 440f;
                g.Clear(Brand.Navy);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // Saved here and restored at the end, so the scale transform does not carry over
                // to later drawing on the same Graphics.
                GraphicsState st = g.Save();
                g.ScaleTransform(s, s);
                double t = now % Loop;

                var frame = new System.Drawing.RectangleF(0.5f, 0.5f, 330f, 167f);
                using (GraphicsPath path = HeroScene.Rounded(frame, 12f))
                using (var fill = new SolidBrush(ColorTranslator.FromHtml("#10234A")))
                using (var line = new Pen(Brand.FieldLine, 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(line, path);
                }

                using (var fill = new SolidBrush(ColorTranslator.FromHtml("#0A1834")))
                    g.FillRectangle(fill, 1f, 22f, 329f, 1f);

                Color[] lights = { ColorTranslator.FromHtml("#F87171"), ColorTranslator.FromHtml("#FBBF24"), ColorTranslator.FromHtml("#34D399") };
                for (int i = 0; i < 3; i++)
                    using (var dot = new SolidBrush(Motion.Alpha(lights[i], 200)))
                        g.FillEllipse(dot, 10f + i * 11f, 8f, 7f, 7f);
                using (var font = new Font(Brand.Body(9f).FontFamily, 10f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Brand.TextMuted))
                    g.DrawString("Edit Together  ·  Budget.xlsx", font, brush, 50f, 5f);

                // The two avatars.
                Face(g, new PointF(300f, 11f), You, "Y");
                // Them is drawn after You and 16 units to its left. Because each avatar is 17
                // wide, the colleague's disc overlaps yours.
                Face(g, new PointF(284f, 11f), Them, "C");

                // Five by five grid.
                float gridX = 14f, gridY = 32f, cw = 60f, rh = 22f;
                const int cols = 5, rows = 5;
                using (var line = new Pen(Motion.Alpha(Brand.FieldLine, 200), 1f))
                {
                    // Six vertical and six horizontal lines bound the five columns and five rows.
                    for (int i = 0; i <= cols; i++) g.DrawLine(line, gridX + i * cw, gridY, gridX + i * cw, gridY + rows * rh);
                    for (int i = 0; i <= rows; i++) g.DrawLine(line, gridX, gridY + i * rh, gridX + cols * cw, gridY + i * rh);
                }
                using (var head = new SolidBrush(Motion.Alpha(Color.White, 14)))
                {
                    g.FillRectangle(head, gridX, gridY, cols * cw, rh);
                    g.FillRectangle(head, gridX, gridY, cw, rows * rh);
                }
                using (var ink = new SolidBrush(Motion.Alpha(Brand.TextMuted, 120)))
                {
                    // The short grey bars stand in for header text in the top row and left column,
                    // skipping the corner cell.
                    for (int i = 1; i < cols; i++) g.FillRectangle(ink, gridX + i * cw + 10f, gridY + 10f, 22f, 4f);
                    for (int i = 1; i < rows; i++) g.FillRectangle(ink, gridX + 10f, gridY + i * rh + 10f, 30f, 4f);
                }

                // Each person fills one cell every 1.1 s, starting at 0.3 s and 0.85 s. You finish
                // at 0.3 + 6 × 1.1 = 6.9 s and the colleague at 7.45 s, just after the save at 7.4
                // s.
                DrawPerson(g, YouCells, You, "You", t, 0.3, gridX, gridY, cw, rh);
                DrawPerson(g, ThemCells, Them, "Colleague", t, 0.85, gridX, gridY, cw, rh);

                // "Saved" tick.
                double savedIn = 7.4;
                // The pill's growth is eased over 0.4 s from 7.4 s. Before that the argument is
                // negative, and the t > savedIn test keeps the pill hidden. The width is never
                // drawn below 20% of 78, and the X position slides from 238 to 244.
                float tick = Motion.EaseOutBack((t - savedIn) / 0.4);
                if (t > savedIn && tick > 0.02f)
                {
                    var pill = new System.Drawing.RectangleF(244f - 6f * (1f - tick), 145f, 78f * Math.Max(0.2f, tick), 18f);
                    using (GraphicsPath path = HeroScene.Rounded(pill, 10f))
                    using (var fill = new SolidBrush(Motion.Alpha(Glyphs.Green, (int)(230f * Math.Min(1f, tick)))))
                        g.FillPath(fill, path);
                    // The tick and the word "Saved" appear only once the pill is more than 60%
                    // grown, so the text never spills out of a narrow pill.
                    if (tick > 0.6f)
                    {
                        Glyphs.Draw(g, new System.Drawing.RectangleF(pill.X + 6f, pill.Y + 3f, 12f, 12f), GlyphKind.Done, Brand.NavyDeep, 2f);
                        using (var font = new Font(Brand.Heading(9f).FontFamily, 10.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var brush = new SolidBrush(Brand.NavyDeep))
                            g.DrawString("Saved", font, brush, pill.X + 22f, pill.Y + 2f);
                    }
                }

                // Device the file lands on.
                var dev = new System.Drawing.RectangleF(352f, 58f, 80f, 54f);
                using (GraphicsPath path = HeroScene.Rounded(dev, 7f))
                using (var fill = new SolidBrush(ColorTranslator.FromHtml("#10234A")))
                using (var line = new Pen(Motion.Alpha(Brand.Aqua, 150), 1.6f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(line, path);
                }
                using (var stand = new SolidBrush(Brand.FieldLine))
                {
                    g.FillRectangle(stand, dev.X + 34f, dev.Bottom, 12f, 9f);
                    g.FillRectangle(stand, dev.X + 22f, dev.Bottom + 9f, 36f, 4f);
                }
                using (var font = new Font(Brand.Body(9f).FontFamily, 9.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Brand.TextMuted))
                using (var fmt = new StringFormat())
                {
                    fmt.Alignment = StringAlignment.Center;
                    g.DrawString("Everyone's PC", font, brush, new System.Drawing.RectangleF(338f, 132f, 108f, 14f), fmt);
                }

                // The saved file travels from the sheet to everyone's PC.
                double flyOut = t - (savedIn + 0.35);
                float k = Motion.EaseInOutSine(flyOut / 0.9);
                bool arrived = t >= savedIn + 1.25 || t < 0.6;
                var onGrid = new PointF(330f, 120f);
                var atApp = new PointF(392f, 84f);
                // Before the flight, the point (-100, -100) marks "not visible", and the X > 0
                // check below skips drawing it. In flight, the icon follows a cubic Bezier from
                // the sheet's corner to the PC screen.
                PointF at = arrived ? atApp : (flyOut <= 0d ? new PointF(-100f, -100f)
                    : Motion.Bezier(onGrid, new PointF(350f, 70f), new PointF(370f, 50f), atApp, k));
                if (at.X > 0f)
                    FileIcon(g, at, arrived ? 1f : 0.85f + 0.15f * k);
                g.Restore(st);
            }

            private static void DrawPerson(Graphics g, int[,] cells, Color colour, string name,
                double t, double start, float gx, float gy, float cw, float rh)
            {
                int count = cells.GetLength(0);
                double step = 1.1;
                // raw counts cells elapsed: its whole part is the current cell and its fraction is
                // progress within that cell. For example, You at t = 2.0 gives raw = (2.0 − 0.3) /
                // 1.1 ≈ 1.55, so cell 0 is done and cell 1 is 55% through.
                double raw = (t - start) / step;
                int idx = (int)Math.Floor(raw);
                if (idx < 0) idx = -1;                              // Have not started yet.

                // Cells already done.
                using (var ink = new SolidBrush(Motion.Alpha(Color.White, 170)))
                    for (int i = 0; i < Math.Min(idx, count); i++)
                    {
                        var r = CellRect(cells[i, 0], cells[i, 1], gx, gy, cw, rh);
                        // The bar width cycles 36, 30 and 24 by position, so filled cells do not
                        // look identical.
                        g.FillRectangle(ink, r.X + 8f, r.Y + 10f, 36f - (i % 3) * 6f, 4f);
                    }

                // This keeps idx a valid index for the cursor. Before the start it also points at
                // the last cell, but raw < 0 below prevents that cursor from being drawn.
                if (idx < 0 || idx >= count) idx = count - 1;       // After the last cell, stay on it.
                double sub = Math.Max(0d, Math.Min(1d, raw - Math.Floor(raw)));
                // Once every cell is done, the last cell stays fully filled instead of restarting
                // its fraction.
                if (raw >= count) sub = 1d;
                var cur = CellRect(cells[idx, 0], cells[idx, 1], gx, gy, cw, rh);
                if (raw >= 0d)
                {
                    // Glides from the cell before, so you can see the cursor move around the sheet.
                    if (idx > 0 && sub < 0.25 && raw < count)
                    {
                        var prev = CellRect(cells[idx - 1, 0], cells[idx - 1, 1], gx, gy, cw, rh);
                        float f = Motion.EaseOutCubic(sub / 0.25);
                        cur = new System.Drawing.RectangleF(prev.X + (cur.X - prev.X) * f, prev.Y + (cur.Y - prev.Y) * f, cur.Width, cur.Height);
                    }
                    // Typing runs from 25% to 85% of the cell's time. For example, sub = 0.55
                    // gives (0.55 − 0.25) / 0.6 = 0.5, a half-length bar.
                    float fill = raw >= count ? 1f : Motion.Clamp01((sub - 0.25) / 0.6);
                    using (var ink = new SolidBrush(Motion.Alpha(Color.White, 220)))
                        if (fill > 0f)
                            g.FillRectangle(ink, cur.X + 8f, cur.Y + 10f, (36f - (idx % 3) * 6f) * fill, 4f);
                    using (var pen = new Pen(colour, 2f))
                        g.DrawRectangle(pen, cur.X + 1f, cur.Y + 1f, cur.Width - 2f, cur.Height - 2f);
                    using (var font = new Font(Brand.Heading(9f).FontFamily, 9f, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        SizeF sz = g.MeasureString(name, font);
                        // The name tag sits right-aligned just above the cursor's cell, 6 units
                        // wider than the measured name.
                        var tag = new System.Drawing.RectangleF(cur.Right - sz.Width - 6f, cur.Y - 13f, sz.Width + 6f, 13f);
                        using (var fill2 = new SolidBrush(colour)) g.FillRectangle(fill2, tag);
                        using (var brush = new SolidBrush(Brand.NavyDeep)) g.DrawString(name, font, brush, tag.X + 2f, tag.Y);
                    }
                }
            }

            private static System.Drawing.RectangleF CellRect(int col, int row, float gx, float gy, float cw, float rh)
            {
                // Column and row are grid indexes, not pixels; index 0 in either is the header
                // band.
                return new System.Drawing.RectangleF(gx + col * cw, gy + row * rh, cw, rh);
            }

            /// <summary>
            /// The darker 17-unit disc behind the 14-unit colour disc gives each avatar a rim,
            /// which separates the two where they overlap.
            /// </summary>
            private static void Face(Graphics g, PointF c, Color colour, string letter)
            {
                using (var edge = new SolidBrush(ColorTranslator.FromHtml("#10234A")))
                    g.FillEllipse(edge, c.X - 8.5f, c.Y - 8.5f, 17f, 17f);
                using (var fill = new SolidBrush(colour))
                    g.FillEllipse(fill, c.X - 7f, c.Y - 7f, 14f, 14f);
                using (var font = new Font(Brand.Heading(9f).FontFamily, 8.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Brand.NavyDeep))
                using (var fmt = new StringFormat())
                {
                    fmt.Alignment = StringAlignment.Center;
                    fmt.LineAlignment = StringAlignment.Center;
                    g.DrawString(letter, font, brush, new System.Drawing.RectangleF(c.X - 7f, c.Y - 7f, 14f, 14f), fmt);
                }
            }

            private static void FileIcon(Graphics g, PointF c, float s)
            {
                // s scales an 18 × 22 page centred on c. The folded corner is a 6-unit triangle at
                // the top right.
                var page = new System.Drawing.RectangleF(c.X - 9f * s, c.Y - 11f * s, 18f * s, 22f * s);
                using (var fill = new SolidBrush(Color.White))
                using (GraphicsPath path = HeroScene.Rounded(page, 2.5f * s))
                    g.FillPath(fill, path);
                using (var fold = new SolidBrush(ColorTranslator.FromHtml("#C9D6E6")))
                    g.FillPolygon(fold, new[] {
                        new PointF(page.Right - 6f * s, page.Y),
                        new PointF(page.Right, page.Y + 6f * s),
                        new PointF(page.Right - 6f * s, page.Y + 6f * s) });
                using (var line = new Pen(Glyphs.Green, 1.6f * s))
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // The three green rows are 4 units apart, starting 10 units below the top
                        // of the page.
                        float y = page.Y + 10f * s + i * 4f * s;
                        g.DrawLine(line, page.X + 3.5f * s, y, page.Right - 3.5f * s, y);
                    }
                    // A vertical line through the rows, so the page reads as a sheet.
                    g.DrawLine(line, c.X - 1f * s, page.Y + 9f * s, c.X - 1f * s, page.Bottom - 3.5f * s);
                }
            }
        }
    }
}
