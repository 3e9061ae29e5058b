/*
 * Each test either drives the launcher's main window in-process through the Window helpers, or
 * runs the launcher executable with command-line switches and BS_TEST_ variables and then reads
 * the files and output it leaves. A local Server plays the game server: its Url is passed as the
 * API address, Log records what was sent to it, Edit swaps text in its data file between steps,
 * and Pause(true) holds an answer back until Pause(false). Window members are named by strings
 * such as "playBtn" and "login", so the compiler does not check those names against the launcher.
 * Static settings such as Updater.LimitKBps are set and reset here, which is safe only because the
 * assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static EvtaNix.Launcher.Tests.Window;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>The jobs that talk to the game server before the game files: start, login, agreement, tickets,
    /// options, what's new, links, logout, crash reports.</summary>
    public class AccountTests
    {

        /// <summary>
        /// The window's first load fills status, greeting, news, events and faction shares from the
        /// server data; then the maintenance and queue flags are flipped in that data and fed
        /// through the same two calls the timed refresh makes.
        /// </summary>
        [Fact]
        public void StartShowsStatusNewsEventsAndFollowsMaintenanceAndTheQueue()
        {
            using (var server = new Server())
            {
                // Every test gets a new folder from Run.NewDir; it holds launcher.cfg and, under
                // game, the game folder, so no state leaks between tests.
                string dir = Run.NewDir();
                Drive(Options(dir, server.Url, dir + "/game"), async form =>
                {
                    Assert.Equal("●  LOGIN: ONLINE", Text(form, "serverStatus"));
                    Assert.Equal("●  EVTANIX: ONLINE", Text(form, "gameStatus"));
                    Assert.Equal("Welcome to the EvtaNix closed alpha.", Text(form, "progressText"));
                    // newsControls holds the news rows as a list of controls, so the headline is
                    // searched among their texts rather than read from one label.
                    Assert.Contains("Carrier decks open", Get<List<Control>>(form, "newsControls").Select(c => c.Text));
                    Assert.StartsWith("NOW", Get<Label>(form, "eventLines", 0).Text);
                    Assert.Contains("(in 44 min)", Get<Label>(form, "eventLines", 1).Text);
                    Assert.Equal("Imperium 34 %   ·   Federation 38 %   ·   Syndicate 28 %", Text(form, "controlLine"));

                    // What the 20-second refresh does, after the data file changed.
                    async Task Refresh()
                    {
                        Call(form, "ShowStatus", await EvtaNix.Launcher.Api.Status(server.Url));
                        Call(form, "ShowInfo", await EvtaNix.Launcher.Api.Info(server.Url, null));
                    }
                    var card = Get<MaintCard>(form, "maintCard");
                    // Edit matches the data file's text exactly, spacing included, so these
                    // strings must follow that file's formatting.
                    server.Edit("\"maintenance\": false", "\"maintenance\": true");
                    await Task.Delay(2000);     // the card waits for the window's opening beat
                    await Refresh();
                    Assert.Equal("●  EVTANIX: MAINTENANCE", Text(form, "gameStatus"));
                    Assert.True(card.Showing);
                    server.Edit("\"maintenance\": true", "\"maintenance\": false");
                    // Maintenance is turned off first so the queue state shows instead; 12 members
                    // and 1 waiting become "FULL · 12 MEMBERS + 1 IN QUEUE".
                    server.Edit("\"queue\": {\"full\": false, \"members\": 0, \"standard\": 0}", "\"queue\": {\"full\": true, \"members\": 12, \"standard\": 1}");
                    await Refresh();
                    Assert.False(card.Showing);
                    Assert.Equal("●  EVTANIX: FULL · 12 MEMBERS + 1 IN QUEUE", Text(form, "gameStatus"));
                });
            }
        }

        /// <summary>
        /// One window session walks through failed logins, a ban notice, a remembered login with
        /// its account lines, maintenance while logged in, logout, an account without a character
        /// and a banned account that can appeal.
        /// </summary>
        [Fact]
        public void LoginShowsTheAccountOrSaysWhyNotAndLogOutReturnsToTheLoginPanel()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // Collects the notices LogIn reports outside the status label; across the first
                // four logins only the banned account's reason lands here.
                var notices = new List<string>();
                Drive(Options(dir, server.Url, dir + "/game"), async form =>
                {
                    Task Login(string email, string password) => LogIn(form, email, password, notices);
                    // An empty password gets the prompt, a wrong one the generic refusal, and the
                    // unconfirmed account shows the link to resend its confirm mail.
                    await Login("pilot@evtanix.test", "");
                    Assert.Equal("Enter your email and password.", Text(form, "status"));
                    await Login("pilot@evtanix.test", "wrong");
                    Assert.Equal("Wrong email or password.", Text(form, "status"));
                    await Login("unverified@evtanix.test", "alpha-pass");
                    Assert.True(Get<Control>(form, "resendLink").Visible);
                    await Login("banned@evtanix.test", "alpha-pass");
                    Assert.Equal(new[] { "Reason: Cheating: aim assistance software." }, notices);

                    // Remember must be ticked before the successful login, since launcher.cfg is
                    // checked for the saved email right after it.
                    Get<CheckBox>(form, "remember").Checked = true;
                    await Login("pilot@evtanix.test", "alpha-pass");
                    Assert.Equal("Pilot#4321", Text(form, "accountLine"));
                    Assert.Contains("Battle Rank 12", Text(form, "charLine"));
                    Assert.Equal("Echo#1111 (Terra Nova)", Text(form, "friendsLine"));
                    Assert.Contains("Today's login reward is waiting", Text(form, "dailyLine"));
                    Assert.Contains("email=pilot@evtanix.test", File.ReadAllText(Path.Combine(dir, "launcher.cfg")));
                    // The login request carries this device's id, which the server log shows under
                    // "hwid".
                    Assert.Contains("\"hwid\": \"" + Device.Hwid + "\"", server.Log);

                    // Maintenance stops a logged-in player until it ends.
                    async Task Info() => Call(form, "ShowInfo", await EvtaNix.Launcher.Api.Info(server.Url, Get<LoginResult>(form, "login").Ticket));
                    server.Edit("\"maintenance\": false", "\"maintenance\": true");
                    await Info();
                    Assert.Equal("MAINTENANCE", Text(form, "playBtn"));
                    server.Edit("\"maintenance\": true", "\"maintenance\": false");
                    await Info();
                    Assert.Equal("PLAY", Text(form, "playBtn"));

                    // DoLogout is called without awaiting, and the panel, header and play button
                    // are checked straight after it.
                    Call(form, "DoLogout");
                    Assert.Equal("ACCOUNT LOGIN", Text(form, "header"));
                    Assert.True(Get<Control>(form, "loginBtn").Visible);
                    Assert.Equal("PLAY", Text(form, "playBtn"));

                    await Login("rookie@evtanix.test", "alpha-pass");
                    Assert.Equal("No character yet: you create one when the game starts.", Text(form, "charLine"));
                    // A new account has no daily reward and no friends online: both lines are
                    // empty while the heading stays.
                    Assert.Equal(("", "FRIENDS ONLINE", ""), (Text(form, "dailyLine"), Text(form, "friendsHead"), Text(form, "friendsLine")));
                    Call(form, "DoLogout");

                    // The appeal account logs in despite its ban; the ban box shows the reason and
                    // the play button reads BANNED and is disabled.
                    await Login("appeal@evtanix.test", "alpha-pass");
                    Assert.True(Get<Control>(form, "banBox").Visible);
                    Assert.Equal("Exploiting the cargo duplication bug.", Text(form, "banReason"));
                    Assert.Equal("BANNED", Text(form, "playBtn"));
                    Assert.False(Get<Control>(form, "playBtn").Enabled);
                });
            }
        }

        /// <summary>
        /// Calls the API directly, without a window: a confirm link is resent only for the
        /// unconfirmed account, and a confirmed one gets the refusal text.
        /// </summary>
        [Fact]
        public async Task ResendSendsTheConfirmLinkOnlyForAnUnconfirmedAccount()
        {
            using (var server = new Server())
            {
                Assert.Equal("We sent a new confirm link to unverified@evtanix.test.", await EvtaNix.Launcher.Api.ResendVerify(server.Url, "unverified@evtanix.test"));
                Assert.Equal("There is no unconfirmed account with that email.", await EvtaNix.Launcher.Api.ResendVerify(server.Url, "pilot@evtanix.test"));
            }
        }

        [Fact]
        public void AgreementShowsTheNameAndDisagreeKeepsPlayOffUntilAgreeIsSent()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // The launcher runs as a process: BS_TEST_PASSWORD fills the password, BS_TEST_NDA
                // gives the agreement answers in order, disagree then agree, and BS_TEST_NDA_LOG
                // names the file each step is logged to.
                var r = Run.Launcher("--screenshot=" + dir + "/s.png --email=pilot@evtanix.test --api=" + server.Url + " --gamedir=" + dir + "/game",
                    new Dictionary<string, string> { { "BS_TEST_PASSWORD", "alpha-pass" }, { "BS_TEST_NDA", "disagree,agree" }, { "BS_TEST_NDA_LOG", dir + "/nda.log" } });
                Assert.Equal(0, r.code);
                string[] log = File.ReadAllLines(dir + "/nda.log");
                Assert.Equal("nda 1: shown, 315 chars, name line ok, answer disagree", log[0]);
                Assert.Equal("nda answer sent: disagree, server ok True, agreed now False", log[1]);
                // After disagree the play button reads AGREEMENT and stays enabled; log[3] is not
                // checked.
                Assert.StartsWith("after disagree: play button \"AGREEMENT\" enabled True", log[2]);
                Assert.Equal("nda answer sent: agree, server ok True, agreed now True", log[4]);
                Assert.StartsWith("final: agreed True, play button \"PLAY\" enabled True", log[5]);
                // The agree answer is sent together with the launcher version.
                Assert.Contains("\"answer\": \"agree\", \"version\": \"1.14.1\"", server.Log);
                // Each showing of the agreement saves a screenshot beside s.png, with -nda and
                // -nda2 added to the name.
                Assert.True(File.Exists(dir + "/s-nda.png") && File.Exists(dir + "/s-nda2.png"));
            }
        }

        [Fact]
        public void LogOutWhileTheAgreementAnswerIsOnItsWayLeavesTheLoginPanel()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                Drive(Options(dir, server.Url, dir + "/game"), async form =>
                {
                    Get<TextBox>(form, "email").Text = "pilot@evtanix.test";
                    Get<TextBox>(form, "password").Text = "alpha-pass";
                    // DoLogin is started but not awaited, so the test can act while the login
                    // waits on the agreement window.
                    var login = CallAsync(form, "DoLogin");
                    await Until(() => Application.OpenForms.OfType<AgreementForm>().Any());
                    // From here the server holds its answer, so the agree answer is still in
                    // flight when DoLogout runs.
                    server.Pause(true);
                    Click(Application.OpenForms.OfType<AgreementForm>().First().AgreeButton);
                    await Until(() => Get<Form>(form, "agreementOpen") == null);     // the answer is on its way
                    Call(form, "DoLogout");
                    server.Pause(false);
                    // When the held answer arrives and the login finishes, it must not bring the
                    // account back: the header stays on login and login stays null.
                    await login;
                    Assert.Equal("ACCOUNT LOGIN", Text(form, "header"));
                    Assert.Null(Get<LoginResult>(form, "login"));
                });
            }
        }

        /// <summary>
        /// One session sends a ticket through the report window, adds a staff answer in the server
        /// data, follows the NEW count on the tickets link until the list is opened, then checks
        /// the banned account's ticket limit.
        /// </summary>
        [Fact]
        public void TicketsAreSentAndListedWithTheirNewAnswerAndABannedAccountWaitsADay()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                Drive(Options(dir, server.Url, dir + "/game"), async form =>
                {
                    var o = Get<Options>(form, "opts");
                    await LogIn(form, "pilot@evtanix.test", "alpha-pass");
                    var login = Get<LoginResult>(form, "login");
                    using (var report = Extras.ReportForm(o, login))
                    {
                        report.Show();
                        report.Controls.OfType<TextBox>().Single().Text = "The jump gate froze.";
                        Click(report.Controls.OfType<GlowButton>().First(b => b.Text == "SEND"));
                        // Click does not wait for the send, so the test waits until the ticket
                        // text shows in the server log.
                        await Until(() => server.Log.Contains("The jump gate froze."));
                    }
                    Assert.Contains("\"kind\": \"3\"", server.Log);    // Bug, the first choice
                    // The ticket just sent is listed as #101, so this adds the staff answer to it.
                    server.Edit("\"answers\": {}", "\"answers\": {\"101\": \"Fixed in update 15.\"}");

                    await CallAsync(form, "RefreshTickets");
                    Assert.Equal("MY TICKETS (1 NEW)", Text(form, "ticketsLink"));
                    // Opening the list and letting it load the answer is what clears the NEW count
                    // checked after it.
                    using (var list = Extras.TicketsForm(o, login))
                    {
                        list.Show();
                        var box = list.Controls.OfType<RichTextBox>().Single();
                        await Until(() => box.Text.Contains("EvtaNix team:"));
                        Assert.Contains("#101  BUG", box.Text);
                        Assert.Contains("ANSWERED  NEW", box.Text);
                        Assert.Contains("EvtaNix team: Fixed in update 15.", box.Text);
                    }
                    await CallAsync(form, "RefreshTickets");
                    Assert.Equal("MY TICKETS", Text(form, "ticketsLink"));   // seen now

                    // The banned appeal account may send one ticket; a second right after is
                    // refused with a wait in seconds close to 86400, that is 24 × 60 × 60, less
                    // the time already passed.
                    var banned = await EvtaNix.Launcher.Api.Login(server.Url, "appeal@evtanix.test", "alpha-pass");
                    Assert.True((await EvtaNix.Launcher.Api.Ticket(server.Url, banned.Ticket, 6, "Please look again.", "")).ok);
                    var again = await EvtaNix.Launcher.Api.Ticket(server.Url, banned.Ticket, 6, "And again.", "");
                    Assert.False(again.ok);
                    Assert.InRange(again.wait, 86000, 86400);
                });
            }
        }

        /// <summary>
        /// No server is involved: the options window writes launcher.cfg and sets the static
        /// download limit, and the same Options object then builds the game's command line.
        /// </summary>
        [Fact]
        public void GameOptionsAreSavedAndUsedByTheNextDownloadAndGameStart()
        {
            string dir = Run.NewDir();
            var o = Options(dir, "http://127.0.0.1:9", dir + "/game");
            OnUi(async () =>
            {
                using (var f = Extras.OptionsForm(o))
                {
                    f.Show();
                    // The only numeric box is the download limit, saved as download_kbps.
                    f.Controls.OfType<NumericUpDown>().Single().Value = 1500;
                    var boxes = f.Controls.OfType<ComboBox>().ToList();
                    boxes[0].SelectedIndex = 1;                                               // Windowed
                    boxes[1].SelectedItem = boxes[1].Items.Cast<object>().First(i => i.ToString() == "1920x1080");
                    boxes[2].SelectedIndex = 1;                                               // tray
                    f.Controls.OfType<CheckBox>().Single().Checked = true;
                    Click(f.Controls.OfType<GlowButton>().First(b => b.Text == "SAVE"));
                }
                await Task.Yield();
            });
            // The folder is new, so the config holds only the settings saved here, in this order.
            Assert.Equal(new[] { "download_kbps=1500", "launch_mode=windowed", "launch_res=1920x1080", "game_window=tray", "auto_play=1" },
                File.ReadAllLines(Path.Combine(dir, "launcher.cfg")));
            Assert.Equal(1500, Updater.LimitKBps);
            // Reset so later tests in this process do not inherit the 1500 limit.
            Updater.LimitKBps = 0;
            var login = new LoginResult { Ticket = "T", GameServer = "S" };
            // The ticket and game server come from the login and the API address from the options;
            // windowed mode and 1920x1080 become -windowed, -ResX and -ResY, while game_window and
            // auto_play add nothing to the arguments.
            Assert.Equal("-BSTicket=T -BSServer=S -BSApi=http://127.0.0.1:9 -windowed -ResX=1920 -ResY=1080", o.GameArgs(login));
        }

        [Fact]
        public void WhatsNewShowsTheUpdatesSinceTheLastSeenOnce()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // The config starts with update 12 seen, so only later updates count as new.
                File.WriteAllText(Path.Combine(dir, "launcher.cfg"), "seen_update=12\n");
                Drive(Options(dir, server.Url, dir + "/game"), async form =>
                {
                    // WhatsNew(false) returns the window it built, or null when nothing is new;
                    // the using disposes it.
                    using (var f = (Form)Call(form, "WhatsNew", false))
                    {
                        var texts = f.Controls.OfType<Label>().Select(l => l.Text).ToList();
                        Assert.Contains("Carrier decks open", texts);
                        Assert.Contains("Faster jump gates", texts);
                        Assert.DoesNotContain("New mining belts", texts);
                    }
                    // The first call recorded 14 as seen, so nothing is newer and no window is
                    // built.
                    Assert.Null(Call(form, "WhatsNew", false));
                    Assert.Contains("seen_update=14", File.ReadAllText(Path.Combine(dir, "launcher.cfg")));
                    await Task.Yield();
                });
            }
        }

        [Fact]
        public void NewsRowsOpenTheirNotes()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // With --newsclick the launcher writes each news row's opened address to
                // clicks.txt, one per line, newest first.
                var r = Run.Launcher("--screenshot=" + dir + "/s.png --newsclick=" + dir + "/clicks.txt --api=" + server.Url + " --gamedir=" + dir + "/game");
                Assert.Equal(0, r.code);
                Assert.Equal(new[] { "/news/14", "/news/13", "/news/12" }.Select(u => server.Url + u), File.ReadAllLines(dir + "/clicks.txt"));
            }
        }

        [Fact]
        public void SendCrashesSendsEachReportOnceAndNothingOffline()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // Two crash folders, each with a context file whose error message names its
                // folder, so the server log shows which report arrived.
                foreach (string name in new[] { "UECC-Windows-A", "UECC-Windows-B" })
                {
                    Directory.CreateDirectory(Path.Combine(dir, "game/EvtaNix/Saved/Crashes", name));
                    File.WriteAllText(Path.Combine(dir, "game/EvtaNix/Saved/Crashes", name, "CrashContext.runtime-xml"),
                        "<ErrorMessage>Access violation " + name + "</ErrorMessage>");
                }
                string args = " --sendcrashes --gamedir=" + dir + "/game";
                // With an API address no server answers, nothing is sent and nothing is marked
                // sent, so the next run still sends both.
                Assert.Contains("crash reports sent: 0", Run.Launcher("--api=http://127.0.0.1:9" + args).output);
                Assert.Contains("crash reports sent: 2", Run.Launcher("--api=" + server.Url + args).output);
                Assert.Contains("Access violation UECC-Windows-B", server.Log);
                // A third run finds every report already sent and sends none.
                Assert.Contains("crash reports sent: 0", Run.Launcher("--api=" + server.Url + args).output);
            }
        }

        [Fact]
        public void LoginRulesForMaintenanceAndTheAgreementText()
        {
            var r = new LoginResult();
            // ReadMaintenance blocks play only when maintenance is on and canPlay is false; a
            // missing canPlay counts as allowed.
            r.ReadMaintenance(new Dictionary<string, object> { { "maintenance", true }, { "canPlay", false } });
            Assert.True(r.Blocked);
            Assert.Equal("EvtaNix is in maintenance.", r.MaintenanceText);
            r.ReadMaintenance(new Dictionary<string, object> { { "maintenance", true } });   // no canPlay: may play
            Assert.False(r.Blocked);
            // Fill puts the name and a long-form date into the two bracketed placeholders and
            // turns \n into \r\n line ends.
            Assert.Equal("Name: Ada\r\nDate: March 5, 2026",
                AgreementForm.Fill("Name: [Provided in launcher]\nDate: [Recorded by launcher]", "Ada", new DateTime(2026, 3, 5)));
        }
    }
}
