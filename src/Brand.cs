/*
 * Supplies the program's colour palette and fonts. Heading and Body ask for a preferred typeface
 * and fall back to Segoe UI.
 */
using System.Drawing;

namespace Teltalor
{
    internal static class Brand
    {
        public static readonly Color Navy = ColorTranslator.FromHtml("#0B1B3D");
        public static readonly Color NavyDeep = ColorTranslator.FromHtml("#060f21");
        public static readonly Color Cyan = ColorTranslator.FromHtml("#00A8C6");
        public static readonly Color Aqua = ColorTranslator.FromHtml("#4FD1C5");
        public static readonly Color Slate = ColorTranslator.FromHtml("#f8fafc");
        public static readonly Color TextLight = Color.White;
        public static readonly Color TextMuted = ColorTranslator.FromHtml("#9fb3c8");
        public static readonly Color FieldBg = ColorTranslator.FromHtml("#13254d");
        public static readonly Color FieldLine = ColorTranslator.FromHtml("#2b4272");

        static System.Drawing.Font Pick(string preferred, float size, FontStyle style)
        {
            try
            {
                Font f = new Font(preferred, size, style);
                // GDI+ does not fail for an unknown family; it substitutes another. The resulting
                // Name is compared to tell whether the requested face is really installed, and a
                // substitute is disposed.
                if (f.Name == preferred) return f;
                f.Dispose();
            }
            catch (System.Exception) { }
            // Also reached when construction throws. The caller owns and disposes the returned
            // Font.
            return new Font("Segoe UI", size, style);
        }

        public static Font Heading(float size) { return Pick("Inter", size, FontStyle.Bold); }
        public static Font Body(float size) { return Pick("Inter", size, FontStyle.Regular); }
    }
}
