using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EvtaNix.Launcher
{
    /// <summary>One step of an update, for the progress line and bar.</summary>
    internal sealed class UpdateProgress
    {
        /// <summary>
        /// Empty until the first report sets it.
        /// </summary>
        public string Text = "";
        public double Fraction = -1;     // 0..1, or -1 when unknown
    }

    /// <summary>What the server says the game folder must hold.</summary>
    internal sealed class Manifest
    {
        /// <summary>
        /// Exe keeps this default when the manifest names none. LauncherHash is lowercased on read
        /// so it compares directly with HashFile's lowercase hex.
        /// </summary>
        public string Version = "", Exe = "EvtaNix.exe", LauncherVersion = "", LauncherHash = "";
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    internal sealed class ManifestFile
    {
        /// <summary>
        /// Path is relative to the game folder with '/' separators; Sha256 is lowercase hex, the
        /// same form HashFile returns.
        /// </summary>
        public string Path = "", Sha256 = "";
        public long Size;
    }

    /// <summary>What one pass over the game files did.</summary>
    internal sealed class UpdateResult
    {
        /// <summary>
        /// Bytes counts what was downloaded; HashedBytes counts only files that had to be hashed
        /// because the state file's size and time could not be trusted.
        /// </summary>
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
        /// <summary>
        /// Static, so every Updater shares them. Download reads Paused and LimitKBps on every
        /// chunk, so a change takes effect during a running download.
        /// </summary>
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
                    // "version " is 8 characters, so "version 1.14.1" gives "1.14.1". A missing or
                    // unreadable file gives "" as well.
                    return first.StartsWith("version ") ? first.Substring(8).Trim() : "";
                }
            }
            catch (Exception) { return ""; }
        }

        public static string Gb(long bytes)
        {
            // 10L << 30 is 10 GiB. Below it the value shows two decimals, so 1610612736 bytes
            // gives "1.50 GB"; at or above it one decimal, so 21474836480 gives "20.0 GB". The
            // invariant culture keeps the decimal point a '.'.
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

        /// <summary>
        /// One client for every request. Its own timeout is off because a large game file can take
        /// longer than the 100 second default; each call limits itself through its token instead.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        /// <summary>What the server says the game folder must hold, and which launcher it offers.</summary>
        public async Task<Manifest> GetManifest(int timeoutSeconds)
        {
            // GetAsync without a completion option buffers the whole body, so this timeout covers
            // reading the body too.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                var r = await Http.GetAsync(api + "/api/launcher/manifest", cts.Token).ConfigureAwait(false);
                r.EnsureSuccessStatusCode();
                // The top level must be a JSON object, or the cast throws.
                var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Gives "" for a missing key or a null value, never null.
                string S(Dictionary<string, object> o, string k) => o.TryGetValue(k, out object v) && v != null ? Convert.ToString(v) : "";
                var m = new Manifest { Version = S(d, "version"), LauncherVersion = S(d, "launcherVersion"), LauncherHash = S(d, "launcherHash").ToLowerInvariant() };
                if (S(d, "exe").Length > 0) m.Exe = S(d, "exe");
                // JavaScriptSerializer returns arrays as object[] and objects as dictionaries.
                // Entries that aren't objects are skipped. A missing "files" leaves the list
                // empty, which Update refuses. An entry without "size" throws, and the whole
                // manifest fails.
                if (d.TryGetValue("files", out object fs) && fs is object[] arr)
                    foreach (var f in arr.OfType<Dictionary<string, object>>())
                        m.Files.Add(new ManifestFile { Path = S(f, "path"), Size = Convert.ToInt64(f["size"]), Sha256 = S(f, "sha256").ToLowerInvariant() });
                return m;
            }
        }

        // A row of the state file: what was installed, and the size and write time that let the next check trust it.
        private sealed class Installed { public string Hash; public long Size, Ticks; }

        /// <summary>
        /// Example: "Content/Paks/a.pak" becomes gameDir\Content\Paks\a.pak.
        /// </summary>
        private string Full(string rel) { return Path.Combine(gameDir, rel.Replace('/', '\\')); }

        /// <summary>
        /// Rows are "hash size ticks path". The first line, "version ...", fails the 64-character
        /// check and is skipped, as is any malformed row. Splitting into at most 4 fields lets a
        /// path hold spaces. Paths are case-insensitive, and a repeated path keeps its last row. A
        /// missing file or folder gives no rows; other read errors propagate.
        /// </summary>
        private Dictionary<string, Installed> ReadState()
        {
            var rows = new Dictionary<string, Installed>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(gameDir, GameFolder.StateFile)))
                {
                    string[] f = line.Split(new[] { ' ' }, 4);
                    if (f.Length == 4 && f[0].Length == 64 && long.TryParse(f[1], out long size) && long.TryParse(f[2], out long ticks))
                        rows[f[3]] = new Installed { Hash = f[0], Size = size, Ticks = ticks };
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            return rows;
        }

        /// <summary>
        /// The whole file is rewritten in the order given. Paths in order that have no row are left
        /// out, so order may list more than rows holds.
        /// </summary>
        private void WriteState(string version, List<string> order, Dictionary<string, Installed> rows)
        {
            var lines = new List<string> { "version " + version };
            foreach (string rel in order)
                if (rows.TryGetValue(rel, out Installed i)) lines.Add(i.Hash + " " + i.Size + " " + i.Ticks + " " + rel);
            File.WriteAllLines(Path.Combine(gameDir, GameFolder.StateFile), lines);
        }

        /// <summary>
        /// Brings the game folder to the manifest: checks every file (trusting the size and write time the state file
        /// recorded, unless ForceRehash), downloads what is missing or different, deletes what the server dropped and
        /// writes the state file. <paramref name="checkOnly"/> downloads nothing and throws DamagedFilesException for
        /// files that are missing or changed; <paramref name="localOnly"/> says the manifest came from the state file
        /// itself, so nothing is deleted and the state file is left as it is.
        /// </summary>
        public async Task<UpdateResult> Update(Manifest m, IProgress<UpdateProgress> progress, CancellationToken ct,
            bool checkOnly = false, bool localOnly = false)
        {
            // Thrown before anything is touched. Otherwise an empty list would mark every
            // installed file for deletion. Offline, an empty state file ends here too.
            if (m.Files.Count == 0) throw new NoGameFilesException();
            Directory.CreateDirectory(gameDir);
            var state = ReadState();
            var kept = new Dictionary<string, Installed>(StringComparer.OrdinalIgnoreCase);
            var need = new List<ManifestFile>();
            var result = new UpdateResult();
            // The check pass and its hashing run off the caller's thread: its progress reaches a window before the
            // result does, and the window doesn't freeze while large files are hashed.
            await Task.Run(() =>
            {
                foreach (var f in m.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new UpdateProgress { Text = "Checking game files... " + (result.Checked + 1) + " / " + m.Files.Count, Fraction = (double)result.Checked / m.Files.Count });
                    var fi = new FileInfo(Full(f.Path));
                    state.TryGetValue(f.Path, out Installed row);
                    // A file is trusted without hashing only when its recorded hash is the one
                    // wanted and its size and write time are unchanged since they were recorded.
                    bool ok = fi.Exists && !ForceRehash && row != null && row.Hash == f.Sha256
                        && row.Size == fi.Length && row.Ticks == fi.LastWriteTimeUtc.Ticks;
                    if (!ok && fi.Exists)
                    {
                        ok = HashFile(fi.FullName, null, ct) == f.Sha256;
                        result.HashedBytes += fi.Length;
                    }
                    result.Checked++;
                    if (ok) kept[f.Path] = new Installed { Hash = f.Sha256, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                    else
                    {
                        need.Add(f);
                        if (row != null && row.Hash == f.Sha256) result.Restored.Add(f.Path);   // installed, then lost or changed
                    }
                }
            }).ConfigureAwait(false);
            // Returns before the deletions and the state write, and before ForceRehash is cleared.
            if (checkOnly)
            {
                if (need.Count > 0) throw new DamagedFilesException(need.Select(f => f.Path).ToList());
                return result;
            }

            var order = m.Files.Select(f => f.Path).ToList();
            // Until the update completes, the state file keeps the old version and the old rows of what isn't done
            // yet, so a stopped update still lets the next one, a remove or a move find every file it installed.
            string oldVersion = InstalledVersion(gameDir);
            // Starts from all old rows, so a file still waiting for download keeps its old row.
            var partial = new Dictionary<string, Installed>(state, StringComparer.OrdinalIgnoreCase);
            foreach (var k in kept) partial[k.Key] = k.Value;
            // The manifest order, followed by old paths the manifest dropped. Files not yet
            // deleted therefore stay listed.
            var partialOrder = order.Union(state.Keys, StringComparer.OrdinalIgnoreCase).ToList();
            // Progress uses the manifest sizes. Example: with files of 300 MB and 100 MB, once the
            // first is done and 50 MB of the second has arrived, the bar is at 350 / 400 = 0.875.
            long total = need.Sum(f => f.Size), done = 0;
            foreach (var f in need)
            {
                string text = "Downloading game files... " + (result.Downloaded + 1) + " / " + need.Count + ", ";
                // Captured per file, because the callback reports bytes of this file only and done
                // must add the files already finished.
                long before = done;
                // Each segment is escaped on its own, so '/' stays a separator. Example: "Paks/my
                // file.pak" is requested as "Paks/my%20file.pak".
                await Download(api + "/api/launcher/files/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)),
                    Full(f.Path), f.Sha256, n =>
                    {
                        done = before + n;
                        progress?.Report(new UpdateProgress { Text = text + Mb(done) + " of " + Mb(total), Fraction = total > 0 ? (double)done / total : -1 });
                    }, ct).ConfigureAwait(false);
                var fi = new FileInfo(Full(f.Path));
                // Records the size and write time the file has after it is moved into place, so
                // the next check's fast path matches it.
                kept[f.Path] = partial[f.Path] = new Installed { Hash = f.Sha256, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                result.Downloaded++;
                result.Bytes += fi.Length;
                if (!localOnly) WriteState(oldVersion, partialOrder, partial);    // a stopped update keeps what it finished
            }
            if (!localOnly)
            {
                // Only what this launcher installed goes: the folder may be shared.
                foreach (var gone in state.Keys.Where(rel => !order.Contains(rel, StringComparer.OrdinalIgnoreCase)))
                    try { if (File.Exists(Full(gone))) { File.Delete(Full(gone)); result.Deleted++; } }
                    catch (IOException) { order.Add(gone); kept[gone] = state[gone]; }     // still in use: keep it listed
                WriteState(m.Version, order, kept);
            }
            // Reached only by a full pass. A throw leaves ForceRehash set, so the next pass hashes
            // everything again.
            ForceRehash = false;
            return result;
        }

        private static string Mb(long bytes)
        {
            // 1048576 is 2^20. Example: 5242880 bytes gives "5.0 MB".
            return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>Downloads <paramref name="url"/> through a .part file beside <paramref name="path"/>, checks it against
        /// its sha256, then puts it in place. Waits while Paused and keeps to LimitKBps.</summary>
        private static async Task Download(string url, string path, string sha256, Action<long> received, CancellationToken ct)
        {
            // The .part file sits in the same folder, so the final move is a rename on one volume.
            // A stopped download never leaves half a file under the real name, and FileMode.Create
            // overwrites any leftover .part.
            string part = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ResponseHeadersRead streams the body instead of buffering it, which is what lets
            // progress, pausing and the speed limit act per chunk.
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                using (var src = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[64 << 10];
                    var clock = Stopwatch.StartNew();
                    long got = 0, sinceClock = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        got += n;
                        sinceClock += n;
                        // Receives the total bytes of this file so far, not the size of the chunk.
                        received(got);
                        if (Paused)
                        {
                            while (Paused) await Task.Delay(200, ct).ConfigureAwait(false);
                            // Time spent paused must not count as credit for a burst after the
                            // pause.
                            clock.Restart(); sinceClock = 0;
                        }
                        long limit = LimitKBps;
                        if (limit > 0)
                        {
                            // Sleep until the bytes so far took as long as the limit allows.
                            double ahead = sinceClock / (limit * 1024.0) - clock.Elapsed.TotalSeconds;
                            if (ahead > 0) await Task.Delay(TimeSpan.FromSeconds(ahead), ct).ConfigureAwait(false);
                        }
                    }
                }
            }
            // Runs after the streams are disposed, so the hash sees every byte written. On a
            // mismatch the file already in place is left untouched.
            if (HashFile(part, null, ct) != sha256)
            {
                File.Delete(part);
                throw new IOException(Path.GetFileName(path) + " arrived damaged. Try again.");
            }
            // File.Delete fails on a read-only file, and File.Move won't overwrite, so the
            // attribute is cleared and the file removed first.
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            File.Move(part, path);
        }

        /// <summary>
        /// The check before the game starts: online, an update that trusts size and time and restores damaged files;
        /// when the server can't be reached, a check against the state file's own hashes that throws
        /// DamagedFilesException if anything is missing or changed. Returns the manifest, what was done, whether it was
        /// offline and how many seconds the local check took.
        /// </summary>
        public async Task<(Manifest, UpdateResult, bool, double)> CheckBeforeStart(Manifest known,
            IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            Manifest m = null;
            try { m = await GetManifest(15).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            // Started after the manifest request, so the seconds measure only the file work.
            var clock = Stopwatch.StartNew();
            if (m != null)
            {
                var r = await Update(m, progress, ct).ConfigureAwait(false);
                return (m, r, false, clock.Elapsed.TotalSeconds);
            }
            // The offline manifest is the state file's rows as recorded. Its Exe comes from the
            // last manifest known, if any.
            var local = new Manifest { Version = InstalledVersion(gameDir), Exe = known?.Exe ?? "EvtaNix.exe" };
            foreach (var row in ReadState())
                local.Files.Add(new ManifestFile { Path = row.Key, Size = row.Value.Size, Sha256 = row.Value.Hash });
            // checkOnly and localOnly: nothing is downloaded and the state file stays as it is.
            // Missing or changed files throw DamagedFilesException.
            var offline = await Update(local, progress, ct, true, true).ConfigureAwait(false);
            return (local, offline, true, clock.Elapsed.TotalSeconds);
        }

        /// <summary>Replaces the running launcher with the one the server offers and starts it; false when there is none.</summary>
        public async Task<bool> SelfUpdate(Manifest m, IProgress<UpdateProgress> progress, CancellationToken ct = default)
        {
            string exe = Options.ExePath;
            string reason = UpdateReason(m, await Task.Run(() => HashFile(exe, null, CancellationToken.None)).ConfigureAwait(false));
            if (reason == null) return false;
            progress?.Report(new UpdateProgress { Text = "Updating the launcher: " + reason + "...", Fraction = -1 });
            string dir = Path.GetDirectoryName(exe);
            // The old name is the one CleanOldLauncher removes on the next start.
            string fresh = Path.Combine(dir, "EvtaNixLauncher.exe.new"), old = Path.Combine(dir, "EvtaNixLauncher.old");
            await Download(api + "/api/launcher/download", fresh, m.LauncherHash,
                n => progress?.Report(new UpdateProgress { Text = "Updating the launcher... " + Mb(n), Fraction = -1 }), ct).ConfigureAwait(false);
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);          // a running exe can be renamed, not overwritten
            File.Move(fresh, exe);
            // Earlier --updated= arguments are dropped, so repeated self-updates don't pile them
            // up. The new process gets the path it was started from.
            var args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith("--updated="))
                .Prepend("--updated=" + exe).Select(Quote);
            Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = dir });
            return true;
        }

        /// <summary>Why the launcher should replace itself, or null when the server names no launcher or this same file.</summary>
        public static string UpdateReason(Manifest m, string ownHash)
        {
            // A manifest without a launcher hash never triggers a self-update. The comparison
            // ignores case.
            if (string.IsNullOrEmpty(m.LauncherHash) || string.Equals(m.LauncherHash, ownHash, StringComparison.OrdinalIgnoreCase))
                return null;
            return "the server offers launcher " + (m.LauncherVersion.Length > 0 ? m.LauncherVersion : "(no version)")
                + ", this is " + OwnVersion.ToString(3);
        }

        /// <summary>The file's sha256 as lowercase hex.</summary>
        public static string HashFile(string path, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20))
            {
                var buf = new byte[1 << 20];
                long done = 0, size = s.Length;
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    progress?.Report(new UpdateProgress { Text = "Checking " + Path.GetFileName(path) + "...", Fraction = size > 0 ? (double)done / size : -1 });
                }
                // Finishes the hash after the blocks above; sha.Hash is valid only after this
                // call.
                sha.TransformFinalBlock(buf, 0, 0);
                // BitConverter gives "AB-CD-..."; without dashes and lowercased it is 64 hex
                // characters, the form ReadState requires and the manifest uses.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>One argument quoted for a Windows command line, so the program started gets it back unchanged.</summary>
        public static string Quote(string arg)
        {
            // An empty argument must still be quoted, or it vanishes from the command line.
            // Without space, tab or quote the argument passes as it is, and its backslashes need
            // no doubling.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes count only before a quote: double them there, and escape the quote.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes come before the closing quote, so they are doubled. Example:
            // C:\my dir\ becomes "C:\my dir\\", and a"b becomes "a\"b".
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
