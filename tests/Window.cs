using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvtaNix.Launcher.Tests
{
    /// <summary>Runs the launcher's own window in this process, on a UI thread of its own as Program.Main runs it, and
    /// a script against it once its start is done; reads and calls its private parts as its buttons do.</summary>
    internal static class Window
    {
        // Mono's window system serves one thread well: every window of the tests lives on this one.
        private static readonly Lazy<SynchronizationContext> Ui = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext ctx = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                // Creating a control's handle installs the WinForms synchronization context on
                // this thread, so Current is set before it is read below.
                using (var c = new Control()) _ = c.Handle;
                ctx = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Posts made before Application.Run starts just queue until the loop runs them.
            ready.Wait();
            return ctx;
        });

        /// <summary>Runs <paramref name="body"/> on the UI thread and waits for it.</summary>
        public static void OnUi(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            // Posted into the UI context, so every await in body resumes on the UI thread.
            Ui.Value.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            // Blocks the caller, so this must never be called on the UI thread: the loop that runs
            // body would be the one waiting. A failure comes back wrapped in an
            // AggregateException.
            if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("the window didn't finish");
        }

        public static void Drive(Options o, Func<LauncherForm, Task> script)
        {
            OnUi(async () =>
            {
                var form = new LauncherForm(o);
                try
                {
                    form.Show();
                    // The first event line leaves its placeholder once loading events has ended,
                    // whether it loaded or failed.
                    await Until(() => Get<Label>(form, "eventLines", 0).Text != "Loading events...");
                    await Task.Delay(300);
                    await script(form);
                }
                finally { form.Close(); }
            });
        }

        /// <summary>Answers the dialogs a player would while <paramref name="running"/>: AGREE on the agreement, OK on a
        /// notice (whose texts go to <paramref name="notices"/>).</summary>
        public static async Task AnswerDialogs(Func<bool> running, List<string> notices)
        {
            while (running())
            {
                // A snapshot, because closing a notice changes OpenForms while it is being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f is AgreementForm a) Click(a.AgreeButton);
                    if (f is NoticeForm n) { notices.Add((string)Get<object>(n, "detail")); n.Close(); }
                }
                await Task.Delay(100);
            }
        }

        /// <summary>Types the email and password and presses LOG IN, answering the dialogs that come up.</summary>
        public static async Task LogIn(LauncherForm form, string email, string password, List<string> notices = null)
        {
            Get<TextBox>(form, "email").Text = email;
            Get<TextBox>(form, "password").Text = password;
            var login = CallAsync(form, "DoLogin");
            // Both run on the UI thread and take turns at their awaits; dialogs stop being
            // answered once DoLogin completes.
            await Task.WhenAll(login, AnswerDialogs(() => !login.IsCompleted, notices ?? new List<string>()));
        }

        public static async Task Until(Func<bool> done, int seconds = 30)
        {
            // Polls every 50 ms, so 30 s gives 600 polls; the last check counts even if done turns
            // true after the final poll.
            for (int i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
            if (!done()) throw new TimeoutException("waited " + seconds + " s");
        }

        public static T Get<T>(object o, string field, int index = -1)
        {
            // Finds only fields declared on the runtime type itself, not private ones of a base
            // class; an index of -1 returns the whole value.
            object v = o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
            return index < 0 ? (T)v : (T)((Array)v).GetValue(index);
        }

        public static string Text(object o, string field) => Get<Control>(o, field).Text;

        /// <summary>
        /// An overloaded name throws AmbiguousMatchException.
        /// </summary>
        public static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

        public static Task CallAsync(object o, string method, params object[] args) => (Task)Call(o, method, args);

        /// <summary>Presses a button or link as a click does.</summary>
        public static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>Options as Options.Load reads them, for a launcher that lives in <paramref name="folder"/>.</summary>
        public static Options Options(string folder, string api, string gameDir)
        {
            // Folder and NoSelfUpdate are set after Load, replacing whatever Load chose.
            var o = EvtaNix.Launcher.Options.Load(new[] { "--api=" + api, "--gamedir=" + gameDir, "--noinstall" });
            o.Folder = folder;
            o.NoSelfUpdate = true;
            return o;
        }
    }
}
