/*
 * Builds popup forms with one shared look: DPI scaling from a cached screen DPI, a fixed-size
 * dialog with a top-docked content column and an optional gradient header, and factories for
 * labels, fields and buttons. A caller takes the panel returned by PrepareForm, fills it with
 * controls from the factories, usually sized with Inner, and shows the form. On Load the form
 * sizes itself to the header and content heights. Every measurement goes through Scale, so design
 * values authored at 96 dpi come out in screen pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Teltalor
{
    internal static class Ui
    {
        // Measured once per process and reused, which avoids a GDI handle
        // per call.
        private static float _dpi;

        /// <summary>
        /// Scale a design-time pixel value (authored at 96 dpi) to the
        /// screen's actual DPI, measured once at first use.
        /// </summary>
        public static int Scale(Control c, int designPixels)
        {
            // Zero means not measured yet, so the Graphics object is created only on the first
            // call.
            if (_dpi <= 0f)
            {
                // Set before the try so that a failing Graphics.FromHwnd still leaves a usable 96.
                _dpi = 96f;
                try
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        _dpi = g.DpiX;
                }
                catch (Exception)
                {
                }

                // Guards against a DpiX that reports zero or less; scaling by it would collapse
                // every size to 0.
                if (_dpi <= 0f)
                    _dpi = 96f;
            }

            // Math.Round rounds midpoints to even: at 120 dpi, 20 becomes 25 and 3 (3.75) becomes
            // 4, while 18 (22.5) becomes 22.
            return (int)Math.Round(designPixels * (_dpi / 96f));
        }

        /// <summary>
        /// Build a Padding using design-time values and auto-DPI scaling.
        /// Padding takes int left, int top, int right, int bottom, so this
        /// takes yours in that order and returns one already scaled to the
        /// current monitor.
        /// </summary>
        public static Padding Pad(Control c, int left, int top, int right, int bottom)
        {
            // Each side is scaled on its own. At 120 dpi, Pad(20, 16, 20, 18) gives 25, 20, 25,
            // 22.
            return new Padding(
                Scale(c, left),
                Scale(c, top),
                Scale(c, right),
                Scale(c, bottom));
        }

        /// <summary>Configure a popup form to the shared look and dock it.</summary>
        public static FlowLayoutPanel PrepareForm(System.Windows.Forms.Form f, string caption,
            int designWidth, string title, string strapline)
        {
            // Defaults to drawing the gradient header band.
            return PrepareForm(f, caption, designWidth, title, strapline, true);
        }

        /// <summary>
        /// Configure a popup form. withHeader:false drops the gradient
        /// header band entirely, for forms that carry their own in-content
        /// title.
        /// </summary>
        public static FlowLayoutPanel PrepareForm(System.Windows.Forms.Form f, string caption,
            int designWidth, string title, string strapline, bool withHeader)
        {
            f.Text = caption;
            f.BackColor = Brand.Navy;
            f.Font = Brand.Body(9f);
            f.StartPosition = FormStartPosition.CenterScreen;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            // Sizes are already scaled by hand through Scale, so automatic form scaling is
            // switched off to keep them from being scaled a second time.
            f.AutoScaleMode = AutoScaleMode.None;

            try
            {
                // If the icon cannot be read, the form keeps its default icon and the popup still
                // opens.
                f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
            }

            // This one scaled width is shared by the content panel, the header and the final
            // client size, so they line up edge to edge.
            int width = Scale(f, designWidth);

            var content = new FlowLayoutPanel();
            content.Dock = DockStyle.Top;
            content.FlowDirection = FlowDirection.TopDown;
            content.WrapContents = false;
            content.AutoSize = true;
            content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            content.BackColor = Color.Transparent;
            content.Padding = Pad(f, 20, 16, 20, 18);
            // Minimum and maximum widths both equal width, and a height of 0 means no limit, so
            // AutoSize can change only the height.
            content.Width = width;
            content.MinimumSize = new Size(width, 0);
            content.MaximumSize = new Size(width, 0);

            // Null when no header is wanted; the code below checks for null before using it.
            Panel header = withHeader ? Header(f, width, title, strapline) : null;

            // Top docking runs in reverse of the order controls are added, so adding content first
            // and the header second puts the header above the content.
            f.Controls.Add(content);
            if (header != null)
                f.Controls.Add(header);

            // Sizing waits for Load so it can count the controls the caller added to the returned
            // panel after this method returned.
            f.Load += delegate
            {
                try
                {
                    // Forces layout so the AutoSize heights are current before they are read.
                    f.PerformLayout();
                    content.PerformLayout();
                    if (header != null)
                        header.PerformLayout();

                    int ch = (header != null ? header.Height : 0) + content.Height;
                    // Keeps a floor of 120 design pixels. At 96 dpi, a 60 px header and 40 px of
                    // content (100) are raised to 120.
                    if (ch < Scale(f, 120)) ch = Scale(f, 120);
                    f.ClientSize = new Size(width, ch);
                    // Set after ClientSize so the border and caption are included, fixing the
                    // outer size exactly.
                    f.MinimumSize = f.Size;
                    f.MaximumSize = f.Size;
                }
                catch (Exception)
                {
                    // The popup stays usable with its unadjusted size.
                }
            };

            // Controls added to this panel stack top to bottom and must fit within Inner(content).
            return content;
        }

        public static int Inner(FlowLayoutPanel content)
        {
            // The usable width inside the padding: at 96 dpi, a 400 px panel with 20 px on each
            // side leaves 360.
            return content.Width - content.Padding.Left - content.Padding.Right;
        }

        private static Panel Header(System.Windows.Forms.Form form, int width, string title, string strapline)
        {
            var header = new Panel();
            header.Dock = DockStyle.Top;
            header.BackColor = Brand.NavyDeep;
            header.AutoSize = true;
            header.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            header.Padding = Pad(form, 20, 16, 20, 16);
            header.Width = width;
            header.MinimumSize = new Size(width, 0);
            header.MaximumSize = new Size(width, 0);

            // Text width inside the header's own padding; both labels wrap at this width.
            int inner = width - header.Padding.Left - header.Padding.Right;

            var label = new FlowLayoutPanel();
            label.Dock = DockStyle.Top;
            label.FlowDirection = FlowDirection.TopDown;
            label.WrapContents = false;
            label.AutoSize = true;
            label.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            label.BackColor = Color.Transparent;
            label.Margin = Padding.Empty;

            var titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Font = Brand.Heading(14f);
            titleLabel.ForeColor = Brand.TextLight;
            titleLabel.BackColor = Color.Transparent;
            titleLabel.AutoSize = true;
            // With a maximum height of 0, an AutoSize label grows downward and wraps text at the
            // inner width instead of growing wider.
            titleLabel.MaximumSize = new Size(inner, 0);
            titleLabel.Margin = Padding.Empty;

            var stranLabel = new Label();
            stranLabel.Text = strapline;
            stranLabel.Font = Brand.Body(9f);
            stranLabel.ForeColor = Brand.TextMuted;
            stranLabel.BackColor = Color.Transparent;
            stranLabel.AutoSize = true;
            stranLabel.MaximumSize = new Size(inner, 0);
            // The strapline sits 3 design pixels below the title.
            stranLabel.Margin = new Padding(0, Scale(form, 3), 0, 0);

            label.Controls.Add(titleLabel);
            label.Controls.Add(stranLabel);
            header.Controls.Add(label);

            // The gradient accent bar along the header's bottom edge. Painted
            // rather than a separate control - one less layout participant
            // to fight with AutoSize - and drawn 3 design-pixels tall,
            // scaled to the screen's DPI. At least 2px so it never vanishes.
            header.Paint += delegate(object sender, PaintEventArgs e)
            {
                var self = (Panel)sender;
                // At 96 dpi the bar is 3 px tall, at 120 dpi 4 px; the floor of 2 keeps it visible
                // on any screen.
                int barH = Math.Max(2, Scale(self, 3));
                // Skips painting while the panel is too small to hold the bar, such as before the
                // first layout.
                if (self.Width < 1 || self.Height < barH)
                    return;
                // The gradient rectangle matches the filled strip, so cyan starts at the left edge
                // and aqua ends at the right.
                using (var brush = new LinearGradientBrush(
                    new Rectangle(0, self.Height - barH, self.Width, barH),
                    Brand.Cyan,
                    Brand.Aqua,
                    LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(brush, 0, self.Height - barH, self.Width, barH);
                }
            };

            return header;
        }

        /// <summary>
        /// A small eyebrow label, small and muted. Callers pass
        /// already-uppercase text; this does not transform it.
        /// </summary>
        public static Label Caption(Control parent, string text, int width)
        {
            var label = new Label();
            label.Text = text;
            label.Font = Brand.Body(8.75f);
            label.ForeColor = Brand.TextMuted;
            label.BackColor = Color.Transparent;
            label.AutoSize = true;
            // The width caps the label and makes long text wrap; the parent argument is not read.
            label.MaximumSize = new Size(width, 0);
            label.Margin = Padding.Empty;
            return label;
        }

        public static Label Body(Control parent, string text, int width)
        {
            var label = new Label();
            label.Text = text;
            label.Font = Brand.Body(9f);
            label.ForeColor = Brand.TextMuted;
            label.BackColor = Color.Transparent;
            label.AutoSize = true;
            // Same wrapping rule as Caption, at a slightly larger size.
            label.MaximumSize = new Size(width, 0);
            label.Margin = Padding.Empty;
            return label;
        }

        public static Label Status(Control parent, string text, int width)
        {
            var label = new Label();
            label.Text = text;
            // The heading font and light colour make this label stand out from the body text.
            label.Font = Brand.Heading(11.5f);
            label.ForeColor = Brand.TextLight;
            label.BackColor = Color.Transparent;
            label.AutoSize = true;
            label.MaximumSize = new Size(width, 0);
            label.Margin = Padding.Empty;
            return label;
        }

        public static TextBox Field(Control parent, string value, int width)
        {
            var field = new TextBox();
            field.Text = value;
            field.BorderStyle = BorderStyle.FixedSingle;
            field.BackColor = Brand.FieldBg;
            field.ForeColor = Brand.TextLight;
            field.Font = Brand.Body(10f);
            // Width is taken in pixels as given and is not scaled here; callers pass
            // already-scaled values such as Inner.
            field.Width = width;
            field.Margin = Padding.Empty;
            return field;
        }

        /// <summary>The form's only primary button: an accent gradient.</summary>
        public static Button Primary(Control parent, string text, int width, int designHeight)
        {
            var btn = new Button();
            btn.Text = text;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.ForeColor = Color.White;
            btn.Font = Brand.Heading(10f);
            btn.Width = width;
            // Only the height is scaled from a design value; the width is used as passed.
            btn.Height = Scale(parent, designHeight);
            btn.Margin = Padding.Empty;

            // Painted rather than set as a flat 3D fill: a horizontal
            // cyan->aqua gradient, with the label drawn over it in white.
            btn.Paint += delegate(object sender, PaintEventArgs e)
            {
                var self = (Button)sender;
                var rect = self.ClientRectangle;
                if (rect.Width < 1 || rect.Height < 1)
                    return;
                // A disabled button shows a flat FieldLine colour for both ends, so no gradient
                // appears.
                Color a = self.Enabled ? Brand.Cyan : Brand.FieldLine;
                Color b = self.Enabled ? Brand.Aqua : Brand.FieldLine;
                using (var brush = new LinearGradientBrush(rect, a, b, LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(brush, rect);
                // The text is drawn after the fill so it stays on top, and it stays white whether
                // or not the button is enabled.
                TextRenderer.DrawText(e.Graphics, self.Text, self.Font, rect, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            return btn;
        }

        public static Button Secondary(Control parent, string text, int width, int designHeight)
        {
            // Unlike Primary, this button uses the standard flat painting, with a FieldLine border
            // set through the nested FlatAppearance initializer.
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Brand.FieldLine },
                BackColor = Brand.Navy,
                ForeColor = Brand.TextMuted,
                Font = Brand.Body(9.5f),
                Width = width,
                Height = Scale(parent, designHeight),
                Margin = Padding.Empty
            };
        }

        public static Panel ButtonRow(Control parent, int width, Button primary, Button secondary)
        {
            var row = new Panel();
            row.Width = width;
            // The row takes the primary button's height; both buttons are placed at the top.
            row.Height = primary.Height;
            row.BackColor = Color.Transparent;
            row.Margin = Padding.Empty;

            int gap = Scale(parent, 8);

            // Buttons are right-aligned: with width 360, a 120 px primary and a 100 px secondary
            // at 96 dpi (gap 8), the primary starts at 240 and the secondary at 132.
            primary.Left = width - primary.Width;
            primary.Top = 0;
            secondary.Left = width - primary.Width - gap - secondary.Width;
            secondary.Top = 0;

            row.Controls.Add(primary);
            row.Controls.Add(secondary);
            return row;
        }
    }
}
