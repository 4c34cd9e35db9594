using System;
using System.Drawing;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// A small modal window that stands while work runs on another thread. The worker tells it
    /// what it is doing with Say and closes it with Finish; both are safe from any thread, at any
    /// moment, and never throw. Finish may come before the window has even shown: it then closes
    /// as soon as it does. The person cannot close it early, since the caller waits on it.
    /// </summary>
    internal class BusyForm : Form
    {
        private const int DesignWidth = 400;

        private readonly Label _line;
        private readonly Panel _bar;
        private readonly Timer _timer;
        private volatile bool _finished;
        private volatile string _said = "";

        public BusyForm(string title, string detail)
        {
            var content = Ui.PrepareForm(this, "Teltalor Pro Cloud Drive", DesignWidth, title, detail);
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            int w = Ui.Inner(content);

            _bar = new Panel { Size = new Size(w, Ui.Scale(this, 6)), Margin = new Padding(0, Ui.Scale(this, 4), 0, Ui.Scale(this, 12)), BackColor = Brand.Navy };
            _bar.Paint += (s, e) => PaintBar(e.Graphics);
            content.Controls.Add(_bar);

            // Two lines' room, fixed, so a longer message never resizes the window.
            _line = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                UseMnemonic = false,
                Font = Brand.Body(9f),
                ForeColor = Brand.TextMuted,
                BackColor = Color.Transparent,
                Size = new Size(w, Ui.Scale(this, 36)),
                Margin = Padding.Empty,
            };
            content.Controls.Add(_line);

            _timer = new Timer { Interval = 33 };
            _timer.Tick += (s, e) => { _bar.Invalidate(); if (!Motion.Enabled) _timer.Stop(); };
            Shown += (s, e) =>
            {
                // Finish came before the window was shown, so nothing posted a close: close now.
                if (_finished) { Close(); return; }
                _line.Text = _said;
                if (Motion.Enabled) _timer.Start();
            };
            FormClosing += (s, e) =>
            {
                if (!_finished && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };
            FormClosed += (s, e) => _timer.Stop();
        }

        /// <summary>Shows what the work is doing now. Called from the worker thread.</summary>
        public void Say(string text)
        {
            // Kept as well as posted, so text said before the window shows appears when it does.
            _said = text ?? "";
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate { _line.Text = _said; });
            }
            catch (Exception) { }
        }

        /// <summary>The work is over: closes the window now, or as soon as it shows.</summary>
        public void Finish()
        {
            // The flag is set before the handle is looked at: if the window shows in between,
            // Shown sees the flag and closes it.
            _finished = true;
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate { Close(); });
            }
            catch (Exception) { }
        }

        /// <summary>A band sliding along a track while the work runs; still when motion is off.</summary>
        private void PaintBar(Graphics g)
        {
            try
            {
                Rectangle r = _bar.ClientRectangle;
                g.Clear(Brand.Navy);
                Glyphs.Card(g, r, r.Height / 2, Brand.FieldBg, Color.Empty);
                int band = r.Width / 3;
                // The band goes from just off the left edge to just off the right every 1.5
                // seconds, clipped to the track.
                double u = Motion.Enabled ? (Motion.Now % 1.5) / 1.5 : 0.5;
                int x = (int)((r.Width + band) * Motion.EaseInOutSine(u)) - band;
                using (var clip = HeroScene.Rounded(new RectangleF(0, 0, r.Width, r.Height), r.Height / 2f))
                {
                    g.SetClip(clip);
                    Glyphs.Card(g, new Rectangle(x, 0, band, r.Height), r.Height / 2, Brand.Aqua, Color.Empty);
                    g.ResetClip();
                }
            }
            catch (Exception) { }
        }
    }
}
