using System;
using System.Collections.Generic;
using System.Drawing;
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
            lock (Badged)
            {
                Icon icon;
                if (!Badged.TryGetValue(k, out icon))
                {
                    // Drawn as TrayMotion draws a frame at rest (no turn, full size), so the last
                    // frame of the pop and the resting badge that follows it are the same picture.
                    icon = TrayMotion.Make(k, 0f, 1f);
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
    }
}
