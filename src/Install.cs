using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// Installs the launcher once: a copy in the user's local programs folder (AppData, no elevation), a Start menu entry and an
    /// Apps &amp; features entry. Started from Downloads, the desktop or a temporary folder, it copies itself and starts the copy,
    /// so the familiar "open installer from Downloads" flow still ends with the launcher installed.
    /// </summary>
    static class Install
    {
        public const string ExeName = "EvtaNixLauncher.exe";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvtaNixLauncher";
        const string ShortcutName = "EvtaNix.lnk";

        /// <summary>Overrides the folder of the installed copy (normally %LocalAppData%\Programs\EvtaNix).  Set before any other call.</summary>
        public static string TestDir;

        /// <summary>
        /// Skips shortcuts and the Apps &amp; features entry.
        /// </summary>
        public static bool NoShell;

        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        public static string Dir
        {
            get { return TestDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvtaNix"); }
        }

        static string InstalledExe { get { return Path.Combine(Dir, ExeName); } }

        /// <summary>True if the running copy is the one installed in <see cref="Dir"/>.</summary>
        public static bool IsInstalledCopy { get { return GameFolder.Same(Path.GetDirectoryName(Options.ExePath), Dir); } }

        static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName); } }
        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName); } }

        /// <summary>Why launching from here should first relaunch an installed copy, or null if we run from our own folder.
        /// We never relaunch from the installed copy itself, so this can't loop.</summary>
        public static string Reason(Options o)
        {
            if (IsInstalledCopy) return null;
            var dir = o.Folder;
            if (!GameFolder.CanWrite(dir)) return "the launcher can't write to its folder";
            var downloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");      // FOLDERID_Downloads
            var downloads = KnownFolder(downloadsId);
            // Downloads comes from the shell, since Environment.SpecialFolder has no entry for it.
            // A null result skips this check.
            if (downloads != null && (GameFolder.Same(dir, downloads) || GameFolder.Inside(dir, downloads))) return "it was started from Downloads";
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // GetFolderPath returns an empty string when the folder is unavailable. Only the
            // desktop itself counts, not its subfolders.
            if (desktop.Length > 0 && GameFolder.Same(dir, desktop)) return "it was started from the desktop";
            var temp = Path.GetTempPath();
            if (GameFolder.Same(dir, temp) || GameFolder.Inside(dir, temp)) return "it was started from a temporary folder";
            return null;
        }

        /// <summary>Copies this program into the local programs folder, registers it, and starts that copy. True on success.</summary>
        public static bool Run(Options o, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(Dir);
                // A version that can't be read counts as no copy, so the running exe is written.
                var have = File.Exists(InstalledExe) ? FileVer(InstalledExe) : null;
                var ours = Updater.OwnVersion;
                if (have == null || have <= ours) PutExe(Options.ExePath, InstalledExe);      // never replace a newer installed copy
                CarrySettings(o);
                if (!NoShell)
                {
                    Shortcut(StartMenuLink, InstalledExe);
                    if (!File.Exists(DesktopLink)) Shortcut(DesktopLink, InstalledExe);       // keeps a desktop shortcut that is already there
                    Register();
                }
                // Drops any earlier --installed= and puts one first naming this exe, so the copy
                // learns where it was started from. Every argument is quoted again.
                var args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith("--installed=")).Select(a => Updater.Quote(a)).Prepend(Updater.Quote("--installed=" + Options.ExePath));
                Process.Start(new ProcessStartInfo(InstalledExe, string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = Dir });
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Keeps major, minor and build only; the fourth part is ignored.
        /// </summary>
        static Version FileVer(string exe) { try { var v = FileVersionInfo.GetVersionInfo(exe); return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart); } catch (Exception) { return null; } }

        /// <summary>Writes the running launcher as <paramref name="to"/> through a staged copy; the file it replaces is moved aside
        /// as .old.</summary>
        static void PutExe(string from, string to)
        {
            // A full staged copy is written first, so a failed copy leaves the installed exe
            // intact.
            var staged = to + ".new";
            using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (var dst = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst, 1 << 20);
            if (File.Exists(to))
            {
                // Gives "EvtaNixLauncher.old", one of the names the uninstall command deletes.
                var aside = Path.Combine(Path.GetDirectoryName(to), Path.GetFileNameWithoutExtension(to) + ".old");
                if (File.Exists(aside)) File.Delete(aside);
                // The old exe is moved aside, not deleted: Windows lets a running exe be renamed
                // but not deleted, and the installed copy may be running.
                File.Move(to, aside);
            }
            File.Move(staged, to);
        }

        /// <summary>Copies the launcher settings and the remembered game folder first, so nothing looks new.</summary>
        static void CarrySettings(Options o)
        {
            var cfg = Path.Combine(Dir, "launcher.cfg");
            if (File.Exists(cfg)) return;                                   // the installed copy has its own
            var from = Path.Combine(o.Folder, "launcher.cfg");
            var lines = File.Exists(from) ? File.ReadAllLines(from) : new string[0];
            var keep = new System.Collections.Generic.List<string>(lines);
            keep.RemoveAll(l => l.TrimStart().StartsWith("gamedir=", StringComparison.OrdinalIgnoreCase));   // a wrong remembered folder must not travel
            // The default folder is left out, so the installed copy falls back to it.
            if (!GameFolder.Same(o.GameDir, Options.DefaultGameDir)) keep.Add("gamedir=" + Path.GetFullPath(o.GameDir));
            // No file is written when there is nothing to carry.
            if (keep.Count > 0) File.WriteAllLines(cfg, keep);
        }

        /// <summary>Writes the Apps &amp; features entry, once the installed copy exists.</summary>
        public static void Register()
        {
            // Does nothing until the installed exe exists.
            if (NoShell || !IsInstalledCopyOrTarget()) return;
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                if (key == null) return;
                key.SetValue("DisplayName", "EvtaNix Launcher");
                // Three parts, the same form Refresh compares against.
                key.SetValue("DisplayVersion", Updater.OwnVersion.ToString(3));
                key.SetValue("Publisher", "Example Game Studio");
                key.SetValue("DisplayIcon", InstalledExe);
                key.SetValue("InstallLocation", Dir);
                key.SetValue("URLInfoAbout", "https://www.game-site.example");
                key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in KiB and counts the exe only: 2,500,000 bytes gives 2441. A
                // failure leaves the value out.
                try { key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord); }
                catch (Exception) { }
            }
        }

        static bool IsInstalledCopyOrTarget() { return File.Exists(InstalledExe); }

        /// <summary>Rewrites the uninstall entry of the installed copy when it names another version, and restores a missing
        /// Start menu shortcut.</summary>
        public static void Refresh()
        {
            if (!IsInstalledCopy || NoShell) return;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    if (key != null && key.GetValue("DisplayVersion") is string have && have == Updater.OwnVersion.ToString(3)) return;
                Register();
                if (!File.Exists(StartMenuLink)) Shortcut(StartMenuLink, InstalledExe);
            }
            catch (Exception) { }
        }

        /// <summary>Removes the launcher (and, if <paramref name="removeGame"/> is true or the user asks for it, the game files in its folder).</summary>
        public static int Uninstall(Options o, bool yes, bool removeGame)
        {
            // Exit code 4 means the game is running; 5 below means the user declined. With yes
            // set, no dialog is shown.
            if (GameFolder.GameRunning()) { if (!yes) System.Windows.Forms.MessageBox.Show("Close EvtaNix first, then uninstall the launcher.", "EvtaNix Launcher", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); return 4; }
            if (!yes && System.Windows.Forms.MessageBox.Show("Remove the EvtaNix Launcher from this PC?", "EvtaNix Launcher", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return 5;
            bool installed = GameFolder.IsInstalled(o.GameDir);
            // The default button is No. In silent mode the caller's removeGame stands.
            if (installed && !yes)
                removeGame = System.Windows.Forms.MessageBox.Show("Also delete the game files in " + o.GameDir + " (" + Updater.Gb(GameFolder.InstalledBytes(o.GameDir)) + ")?\n\nChoose No to keep them: the launcher finds them again when you install it later.", "EvtaNix Launcher", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes;
            int files = installed && removeGame ? GameFolder.Remove(o.GameDir) : 0;
            foreach (var link in new[] { StartMenuLink, DesktopLink })
                try { if (File.Exists(link) && PointsInto(link, Dir)) File.Delete(link); } catch (Exception) { }
            // false: a missing key is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            var dir = Path.GetDirectoryName(Options.ExePath);
            if (GameFolder.Same(dir, Dir))
            {
                // A running program can't delete itself: a hidden cmd waits a moment, then deletes the launcher's files and
                // its folder if that is empty.
                var run = string.Join(" & ", new[] { ExeName, "launcher.cfg", "EvtaNixLauncher.old", "EvtaNixLauncher.exe.new" }.Select(f => "del /f /q \"" + Path.Combine(dir, f) + "\" 2>nul"));
                // The ping waits about two seconds so this process can exit first. rmdir without
                // /s only removes an empty folder. The working folder is the parent, because a
                // process's current folder can't be removed.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & " + run + " & rmdir \"" + dir + "\" 2>nul") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(dir) ?? Path.GetTempPath() });
            }
            if (!yes) System.Windows.Forms.MessageBox.Show("The EvtaNix Launcher was removed." + (files > 0 ? " The game files were deleted too." : installed ? " The game files are still in " + o.GameDir + "." : ""), "EvtaNix Launcher", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            Console.WriteLine("uninstalled: launcher folder " + dir + ", game files removed " + files);
            return 0;
        }

        /// <summary>Writes a .lnk with WScript.Shell, nothing else needed from the system.</summary>
        static void Shortcut(string link, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // Late-bound COM, so no interop assembly is needed.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var sh = Activator.CreateInstance(t);
            try
            {
                var lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { link });
                var lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(target) });
                // ",0" selects the first icon in the exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "EvtaNix Launcher" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                Marshal.FinalReleaseComObject(lnk);
            }
            finally { Marshal.FinalReleaseComObject(sh); }
        }

        /// <summary>True if the shortcut points into the launcher folder (so uninstall only removes our own shortcuts).</summary>
        static bool PointsInto(string link, string dir)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var sh = Activator.CreateInstance(t);
            try
            {
                var lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { link });
                // A shortcut with no target gives "", which is never inside the folder.
                var target = lnk.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, lnk, null) as string ?? "";
                Marshal.FinalReleaseComObject(lnk);
                return GameFolder.Inside(target, dir);
            }
            finally { Marshal.FinalReleaseComObject(sh); }
        }

        static string KnownFolder(Guid id)
        {
            IntPtr p;
            // A non-zero HRESULT means no path; Reason then skips the Downloads check.
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) != 0) return null;
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.FreeCoTaskMem(p); }
        }
    }
}
