/*
 * Runs the tray process. The constructor captures the UI thread's context, registers the login
 * item on a first plain launch or a link launch, starts the supervised companion, serves the pipe,
 * builds the menu, and then polls the companion every five seconds. Each companion call goes
 * through Background, which runs it on a pool thread and hands the result back on the UI thread,
 * so flags like polling, installing and quitting are read and written from UI callbacks. An update
 * installs in three steps: the install sets installer and calls Quit, the supervisor's Ended event
 * posts Finish, and Finish launches the installer before the message loop exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Quavonix
{
    // A tray app and the companion's front end. Launched for nothing it opens the page and sits in the tray;
    // launched by a link it follows it. Every call to the companion runs off the UI thread, so the menu is there
    // whatever the companion is doing.
    internal sealed class App : ApplicationContext
    {
        /// <summary>
        /// The poll interval. Opening the menu also starts a poll between ticks.
        /// </summary>
        static readonly TimeSpan Every = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How long ForceLater waits before checking whether the child it was given still runs. The
        /// wait starts again each time a write is reported.
        /// </summary>
        static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Both are captured in the constructor, so it must run on the UI thread with a WinForms
        /// context installed. ui receives work posted from the pipe and the supervisor, and here
        /// runs Background's continuations.
        /// </summary>
        readonly SynchronizationContext ui;
        readonly TaskScheduler here;
        readonly NotifyIcon icon;
        readonly MenuItem line, quit;
        readonly Updates updates = new Updates();
        readonly Version mine = typeof(App).Assembly.GetName().Version;
        Supervisor companion;
        /// <summary>
        /// polling stops polls from overlapping. writing keeps Quit disabled during a write.
        /// quitting makes Quit run once and refuses new work. installing stops a second install
        /// from starting.
        /// </summary>
        bool polling, writing, quitting, installing;
        /// <summary>
        /// status is the menu's first line and what --status reports. Once installer is set, Finish
        /// runs it instead of just exiting.
        /// </summary>
        string status = "Starting", installer;

        public App(Command first)
        {
            ui = SynchronizationContext.Current;
            here = TaskScheduler.FromCurrentSynchronizationContext();

            // A start that follows an update is logged as one and never counts as firstEver, even
            // for a plain open.
            bool restarted = Places.TakeMarker();
            Log.Say("quavonix " + mine.ToString(3) + " started" + (first.Args.Length > 0 ? " (" + first.ToLine() + ")" : "")
                + (restarted ? " after an update" : ""));

            // firstEver is a plain launch that is not the restart after an update. Both firstEver
            // and a link launch register the login item, but only firstEver decides the welcome
            // steps at the end.
            bool firstEver = first.Verb == Verb.Open && !restarted;
            if (firstEver || first.Verb == Verb.Link)
                LoginItem.Register();
            // The state is read after any registration, so the noted state and the
            // requires-approval check below both see its result.
            string item = LoginItem.State();
            Places.NoteFirstRun(new System.Collections.Generic.Dictionary<string, object>
            {
                ["loginItem"] = item, ["arch"] = Machine.Arch(),
            }, firstEver);

            StartCompanion();
            // Answer posts its work to this thread, so no pipe request is handled until the
            // constructor returns and the message loop runs.
            Pipe.Serve(Answer);
            Machine.ThemeMenus();

            // The line is disabled so it reads as a label. Show rewrites its text on every poll.
            line = new MenuItem(status) { Enabled = false };
            quit = new MenuItem("Quit quavonix", (s, e) => Quit());
            ContextMenu menu = new ContextMenu(new[]
            {
                line, new MenuItem("-"),
                new MenuItem("Open quavonix", (s, e) => Browser.OpenPage(Pages.Web)),
                new MenuItem("Check for updates", (s, e) => UpdateNow()),
                new MenuItem("-"),
                quit,
            });
            // Opening the menu starts a poll right away, so the status line doesn't lag by up to
            // five seconds.
            menu.Popup += (s, e) => { Machine.ThemeMenus(); Poll(); };

            icon = new NotifyIcon { Icon = TrayIcon(), Text = "quavonix", ContextMenu = menu, Visible = true };
            icon.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) ShowMenu(); };

            Timer timer = new Timer { Interval = (int)Every.TotalMilliseconds };
            timer.Tick += (s, e) => Poll();
            timer.Start();
            // The first poll runs now rather than waiting for the first tick.
            Poll();

            if (first.Verb == Verb.Link) Follow(first.Link);
            else if (firstEver)
            {
                // When Startup apps has turned the item off, the page's login-items view opens
                // first and the Startup apps settings open 400 ms later.
                if (item == "requires-approval")
                {
                    Browser.OpenPage(Pages.LoginItems);
                    After(TimeSpan.FromMilliseconds(400), Browser.OpenStartupApps);
                }
                else FindPage();
            }
        }

        void StartCompanion()
        {
            companion = new Supervisor();
            // Finish is posted to the UI thread because it touches the tray icon and the app's
            // flags.
            companion.Ended += () => ui.Post(_ => Finish(), null);
            companion.Start();
        }

        // First run asks whether the page is already open and only opens one when the answer is no, so quavonix and the
        // browser can start together without the first thing anyone sees being two tabs.
        void FindPage()
        {
            // If Chrome isn't installed or isn't running, no open page can exist, so a tab opens
            // at once.
            if (Browser.Chrome() == null || !Browser.ChromeRunning())
            {
                Browser.OpenPage(Pages.Web);
                return;
            }
            Browser.BringChromeForward();
            DateTime started = DateTime.UtcNow;
            DateTime? answered = null;
            bool looking = false;
            // Every two seconds the companion is asked for its version. While the last request is
            // still out, looking makes the tick do nothing.
            Timer timer = new Timer { Interval = 2000 };
            timer.Tick += (s, e) =>
            {
                if (looking)
                    return;
                looking = true;
                Background(() => Companion.Get("/v1/version"), v =>
                {
                    looking = false;
                    // A reply that lands after the timer was disposed is dropped, so a late answer
                    // can't open a second tab.
                    if (!timer.Enabled)
                        return;
                    // Only the first reply is recorded, so the grace period counts from when the
                    // companion first answered.
                    if (v != null && answered == null)
                        answered = DateTime.UtcNow;
                    // Example: the companion first answers at the 6 s tick and no lastPage
                    // arrives. At the 10 s tick, 10 − 6 ≥ 4, so a tab opens. If the companion
                    // never answers, the tab opens at 20 s. A null v yields a null lastPage.
                    Wait decided = PageWait.Decide(DateTime.UtcNow, started, answered, Json.Get(v, "lastPage") as string);
                    if (decided == Wait.Waiting)
                        return;
                    timer.Dispose();
                    if (decided == Wait.OpenTab)
                        Browser.OpenPage(Pages.Web);
                });
            };
            timer.Start();
        }

        void Follow(QuavonixLink link)
        {
            // A link name not listed here does nothing. For chrome, the page opened is only a path
            // on the site, as ChromeLinkTarget allows.
            switch (link.What)
            {
                case "chrome": Browser.OpenPage(Pages.ChromeLinkTarget(link)); break;
                case "login-items": Browser.OpenStartupApps(); break;
                case "update": UpdateNow(); break;
            }
        }

        // The pipe's thread waits while the UI thread decides, so a question is always answered.
        string Answer(string request)
        {
            // The pipe thread blocks for up to five seconds while the UI thread handles the
            // request. An exception becomes an "error:" answer.
            TaskCompletionSource<string> done = new TaskCompletionSource<string>();
            ui.Post(_ =>
            {
                try { done.SetResult(Handle(Command.FromLine(request))); }
                catch (Exception x) { done.SetResult("error: " + x.Message); }
            }, null);
            // On timeout the answer is "busy". The command still runs later, but its result is
            // dropped.
            return done.Task.Wait(5000) ? done.Task.Result : "busy";
        }

        string Handle(Command c)
        {
            // Status and Quit are answered even while quitting. A repeated quit returns the pid
            // again, because Quit returns early once quitting is set.
            switch (c.Verb)
            {
                case Verb.Status:
                    return Json.Write(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["running"] = true, ["pid"] = Process.GetCurrentProcess().Id,
                        ["child"] = companion.ChildPid == 0 ? null : (object)companion.ChildPid,
                        ["loginItem"] = LoginItem.State(), ["line"] = status, ["version"] = mine.ToString(3),
                        ["quitting"] = quitting,
                    });
                case Verb.Quit:
                    if (!quitting) Log.Say("asked to quit (--quit)");
                    Quit();
                    return Json.Write(new System.Collections.Generic.Dictionary<string, object>
                        { ["pid"] = Process.GetCurrentProcess().Id });
            }
            // Any other command is refused once quitting, so a link can't open a page or start an
            // update on the way out.
            if (quitting)
                return "quitting";
            if (c.Verb == Verb.Open) Browser.OpenPage(Pages.Web);
            else if (c.Verb == Verb.Link) Follow(c.Link);
            return "ok";
        }

        void Poll()
        {
            // Only one poll is out at a time. Ticks and menu pops that arrive meanwhile are
            // dropped, not queued.
            if (polling)
                return;
            polling = true;
            Background(() =>
            {
                // Write status is requested only when the version answered, so a missing companion
                // costs one four-second timeout, not two.
                var v = Companion.Get("/v1/version");
                return new System.Collections.Generic.Dictionary<string, object>[]
                    { v, v == null ? null : Companion.Get("/v1/write/status") };
            }, r =>
            {
                polling = false;
                // A null r, from work that threw, reads the same as an absent companion.
                var v = r == null ? null : r[0];
                var w = r == null ? null : r[1];
                writing = StatusLine.Writing(w);
                Show(StatusLine.From(v, w));
                // Update bookkeeping runs only on a real answer. Otherwise Saw(null) would reset
                // the time the staged version was first seen.
                if (v == null)
                    return;
                updates.Saw(v, DateTime.UtcNow);
                // ShouldInstall is true for a newer staged version with no write running, provided
                // the user asked within ten minutes or the same version has been seen for an hour.
                if (!installing && !quitting && updates.ShouldInstall(v, w, mine, DateTime.UtcNow))
                    InstallNow();
            });
        }

        void Show(string text)
        {
            status = text;
            line.Text = text;
            // Quit is greyed out while a write runs or once quitting has begun.
            quit.Enabled = !writing && !quitting;
        }

        void UpdateNow()
        {
            // The request is marked first, so the poll after the POST can install at once if a
            // newer version is already staged.
            updates.Want(DateTime.UtcNow);
            Background(() => Companion.Post("/v1/update"), code => Poll());
        }

        void InstallNow()
        {
            // Both flags are set before the five-second settle wait. After it, the version and
            // write status are fetched again and every condition is rechecked, and any failure
            // clears both flags.
            installing = true;
            Places.MarkUpdating(true);
            After(Updates.Settles, () =>
            {
                if (quitting)
                    return;
                Background(() =>
                {
                    var v = Companion.Get("/v1/version");
                    return new System.Collections.Generic.Dictionary<string, object>[]
                        { v, v == null ? null : Companion.Get("/v1/write/status") };
                }, r =>
                {
                    if (quitting)
                        return;
                    Ready ready = Updates.ReadyIn(r == null ? null : r[0], mine);
                    // A non-null ready means r[0] was non-null, because ReadyIn returns null for a
                    // null v.
                    if (ready == null || !updates.ShouldInstall(r[0], r[1], mine, DateTime.UtcNow) || !File.Exists(ready.Path))
                    {
                        installing = false;
                        Places.MarkUpdating(false);
                        return;
                    }
                    Log.Say("installing quavonix " + ready.Version);
                    // Setting installer before Quit makes Finish launch it once the companion has
                    // ended.
                    installer = ready.Path;
                    Quit();
                });
            });
            // If no install and no quit has happened after five minutes, the flags are cleared so
            // a later poll can try again.
            After(Updates.Stale, () =>
            {
                if (!installing || quitting)
                    return;
                installing = false;
                Places.MarkUpdating(false);
            });
        }

        // The companion is stopped, not killed, unless it sits still for 20 seconds and nothing says it is writing,
        // so a hung companion can't keep the installer waiting but one mid-write isn't cut off either.
        void Quit()
        {
            if (quitting)
                return;
            quitting = true;
            quit.Enabled = false;
            companion.Stop();
            // The pid is read right after Stop, and the force deadline follows that child.
            int pid = companion.ChildPid;
            Background(() => Companion.Post("/v1/quit"), code => Log.Say("asked the companion to stop (" + code + ")"));
            if (pid > 0)
                ForceLater(pid);
        }

        void ForceLater(int pid)
        {
            After(QuitWait, () =>
            {
                // A changed ChildPid means this child is gone, so the deadline no longer applies.
                // The check repeats after the status request because that request takes time.
                if (companion.ChildPid != pid)
                    return;
                Background(() => Companion.Get("/v1/write/status"), w =>
                {
                    if (companion.ChildPid != pid)
                        return;
                    // While a write is reported, the deadline moves another twenty seconds, with
                    // no limit on repeats. An unanswered status request counts as not busy, so the
                    // child is killed.
                    if (Updates.Busy(w))
                    {
                        Log.Say("a write is running: waiting for it");
                        ForceLater(pid);
                    }
                    else companion.Kill(pid);
                });
            });
        }

        void Finish()
        {
            if (installer != null)
            {
                Places.MarkUpdating(true);
                try
                {
                    // If the installer starts, the app exits below without restarting the
                    // companion.
                    Browser.Launch(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-");
                }
                catch (Exception x)
                {
                    // If the launch fails, all quit state is undone and a fresh companion starts,
                    // so the tray keeps running instead of exiting.
                    Log.Say("the installer didn't start: " + x.Message);
                    Places.MarkUpdating(false);
                    installer = null;
                    installing = quitting = false;
                    StartCompanion();
                    return;
                }
            }
            Log.Say("quavonix ended");
            // The icon is hidden and disposed before ExitThread so it isn't left in the tray.
            icon.Visible = false;
            icon.Dispose();
            ExitThread();
        }

        void Background<T>(Func<T> work, Action<T> then)
        {
            // The continuation runs on the UI scheduler. Faulted or cancelled work passes
            // default(T), which is null for dictionaries and 0 for Post, so callbacks treat a
            // failure like an absent companion.
            Task.Run(work).ContinueWith(t => then(t.Status == TaskStatus.RanToCompletion ? t.Result : default(T)), here);
        }

        static void After(TimeSpan wait, Action then)
        {
            // A one-shot WinForms timer, so then runs on the UI thread. The interval is raised to
            // at least 1 ms because the timer rejects anything lower.
            Timer t = new Timer { Interval = Math.Max(1, (int)wait.TotalMilliseconds) };
            t.Tick += (s, e) => { t.Dispose(); then(); };
            t.Start();
        }

        void ShowMenu()
        {
            // Calls NotifyIcon's non-public ShowContextMenu so a left click opens the same menu as
            // a right click. If the method isn't found, the click does nothing.
            MethodInfo show = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            if (show != null)
                show.Invoke(icon, null);
        }

        static System.Drawing.Icon TrayIcon()
        {
            // Takes the small-icon size from the embedded icon resource.
            using (Stream s = typeof(App).Assembly.GetManifestResourceStream("quavonix.ico"))
                return new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
        }
    }
}
