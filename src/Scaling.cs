using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvtaNix.Launcher
{
    // Display scale: Windows scaling, the "make text bigger" setting and
    // --uiscale, --textscale and --workarea.
    internal static class Scaling
    {
        // Displayed DPI of the main screen (96, 120, 144, ...).
        public static float DisplayDpi = 96f;

        // "Text size" under Settings > Ease of access > Make text bigger.
        public static float TextFactor = 1f;

        // Overrides for --workarea=WxH and --uiscale.
        public static Rectangle? TestWorkArea;
        private static float testDisplay;

        // GetDeviceCaps index of the vertical DPI.
        private const int LOGPIXELSY = 90;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int index);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        private static float ReadDpi()
        {
            try
            {
                IntPtr dc = GetDC(IntPtr.Zero);
                if (dc == IntPtr.Zero) return 96f;
                try
                {
                    int dpi = GetDeviceCaps(dc, LOGPIXELSY);
                    // Values outside 48..960 are treated as unreadable and fall back to 96.
                    return dpi >= 48 && dpi <= 960 ? dpi : 96f;
                }
                finally { ReleaseDC(IntPtr.Zero, dc); }
            }
            catch (Exception) { return 96f; }
        }

        // The "TextScaleFactor" Windows keeps at
        // Software\Microsoft\Accessibility.
        private static float ReadTextFactor()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility"))
                {
                    object v = key == null ? null : key.GetValue("TextScaleFactor");
                    // Only a DWORD between 100 and 225 is accepted, so 150 becomes 1.5. A missing
                    // key, another type or a value out of range leaves the result at 1.
                    if (v is int n && n >= 100 && n <= 225) return n / 100f;
                }
            }
            catch (Exception) { }
            return 1f;
        }

        // Launcher scale: --uiscale times the text size, otherwise the
        // displayed DPI times the text size.
        public static void Init(Options o)
        {
            DisplayDpi = ReadDpi();
            TextFactor = ReadTextFactor();
            testDisplay = o.TestScale;
            if (o.TestTextScale > 0f) TextFactor = o.TestTextScale;
            // The text size is applied before this line, so both paths include it. At 144 dpi with
            // a text size of 125 % this gives 1.5 × 1.25 = 1.875. With --uiscale 2 and a text size
            // of 100 % it gives 2.
            Theme.Scale = o.TestScale > 0f ? o.TestScale * TextFactor : DisplayDpi / 96f * TextFactor;
            // Fit caps at this unfitted value.
            Theme.Wanted = Theme.Scale;
            if (o.TestFontK > 0f)   // the old fixed font scale
            {
                Theme.LegacyFontK = o.TestFontK;
                Theme.NoFit = true;
            }
            if (o.TestWorkArea != Size.Empty)
                TestWorkArea = new Rectangle(Point.Empty, o.TestWorkArea);
        }

        // The work area (excludes the taskbar) of the screen the window is
        // on, which is where it gets centred and what it has to fit.
        public static Rectangle WorkArea()
        {
            if (TestWorkArea != null) return TestWorkArea.Value;
            // The screen under the mouse pointer is used, and the primary screen if that fails.
            try { return Screen.FromPoint(Cursor.Position).WorkingArea; }
            catch (Exception) { return Screen.PrimaryScreen.WorkingArea; }
        }

        // The largest scale at which logical dialog size w x h still shows
        // window border and title bar inside the work area, capped at what
        // the launcher window is meant to look like.
        public static float Fit(int w, int h, Size frame)
        {
            Rectangle wa = WorkArea();
            float k = Theme.Wanted;
            k = Math.Min(k, (float)(wa.Width - frame.Width) / w);
            k = Math.Min(k, (float)(wa.Height - frame.Height) / h);
            // The result is rounded down to hundredths and never falls below 0.5. For example,
            // with a work area 1040 high, a frame 39 high and h = 700, k = 1001 / 700 = 1.43.
            return Math.Max(0.5f, (float)Math.Floor(k * 100) / 100);
        }

        // The display scale: "--uiscale" when given, otherwise Windows
        // scaling.
        public static float DisplayScale => testDisplay > 0 ? testDisplay : DisplayDpi / 96f;

        // Resolutions offered in the dropdown: 1280x720 .. 3840x2160. When
        // the display is scaled, only those that fit the screen, plus the
        // screen's own size when that isn't one of them, smallest first.
        public static List<(int Width, int Height)> ResolutionChoices(out Size screen, out bool scaled)
        {
            // Without --workarea this uses the primary screen's full bounds, not the work area.
            screen = TestWorkArea?.Size ?? Screen.PrimaryScreen.Bounds.Size;
            // The 1.01 threshold keeps 100 % scaling, and float noise around it, counting as
            // unscaled.
            scaled = DisplayScale > 1.01f;
            var all = new List<(int Width, int Height)> { (1280, 720), (1600, 900), (1920, 1080),
                                              (2560, 1440), (3200, 1800), (3840, 2160) };
            if (!scaled) return all.Where(c => c.Width != 3200).ToList();
            int sw = screen.Width, sh = screen.Height;
            var list = all.Where(c => c.Width <= sw && c.Height <= sh).ToList();
            // At 150 % on a 2560x1600 screen this gives 1280x720, 1600x900, 1920x1080, 2560x1440
            // and then 2560x1600.
            if (!list.Contains((sw, sh))) list.Add((sw, sh));
            return list.OrderBy(c => c.Width * c.Height).ToList();
        }

        public static string Describe()
        {
            Rectangle wa = WorkArea();
            // Invariant culture keeps the decimal point the same in every locale.
            return string.Format(CultureInfo.InvariantCulture,
                "display {0:0}% (dpi {1:0}), text size {2:0}%, work area {3}x{4}, launcher scale {5:0.00}",
                DisplayDpi / 96f * 100, DisplayDpi, TextFactor * 100, wa.Width, wa.Height, Theme.Scale);
        }

        // Draws every dialog into a PNG and checks that no label or button
        // text runs past its rectangle.
        public static int UiTest(Options o)
        {
            Directory.CreateDirectory(o.UiTest);
            // The default name comes from the display scale and text size, for example
            // "s1.5-t1.25". "-bug" is added when the old fixed font scale is in use.
            string name = o.UiTestName ?? string.Format(
                CultureInfo.InvariantCulture, "s{0:0.##}-t{1:0.##}{2}",
                o.TestScale > 0 ? o.TestScale : DisplayDpi / 96f, TextFactor,
                o.TestFontK > 0 ? "-bug" : "");
            var report = new List<string> { name + ": " + Describe() };
            var launcher = new LauncherForm(o);
            Shot(launcher, Path.Combine(o.UiTest, name + "-launcher.png"), report);
            launcher.Dispose();

            // A fresh launcher is built for the logged-in state. It stays open until the notice is
            // drawn.
            launcher = new LauncherForm(o);
            launcher.ShowLoggedInForTest();
            Shot(launcher, Path.Combine(o.UiTest, name + "-loggedin.png"), report);

            using (var s = new SettingsForm(o, () => null, null))
                Shot(s, Path.Combine(o.UiTest, name + "-settings.png"), report);
            using (var t = Extras.ReportForm(o, null))
                Shot(t, Path.Combine(o.UiTest, name + "-ticket.png"), report);
            using (var f = Extras.OptionsForm(o))
                Shot(f, Path.Combine(o.UiTest, name + "-options.png"), report);
            using (var f = Extras.OptionsForm(o))   // resolution list open
                Shot(f, Path.Combine(o.UiTest, name + "-options-open.png"), report, openResolution: true);

            var choices = ResolutionChoices(out Size screen, out bool scaled);
            report.Add(string.Format("  resolutions ({0}, screen {1}x{2}): ",
                scaled ? "scaled" : "100 %", screen.Width, screen.Height)
                + string.Join(", ", choices.Select(r => r.Width + "x" + r.Height)));

            // A notice with a long message, so the wrapping is checked too.
            using (var n = new NoticeForm("ACCOUNT HAS BEEN BANNED!",
                       "You can't play EvtaNix with this account.",
                       "Reason: a test notice with a longer line of text so it wraps onto a second line.",
                       Theme.Error))
                Shot(n, Path.Combine(o.UiTest, name + "-notice.png"), report);
            launcher.Dispose();
            // Appending lets several runs in one folder share one report. The method returns 0
            // whatever was found.
            File.AppendAllLines(Path.Combine(o.UiTest, "report.txt"), report);
            return 0;
        }

        private static void Shot(Form f, string png, List<string> report, bool openResolution = false)
        {
            // Draw the dialog at its own size, independent of the work area.
            Size want = f.ClientSize;
            // The host sits far off-screen and out of the taskbar, so it is never seen.
            var host = new Form { StartPosition = FormStartPosition.Manual,
                                  Location = new Point(-30000, -30000), ShowInTaskbar = false };
            // The size cap is raised so the dialog can be made larger than the screen.
            f.MaximumSize = new Size(20000, 20000);
            f.TopLevel = false; f.Location = Point.Empty;
            host.Controls.Add(f);
            // Creating the host's handle first gives the embedded dialog a real parent window to
            // be shown in.
            _ = host.Handle;
            f.Visible = true;
            f.ClientSize = want;
            // 0x16 is SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE, so only the size changes. The
            // first call guesses a frame of 16 by 40 pixels around the wanted client size.
            SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, want.Width + 16, want.Height + 40, 0x16);
            Rectangle cli = f.ClientRectangle;
            // Correct the guess by however much the client area fell short. For example, wanting
            // 800x600, the first call gives a window of 816x640. If that window's client area is
            // 798x590, this call sets the window to 818x650.
            SetWindowPos(f.Handle, IntPtr.Zero, 0, 0,
                want.Width + 16 + (want.Width - cli.Width),
                want.Height + 40 + (want.Height - cli.Height), 0x16);
            // Every control gets a window handle before anything is drawn.
            foreach (Control c in All(f)) _ = c.Handle;
            if (f.ClientSize != want)
                report.Add(string.Format("  {0}: WARNING drawn at {1}x{2}, not {3}x{4}",
                    Path.GetFileName(png), f.ClientSize.Width, f.ClientSize.Height,
                    want.Width, want.Height));

            // Draw the dialog into a bitmap, then paint every dropdown on
            // top, and the open resolution list last.
            using (var image = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                // The client area's offset inside the window is its screen origin minus the
                // window's top-left corner. With an 8 px border and a 31 px title bar, ox is 8 and
                // oy is 31.
                Size sz = f.Size;   // the whole window; the client area is cut out of it
                using (var src = new Bitmap(sz.Width, sz.Height))
                {
                    Theme.DrawToBitmap(f, src, new Rectangle(Point.Empty, sz));
                    GetWindowRect(f.Handle, out RECT win);
                    var at = f.PointToScreen(Point.Empty);
                    int ox = at.X - win.L, oy = at.Y - win.T;
                    using (Graphics g = Graphics.FromImage(image))
                        g.DrawImage(src, new Rectangle(0, 0, image.Width, image.Height),
                            new Rectangle(ox, oy, image.Width, image.Height), GraphicsUnit.Pixel);
                }
                // OrderBy is stable and puts the combo whose items contain "x1" last, so its open
                // list is painted over every other dropdown.
                using (var g = Graphics.FromImage(image))
                    foreach (var c in All(f).OfType<ComboBox>()
                                            .OrderBy(c => openResolution
                                                          && c.Items.Cast<object>().Any(i => i.ToString().Contains("x1")) ? 1 : 0))
                {
                    Rectangle r = c.Bounds;
                    g.FillRectangle(Brushes.White, r);   // combobox body
                    g.DrawRectangle(Pens.Silver, r.X, r.Y, r.Width - 1, r.Height - 1);
                    TextRenderer.DrawText(g, c.Text, c.Font,
                        new Rectangle(r.X + 4, r.Y, r.Width - r.Height - 4, r.Height),
                        Color.Black,
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.EndEllipsis);
                    // The arrow sits centred in a square the height of the box at its right end.
                    // For a height of 24 this gives d = 4, with the arrow centred 12 px from the
                    // right.
                    int bx = r.Right - r.Height / 2, by = r.Y + r.Height / 2;
                    int d = Math.Max(3, r.Height / 6);   // the ▼ button
                    using (var p = new Pen(Color.DimGray, Math.Max(1, d / 3f)))
                        g.DrawLines(p, new[] { new Point(bx - d, by - d / 2),
                                               new Point(bx, by + d / 2), new Point(bx + d, by - d / 2) });
                    if (openResolution && c.Items.Cast<object>()
                        .Any(i => System.Text.RegularExpressions.Regex.IsMatch(i.ToString(), @"^\d+x\d+")))
                    {
                        int rh = c.ItemHeight + 2;
                        // DropDownWidth is scaled by Theme.Scale before use, and the list is never
                        // narrower than the box. The list height is one row per item plus 2 for
                        // the border.
                        int width = Math.Max(r.Width, (int)(c.DropDownWidth * Theme.Scale));
                        var list = new Rectangle(r.X, r.Bottom, width, rh * c.Items.Count + 2);
                        g.FillRectangle(Brushes.White, list);
                        g.DrawRectangle(Pens.Gray, list.X, list.Y, list.Width - 1, list.Height - 1);
                        for (int i = 0; i < c.Items.Count; i++)
                        {
                            Rectangle ir = new Rectangle(list.X + 1, list.Y + 1 + i * rh, list.Width - 2, rh);
                            bool sel = i == c.SelectedIndex;
                            if (sel) g.FillRectangle(SystemBrushes.Highlight, ir);
                            TextRenderer.DrawText(g, c.Items[i].ToString(), c.Font,
                                new Rectangle(ir.X + 4, ir.Y, ir.Width - 4, ir.Height),
                                sel ? Color.White : Color.Black,
                                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                        }
                    }
                }
                image.Save(png);
            }
            // Does every text fit where it is drawn?
            int bad = 0;
            foreach (Control c in All(f))
            {
                // OwnVisible reads the control's own visible bit through Control.GetState. If that
                // method isn't found, every control counts as visible.
                if (!OwnVisible(c)) continue;
                // Auto-sized labels grow to fit their text, so checking them would prove nothing.
                if (c is Label lab && lab.AutoSize) continue;   // sized to fit by design
                if (c is Label || c is GlowButton)
                    if (c.Text.Length > 0 && !Theme.TextFits(c))
                    {
                        bad++;
                        report.Add(string.Format("  {0}: text does not fit: \"{1}\" ({2}x{3}, font {4}px)",
                            Path.GetFileName(png), c.Text.Replace("\n", " / "), c.Width, c.Height, c.Font.Height));
                    }
            }
            report.Add(string.Format("  {0}: {1}x{2}, scale {3:0.00}, {4} text(s) not fitting",
                Path.GetFileName(png), f.ClientSize.Width, f.ClientSize.Height, Theme.Scale, bad));
            // Take the dialog out before disposing the host, because disposing a control also
            // disposes its children and the caller still owns and disposes the dialog.
            host.Controls.Remove(f);
            host.Dispose();
        }

        // Visible in its own right (not just because its parent is).
        private static bool OwnVisible(Control c)
        {
            var m = typeof(Control).GetMethod("GetState",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return m == null || (bool)m.Invoke(c, new object[] { 2 /* Visible */ });
        }

        private static IEnumerable<Control> All(Control p)
        {
            foreach (Control c in p.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }
    }
}
