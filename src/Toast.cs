/*
 * A borderless, topmost notification window that slides into the bottom-right corner of the
 * primary screen, shows a countdown bar, and leaves on timeout, on click or through its close box.
 * Each call to Show records the text in Recorded and, unless NeverShow is set, builds a toast and
 * passes it to ShowSoon. ShowSoon adds it to the shared Open list, capped at three, and Restack
 * recomputes every open toast's resting point. A 16 ms timer drives Step, which animates entry and
 * exit, pauses the countdown while hovered and calls Dismiss when the life runs out. Dismiss marks
 * the exit and Finish unlists, closes and restacks. OnPaint passes the spent fraction to Draw,
 * which paints in design units and also stores the close-box hit area that clicks test against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    internal class Toast : Form
    {
        /// <summary>
        /// Draw scales everything from DesignWidth to the real width, so a 450-pixel-wide toast
        /// draws at scale 1.25.
        /// </summary>
        public const int DesignWidth = 360;
        public const int DesignHeight = 92;
        /// <summary>
        /// Entry and exit durations in seconds; Restack also uses InSeconds so it does not yank a
        /// toast that is still sliding in.
        /// </summary>
        private const double InSeconds = 0.32, OutSeconds = 0.24;

        private readonly string _title, _message;
        private readonly ToastKind _kind;
        private readonly Action _onClick;
        private readonly double _life;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// _born and _leaving are Motion.Now timestamps, and _leaving stays -1 until Dismiss, so a
        /// non-negative value means the exit is under way. _held is hover time subtracted from the
        /// shown time.
        /// </summary>
        private double _born, _held, _leaving = -1;
        private bool _hover;
        private Point _home;
        /// <summary>
        /// Client-pixel hit area rewritten by every Draw; before the first paint it is empty, so no
        /// click can land in it.
        /// </summary>
        private Rectangle _closeBox;

        /// <summary>
        /// Holds every message passed to Show, as "kind: title | message", even when NeverShow is
        /// set; nothing here clears it.
        /// </summary>
        public static readonly List<string> Recorded = new List<string>();

        public static bool NeverShow = false;

        /// <summary>
        /// Oldest first: ShowSoon appends, Finish removes, and Restack walks it from the newest
        /// end.
        /// </summary>
        private static readonly List<Toast> Open = new List<Toast>();

        public static Toast Show(string title, string message, ToastKind kind,
                                 Action onClick, double seconds)
        {
            Recorded.Add(kind + ": " + title + " | " + message);
            // Callers of Show get null here and must allow for it.
            if (NeverShow) return null;
            var t = new Toast(title, message, kind, onClick, seconds);
            t.ShowSoon();
            return t;
        }

        /// <summary>
        /// Maps a balloon-tip icon to the intent a toast shows.
        /// </summary>
        public static ToastKind KindFor(ToolTipIcon icon)
        {
            switch (icon)
            {
                case ToolTipIcon.Warning: return ToastKind.Warning;
                case ToolTipIcon.Error: return ToastKind.Problem;
                default: return ToastKind.Info;
            }
        }

        public static Color ColourFor(ToastKind k)
        {
            switch (k)
            {
                case ToastKind.Success: return Glyphs.Green;
                case ToastKind.Warning: return Glyphs.Amber;
                case ToastKind.Problem: return Glyphs.Red;
                case ToastKind.Update: return Brand.Cyan;
                default: return Brand.Aqua;
            }
        }

        public Toast(string title, string message, ToastKind kind, Action onClick, double seconds)
        {
            _title = title ?? "";
            _message = message ?? "";
            _kind = kind;
            _onClick = onClick;
            // Life is at least three seconds, so a request for 1.5 seconds still runs for 3.
            _life = Math.Max(3, seconds);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Brand.NavyDeep;
            AutoScaleMode = AutoScaleMode.None;
            // OnLoad auto-scaling would multiply the toast again on a 125% desktop.
            Size = new Size(Ui.Scale(this, DesignWidth), Ui.Scale(this, DesignHeight));
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            // Clips the window to a rounded rectangle; if that fails the toast simply stays
            // rectangular.
            try { Region = new Region(HeroScene.Rounded(new RectangleF(0, 0, Width, Height), Ui.Scale(this, 14))); } catch (Exception) { }

            _timer = new System.Windows.Forms.Timer();
            // About 60 frames a second; Step also adds this interval to _held on each hovered
            // tick.
            _timer.Interval = 16;
            _timer.Tick += (s, e) => Step();
            MouseEnter += (s, e) => _hover = true;
            MouseLeave += (s, e) => _hover = false;
            MouseClick += (s, e) =>
            {
                // The box belongs to the design, not to one hard-coded monitor scale.
                if (_closeBox.Contains(e.Location)) { Dismiss(); return; }
                // The action is copied before Dismiss, because with motion off Dismiss closes and
                // disposes the form at once. Exceptions from the action are swallowed.
                var go = _onClick;
                Dismiss();
                if (go != null) { try { go(); } catch (Exception) { } }
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Together with ShowWithoutActivation, these flags keep the toast out of Alt+Tab
                // and leave keyboard focus in whatever window the user is in.
                cp.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW
                cp.ExStyle |= 0x08000000;   // WS_EX_NOACTIVATE
                return cp;
            }
        }

        /// <summary>
        /// At most three toasts on a screen. A fourth notification does not make
        /// the fourth say more - it pushes the oldest off, and that one was the
        /// one waiting to be clicked.
        /// </summary>
        private void ShowSoon()
        {
            lock (Open)
            {
                // The evicted toast leaves Open right away, so the restack below leaves no slot
                // for it, even while it animates out.
                while (Open.Count >= 3)
                {
                    var oldest = Open[0];
                    Open.RemoveAt(0);
                    oldest.Dismiss();
                }
                Open.Add(this);
            }
            // Restack runs before positioning, because it is what sets this toast's _home.
            Restack();
            _born = Motion.Now;
            // Under a reduced-motion flag the first frame must already be resting:
            // otherwise a hidden owner flag still slides the boxes.
            if (Motion.Enabled) Opacity = 0;
            // With motion on, the toast starts transparent and 28 scaled pixels below its home,
            // and Step eases it up.
            Location = Motion.Enabled ? new Point(_home.X, _home.Y + Ui.Scale(this, 28)) : _home;
            Show();
            _timer.Start();
        }

        /// <summary>
        /// Bottom-right of the primary screen, stacked upward: the newest rests
        /// nearest the corner and older ones step back above it, each a full
        /// toast height apart.
        /// </summary>
        private static void Restack()
        {
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Each toast takes its own height plus a gap upward. With a bottom of 1040, height 92
            // and gap 12, the newest sits at 936 and the next at 832.
            int bottom = wa.Bottom;
            lock (Open)
            {
                for (int i = Open.Count - 1; i >= 0; i--)
                {
                    var t = Open[i];
                    int gap = Ui.Scale(t, 12);
                    bottom -= t.Height + gap;
                    t._home = new Point(wa.Right - t.Width - gap, bottom);
                    // Toasts still entering or leaving are left alone; Step reads _home on each
                    // frame, so they drift to the new spot on their own.
                    if (t.Visible && t._leaving < 0 && Motion.Now - t._born > InSeconds)
                        t.Location = t._home;
                }
            }
        }

        private void Dismiss()
        {
            // A second Dismiss does nothing, so the exit cannot restart.
            if (_leaving >= 0) return;
            _leaving = Motion.Now;
            // With motion off there is no exit animation, so the toast closes at once instead of
            // waiting for the timer.
            if (!Motion.Enabled) Finish();
        }

        private void Finish()
        {
            _timer.Stop();
            lock (Open) { Open.Remove(this); }
            // Restack afterwards closes the gap this toast leaves in the stack.
            try { Close(); Dispose(); } catch (Exception) { }
            Restack();
        }

        private void Step()
        {
            try
            {
                double now = Motion.Now;
                // While the cursor is over the toast, each tick adds 0.016 s to _held, so the
                // shown time stops advancing. Ticks are counted, not wall-clock time.
                if (_hover && _leaving < 0) _held += _timer.Interval / 1000.0;
                double shown = now - _born - _held;
                if (_leaving >= 0)
                {
                    // Over 0.24 s, u runs from 0 to 1 while the toast fades and slides right by up
                    // to 40 scaled pixels; at 1 it is finished.
                    double u = (now - _leaving) / OutSeconds;
                    if (u >= 1) { Finish(); return; }
                    float e = Motion.EaseOutCubic(u);
                    Opacity = 1 - e;
                    Location = new Point(_home.X + (int)(Ui.Scale(this, 40) * e), _home.Y);
                    return;
                }
                else
                {
                    if (Motion.Enabled)
                    {
                        double u = (now - _born) / InSeconds;
                        float e = Motion.EaseOutBack(u);
                        // Opacity is scaled by 1.05 and clamped, so it reaches full just before
                        // the entry curve ends.
                        Opacity = Math.Min(1.0, Motion.EaseOutCubic(u) * 1.05);
                        Location = new Point(_home.X, _home.Y + (int)(Ui.Scale(this, 28) * (1 - e)));
                    }
                    // Life is measured on shown time, which leaves out hover time. This check also
                    // runs with motion off.
                    if (shown >= _life) Dismiss();
                }
                // Repaints every tick so the bar and the breathing ring keep moving.
                Invalidate();
            }
            catch (Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // The bar counts down the life actually still to run - a
                // toast held open while the cursor is on it runs out slowly.
                double shown = Motion.Now - _born - _held;
                // Spent is clamped to 0..1: with a 5 s life and 2 s shown it is 0.4, so 60% of the
                // bar remains. With motion off the bar stays full.
                Draw(e.Graphics, ClientSize, Motion.Enabled ? Math.Max(0d, Math.Min(1d, shown / _life)) : 0d, Motion.SceneTime);
            }
            catch (Exception) { }
        }

        /// <summary>Draws the toast at <paramref name="size"/> with the bar at
        /// <paramref name="spent"/> and the icon ring at scene time <paramref name="t"/>.</summary>
        public void Draw(Graphics g, Size size, double spent, double t)
        {
            // Scale comes from the width alone, so the height is assumed to keep the design ratio.
            float scale = size.Width / (float)DesignWidth;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.Clear(Brand.NavyDeep);
            // The saved state is restored at the end so the scale transform does not leak to the
            // caller's Graphics.
            var keep = g.Save();
            g.ScaleTransform(scale, scale);

            Color c = ColourFor(_kind);
            // Drawn inset, so the line sits entirely inside the design bounds.
            var wash = new RectangleF(0.5f, 0.5f, DesignWidth - 1, DesignHeight - 1);
            using (var panel = HeroScene.Rounded(wash, 14))
            using (var fill = new LinearGradientBrush(wash,
                       ColorTranslator.FromHtml("#16305E"), Brand.NavyDeep, 90f))
            using (var edge = new Pen(Motion.Alpha(c, 150), 1.2f))
            {
                g.FillPath(fill, panel);
                g.DrawPath(edge, panel);
            }

            // Coloured light from the top-left corner.
            using (var glow = new System.Drawing.Drawing2D.GraphicsPath())
            {
                glow.AddEllipse(-10, -14, 110, 110);
                using (var pb = new PathGradientBrush(glow))
                {
                    pb.CenterColor = Motion.Alpha(c, 70);
                    pb.SurroundColors = new[] { Motion.Alpha(c, 0) };
                    g.FillPath(pb, glow);
                }
            }

            // Icon: a disc in the intent's colour inside a slowly breathing ring.
            var mark = new PointF(40, 46);
            // For breath between 0 and 1, the ring's alpha runs from 60 to 140 and its radius from
            // 20 to 23. With motion off it stays at alpha 100, radius 21.5.
            float breath = Motion.Enabled ? Motion.Breathe(t, 1.8) : 0.5f;
            using (var ring = new Pen(Motion.Alpha(c, (int)(60 + 80 * breath)), 2f))
            {
                float r = 20 + 3 * breath;
                g.DrawEllipse(ring, mark.X - r, mark.Y - r, 2 * r, 2 * r);
            }
            using (var disc = new SolidBrush(c))
                g.FillEllipse(disc, mark.X - 16, mark.Y - 16, 32, 32);
            // Warning, Problem and any other kind fall through to the Problem glyph, the
            // exclamation mark drawn below.
            GlyphKind glyph = _kind == ToastKind.Success ? GlyphKind.Success
                : _kind == ToastKind.Update ? GlyphKind.Update
                : _kind == ToastKind.Info ? GlyphKind.Info : GlyphKind.Problem;
            if (glyph == GlyphKind.Problem)
            {
                using (var pen = new Pen(Brand.NavyDeep, 3.2f))
                {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, mark.X, mark.Y - 8, mark.X, mark.Y + 2);
                    // A near-zero-length line with round caps draws the mark's dot.
                    g.DrawLine(pen, mark.X, mark.Y + 7.5f, mark.X + 0.01f, mark.Y + 7.5f);
                }
            }
            else
            {
                Glyphs.Draw(g, new RectangleF(mark.X - 11, mark.Y - 11, 22, 22),
                    glyph, Brand.NavyDeep, 3.4f);
            }

            using (var head = new Font(Brand.Heading(9f).FontFamily, 13.5f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var body = new Font(Brand.Body(9f).FontFamily, 12f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var headBrush = new SolidBrush(Color.White))
            using (var bodyBrush = new SolidBrush(ColorTranslator.FromHtml("#B7C7DA")))
            {
                using (var one = new StringFormat(StringFormatFlags.NoWrap))
                using (var two = new StringFormat())
                {
                    one.Trimming = StringTrimming.EllipsisCharacter;
                    two.Trimming = StringTrimming.EllipsisWord;
                    // The title stays on one line with a trailing ellipsis; the message wraps in a
                    // 36-unit box trimmed at a word.
                    g.DrawString(_title, head, headBrush, new RectangleF(70, 16, 256, 20), one);
                    g.DrawString(_message, body, bodyBrush, new RectangleF(70, 37, 274, 36), two);
                }
            }

            // The close box takes clicks in the top-right corner, while the
            // rest of the toast still opens on click.
            using (var cross = new Pen(ColorTranslator.FromHtml("#8FA3C2"), 1.6f))
            {
                cross.StartCap = LineCap.Round; cross.EndCap = LineCap.Round;
                g.DrawLine(cross, DesignWidth - 24, 16, DesignWidth - 16, 24);
                g.DrawLine(cross, DesignWidth - 16, 16, DesignWidth - 24, 24);
            }
            // Converted to client pixels because mouse events arrive unscaled. At scale 1.25 the
            // box starts at x 410 and is 40 by 45 pixels.
            _closeBox = new Rectangle((int)((DesignWidth - 32) * scale), 0, (int)(32 * scale),
                                      (int)(36 * scale));

            // The bar shows what remains: a spent value of 0.25 gives 328 × 0.75 = 246 design
            // units from x 16. The 0.5 minimum keeps a round dot visible at zero.
            float remaining = (float)(1.0 - spent);
            using (var track = new Pen(Motion.Alpha(Color.White, 25), 3f))
                g.DrawLine(track, 16, DesignHeight - 8, DesignWidth - 16, DesignHeight - 8);
            using (var run = new Pen(c, 3f))
            {
                run.StartCap = LineCap.Round; run.EndCap = LineCap.Round;
                g.DrawLine(run, 16, DesignHeight - 8, 16 + Math.Max(0.5f, (DesignWidth - 32) * remaining),
                    DesignHeight - 8);
            }
            g.Restore(keep);
        }
    }
}
