using System;
using System.Diagnostics;
using System.Drawing;

namespace Teltalor
{
    /// <summary>
    /// The timing of the program's animations: one clock in seconds, the eases the windows
    /// share, and the switch that turns motion off.
    ///
    /// Callers run the eases well outside 0 to 1 (a toast keeps easing for its whole life, a
    /// flight starts at a negative time), so every ease clamps its input first and rests at
    /// exactly 0 before and 1 after.
    /// </summary>
    internal static class Motion
    {
        // Started with the class, so Now never goes back when the wall clock moves and is never
        // negative: -1 stays free to mean "never".
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Animations are on. Read from the setting each time, so the menu switch
        /// takes effect at once.</summary>
        public static bool Enabled
        {
            get { return Settings.MotionEnabled; }
        }

        /// <summary>Seconds since the program started, from a monotonic clock.</summary>
        public static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        /// <summary>The time drawn scenes run on. The same clock as Now, so every scene
        /// on screen breathes in step.</summary>
        public static double SceneTime
        {
            get { return Now; }
        }

        /// <summary>The colour with its alpha replaced, kept within 0 to 255.</summary>
        public static Color Alpha(Color c, int alpha)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c);
        }

        /// <summary>The colour t of the way from a to b, channel by channel: 0 gives a, 1 gives b.</summary>
        public static Color Mix(Color a, Color b, float t)
        {
            float k = Clamp01(t);
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * k),
                (int)Math.Round(a.R + (b.R - a.R) * k),
                (int)Math.Round(a.G + (b.G - a.G) * k),
                (int)Math.Round(a.B + (b.B - a.B) * k));
        }

        public static float Clamp01(double x)
        {
            if (x < 0) return 0f;
            if (x > 1) return 1f;
            return (float)x;
        }

        /// <summary>Fast at first, then slowing to rest: 1 - (1 - t)^3.</summary>
        public static float EaseOutCubic(double t)
        {
            double u = 1 - Clamp01(t);
            return (float)(1 - u * u * u);
        }

        /// <summary>
        /// An ease that runs about 10% past 1 and settles back to it. For example, t = 0.6 gives
        /// about 1.10.
        /// </summary>
        public static float EaseOutBack(double t)
        {
            const double c1 = 1.70158;
            const double c3 = c1 + 1;
            double u = Clamp01(t) - 1;
            return (float)(1 + c3 * u * u * u + c1 * u * u);
        }

        /// <summary>Slow at both ends: half a cosine wave from 0 to 1.</summary>
        public static float EaseInOutSine(double t)
        {
            return (float)(-(Math.Cos(Math.PI * Clamp01(t)) - 1) / 2);
        }

        /// <summary>
        /// A slow rise and fall between 0 and 1 that repeats every period seconds: 0 at time 0,
        /// 1 half a period later.
        /// </summary>
        public static float Breathe(double t, double period)
        {
            return (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * t / period));
        }

        /// <summary>The point at t along a cubic Bezier curve from p0 to p3, pulled towards p1 and p2.</summary>
        public static PointF Bezier(PointF p0, PointF p1, PointF p2, PointF p3, float t)
        {
            float u = 1 - t;
            float a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            return new PointF(a * p0.X + b * p1.X + c * p2.X + d * p3.X,
                              a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y);
        }
    }
}
