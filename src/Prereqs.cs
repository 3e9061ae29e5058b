using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// The Microsoft Visual C++ Runtime the game binary is linked against.
    ///
    /// The installer ships inside the launcher as an embedded resource.
    /// Detection is read-only and never touches the game's own folders.
    /// </summary>
    internal static class Prereqs
    {
        private static readonly string[] Dlls = { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };
        private const string InstallerResource = "VC_redist.x64.exe";
        private const string VersionResource = "VC_redist.x64.version";

        /// <summary>Test-only overrides.</summary>
        public static string TestHave;
        public static string TestInstaller;
        public static string TestArgs;

        /// <summary>The version embedded next to the installer; null if this build ships none.</summary>
        public static Version Bundled()
        {
            try
            {
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(VersionResource))
                {
                    // Without this resource Needed always returns false, so the build offers no
                    // runtime install.
                    if (st == null) return null;
                    using (StreamReader r = new StreamReader(st))
                    {
                        Version v;
                        return Version.TryParse(r.ReadToEnd().Trim(), out v) ? v : null;
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The installed runtime version, or null if any of the three DLLs is absent.
        /// The game is 64-bit, so the 64-bit System32 is the only folder that matters.
        /// </summary>
        public static Version Installed()
        {
            if (TestHave != null)
            {
                Version t;
                return Version.TryParse(TestHave, out t) ? t : null;
            }
            // A 32-bit process on 64-bit Windows is redirected from System32 to the 32-bit folder;
            // Sysnative reaches the real 64-bit one.
            string sys = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem ? "System32" : "Sysnative");
            Version lowest = null;
            foreach (string dll in Dlls)
            {
                try
                {
                    string p = Path.Combine(sys, dll);
                    // One missing or unreadable DLL counts as no runtime at all.
                    if (!File.Exists(p)) return null;
                    FileVersionInfo vi = FileVersionInfo.GetVersionInfo(p);
                    Version v = new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
                    // The oldest of the three DLLs stands for the installed version.
                    if (lowest == null || v < lowest) lowest = v;
                }
                catch (Exception) { return null; }
            }
            return lowest;
        }

        /// <summary>
        /// True when the runtime is missing, or when the bundled runtime is newer than
        /// what is installed AND that same installer has not already been run.
        /// The second clause stops an installer that cannot install from prompting forever.
        /// </summary>
        public static bool Needed(Options o)
        {
            Version bundled = Bundled();
            if (bundled == null) return false;
            Version have = Installed();
            if (have == null) return true;
            // RuntimeDone is compared as the text of the bundled version.
            return have < bundled && o.RuntimeDone != bundled.ToString();
        }

        /// <summary>Copies the embedded installer to disk. Synchronous; callers go through Install.</summary>
        public static void Extract(string path)
        {
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(InstallerResource))
            {
                if (src == null) throw new FileNotFoundException("This launcher doesn't contain the runtime installer.");
                // Create overwrites a file already at the path.
                using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
            }
        }

        public static async Task<(bool ok, string text)> Install(Options o)
        {
            Version want = Bundled();
            string dir = null;
            string exe = TestInstaller;
            FileStream hold = null;
            int code;
            try
            {
                if (exe == null)
                {
                    // A fresh folder per run, so a leftover or locked copy from an earlier run
                    // never clashes.
                    dir = Path.Combine(Path.GetTempPath(), "EvtaNix-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    exe = Path.Combine(dir, InstallerResource);
                    // Extraction runs off the calling thread.
                    await Task.Run(() => Extract(exe));
                    // Keep a read-shared handle open so the installer can still read itself.
                    hold = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                // UseShellExecute is required for the runas verb; a test installer skips elevation
                // and runs hidden.
                ProcessStartInfo psi = new ProcessStartInfo(exe, TestArgs ?? "/install /passive /norestart") { UseShellExecute = true };
                if (TestInstaller == null) psi.Verb = "runas";
                else psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                if (p == null) return (false, "The runtime installer didn't start. Press PLAY to try again.");
                // Waits on a worker thread and disposes the process once its exit code is read.
                code = await Task.Run(delegate { using (p) { p.WaitForExit(); return p.ExitCode; } });
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // The code this filter catches is mapped to the permission message.
                return (false, "Windows didn't get permission to install it. Press PLAY and choose Yes.");
            }
            catch (Exception e)
            {
                return (false, "Couldn't run the runtime installer: " + e.Message);
            }
            finally
            {
                // The handle has to go before the directory or the cleanup below fails.
                if (hold != null) hold.Dispose();
                if (dir != null) { try { Directory.Delete(dir, true); } catch (Exception) { /* a locked temp file is harmless */ } }
            }
            switch (code)
            {
                // Codes treated as success; 3010 and 1641 also get the restart hint. The version
                // is recorded only here, so a failed or cancelled run asks again.
                case 0: case 1638: case 1641: case 3010:
                    if (want != null) o.SaveRuntime(want.ToString());
                    return (true, code == 3010 || code == 1641
                        ? "Microsoft Visual C++ Runtime installed. If EvtaNix doesn't start, restart Windows."
                        : "Microsoft Visual C++ Runtime ready.");
                case 1223: case 1602:
                    return (false, "The runtime installer was cancelled. Press PLAY to try again.");
                case 1618:
                    return (false, "Another installation is running. Wait for it to finish, then press PLAY again.");
                default:
                    return (false, string.Format("The runtime installer stopped with error {0}. Press PLAY to try again.", code));
            }
        }
    }
}
