using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>Starts the launcher as the README does: under Mono with MONO_IOMAP=all.</summary>
    internal static class Run
    {
        /// <summary>
        /// Values the test build writes into this assembly's metadata; First throws when a key is
        /// missing.
        /// </summary>
        public static string Meta(string key) =>
            typeof(Run).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        public static string Repo => Meta("Repo");
        public static string LauncherExe => Meta("Launcher");

        public static string NewDir()
        {
            // Eight hex digits of a new GUID: a fresh folder on every call.
            string d = Path.Combine(Path.GetTempPath(), "evtanix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A copy of the built launcher in a folder of its own, so its launcher.cfg is its own.</summary>
        public static string Copy(string dir = null)
        {
            dir = dir ?? NewDir();
            Directory.CreateDirectory(dir);
            // The three files the copy takes along; true overwrites a copy already in the folder.
            foreach (string f in new[] { "EvtaNixLauncher.exe", "EvtaNixLauncher.exe.config", "libevtawin32.so" })
                File.Copy(Path.Combine(Path.GetDirectoryName(LauncherExe), f), Path.Combine(dir, f), true);
            return Path.Combine(dir, "EvtaNixLauncher.exe");
        }

        /// <summary>Runs the launcher (by default a fresh copy) with these arguments; its exit code and what it printed.</summary>
        public static (int code, string output) Launcher(string args, Dictionary<string, string> env = null,
            string exe = null, int seconds = 120)
        {
            // The exe path is quoted so a folder with spaces stays one argument; args go on as
            // given.
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Copy()) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The tools in stubs/bin come first, ahead of real ones with the same name.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            // The caller's variables go last, so they can override MONO_IOMAP and PATH.
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var output = new StringBuilder();
            // Two ends to wait for: one from stdout, one from stderr.
            var ended = new CountdownEvent(2);
            var p = new Process { StartInfo = psi };
            // Read as it comes: a copy the launcher starts keeps the pipes open after the launcher is done.
            DataReceivedEventHandler add = (s, e) => { if (e.Data == null) ended.Signal(); else lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += add;
            p.ErrorDataReceived += add;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // A launcher still running after the timeout is killed and the test fails; the default
            // is 120 seconds.
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException("launcher " + args); }
            int code = p.ExitCode;
            // Closed only once both pipes have ended: Mono's reader, still running, would read the next file that gets
            // the descriptor (a File.Copy then spins for ever on the bytes it lost).
            if (ended.Wait(1000)) p.Dispose();
            lock (output) return (code, output.ToString());
        }
    }
}
