/*
 * Runs the launcher's main window. It draws a scaled background and builds the login, account,
 * news, events and play controls, then takes the player from login through the agreement, the
 * update, the file check and the runtime install to starting the game. Server state comes from Api
 * calls on start, after login and on a 20-second timer, and ShowStatus and ShowInfo turn each
 * reply into labels, the maintenance card and the login's ban and maintenance state. The flows
 * share a set of bool flags, and SetPlay reads them to decide the PLAY button's text. Screenshot
 * runs, chosen by opts.Screenshot and BS_TEST_* environment variables, go through the same flows
 * and save images instead of waiting for the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// The handlers and async flows here resume on the UI thread after each await, so the flag
    /// fields are read and written there without locks. Only the updater's file work, the folder
    /// change and waiting for the game process are pushed to Task.Run.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        // Version of this launcher build (from the assembly), shown on screen.
        private static string LauncherVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        // Apply the design scale (Scaling.Fit of the actual title bar) everywhere.
        private int P(float v) => (int)Math.Round(v * S);

        /// <summary>
        /// Settings and paths for this run: the API address, game folder, saved options and the
        /// screenshot-run switches.
        /// </summary>
        private readonly Options opts;
        /// <summary>
        /// Ratio between the 1000×620 design layout and screen pixels, fixed in the constructor; P
        /// multiplies by it, so every design coordinate in this file goes through P.
        /// </summary>
        private readonly float S;
        /// <summary>
        /// Loaded from embedded resources; either can be null when the resource is missing, and
        /// Compose then draws without it.
        /// </summary>
        private readonly Image bgImage;
        private readonly Image titleImage;

        private Label header, emailLabel, passLabel, status;
        private Label accountLine, charLine, serverStatus, gameStatus, progressText, versionText;
        private Panel emailBox, passBox;
        private TextBox email, password;
        private CheckBox remember;
        private GlowButton loginBtn, playBtn, settingsBtn;
        private NoticeForm banNotice;
        private LinkLabel registerLink, logoutLink, forgotLink, resendLink;
        private ThinBar bar;

        /// <summary>
        /// Result of the current login, or null while logged out. Flows check it again after their
        /// awaits because DoLogout can clear it in the meantime.
        /// </summary>
        private LoginResult login;
        /// <summary>
        /// Latest files manifest from OnStart, RunUpdate or CheckGameFiles. DoPlay takes the game's
        /// exe name from it, and SettingsForm reads the field through a lambda, so it sees
        /// whichever manifest is current.
        /// </summary>
        private Manifest manifest;
        /// <summary>
        /// State flags shared by the flows; SetPlay derives the PLAY button from them, and
        /// RunUpdate, CheckGameFiles, EnsureRuntime and DoPlay set and clear them around their
        /// work.
        /// </summary>
        private bool updating, ready, updateFailed, gameRunning, loggingIn, installingRuntime, checkingFiles;
        /// <summary>
        /// A new source is made by each RunUpdate; logout, a ban, a folder change and closing the
        /// form cancel it.
        /// </summary>
        private CancellationTokenSource updateCts;
        /// <summary>
        /// Set when the start-up self-update throws, so LauncherProgress drops progress reports
        /// that arrive after the failure text is shown.
        /// </summary>
        private bool launcherUpdateFailed;

        private const string DiscordUrl = "https://discord.com/invite/example";

        private Panel banBox;
        private Label banReason, banUntil, banHint;
        private readonly ToolTip banTips = new ToolTip();
        private Label pauseLink;
        private Label clockLine;
        private readonly Stopwatch sinceOpen = Stopwatch.StartNew();
        /// <summary>
        /// Pairs of unix seconds and event text from the last info reply. The field stays null
        /// until the first reply, which is how TickClock knows to leave "Loading events..." on
        /// screen.
        /// </summary>
        private List<(long t, string what)> events;
        /// <summary>
        /// Four fixed event lines; TickClock fills them from events and blanks the ones that have
        /// no event.
        /// </summary>
        private readonly Label[] eventLines = new Label[4];
        private Label controlHead, controlLine, dailyLine, friendsHead, friendsLine, ticketsLink;
        private ControlBar controlBar;
        private NotifyIcon tray;
        /// <summary>
        /// Labels of the current news rows, removed and disposed each time ShowNews rebuilds them.
        /// newsLinks keeps one URL per row in row order.
        /// </summary>
        private readonly List<Control> newsControls = new List<Control>();
        private readonly List<string> newsLinks = new List<string>();
        /// <summary>
        /// Last non-null news list, kept so that WhatsNew still has data after a failed refresh.
        /// </summary>
        private List<Dictionary<string, object>> newsList;
        private readonly ToolTip newsTips = new ToolTip();
        /// <summary>
        /// Factor applied in Compose after the cover scale: 1.15 makes the picture 15% larger than
        /// it needs to be to fill the window.
        /// </summary>
        private const float BgZoom = 1.15f;

        public LauncherForm(Options o)
        {
            opts = o;
            // All sizes come from P, so WinForms' own automatic scaling is turned off to keep
            // controls from being scaled a second time.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Text = "EvtaNix Launcher";
            // Client size and window size differ by the frame and title bar. Measuring that
            // difference on a sample 400×300 client gives the non-client size that Scaling.Fit
            // gets together with the design size. Theme.Scale receives the same value for the
            // other classes.
            var nonClient = SizeFromClientSize(new Size(400, 300)) - new Size(400, 300);
            S = Theme.Scale = Scaling.Fit(1000, 620, nonClient);
            ClientSize = new Size(P(1000), P(620));
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            DoubleBuffered = true;
            Font = Theme.Font(10);

            // When there is no icon resource, the form keeps its default icon.
            using (var ico = Res("icon.ico"))
                if (ico != null) Icon = new Icon(ico);
            bgImage = LoadImage("launcher_bg.jpg");
            titleImage = LoadImage("title.png");
            BuildControls();
            // Compose draws at ClientSize, so it must come after ClientSize is set above.
            // ImageLayout.None puts the bitmap at the top-left without stretching it.
            BackgroundImage = Compose();
            BackgroundImageLayout = ImageLayout.None;

            // OnStart runs on Shown so the window is already visible while the first server calls
            // are made. Closing cancels a running update so its file work stops.
            Shown += async (s, e) => await OnStart();
            FormClosing += (s, e) => updateCts?.Cancel();
        }

        /// <summary>
        /// Returns null when no resource has that name, and both callers check for that.
        /// </summary>
        private static Stream Res(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        /// <summary>
        /// Copies the decoded picture into a new Bitmap, because an image read from a stream needs
        /// that stream to stay open. The copy lets the stream and the first image be disposed at
        /// once. Returns null when the resource is missing.
        /// </summary>
        private static Image LoadImage(string name)
        {
            using (var s = Res(name))
            using (var img = s == null ? null : Image.FromStream(s))
                return img == null ? null : new Bitmap(img);
        }

        /// <summary>
        /// Paints the static look of the window once into a bitmap: the cover-scaled picture, a
        /// dark gradient on the left, a footer strip below design y 500 with a cyan line, three
        /// chamfered panels, the title and an underline. The controls lie over these shapes at the
        /// same design coordinates.
        /// </summary>
        private Bitmap Compose()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.Clear(Theme.Bg);

                if (bgImage != null)
                {
                    // Cover scale: the larger of the two ratios makes both sides fill the window,
                    // then BgZoom enlarges it further. For a 1000×620 window and a 2000×1000
                    // picture this gives max(0.5, 0.62) × 1.15 ≈ 0.713, so the picture is drawn at
                    // 1426×713.
                    float sc = Math.Max(w / (float)bgImage.Width, h / (float)bgImage.Height) * BgZoom;
                    int iw = (int)(bgImage.Width * sc), ih = (int)(bgImage.Height * sc);
                    // The ship stays at its built-in spot; when the background would cover
                    // it (wide windows) the whole picture moves left as one piece instead.
                    int x = P(517) - (int)(0.712f * iw);
                    // Places the point 10% down the picture at design y 50. Min(0, …) keeps the
                    // top edge from moving below the window top, which would leave an empty band;
                    // with a height of 713 the result is 50 − 71 = −21.
                    int y = Math.Min(0, P(50) - (int)(0.100f * ih));
                    g.DrawImage(bgImage, x, y, iw, ih);
                    // filler on the right when the background ends before the window
                    int edge = x + iw;
                    // x places the point 71.2% across the picture at design x 517: for a width of
                    // 1426, x = 517 − 1015 = −498, so the picture ends at 928. That is short of
                    // 1000, so the last 120 pixels fade into the background color and the rest of
                    // the window is filled solid.
                    if (edge < w)
                    {
                        using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
                            new Rectangle(edge - P(120), 0, P(120), h),
                            Color.FromArgb(0, Theme.Bg), Theme.Bg, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                        { fade.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipX; g.FillRectangle(fade, edge - P(120), 0, P(120), h); }
                        using (var fill = new SolidBrush(Theme.Bg))
                            g.FillRectangle(fill, edge, 0, w - edge, h);
                    }
                }

                // TileFlipX mirrors each gradient wherever the fill reaches past the brush
                // rectangle, instead of repeating it, so the edge pixels don't take the opposite
                // color. This one darkens the left 660 design pixels from nearly opaque to clear,
                // behind the login panel.
                using (var side = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, P(660), h),
                    Color.FromArgb(240, 4, 8, 12), Color.FromArgb(0, 4, 8, 12), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                { side.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipX; g.FillRectangle(side, 0, 0, P(660), h); }
                // Dark footer strip from design y 500 to the bottom, behind the progress line and
                // PLAY.
                using (var foot = new SolidBrush(Color.FromArgb(236, 4, 8, 12)))
                    g.FillRectangle(foot, 0, P(500), w, h - P(500));
                using (var line = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, P(500), w, 1), Color.FromArgb(200, Theme.Cyan), Color.FromArgb(20, Theme.Cyan),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                { line.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipX; g.FillRectangle(line, 0, P(500), w, Math.Max(1, P(1))); }

                // Panels
                foreach (var r in new[]
                {
                    new RectangleF(P(660), P(132), P(324), P(222)),
                    new RectangleF(P(660), P(364), P(324), P(114)),
                })
                {
                    // The two right-hand panels line up with the RECENT UPDATES rows (y 132–354)
                    // and the EVENTS lines (y 364–478).
                    using (var path = Theme.Chamfer(r, P(18)))
                    using (var back = new SolidBrush(Color.FromArgb(214, 8, 16, 24)))
                    using (var edge = new Pen(Color.FromArgb(150, Theme.Cyan)))
                    {
                        g.FillPath(back, path);
                        g.DrawPath(edge, path);
                    }
                }
                // Left panel under the login and account controls, x 34–374 and y 132–478 in
                // design units.
                using (var path = Theme.Chamfer(new RectangleF(P(34), P(132), P(340), P(346)), P(18)))
                using (var back = new SolidBrush(Color.FromArgb(222, 8, 16, 24)))
                using (var edge = new Pen(Color.FromArgb(150, Theme.Cyan)))
                {
                    g.FillPath(back, path);
                    g.DrawPath(edge, path);
                }

                // Title image
                if (titleImage != null)
                {
                    // The title is drawn 440 design pixels wide, with its height kept in
                    // proportion: an 800×200 picture becomes 440×110.
                    int tw = P(440), th = titleImage.Height * tw / titleImage.Width;
                    g.DrawImage(titleImage, P(26), P(30), tw, th);
                }

                // Underline above the login panel
                using (var line = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(P(34), P(112), P(300), 2),
                    Theme.Cyan, Color.FromArgb(0, Theme.Cyan), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                { line.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipX; g.FillRectangle(line, P(34), P(112), P(300), Math.Max(2, P(2))); }
            }
            return bmp;
        }

        /// <summary>
        /// Builds a label at design coordinates, adds it to the form and then passes it through
        /// Theme.Fit. AutoSize is off so the label keeps the given box, and the transparent back
        /// color lets the composed background show through.
        /// </summary>
        private Label MakeLabel(string text, float x, float y, float w, float h, float size, Color color,
            FontStyle style = FontStyle.Regular, ContentAlignment align = ContentAlignment.TopLeft)
        {
            var l = new Label
            {
                Text = text,
                Location = new Point(P(x), P(y)),
                Size = new Size(P(w), P(h)),
                Font = Theme.Font(size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                TextAlign = align,
                AutoSize = false,
            };
            Controls.Add(l);
            return Theme.Fit(l);
        }

        // Own fields: a dark panel with a thin border.
        private Panel MakeField(float x, float y, float w, float h, out TextBox box, bool secret)
        {
            // The panel provides the visible box and border; the borderless TextBox inside holds
            // the text. Password fields allow 18 characters, other fields 254.
            var panel = new Panel { Location = new Point(P(x), P(y)), Size = new Size(P(w), P(h)), BackColor = Theme.Field };
            var tb = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field,
                ForeColor = Color.White,
                Font = Theme.Font(12),
                UseSystemPasswordChar = secret,
                MaxLength = secret ? 18 : 254,
            };
            // A borderless single-line TextBox takes its height from its font, so it is centered
            // with PreferredHeight. A 36-pixel panel with a 22-pixel box puts the box at y 7.
            tb.Location = new Point(P(10), (panel.Height - tb.PreferredHeight) / 2);
            tb.Width = panel.Width - P(20);
            panel.Controls.Add(tb);
            // Draws the border cyan while the box has focus and dim otherwise.
            panel.Paint += (s, e) =>
            {
                using (var pen = new Pen(tb.Focused ? Theme.Cyan : Theme.CyanDim, 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };
            // Repaints on each focus change so the paint handler above picks the matching border
            // color.
            tb.GotFocus += (s, e) => panel.Invalidate();
            tb.LostFocus += (s, e) => panel.Invalidate();
            // Clicking the padding around the text still puts the cursor in the box.
            panel.Click += (s, e) => tb.Focus();
            Controls.Add(panel);
            box = tb;
            return panel;
        }

        private void BuildControls()
        {
            // Both lines read CHECKING until the first ShowStatus reply arrives.
            serverStatus = MakeLabel("●  LOGIN: CHECKING...", 640, 14, 340, 22, 10, Theme.Muted,
                FontStyle.Bold, ContentAlignment.MiddleRight);
            gameStatus = MakeLabel("●  EVTANIX: CHECKING...", 520, 36, 460, 22, 10, Theme.Muted,
                FontStyle.Bold, ContentAlignment.MiddleRight);

            // Status is refreshed in the background every 20 seconds while the form is open,
            // so a server going online shows up without restarting the launcher.
            cardFilm = opts.Screenshot != null && Environment.GetEnvironmentVariable("BS_TEST_CARD") == "film";
            // cardFilm is a screenshot run with BS_TEST_CARD=film, which records frames; it polls
            // every second instead of every 20 seconds.
            var refresh = new System.Windows.Forms.Timer { Interval = cardFilm ? 1000 : 20000 };
            long ticks = 0;
            // Each tick asks for status and info again. The ticket count is read at ticks 0, 15,
            // 30 …, before the increment: on the first tick and then every 5 minutes at 20 seconds
            // a tick. News is reloaded when the incremented count reaches 30, 60 …, which is every
            // 10 minutes.
            refresh.Tick += async (s, e) =>
            {
                var st = await Api.Status(opts.Api);
                ShowStatus(st);
                var info = await Api.Info(opts.Api, login?.Ticket);
                ShowInfo(info);
                if (ticks % 15 == 0) RefreshTickets();
                if (++ticks % 30 == 0) ShowNews(await Api.News(opts.Api));
            };
            // Recent updates under the STATUS labels: clicking one opens its notes
            // in the browser, so every change stays one click away.
            MakeLabel("RECENT UPDATES", 680, 144, 290, 22, 11, Color.White, FontStyle.Bold, ContentAlignment.TopLeft);

            // Maintenance card over the emblem panel: it appears for maintenance
            // messages and goes away when EvtaNix is online again.
            maintCard = new MaintCard(S) { Bounds = MaintCard.Outer(new Rectangle(P(386), P(214), P(262), P(182)), S) };
            Controls.Add(maintCard);
            // One-shot timer: it stops itself and shows the card only if maintenance is still
            // wanted, so a maintenance that ends during the wait never shows a card.
            cardTimer.Tick += (s, e) => { cardTimer.Stop(); if (cardWanted) ShowCard(); };
            string pose = Environment.GetEnvironmentVariable("BS_TEST_CARD");
            // Still screenshot runs freeze the card at a fixed point of its animation, chosen by
            // BS_TEST_CARD.
            if (opts.Screenshot != null && !cardFilm)
                maintCard.TestFreeze = pose == "glitch" ? 0.5 : pose == "glitch2" ? 0.3 : 1.0;
            MakeLabel("EVENTS THIS WEEK", 680, 374, 190, 22, 11, Color.White, FontStyle.Bold, ContentAlignment.TopLeft);
            // The clock is shown in the same zone that CentralTime uses to format every event
            // time.
            clockLine = MakeLabel("", 840, 374, 126, 22, 11, Theme.Cyan, FontStyle.Bold, ContentAlignment.MiddleRight);
            new ToolTip().SetToolTip(clockLine, "Server time: US Central time (CST). Every event time is in CST.");
            // Four lines, 17 design pixels apart from y 402. AutoEllipsis cuts long events, and
            // with UseMnemonic off an '&' in the text is shown instead of underlining the next
            // letter.
            for (int k = 0; k < eventLines.Length; k++)
            {
                eventLines[k] = MakeLabel(k == 0 ? "Loading events..." : "", 680, 402 + k * 17, 290, 17, 8.5f,
                    k == 0 ? Theme.Muted : Theme.Text, FontStyle.Regular, ContentAlignment.TopLeft);
                eventLines[k].AutoEllipsis = true;
                eventLines[k].UseMnemonic = false;
            }
            // Ticks once a second to update the clock and the event countdowns; the immediate
            // TickClock call fills the clock before the first tick.
            var clock = new System.Windows.Forms.Timer { Interval = 1000 };
            clock.Tick += (s, e) => TickClock();
            TickClock();
            clock.Start();

            // Single links in a row under EVENTS; each one is clickable on its own.
            float linkX = 34;
            // Plain labels wired to actions through Click, laid out left to right from design x
            // 34.
            foreach (var (t, act) in new (string, Action)[]
            {
                ("VERIFY FILES", () =>
                {
                    // Ignored while logged out, banned or already updating. ForceRehash is a
                    // static switch on Updater that makes the update it starts rehash the files;
                    // the update is not awaited.
                    if (login == null || login.IsBanned || updating) return;
                    Updater.ForceRehash = true;
                    _ = RunUpdate();
                }),
                ("SUBMIT A TICKET", () =>
                {
                    // Each dialog is modal and disposed when it closes.
                    using (var f = Extras.ReportForm(opts, login)) f.ShowDialog(this);
                }),
                ("MY TICKETS", () =>
                {
                    using (var f = Extras.TicketsForm(opts, login)) f.ShowDialog(this);
                    // Counted again after the dialog closes so the NEW count matches what the
                    // player just read.
                    RefreshTickets();
                }),
                ("GAME OPTIONS", () =>
                {
                    using (var f = Extras.OptionsForm(opts)) f.ShowDialog(this);
                }),
                ("PAUSE DOWNLOAD", () =>
                {
                    // Paused is static on Updater, so it affects whichever update is running;
                    // RunUpdate resets it to false when it starts.
                    Updater.Paused = !Updater.Paused;
                    pauseLink.Text = Updater.Paused ? "RESUME DOWNLOAD" : "PAUSE DOWNLOAD";
                }),
            })
            {
                var l = MakeLabel(t, linkX, 592, 150, 18, 8.5f, Theme.Cyan, FontStyle.Bold, ContentAlignment.TopLeft);
                l.AutoSize = true;
                l.Cursor = Cursors.Hand;
                l.Click += (s, e) => act();
                // The pause link stays hidden until RunUpdate shows it.
                if (t.StartsWith("PAUSE")) { pauseLink = l; l.Visible = false; }
                if (t == "MY TICKETS") ticketsLink = l;
                // The measured pixel width is divided by S to get back to design units, because
                // MakeLabel multiplies by P again; 22 more design pixels make the gap. MY TICKETS
                // is measured in its "(9 NEW)" form so that its later, longer text does not run
                // into the next link.
                linkX += TextRenderer.MeasureText(t == "MY TICKETS" ? "MY TICKETS (9 NEW)" : t, l.Font).Width / S + 22;
            }
            // The saved download_kbps option becomes the static download limit.
            Updater.LimitKBps = opts.GetLong("download_kbps");
            // The first tick comes one full interval after Start.
            refresh.Start();

            settingsBtn = new GlowButton
            {
                Text = "SETTINGS",
                Location = new Point(P(870), P(66)),
                Size = new Size(P(110), P(30)),
                Font = Theme.Font(9.5f, FontStyle.Bold),
            };
            settingsBtn.Click += (s, e) => OpenSettings();
            Controls.Add(settingsBtn);

            // Login panel.
            header = MakeLabel("ACCOUNT LOGIN", 56, 150, 300, 30, 15, Color.White, FontStyle.Bold);
            // Email and password share one layout: a muted caption, then a 296×36 field 20 design
            // pixels below it.
            emailLabel = MakeLabel("EMAIL", 56, 192, 200, 18, 9, Theme.Muted);
            emailBox = MakeField(56, 212, 296, 36, out email, false);
            passLabel = MakeLabel("PASSWORD", 56, 258, 200, 18, 9, Theme.Muted);
            passBox = MakeField(56, 278, 296, 36, out password, true);

            remember = new CheckBox
            {
                Text = "Remember my email",
                Location = new Point(P(56), P(322)),
                Size = new Size(P(296), P(22)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = Theme.Font(9.5f),
            };
            Controls.Add(remember);

            forgotLink = new LinkLabel
            {
                Text = "Forgot password?",
                Location = new Point(P(236), P(324)),
                Size = new Size(P(116), P(20)),
                Font = Theme.Font(9.5f),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent,
                LinkColor = Theme.Cyan,
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Theme.Cyan,
            };
            forgotLink.LinkClicked += (s, e) => OpenUrl(opts.Api + "/forgot");
            Controls.Add(forgotLink);
            // Forgot password sits inside the checkbox's row. It is brought to the front, and the
            // checkbox is narrowed to 176 so it does not cover the link and take its clicks.
            forgotLink.BringToFront();
            remember.Size = new Size(P(176), P(22));

            loginBtn = new GlowButton
            {
                Text = "LOG IN",
                Location = new Point(P(56), P(352)),
                Size = new Size(P(296), P(46)),
                Font = Theme.Font(13, FontStyle.Bold),
            };
            loginBtn.Click += async (s, e) => await DoLogin();
            Controls.Add(loginBtn);

            // Message line under LOG IN: red through ShowError, muted for notices such as the
            // resend answer.
            status = MakeLabel("", 56, 402, 296, 34, 9.5f, Theme.Error);
            status.TextChanged += (s, e) => { if (status.Text.Length == 0) status.SendToBack(); };   // empty, it must not hide the friends line

            // Two lines, each with its own link range set below.
            registerLink = new LinkLabel
            {
                Text = "Have a closed alpha code? Create your account\nNo code yet? Ask for one on Discord",
                Location = new Point(P(56), P(440)),
                Size = new Size(P(310), P(36)),
                Font = Theme.Font(9.5f),
                BackColor = Color.Transparent,
                ForeColor = Theme.Muted,
                LinkColor = Theme.Cyan,
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Theme.Cyan,
            };
            // Clearing the links removes the default link over the whole text, so only the two
            // ranges added below are clickable.
            registerLink.Links.Clear();
            string line1 = "Have a closed alpha code? Create your account";
            registerLink.Links.Add(line1.IndexOf("Create"), "Create your account".Length, opts.Api + "/register");
            string line2 = "No code yet? Ask for one on Discord";
            // line1.Length + 1 skips the first line and its "\n", so the second range starts at
            // the word's place on the second line.
            registerLink.Links.Add(line1.Length + 1 + line2.IndexOf("Discord"), "Discord".Length, DiscordUrl);
            // LinkData holds the URL given to each range.
            registerLink.LinkClicked += (s, e) => OpenUrl((string)e.Link.LinkData);
            Controls.Add(registerLink);
            Theme.Fit(registerLink);
            registerLink.BringToFront();

            // Takes the same place as registerLink; DoLogin shows one or the other depending on
            // whether the login failed for an unconfirmed account.
            resendLink = new LinkLabel
            {
                Text = "Send the confirm link again",
                Location = new Point(P(56), P(440)),
                Size = new Size(P(296), P(20)),
                Font = Theme.Font(9.5f),
                BackColor = Color.Transparent,
                LinkColor = Theme.Cyan,
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Theme.Cyan,
                Visible = false,
            };
            // Shows the server's answer as a muted notice and keeps the link disabled for 20
            // seconds afterwards, so it cannot be pressed again right away.
            resendLink.LinkClicked += async (s, e) =>
            {
                resendLink.Enabled = false;
                status.ForeColor = Theme.Muted;
                status.Text = await Api.ResendVerify(opts.Api, email.Text.Trim());
                await Task.Delay(20000);
                resendLink.Enabled = true;
            };
            Controls.Add(resendLink);
            resendLink.BringToFront();

            (string label, string url)[] socials =
            {
                ("Discord", DiscordUrl),
                ("YouTube", "https://www.youtube.com/@ExampleStudio"),
                ("Facebook", "https://www.facebook.com/ExampleStudio/"),
                ("X", "https://x.com/ExampleStudio"),
                ("Website", opts.Api),
            };
            // Labels are joined with four spaces; the loop below finds each label in that text to
            // set its link range.
            string links = string.Join("    ", Array.ConvertAll(socials, x => x.label));
            var social = new LinkLabel
            {
                Text = links,
                Location = new Point(P(344), P(564)),
                Size = new Size(P(340), P(22)),
                Font = Theme.Font(9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent,
                LinkColor = Color.FromArgb(220, 235, 245),
                ActiveLinkColor = Theme.Cyan,
                VisitedLinkColor = Color.FromArgb(220, 235, 245),
                LinkBehavior = LinkBehavior.HoverUnderline,
            };
            social.Links.Clear();
            int at = 0;
            foreach (var (label, url) in socials)
            {
                // Each search starts where the previous label ended, so a short label can never
                // match inside an earlier one.
                social.Links.Add(links.IndexOf(label, at), label.Length, url);
                at = links.IndexOf(label, at) + label.Length;
            }
            social.LinkClicked += (s, e) => OpenUrl((string)e.Link.LinkData);
            Controls.Add(social);
            Theme.Fit(social);

            // Account panel: only visible once logged in.
            accountLine = MakeLabel("", 56, 196, 296, 32, 17, Color.White, FontStyle.Bold);
            // Account panel lines; charLine gets a short form from DoLogin and the full stats from
            // ShowInfo once the server sends "me".
            charLine = MakeLabel("", 56, 234, 296, 56, 10.5f, Theme.Text);

            // Faction share bar and its caption line; ShowInfo fills both from the "control"
            // reply.
            controlHead = MakeLabel("GALACTIC CONTROL", 56, 296, 296, 16, 8, Theme.Muted, FontStyle.Bold);
            controlBar = new ControlBar { Location = new Point(P(56), P(314)), Size = new Size(P(296), P(8)) };
            Controls.Add(controlBar);
            controlLine = MakeLabel("", 56, 324, 296, 18, 8.5f, Theme.Text);
            dailyLine = MakeLabel("", 56, 348, 296, 34, 8.5f, Theme.Text);
            friendsHead = MakeLabel("FRIENDS ONLINE", 56, 388, 296, 16, 8, Theme.Muted, FontStyle.Bold);
            friendsLine = MakeLabel("", 56, 404, 296, 34, 8.5f, Theme.Text);
            friendsLine.UseMnemonic = false;  // '&' is a common name character
            // Ban box: shown where the account panel sits, only for a banned account.
            banBox = new Panel
            {
                Location = new Point(P(56), P(236)),
                Size = new Size(P(296), P(202)),
                BackColor = Color.FromArgb(34, 10, 12),
                Visible = false,
            };
            // Draws a red frame and a 4-pixel red bar down the left edge.
            banBox.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Error, Math.Max(1, P(1))))
                    e.Graphics.DrawRectangle(pen, 0, 0, banBox.Width - 1, banBox.Height - 1);
                using (var bar = new SolidBrush(Theme.Error))
                    e.Graphics.FillRectangle(bar, 0, 0, P(4), banBox.Height);
            };
            // Adds labels to banBox, not to the form, so y is measured from the top of the box.
            Label Ban(string text, float y, float h, float size, Color c, FontStyle st = FontStyle.Regular)
            {
                var l = new Label
                {
                    Text = text, Location = new Point(P(14), P(y)), Size = new Size(P(272), P(h)),
                    Font = Theme.Font(size, st), ForeColor = c, BackColor = Color.Transparent,
                    AutoSize = false, UseMnemonic = false,
                };
                banBox.Controls.Add(l);
                return Theme.Fit(l);
            }
            Ban("BANNED", 8, 28, 16, Theme.Error, FontStyle.Bold);
            // The reason area is 84 design pixels tall and cut with an ellipsis; ShowLoginPanel
            // puts the full text in a tooltip.
            banReason = Ban("", 40, 84, 9.5f, Color.White);
            banReason.AutoEllipsis = true;
            banUntil = Ban("", 126, 18, 8.5f, Theme.Text, FontStyle.Bold);
            banHint = Ban("", 148, 50, 8.5f, Theme.Muted);
            Controls.Add(banBox);
            // Shown only on the account side (see ShowLoginPanel).
            logoutLink = new LinkLabel
            {
                Text = "Log out",
                Location = new Point(P(56), P(446)),
                Size = new Size(P(120), P(22)),
                Font = Theme.Font(10),
                BackColor = Color.Transparent,
                LinkColor = Theme.Cyan,
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Theme.Cyan,
            };
            logoutLink.LinkClicked += (s, e) => DoLogout();
            Controls.Add(logoutLink);

            // Bottom bar: progress on the left, PLAY on the right.
            progressText = MakeLabel("Log in to check for updates.", 34, 514, 650, 26, 10.5f, Color.White);
            // One line only: long messages end in an ellipsis, and '&' in server text is shown as
            // written.
            progressText.AutoEllipsis = true;
            progressText.UseMnemonic = false;
            // Kept at least 6 pixels tall at small scales.
            bar = new ThinBar { Location = new Point(P(34), P(546)), Size = new Size(P(650), Math.Max(6, P(8))) };
            Controls.Add(bar);
            versionText = MakeLabel("", 34, 564, 310, 22, 9, Theme.Muted);

            playBtn = new GlowButton
            {
                Text = "PLAY",
                Location = new Point(P(716), P(520)),
                Size = new Size(P(250), P(70)),
                Font = Theme.Font(22, FontStyle.Bold),
            };
            // What a click does depends on the state shown by SetPlay; DoPlay rechecks the flags
            // itself.
            playBtn.Click += async (s, e) => await DoPlay();
            Controls.Add(playBtn);

            email.KeyDown += OnFieldKey;
            password.KeyDown += OnFieldKey;
            // The window opens with the login side showing.
            ShowLoginPanel(true);
        }

        /// <summary>
        /// Fills the account side with sample values so a screenshot can show it without a server.
        /// </summary>
        internal void ShowLoggedInForTest()
        {
            ShowLoginPanel(false);
            accountLine.Text = "Commander#4321";
            charLine.Text = "Battle Rank 42  ·  Federation\nCerts 1,250  ·  Nanites 3,400  ·  AOE cash 500";
            controlLine.Text = "Imperium 34 %  ·  Federation 38 %  ·  Syndicate 28 %";
            dailyLine.Text = "Daily missions reset in 5 h 12 min\nLogin reward: day 4 of 7";
            friendsLine.Text = "Echo#4321, Fox#1234, Halo#2222";
            progressText.Text = "Ready to play. EvtaNix 0.6.0 is installed.";
            versionText.Text = "Launcher 1.14.1  ·  game 0.6.0";
        }

        private void OnFieldKey(object sender, KeyEventArgs e)
        {
            // Enter in the email field moves on to the password; Enter in the
            // password field is the same as pressing LOG IN.
            if (e.KeyCode != Keys.Return) return;
            // Suppressing the key stops the Enter from reaching the TextBox.
            e.SuppressKeyPress = true;
            // Enter in the email field only moves on while the password is empty; with a password
            // already typed it logs in at once.
            if (sender == email && password.Text.Length == 0) { password.Focus(); return; }
            _ = DoLogin();
        }

        // Panel variants: logged out, logged in, or banned.
        private void ShowLoginPanel(bool on)
        {
            // banned can only be true on the account side and with a current login.
            bool banned = !on && login != null && login.IsBanned;
            // Login-side controls; the resend link is always hidden here and shown again only by a
            // failed unconfirmed login.
            foreach (var c in new Control[] { emailLabel, emailBox, passLabel, passBox, remember, loginBtn, registerLink, forgotLink })
                c.Visible = on;
            resendLink.Visible = false;
            foreach (var c in new Control[] { accountLine, logoutLink })
                c.Visible = !on;
            // Account stats are hidden while banned, and the ban box shows in their place.
            foreach (var c in new Control[] { charLine, controlHead, controlBar, controlLine, dailyLine, friendsHead, friendsLine })
                c.Visible = !on && !banned;
            banBox.Visible = banned;
            if (!on) status.SendToBack();   // it shares its place with the friends line
            header.Text = on ? "ACCOUNT LOGIN" : "LOGGED IN";
            if (!banned) return;
            // Empty or blank reasons get a fixed text; the tooltip repeats the full reason, which
            // may be cut off in the box.
            banReason.Text = string.IsNullOrWhiteSpace(login.BanReason) ? "No reason was given." : login.BanReason.Trim();
            banTips.SetToolTip(banReason, banReason.Text);
            // A BanUntil of 0 or less is treated as a ban without an end.
            banUntil.Text = login.BanUntil > 0
                ? "Ends " + CentralTime.Format(login.BanUntil, "d MMM yyyy HH:mm", true)
                : "This ban has no end date.";
            banHint.Text = (login.BanDevice ? "The ban is on this PC or network. " : "")
                + "You can't play. To appeal, press SUBMIT A TICKET below: one ticket every 24 hours.";
        }

        // The ban state changed: show it, or fall back to the play flow.
        private void BanChanged()
        {
            // Called when ReadBan reports a change. The panel is redrawn first so it matches the
            // new ban state.
            ShowLoginPanel(false);
            if (login.IsBanned)
            {
                // The running update is cancelled, and ready and updateFailed are cleared so PLAY
                // stays disabled as BANNED.
                updateCts?.Cancel();
                ready = false;
                updateFailed = false;
                bar.Value = 0;
                bar.Done = false;
                progressText.Text = "This account is banned: it can't play. You can still send a ticket (SUBMIT A TICKET).";
                SetPlay();
                return;
            }
            // Lifting the ban starts a fresh update, which is not awaited.
            RunUpdate();
        }

        /// <summary>
        /// Brings the line to the front because it shares its place with the friends line.
        /// </summary>
        private void ShowError(string s) { status.ForeColor = Theme.Error; status.Text = s; status.BringToFront(); }

        /// <summary>
        /// The first matching check wins, in this order: running, installing, logged out, banned,
        /// checking, updating, maintenance, agreement, ready, failed. For example, an update
        /// started during maintenance shows UPDATING, and MAINTENANCE only after it ends. The
        /// disabled states leave Look unchanged.
        /// </summary>
        private void SetPlay()
        {
            if (gameRunning) { playBtn.Text = "PLAYING"; playBtn.Enabled = false; return; }
            if (installingRuntime) { playBtn.Text = "INSTALLING"; playBtn.Enabled = false; return; }
            if (login == null) { playBtn.Text = "PLAY"; playBtn.Enabled = false; return; }
            if (login.IsBanned) { playBtn.Text = "BANNED"; playBtn.Enabled = false; return; }
            if (checkingFiles) { playBtn.Text = "CHECKING"; playBtn.Enabled = false; return; }
            if (updating) { playBtn.Text = "UPDATING"; playBtn.Enabled = false; return; }
            if (login.Blocked) { playBtn.Text = "MAINTENANCE"; playBtn.Enabled = false; return; }
            // Without the agreement, the button offers it once the files are ready or the update
            // has failed, so the player can answer before pressing PLAY or RETRY.
            if (!login.Agreed && (ready || updateFailed))
            {
                playBtn.Text = "AGREEMENT";
                playBtn.Look = GlowButton.Style.Cyan;
                playBtn.Enabled = true;
                return;
            }
            if (ready) { playBtn.Text = "PLAY"; playBtn.Look = GlowButton.Style.Green; playBtn.Enabled = true; return; }
            if (updateFailed) { playBtn.Text = "RETRY"; playBtn.Look = GlowButton.Style.Cyan; playBtn.Enabled = true; return; }
            // Neither ready nor failed, for example before the first update is done: PLAY stays
            // disabled.
            playBtn.Text = "PLAY";
            playBtn.Enabled = false;
        }

        private void ShowVersion()
        {
            // An empty version string means no game is installed in opts.GameDir.
            string v = Updater.InstalledVersion(opts.GameDir);
            versionText.Text = (v.Length > 0 ? "Game " + v : "Game not installed yet")
                + "    Launcher " + LauncherVersion;
        }

        /// <summary>
        /// Runs every second: updates the clock and rewrites each event line with its countdown.
        /// </summary>
        private void TickClock()
        {
            // now is taken once so every line is compared with the same moment.
            var now = DateTimeOffset.UtcNow;
            clockLine.Text = CentralTime.Now("HH:mm:ss");
            if (events == null) return;
            if (events.Count == 0) { eventLines[0].Text = "No events this week."; eventLines[0].ForeColor = Theme.Muted; }
            for (int k = 0; k < eventLines.Length; k++)
            {
                // Lines past the last event are blanked.
                if (k >= events.Count) { if (k > 0 || events.Count > 0) eventLines[k].Text = ""; continue; }
                var (t, what) = events[k];
                var left = DateTimeOffset.FromUnixTimeSeconds(t) - now;
                string when = left.TotalSeconds <= 0 ? "NOW" : CentralTime.Format(t, "ddd HH:mm", false);
                // Past events read NOW with no suffix. Under an hour the minutes are shown, at
                // least 1: 20 seconds left gives "(in 1 min)". Under 48 hours whole hours are
                // shown: 30.5 hours gives "(in 30 h)". Later events show only the day and time.
                string rest = left.TotalSeconds <= 0 ? ""
                    : left.TotalHours < 1 ? $" (in {Math.Max(1, (int)left.TotalMinutes)} min)"
                    : left.TotalHours < 48 ? $" (in {(int)left.TotalHours} h)" : "";
                eventLines[k].Text = when + rest + "   " + what;
                // Events that have started turn green.
                eventLines[k].ForeColor = left.TotalSeconds <= 0 ? Theme.Green : Theme.Text;
            }
        }

        private void ShowInfo(Dictionary<string, object> d)
        {
            // A failed reply keeps the events already loaded; the error text replaces only the
            // initial loading line.
            if (d == null) { if (events == null) eventLines[0].Text = "Can't load the events right now."; return; }
            // Maintenance counts only when the value is the bool true; any other value or type
            // counts as off.
            bool onMaint = d.TryGetValue("maintenance", out var mo) && mo is bool mb && mb;
            string maintText = onMaint && d.TryGetValue("maintenanceText", out var mt) && mt != null ? Convert.ToString(mt) : "";
            // "Waiting" only matters during maintenance and changes the card's text (see
            // ShowMaintenance).
            bool waiting = onMaint
                && (d.TryGetValue("maintenanceWaiting", out var mw) && mw is bool wb && wb);
            ShowMaintenance(onMaint, maintText, waiting);
            // Only a reply that knows this session updates the login's maintenance state.
            // maintBlocked keeps the previous value, so the moment maintenance ends can be told
            // apart and announced.
            if (login != null && d.TryGetValue("signedIn", out var so) && so is bool sb && sb)
            {
                login.ReadMaintenance(d);
                bool blocked = login.Blocked;
                SetPlay();
                // While updating, the update's progress text is left on the line.
                if (blocked && !login.IsBanned && !updating)
                    progressText.Text = login.MaintenanceText;
                else if (!blocked && maintBlocked && ready)
                    progressText.Text = "Maintenance is over. Ready to play.";
                maintBlocked = blocked;
            }
            // Missing or malformed event lists become an empty list, so "No events this week."
            // replaces the loading text.
            events = d.TryGetValue("events", out var ev) && ev is object[] arr
                ? arr.OfType<Dictionary<string, object>>()
                     .Select(e => (t: Num(e["time"]), what: Convert.ToString(e["what"])))
                     .ToList()
                : new List<(long t, string what)>();
            // Called at once so the new events show without waiting up to a second for the clock.
            TickClock();
            if (login != null && d.TryGetValue("signedIn", out var so2) && so2 is bool sb2 && sb2)
            {
                // ReadBan returns true when the ban state changed; only then are the panel and the
                // update flow switched.
                if (login.ReadBan(d)) BanChanged();
            }
            if (login != null && d.TryGetValue("me", out var me) && me is Dictionary<string, object> ch)
            {
                // Replaces the short character text from DoLogin with the full stats, all read
                // from the "me" dictionary.
                charLine.Text =
                    ch["name"] + "#" + ch["tag"] + "  ·  " + LoginResult.FactionName(Convert.ToInt32(ch["faction"])) + "\n"
                    + "Battle Rank " + Num(ch["rank"]) + "  ·  AOE cash " + $"{Num(ch["aoe"]):N0}" + "\n"
                    + "Certs " + $"{Num(ch["certs"]):N0}" + "  ·  Login streak " + Num(ch["streak"]) + " / 7";
                // Only board servers can tell us the daily reward state.
                bool boardKnown = ch.TryGetValue("boardKnown", out var bk) && bk is bool bb && bb;
                bool claimed = ch.TryGetValue("claimedToday", out var cl) && cl is bool cb && cb;
                // At least 60 seconds, also when dayResetIn is missing (Num(null) is 0). 5000
                // seconds shows as "1 h 23 min"; 60 seconds as "1 min".
                var toReset = TimeSpan.FromSeconds(Math.Max(60, Num(ch.TryGetValue("dayResetIn", out var dr) ? dr : null)));
                string reset = toReset.TotalHours >= 1
                    ? $"{(int)toReset.TotalHours} h {toReset.Minutes} min"
                    : $"{toReset.Minutes} min";
                // Claimed today, waiting in the game, or unknown, followed by the time until new
                // daily missions.
                dailyLine.Text = (claimed
                    ? $"Login reward claimed today  ·  next in {reset}"
                    : boardKnown ? "Today's login reward is waiting in the game"
                    : "Log in to the game to claim your login reward")
                    + $"\nNew daily missions in {reset}";
                // Green only when the reward is known to be waiting and not yet claimed.
                dailyLine.ForeColor = claimed || !boardKnown ? Theme.Text : Theme.Green;
                // Missing or malformed friend lists count as nobody online.
                var crew = ch.TryGetValue("friendsOnline", out var fo) && fo is object[] friends
                    ? friends.OfType<Dictionary<string, object>>().ToList()
                    : new List<Dictionary<string, object>>();
                long friendsTotal = Num(ch.TryGetValue("friends", out var ff) ? ff : null);
                // The count is added only when the account has friends, for example "(2 of 7)".
                friendsHead.Text = friendsTotal == 0 ? "FRIENDS ONLINE" : $"FRIENDS ONLINE  ({crew.Count} of {friendsTotal})";
                // Shows at most six online friends, each with the world given for them.
                friendsLine.Text = friendsTotal == 0
                    ? "Add friends in the game to see here when they play."
                    : crew.Count == 0
                    ? "None of your friends is playing right now."
                    : string.Join("   ", crew.Take(6).Select(f => $"{f["name"]} ({f["world"]})"));
            }
            // Exactly three shares are needed; any other shape clears the bar and shows the
            // fallback text.
            var share = d.TryGetValue("control", out var ck) && ck is object[] control && control.Length == 3
                ? control.Select(x => Convert.ToDouble(x)).ToArray() : null;
            controlBar.Shares = share;
            controlBar.Invalidate();
            controlLine.Text = share == null
                ? "Shown while the game server reports it."
                : $"Imperium {share[0]:0} %   ·   Federation {share[1]:0} %   ·   Syndicate {share[2]:0} %";
            controlLine.ForeColor = share == null ? Theme.Muted : Theme.Text;
        }

        /// <summary>
        /// Counts answers newer than the saved tickets_seen mark and marks the link green with that
        /// number. Not awaited by its callers, and a failed request leaves the link as it was.
        /// </summary>
        private async Task RefreshTickets()
        {
            if (login == null || ticketsLink == null) return;
            var result = await Api.Tickets(opts.Api, login.Ticket);
            if (!result.Ok) return;
            long seen = opts.GetLong("tickets_seen");
            // Tickets without answerTime never count as new.
            int unread = result.Tickets.Count(t =>
                t.TryGetValue("answerTime", out var v) && Convert.ToInt64(v) > seen);
            ticketsLink.Text = unread > 0 ? $"MY TICKETS ({unread} NEW)" : "MY TICKETS";
            ticketsLink.ForeColor = unread > 0 ? Theme.Green : Theme.Cyan;
        }

        // Shows the update notes once, after the news was fetched on start.
        // Screenshot runs show it on demand with a pretended older mark.
        private Form WhatsNew(bool test)
        {
            // Returns the notes window or null; callers decide whether to show it.
            if (newsList == null || newsList.Count == 0) return null;
            // The newest update is the highest "n"; rows without a number count as 0.
            int latest = newsList.Max(IntOf);
            // Screenshot runs act as if the last two updates were unseen, but at least as if 1 had
            // been seen, so the first-run rule below never hides the window.
            long seen = test ? Math.Max(1, latest - 2) : opts.GetLong("seen_update");
            if (seen >= latest) return null;
            // The mark is saved before the first-run check, so the first run records it and later
            // runs show only what is newer.
            if (!test) opts.SaveSetting("seen_update", latest.ToString());
            if (seen == 0) return null; // first ever run: there is nothing "new" to say yet
            // With seen 12 and latest 15 the window lists 15, 14 and 13, newest first, at most
            // five.
            var newer = newsList.Where(u => IntOf(u) > seen).OrderByDescending(IntOf).Take(5).ToList();
            return Extras.WhatsNewForm(newer, opts.Api, OpenNews);
        }

        // Direct URLs open in the browser; the test run records the click instead.
        private void OpenNews(string url)
        {
            // NewsClickLog set means a screenshot run: the URL is appended to that file and no
            // browser is opened.
            if (opts.NewsClickLog != null)
            {
                File.AppendAllText(opts.NewsClickLog, url + Environment.NewLine);
                return;
            }
            // UseShellExecute hands the URL to the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { ShowError("Couldn't open your browser. The notes are at " + url); }
        }

        private void ShowNews(List<Dictionary<string, object>> list)
        {
            // Every control of the previous rows is removed from the form and disposed before the
            // new rows are built.
            foreach (var c in newsControls) { Controls.Remove(c); c.Dispose(); }
            newsControls.Clear();
            newsLinks.Clear();
            // A failed load (null) keeps the last good list for WhatsNew and shows the error text
            // instead of rows.
            if (list != null) newsList = list;
            if (list == null || list.Count == 0)
            {
                newsControls.Add(MakeLabel(list == null ? "Can't load the updates right now." : "No updates yet.",
                    680, 174, 290, 40, 9, Theme.Muted));
                return;
            }
            // At most three rows, 59 design pixels apart from y 172; each row is a head, a title
            // and the first line of its notes.
            float at = 172;
            for (int i = 0; i < list.Count && i < 3; i++)
            {
                var u = list[i];
                // Missing or null fields become an empty string.
                string Str(string k) => u.TryGetValue(k, out var v) && v != null ? v.ToString() : "";
                string bullet = "";
                if (u.TryGetValue("lines", out var lines) && lines is object[] arr && arr.Length != 0)
                    bullet = arr[0].ToString();
                var head = MakeLabel("UPDATE " + Str("n") + "  ·  " + Str("dates"), 680, at, 290, 15, 8, Theme.Cyan, FontStyle.Bold);
                var title = MakeLabel(Str("title"), 680, at + 15, 290, 18, 9.5f, Color.White, FontStyle.Bold);
                var body = MakeLabel(bullet, 680, at + 33, 290, 16, 8.5f, Theme.Muted);
                // The url field is a path appended to the API address.
                string url = opts.Api + Str("url");
                var plain = title.Font;
                // The hover font is made once per row and shared by the hover handlers; the plain
                // font is the title's own.
                var hover = new Font(plain, FontStyle.Bold | FontStyle.Underline);
                title.Disposed += (s, e) => hover.Dispose();     // the next refresh makes the row anew
                // Whole row is one link: hovering highlights the title, clicking
                // opens the patch notes behind it in the browser.
                foreach (var c in new[] { head, title, body })
                {
                    // All three labels act as one link: pointing at any of them highlights the
                    // title, and clicking any of them opens the same URL.
                    c.AutoEllipsis = true;
                    c.UseMnemonic = false;
                    c.Cursor = Cursors.Hand;
                    newsTips.SetToolTip(c, "Open the full notes of update " + Str("n") + " in your browser");
                    c.MouseEnter += (s, e) => { title.ForeColor = Theme.Cyan; title.Font = hover; };
                    c.MouseLeave += (s, e) => { title.ForeColor = Color.White; title.Font = plain; };
                    c.Click += (s, e) => OpenNews(url);
                    newsControls.Add(c);
                }
                // One entry per row, added after the row's labels.
                newsLinks.Add(url);
                at += 59;
            }
        }

        /// <summary>
        /// Treats null as 0 and otherwise converts with Convert.ToInt64.
        /// </summary>
        internal static long Num(object o) => o == null ? 0 : Convert.ToInt64(o);
        /// <summary>
        /// Reads an update's "n" as an int; missing or unparsable values count as 0.
        /// </summary>
        internal static int IntOf(Dictionary<string, object> u) =>
            u.TryGetValue("n", out var v) && int.TryParse(Convert.ToString(v), out var i) ? i : 0;

        // Maintenance card over the emblem panel
        private MaintCard maintCard;
        /// <summary>
        /// cardWanted is true while maintenance should show the card; cardWaiting selects its
        /// waiting text; cardFilm marks a recording run.
        /// </summary>
        private bool cardWanted, cardWaiting, cardFilm;
        private readonly System.Windows.Forms.Timer cardTimer = new System.Windows.Forms.Timer();
        private string cardBody = "";
        /// <summary>
        /// Whether the last status or info reply reported maintenance; ShowStatus reads it to
        /// decide when to clear the card.
        /// </summary>
        private bool maintOn;
        /// <summary>
        /// Blocked state from the previous info reply, compared with the new one to announce the
        /// end of maintenance.
        /// </summary>
        private bool maintBlocked;
        /// <summary>
        /// The agreement window while it is open; AskAgreement returns early while it is set, so
        /// two copies never open.
        /// </summary>
        private AgreementForm agreementOpen;
        /// <summary>
        /// Counts the agreement answers of a screenshot run, picking the next step from
        /// BS_TEST_NDA.
        /// </summary>
        private int testNdaStep;

        /// <summary>
        /// Turning maintenance off cancels a pending card and dismisses a shown one. Turning it on
        /// sets the red status line and shows the card, after a delay right after start.
        /// </summary>
        private void ShowMaintenance(bool on, string text, bool waiting = false)
        {
            maintOn = on;
            if (!on)
            {
                cardWanted = false;
                cardTimer.Stop();
                maintCard.Dismiss();
                return;
            }
            // Red maintenance line next to the server status.
            gameStatus.ForeColor = Theme.Error;
            // The game status line turns red here; ShowStatus sets it back once maintenance is
            // over.
            gameStatus.Text = "●  EVTANIX: MAINTENANCE";
            text = string.IsNullOrWhiteSpace(text) ? "EvtaNix is in maintenance." : text.Trim();
            // While waiting, the leading default sentence is dropped when more text follows it:
            // "EvtaNix is in maintenance. Back soon." becomes "Back soon.". A text that is only
            // the default sentence stays as it is.
            if (waiting && text.StartsWith("EvtaNix is in maintenance.") && text.Length > "EvtaNix is in maintenance.".Length + 1)
                text = text.Substring("EvtaNix is in maintenance.".Length).Trim();
            // Stored for ShowCard, so the timer shows the latest text, not the text at the time it
            // was started.
            cardBody = text;
            cardWaiting = waiting;
            cardWanted = true;
            // Wait out the launch beat: the emblem's own entrance plays first,
            // normal-or-maintenance settled before the card steps forward.
            // Screenshot runs are more impatient.
            long wait = (opts.Screenshot != null && !cardFilm) ? 0 : 2000 - sinceOpen.ElapsedMilliseconds;
            // A card that is already showing is updated at once, without a new delay.
            if (wait > 0 && !maintCard.Showing)
            {
                // A timer that is already running is not restarted, so repeated replies don't push
                // the card further back.
                if (!cardTimer.Enabled) { cardTimer.Interval = (int)Math.Max(1, wait); cardTimer.Start(); }
                return;
            }
            ShowCard();
        }

        /// <summary>
        /// The card's second line tells whether it closes by itself or waits for an administrator.
        /// </summary>
        private void ShowCard() =>
            maintCard.ShowMessage("MAINTENANCE", cardBody,
                cardWaiting ? "Opens when an administrator sets it online." : "Closes by itself when EvtaNix is online.", cardWaiting);

        /// <summary>
        /// A null reply means the login server did not answer. Maintenance in the reply takes
        /// priority over the game's online state and the queue.
        /// </summary>
        private void ShowStatus(Dictionary<string, object> st)
        {
            serverStatus.ForeColor = st != null ? Theme.Green : Theme.Error;
            serverStatus.Text = st != null ? "●  LOGIN: ONLINE" : "●  LOGIN: OFFLINE";
            if (st != null && st.TryGetValue("maintenance", out var m) && m is bool mb && mb)
            {
                string text = st.TryGetValue("maintenanceText", out var mt) && mt != null ? Convert.ToString(mt) : "";
                bool waiting = st.TryGetValue("maintenanceWaiting", out var mw) && mw is bool wb && wb;
                ShowMaintenance(true, text, waiting);
                return;
            }
            // Leaving maintenance needs a real reply; a failed request keeps the maintenance line
            // and card.
            if (maintOn && st != null) ShowMaintenance(false, "");
            // Still in maintenance (no reply), so the red line stays.
            if (maintOn) return;
            // Without a bool gameOnline the game's state is shown as unknown.
            if (st == null || !st.TryGetValue("gameOnline", out var g) || !(g is bool gb))
            {
                gameStatus.ForeColor = Theme.Muted;
                gameStatus.Text = "●  EVTANIX: UNKNOWN";
                return;
            }
            gameStatus.ForeColor = gb ? Theme.Green : Theme.Error;
            gameStatus.Text = gb ? "●  EVTANIX: ONLINE" : "●  EVTANIX: OFFLINE";
            // When the queue reports full, the online line becomes amber with the queue size.
            if (gb && st.TryGetValue("queue", out var qo) && qo is Dictionary<string, object> q && q.TryGetValue("full", out var flag) && flag is bool fb && fb)
            {
                // Full: show how long the line is until free slots reopen.
                long Num(string k) => q.TryGetValue(k, out var v) && v != null
                    ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
                // The local Num reads the queue counts with invariant culture; missing keys count
                // as 0.
                long members = Num("members"), standard = Num("standard");
                gameStatus.ForeColor = Color.FromArgb(243, 182, 74);
                // 1 member and 3 others reads "FULL · 1 MEMBER + 3 IN QUEUE"; 0 + 0 reads "NO
                // QUEUE".
                gameStatus.Text = members + standard == 0
                    ? "●  EVTANIX: FULL · NO QUEUE"
                    : $"●  EVTANIX: FULL · {members:N0} MEMBER{(members == 1 ? "" : "S")} + {standard:N0} IN QUEUE";
            }
        }

        // ---- flow -------------------------------------------------------------

        private async Task OnStart()
        {
            // Restarts the stopwatch so the card delay counts from the moment the window is shown.
            sinceOpen.Restart();
            email.Text = opts.Email;
            // With a remembered email the cursor starts in the password field.
            remember.Checked = opts.Email.Length > 0;
            (opts.Email.Length > 0 ? password : email).Focus();
            SetPlay();
            ShowVersion();
            // Without write access to the launcher's folder, login is disabled and nothing else
            // runs.
            if (!GameFolder.CanWrite(opts.Folder))
            {
                ShowError("The launcher can't write to its folder. Move EvtaNixLauncher.exe into a folder of its own, for example C:\\AOE\\EvtaNix.");
                loginBtn.Enabled = false;
                return;
            }
            // First round of requests; login is null here, so the info reply has no account data.
            var st = await Api.Status(opts.Api);
            ShowStatus(st);
            ShowNews(await Api.News(opts.Api));
            var info = await Api.Info(opts.Api, login?.Ticket);
            ShowInfo(info);
            // Screenshot check of the news links: only labels with a font of 9 or more are
            // clicked, which are the 9.5 titles, one per row (heads are 8, notes 8.5). With no
            // rows it is the 9-point message label, which has no click handler.
            if (opts.NewsClickLog != null)
                // Test hook: open every news row once, to check the links.
                foreach (var c in newsControls)
                    if (c is Label lab && lab.Font.Size >= 9)
                        typeof(Label).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(lab, new object[] { EventArgs.Empty });
            // Only one message is shown, in this order: just updated, just installed, install
            // failed, message of the day.
            if (opts.UpdatedFrom != null)
                progressText.Text = "The launcher was updated from " + opts.UpdatedFrom + " to " + LauncherVersion + ". Log in to check for game updates.";
            else if (opts.InstalledFrom != null)
                progressText.Text = "Installed for your Windows user (no admin rights). Next time, start it from the Start menu.";
            else if (opts.InstallError != null)
                progressText.Text = "Couldn't install the launcher for your Windows user (" + opts.InstallError + "). It runs from where it is.";
            else if (st != null && st.TryGetValue("motd", out var m) && Convert.ToString(m).Trim().Length > 0)
                progressText.Text = Convert.ToString(m).Trim();

            // Launcher self-update: needs the files manifest, which also shows the
            // game version. Downtime simply skips it.
            if (st != null && !opts.NoSelfUpdate && opts.UpdatedFrom == null)
            {
                // Runs only when the status call answered, self-update is allowed and this start
                // does not follow a self-update. Updater reads opts.GameDir, and the manifest it
                // fetches is kept for SettingsForm.
                try
                {
                    var up = new Updater(opts.Api, opts.GameDir);
                    manifest = await up.GetManifest(30);
                    // true means the new launcher takes over, so this window closes.
                    if (await up.SelfUpdate(manifest, LauncherProgress()))
                    { Close(); return; }
                }
                catch (Exception) { launcherUpdateFailed = true; progressText.Text = "Log in to check for updates."; bar.Value = 0; }
            }

            if (opts.Screenshot != null)
                await TestShot();
        }

        private async Task TestShot()
        {
            if (cardFilm)
            {
                // Film runs save frames for BS_TEST_FILM_MS milliseconds, 6000 by default, then
                // close the window.
                int total = int.TryParse(Environment.GetEnvironmentVariable("BS_TEST_FILM_MS"), out var fm) ? fm : 6000;
                var film = Stopwatch.StartNew();
                while (film.ElapsedMilliseconds < total)
                {
                    // Names carry the milliseconds since the window was shown, padded to five
                    // digits so the files sort in order.
                    SaveShot(this, Path.ChangeExtension(opts.Screenshot, null) + $"-film-{sinceOpen.ElapsedMilliseconds:00000}.png");
                    await Task.Delay(90);
                }
                Close();
                return;
            }
            string pw = Environment.GetEnvironmentVariable("BS_TEST_PASSWORD");
            // With BS_TEST_PASSWORD set, the run logs in with the remembered email and this
            // password.
            if (!string.IsNullOrEmpty(pw)) { password.Text = pw; await DoLogin(); }
            await Task.Delay(300);
            // A comma in BS_TEST_NDA means several answers: shoot the window after the first one,
            // then press PLAY to reach the next.
            if (login != null && !login.Agreed && (Environment.GetEnvironmentVariable("BS_TEST_NDA") ?? "").Contains(","))
            {
                // Prove that declining leaves the player in the launcher.
                SaveShot(this, Path.ChangeExtension(opts.Screenshot, null) + "-disagreed.png");
                TestNote($"after disagree: play button \"{playBtn.Text}\" enabled {playBtn.Enabled}, line \"{progressText.Text}\"");
                await DoPlay();
                await Task.Delay(300);
            }
            if (login != null)
                TestNote($"final: agreed {login.Agreed}, play button \"{playBtn.Text}\" enabled {playBtn.Enabled}, line \"{progressText.Text}\"");
            if (opts.Dialog != null)
            {
                // The dialog named by opts.Dialog opens over the launcher, is shot after 1.5
                // seconds and is closed; an unknown name opens the game options. WhatsNew can
                // return null, and then nothing is shot.
                Form dlg = opts.Dialog == "report" ? Extras.ReportForm(opts, login)
                    : opts.Dialog == "tickets" ? Extras.TicketsForm(opts, login)
                    : opts.Dialog == "whatsnew" ? WhatsNew(true)
                    : Extras.OptionsForm(opts);
                if (dlg != null)
                {
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = this.Location;
                    dlg.Show(this);
                    await Task.Delay(1500);
                    SaveShot(dlg, Path.ChangeExtension(opts.Screenshot, null) + "-" + opts.Dialog + ".png");
                    dlg.Close();
                }
            }
            // The last shot is of this window unless the settings window is opened below.
            Form openShot = this;
            SettingsForm settings = null;
            if (banNotice != null && !banNotice.IsDisposed)
            {
                // Banned logins leave the launcher open and say why on top of it.
                SaveShot(this, opts.Screenshot);
                // Two images: the launcher behind the notice, then the notice itself.
                SaveShot(banNotice, Path.ChangeExtension(opts.Screenshot, null) + "-notice.png");
                banNotice.Close();
                Close();
                return;
            }
            if (opts.RuntimeShot)
            {
                // Check and the install dialog are up at once; the dialog never
                // finishes here, so the run moves on once it is on screen.
                var run = EnsureRuntime();
                // The run waits 900 ms so the install dialog is on screen before the shot.
                await Task.Delay(900);
                SaveShot(this, opts.Screenshot);
                await run;
                await Task.Delay(300);
                SaveShot(this, Path.ChangeExtension(opts.Screenshot, null) + "-after.png");
                Close();
                return;
            }
            if (opts.ShowSettings)
            {
                // Same arguments as OpenSettings, but shown without blocking so the run can shoot
                // it.
                settings = new SettingsForm(opts, () => manifest, ChangeGameFolder);
                settings.Show(this);
                await Task.Delay(400);
                if (opts.SettingsMove != null)
                {
                    // Test hook: run the whole move straight away, without a dialog.
                    settings.SkipConfirm = true;
                    // The run then moves the game to the folder named by SettingsMove and shoots
                    // the result.
                    await settings.MoveTo(GameFolder.Resolve(opts.SettingsMove));
                    await Task.Delay(300);
                }
                openShot = settings;
            }
            SaveShot(openShot, opts.Screenshot);
            settings?.Close();
            Close();
        }

        private static void SaveShot(Form shot, string path)
        {
            // Renders the form into a bitmap of its full window size through Theme.DrawToBitmap
            // and saves it as PNG.
            using (var bmp = new Bitmap(shot.Width, shot.Height))
            {
                Theme.DrawToBitmap(shot, bmp, new Rectangle(Point.Empty, shot.Size));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Progress for the start-up self-update; Progress&lt;T&gt; sends reports to the UI thread,
        /// where the line and bar are changed.
        /// </summary>
        private IProgress<UpdateProgress> LauncherProgress() => new Progress<UpdateProgress>(p =>
        {
            // Under Mono a report may arrive after the failure's line is shown.
            if (launcherUpdateFailed) return;
            progressText.Text = p.Text;
            // A negative Fraction means the amount is unknown, so the bar stays where it is.
            if (p.Fraction >= 0) bar.Value = p.Fraction;
        });

        private void OpenSettings()
        {
            // The dialog gets the current manifest through a lambda and calls ChangeGameFolder to
            // move the game.
            using (var s = new SettingsForm(opts, () => manifest, ChangeGameFolder)) s.ShowDialog(this);
        }

        /// <summary>
        /// Moves the game folder with GameFolder.Change and reports back (ok, text) to the settings
        /// window. A running game blocks the move; a running update is cancelled first.
        /// </summary>
        private async Task<(bool ok, string text)> ChangeGameFolder(string to, IProgress<UpdateProgress> progress)
        {
            if (gameRunning) return (false, "Close EvtaNix first, then change its folder.");
            // Never run two game-version updates at once on the same files.
            bool stopped = false;
            // Waits up to 150 × 100 ms, 15 seconds, for RunUpdate's finally block to clear
            // updating.
            if (updating)
            {
                progress.Report(new UpdateProgress { Text = "Stopping the update...", Fraction = -1 });
                updateCts?.Cancel();
                for (int i = 0; updating && i < 150; i++) await Task.Delay(100);
                if (updating) return (false, "The update didn't stop. Try again in a moment.");
                stopped = true;
            }
            (bool ok, string text) result = await Task.Run(() => GameFolder.Change(opts, to, progress));
            // The move itself runs on the thread pool; afterwards the version is read again from
            // opts.GameDir.
            ShowVersion();
            // An update stopped for the move is restarted even when the move failed, so the files
            // are checked again.
            if (login != null && (result.ok || stopped)) _ = RunUpdate();
            else if (result.ok) progressText.Text = "Game folder: " + opts.GameDir;
            return result;
        }

        /// <summary>
        /// Logs in with the typed email and password, fills the account side, then goes through
        /// ban, agreement, update notes and update in that order.
        /// </summary>
        private async Task DoLogin()
        {
            // Guards against a second login while one is running or while login is disabled by the
            // folder check.
            if (loggingIn || !loginBtn.Enabled) return;
            string e = email.Text.Trim();
            string p = password.Text;
            if (e.Length == 0 || p.Length == 0)
            {
                ShowError("Enter your email and password.");
                return;
            }
            loggingIn = true;
            loginBtn.Enabled = false;
            loginBtn.Text = "LOGGING IN...";
            status.Text = "";
            // The game folder is sent along with the login.
            var r = await Api.Login(opts.Api, e, p, opts.GameDir);
            loggingIn = false;
            loginBtn.Text = "LOG IN";
            loginBtn.Enabled = true;
            // The resend link replaces the register link only after a failed login for an
            // unconfirmed account.
            resendLink.Visible = !r.Ok && r.Unverified;
            registerLink.Visible = !resendLink.Visible;
            if (!r.Ok)
            {
                ShowError(r.Error);
                password.SelectAll();
                password.Focus();
                // A banned account also gets the notice window; the account is not logged in here.
                if (r.Banned) ShowBanned(r);
                return;
            }
            login = r;
            password.Text = "";
            // After each successful login Crashes.Send is called with the new ticket and the
            // installed version.
            Crashes.Send(opts.Api, opts.GameDir, r.Ticket, Updater.InstalledVersion(opts.GameDir));
            // With the box unchecked an empty email is saved, which clears a remembered one.
            opts.SaveEmail(remember.Checked ? e : "");
            accountLine.Text = r.AccountId;
            // Short character text until ShowInfo replaces it with the full stats; a negative
            // Faction means no faction yet.
            charLine.Text = r.HasCharacter
                ? "Character: " + r.CharName + "#" + r.CharTag
                  + (r.Faction >= 0 ? "\nFaction: " + LoginResult.FactionName(r.Faction) : "\nNo faction yet: choose one in VR Training.")
                : "No character yet: you create one when the game starts.";
            ShowLoginPanel(false);
            // Info is fetched again with the ticket so account, ban and maintenance data arrive.
            ShowInfo(await Api.Info(opts.Api, login.Ticket));
            RefreshTickets();
            // Seeds the previous blocked state so the next info reply can tell whether maintenance
            // ended.
            maintBlocked = login.Blocked;
            if (login.IsBanned)
            {
                progressText.Text = "This account is banned: it can't play. You can still send a ticket (SUBMIT A TICKET).";
                SetPlay();
                return;
            }
            // The agreement comes before the update notes and the update; DoLogout while it is
            // open clears login, which the next line checks.
            await AskAgreement();
            if (login == null) return; // logged out meanwhile
            if (opts.Screenshot == null) WhatsNew(false)?.Show(this);
            await RunUpdate();
        }

        // Asks for the Non-Disclosure and Confidentiality Agreement until the
        // account has accepted it; an unanswered question shows up again later.
        private async Task AskAgreement()
        {
            // Nothing to do when logged out, already agreed, or when the window is already open.
            if (login == null || login.Agreed || agreementOpen != null) return;
            var agreement = await Api.Agreement(opts.Api, login.Ticket);
            // Logout during the request ends the flow.
            if (login == null) return;
            // A failed load keeps the player logged in, and SetPlay offers AGREEMENT once the
            // files are ready or the update has failed.
            if (!agreement.Ok)
            {
                // Stay logged in; the AGREEMENT button tries again.
                progressText.Text = "Can't load the Non-Disclosure and Confidentiality Agreement: " + agreement.Error
                    + " Press AGREEMENT to try again.";
                SetPlay();
                return;
            }
            bool agreed;
            using (var form = new AgreementForm(agreement.Text, agreement.Name))
            {
                // Set for the time the window is open; cleared before the using block disposes it.
                agreementOpen = form;
                if (opts.Screenshot != null)
                {
                    // Test hook: BS_TEST_NDA=agree,disagree steps through several shots.
                    string[] steps = (Environment.GetEnvironmentVariable("BS_TEST_NDA") ?? "agree").Split(',');
                    // Each call takes the next answer, and the last one repeats: with
                    // "agree,disagree", call 1 agrees and calls 2 and later decline.
                    string answer = steps[Math.Min(testNdaStep, steps.Length - 1)].Trim();
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = Location;
                    form.Show(this);
                    await Task.Delay(900);
                    SaveShot(form, Path.ChangeExtension(opts.Screenshot, null)
                        + (testNdaStep == 0 ? "-nda.png" : $"-nda{testNdaStep + 1}.png"));
                    // Logs the text length and whether the account name line is in the text.
                    TestNote($"nda {testNdaStep + 1}: shown, {form.Body.Text.Length} chars, name line {(form.Body.Text.Contains("Participant name or account name: " + agreement.Name) ? "ok" : "MISSING")}, answer {answer}");
                    testNdaStep++;
                    agreed = answer == "agree";
                    form.Close();
                }
                else
                {
                    // Modal: the flow goes on once the player has closed the window.
                    form.ShowDialog(this);
                    agreed = form.Agreed;
                }
                agreementOpen = null;
            }
            if (login == null) return; // logged out meanwhile
            // The answer is sent in both cases, with the hash from the loaded agreement and the
            // launcher version.
            var sent = await Api.AgreementAnswer(opts.Api, login.Ticket, agreement.Hash, agreed, LauncherVersion);
            if (login == null) return; // logged out while the answer was on its way
            // The login counts as agreed only when the server accepted the answer; otherwise the
            // AGREEMENT button lets the player try again.
            if (agreed && sent.Ok) { login.Agreed = true; if (ready) progressText.Text = "Thank you. Ready to play."; }
            else if (agreed) progressText.Text = "Your answer didn't reach the server (" + sent.Error + "). Press AGREEMENT to try again.";
            else progressText.Text = "You must accept the agreement to play. Press AGREEMENT to read it again.";
            TestNote($"nda answer sent: {(agreed ? "agree" : "disagree")}, server ok {sent.Ok}{(sent.Error.Length > 0 ? " (" + sent.Error + ")" : "")}, agreed now {login.Agreed}");
            SetPlay();
        }

        // Test log of screenshot runs, only written when BS_TEST_NDA_LOG is set.
        private void TestNote(string line)
        {
            // Needs both a screenshot run and BS_TEST_NDA_LOG; write errors are ignored.
            string log = Environment.GetEnvironmentVariable("BS_TEST_NDA_LOG");
            if (opts.Screenshot == null || string.IsNullOrEmpty(log)) return;
            try { File.AppendAllText(log, line + Environment.NewLine); }
            catch (Exception) { }
        }

        private void ShowBanned(LoginResult r)
        {
            // Its own window so the email box stays untouched and nothing is
            // skipped: read it, then close it.
            banNotice = new NoticeForm("ACCOUNT BANNED", r.Error,
                string.IsNullOrWhiteSpace(r.BanReason) ? "" : "Reason: " + r.BanReason, Theme.Error);
            // Screenshot runs leave the notice open without blocking so TestShot can shoot and
            // close it.
            if (opts.Screenshot != null)
            {
                banNotice.Show(this);
                return;
            }
            // Modal for the player; the using block disposes it once it is closed.
            using (banNotice) banNotice.ShowDialog(this);
        }
        /// <summary>
        /// Ends the session locally: the update is cancelled, the state is reset and the login side
        /// is shown again.
        /// </summary>
        private void DoLogout()
        {
            // Cancelling makes a running RunUpdate stop its reports and skip its success steps,
            // because login is also null.
            updateCts?.Cancel();
            login = null;
            ready = false;
            updateFailed = false;
            status.Text = "";
            dailyLine.Text = friendsLine.Text = "";     // an account without a character gets no lines to replace them
            friendsHead.Text = "FRIENDS ONLINE";
            ShowLoginPanel(true);
            password.Focus();
            progressText.Text = "Log in to check for updates.";
            bar.Value = 0;
            bar.Done = false;
            SetPlay();
        }

        /// <summary>
        /// Fetches the manifest, lets the launcher update itself, then updates the game files on
        /// the thread pool and sets ready or updateFailed. Only one run at a time; banned or
        /// logged-out sessions do nothing.
        /// </summary>
        private async Task RunUpdate()
        {
            if (updating || login == null || login.IsBanned) return;
            updating = true;
            // The pause link appears and is reset to not paused for each run.
            if (pauseLink != null) { pauseLink.Visible = true; Updater.Paused = false; pauseLink.Text = "PAUSE DOWNLOAD"; }
            ready = false;
            updateFailed = false;
            bar.Done = false;
            bar.Value = 0;
            progressText.Text = "Checking for updates...";
            SetPlay();
            bool startAfter = false;
            var up = new Updater(opts.Api, opts.GameDir);
            // A new token for each run; older runs keep their own cancelled token.
            updateCts = new CancellationTokenSource();
            var ct = updateCts.Token;
            // The outer try makes the finally block run on every exit, including the early returns
            // after Close and after cancellation.
            try {
            try
            {
                manifest = await up.GetManifest(30);
                var m = manifest;

                // A cancelled run stops reporting its progress on screen.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    // Reports from a cancelled or finished run are dropped so they don't overwrite
                    // newer text.
                    if (ct.IsCancellationRequested || !updating) return;
                    progressText.Text = p.Text;
                    if (p.Fraction >= 0) bar.Value = p.Fraction;
                });

                // The launcher updates itself first, on the same manifest.
                if (!opts.NoSelfUpdate && await up.SelfUpdate(manifest, progress, ct)) { Close(); return; }
                // m is a local copy so the worker uses this manifest even if the field is replaced
                // meanwhile.
                var result = await Task.Run(() => up.Update(m, progress, ct));
                // A logout or cancel while the files were being written leaves ready false.
                if (ct.IsCancellationRequested || login == null) return;
                ready = true;
                bar.Value = 1;
                bar.Done = true;
                // Auto start only when files were actually downloaded, the auto_play option is "1"
                // and this is not a screenshot run.
                startAfter = result.Downloaded > 0 && opts.Get("auto_play") == "1" && opts.Screenshot == null;
                progressText.Text = login.Blocked
                    ? login.MaintenanceText
                    : result.Downloaded > 0
                    ? $"Update complete ({result.Downloaded} file{(result.Downloaded == 1 ? "" : "s")} downloaded). Ready to play."
                    : "The game is up to date. Ready to play.";
                // No automatic start during maintenance or without the agreement.
                if (login.Blocked) startAfter = false;
                // Ready but not agreed: the line explains why PLAY shows AGREEMENT.
                if (!login.Blocked && !login.Agreed) { startAfter = false; progressText.Text = "You must accept the agreement to play. Press AGREEMENT to read it again."; }
            }
            catch (OperationCanceledException) { /* stopped by logout or a folder change */ }
            catch (NoGameFilesException e)
            {
                // No game files on the server counts as a failure, and SetPlay then offers RETRY.
                updateFailed = true;
                progressText.Text = e.Message + " Try again later.";
            }
            catch (Exception e)
            {
                // Errors caused by cancelling are not shown as failures.
                if (!ct.IsCancellationRequested)
                {
                    updateFailed = true;
                    progressText.Text = "Update failed: " + e.Message;
                }
            }
            }
            finally
            {
                // Clearing the flag before this block would let a cancelled run's
                // leftover writes share the folder with the next update.
                updating = false;
                // The pause link disappears on every exit, and SetPlay shows the result.
                if (pauseLink != null) pauseLink.Visible = false;
                ShowVersion();
                SetPlay();
            }
            // Started after the finally block so DoPlay sees updating false.
            if (startAfter) await DoPlay();
        }

        /// <summary>
        /// Starts the game when everything is in place. Otherwise it takes the next missing step:
        /// maintenance notice, agreement, update, file check or runtime install. After starting it
        /// waits for the game to exit.
        /// </summary>
        private async Task DoPlay()
        {
            // Ignored while any blocking work runs.
            if (login == null || login.IsBanned || updating || gameRunning || installingRuntime || checkingFiles) return;
            if (login.Blocked) { progressText.Text = login.MaintenanceText; return; }

            if (!login.Agreed)
            {
                await AskAgreement();
                return;
            }
            // Not ready yet, or a failed update (RETRY): the update runs again and the player
            // presses PLAY afterwards.
            if (!ready) { await RunUpdate(); return; }
            string exe = Path.Combine(opts.GameDir, manifest?.Exe ?? "EvtaNix.exe");
            // A missing exe also leads to a new update instead of a start.
            if (!File.Exists(exe)) { await RunUpdate(); return; }
            if (!await CheckGameFiles()) return;
            // The check may have replaced the manifest, so the exe path is built again from it.
            exe = Path.Combine(opts.GameDir, manifest?.Exe ?? "EvtaNix.exe");
            if (!await EnsureRuntime()) return;
            Process p;
            try
            {
                // The game gets the session through opts.GameArgs and runs in its own folder.
                p = Process.Start(new ProcessStartInfo(exe, opts.GameArgs(login))
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false,
                });
            }
            catch (Exception e)
            {
                ShowError("Couldn't start the game: " + e.Message);
                return;
            }
            // From here PLAY shows PLAYING until the process exits.
            gameRunning = true;
            SetPlay();
            progressText.Text = "EvtaNix is running.";
            string mode = opts.Get("game_window");
            // The game_window option chooses what the launcher does: close, hide to the tray, or
            // minimize (any other value).
            if (mode == "close") { Close(); return; }
            if (mode == "tray")
            {
                // The tray icon is made once and disposed when the form closes; double-clicking it
                // brings the window back.
                if (tray == null)
                {
                    tray = new NotifyIcon { Icon = Icon, Text = "EvtaNix Launcher (the game is running)" };
                    tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
                    FormClosed += (s, e) => tray.Dispose();
                }
                tray.Visible = true;
                Hide();
            }
            else WindowState = FormWindowState.Minimized;
            // Waits on the thread pool so the window keeps responding while the game runs.
            using (p) await Task.Run(() => p.WaitForExit());
            gameRunning = false;
            if (tray != null) tray.Visible = false;
            if (!Visible) Show();
            // After the game exits, Crashes.Send is called again with the current ticket, if any.
            Crashes.Send(opts.Api, opts.GameDir, login?.Ticket, Updater.InstalledVersion(opts.GameDir));
            progressText.Text = "Ready to play.";
            SetPlay();
            // The window is brought back and activated after the game ends.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        // Before-start pass over the game files; a failure blocks the launch.
        private async Task<bool> CheckGameFiles()
        {
            // Runs CheckBeforeStart with the current manifest and takes its returned manifest.
            // Restored files are listed, and a failure sets updateFailed so SetPlay offers RETRY.
            // It cannot be cancelled.
            checkingFiles = true;
            SetPlay();
            bar.Done = false;
            bar.Value = 0;
            progressText.Text = "Checking game files...";
            var up = new Updater(opts.Api, opts.GameDir);
            var progress = new Progress<UpdateProgress>(p =>
            {
                if (!checkingFiles) return;
                // Downloads during the check are restored files, so their text gets a prefix.
                progressText.Text = p.Text.StartsWith("Downloading") ? "Restoring game files: " + p.Text : p.Text;
                if (p.Fraction >= 0) bar.Value = p.Fraction;
            });
            try
            {
                var (checkedManifest, result, offline, seconds) = await up.CheckBeforeStart(manifest, progress, CancellationToken.None);
                manifest = checkedManifest;
                bar.Value = 1;
                bar.Done = true;
                // Names up to three restored files and adds ", ..." when there are more; otherwise
                // shows the time taken and whether the check was offline.
                progressText.Text = result.Restored.Count > 0
                    ? $"Restored {result.Restored.Count} missing or changed game file{(result.Restored.Count == 1 ? "" : "s")} ({string.Join(", ", result.Restored.Take(3).Select(Path.GetFileName))}{(result.Restored.Count > 3 ? ", ..." : "")}). Starting EvtaNix..."
                    : $"Game files checked ({seconds:0.0} s{(offline ? ", offline" : "")}). Starting EvtaNix...";
                return true; // the files are whole now: start
            }
            catch (DamagedFilesException dmg)
            {
                // Starting here would crash the game without any explanation.
                updateFailed = true;
                // Not ready any more, so the next PLAY press runs the update again.
                ready = false;
                // Names up to three damaged files, with "it" or "them" to match the count.
                progressText.Text = "EvtaNix can't start: " + dmg.Message + " ("
                    + string.Join(", ", dmg.Files.Take(3).Select(Path.GetFileName)) + ") and the EvtaNix servers can't be reached to restore " + (dmg.Files.Count == 1 ? "it" : "them") + ". Try again when you're online.";
                return false;
            }
            catch (Exception e)
            {
                updateFailed = true;
                ready = false;
                progressText.Text = "Couldn't check the game files: " + e.Message;
                return false;
            }
            finally
            {
                // Cleared on every exit, so PLAY is enabled or disabled again.
                checkingFiles = false;
                ShowVersion();
                SetPlay();
            }
        }

        // The VC++ runtime the game needs; only asks when it is actually missing.
        private async Task<bool> EnsureRuntime()
        {
            // Prereqs.Needed decides whether the install is needed; when it isn't, nothing is
            // shown.
            if (!Prereqs.Needed(opts)) return true;
            installingRuntime = true;
            SetPlay();
            status.Text = "";
            progressText.Text = "Installing the Microsoft Visual C++ Runtime (Windows asks for permission)...";
            (bool ok, string text) result = await Prereqs.Install(opts);
            // While the install runs, PLAY shows INSTALLING and DoPlay refuses to start.
            installingRuntime = false;
            SetPlay();
            if (!result.ok)
            {
                ShowError(result.text);
                progressText.Text = "EvtaNix needs the Microsoft Visual C++ Runtime to start.";
                return false;
            }
            progressText.Text = result.text;
            return true;
        }

        /// <summary>
        /// Opens a URL in the default browser; a failure is ignored and nothing is shown.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { /* browser not available */ }
        }
    }
}
