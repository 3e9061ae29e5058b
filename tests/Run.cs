using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>Starts the launcher as the README does: under Mono with MONO_IOMAP=all.</summary>
    internal static class Run
    {
        public static string Meta(string key) =>
            typeof(Run).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

        public static string Repo => Meta("Repo");
        public static string LauncherExe => Meta("Launcher");

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "evtanix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the launcher with these arguments; its exit code and what it printed.</summary>
        public static (int code, string output) Launcher(string args, Dictionary<string, string> env = null,
            string exe = null, int seconds = 120)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? LauncherExe) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(seconds * 1000)) { p.Kill(); throw new TimeoutException("launcher " + args); }
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}
