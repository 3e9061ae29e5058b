/*
 * Shows the game folder, whether the game is installed there (version and size, or the size the
 * manifest needs), and the free space on its drive. It offers buttons to pick a new folder, return
 * to the default or open the folder in Explorer. A pick or the default button ends in MoveTo,
 * which may ask first, then awaits the supplied change delegate and feeds its progress into the
 * message label and bar. The busy flag is shared by all of these: while it is set, ShowFolder
 * disables the buttons and closing and Escape are blocked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
    // Where the game lives. Moving the folder moves the installed game
    // with it.
    internal sealed class SettingsForm : Form
    {
        private readonly Options opts;
        private readonly Func<Manifest> manifest;
        /// <summary>
        /// Gets the target folder and a progress sink, and returns whether the change worked plus a
        /// note; MoveTo shows that note in green or red.
        /// </summary>
        private readonly Func<string, IProgress<UpdateProgress>, Task<(bool ok, string note)>> change;
        /// <summary>
        /// Theme.Scale is read once in the constructor, so every P() on this form uses the same
        /// factor.
        /// </summary>
        private readonly float S;

        private TextBox pathBox;
        private Label info;
        private Label message;
        private GlowButton changeBtn, defaultBtn, openBtn, closeBtn;
        private ThinBar bar;
        private bool busy;

        // Skips asking before an installed game is moved.
        public bool SkipConfirm;

        /// <summary>
        /// Turns a logical unit into pixels, e.g. at S = 1.25 the height P(366) is 457.5, which
        /// Math.Round makes 458.
        /// </summary>
        private int P(float v) => (int)Math.Round(v * S);

        public SettingsForm(Options o, Func<Manifest> manifest,
                            Func<string, IProgress<UpdateProgress>,
                                 Task<(bool ok, string note)>> change)
        {
            opts = o;
            this.manifest = manifest;
            this.change = change;
            // Sizes are already scaled through P, so WinForms must not scale them a second time.
            AutoScaleMode = AutoScaleMode.None;
            S = Theme.Scale;
            Text = "EvtaNix Launcher - Settings";
            ClientSize = new Size(P(580f), P(366f));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Panel; ForeColor = Theme.Text;
            DoubleBuffered = true;
            Font = Theme.Font(10f, FontStyle.Regular);
            KeyPreview = true;

            // Build has to come first, because ShowFolder writes into pathBox, info and the
            // buttons.
            Build();
            ShowFolder();
            // Show the end of the path, where the folder name is.
            Shown += (s, e) => ShowPathEnd();
            // Blocks every way of closing, the title-bar button included, while a move is running.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !busy) Close(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // A cyan strip across the top edge, at least 2 pixels high even at small scales.
            using (var top = new LinearGradientBrush(
                       new Rectangle(0, 0, ClientSize.Width, 2),
                       Theme.Cyan, Color.FromArgb(20, Theme.Cyan), LinearGradientMode.Horizontal))
            { top.WrapMode = WrapMode.TileFlipX; g.FillRectangle(top, 0, 0, ClientSize.Width, Math.Max(2, P(2f))); }
            // The fading underline sits just below the title label, which spans logical y 20 to
            // 52.
            using (var under = new LinearGradientBrush(
                       new Rectangle(P(30f), P(58f), P(240f), 2),
                       Theme.Cyan, Color.FromArgb(0, Theme.Cyan), LinearGradientMode.Horizontal))
            { under.WrapMode = WrapMode.TileFlipX; g.FillRectangle(under, P(30f), P(58f), P(240f), Math.Max(2, P(2f))); }
        }

        private Label MakeLabel(string text, float x, float y, float w, float h, float size, Color color,
                                FontStyle style = FontStyle.Regular)
        {
            var l = new Label
            {
                Text = text,
                Location = new Point(P(x), P(y)), Size = new Size(P(w), P(h)),
                Font = Theme.Font(size, style), ForeColor = color, BackColor = Color.Transparent, AutoSize = false,
            };
            Controls.Add(l);
            return Theme.Fit(l);
        }

        private GlowButton MakeButton(string text, float x, float y, float w)
        {
            var b = new GlowButton
            {
                Text = text,
                Location = new Point(P(x), P(y)), Size = new Size(P(w), P(40f)),
                Font = Theme.Font(10.5f, FontStyle.Bold),
            };
            Controls.Add(b);
            return b;
        }

        private void Build()
        {
            MakeLabel("SETTINGS", 30f, 20f, 400f, 32f, 15f, Color.White, FontStyle.Bold);
            MakeLabel("GAME FOLDER", 30f, 74f, 300f, 18f, 9f, Theme.Muted);

            var field = new Panel
            {
                Location = new Point(P(30f), P(94f)), Size = new Size(P(520f), P(36f)), BackColor = Theme.Field,
            };
            pathBox = new TextBox
            {
                BorderStyle = BorderStyle.None, ReadOnly = true, TabStop = false,
                Font = Theme.Font(11f, FontStyle.Regular),
            };
            pathBox.BackColor = Theme.Field; pathBox.ForeColor = Color.White;
            // Centres the borderless text box vertically, e.g. with a 36-pixel field and a
            // preferred height of 24 it sits at y 6.
            pathBox.Location = new Point(P(10f), (field.Height - pathBox.PreferredHeight) / 2);
            pathBox.Width = field.Width - P(20f);
            field.Controls.Add(pathBox);
            // The text box has no border, so the panel draws a one-pixel frame round it instead.
            field.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.CyanDim, 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, field.Width - 1, field.Height - 1);
            };
            Controls.Add(field);

            info = MakeLabel("", 30f, 138f, 520f, 42f, 9.5f, Theme.Text);

            changeBtn = MakeButton("CHANGE FOLDER...", 30f, 186f, 184f);
            defaultBtn = MakeButton("USE DEFAULT", 226f, 186f, 156f);
            openBtn = MakeButton("OPEN FOLDER", 394f, 186f, 156f);

            MakeLabel("The default folder is " + Options.DefaultGameDir
                      + ". An installed game moves to the new folder with it, so nothing has to be downloaded again.",
                      30f, 236f, 520f, 36f, 9f, Theme.Muted);

            message = MakeLabel("", 30f, 282f, 390f, 58f, 9.5f, Theme.Text);
            // Long notes from the change delegate are cut off with an ellipsis rather than
            // spilling past the label.
            message.AutoEllipsis = true;
            // At least 4 pixels high, and hidden until a move starts.
            bar = new ThinBar { Location = new Point(P(30f), P(346f)), Size = new Size(P(390f), Math.Max(4, P(5f))), Visible = false };
            Controls.Add(bar);
            closeBtn = MakeButton("CLOSE", 440f, 292f, 110f);

            changeBtn.Click += async (s, e) => await PickFolder();
            defaultBtn.Click += async (s, e) => await MoveTo(Options.DefaultGameDir);
            openBtn.Click += (s, e) => OpenFolder();
            closeBtn.Click += (s, e) => Close();
        }

        // The drive letter of a folder, for the free space line.
        private static string Drive(string dir)
        {
            // For example "D:\Games\EvtaNix" gives root "D:\" and then "D:"; if the path cannot be
            // parsed, the folder itself is shown.
            try { return Path.GetPathRoot(Path.GetFullPath(dir)).TrimEnd('\\'); }
            catch (Exception) { return dir; }
        }

        private void ShowFolder()
        {
            string dir = opts.GameDir;
            pathBox.Text = dir;

            string installed;
            if (GameFolder.IsInstalled(dir))
            {
                string ver = Updater.InstalledVersion(dir);
                installed = "EvtaNix is installed here ("
                    + (ver.Length > 0 ? "game " + ver + ", " : "")
                    + Updater.Gb(GameFolder.InstalledBytes(dir)) + ").";
            }
            else
            {
                // When the delegate returns null, the size part of the sentence is left out.
                Manifest m = manifest();
                long size = m == null ? 0 : m.Files.Sum(f => f.Size);
                installed = "The game isn't installed here yet"
                    + (size > 0 ? " (it needs " + Updater.Gb(size) + ")" : "") + ".";
            }
            // A negative value means the free space is unknown, and then the second line is
            // dropped.
            long free = GameFolder.FreeSpace(dir);
            info.Text = installed
                        + (free >= 0 ? "\nFree space on " + Drive(dir) + " " + Updater.Gb(free) + "." : "");

            // Before the handle exists, the Shown handler does this instead.
            if (pathBox.IsHandleCreated) ShowPathEnd();
            changeBtn.Enabled = !busy;
            // There is nothing to switch to when the folder already is the default.
            defaultBtn.Enabled = !busy && !GameFolder.Same(dir, Options.DefaultGameDir);
            openBtn.Enabled = !busy && Directory.Exists(dir);
            closeBtn.Enabled = !busy;
        }

        private void ShowPathEnd()
        {
            pathBox.Select(pathBox.Text.Length, 0);
            pathBox.ScrollToCaret();
        }

        private void Say(string text, Color color)
        {
            message.ForeColor = color;
            message.Text = text;
        }

        private async Task PickFolder()
        {
            string picked = FolderPicker.Pick(this, "Choose where EvtaNix is installed", opts.GameDir);
            if (picked == null) return;   // dialog cancelled
            string target;
            // Resolve can throw on the picked folder; its message is shown and nothing moves.
            try { target = GameFolder.Resolve(picked); }
            catch (Exception ex) { Say(ex.Message, Theme.Error); return; }
            await MoveTo(target);
        }

        public async Task MoveTo(string to)
        {
            // MoveTo is public, so this guard stops a second move even though the buttons are
            // already disabled.
            if (busy) return;
            string from = opts.GameDir;
            if (GameFolder.Same(from, to))
            {
                Say("That is already the game folder.", Theme.Muted);
                return;
            }

            // Ask before an installed game is moved to a folder without one.
            if (GameFolder.IsInstalled(from) && !GameFolder.IsInstalled(to) && !SkipConfirm)
            {
                string ask = "Move EvtaNix to\n\n" + to
                             + "\n\nThe installed game ("
                             + Updater.Gb(GameFolder.InstalledBytes(from))
                             + ") moves with it, so nothing has to be downloaded again.";
                if (MessageBox.Show(this, ask, "Move EvtaNix",
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
            }

            // busy must be set before ShowFolder so that this call disables the buttons.
            busy = true;
            ShowFolder();
            // Clears the bar left from an earlier move before it is shown again.
            bar.Done = false; bar.Value = 0;
            bar.Visible = true;
            Say("Please wait...", Theme.Text);

            var prog = new Progress<UpdateProgress>(p =>
            {
                // A report arriving after the move has ended would otherwise overwrite the result
                // note.
                if (!busy) return;
                message.ForeColor = Theme.Text;
                message.Text = p.Text;
                // A negative fraction carries text only, so the bar keeps its last value.
                if (p.Fraction >= 0) bar.Value = p.Fraction;
            });
            (bool ok, string note) result;
            // An exception from the delegate becomes a failed result, so busy is still cleared
            // below.
            try { result = await change(to, prog); }
            catch (Exception ex) { result = (false, "Couldn't change the folder: " + ex.Message); }

            // Cleared before ShowFolder, which re-reads opts.GameDir and enables the buttons
            // again.
            busy = false;
            bar.Visible = false;
            Say(result.note, result.ok ? Theme.Green : Theme.Error);
            ShowFolder();
        }

        private void OpenFolder()
        {
            try
            {
                // The quotes keep a path with spaces as one argument; a failure to start Explorer
                // is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "\"" + opts.GameDir + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
        }
    }
}
