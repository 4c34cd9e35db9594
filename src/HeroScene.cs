using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// The night-sky header of the status window: the drive as a cloud, this PC beside it, and
    /// files travelling between them while they move. The colour is the state's colour, so the
    /// scene says at a glance what the words under it say. It has no timer of its own: the window
    /// invalidates it each frame while motion is on, and it draws a still frame when motion is off.
    /// </summary>
    internal class HeroScene : Control
    {
        private const float DesignWidth = 400f, DesignHeight = 150f;

        private static readonly PointF Cloud = new PointF(122f, 64f);
        private static readonly RectangleF Pc = new RectangleF(252f, 44f, 84f, 56f);
        // The route the files take: from the cloud's edge to the PC's screen.
        private static readonly PointF RouteA = new PointF(168f, 70f), RouteB = new PointF(192f, 36f),
            RouteC = new PointF(226f, 40f), RouteD = new PointF(250f, 66f);

        // Star positions, sizes and twinkle phases, the same sky every time.
        private static readonly float[,] Stars = MakeStars();

        public TrayState State { get; set; }
        public Color Colour { get; set; }
        /// <summary>0 to 100.</summary>
        public int Percent { get; set; }
        /// <summary>0 nothing moving, 1 coming down to this PC, 2 going up to the drive.</summary>
        public int Flow { get; set; }
        /// <summary>Syncing with nothing moving yet: looking for what changed.</summary>
        public bool Checking { get; set; }

        public HeroScene()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Brand.Navy;
            State = TrayState.Starting;
            Colour = Glyphs.Blue;
        }

        /// <summary>A closed rounded rectangle, for filling, clipping and window regions. The caller
        /// disposes it. The radius is held to half the shorter side.</summary>
        public static GraphicsPath Rounded(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            float rr = Math.Min(radius, Math.Min(r.Width, r.Height) / 2f);
            if (rr <= 0f)
            {
                path.AddRectangle(r);
                return path;
            }
            float d = rr * 2f;
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // With motion off, one fixed moment is drawn: files part-way along, the sky still.
                Draw(e.Graphics, ClientSize, Motion.Enabled ? Motion.SceneTime : 0.8);
            }
            catch (Exception) { }
        }

        private void Draw(Graphics g, Size size, double t)
        {
            g.Clear(Brand.Navy);
            if (size.Width < 1 || size.Height < 1) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool moving = Motion.Enabled;
            Color c = Colour.IsEmpty ? Glyphs.Blue : Colour;

            GraphicsState keep = g.Save();
            g.ScaleTransform(size.Width / DesignWidth, size.Height / DesignHeight);

            var frame = new RectangleF(0.5f, 0.5f, DesignWidth - 1f, DesignHeight - 1f);
            using (GraphicsPath panel = Rounded(frame, 14f))
            {
                using (var sky = new LinearGradientBrush(frame, Brand.NavyDeep, ColorTranslator.FromHtml("#14305F"), 90f))
                    g.FillPath(sky, panel);
                g.SetClip(panel);

                // The state's colour rising from the horizon.
                using (var glow = new GraphicsPath())
                {
                    glow.AddEllipse(40f, 92f, 320f, 130f);
                    using (var pb = new PathGradientBrush(glow))
                    {
                        pb.CenterColor = Motion.Alpha(c, 70);
                        pb.SurroundColors = new[] { Motion.Alpha(c, 0) };
                        g.FillPath(pb, glow);
                    }
                }

                DrawStars(g, t, moving);

                // The ground the PC stands on.
                using (var ground = new GraphicsPath())
                {
                    ground.AddBezier(0f, 132f, 120f, 118f, 280f, 118f, 400f, 128f);
                    ground.AddLine(400f, 150f, 0f, 150f);
                    ground.CloseFigure();
                    using (var fill = new SolidBrush(Motion.Alpha(Brand.NavyDeep, 210)))
                        g.FillPath(fill, ground);
                }

                DrawRoute(g, c, t, moving);
                DrawCloud(g, c, t, moving);
                DrawPc(g, c, t, moving);

                g.ResetClip();
                using (var edge = new Pen(Motion.Alpha(Brand.FieldLine, 170), 1f))
                    g.DrawPath(edge, panel);
            }
            g.Restore(keep);
        }

        private static float[,] MakeStars()
        {
            var rnd = new Random(11);
            var stars = new float[28, 4];
            for (int i = 0; i < stars.GetLength(0); i++)
            {
                stars[i, 0] = 10f + (float)rnd.NextDouble() * 380f;
                stars[i, 1] = 8f + (float)rnd.NextDouble() * 80f;
                stars[i, 2] = 1.2f + (float)rnd.NextDouble() * 1.6f;
                stars[i, 3] = (float)rnd.NextDouble() * 6f;
            }
            return stars;
        }

        private static void DrawStars(Graphics g, double t, bool moving)
        {
            for (int i = 0; i < Stars.GetLength(0); i++)
            {
                float x = Stars[i, 0], y = Stars[i, 1], r = Stars[i, 2];
                // Each star breathes on its own phase and period, so the sky never pulses as one.
                float b = moving ? Motion.Breathe(t + Stars[i, 3], 2.4 + (i % 5) * 0.6) : 0.5f;
                using (var brush = new SolidBrush(Motion.Alpha(Color.White, (int)(70 + 150 * b))))
                    g.FillEllipse(brush, x - r / 2f, y - r / 2f, r, r);
            }
        }

        private void DrawRoute(Graphics g, Color c, double t, bool moving)
        {
            using (var dots = new Pen(Motion.Alpha(Brand.TextMuted, 90), 1.6f))
            {
                dots.DashStyle = DashStyle.Dot;
                g.DrawBezier(dots, RouteA, RouteB, RouteC, RouteD);
            }
            if (Flow != 1 && Flow != 2) return;

            // Three files a little apart, each taking 1.6 seconds over the route.
            const double trip = 1.6;
            for (int i = 0; i < 3; i++)
            {
                double u = moving ? ((t / trip) + i / 3.0) % 1.0 : 0.2 + 0.3 * i;
                float k = Motion.EaseInOutSine(u);
                // Coming down runs from the cloud to the PC; going up runs the other way.
                PointF p = Flow == 1 ? Motion.Bezier(RouteA, RouteB, RouteC, RouteD, k)
                                     : Motion.Bezier(RouteD, RouteC, RouteB, RouteA, k);
                // Files fade in as they leave and out as they arrive.
                float fade = (float)Math.Min(1.0, Math.Min(u, 1.0 - u) * 6.0);
                var page = new RectangleF(p.X - 5f, p.Y - 6.5f, 10f, 13f);
                using (GraphicsPath path = Rounded(page, 2f))
                using (var fill = new SolidBrush(Motion.Alpha(c, (int)(255 * fade))))
                    g.FillPath(fill, path);
            }
        }

        private void DrawCloud(Graphics g, Color c, double t, bool moving)
        {
            // Looking for changes: a ring goes out from the drive every 1.8 seconds.
            if (Checking)
            {
                double u = moving ? (t % 1.8) / 1.8 : 0.45;
                float r = 34f + 30f * Motion.EaseOutCubic(u);
                using (var ring = new Pen(Motion.Alpha(c, (int)(150 * (1.0 - u))), 2f))
                    g.DrawEllipse(ring, Cloud.X - r, Cloud.Y - r, 2f * r, 2f * r);
            }

            // The shapes overlap, so each is filled on its own with the one brush: the cloud comes
            // out whole, where a single path of crossing figures can leave holes where they cross.
            using (var fill = new LinearGradientBrush(new RectangleF(Cloud.X - 46f, Cloud.Y - 28f, 92f, 56f),
                Color.White, ColorTranslator.FromHtml("#B7C7DA"), 90f))
            {
                g.FillEllipse(fill, Cloud.X - 46f, Cloud.Y - 6f, 36f, 32f);
                g.FillEllipse(fill, Cloud.X - 28f, Cloud.Y - 28f, 44f, 44f);
                g.FillEllipse(fill, Cloud.X + 2f, Cloud.Y - 16f, 36f, 36f);
                g.FillEllipse(fill, Cloud.X + 14f, Cloud.Y - 2f, 32f, 28f);
                g.FillRectangle(fill, Cloud.X - 30f, Cloud.Y + 4f, 60f, 22f);
            }
            using (var font = new Font(Brand.Heading(9f).FontFamily, 10f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Brand.Navy))
            using (var fmt = new StringFormat())
            {
                fmt.Alignment = StringAlignment.Center;
                g.DrawString("Drive", font, brush, new RectangleF(Cloud.X - 40f, Cloud.Y + 4f, 80f, 14f), fmt);
            }
        }

        private void DrawPc(Graphics g, Color c, double t, bool moving)
        {
            using (GraphicsPath path = Rounded(Pc, 6f))
            using (var fill = new SolidBrush(ColorTranslator.FromHtml("#10234A")))
            using (var line = new Pen(Motion.Alpha(Brand.Aqua, 150), 1.6f))
            {
                g.FillPath(fill, path);
                g.DrawPath(line, path);
            }
            using (var stand = new SolidBrush(Brand.FieldLine))
            {
                g.FillRectangle(stand, Pc.X + Pc.Width / 2f - 6f, Pc.Bottom, 12f, 9f);
                g.FillRectangle(stand, Pc.X + Pc.Width / 2f - 18f, Pc.Bottom + 9f, 36f, 4f);
            }

            // Your folder on the screen.
            var folder = new RectangleF(Pc.X + 24f, Pc.Y + 12f, 36f, 22f);
            using (var tab = new SolidBrush(ColorTranslator.FromHtml("#2FA89D")))
            using (GraphicsPath path = Rounded(new RectangleF(folder.X, folder.Y - 4f, 16f, 8f), 2f))
                g.FillPath(tab, path);
            using (var body = new SolidBrush(Brand.Aqua))
            using (GraphicsPath path = Rounded(folder, 3f))
                g.FillPath(body, path);

            // How far along, under the folder, in the state's colour.
            var track = new Rectangle((int)Pc.X + 12, (int)Pc.Bottom - 14, (int)Pc.Width - 24, 5);
            Glyphs.Card(g, track, 2, Brand.FieldLine, Color.Empty);
            int pct = Math.Max(0, Math.Min(100, Percent));
            if (pct > 0)
                Glyphs.Card(g, new Rectangle(track.X, track.Y, Math.Max(track.Height, track.Width * pct / 100), track.Height),
                    2, c, Color.Empty);

            DrawBadge(g, c, t, moving);
        }

        private void DrawBadge(Graphics g, Color c, double t, bool moving)
        {
            var centre = new PointF(Pc.Right - 2f, Pc.Y + 2f);
            const float r = 13f;
            using (var halo = new SolidBrush(Brand.NavyDeep))
                g.FillEllipse(halo, centre.X - r - 2.5f, centre.Y - r - 2.5f, 2f * r + 5f, 2f * r + 5f);
            using (var disc = new SolidBrush(c))
                g.FillEllipse(disc, centre.X - r, centre.Y - r, 2f * r, 2f * r);

            GlyphKind kind;
            switch (State)
            {
                case TrayState.UpToDate: kind = GlyphKind.UpToDate; break;
                case TrayState.Problem:
                case TrayState.SignInFailed: kind = GlyphKind.Problem; break;
                case TrayState.Paused: kind = GlyphKind.Paused; break;
                case TrayState.Waiting:
                case TrayState.Offline: kind = GlyphKind.Waiting; break;
                // Syncing, Updating and Starting.
                default: kind = GlyphKind.Syncing; break;
            }

            var box = new RectangleF(centre.X - r * 0.7f, centre.Y - r * 0.7f, r * 1.4f, r * 1.4f);
            GraphicsState state = g.Save();
            if (kind == GlyphKind.Syncing && moving)
            {
                // A full turn every 2 seconds, round the badge's centre.
                g.TranslateTransform(centre.X, centre.Y);
                g.RotateTransform((float)((t % 2.0) / 2.0 * 360.0));
                g.TranslateTransform(-centre.X, -centre.Y);
            }
            Glyphs.Draw(g, box, kind, Brand.NavyDeep, 3.4f);
            g.Restore(state);
        }
    }
}
