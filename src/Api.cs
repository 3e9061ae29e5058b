/*
 * Wraps every HTTP call the launcher makes to its server. Each public method builds a URL from the
 * caller's base address, sends a GET or a JSON POST through one shared HttpClient, and parses the
 * JSON reply into loosely typed dictionaries. Most methods catch exceptions and turn them into a
 * null result or an (ok, error) tuple with a fixed message, so callers check results rather than
 * catch. A reply counts as successful only when its "ok" field is a real boolean true. Login also
 * gathers device and system details before posting the credentials.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EvtaNix.Launcher
{
    // Everything the launcher says to the server.
    internal static class Api
    {
        /// <summary>
        /// One client is shared by every call and built once when the class is first used, so its
        /// 30-second timeout and user-agent header apply to every request.
        /// </summary>
        private static readonly HttpClient Http = MakeClient();
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and JSON
        /// arrays into object[], which the casts below rely on.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static HttpClient MakeClient()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AlvoZa/1.0");
            return c;
        }

        public static async Task<Dictionary<string, object>> Status(string api)
        {
            try
            {
                string text = await Http.GetStringAsync(api + "/api/status");
                // The as cast yields null when the top-level JSON is not an object, so callers get
                // null for a non-object reply as well as for a failed request.
                return Json.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        public static async Task<Dictionary<string, object>> Info(string api, string ticket)
        {
            try
            {
                // A null ticket is sent as an empty query value, and the ticket is escaped so
                // characters such as & or = can't split the query string.
                string text = await Http.GetStringAsync(api + "/api/launcher/info?ticket=" + Uri.EscapeDataString(ticket ?? ""));
                return Json.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        // Support ticket. Plain strings; the server is the thing that decides what gets kept.
        public static async Task<(bool ok, string err, long wait)> Ticket(string api, string ticket, int kind, string message, string crash)
        {
            try
            {
                // kind is sent as its decimal string because the dictionary holds only strings,
                // and a null crash report becomes an empty string.
                string body = Json.Serialize(new Dictionary<string, string> {
                    { "ticket", ticket }, { "kind", kind.ToString() }, { "message", message }, { "crash", crash ?? "" }
                });
                HttpResponseMessage r = await Http.PostAsync(api + "/api/launcher/ticket",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // The body is read whatever the HTTP status, so an error reply that carries JSON
                // still yields the server's own error text.
                string text = await r.Content.ReadAsStringAsync();
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                // ok must be a boxed bool that is true; a string "true" or a number 1 counts as
                // failure.
                bool ok = d != null && d.TryGetValue("ok", out object o) && o is bool && (bool)o;
                // wait is -1 when the field is missing or null; otherwise Convert.ToInt64 accepts
                // any numeric form, so 30 gives 30.
                long wait = d != null && d.TryGetValue("wait", out object w) && w != null ? Convert.ToInt64(w) : -1;
                // On success the error is empty; on failure it is the server's error field, or a
                // generic message when the reply is not a JSON object.
                return (ok, ok ? "" : (d != null && d.TryGetValue("error", out object e) ? Convert.ToString(e) : "The server didn't answer."), wait);
            }
            catch { return (false, "Can't reach the EvtaNix servers right now.", -1); }
        }

        // MY TICKETS. Returns the live conversations the server still thinks
        // are this player's business.
        public static async Task<(bool Ok, string Error, List<Dictionary<string, object>> Tickets)> Tickets(string api, string ticket)
        {
            try
            {
                string text = await Http.GetStringAsync(api + "/api/launcher/tickets?ticket=" + Uri.EscapeDataString(ticket ?? ""));
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return (false, "The server didn't answer.", null);
                bool ok = d.TryGetValue("ok", out object o) && o is bool && (bool)o;
                if (!ok) return (false, d.TryGetValue("error", out object e) ? Convert.ToString(e) : "The server said no.", null);
                var list = new List<Dictionary<string, object>>();
                // Only array entries that are JSON objects are kept; a missing or non-array
                // tickets field gives an empty list that is still reported as success.
                if (d.TryGetValue("tickets", out object ts) && ts is object[] arr)
                    foreach (object x in arr) if (x is Dictionary<string, object> m) list.Add(m);
                return (true, "", list);
            }
            catch { return (false, "Can't reach the EvtaNix servers right now.", null); }
        }

        // Recent server updates for the launcher's updates page.
        public static async Task<List<Dictionary<string, object>>> News(string api)
        {
            try
            {
                string text = await Http.GetStringAsync(api + "/api/news");
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                // updates must be enumerable but not a string, since a string is itself an
                // IEnumerable of chars; any other shape returns null, the same as a network error.
                if (d == null || !d.TryGetValue("updates", out object us) || !(us is System.Collections.IEnumerable list) || us is string)
                    return null;
                var outp = new List<Dictionary<string, object>>();
                foreach (object x in list) if (x is Dictionary<string, object> m) outp.Add(m);
                return outp;
            }
            catch { return null; }
        }

        // The Non-Disclosure Agreement asked for after login comes from the server.
        public static async Task<(bool Ok, string Error, string Text, string Hash, string Name)> Agreement(string api, string ticket)
        {
            try
            {
                string text = await Http.GetStringAsync(api + "/api/launcher/nda?ticket=" + Uri.EscapeDataString(ticket ?? ""));
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return (false, "The server sent a bad answer.", "", "", "");
                bool ok = d.TryGetValue("ok", out object o) && o is bool && (bool)o;
                // Str gives an empty string for a missing or null error field, so the fallback
                // text covers both cases.
                if (!ok) return (false, Str(d, "error").Length > 0 ? Str(d, "error") : "The server said no.", "", "", "");
                // The hash returned here is what AgreementAnswer sends back alongside the player's
                // answer.
                return (true, "", Str(d, "text"), Str(d, "hash"), Str(d, "name"));
            }
            catch { return (false, "Can't reach the EvtaNix servers right now.", "", "", ""); }
        }

        /// <summary>
        /// Posts agree or disagree for the agreement named by hash, with the launcher's version
        /// string; on a refusal the error is the server's error field, which may be empty.
        /// </summary>
        public static async Task<(bool Ok, string Error)> AgreementAnswer(string api, string ticket, string hash, bool agree, string version)
        {
            try
            {
                string body = Json.Serialize(new Dictionary<string, string> {
                    { "ticket", ticket }, { "hash", hash }, { "answer", agree ? "agree" : "disagree" }, { "version", version }
                });
                HttpResponseMessage r = await Http.PostAsync(api + "/api/launcher/nda",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string text = await r.Content.ReadAsStringAsync();
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return (false, "The server sent a bad answer.");
                bool ok = d.TryGetValue("ok", out object o) && o is bool && (bool)o;
                return (ok, ok ? "" : Str(d, "error"));
            }
            catch { return (false, "Can't reach the EvtaNix servers right now."); }
        }

        // Asks the server for a fresh email-verification link, for an account whose
        // own link has expired or wasn't clicked yet.
        public static async Task<string> ResendVerify(string api, string email)
        {
            try
            {
                string body = Json.Serialize(new Dictionary<string, string> { { "email", email } });
                HttpResponseMessage r = await Http.PostAsync(api + "/api/email/resend",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string text = await r.Content.ReadAsStringAsync();
                var d = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return "The server sent a bad answer.";
                // Prefers the server's message, then its error, and falls back to "Sent." only
                // when neither is present; the HTTP status itself is never checked.
                return Str(d, "message").Length > 0 ? Str(d, "message") : Str(d, "error").Length > 0 ? Str(d, "error") : "Sent.";
            }
            catch { return "Can't reach the EvtaNix servers. Try again later."; }
        }

        public static async Task<LoginResult> Login(string api, string email, string password, string gameDir = null)
        {
            // Device identifiers and the system summary are read on a thread-pool thread so the
            // probing doesn't block the caller, and SafeSys keeps a failing summary from stopping
            // the login.
            var (hwid, macs, sys) = await Task.Run(() => (Device.Hwid, Device.Macs, SafeSys(gameDir)));
            string body = Json.Serialize(new Dictionary<string, string> {
                { "email", email }, { "password", password }, { "hwid", hwid }, { "mac", macs }, { "sys", sys }
            });

            HttpResponseMessage resp;
            // Only the send is guarded here; a reply that isn't a JSON object gets its own
            // message, which includes the HTTP status code, for example "(502)".
            try
            {
                resp = await Http.PostAsync(api + "/api/login",
                    new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch (Exception)
            {
                return new LoginResult { Error = "Can't reach the EvtaNix servers. Check your internet connection or try again later." };
            }

            string text = await resp.Content.ReadAsStringAsync();
            Dictionary<string, object> d;
            try { d = Json.DeserializeObject(text) as Dictionary<string, object>; } catch { d = null; }
            if (d == null) return new LoginResult { Error = "The server sent a bad answer (" + (int)resp.StatusCode + ")." };

            var res = new LoginResult();
            res.Ok = d.TryGetValue("ok", out object o) && o is bool && (bool)o;
            // On refusal the banned, unverified and reason fields are read so the caller can
            // explain why; a missing error field falls back to a generic message.
            if (!res.Ok)
            {
                res.Error    = d.TryGetValue("error", out object e) ? Convert.ToString(e) : "Login failed.";
                res.Banned   = d.TryGetValue("banned", out object b) && b is bool && (bool)b;
                res.Unverified = d.TryGetValue("unverified", out object u) && u is bool && (bool)u;
                res.BanReason = Str(d, "reason");
                return res;
            }
            res.AccountId   = Str(d, "accountId");
            res.Ticket      = Str(d, "ticket");
            res.GameServer  = Str(d, "gameServer");
            res.ReadBan(d);
            res.ReadMaintenance(d);
            // A character is recorded only when the character field is a JSON object; faction is
            // -1 when absent, and a present value is converted to int.
            if (d.TryGetValue("character", out object c) && c is Dictionary<string, object> cd)
            {
                res.HasCharacter = true;
                res.CharName = Str(cd, "name");
                res.CharTag  = Str(cd, "tag");
                res.Faction  = cd.TryGetValue("faction", out object f) ? Convert.ToInt32(f) : -1;
            }
            return res;
        }

        // What the server logs as "system". It can fail halfway, so it's wrapped.
        private static string SafeSys(string gameDir)
        {
            // Any exception from the summary becomes an empty string, which Login still sends as
            // the sys field.
            try { return SystemInfo.Summary(gameDir); }
            catch { return ""; }
        }

        /// <summary>
        /// Reads a field as text: missing keys and JSON nulls both give an empty string, and
        /// numbers or booleans go through Convert.ToString, so 42 becomes "42".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k)
        {
            return d.TryGetValue(k, out object o) && o != null
                ? Convert.ToString(o)
                : "";
        }
    }
}
