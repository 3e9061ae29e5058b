/*
 * Tests the launcher window's text fitting and its off-screen drawing. The first test runs on the
 * UI thread through Window.OnUi and changes a label's text after one Theme.Fit call. The other two
 * start the launcher process through Run.Launcher with command-line switches, then check the
 * images and report it writes into a fresh directory.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace EvtaNix.Launcher.Tests
{
    public class WindowTests
    {
        [Fact]
        public void FitShrinksTheFontUntilTheTextFitsButNotBelowSixtyPercent() => Window.OnUi(async () =>
        {
            // Scale is pinned to 1 so the sizes compare with plain points; the floor is then 12 ×
            // 0.6 = 7.2 pt.
            Theme.Scale = 1f;
            var label = new Label { Size = new Size(120, 22), Font = Theme.Font(12), Text = "" };
            // Fit is called once, and the later Text changes are expected to re-fit the font
            // without calling it again.
            Theme.Fit(label);
            Assert.Equal(12f, label.Font.Size, 1);

            label.Text = "GALACTIC CONTROL";           // too wide at 12 pt, fits smaller
            Assert.True(Theme.TextFits(label));
            Assert.InRange(label.Font.Size, 12f * 0.6f, 11.9f);

            label.Text = new string('W', 80);         // can't fit: stops at 60 %
            Assert.False(Theme.TextFits(label));
            Assert.Equal(12f * 0.6f, label.Font.Size, 1);

            label.Text = "OK";                         // a short text gets the full size back
            Assert.Equal(12f, label.Font.Size, 1);

            label.AutoSize = true;                     // grows to its text: keeps the full size
            label.Text = "MY TICKETS (1 NEW)";
            Assert.Equal(12f, label.Font.Size, 1);
            await Task.Yield();
        });

        [Fact]
        public void UiTestDrawsEveryScreenAndReportsTextsThatDontFit()
        {
            string dir = Run.NewDir();
            // Uitest mode writes one "t-"-prefixed PNG per screen under dir/ui and a report.txt
            // beside them.
            var r = Run.Launcher("--uitest=" + dir + "/ui --uiname=t --gamedir=" + dir + "/game --api=http://127.0.0.1:9");
            Assert.Equal(0, r.code);
            // The screen name is the failure message, so a missing or undersized image shows which
            // screen failed.
            foreach (string shot in new[] { "launcher", "loggedin", "settings", "ticket", "options", "options-open", "notice" })
                using (var png = new Bitmap(Path.Combine(dir, "ui", "t-" + shot + ".png")))
                    Assert.True(png.Width > 400 && png.Height > 200, shot);
            string report = File.ReadAllText(Path.Combine(dir, "ui", "report.txt"));
            Assert.Contains("t-launcher.png: 998x618, scale 1.00", report);
            Assert.Contains("text does not fit: \"Download speed limit (KB/s, 0 = none)\"", report);
        }

        [Fact]
        public void ScreenshotDrawsTheWindowWithItsControls()
        {
            string dir = Run.NewDir();
            var r = Run.Launcher("--screenshot=" + dir + "/shot.png --gamedir=" + dir + "/game --api=http://127.0.0.1:9");
            Assert.Equal(0, r.code);
            using (var png = new Bitmap(Path.Combine(dir, "shot.png")))
            {
                // The SETTINGS button's cyan edge, drawn by the button itself over the background.
                Color edge = png.GetPixel(925, 67);
                // Blue above 100 with red below 100 tells the cyan edge apart from the background;
                // the colour is printed on failure.
                Assert.True(edge.B > 100 && edge.R < 100, edge.ToString());
            }
        }
    }
}
