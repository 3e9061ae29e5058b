/*
 * Builds a borderless dialog with a centred OK button. Enter, Escape or the button closes it.
 * OnPaint draws a chamfered panel with an accent outline and bar, then the title, message and
 * optional detail, each shrunk by Sized until it fits its box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
    /// <summary>A modal message the player actually has to acknowledge.</summary>
    internal sealed class NoticeForm : Form
    {
        public NoticeForm(string title, string message, string detail, Color accent)
        {
            this.title = title; this.message = message; this.detail = detail; this.accent = accent;
            Text = "EvtaNix"; FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            BackColor = Theme.Bg; DoubleBuffered = true;
            // The extra 50 units with a detail leave room for the detail box, from P(108) to
            // P(178), above the button.
            ClientSize = new Size(Theme.P(460), Theme.P(string.IsNullOrWhiteSpace(detail) ? 200 : 250));
            // Lets Enter and Escape reach the form even while the button has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) Close();
            };

            GlowButton ok = new GlowButton { Text = "OK", Size = new Size(Theme.P(140), Theme.P(40)),
                Font = Theme.Font(12f, FontStyle.Bold) };
            // Centred horizontally, with its bottom P(22) above the form's bottom edge.
            ok.Location = new Point((ClientSize.Width - ok.Width) / 2, ClientSize.Height - ok.Height - Theme.P(22));
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
        }

        private readonly string title, message, detail;
        private readonly Color accent;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The one-pixel inset keeps the 1.5-pixel pen inside the client area.
            using (GraphicsPath path = Theme.Chamfer(new RectangleF(1, 1, ClientSize.Width - 3, ClientSize.Height - 3), Theme.P(18)))
            using (SolidBrush b = new SolidBrush(Theme.Panel))
            using (Pen p = new Pen(accent, 1.5f))
            {
                g.FillPath(b, path); g.DrawPath(p, path);
            }
            using (SolidBrush bar = new SolidBrush(accent))
                g.FillRectangle(bar, Theme.P(24), Theme.P(58), Theme.P(60), Math.Max(2, Theme.P(2)));
            Sized(g, title, 15f, FontStyle.Bold, accent, new RectangleF(Theme.P(22), Theme.P(22), ClientSize.Width - Theme.P(44), Theme.P(34)));
            Sized(g, message, 13f, FontStyle.Bold, Theme.Text, new RectangleF(Theme.P(24), Theme.P(74), ClientSize.Width - Theme.P(48), Theme.P(30)));
            if (!string.IsNullOrWhiteSpace(detail))
                Sized(g, detail, 10.5f, FontStyle.Regular, Theme.Muted, new RectangleF(Theme.P(24), Theme.P(108), ClientSize.Width - Theme.P(48), Theme.P(70)));
        }

        /// <summary>
        /// Shrinks the font in 5% steps until the wrapped height fits the box, allowing 1 pixel of
        /// overflow. Once the factor reaches 0.6 or below, or when Theme.NoFit is set, it draws at
        /// the current size anyway. A 15 pt title tries 15, 14.25, 13.5 and so on.
        /// </summary>
        private static void Sized(Graphics g, string s, float size, FontStyle st, Color c, RectangleF box)
        {
            float factor = 1f;
            while (true)
            {
                using (Font f = Theme.Font(size * factor, st))
                {
                    SizeF need = g.MeasureString(s, f, (int)box.Width);
                    if (need.Height <= box.Height + 1f || factor <= 0.6f || Theme.NoFit)
                    {
                        using (SolidBrush b = new SolidBrush(c)) g.DrawString(s, f, b, box);
                        return;
                    }
                }
                factor -= 0.05f;
            }
        }
    }
}
