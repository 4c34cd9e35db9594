using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// The tray's resting icons: the app's own icon, and that icon with a status badge in its corner.
    /// Each is made once and kept for the process lifetime, like TrayMotion's frames: a badge icon
    /// comes from GetHicon, and the tray only swaps icons when a different instance is handed to it.
    /// </summary>
    internal static class TrayIcons
    {
        private static Icon _base;
        private static readonly Dictionary<GlyphKind, Icon> Badged = new Dictionary<GlyphKind, Icon>();

        /// <summary>
        /// The app's own icon, never null: teltalor.ico beside the program (the file the folder
        /// icon uses too), else the icon inside the program, else the standard application icon.
        /// </summary>
        public static Icon Base
        {
            get
            {
                lock (Badged)
                {
                    if (_base != null) return _base;
                    try
                    {
                        string file = Path.Combine(AppPaths.AppDir, "teltalor.ico");
                        if (File.Exists(file)) _base = new Icon(file);
                    }
                    catch (Exception) { }
                    if (_base == null)
                    {
                        try { _base = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                        catch (Exception) { }
                    }
                    if (_base == null) _base = SystemIcons.Application;
                    return _base;
                }
            }
        }

        /// <summary>The base icon with the badge for <paramref name="k"/>; the same instance every time.</summary>
        public static Icon For(GlyphKind k)
        {
            Icon baseIcon = Base;
            lock (Badged)
            {
                Icon icon;
                if (!Badged.TryGetValue(k, out icon))
                {
                    icon = Make(baseIcon, k);
                    Badged[k] = icon;
                }
                return icon;
            }
        }

        /// <summary>The colour of the badge's disc: the status window's colour for the same state.</summary>
        public static Color ColourFor(GlyphKind k)
        {
            switch (k)
            {
                case GlyphKind.UpToDate: return Glyphs.Green;
                case GlyphKind.Syncing: return Glyphs.Blue;
                case GlyphKind.Waiting: return Glyphs.Amber;
                case GlyphKind.Problem: return Glyphs.Red;
                default: return Brand.Aqua;
            }
        }

        /// <summary>
        /// Drawn exactly as TrayMotion draws a frame at rest (no turn, full size), so the last frame
        /// of the pop and the resting badge that follows it are the same picture.
        /// </summary>
        private static Icon Make(Icon from, GlyphKind kind)
        {
            Size small = SystemInformation.SmallIconSize;
            int side = Math.Max(16, Math.Max(small.Width, small.Height));

            using (var bmp = new Bitmap(side, side, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    using (Icon sized = new Icon(from, new Size(side, side)))
                        g.DrawIcon(sized, new Rectangle(0, 0, side, side));

                    float badge = side * 0.62f;
                    float centre = side - side * 0.31f;
                    var corner = new RectangleF(centre - badge / 2f, centre - badge / 2f, badge, badge);

                    using (var halo = new SolidBrush(Brand.NavyDeep))
                        g.FillEllipse(halo, corner.X - side * 0.04f, corner.Y - side * 0.04f,
                            badge + side * 0.08f, badge + side * 0.08f);
                    using (var disc = new SolidBrush(ColourFor(kind)))
                        g.FillEllipse(disc, corner);

                    var glyph = RectangleF.Inflate(corner, -badge * 0.16f, -badge * 0.16f);
                    Glyphs.Draw(g, glyph, kind == GlyphKind.None ? GlyphKind.Done : kind,
                        Brand.NavyDeep, kind == GlyphKind.Syncing ? 3.6f : 4.2f);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
