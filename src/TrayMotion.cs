using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// The tray's motion, drawn once and cached for the process lifetime.
    ///
    /// Two pieces of motion carry the shell's status so the corner icon is
    /// not something you have to zoom in to read:
    ///
    ///   - While syncing, the badge's glyph turns - one eighth of a circle
    ///     per frame. Only the GLYPH inside the badge moves; the badge
    ///     itself, and with it the colour-by-status meaning, stays put.
    ///
    ///   - When the cycle completes, the badge swells and settles. The
    ///     sequence is drawn once and then walked one frame at a time.
    ///
    /// Both are cached: every frame comes from GetHicon, so drawing them
    /// anew on each request would keep creating icon handles.
    /// </summary>
    internal static class TrayMotion
    {
        // 8 frames of 45 degrees: one full revolution.
        public const int Frames = 8;

        private static readonly List<Icon> Spin = new List<Icon>();
        private static readonly List<Icon> Pop = new List<Icon>();

        /// <summary>The syncing badge with its glyph rotated to this frame.</summary>
        public static Icon SpinFrame(int i)
        {
            int frame;

            // Locking the list itself makes the first fill and the read happen together, so two
            // threads asking at once never build the frames twice or index a half-filled list.
            lock (Spin)
            {
                if (Spin.Count == 0)
                    for (frame = 0; frame < Frames; frame++)
                        Spin.Add(Make(GlyphKind.Syncing, 45f * frame, 1f));

                // The double modulo maps any int, negative included, into 0..7: i = -1 gives ((-1
                // % 8) + 8) % 8 = 7, so a counter may run backwards or wrap without a range check.
                return Spin[((i % Frames) + Frames) % Frames];
            }
        }

        /// <summary>The up-to-date badge, caught at a size that briefly overshoots.</summary>
        public static Icon PopFrame(int i)
        {
            lock (Pop)
            {
                if (Pop.Count == 0)
                {
                    // An ease-out that overshoots and settles: swell, push
                    // out past full size, and come back to it. The last
                    // frame is the resting badge exactly, so the pop has no
                    // jump at its end.
                    float[] scales = { 0.55f, 0.85f, 1.12f, 1.00f };
                    foreach (float grow in scales)
                        Pop.Add(Make(GlyphKind.UpToDate, 0f, grow));
                }

                // Indexes below zero give the first frame and indexes past the end give the last,
                // so a caller that keeps stepping after the pop stays on the resting badge.
                return Pop[Math.Max(0, Math.Min(Pop.Count - 1, i))];
            }
        }

        /// <summary>
        /// Must match the length of the scales array in PopFrame; Pop is only filled on first use,
        /// so this cannot read Pop.Count before then.
        /// </summary>
        public static int PopFrames { get { return 4; } }

        /// <summary>
        /// One motion frame: the base icon with a status badge in its
        /// corner. The badge's size follows the grow factor, so a pop grows
        /// the whole badge, not just its mark.
        /// </summary>
        internal static Icon Make(GlyphKind kind, float angle, float grow)
        {
            Size small = SystemInformation.SmallIconSize;
            // Never below 16 pixels, even if the system reports a smaller icon size.
            int side = Math.Max(16, Math.Max(small.Width, small.Height));

            using (var bmp = new Bitmap(side, side, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    using (Icon baseIcon = new Icon(TrayIcons.Base, new Size(side, side)))
                        g.DrawIcon(baseIcon, new Rectangle(0, 0, side, side));

                    // Badge diameter is 62% of the icon times the grow factor: on a 16 px icon at
                    // grow 1.12 that is about 11.1 px.
                    float badge = side * 0.62f * grow;
                    // The centre sits 31% in from the bottom-right, so at grow 1 the badge's edge
                    // touches the icon's right and bottom edges and the overshoot frame spills
                    // slightly past them.
                    float centre = side - side * 0.31f;
                    float cx = centre, cy = centre;

                    var corner = new RectangleF(cx - badge / 2f, cy - badge / 2f, badge, badge);

                    // A navy ring around the badge separates it from the
                    // mark underneath.
                    using (var halo = new SolidBrush(Brand.NavyDeep))
                        g.FillEllipse(halo, corner.X - side * 0.04f, corner.Y - side * 0.04f,
                            badge + side * 0.08f, badge + side * 0.08f);

                    using (var disc = new SolidBrush(TrayIcons.ColourFor(kind)))
                        g.FillEllipse(disc, corner);

                    // Only the GLYPH rotates; the disc - and with it the
                    // colour-by-status meaning - never moves.
                    var glyphs = RectangleF.Inflate(corner, -badge * 0.16f, -badge * 0.16f);

                    // The rotation is wrapped in Save and Restore so that the centre-relative turn
                    // (translate, rotate, translate back) only affects the glyph and no later
                    // drawing.
                    GraphicsState state = g.Save();
                    g.TranslateTransform(cx, cy);
                    g.RotateTransform(angle);
                    g.TranslateTransform(-cx, -cy);

                    // GlyphKind.None has no glyph of its own here, so it is drawn with the Done
                    // glyph.
                    Glyphs.Draw(g, glyphs, kind == GlyphKind.None ? GlyphKind.Done : kind,
                        Brand.NavyDeep, kind == GlyphKind.Syncing ? 3.6f : 4.2f);

                    g.Restore(state);
                }

                // The bitmap is disposed once the icon exists, and each frame holds a handle from
                // GetHicon, which is why frames are built once and cached.
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
