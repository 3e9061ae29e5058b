using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>The game-server stand-in (stubs/server) on a free port, with its own copy of the shipped data.</summary>
    internal sealed class Server : IDisposable
    {
        public readonly string Url, Data;
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public Server(string files = null, string launcher = null)
        {
            // Each server gets its own copy of data.json, so Edit never touches the shipped file.
            Data = Path.Combine(Run.NewDir(), "data.json");
            File.Copy(Path.Combine(Run.Repo, "stubs", "server", "data.json"), Data);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 lets the system pick a free port; the listener is stopped so the server can
            // bind that port.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            string args = "\"" + Path.Combine(Run.Repo, "stubs", "server", "server.py") + "\" --port " + port + " --data \"" + Data + "\""
                + (files != null ? " --files \"" + files + "\"" : "") + (launcher != null ? " --launcher \"" + launcher + "\"" : "");
            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) => { if (e.Data == null) ended.Set(); else lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // Waits up to 10 seconds for the server's start line, then goes on either way.
            for (int i = 0; i < 100 && !Log.Contains("stand-in on"); i++) Thread.Sleep(100);
        }

        /// <summary>Every request's payload the server printed.</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>Changes the data file, which the server reads on every request.</summary>
        public void Edit(string from, string to)
        {
            string text = File.ReadAllText(Data);
            if (!text.Contains(from)) throw new ArgumentException(from);
            // Replace changes every occurrence of from, not only the first.
            File.WriteAllText(Data, text.Replace(from, to));
        }

        /// <summary>Stops the server where it is, as a stalled server, or lets it go on; what is sent meanwhile waits.</summary>
        public void Pause(bool on)
        {
            // SIGSTOP freezes the process with its socket still open, so requests hang instead of
            // failing; SIGCONT resumes it.
            using (var kill = Process.Start("kill", (on ? "-STOP " : "-CONT ") + process.Id)) kill.WaitForExit();
        }

        public void Dispose()
        {
            // The process may already have ended, and Kill then throws.
            try { process.Kill(); } catch (Exception) { }
            if (ended.Wait(5000)) process.Dispose();   // only once its output has ended: see Run.Launcher
        }
    }
}
