using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// Where the launcher installs EvtaNix, and how to move or remove it.  Only the paths the updater listed are touched,
    /// so one game folder can be shared with other launchers.
    /// </summary>
    static class GameFolder
    {
        /// <summary>Names the files the updater installed; it is what lets an update and a remove touch nothing that isn't ours.</summary>
        public const string StateFile = "evtanix_install.txt";

        /// <summary>A file the updater has not finished writing.</summary>
        const string PartExt = ".part";

        /// <summary>Make <see cref="Change"/> copy instead of rename even within one drive: the matching test switch, for a move
        /// that doesn't involve a second drive.</summary>
        public static bool ForceCopy;

        /// <summary>True if <paramref name="dir"/> holds a finished install (there is then a game we can launch).</summary>
        public static bool IsInstalled(string dir)
        {
            return File.Exists(Path.Combine(dir, StateFile));
        }

        /// <summary>Paths the updater installed in this folder (relative, as listed in the state file).  A state file that can't be
        /// read lists none, or throws when <paramref name="mustRead"/> is set: a move or remove would leave the game behind.</summary>
        static List<string> InstalledFiles(string dir, bool mustRead = false)
        {
            var list = new List<string>();
            try
            {
                foreach (var row in File.ReadAllLines(Path.Combine(dir, StateFile)))
                {
                    // Splits into at most four fields, so the fourth keeps any spaces: "<64 chars>
                    // x y Paks/My File.pak" yields "Paks/My File.pak". Rows with fewer fields or a
                    // first field of another length are skipped.
                    var f = row.Split(new[] { ' ' }, 4);
                    // Only relative paths without ".." or ':' are kept, so a listed name can't
                    // reach outside the game folder.
                    if (f.Length == 4 && f[0].Length == 64 && Safe(f[3]))
                        list.Add(f[3]);
                }
            }
            catch (Exception) when (!mustRead) { }
            return list;
        }

        /// <summary>Partial download files inside the game folder (relative paths).</summary>
        static List<string> PartFiles(string dir)
        {
            var list = new List<string>();
            try
            {
                var root = Norm(dir);
                // The suffix is checked again below rather than relying on the wildcard match
                // alone.
                foreach (var f in Directory.EnumerateFiles(root, "*" + PartExt, SearchOption.AllDirectories))
                    if (f.EndsWith(PartExt, StringComparison.OrdinalIgnoreCase))
                        list.Add(f.Substring(root.Length + 1));
            }
            catch (Exception) { }
            // An error partway through returns the files found up to that point.
            return list;
        }

        /// <summary>Total size of the installed files, for the remove confirmation.</summary>
        public static long InstalledBytes(string dir)
        {
            long total = 0;
            // An unreadable state file lists nothing, so the total is then 0.
            foreach (var f in InstalledFiles(dir))
                try { var fi = new FileInfo(Full(dir, f)); if (fi.Exists) total += fi.Length; }
                catch (Exception) { }
            return total;
        }

        /// <summary>Free space on the drive <paramref name="dir"/> is on, or -1 if that can't be read.</summary>
        public static long FreeSpace(string dir)
        {
            // Any failure gives -1, which Copy treats as unknown and skips its space check.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        /// <summary>Turns the folder the user picked into the game folder: if a game is already there (its own or one from another
        /// launcher) it is used as it is; if the user picked a drive root or a folder that plainly isn't game content, a EvtaNix
        /// subfolder is used.</summary>
        public static string Resolve(string picked)
        {
            var dir = Norm(picked);
            if (IsInstalled(dir)) return dir;
            // A drive root normalises to "C:", and the trimmed root is also "C:", so the two
            // compare equal.
            var root = Path.GetPathRoot(dir).TrimEnd('\\');
            bool driveRoot = root.Equals(dir, StringComparison.OrdinalIgnoreCase);
            bool namedRight = Path.GetFileName(dir).Equals("EvtaNix", StringComparison.OrdinalIgnoreCase);
            bool empty; try { empty = !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any(); }   // can't read the folder: assume not empty
                        catch (Exception) { empty = false; }
            // An empty folder or one already named EvtaNix is used as it is. Any other folder with
            // content gets a subfolder: "D:\Games" holding other things becomes
            // "D:\Games\EvtaNix".
            bool notGameContent = empty || namedRight;
            if (driveRoot || !notGameContent)
                return Path.Combine(driveRoot ? dir + "\\" : dir, "EvtaNix");
            return dir;
        }

        /// <summary>True if the two paths point to the same folder.</summary>
        public static bool Same(string a, string b) { return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase); }

        /// <summary>True if <paramref name="child"/> is the folder <paramref name="parent"/> or inside it.</summary>
        public static bool Inside(string child, string parent)
        {
            // The separator is appended so "D:\Game2" does not count as inside "D:\Game". The
            // folder itself gives false here; callers test Same separately.
            return Norm(child).StartsWith(Norm(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the trailing separator so "C:\Game\" and "C:\Game" compare equal. If GetFullPath
        /// throws, the raw path is only trimmed.
        /// </summary>
        static string Norm(string p) { try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); } catch (Exception) { return p.TrimEnd(Path.DirectorySeparatorChar); } }
        static bool Safe(string rel) { return rel.Length > 0 && !rel.Contains("..") && !rel.Contains(':') && !Path.IsPathRooted(rel.Replace('/', '\\')); }
        /// <summary>
        /// The state file may use '/', which is turned into '\' here.
        /// </summary>
        static string Full(string dir, string rel) { return Path.Combine(dir, rel.Replace('/', '\\')); }

        /// <summary>True if the launcher can create files in <paramref name="dir"/>, making the folder if needed.</summary>
        public static bool CanWrite(string dir)
        {
            try
            {
                // This creates the folder as a side effect; CanCreate undoes that.
                Directory.CreateDirectory(dir);
                var test = Path.Combine(dir, ".write_test");
                File.WriteAllText(test, "x");
                File.Delete(test);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>True if the launcher could create <paramref name="dir"/>: every folder it would have to make can be made (none
        /// is left behind by the test).</summary>
        public static bool CanCreate(string dir)
        {
            if (Directory.Exists(dir)) return CanWrite(dir);
            var made = new List<string>();                     // the folders CanWrite will create, deepest first
            // Walks up until a folder exists. The list starts at the deepest folder, and
            // GetDirectoryName returns null past the root, which ends the loop.
            for (var d = Norm(dir); d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d))
                made.Add(d);
            bool ok = CanWrite(dir);
            // Deepest first, so each parent is already empty when its turn comes. Only empty
            // folders are deleted.
            foreach (var d in made)                            // put the untouched folder back the way it was
                try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch (Exception) { }
            return ok;
        }

        /// <summary>True if the game is running right now; moving its folder under it would only fail halfway.</summary>
        public static bool GameRunning()
        {
            foreach (var name in new[] { "EvtaNix", "EvtaNix-Win64-Shipping" })
            {
                var procs = Process.GetProcessesByName(name);
                // The handles are released at once; the array length is still valid afterwards.
                foreach (var p in procs) p.Dispose();
                if (procs.Length > 0) return true;
            }
            return false;
        }

        /// <summary>Moves the installed game to <paramref name="to"/> (or just points the launcher there), and remembers the choice.</summary>
        public static (bool ok, string message) Change(Options o, string to, IProgress<UpdateProgress> progress)
        {
            var from = o.GameDir;
            // Same is tested before Inside, since Inside gives false for the folder itself.
            if (Same(from, to)) return (false, "That is already the game folder.");
            if (Inside(to, from)) return (false, "Pick a folder outside the current game folder.");
            if (GameRunning()) return (false, "Close EvtaNix first, then change its folder.");
            if (!CanWrite(to)) return (false, "The launcher can't write to " + to + ". Pick another folder, for example on another drive.");
            string message;
            try
            {
                // A finished install in the target wins and nothing is moved.
                if (IsInstalled(to))
                    message = "EvtaNix is already installed in the new folder, so the launcher uses that copy now. The old copy is still in " + from + ".";
                else if (IsInstalled(from))
                { Move(from, to, progress); message = "Done: EvtaNix was moved to the new folder."; }
                else
                    message = "Done: EvtaNix will be installed in the new folder.";
            }
            catch (Exception ex) { return (false, "Couldn't move the game: " + ex.Message); }
            // Reached only when no move threw, so a failed move leaves the old folder remembered.
            o.GameDir = to;
            // Choosing the default folder stores null instead of a path.
            o.SaveGameDir(Same(to, Options.DefaultGameDir) ? null : to);
            return (true, message);
        }

        /// <summary>Moves the installed game from one folder to another.  The game knows exactly which files it owns (the state file
        /// the updater wrote), so only those move: the game folder of another launcher sitting next to it stays untouched.</summary>
        static void Move(string from, string to, IProgress<UpdateProgress> progress)
        {
            // mustRead makes an unreadable state file throw, so nothing is moved and the game is
            // not left behind.
            var files = new HashSet<string>(InstalledFiles(from, true), StringComparer.OrdinalIgnoreCase);
            foreach (var f in PartFiles(from)) files.Add(f);
            // Listed files that no longer exist are dropped before sizing.
            var list = files.Where(r => File.Exists(Full(from, r))).ToList();
            // The state file goes last, so the target only counts as installed once every game
            // file has arrived.
            list.Add(StateFile);
            long total = list.Sum(r => new FileInfo(Full(from, r)).Length);
            Directory.CreateDirectory(to);
            // The same drive root means a rename is possible; ForceCopy takes the copy path
            // anyway.
            if (!ForceCopy && string.Equals(Path.GetPathRoot(Norm(from)), Path.GetPathRoot(Norm(to)), StringComparison.OrdinalIgnoreCase))
                Rename(from, to, list, total, progress);
            else
                Copy(from, to, list, total, progress);
            // The source folder is deleted too if nothing else is left in it.
            RemoveEmptyFolders(from, list);
        }

        /// <summary>Moves the game one file at a time (same drive), putting every moved file back if a move fails.</summary>
        static void Rename(string from, string to, List<string> files, long total, IProgress<UpdateProgress> progress)
        {
            var moved = new List<string>();
            long done = 0;
            try
            {
                foreach (var rel in files)
                {
                    var a = Full(from, rel); var b = Full(to, rel);
                    long size = new FileInfo(a).Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(b));
                    Replace(b);                           // half-copied file from an interrupted attempt
                    File.Move(a, b);
                    moved.Add(rel); done += size;
                    if (progress != null) progress.Report(new UpdateProgress { Text = string.Format("Moving the game... {0} / {1} files", moved.Count, files.Count), Fraction = total > 0 ? (double)done / total : -1 });
                }
            }
            catch (Exception)
            {
                // Files are put back in reverse order. Errors are ignored so that the original
                // exception is the one rethrown.
                for (int i = moved.Count - 1; i >= 0; i--)
                    try { File.Move(Full(to, moved[i]), Full(from, moved[i])); } catch (Exception) { }
                RemoveEmptyFolders(to, files);
                throw;
            }
        }

        /// <summary>Copies the game to the other drive, then removes the originals (kept if any copy fails).</summary>
        static void Copy(string from, string to, List<string> files, long total, IProgress<UpdateProgress> progress)
        {
            long free = FreeSpace(to);
            // Keeps a 64 MiB margin (64L << 20 = 67,108,864 bytes). An unknown free space (-1)
            // skips the check.
            if (free >= 0 && free < total + (64L << 20))
                throw new IOException("there isn't enough free space on " + Path.GetPathRoot(Norm(to)).TrimEnd('\\')
                    + " (the game needs " + Updater.Gb(total) + ", " + Updater.Gb(free) + " is free).");
            var moved = new List<string>();
            string current = null;                       // file being copied right now
            long done = 0, reported = 0;
            var buf = new byte[4 << 20];
            try
            {
                foreach (var rel in files)
                {
                    var a = Full(from, rel); var b = Full(to, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(b));
                    // Clears a leftover file, because the target is opened with CreateNew, which
                    // fails if the file exists.
                    Replace(b);
                    // Set only after Replace, so the cleanup deletes only a file this run began
                    // writing.
                    current = b;
                    using (var src = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    using (var dst = new FileStream(b, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            done += n;
                            // Reports every 16 MiB and at the exact end: with 40 MiB in total,
                            // reports come at 16, 32 and 40 MiB.
                            if (done - reported >= 16 << 20 || done == total)
                            {
                                reported = done;
                                if (progress != null) progress.Report(new UpdateProgress { Text = "Copying the game to " + to + "...   " + Updater.Gb(done) + " / " + Updater.Gb(total), Fraction = total > 0 ? (double)done / total : -1 });
                            }
                        }
                    }
                    File.SetLastWriteTimeUtc(b, File.GetLastWriteTimeUtc(a));
                    // Cleared once the file is complete; it is now in moved, and the cleanup
                    // deletes it from there.
                    moved.Add(rel); current = null;
                }
            }
            catch (Exception)
            {
                foreach (var rel in moved) try { File.Delete(Full(to, rel)); } catch (Exception) { }
                if (current != null) try { File.Delete(current); } catch (Exception) { }
                RemoveEmptyFolders(to, files);
                throw;
            }
            // The originals are deleted only after every copy succeeded. Attributes are cleared
            // first so read-only files can go, and a file that still won't delete stays behind.
            foreach (var rel in files)
                try { var a = Full(from, rel); File.SetAttributes(a, FileAttributes.Normal); File.Delete(a); } catch (Exception) { }
        }

        /// <summary>Removes the game files from the folder (used on uninstall). Returns how many files went.</summary>
        public static int Remove(string dir)
        {
            if (!IsInstalled(dir)) return 0;
            List<string> listed;
            try { listed = InstalledFiles(dir, true); }
            catch (Exception) { return 0; }     // only the state file names the game files: keep them all
            var files = new HashSet<string>(listed, StringComparer.OrdinalIgnoreCase);
            foreach (var f in PartFiles(dir)) files.Add(f);
            var list = files.ToList();
            // The state file is deleted last, after the game files.
            list.Add(StateFile);
            int n = 0;
            foreach (var rel in list)
                try { var p = Full(dir, rel); if (!File.Exists(p)) continue; File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); n++; }
                catch (Exception) { }
            RemoveEmptyFolders(dir, list);
            return n;
        }

        /// <summary>
        /// Read-only files make File.Delete throw, so attributes are reset first.
        /// </summary>
        static void Replace(string path) { if (!File.Exists(path)) return; File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }

        /// <summary>Deletes the folders emptied by moving <paramref name="files"/> away, deepest first, the folder itself last.</summary>
        static void RemoveEmptyFolders(string dir, IEnumerable<string> files)
        {
            var root = Norm(dir);
            // The root is included; being the shortest path, it comes last.
            var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
            foreach (var rel in files)
                for (var d = Path.GetDirectoryName(Full(root, rel)); d != null && d.Length > root.Length; d = Path.GetDirectoryName(d))
                    made.Add(d);
            // Longest paths first, so child folders go before their parents. A folder still
            // holding anything, such as another launcher's files, stays.
            foreach (var d in made.OrderByDescending(x => x.Length))
                try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch (Exception) { }
        }
    }
}
