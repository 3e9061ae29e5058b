/*
 * Install, uninstall and signature checks are exercised by running the launcher executable as its
 * own process with HOME set to a fresh folder, so Downloads, the per-user programs folder and
 * Mono's registry file all sit inside the test's directory. Install.Reason and GameFolder.Remove
 * are also called directly, with Install.TestDir and XDG_DOWNLOAD_DIR set and cleared around them.
 * Some tests need outside tools on the path: pgrep, pkill, openssl, osslsigncode and certmgr, and
 * the built game executable under stubs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>Install, uninstall and --sigcheck: the jobs that touch Windows itself, here its stand-ins.</summary>
    public class InstallTests
    {
        // A user of their own: HOME holds Downloads, the local programs folder and Mono's registry.
        static Dictionary<string, string> User(string home) => new Dictionary<string, string> { { "HOME", home } };

        /// <summary>
        /// The per-user programs folder under HOME where the launcher copies itself, and which
        /// uninstall must remove.
        /// </summary>
        static string Programs(string home) => Path.Combine(home, ".local", "share", "Programs", "EvtaNix");

        // The Apps & features entry, where Mono keeps the registry.
        static string Entry(string home) => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/evtanixlauncher/values.xml");

        /// <summary>
        /// Waits for the tool to end but ignores its exit code; a failed step only shows in later
        /// asserts.
        /// </summary>
        static void Shell(string command, string args) => Process.Start(new ProcessStartInfo(command, args) { UseShellExecute = false }).WaitForExit();

        [Fact]
        public void StartedFromDownloadsItInstallsItselfAndStartsTheInstalledCopy()
        {
            string home = Run.NewDir();
            string exe = Run.Copy(Path.Combine(home, "Downloads"));
            // A config beside the downloaded exe, with an old gamedir that the --gamedir argument
            // must replace in the installed copy.
            File.WriteAllText(Path.Combine(home, "Downloads", "launcher.cfg"), "api=http://127.0.0.1:9\ngamedir=/old/game\nemail=pilot@evtanix.test\n");
            try
            {
                var r = Run.Launcher("--installreason --noshell --gamedir=" + home + "/game", User(home), exe);
                Assert.Equal(0, r.code);
                Assert.Contains("install: it was started from Downloads", r.output);
                Assert.True(File.Exists(Path.Combine(Programs(home), "EvtaNixLauncher.exe")));
                Assert.Equal(new[] { "api=http://127.0.0.1:9", "email=pilot@evtanix.test", "gamedir=" + home + "/game" },
                    File.ReadAllLines(Path.Combine(Programs(home), "launcher.cfg")));
                Assert.False(File.Exists(Entry(home)));         // --noshell: no Apps & features entry
                // The installed copy runs as a separate process with --installed=<downloaded exe>
                // on its command line; after a second pgrep must find it, and finally kills it so
                // it does not outlive the test.
                System.Threading.Thread.Sleep(1000);
                var ps = Process.Start(new ProcessStartInfo("pgrep", "-f -- \"--installed=" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.NotEmpty(ps.StandardOutput.ReadToEnd().Trim());
            }
            finally { Shell("pkill", "-f -- \"--installed=" + exe + "\""); }
        }

        [Fact]
        public void TheInstalledCopyDoesNotInstallAgainAndUninstallRemovesItsEntryItsFilesAndOnlyTheListedGameFiles()
        {
            string home = Run.NewDir();
            string exe = Path.Combine(Programs(home), "EvtaNixLauncher.exe");    // what Install copies
            Directory.CreateDirectory(Programs(home));
            File.Copy(Run.LauncherExe, exe);
            string game = Path.Combine(home, "game");
            var r = Run.Launcher("--screenshot=" + home + "/s.png --api=http://127.0.0.1:9 --gamedir=" + game, User(home), exe);
            // The launcher's output is the assert message, so a failure shows what it printed.
            Assert.True(r.code == 0, r.output);
            string entry = Entry(home);
            Assert.Contains("EvtaNix Launcher", File.ReadAllText(entry));      // written by the installed copy's start

            Directory.CreateDirectory(Path.Combine(game, "Content"));
            File.WriteAllText(Path.Combine(game, "Content", "a.pak"), "a");
            File.WriteAllText(Path.Combine(game, "mine.txt"), "not the game's");
            // The state file lists only a.pak, with its real hash from Updater.HashFile; mine.txt
            // is not listed.
            File.WriteAllLines(Path.Combine(game, "evtanix_install.txt"), new[] { "version 0.6.0",
                Updater.HashFile(Path.Combine(game, "Content", "a.pak"), null, default) + " 1 0 Content/a.pak" });
            r = Run.Launcher("--uninstall --yes --removegame --gamedir=" + game, User(home), exe);
            Assert.True(r.code == 0, r.output);
            // The 2 are a.pak and the state file; the emptied Content folder goes too, mine.txt
            // stays.
            Assert.Contains("uninstalled: launcher folder " + Programs(home) + ", game files removed 2", r.output);
            Assert.False(File.Exists(entry));
            Assert.Equal(new[] { Path.Combine(game, "mine.txt") }, Directory.GetFileSystemEntries(game));
            // Polls up to 10 seconds, 100 steps of 100 ms, because the folder is deleted after the
            // launcher has exited.
            for (int i = 0; i < 100 && Directory.Exists(Programs(home)); i++) System.Threading.Thread.Sleep(100);
            Assert.False(Directory.Exists(Programs(home)));      // cmd.exe waited, then deleted the launcher's files and folder
        }

        [Fact]
        public void InstallReasonNamesDownloadsTheDesktopAndTemporaryFoldersOnly()
        {
            // An ordinary folder: not temporary (the checkout itself may be), not Downloads, not the desktop.
            string downloads = Run.NewDir(), here = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evtanix-reason-test");
            // Downloads is read from XDG_DOWNLOAD_DIR here, so it points at a fresh folder and is
            // cleared in finally.
            Environment.SetEnvironmentVariable("XDG_DOWNLOAD_DIR", downloads);
            string Reason(string folder)
            {
                Directory.CreateDirectory(folder);
                var o = Window.Options(folder, "http://127.0.0.1:9", folder + "/game");
                o.Folder = folder;
                return Install.Reason(o);
            }
            try
            {
                // TestDir is static and marks where the launcher counts as installed; under here
                // none of the folders tried below is it, and finally sets it back to null.
                Install.TestDir = Path.Combine(here, "installed");
                Assert.Equal("it was started from Downloads", Reason(downloads));
                Assert.Equal("it was started from Downloads", Reason(Path.Combine(downloads, "sub")));
                Assert.Equal("it was started from the desktop", Reason(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
                Assert.Equal("it was started from a temporary folder", Reason(Run.NewDir()));
                // A folder under local application data is none of Downloads, the desktop or a
                // temporary folder, so no reason is given.
                Assert.Null(Reason(here));
                Install.TestDir = Path.GetDirectoryName(Options.ExePath);        // the installed copy never installs again
                Assert.Null(Reason(downloads));
            }
            finally
            {
                Install.TestDir = null;
                Environment.SetEnvironmentVariable("XDG_DOWNLOAD_DIR", null);
            }
        }

        [Fact]
        public void RemoveDeletesTheListedFilesAndPartialDownloadsOnly()
        {
            string game = Run.NewDir();
            Assert.Equal(0, GameFolder.Remove(game));           // not installed: nothing goes
            Directory.CreateDirectory(Path.Combine(game, "Content"));
            Directory.CreateDirectory(Path.Combine(game, "Saves"));
            foreach (string f in new[] { "Content/a.pak", "Content/b.pak.part", "Saves/slot1.sav", "EvtaNix.exe" })
                File.WriteAllText(Path.Combine(game, f), f);
            string hash = new string('0', 64);
            File.WriteAllLines(Path.Combine(game, "evtanix_install.txt"), new[] { "version 1",
                hash + " 1 0 Content/a.pak", hash + " 1 0 EvtaNix.exe", hash + " 1 0 ../outside.txt", hash + " 1 0 gone.pak" });
            // The path leading out of the game folder and the missing gone.pak add nothing to the
            // count.
            Assert.Equal(4, GameFolder.Remove(game));            // two listed files, the .part and the state file
            // Content, once emptied, is removed; Saves with its unlisted file stays.
            Assert.Equal(new[] { Path.Combine(game, "Saves") }, Directory.GetFileSystemEntries(game));
            Assert.True(File.Exists(Path.Combine(game, "Saves", "slot1.sav")));
        }

        [Fact]
        public void SigCheckNamesTheSignerOnlyForAnIntactSignatureFromATrustedCertificate()
        {
            string dir = Run.NewDir(), home = Run.NewDir();
            // A self-signed certificate made fresh on each run, then converted to DER for certmgr.
            Shell("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + dir + "/key.pem -out " + dir + "/cert.pem -days 30 -subj \"/CN=EvtaNix Test Signer\"");
            Shell("openssl", "x509 -in " + dir + "/cert.pem -outform der -out " + dir + "/cert.cer");
            string unsigned = Path.Combine(Run.Repo, "stubs", "game", "bin", "Debug", "net48", "EvtaNix.exe");
            // Signs the built game executable into signed.exe; the tampered copy then has one byte
            // changed at offset 1000, so its content no longer matches the signature.
            Shell("osslsigncode", "sign -certs " + dir + "/cert.pem -key " + dir + "/key.pem -in " + unsigned + " -out " + dir + "/signed.exe");
            File.Copy(dir + "/signed.exe", dir + "/tampered.exe");
            using (var f = File.OpenWrite(dir + "/tampered.exe")) { f.Position = 1000; f.WriteByte(0x5A); }

            var r = Run.Launcher("--sigcheck=" + unsigned, User(home));
            // Exit code 6 means no valid signer; 0 means one was found.
            Assert.Equal(6, r.code);
            Assert.Contains("signature present: False", r.output);
            r = Run.Launcher("--sigcheck=" + dir + "/signed.exe", User(home));
            Assert.Equal(6, r.code);
            Assert.Contains("signature present: True\nvalid signer: (none)", r.output);     // not trusted yet

            // Adds the certificate to the Trust store under the same HOME the next launcher runs
            // get, which makes the signature trusted.
            var add = new ProcessStartInfo("certmgr", "-add -c Trust " + dir + "/cert.cer") { UseShellExecute = false, RedirectStandardOutput = true };
            add.EnvironmentVariables["HOME"] = home;
            Process.Start(add).WaitForExit();
            r = Run.Launcher("--sigcheck=" + dir + "/signed.exe", User(home));
            Assert.Equal(0, r.code);
            Assert.Contains("valid signer: CN=EvtaNix Test Signer", r.output);
            // Even with the certificate trusted, the changed byte leaves no valid signer.
            Assert.Contains("valid signer: (none)", Run.Launcher("--sigcheck=" + dir + "/tampered.exe", User(home)).output);
        }
    }
}
