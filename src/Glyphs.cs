using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Teltalor
{
    /// <summary>
    /// The state colours and the line glyphs every window and the tray draw with. The colours are
    /// fixed values: the status window compares them to see whether anything changed.
    /// </summary>
    internal static class Glyphs
    {
        /// <summary>Up to date, done, success.</summary>
        public static readonly Color Green = ColorTranslator.FromHtml("#34D399");
        /// <summary>Waiting, paused, offline, a warning.</summary>
        public static readonly Color Amber = ColorTranslator.FromHtml("#FBBF24");
        /// <summary>A problem that needs the person.</summary>
        public static readonly Color Red = ColorTranslator.FromHtml("#F87171");
        /// <summary>Syncing, updating, starting.</summary>
        public static readonly Color Blue = ColorTranslator.FromHtml("#60A5FA");

        /// <summary>
        /// Draws the line glyph <paramref name="kind"/> inside <paramref name="box"/>. Every glyph is
        /// drawn on a 24-unit design square, and <paramref name="weight"/> is the line width in those
        /// units, so the same weight reads the same at 12 pixels and at 30. The caller applies any
        /// rotation; None draws nothing.
        /// </summary>
        public static void Draw(Graphics g, RectangleF box, GlyphKind kind, Color colour, float weight)
        {
            // A non-square box gets the glyph centred in its largest square.
            float side = Math.Min(box.Width, box.Height);
            if (side <= 0f) return;
            float s = side / 24f;
            float x0 = box.X + (box.Width - side) / 2f;
            float y0 = box.Y + (box.Height - side) / 2f;
            Func<float, float, PointF> at = (x, y) => new PointF(x0 + x * s, y0 + y * s);

            SmoothingMode before = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(colour, weight * s))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;

                switch (kind)
                {
                    case GlyphKind.UpToDate:
                    case GlyphKind.Done:
                    case GlyphKind.Success:
                        g.DrawLines(pen, new[] { at(5f, 12.5f), at(10f, 17.5f), at(19f, 7f) });
                        break;

                    case GlyphKind.Syncing:
                        // Two arrows chasing each other round a circle; turned in 45 degree steps
                        // by the tray, the pair looks the same every quarter turn.
                        Arrow(g, pen, at(12f, 12f), 7.5f * s, 200f, 125f, s);
                        Arrow(g, pen, at(12f, 12f), 7.5f * s, 20f, 125f, s);
                        break;

                    case GlyphKind.Waiting:
                        g.DrawEllipse(pen, x0 + 4f * s, y0 + 4f * s, 16f * s, 16f * s);
                        g.DrawLines(pen, new[] { at(12f, 7.5f), at(12f, 12f), at(15.5f, 14f) });
                        break;

                    case GlyphKind.Problem:
                        g.DrawLine(pen, at(12f, 5f), at(12f, 13.5f));
                        // The tiny second segment gives the dot a length, so its round caps draw.
                        g.DrawLine(pen, at(12f, 19f), at(12.01f, 19f));
                        break;

                    case GlyphKind.Paused:
                        g.DrawLine(pen, at(9f, 6f), at(9f, 18f));
                        g.DrawLine(pen, at(15f, 6f), at(15f, 18f));
                        break;

                    case GlyphKind.Down:
                        g.DrawLine(pen, at(12f, 4.5f), at(12f, 19f));
                        g.DrawLines(pen, new[] { at(6f, 13f), at(12f, 19f), at(18f, 13f) });
                        break;

                    case GlyphKind.Up:
                        g.DrawLine(pen, at(12f, 19.5f), at(12f, 5f));
                        g.DrawLines(pen, new[] { at(6f, 11f), at(12f, 5f), at(18f, 11f) });
                        break;

                    case GlyphKind.Next:
                        // Waiting in line: a hollow ring, quieter than the moving arrows.
                        g.DrawEllipse(pen, x0 + 7.5f * s, y0 + 7.5f * s, 9f * s, 9f * s);
                        break;

                    case GlyphKind.Update:
                        // A new version coming down and landing.
                        g.DrawLine(pen, at(12f, 4f), at(12f, 15f));
                        g.DrawLines(pen, new[] { at(7f, 10.5f), at(12f, 15.5f), at(17f, 10.5f) });
                        g.DrawLine(pen, at(6f, 20f), at(18f, 20f));
                        break;

                    case GlyphKind.Info:
                        g.DrawLine(pen, at(12f, 6f), at(12.01f, 6f));
                        g.DrawLine(pen, at(12f, 11f), at(12f, 18.5f));
                        break;
                }
            }
            g.SmoothingMode = before;
        }

        /// <summary>An arc of the circle round <paramref name="c"/>, with a head at its clockwise end.</summary>
        private static void Arrow(Graphics g, Pen pen, PointF c, float r, float start, float sweep, float s)
        {
            g.DrawArc(pen, c.X - r, c.Y - r, 2f * r, 2f * r, start, sweep);
            double a = (start + sweep) * Math.PI / 180.0;
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
            var tip = new PointF(c.X + r * cos, c.Y + r * sin);
            // Along the circle (clockwise on screen) and out from its centre.
            float tx = -sin, ty = cos;
            float head = 4f * s;
            g.DrawLines(pen, new[] {
                new PointF(tip.X - head * tx + head * cos, tip.Y - head * ty + head * sin),
                tip,
                new PointF(tip.X - head * tx - head * cos, tip.Y - head * ty - head * sin) });
        }

        /// <summary>
        /// A rounded card: <paramref name="fill"/> over the whole rectangle, with the same corners as
        /// HeroScene.Rounded so a clip made from that path matches it. A radius of half the height
        /// gives a pill. Color.Empty as <paramref name="border"/> leaves the card without an outline;
        /// an outline is drawn half a pixel in, so it is not cut off at the control's edge.
        /// </summary>
        public static void Card(Graphics g, Rectangle r, int radius, Color fill, Color border)
        {
            if (r.Width < 1 || r.Height < 1) return;
            SmoothingMode before = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = HeroScene.Rounded(new RectangleF(r.X, r.Y, r.Width, r.Height), radius))
            using (var brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            if (border != Color.Empty)
            {
                var edge = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
                using (GraphicsPath path = HeroScene.Rounded(edge, Math.Max(0f, radius - 0.5f)))
                using (var pen = new Pen(border, 1f))
                    g.DrawPath(pen, path);
            }
            g.SmoothingMode = before;
        }
    }
}
