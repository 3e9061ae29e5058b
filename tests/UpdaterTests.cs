using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static EvtaNix.Launcher.Tests.Window;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>The game files: update, verify, pre-start check, PLAY, the runtime, the launcher's self-update and the
    /// game-folder move.</summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Every test's game folder sits inside its own temp folder, and the tests pass it as
        /// --gamedir.
        /// </summary>
        static string Game(string dir) => Path.Combine(dir, "game");

        // The game stand-in installed in dir/game, as a login's update installs it.
        static void InstallGame(Server server, string dir, string exe = null) =>
            Run.Launcher("--selftest --email=pilot@evtanix.test --api=" + server.Url + " --gamedir=" + Game(dir),
                new Dictionary<string, string> { { "BS_TEST_PASSWORD", "alpha-pass" } }, exe);

        [Fact]
        public void SelfTestLogsInUpdatesTheGameAndNamesThePlayCommandLine()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                var env = new Dictionary<string, string> { { "BS_TEST_PASSWORD", "alpha-pass" } };
                string args = "--selftest --email=pilot@evtanix.test --api=" + server.Url + " --gamedir=" + Game(dir);
                // The first run starts with an empty folder, so it downloads both files the
                // manifest lists.
                var first = Run.Launcher(args, env);
                Assert.Equal(0, first.code);
                Assert.Contains("manifest: version 0.6.0, 2 files", first.output);
                Assert.Contains("checked 2, downloaded 2, deleted 0", first.output);
                // The ticket changes on every login, so only the text around it is matched.
                Assert.Contains("play: \"" + Game(dir) + "/EvtaNix.exe\" -BSTicket=", first.output);
                Assert.Contains(" -BSServer=127.0.0.1:7777 -BSApi=" + server.Url, first.output);
                // The install record starts with the version line; the rows after it are the files
                // the launcher installed.
                Assert.Equal("version 0.6.0", File.ReadLines(Path.Combine(Game(dir), "evtanix_install.txt")).First());
                // Changed in place with its size and time kept: only --verify rehashes it.
                string config = Path.Combine(Game(dir), "EvtaNix.exe.config");
                var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);   // whole seconds: every file system keeps them
                File.SetLastWriteTimeUtc(config, time);
                // Only the write time changed, so this run rehashes the file, finds it whole and
                // downloads nothing.
                Assert.Contains("checked 2, downloaded 0, deleted 0", Run.Launcher(args, env).output);
                var bytes = File.ReadAllBytes(config);
                // XOR with 0x20 flips one bit and keeps the size; with the time set back, the
                // size-and-time check still takes the file as unchanged.
                bytes[0] ^= 0x20;
                File.WriteAllBytes(config, bytes);
                File.SetLastWriteTimeUtc(config, time);
                Assert.Contains("checked 2, downloaded 0, deleted 0", Run.Launcher(args, env).output);
                // --verify rehashes every file, so it finds the changed one and downloads it
                // again.
                Assert.Contains("checked 2, downloaded 1, deleted 0", Run.Launcher(args + " --verify", env).output);
                env["BS_TEST_PASSWORD"] = "wrong";
                var refused = Run.Launcher(args, env);
                // A refused login ends with exit code 2 and prints the server's message.
                Assert.Equal(2, refused.code);
                Assert.Contains("login: FAILED Wrong email or password.", refused.output);
            }
        }

        // A server whose game files are in a folder the test controls.
        static (Server server, string files) Files(params (string path, int size)[] list)
        {
            string files = Run.NewDir();
            // A fixed seed gives the same bytes on every run; random bytes keep each file's hash
            // different from the others.
            var rnd = new Random(7);
            foreach (var f in list)
            {
                var bytes = new byte[f.size];
                rnd.NextBytes(bytes);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(files, f.path)));
                File.WriteAllBytes(Path.Combine(files, f.path), bytes);
            }
            // The server lists what is in this folder, so deleting or changing a file here changes
            // the next manifest.
            return (new Server(files), files);
        }

        [Fact]
        public async Task UpdateTrustsSizeAndTimeRehashesOnVerifyRestoresAndDeletesOnlyWhatItInstalled()
        {
            var (server, files) = Files(("a.pak", 40000), ("sub/b.pak", 30000));
            using (server)
            {
                string game = Game(Run.NewDir());
                var up = new Updater(server.Url, game);
                var r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                // Bytes is the sum of the sizes: 40000 + 30000 = 70000.
                Assert.Equal((2, 2, 70000L), (r.Checked, r.Downloaded, r.Bytes));

                // Changed in place, same size and write time: trusted, until VERIFY FILES rehashes.
                string a = Path.Combine(game, "a.pak");
                var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);   // whole seconds: every file system keeps them
                // The new time makes the next update rehash a.pak and record its size and time, so
                // the change below keeps both.
                File.SetLastWriteTimeUtc(a, time);
                await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                var bytes = File.ReadAllBytes(a);
                bytes[0] ^= 0xFF;
                File.WriteAllBytes(a, bytes);
                File.SetLastWriteTimeUtc(a, time);
                r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                // HashedBytes 0 shows that nothing was read: size and time matched the record, so
                // the damage went unseen.
                Assert.Equal((0, 0L), (r.Downloaded, r.HashedBytes));
                Updater.ForceRehash = true;
                r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                Assert.Equal((1, 70000L), (r.Downloaded, r.HashedBytes));
                Assert.Equal(new[] { "a.pak" }, r.Restored);
                Assert.False(Updater.ForceRehash);

                // A listed file the server drops goes; a file it never installed stays.
                File.WriteAllText(Path.Combine(game, "mine.txt"), "not the launcher's");
                // b.pak leaves the manifest, so the update deletes it from the game folder,
                // because the install record lists it.
                File.Delete(Path.Combine(files, "sub", "b.pak"));
                r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                Assert.Equal(1, r.Deleted);
                Assert.False(File.Exists(Path.Combine(game, "sub", "b.pak")));
                Assert.True(File.Exists(Path.Combine(game, "mine.txt")));
                // Two lines are left: the version line and one row, for a.pak, the only file still
                // listed.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(game, "evtanix_install.txt")).Length);

                File.Delete(a);
                // A missing listed file needs no ForceRehash: a plain update restores it.
                r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                Assert.Equal(new[] { "a.pak" }, r.Restored);
            }
        }

        [Fact]
        public async Task AStoppedUpdateKeepsTheRowsOfWhatItDidNotFinish()
        {
            // The large files keep b's download going long enough to stop it; c is small.
            var (server, files) = Files(("a.pak", 200000), ("b.pak", 200000), ("c.pak", 1000));
            using (server)
            {
                string game = Game(Run.NewDir());
                var up = new Updater(server.Url, game);
                await up.Update(await up.GetManifest(10), null, CancellationToken.None);

                // A new version changes a and b and drops c; the update stops as b's download begins.
                foreach (string f in new[] { "a.pak", "b.pak" }) File.AppendAllText(Path.Combine(files, f), "0.7");
                File.Delete(Path.Combine(files, "c.pak"));
                var m = await up.GetManifest(10);
                var stop = new CancellationTokenSource();
                // The progress text counts files, so "... 2" marks the start of b's download; a is
                // already finished then.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => up.Update(m,
                    new SyncProgress(p => { if (p.Text.StartsWith("Downloading game files... 2")) stop.Cancel(); }), stop.Token));

                // Only b is downloaded now, and c is still deleted: the stopped update kept c's
                // row, so c is still known as installed.
                var r = await up.Update(await up.GetManifest(10), null, CancellationToken.None);
                Assert.Equal((1, 1), (r.Downloaded, r.Deleted));
                Assert.False(File.Exists(Path.Combine(game, "c.pak")));
            }
        }

        [Fact]
        public async Task DownloadsAreCheckedAndKeepToPauseTheLimitAndCancel()
        {
            var (server, files) = Files(("a.pak", 300000));
            using (server)
            {
                string game = Game(Run.NewDir());
                var up = new Updater(server.Url, game);
                var m = await up.GetManifest(10);

                // The manifest was read before this change, so the downloaded hash can't match and
                // the update throws.
                File.AppendAllText(Path.Combine(files, "a.pak"), "changed after the manifest");
                var damaged = await Assert.ThrowsAsync<IOException>(() => up.Update(m, null, CancellationToken.None));
                Assert.Equal("a.pak arrived damaged. Try again.", damaged.Message);
                // A damaged download leaves no a.pak and no a.pak.part.
                Assert.Empty(Directory.GetFiles(game, "a.pak*"));

                // A token that is already cancelled stops the update before it downloads anything.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => up.Update(m, null, new CancellationToken(true)));

                m = await up.GetManifest(10);
                // While Paused is set, the download stays open with its .part file and doesn't
                // finish.
                Updater.Paused = true;
                var paused = up.Update(m, null, CancellationToken.None);
                await Task.Delay(1500);
                Assert.False(paused.IsCompleted);
                Assert.True(File.Exists(Path.Combine(game, "a.pak.part")));
                Updater.Paused = false;
                Assert.Equal(1, (await paused).Downloaded);

                File.Delete(Path.Combine(game, "a.pak"));
                // At 150 KB/s, 300000 bytes take about 300000 / 153600 ≈ 1.95 s; the range leaves
                // room for timing.
                Updater.LimitKBps = 150;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                try { await up.Update(m, null, CancellationToken.None); }
                finally { Updater.LimitKBps = 0; }
                Assert.InRange(clock.Elapsed.TotalSeconds, 1.5, 10);

                // With no files on the server, the manifest is empty and Update throws
                // NoGameFilesException.
                foreach (var f in Directory.GetFiles(files)) File.Delete(f);
                await Assert.ThrowsAsync<NoGameFilesException>(async () => await up.Update(await up.GetManifest(10), null, CancellationToken.None));
            }
        }

        [Fact]
        public void QuoteKeepsEachArgumentWholeOnAWindowsCommandLine()
        {
            // An argument with no space or quote stays as it is.
            Assert.Equal("--noinstall", Updater.Quote("--noinstall"));
            // An empty argument becomes "", so it still counts as an argument.
            Assert.Equal("\"\"", Updater.Quote(""));
            // A trailing backslash is doubled so the closing quote isn't escaped: C:\My Games\
            // ends as \\".
            Assert.Equal("\"--gamedir=C:\\My Games\\\\\"", Updater.Quote("--gamedir=C:\\My Games\\"));
            Assert.Equal("\"say \\\"hi\\\"\"", Updater.Quote("say \"hi\""));
            // a\"b becomes "a\\\"b": the backslash before the quote is doubled and the quote
            // escaped.
            Assert.Equal("\"a\\\\\\\"b\"", Updater.Quote("a\\\"b"));
        }

        [Fact]
        public void PreStartRestoresOnlineAndRefusesOfflineWithTheDamagedFiles()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                InstallGame(server, dir);
                File.Delete(Path.Combine(Game(dir), "EvtaNix.exe.config"));
                // Online, the pre-start check downloads the missing file again and exits 0.
                var online = Run.Launcher("--prestart --api=" + server.Url + " --gamedir=" + Game(dir));
                Assert.Equal(0, online.code);
                Assert.Contains("2 files", online.output);
                Assert.Contains("1 restored [EvtaNix.exe.config], deleted 0, offline False", online.output);

                File.Delete(Path.Combine(Game(dir), "EvtaNix.exe.config"));
                // Port 9 on loopback stands for a server that can't be reached: the check can't
                // restore, exits 3 and names the damaged file.
                var offline = Run.Launcher("--prestart --api=http://127.0.0.1:9 --gamedir=" + Game(dir));
                Assert.Equal(3, offline.code);
                Assert.Contains("prestart: DAMAGED offline [EvtaNix.exe.config]", offline.output);
                // One more byte changes the size, so the exe is named as well.
                File.AppendAllText(Path.Combine(Game(dir), "EvtaNix.exe"), "x");
                Assert.Contains("[EvtaNix.exe, EvtaNix.exe.config]", Run.Launcher("--prestart --api=http://127.0.0.1:9 --gamedir=" + Game(dir)).output);
            }
        }

        [Fact]
        public void PlayInstallsTheRuntimeStartsTheGameWithItsArgumentsAndRestoresFirst()
        {
            // No using here: the server is stopped in the middle of the script so PLAY runs
            // offline.
            var server = new Server();
            string dir = Run.NewDir();
            // These settings come out as -windowed -ResX=1280 -ResY=720 on the game's command
            // line.
            File.WriteAllText(Path.Combine(dir, "launcher.cfg"), "launch_mode=windowed\nlaunch_res=1280x720\n");
            Drive(Options(dir, server.Url, Game(dir)), async form =>
            {
                await LogIn(form, "pilot@evtanix.test", "alpha-pass");
                Assert.Equal("PLAY", Text(form, "playBtn"));
                string launched = Path.Combine(Game(dir), "launched.txt");
                Call(form, "OpenNews", server.Url + "/news/14");      // Mono can't open the browser: the status line says so
                await CallAsync(form, "DoPlay");
                Assert.Equal("Ready to play.", Text(form, "progressText"));
                Assert.True(form.Controls.GetChildIndex(Get<Control>(form, "status")) > form.Controls.GetChildIndex(Get<Control>(form, "friendsLine")));
                // The runtime PLAY installed is recorded in launcher.cfg with its version.
                Assert.Contains("runtime=14.40.33810.0", File.ReadAllText(Path.Combine(dir, "launcher.cfg")));
                string line = File.ReadAllLines(launched).Single();
                Assert.Contains("-BSTicket=" + Get<LoginResult>(form, "login").Ticket + " -BSServer=127.0.0.1:7777 -BSApi=" + server.Url
                    + " -windowed -ResX=1280 -ResY=720", line);

                File.Delete(Path.Combine(Game(dir), "EvtaNix.exe.config"));
                // PLAY checks the files first: it restores the deleted config, then starts the
                // game a second time.
                await CallAsync(form, "DoPlay");
                Assert.True(File.Exists(Path.Combine(Game(dir), "EvtaNix.exe.config")));
                Assert.Equal(2, File.ReadAllLines(launched).Length);

                server.Dispose();
                File.Delete(Path.Combine(Game(dir), "EvtaNix.exe.config"));
                // With the server gone the file can't be restored, so PLAY refuses and the start
                // count stays at 2.
                await CallAsync(form, "DoPlay");
                await Task.Delay(500);      // the window handles what is queued for it
                Assert.StartsWith("EvtaNix can't start: 1 game file is damaged or missing (EvtaNix.exe.config)", Text(form, "progressText"));
                Assert.Equal(2, File.ReadAllLines(launched).Length);
            });
        }

        [Fact]
        public void RuntimeCheckExtractsAndInstallsTheBundledRuntime()
        {
            string dir = Run.NewDir();
            // The bundled installer is written to dir/vc.exe and run; no runtime counts as
            // installed, so it is needed.
            var r = Run.Launcher("--runtimecheck --runtimeextract=" + dir + "/vc.exe --runtimeinstall --gamedir=" + Game(dir));
            Assert.Equal(0, r.code);
            Assert.Contains("bundled installer: 14.40.33810.0", r.output);
            Assert.Contains("installed runtime: missing", r.output);
            Assert.Contains("extracted: " + new FileInfo(dir + "/vc.exe").Length + " bytes", r.output);
            Assert.Contains("installed: Microsoft Visual C++ Runtime ready.", r.output);
            var have = Run.Launcher("--runtimecheck --runtimehave=14.50.0.0 --gamedir=" + Game(dir));
            Assert.Contains("needed: False", have.output);
            // With /uninstall the installer exits with 1; the launcher reports that and exits with
            // 3.
            var failing = Run.Launcher("--runtimecheck --runtimeinstall --runtimeinstaller=" + dir + "/vc.exe --runtimeargs=/uninstall --gamedir=" + Game(dir));
            Assert.Equal(3, failing.code);
            Assert.Contains("failed: The runtime installer stopped with error 1.", failing.output);
        }

        [Fact]
        public void MoveGameMovesTheInstalledFilesAndRemembersTheFolder()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                // The launcher copy lives in dir/app, so its launcher.cfg is checked there.
                string exe = Run.Copy(dir + "/app");
                InstallGame(server, dir, exe);
                // notes.txt isn't in the install record, so the move leaves it in the old folder.
                File.WriteAllText(Path.Combine(Game(dir), "notes.txt"), "not the game's");
                var moved = Run.Launcher("--movegame=" + dir + "/moved --gamedir=" + Game(dir), exe: exe);
                Assert.Equal(0, moved.code);
                Assert.Contains("ok: Done: EvtaNix was moved to the new folder.", moved.output);
                Assert.True(File.Exists(dir + "/moved/EvtaNix.exe") && File.Exists(dir + "/moved/evtanix_install.txt"));
                Assert.Equal(new[] { Path.Combine(Game(dir), "notes.txt") }, Directory.GetFiles(Game(dir)));
                // launcher.cfg records the new folder, so later starts find the game there.
                Assert.Contains("gamedir=" + dir + "/moved", File.ReadAllLines(dir + "/app/launcher.cfg"));

                // A fresh launcher copy is used here; --movecopy copies, and afterwards the source
                // folder is gone.
                var copied = Run.Launcher("--movegame=" + dir + "/copied --movecopy --gamedir=" + dir + "/moved");
                Assert.Contains("last progress: Copying the game to " + dir + "/copied...", copied.output);
                Assert.False(Directory.Exists(dir + "/moved"));
                // Moving the game to the folder it is already in is refused.
                Assert.Contains("refused: That is already the game folder.", Run.Launcher("--movegame=" + dir + "/copied --gamedir=" + dir + "/copied").output);
            }
        }

        [Fact]
        public void TheLauncherReplacesItselfWithTheOneTheServerOffersAndRestarts()
        {
            string dir = Run.NewDir();
            string exe = Run.Copy(dir + "/app");
            File.Copy(exe, dir + "/offered.exe");
            // The bytes at the end make the hash differ, and the file still runs as the same
            // program.
            File.AppendAllText(dir + "/offered.exe", "another build");     // still the same program, another file
            using (var server = new Server(launcher: dir + "/offered.exe"))
            {
                try
                {
                    // The launcher finds a different build on the server, replaces its own exe and
                    // starts the new one; the finally block stops that copy through its --updated=
                    // argument.
                    var r = Run.Launcher("--noinstall --api=" + server.Url + " --gamedir=" + Game(dir), exe: exe);
                    Assert.Equal(0, r.code);
                    // The replaced exe now has exactly the offered file's bytes.
                    Assert.Equal(Updater.HashFile(dir + "/offered.exe", null, CancellationToken.None), Updater.HashFile(exe, null, CancellationToken.None));
                    // The restarted copy removes the .old file; the loop waits up to 10 s for
                    // that.
                    for (int i = 0; i < 100 && File.Exists(dir + "/app/EvtaNixLauncher.old"); i++) Thread.Sleep(100);
                    Assert.False(File.Exists(dir + "/app/EvtaNixLauncher.old"));      // the new copy cleaned up
                    Assert.Contains("/api/launcher/download", server.Log);
                }
                finally { System.Diagnostics.Process.Start("pkill", "-f -- \"--updated=" + exe + "\"").WaitForExit(); }
            }
        }

        [Fact]
        public void SettingsMovesTheGameWithProgress()
        {
            using (var server = new Server())
            {
                string dir = Run.NewDir();
                string exe = Run.Copy(dir + "/app");
                InstallGame(server, dir, exe);
                // The settings window moves the game through its own move, with progress, and
                // saves a screenshot.
                var r = Run.Launcher("--screenshot=" + dir + "/s.png --settings --settingsmove=" + dir + "/there --api=" + server.Url + " --gamedir=" + Game(dir), exe: exe);
                Assert.Equal(0, r.code);
                Assert.True(File.Exists(dir + "/there/EvtaNix.exe"));
                // After the move the old game folder is gone, and launcher.cfg names the new one.
                Assert.False(Directory.Exists(Game(dir)));
                Assert.Contains("gamedir=" + dir + "/there", File.ReadAllText(dir + "/app/launcher.cfg"));
                Assert.True(File.Exists(dir + "/s.png"));
            }
        }
    }
}
