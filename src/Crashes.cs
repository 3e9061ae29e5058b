using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// Sends the game's crash reports (the folders under EvtaNix\Saved\Crashes that Extras.LatestCrash reads) to the
    /// server, each one once.
    /// </summary>
    internal static class Crashes
    {
        // The folders already sent, one name a line, kept beside them.
        private const string SentList = "launcher_sent.txt";

        /// <summary>
        /// A client of its own, with the same 30-second limit as Api's.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Sends every report not sent before, oldest first; how many went (0 when the server can't be reached).</summary>
        public static async Task<int> Send(string api, string gameDir, string ticket, string version)
        {
            string dir = Path.Combine(gameDir, "EvtaNix", "Saved", "Crashes");
            string sentFile = Path.Combine(dir, SentList);
            int sent = 0;
            try
            {
                if (!Directory.Exists(dir)) return 0;
                // Folder names compare case-insensitively, as Windows paths do. A missing list
                // file means nothing has been sent yet.
                var done = new HashSet<string>(File.Exists(sentFile) ? File.ReadAllLines(sentFile) : new string[0], StringComparer.OrdinalIgnoreCase);
                var json = new JavaScriptSerializer();
                // Oldest first by creation time; the name breaks ties, so the order stays the same
                // from run to run.
                foreach (var folder in new DirectoryInfo(dir).GetDirectories().OrderBy(x => x.CreationTimeUtc).ThenBy(x => x.Name))
                {
                    string file = Path.Combine(folder.FullName, "CrashContext.runtime-xml");
                    // A folder without CrashContext.runtime-xml is skipped but not listed, so it
                    // is looked at again on the next call.
                    if (done.Contains(folder.Name) || !File.Exists(file)) continue;
                    string body = json.Serialize(new Dictionary<string, string> {
                        { "ticket", ticket ?? "" }, { "version", version ?? "" }, { "name", folder.Name }, { "report", File.ReadAllText(file) }
                    });
                    var r = await Http.PostAsync(api + "/api/launcher/crash", new StringContent(body, Encoding.UTF8, "application/json"));
                    var d = json.DeserializeObject(await r.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                    // The first refusal or unreadable reply stops the whole run. Later reports
                    // wait for the next call, which keeps the oldest-first order.
                    if (d == null || !(d.TryGetValue("ok", out object ok) && ok is bool && (bool)ok)) break;
                    // Each accepted folder is listed right away, so a failure on a later report
                    // does not resend the earlier ones.
                    File.AppendAllText(sentFile, folder.Name + Environment.NewLine);
                    sent++;
                }
            }
            catch (Exception) { }   // offline: what is left goes next time
            // The count of reports accepted before any stop or exception.
            return sent;
        }
    }
}
