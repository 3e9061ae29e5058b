using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace EvtaNix.Launcher
{
    /// <summary>One step of an update, for the progress line and bar.</summary>
    internal sealed class UpdateProgress
    {
        public string Text = "";
        public double Fraction = -1;     // 0..1, or -1 when unknown
    }

    /// <summary>What the server says the game folder must hold.</summary>
    internal sealed class Manifest
    {
        public string Version = "", Exe = "EvtaNix.exe", LauncherVersion = "", LauncherHash = "";
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    internal sealed class ManifestFile
    {
        public string Path = "", Sha256 = "";
        public long Size;
    }

    /// <summary>What one pass over the game files did.</summary>
    internal sealed class UpdateResult
    {
        public int Checked, Downloaded, Deleted;
        public long Bytes, HashedBytes;
        public List<string> Restored = new List<string>();
    }

    /// <summary>Game files are missing or changed and the server can't be reached to restore them.</summary>
    internal sealed class DamagedFilesException : Exception
    {
        public readonly List<string> Files;
        public DamagedFilesException(List<string> files)
            : base(files.Count + (files.Count == 1 ? " game file is" : " game files are") + " damaged or missing")
        { Files = files; }
    }

    /// <summary>The server lists no game files, so there is nothing to install.</summary>
    internal sealed class NoGameFilesException : Exception
    {
        public NoGameFilesException() : base("The EvtaNix servers list no game files right now.") { }
    }

    /// <summary>Keeps the game folder as the server's manifest says, and the launcher itself up to date.</summary>
    internal sealed class Updater
    {
        public static bool ForceRehash, Paused;
        public static long LimitKBps;

        private readonly string api, gameDir;

        public Updater(string api, string gameDir) { this.api = api; this.gameDir = gameDir; }

        public static Version OwnVersion { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        /// <summary>The game version in the state file's first line, "" when none is installed.</summary>
        public static string InstalledVersion(string gameDir)
        {
            try
            {
                using (var r = new StreamReader(Path.Combine(gameDir, GameFolder.StateFile)))
                {
                    string first = r.ReadLine() ?? "";
                    return first.StartsWith("version ") ? first.Substring(8).Trim() : "";
                }
            }
            catch (Exception) { return ""; }
        }

        public static string Gb(long bytes)
        {
            return (bytes / 1073741824.0).ToString(bytes < 10L << 30 ? "0.00" : "0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>Removes the copy a self-update or an install moved aside.</summary>
        public static void CleanOldLauncher()
        {
            try
            {
                string old = Path.Combine(Path.GetDirectoryName(Options.ExePath), "EvtaNixLauncher.old");
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception) { }   // still running: the next start removes it
        }

        public Task<Manifest> GetManifest(int timeoutSeconds) { throw new NotImplementedException(); }

        public Task<UpdateResult> Update(Manifest m, IProgress<UpdateProgress> progress, CancellationToken ct,
            bool checkOnly = false, bool trustHashes = false) { throw new NotImplementedException(); }

        public Task<(Manifest, UpdateResult, bool, double)> CheckBeforeStart(Manifest known,
            IProgress<UpdateProgress> progress, CancellationToken ct) { throw new NotImplementedException(); }

        public Task<bool> SelfUpdate(Manifest m, IProgress<UpdateProgress> progress) { throw new NotImplementedException(); }

        public static string UpdateReason(Manifest m, string ownHash) { throw new NotImplementedException(); }

        public static string HashFile(string path, IProgress<UpdateProgress> progress, CancellationToken ct) { throw new NotImplementedException(); }

        public static string Quote(string arg) { throw new NotImplementedException(); }
    }
}
