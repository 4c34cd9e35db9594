using System;
using System.Drawing;
using System.Windows.Forms;

namespace Teltalor
{
    /// <summary>
    /// "What's new": what changed in this version and the ones just before it. Opened from the
    /// tray menu, from the notice after an update, and once by itself after an update.
    /// </summary>
    internal class WhatsNewWindow : Form
    {
        private const int DesignWidth = 460;

        /// <summary>Each version, newest first, with what changed in it.</summary>
        private static readonly string[][] News = {
            new[] { "3.0.4",
                "When several syncs in a row lose their connection to the drive, Teltalor tests the drive. If the drive answers, Teltalor restarts itself to clear this PC's connection; if that is not enough, it asks you to restart this PC.",
                "A sync lock left by an engine that is no longer running is released at once, so syncing need not wait 15 minutes." },
            new[] { "3.0.3",
                "A new version installs the moment it is downloaded. Teltalor closes briefly and the new version starts by itself." },
            new[] { "3.0.2",
                "When a sync moved nothing and the drive says nothing has changed, Teltalor no longer syncs again over its own work. It waits until something really changes." } };

        public WhatsNewWindow(string version)
        {
            var content = Ui.PrepareForm(this, "What's new - Teltalor Pro Cloud Drive", DesignWidth,
                "What's new in version " + version, "Teltalor updates itself. There is nothing else to do.");
            MinimizeBox = true;
            ShowInTaskbar = true;
            int w = Ui.Inner(content);

            Version running;
            bool known = Version.TryParse(version ?? "", out running);
            bool first = true;
            foreach (string[] entry in News)
            {
                // Only this version and older ones: news of a later version would not be true here.
                if (known && new Version(entry[0]) > running) continue;
                content.Controls.Add(new Label
                {
                    Text = "Version " + entry[0],
                    Font = Brand.Heading(10.5f),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    MaximumSize = new Size(w, 0),
                    Margin = new Padding(0, first ? 0 : Ui.Scale(this, 8), 0, Ui.Scale(this, 8))
                });
                first = false;
                for (int i = 1; i < entry.Length; i++)
                {
                    Label l = Ui.Body(this, "•  " + entry[i], w - Ui.Scale(this, 6));
                    l.ForeColor = ColorTranslator.FromHtml("#D7E2EE");
                    l.UseMnemonic = false;
                    l.Margin = new Padding(Ui.Scale(this, 4), 0, 0, Ui.Scale(this, 6));
                    content.Controls.Add(l);
                }
            }

            var ok = Ui.Primary(this, "Close", Ui.Scale(this, 100), 38);
            ok.Click += (s, e) => Close();
            // The one button sits at the right, where the other windows have their primary.
            ok.Margin = new Padding(w - ok.Width, Ui.Scale(this, 10), 0, 0);
            content.Controls.Add(ok);

            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
