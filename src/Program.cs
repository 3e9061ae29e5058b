/*
 * Chooses and runs one launcher mode from the settings that Options.Load builds, first from
 * launcher.cfg and then from the command line, after calling Updater.CleanOldLauncher. The first
 * set test or maintenance flag runs a SelfTest check (or a crash-report send), and its result
 * becomes the process exit code. Otherwise the program sets up Windows Forms and scaling, may run
 * a UI test or an uninstall, runs installation when Install.Reason gives a reason, and finally
 * shows LauncherForm. SelfTest checks log each line to the console and, with --log, to a file.
 * SyncProgress passes progress reports straight to a delegate.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment. The mode checks below run in a fixed order
        /// and the first set flag wins, so "--selftest --prestart" runs only the self test. Async
        /// checks are blocked on with GetAwaiter().GetResult(), which rethrows the task's own
        /// exception rather than an AggregateException.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Parallel downloads need more than the default of two
            // connections per host.
            ServicePointManager.DefaultConnectionLimit = 8;
            Options opts = Options.Load(args);
            Updater.CleanOldLauncher();

            if (opts.SelfTest)
                return SelfTest.Run(opts).GetAwaiter().GetResult();
            if (opts.PreStart)
                return SelfTest.PreStart(opts).GetAwaiter().GetResult();
            if (opts.MoveGame != null)
                return SelfTest.MoveGame(opts);
            if (opts.RuntimeCheck)
                return SelfTest.Runtime(opts).GetAwaiter().GetResult();
            if (opts.SigCheck != null)
                return SelfTest.Sig(opts);
            if (opts.SendCrashes)
            {
                // The number of reports that were sent is printed and logged, but the exit code is
                // 0 whatever that number is.
                int sent = Crashes.Send(opts.Api, opts.GameDir, "", "test").GetAwaiter().GetResult();
                Console.WriteLine("crash reports sent: " + sent);
                if (!string.IsNullOrEmpty(opts.TestLog))
                    File.WriteAllText(opts.TestLog, "sent " + sent);
                return 0;
            }

            // Both calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists. Scaling.Init follows
            // so the UI test and the form both see its setup.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Scaling.Init(opts);

            if (opts.UiTest != null)
                return Scaling.UiTest(opts);

            if (opts.Uninstall)
                return Install.Uninstall(opts, opts.Yes, opts.RemoveGame);

            // Installation is skipped with --noinstall, which --uitest also sets, or when only a
            // screenshot is wanted. Install.Reason returns null when nothing needs installing. A
            // successful Install.Run ends the process with 0. A failure leaves its message in
            // InstallError so the form can show it.
            if (!opts.NoInstall && opts.Screenshot == null)
            {
                string why = Install.Reason(opts);
                if (why != null)
                {
                    if (opts.InstallReason) Console.WriteLine("install: " + why);
                    string error;
                    if (Install.Run(opts, out error)) return 0;
                    opts.InstallError = error;
                }
            }
            // This runs on every path that reaches the form, including after a failed
            // installation.
            Install.Refresh();

            Application.Run(new LauncherForm(opts));
            return 0;
        }
    }

    /// <summary>
    /// Settings from launcher.cfg next to the launcher and from the command
    /// line, in that order.
    /// </summary>
    sealed class Options
    {
        public const string DefaultApi = "https://www.gameserver.example";
        public const string DefaultGameDir = "C:\\AOE\\EvtaNix";

        public string Folder;              // where the launcher lives
        public string GameDir;             // the EvtaNix game folder
        public string Api = DefaultApi;
        public string Email = "";
        public string RuntimeDone = "";    // runtime version already installed
        public bool SelfTest;
        public string TestLog;
        public string NewsClickLog;
        public string Screenshot;         // render the window to this file
        public bool ShowSettings;          // open the settings screen instead
        public string SettingsMove;        // move the game here on the settings screen, tests only
        public bool NoSelfUpdate;          // skip the launcher's self-update, tests only
        public string UpdatedFrom;         // path of the launcher copy that updated us
        public string InstalledFrom;       // path of the setup that installed us
        public string InstallError;        // why installation failed, shown once
        public bool NoInstall;             // skip installation, tests only
        public bool InstallReason;
        public bool Uninstall;
        public bool Yes;                   // remove EvtaNix without confirming
        public bool RemoveGame;            // also remove the game folder
        public bool SendCrashes;           // send game crash reports and exit
        public string Dialog;              // dialog to draw too: report, tickets, whatsnew or options
        public bool Verify;                // rehash everything instead of trusting size and time
        public string SigCheck;            // print the Authenticode signature of a file
        public string MoveGame;            // move the game to this folder and exit, tests only
        public bool RuntimeCheck;
        public string RuntimeExtract;
        public bool RuntimeInstall;        // install without downloading or elevating, tests only
        public bool RuntimeShot;           // render the runtime step screens and exit
        public bool PreStart;              // the checks run before the game starts
        public string UiTest;              // a folder of screens to screenshot
        public string UiTestName;          // only the screens whose name contains this
        /// <summary>
        /// Size.Empty means no test work area was given; --workarea only replaces it when both
        /// numbers parse.
        /// </summary>
        public Size TestWorkArea = Size.Empty; // pretend the screen is this small
        public float TestScale;            // force the window scale to this
        public float TestTextScale;        // force the text scale to this
        /// <summary>
        /// These three stay 0, meaning not forced, unless Num accepts the argument.
        /// </summary>
        public float TestFontK;            // force the font unit to this

        /// <summary>The game folder in the user's local application data,
        /// used where the default one is not installed.</summary>
        public static string UserGameDir
        {
            // This is computed on every read, so it follows the current user's local application
            // data folder.
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "EvtaNix", "Game");
            }
        }

        /// <summary>A scale or text scale handed in on the command line,
        /// 0 when it is not a number above 0 and below 10.</summary>
        static float Num(string s)
        {
            // The invariant culture makes "1.5" parse the same whatever the system's decimal
            // separator is. For example, "2.5" gives 2.5, while "10", "0", "-1" and "abc" all give
            // 0.
            float v;
            return float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)
                && v > 0 && v < 10 ? v : 0;
        }

        public static string ExePath {
            get { return System.Reflection.Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// This depends on Folder, so Folder must be set before any setting is read or saved; Load
        /// sets it first.
        /// </summary>
        string CfgPath { get { return Path.Combine(Folder, "launcher.cfg"); } }

        public static Options Load(string[] args)
        {
            Options o = new Options();
            o.Folder = Path.GetDirectoryName(ExePath);
            // dirSet records that launcher.cfg or the command line chose the game folder. Only
            // when it stays false does the final fallback to UserGameDir apply.
            bool dirSet = false;

            // Where the game is: the default game folder. An old release put
            // it in Game next to the launcher; where it still is and the
            // default folder is not installed, use that.
            o.GameDir = DefaultGameDir;
            // For example, with Game\<state file> beside the launcher and no state file in
            // DefaultGameDir, the game folder becomes that Game subfolder.
            string subFolder = Path.Combine(o.Folder, "Game");
            if (File.Exists(Path.Combine(subFolder, GameFolder.StateFile)) &&
                !File.Exists(Path.Combine(DefaultGameDir, GameFolder.StateFile)))
                o.GameDir = subFolder;

            // launcher.cfg sits next to the launcher
            try {
                // Each line is split at its first '='. Lines with no '=', or with '=' first, are
                // skipped. Keys are compared in lower case and values are trimmed, so a later
                // duplicate key overrides an earlier one. Only IOException is caught here.
                if (File.Exists(o.CfgPath)) {
                    foreach (string line in File.ReadAllLines(o.CfgPath)) {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string val = line.Substring(eq + 1).Trim();
                        // A trailing '/' is stripped, so "api=host/" and "api=host" give the same
                        // value.
                        if (key == "api" && val.Length > 0) o.Api = val.TrimEnd('/');
                        if (key == "email") o.Email = val;
                        if (key == "gamedir" && val.Length > 0) {
                            // A relative gamedir is resolved against the launcher's folder, not
                            // the working directory. With the launcher in C:\L, "gamedir=..\Games"
                            // gives C:\Games. A path that cannot be resolved is ignored and leaves
                            // dirSet false.
                            try { o.GameDir = Path.GetFullPath(Path.Combine(o.Folder, val)); dirSet = true; }
                            catch (Exception) {}
                        }
                        if (key == "runtime") o.RuntimeDone = val;
                    }
                }
            } catch (IOException) {}

            // Arguments are applied after launcher.cfg, so they override it. Each Substring length
            // equals its prefix's length; "--api=" is 6 characters. Unknown arguments are ignored.
            // Several flags set static state on Install, GameFolder or Prereqs instead of on
            // Options. --screenshot and --uitest also turn off self-update.
            foreach (string a in args) {
                if (a == "--selftest") o.SelfTest = true;
                else if (a.StartsWith("--api=")) o.Api = a.Substring(6).TrimEnd('/');
                else if (a.StartsWith("--gamedir=")) {
                    // Unlike the gamedir line in launcher.cfg, this is resolved against the
                    // current working directory.
                    o.GameDir = Path.GetFullPath(a.Substring(10));
                    dirSet = true;
                }
                else if (a.StartsWith("--email=")) o.Email = a.Substring(8);
                else if (a.StartsWith("--log=")) o.TestLog = a.Substring(6);
                else if (a.StartsWith("--newsclick=")) o.NewsClickLog = a.Substring(12);
                else if (a.StartsWith("--screenshot=")) { o.Screenshot = a.Substring(13); o.NoSelfUpdate = true; }
                else if (a == "--settings") o.ShowSettings = true;
                else if (a.StartsWith("--settingsmove=")) o.SettingsMove = a.Substring(15);
                else if (a == "--noselfupdate") o.NoSelfUpdate = true;
                else if (a.StartsWith("--updated=")) o.UpdatedFrom = a.Substring(10);
                else if (a.StartsWith("--installed=")) o.InstalledFrom = a.Substring(12);
                else if (a == "--noinstall") o.NoInstall = true;
                else if (a == "--installreason") o.InstallReason = true;
                else if (a.StartsWith("--installdir=")) Install.TestDir = Path.GetFullPath(a.Substring(13));
                else if (a == "--noshell") Install.NoShell = true;
                else if (a == "--uninstall") o.Uninstall = true;
                else if (a == "--yes") o.Yes = true;
                else if (a == "--removegame") o.RemoveGame = true;
                else if (a.StartsWith("--sigcheck=")) o.SigCheck = a.Substring(11);
                else if (a == "--sendcrashes") o.SendCrashes = true;
                else if (a.StartsWith("--dialog=")) o.Dialog = a.Substring(9);
                else if (a == "--verify") o.Verify = true;
                else if (a.StartsWith("--movegame=")) o.MoveGame = a.Substring(11);
                else if (a == "--movecopy") GameFolder.ForceCopy = true;
                else if (a == "--runtimecheck") o.RuntimeCheck = true;
                else if (a.StartsWith("--runtimeextract=")) o.RuntimeExtract = a.Substring(17);
                else if (a == "--runtimeinstall") o.RuntimeInstall = true;
                else if (a == "--runtimeshot") o.RuntimeShot = true;
                else if (a == "--prestart") o.PreStart = true;
                else if (a.StartsWith("--uitest=")) { o.UiTest = Path.GetFullPath(a.Substring(9)); o.NoInstall = true; o.NoSelfUpdate = true; }
                else if (a.StartsWith("--uiname=")) o.UiTestName = a.Substring(9);
                else if (a.StartsWith("--uiscale=")) o.TestScale = Num(a.Substring(10));
                else if (a.StartsWith("--textscale=")) o.TestTextScale = Num(a.Substring(12));
                else if (a.StartsWith("--fontk=")) o.TestFontK = Num(a.Substring(8));
                else if (a.StartsWith("--workarea=")) {
                    // "800x600" gives Size(800, 600). "800" or "800x" fail the checks and leave
                    // TestWorkArea unset.
                    string[] xy = a.Substring(11).Split('x');
                    int wa, ha;
                    if (xy.Length == 2 && int.TryParse(xy[0], out wa) && int.TryParse(xy[1], out ha))
                        o.TestWorkArea = new Size(wa, ha);
                }
                else if (a.StartsWith("--runtimehave=")) Prereqs.TestHave = a.Substring(14);
                else if (a.StartsWith("--runtimeinstaller=")) Prereqs.TestInstaller = a.Substring(19);
                else if (a.StartsWith("--runtimeargs=")) Prereqs.TestArgs = a.Substring(14);
            }

            // Where nothing chose a folder and the default one is not
            // installed, use the one in the user's folder if that is
            // installed or the default one cannot be created.
            if (!dirSet && GameFolder.Same(o.GameDir, DefaultGameDir) &&
                !GameFolder.IsInstalled(DefaultGameDir)) {
                // The fallback applies only when nothing chose a folder, GameDir is still the
                // default (not the old Game subfolder), and the default is not installed. The user
                // folder is then used if it is installed or if the default cannot be created. For
                // example, on a fresh machine where the default folder cannot be created, the user
                // folder is used.
                if (GameFolder.IsInstalled(UserGameDir) ||
                    !GameFolder.CanCreate(DefaultGameDir))
                    o.GameDir = UserGameDir;
            }
            return o;
        }

        /// <summary>
        /// SaveEmail and SaveGameDir only write launcher.cfg and leave the Email and GameDir fields
        /// unchanged.
        /// </summary>
        public void SaveEmail(string email) { SaveSetting("email", email); }

        public void SaveGameDir(string dir) { SaveSetting("gamedir", dir); }

        public void SaveRuntime(string version)
        {
            // Unlike the other savers, this also updates the in-memory value. A null version
            // becomes "" here, and SaveSetting removes the key from the file.
            RuntimeDone = version ?? "";
            SaveSetting("runtime", version);
        }

        /// <summary>One setting from launcher.cfg, empty when it is not there.</summary>
        public string Get(string key)
        {
            // Get reads the file again on every call and returns the first matching line, whereas
            // Load keeps the last one. The match needs the key directly followed by '=', so
            // "gamedir" does not match "gamedirsize=". "key =x" with a space before '=' is not
            // found. Any failure gives "".
            try {
                if (!File.Exists(CfgPath)) return "";
                string line = File.ReadAllLines(CfgPath).FirstOrDefault(
                    x => x.TrimStart().StartsWith(key + "=",
                        StringComparison.OrdinalIgnoreCase));
                return line == null ? "" : line.Substring(line.IndexOf('=') + 1).Trim();
            } catch (Exception) { return ""; }
        }

        /// <summary>A setting that is a number, 0 when it is not there.</summary>
        public long GetLong(string key)
        {
            // A missing, empty or non-numeric value gives 0.
            long v;
            return long.TryParse(Get(key), out v) ? v : 0;
        }

        /// <summary>Change or remove one setting, keeping the others. Settings
        /// that share a prefix with another (gamedir and gamedirsize) are kept
        /// apart.</summary>
        public void SaveSetting(string key, string value)
        {
            try {
                // Every line for this key is dropped and the new one is appended at the end,
                // keeping the order of the other lines. For example, "email=a" and "gamedir=X"
                // with SaveSetting("email", "b") become "gamedir=X" and "email=b".
                var kept = File.Exists(CfgPath)
                    ? File.ReadAllLines(CfgPath).Where(
                        l => !l.TrimStart().StartsWith(key + "=",
                            StringComparison.OrdinalIgnoreCase)).ToList()
                    : new System.Collections.Generic.List<string>();
                // A null or empty value writes nothing, so the key is removed.
                if (!string.IsNullOrEmpty(value)) kept.Add(key + "=" + value);
                // I/O and access failures are swallowed, so the setting simply stays unsaved.
                // Other exceptions reach the caller.
                File.WriteAllLines(CfgPath, kept);
            } catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public string GameArgs(LoginResult login)
        {
            // launch_mode adds a flag only for exactly "windowed" or "fullscreen". launch_res
            // "1920x1080" adds " -ResX=1920 -ResY=1080", and any other form adds nothing. Both
            // values are read from launcher.cfg on every call.
            string args = "-BSTicket=" + login.Ticket + " -BSServer=" + login.GameServer +
                          " -BSApi=" + Api;
            string mode = Get("launch_mode");
            if (mode == "windowed") args += " -windowed";
            else if (mode == "fullscreen") args += " -fullscreen";
            string[] r = Get("launch_res").Split('x');
            int w, h;
            if (r.Length == 2 && int.TryParse(r[0], out w) && int.TryParse(r[1], out h))
                args += " -ResX=" + w + " -ResY=" + h;
            return args;
        }
    }

    /// <summary>Non-interactive checks, so every part of the launcher can be
    /// exercised without buttons.</summary>
    static class SelfTest
    {
        public static async System.Threading.Tasks.Task<int> PreStart(Options o)
        {
            var log = new System.Collections.Generic.List<string>();
            int code = 0;
            // The local Line function shows each result at once and keeps it for the optional log
            // file, which is written even after an error.
            void Line(string s) { log.Add(s); Console.WriteLine(s); }
            try {
                var up = new Updater(o.Api, o.GameDir);
                var (m, r, offline, secs) = await up.CheckBeforeStart(null, null, System.Threading.CancellationToken.None);
                Line("prestart: version " + m.Version + ", " + r.Checked +
                    " files, " + r.HashedBytes + " bytes hashed, " +
                    r.Restored.Count + " restored [" + string.Join(", ", r.Restored) + "], " +
                    "deleted " + r.Deleted + ", offline " + offline +
                    ", " + secs.ToString("0.000") + " s");
            } catch (DamagedFilesException e) {
                Line("prestart: DAMAGED offline [" + string.Join(", ", e.Files) + "]");
                // Exit codes are 0 on success, 3 when CheckBeforeStart throws
                // DamagedFilesException, and 1 for any other exception. The more specific catch
                // has to come first.
                code = 3;
            } catch (Exception e) {
                Line("ERROR " + e.GetType().Name + ": " + e.Message);
                code = 1;
            }
            if (!string.IsNullOrEmpty(o.TestLog))
                File.WriteAllLines(o.TestLog, log);
            return code;
        }

        public static async System.Threading.Tasks.Task<int> Run(Options o)
        {
            var log = new System.Collections.Generic.List<string>();
            int code = 0;
            void Line(string s) { log.Add(s); Console.WriteLine(s); }
            try {
                // An unreachable status is only reported; the test goes on to log in anyway.
                var status = await Api.Status(o.Api);
                Line("status: " + (status == null ? "offline" : "online"));

                var lr = await Api.Login(o.Api, o.Email,
                    Environment.GetEnvironmentVariable("BS_TEST_PASSWORD") ?? "", o.GameDir);
                Line("login: " + (lr.Ok
                    ? "ok " + lr.AccountId + " ticket=" + lr.Ticket.Length +
                      " chars server=" + lr.GameServer + " character=" + lr.CharacterText
                    : "FAILED " + lr.Error));
                // A failed login writes the log so far and returns 2 without touching the game
                // files.
                if (!lr.Ok)
                {
                    if (!string.IsNullOrEmpty(o.TestLog)) File.WriteAllLines(o.TestLog, log);
                    return 2;
                }

                var up = new Updater(o.Api, o.GameDir);
                var m = await up.GetManifest(30);
                Line("manifest: version " + m.Version + ", " + m.Files.Count + " files");

                // The running launcher's hash is compared with the manifest's LauncherHash.
                // UpdateReason's text, or "no self-update" when it returns null, is printed.
                string own = Updater.HashFile(Options.ExePath, null, System.Threading.CancellationToken.None);
                Line("launcher: this " + Updater.OwnVersion.ToString(3) + ", " +
                     "server " + (m.LauncherVersion.Length > 0 ? m.LauncherVersion : "(no version)") +
                     " " + (m.LauncherHash.Length > 0 ? (own == m.LauncherHash ? "same file" : "different file") : "none") +
                     " -> " + (Updater.UpdateReason(m, own) ?? "no self-update"));

                string last = "";
                // This static is set before Update so that --verify makes the update rehash every
                // file.
                Updater.ForceRehash = o.Verify;
                // Only the latest progress text is kept, and it is printed after Update finishes.
                // The final line shows the command line that a real start would use.
                var r = await up.Update(m, new SyncProgress(p => last = p.Text),
                    System.Threading.CancellationToken.None, false, false);
                Line("checked " + r.Checked + ", downloaded " + r.Downloaded + ", deleted " + r.Deleted);
                Line("update: downloaded " + r.Downloaded + " files (" + r.Bytes +
                     " bytes), deleted " + r.Deleted + ", checked " + r.Checked);
                Line("last progress: " + last);
                Line("play: \"" + Path.Combine(o.GameDir, m.Exe) + "\" " + o.GameArgs(lr));
            } catch (Exception e) {
                Line("ERROR " + e.GetType().Name + ": " + e.Message);
                code = 1;
            }
            if (!string.IsNullOrEmpty(o.TestLog))
                File.WriteAllLines(o.TestLog, log);
            return code;
        }

        /// <summary>Moves the game to another folder, as the settings screen
        /// does when it is saved, and prints what each step did.</summary>
        public static int MoveGame(Options o)
        {
            var log = new System.Collections.Generic.List<string>();
            string last = "";
            string from = o.GameDir;
            // The picked path goes through GameFolder.Resolve, and the log shows both forms.
            // GameDir is printed again afterwards because Change is handed the options and the
            // result shows whether it moved them.
            string to = GameFolder.Resolve(o.MoveGame);
            void Line(string s) { log.Add(s); Console.WriteLine(s); }
            Line("from: " + from + " (installed: " + GameFolder.IsInstalled(from) +
                 ", " + GameFolder.InstalledBytes(from) + " bytes)");
            Line("picked: " + o.MoveGame + " -> " + to);
            var (ok, message) = GameFolder.Change(o, to, new SyncProgress(p => last = p.Text));
            Line((ok ? "ok: " : "refused: ") + message);
            Line("last progress: " + last);
            Line("game folder now: " + o.GameDir + " (installed: " +
                 GameFolder.IsInstalled(o.GameDir) + ", " +
                 GameFolder.InstalledBytes(o.GameDir) + " bytes)");
            if (!string.IsNullOrEmpty(o.TestLog)) File.WriteAllLines(o.TestLog, log);
            // Exit code 0 means Change accepted the move and 3 means it refused.
            return ok ? 0 : 3;
        }

        public static int Sig(Options o)
        {
            // The exit code is 6 when Signer finds no signer, even if a signature is present.
            string by = Signature.Signer(o.SigCheck);
            Console.WriteLine("file: " + o.SigCheck);
            Console.WriteLine("signature present: " + Signature.HasSignature(o.SigCheck));
            Console.WriteLine("valid signer: " + (by ?? "(none)"));
            if (!string.IsNullOrEmpty(o.TestLog))
                File.WriteAllLines(o.TestLog, new[] {
                    "present " + Signature.HasSignature(o.SigCheck),
                    "signer " + (by ?? "(none)") });
            return by == null ? 6 : 0;
        }

        public static async System.Threading.Tasks.Task<int> Runtime(Options o)
        {
            var log = new System.Collections.Generic.List<string>();
            int code = 0;
            void Line(string s) { log.Add(s); Console.WriteLine(s); }
            // Null results from Bundled and Installed are shown as "none" and "missing".
            Line("bundled installer: " + (Prereqs.Bundled()?.ToString() ?? "none"));
            Line("installed runtime: " + (Prereqs.Installed()?.ToString() ?? "missing"));
            Line("launcher.cfg runtime: " + (o.RuntimeDone.Length > 0 ? o.RuntimeDone : "(none)"));
            Line("needed: " + Prereqs.Needed(o));
            if (o.RuntimeExtract != null) {
                Prereqs.Extract(o.RuntimeExtract);
                // The extracted file is reopened and hashed, and the digest is printed as
                // uppercase hex with BitConverter's dashes removed.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var s = File.OpenRead(o.RuntimeExtract))
                    Line("extracted: " + new FileInfo(o.RuntimeExtract).Length +
                         " bytes, sha256 " + BitConverter.ToString(sha.ComputeHash(s)).Replace("-", ""));
            }
            // Installation is attempted only with --runtimeinstall and when Needed says so. Needed
            // is asked again afterwards so the log shows whether the install changed it. A failure
            // gives exit code 3.
            if (o.RuntimeInstall && Prereqs.Needed(o)) {
                var r = await Prereqs.Install(o);
                Line((r.ok ? "installed: " : "failed: ") + r.text);
                Line("launcher.cfg runtime now: " + (o.RuntimeDone.Length > 0 ? o.RuntimeDone : "(none)"));
                Line("needed now: " + Prereqs.Needed(o));
                code = r.ok ? 0 : 3;
            }
            if (!string.IsNullOrEmpty(o.TestLog))
                File.WriteAllLines(o.TestLog, log);
            return code;
        }
    }

    /// <summary>Adapts delegate to IProgress for non-UI contexts.</summary>
    sealed class SyncProgress : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Report calls the delegate at once on the reporting thread. Progress&lt;T&gt; would post
        /// each report to a captured context or the thread pool, so a value read right after Update
        /// might not yet be the last one.
        /// </summary>
        private readonly Action<UpdateProgress> _cb;
        public SyncProgress(Action<UpdateProgress> cb) { _cb = cb; }
        public void Report(UpdateProgress value) { _cb(value); }
    }
}
