/*
 * Builds the launcher's modal dialogs as WinForms forms and hands each back unshown, so the caller
 * decides how to display it. Dialog and L give every window the same theme, and L adds each label
 * to its form and returns it for later changes. The ticket dialog pairs LatestCrash's summary of
 * the newest game crash with the ticket text and sends both through Api. It also reads the wait
 * time on a banned login to decide when sending is allowed. The options dialog reads and writes
 * settings in Options, and the tickets dialog remembers in Options which answers have already been
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace EvtaNix.Launcher
{
    // Small dialogs of the launcher: tickets, what's new, game options.
    internal static class Extras
    {
        // The newest crash report under Saved\Crashes (its error and call stack), or "" when there is none.
        public static string LatestCrash(string gameDir)
        {
            // Any failure while reading the folder or the file falls through to the catch, so
            // callers only ever get text or "".
            try
            {
                string dir = Path.Combine(gameDir, "EvtaNix", "Saved", "Crashes");
                if (!Directory.Exists(dir)) return "";
                // Picks the crash folder with the latest creation time; with no subfolders newest
                // is null and the next steps return "".
                var newest = new DirectoryInfo(dir).GetDirectories().OrderByDescending(x => x.CreationTimeUtc).FirstOrDefault();
                string file = newest == null ? null : Path.Combine(newest.FullName, "CrashContext.runtime-xml");
                if (file == null || !File.Exists(file)) return "";
                string xml = File.ReadAllText(file);
                // Takes the first match of each tag. Singleline lets the non-greedy match span a
                // multi-line call stack, and HtmlDecode turns XML entities such as &lt; back into
                // characters; a missing tag yields "".
                Func<string, string> tag = g => { var m = Regex.Match(xml, "<" + g + ">(.*?)</" + g + ">", RegexOptions.Singleline); return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : ""; };
                // Result is three lines: folder name with its creation time, the error message,
                // then the call stack.
                return newest.Name + " (" + CentralTime.Format(new DateTimeOffset(newest.CreationTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds(), "yyyy-MM-dd HH:mm", true) + ")\n" + tag("ErrorMessage") + "\n" + tag("CallStack");
            }
            catch (Exception) { return ""; }
        }
        static Form Dialog(string title, int w, int h)
        {
            // Every dialog is a fixed-size, centred, theme-coloured window with no taskbar entry,
            // sized in client pixels before ScaleDialog adjusts it.
            return new Form { Text = title, ClientSize = new Size(w, h), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ShowIcon = false, StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = Theme.Font(10), AutoScaleMode = AutoScaleMode.Dpi };
        }
        static Label L(Form f, string text, int x, int y, int w, int h, float size = 10, FontStyle st = FontStyle.Regular, Color? c = null)
        {
            // Transparent background lets the form's panel colour show through; the colour
            // defaults to Theme.Text when none is given.
            var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = Theme.Font(size, st), ForeColor = c ?? Theme.Text, BackColor = Color.Transparent }; f.Controls.Add(l); return l;
        }

        // SUBMIT A TICKET: an account ticket, sent to the site.
        public static Form ReportForm(Options o, LoginResult login)
        {
            var f = Dialog("EvtaNix - Submit a ticket", 520, 406); L(f, "SUBMIT A TICKET", 20, 16, 400, 26, 13, FontStyle.Bold, Color.White);
            // A null login counts as not banned, so the normal category order is used and SEND
            // stays disabled below.
            bool banned = login != null && login.IsBanned;
            // A banned account gets Ban Appeal as the first choice.
            (int id, string name)[] cats = banned
                ? new[] { (6, "Ban Appeal"), (5, "Account Support"), (7, "Payment Support"), (3, "Bug"), (4, "Suggestion") }
                : new[] { (3, "Bug"), (4, "Suggestion"), (5, "Account Support"), (7, "Payment Support"), (6, "Ban Appeal") };
            // One radio button per category, in the same order as cats, so index i of picks
            // matches cats[i].
            var picks = new RadioButton[cats.Length];
            for (int i = 0; i < cats.Length; i++)
            {
                // Three buttons go on the first row and the rest on a second row 160 px apart; for
                // example i = 4 lands at x = 22 + 1 * 160 = 182, y = 78. The first choice starts
                // checked.
                picks[i] = new RadioButton { Text = cats[i].name, Location = new Point(i < 3 ? 22 + i * 160 : 22 + (i - 3) * 160, i < 3 ? 52 : 78), AutoSize = true, Checked = i == 0, ForeColor = Theme.Text }; f.Controls.Add(picks[i]);
            }
            // the id of the checked category
            int CategoryId() => cats[Math.Max(0, Array.FindIndex(picks, p => p.Checked))].id;
            var text = new TextBox { Multiline = true, Location = new Point(22, 112), Size = new Size(476, 170), BackColor = Theme.Field, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
            f.Controls.Add(text);
            string crash = LatestCrash(o.GameDir);
            // Crash attachment is only offered for category 3 (Bug) when a report exists. A banned
            // account starts on Ban Appeal, so the box starts disabled for it.
            var attach = new CheckBox { Text = crash.Length > 0 ? "Attach the latest crash report" : "No crash report found", Location = new Point(22, 292), AutoSize = true, Checked = crash.Length > 0 && CategoryId() == 3, Enabled = crash.Length > 0 && CategoryId() == 3, ForeColor = Theme.Text };
            f.Controls.Add(attach);
            // Uses CategoryId, which falls back to the first category if FindIndex finds no
            // checked button (-1). Switching away from Bug clears and disables the box, and
            // switching back re-checks it.
            Action reviewCategory = () => { bool bug = CategoryId() == 3; attach.Enabled = bug && crash.Length > 0; attach.Checked = bug && crash.Length > 0; };
            // CheckedChanged fires on both the button losing and the button gaining the check;
            // only the newly checked one triggers a review.
            foreach (var pick in picks) pick.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) reviewCategory(); };
            var status = L(f, login == null ? "Log in first: tickets are sent from your account." : "The EvtaNix team sees it on their Reports page. Their answer shows under MY TICKETS and in the game.", 22, 320, 476, 34, 9, FontStyle.Regular, Theme.Muted);
            var send = new GlowButton { Text = "SEND", Location = new Point(288, 356), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold), Enabled = login != null };
            var cancel = new GlowButton { Text = "CLOSE", Location = new Point(398, 356), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold) };
            f.Controls.Add(send); f.Controls.Add(cancel);
            cancel.Click += (s, e) => f.Close();
            // While a ban's 24-hour gap is still running, show how long is left.
            Action reviewReady = () =>
            {
                // Only banned accounts are rate-limited here; for others SEND keeps its initial
                // enabled state and the status text stays.
                if (login == null || !login.IsBanned) return;
                long w = login.WaitNow;
                // Wait is in the unit LoginResult.Span formats; zero means a ticket may be sent
                // now.
                send.Enabled = w == 0;
                status.ForeColor = w > 0 ? Theme.Error : Theme.Muted;
                status.Text = "While your account is banned you can send one ticket every 24 hours." + (w > 0 ? " Next ticket in " + LoginResult.Span(w) + "." : " The answer shows under MY TICKETS.");
            };
            // Recheck every 20 seconds while the window is open: when the 24-hour gap ends the send button comes back.
            reviewReady();
            // WinForms timer ticks on the UI thread, so the handler can touch the controls
            // directly.
            var waitTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            // Green status means a ticket was just sent; skipping the review then keeps the "Sent"
            // message visible.
            waitTimer.Tick += (s, e) => { if (status.ForeColor != Theme.Green) reviewReady(); };
            waitTimer.Start();
            // Disposing on close stops the timer so it no longer ticks against a closed form.
            f.FormClosed += (s, e) => waitTimer.Dispose();
            // Fresh read of the account: the ban details are updated when the server reports the user as signed in.
            f.Shown += async (s, e) => { if (login == null) return; var r = await Api.Info(o.Api, login.Ticket); object sb; if (r != null && r.TryGetValue("signedIn", out sb) && (sb is bool) && (bool)sb) login.ReadBan(r); reviewReady(); };
            send.Click += async (s, e) => {
                // Disabled first so a second click cannot send the same ticket while the request
                // is awaited.
                send.Enabled = false;
                // Bug reports carry a description of the display scaling.
                string msg = text.Text.Trim() + (CategoryId() == 3 ? "\n\n[" + Scaling.Describe() + "]" : "");
                // The crash text goes along only when the attach box is checked, which in turn
                // needs category Bug; otherwise an empty string is sent.
                var r = await Api.Ticket(o.Api, login.Ticket, CategoryId(), msg, attach.Checked ? crash : "");
                // A non-negative wait from the server replaces the stored wait, stamped with the
                // current UTC time it was read at.
                if (r.wait >= 0) { login.TicketWait = r.wait; login.WaitRead = DateTime.UtcNow; }
                status.ForeColor = r.ok ? Theme.Green : Theme.Error;
                status.Text = r.ok ? "Sent. Thank you!" + (login.IsBanned ? " You can send the next ticket in 24 hours." : "") : r.err;
                // On failure SEND comes back unless a banned account still has wait left. After a
                // success it stays disabled.
                if (!r.ok) { if (!(login.IsBanned && login.WaitNow > 0)) send.Enabled = true; }
            };
            Theme.ScaleDialog(f); return f;
        }

        // GAME OPTIONS: launcher settings used by the next download and the next game start.
        public static Form OptionsForm(Options o)
        {
            var f = Dialog("EvtaNix - Game options", 460, 390);
            L(f, "GAME OPTIONS", 20, 16, 400, 26, 13, FontStyle.Bold, Color.White);
            L(f, "Download speed limit (KB/s, 0 = none)", 22, 60, 260, 22);
            // Maximum is assigned before Value in the initializer, and the saved value is clamped
            // to 0..1000000, because NumericUpDown rejects a Value outside its range.
            var limit = new NumericUpDown { Location = new Point(300, 58), Size = new Size(130, 24), Maximum = 1000000, Increment = 500,
                                            Value = Math.Min(1000000, Math.Max(0, o.GetLong("download_kbps"))), BackColor = Theme.Field, ForeColor = Color.White };
            f.Controls.Add(limit);
            L(f, "Display", 22, 102, 260, 22);
            var mode = new ComboBox { Location = new Point(300, 100), Size = new Size(130, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Color.White };
            mode.Items.AddRange(new object[] { "Game default", "Windowed", "Fullscreen" });
            // Any saved value other than "windowed" or "fullscreen", including none, selects "Game
            // default".
            mode.SelectedIndex = o.Get("launch_mode") == "windowed" ? 1 : o.Get("launch_mode") == "fullscreen" ? 2 : 0;
            f.Controls.Add(mode);
            L(f, "Resolution", 22, 144, 260, 22);
            var res = new ComboBox { Location = new Point(300, 142), Size = new Size(130, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Color.White };
            Size physical; bool scaled;
            var sizes = Scaling.ResolutionChoices(out physical, out scaled);
            // the game's own pick first, then the sizes offered for this screen, then whatever was saved before when it is not among them
            res.Items.Add(new ResItem("Game default", ""));
            // Each item shows e.g. "1920x1080" and stores that same string. "(screen)" marks the
            // physical size only when Windows scaling is active.
            foreach (var sz in sizes) res.Items.Add(new ResItem(sz.Width + "x" + sz.Height + (scaled && sz.Width == physical.Width && sz.Height == physical.Height ? " (screen)" : ""), sz.Width + "x" + sz.Height));
            string saved = o.Get("launch_res");
            // A saved size missing from this screen's list is appended as "(saved)" so opening and
            // saving the dialog keeps it.
            if (saved.Length > 0 && !res.Items.Cast<ResItem>().Any(i => i.Value == saved)) res.Items.Add(new ResItem(saved + " (saved)", saved));
            // An empty saved value matches "Game default" (value ""); any other value is now in
            // the list, so the fallback to item 0 only covers no match.
            res.SelectedItem = res.Items.Cast<ResItem>().FirstOrDefault(i => i.Value == saved) ?? res.Items[0];
            res.DropDownWidth = 170;
            f.Controls.Add(res);
            L(f, "While the game runs", 22, 186, 260, 22);
            var gw = new ComboBox { Location = new Point(250, 184), Size = new Size(180, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Color.White };
            gw.Items.AddRange(new object[] { "Minimise the launcher", "Hide it in the tray", "Close the launcher" });
            // Same mapping as display mode: "tray" is 1, "close" is 2, anything else is the first
            // choice.
            gw.SelectedIndex = o.Get("game_window") == "tray" ? 1 : o.Get("game_window") == "close" ? 2 : 0;
            f.Controls.Add(gw);
            var autoPlay = new CheckBox { Text = "Start the game when an update finishes", Location = new Point(22, 226), AutoSize = true, Checked = o.Get("auto_play") == "1", ForeColor = Theme.Text };
            f.Controls.Add(autoPlay);
            L(f, scaled
                ? "Sizes are real screen pixels: your screen is " + physical.Width + "x" + physical.Height + " at " + (Scaling.DisplayScale * 100).ToString("0") + " % Windows scale. Used the next time the game starts."
                : "Display and resolution are used the next time the game starts. The graphics quality is set in the game's own settings.", 22, 266, 416, 40, 9, FontStyle.Regular, Theme.Muted);
            var save = new GlowButton { Text = "SAVE", Location = new Point(228, 336), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold) };
            var cancel = new GlowButton { Text = "CLOSE", Location = new Point(338, 336), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold) };
            f.Controls.Add(save); f.Controls.Add(cancel);
            cancel.Click += (s, e) => f.Close();
            save.Click += (s, e) => {
                // Zero is stored as an empty setting, which reads back through GetLong as "no
                // limit"; for example 1500 is stored as "1500".
                o.SaveSetting("download_kbps", limit.Value > 0 ? ((long)limit.Value).ToString() : "");
                o.SaveSetting("launch_mode", mode.SelectedIndex == 1 ? "windowed" : mode.SelectedIndex == 2 ? "fullscreen" : "");
                // Stores the ResItem value, not its display text, so "(screen)" or "(saved)" never
                // reaches the setting.
                o.SaveSetting("launch_res", (res.SelectedItem as ResItem)?.Value ?? "");
                o.SaveSetting("game_window", gw.SelectedIndex == 1 ? "tray" : gw.SelectedIndex == 2 ? "close" : "");
                o.SaveSetting("auto_play", autoPlay.Checked ? "1" : "");
                // Also pushes the new limit straight into Updater, without waiting for settings to
                // be read again.
                Updater.LimitKBps = (long)limit.Value;
                f.Close();
            };
            Theme.ScaleDialog(f); return f;
        }
        /// <summary>
        /// Combo-box entry pairing display text with the value to save; the box shows ToString,
        /// which returns Text.
        /// </summary>
        sealed class ResItem
        {
            public readonly string Text, Value;
            public ResItem(string text, string value) { Text = text; Value = value; }
            public override string ToString() { return Text; }
        }

        // MY TICKETS: every ticket the site remembers for this account, with the EvtaNix team's answer when there is one.
        public static Form TicketsForm(Options o, LoginResult login)
        {
            var f = Dialog("EvtaNix - My tickets", 600, 460);
            L(f, "MY TICKETS", 20, 16, 400, 26, 13, FontStyle.Bold, Color.White);
            var box = new RichTextBox { Location = new Point(22, 54), Size = new Size(556, 340), ReadOnly = true, BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.Font(9.5f), DetectUrls = false };
            f.Controls.Add(box);
            var close = new GlowButton { Text = "CLOSE", Location = new Point(478, 410), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold) };
            f.Controls.Add(close);
            close.Click += (s, e) => f.Close();
            // Moves the caret to the end before setting colour and font, so each call appends one
            // styled run without restyling earlier text.
            Action<string, Color, FontStyle, float> ins = (text, c, st, size) => { box.SelectionStart = box.TextLength; box.SelectionColor = c; box.SelectionFont = Theme.Font(size, st); box.AppendText(text); };
            f.Shown += async (s, e) =>
            {
                // The "Loading..." text is cleared as soon as the request returns, whatever its
                // outcome.
                if (login == null) { ins("Log in first to see your tickets.", Theme.Muted, FontStyle.Regular, 9.5f); return; }
                ins("Loading...", Theme.Muted, FontStyle.Regular, 9.5f);
                var r = await Api.Tickets(o.Api, login.Ticket);
                box.Clear();
                if (!r.Ok) { ins(r.Error, Theme.Error, FontStyle.Regular, 9.5f); return; }
                if (r.Tickets.Count == 0) { ins("You haven't sent any tickets yet. SUBMIT A TICKET sends one to the EvtaNix team.", Theme.Muted, FontStyle.Regular, 9.5f); return; }
                // seen is the newest answer time already shown; latest collects the maximum answer
                // time in this list.
                long seen = o.GetLong("tickets_seen"), latest = seen;
                foreach (var t in r.Tickets)
                {
                    // fs turns a missing or null field into "", and fl turns anything that does
                    // not parse as a long into 0.
                    Func<string, string> fs = k => { object v; return t.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; };
                    Func<string, long> fl = k => { long x; return long.TryParse(fs(k), out x) ? x : 0; };
                    bool answered = fs("answer").Length > 0, open = fs("status") == "open";
                    string when = CentralTime.Format(fl("time"), "ddd d MMM HH:mm", true);
                    ins("#" + fl("id") + "  " + fs("kind").ToUpperInvariant() + "  ·  " + when + "  ·  ", Theme.Cyan, FontStyle.Bold, 9);
                    // NEW marks answers newer than seen; for example with seen = 1000 an answer at
                    // 1200 shows NEW and raises latest to 1200.
                    ins((answered ? "ANSWERED" : open ? "OPEN" : "CLOSED") + (answered && fl("answerTime") > seen ? "  NEW" : "") + "\n", answered ? Theme.Green : open ? Color.White : Theme.Muted, FontStyle.Bold, 9);
                    ins(fs("message") + "\n", Theme.Text, FontStyle.Regular, 9.5f);
                    if (answered) ins("EvtaNix team: " + fs("answer") + "\n", Theme.Green, FontStyle.Regular, 9.5f);
                    ins("\n", Theme.Text, FontStyle.Regular, 9.5f);
                    latest = Math.Max(latest, fl("answerTime"));
                }
                // Scrolls back to the top so the first ticket is visible after all the appends.
                box.SelectionStart = 0; box.ScrollToCaret();
                // Remember the newest answer seen, so it is no longer marked NEW.
                if (latest > seen) o.SaveSetting("tickets_seen", latest.ToString());
            };
            Theme.ScaleDialog(f); return f;
        }

        /// <summary>
        /// Lists update summaries in 66-pixel rows; clicking any text in a row passes api joined to
        /// the item's "url" to the given open callback.
        /// </summary>
        public static Form WhatsNewForm(List<Dictionary<string, object>> items, string api, Action<string> open)
        {
            // Height grows with the item count: three items give 96 + 198 + 50 = 344 pixels.
            var f = Dialog("EvtaNix - What's new", 520, 96 + items.Count * 66 + 50);
            L(f, "WHAT'S NEW SINCE YOU LAST PLAYED", 20, 16, 480, 26, 13, FontStyle.Bold, Color.White);
            int y = 56;
            foreach (var v in items)
            {
                Func<string, string> s = k => { object o; return v.TryGetValue(k, out o) && o != null ? o.ToString() : ""; };
                // Only the first entry of a non-empty "lines" array is shown; any other shape
                // gives an empty line.
                string lines = v.TryGetValue("lines", out var ln)
                    ? (ln is object[] a && a.Length > 0 ? a[0].ToString() : "")
                    : "";
                // Plain string joining, so "url" is expected to be a path relative to api.
                string url = api + s("url");
                // Header, title and first line sit at y, y + 17 and y + 38. Each label is trimmed
                // with an ellipsis, shows '&' literally and opens the same URL on click.
                foreach (var l in new[] { L(f, "UPDATE " + s("n") + "  ·  " + s("dates"), 22, y, 476, 16, 8.5f, FontStyle.Bold, Theme.Cyan),
                                          L(f, s("title"), 22, y + 17, 476, 20, 10.5f, FontStyle.Bold, Color.White),
                                          L(f, lines, 22, y + 38, 476, 18, 9, FontStyle.Regular, Theme.Muted) })
                { l.AutoEllipsis = true; l.UseMnemonic = false; l.Cursor = Cursors.Hand; l.Click += (ss, ee) => open(url); }
                y += 66;
            }
            // After the loop y sits just below the last row, so the footer text and OK button
            // follow the list.
            L(f, "Click an update for its full notes.", 22, y + 8, 300, 20, 9, FontStyle.Regular, Theme.Muted);
            var ok = new GlowButton { Text = "OK", Location = new Point(398, y + 4), Size = new Size(100, 34), Font = Theme.Font(10, FontStyle.Bold) };
            f.Controls.Add(ok);
            ok.Click += (s, e) => f.Close();
            Theme.ScaleDialog(f); return f;
        }
    }
}
