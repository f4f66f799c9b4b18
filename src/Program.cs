/*
 * Runs one command per process and keeps one runner per session. The named mutex decides whether
 * this process runs the command itself in the app's message loop or hands it over a pipe to the
 * runner that holds the mutex. Folder picking and bad arguments skip that, exiting with the
 * picker's code or 64. A client keeps asking, and takes the mutex over if the runner ends, so a
 * command isn't lost while a runner shuts down.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
namespace Quavonix
{
    public enum Verb
    {
        Open,
        Companion,
        Link,
        Quit,
        Status,
        PickFolder,
        Usage,
    }

    public enum Wait
    {
        Waiting,
        Done,
        OpenTab,
    }

    internal static class Program
    {
        /// <summary>
        /// The Local prefix keeps the mutex per session, so each signed-in session can have its own
        /// runner.
        /// </summary>
        private const string MutexName = @"Local\dev.valtabex.quavonix";
        private static readonly TimeSpan Longest = TimeSpan.FromMinutes(15);

        [STAThread]
        private static int Main(string[] args)
        {
            var cmd = Command.Parse(args);
            if (cmd.Verb == Verb.Usage) { Log.Say("unknown arguments: " + cmd.ToLine()); return 64; }    // EXIT_USAGE
            // Picking a folder is its own business.
            if (cmd.Verb == Verb.PickFolder) return Picker.Run(cmd.Title, cmd.Folder);

            // A zero wait only tests ownership; Here releases the mutex when its loop ends.
            using (var mutex = new Mutex(false, MutexName))
                return Take(mutex, 0) ? Here(cmd, mutex) : Elsewhere(cmd, mutex);
        }

        // This clone runs `cmd`. It holds the mutex while the queue drains.
        private static int Here(Command cmd, Mutex mutex)
        {
            try
            {
                if (cmd.Verb == Verb.Quit) return 0;    // nothing running to tell
                if (cmd.Verb == Verb.Status) { Console.Out.WriteLine(@"{""running"":false}"); return 1; }

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Log.Say("failed: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Say("failed: " + e.ExceptionObject);
                Application.EnableVisualStyles();
                // Installed before App is built, so code in App that captures the current context
                // gets the UI thread's.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run(new App(cmd));
                return 0;
            }
            catch (Exception e) { Log.Say("failed: " + e); return 70; }
            finally { mutex.ReleaseMutex(); }
        }

        // Another copy is the runner.
        private static int Elsewhere(Command cmd, Mutex mutex)
        {
            var deadline = DateTime.UtcNow + (cmd.Verb == Verb.Status ? TimeSpan.FromSeconds(30) : Longest);
            var nextAsk = DateTime.MinValue;
            int runnerPid = 0;

            while (DateTime.UtcNow < deadline)
            {
                // Asks at most every 5 s, and stops asking once a quit was acknowledged with a
                // pid.
                if (runnerPid == 0 && DateTime.UtcNow >= nextAsk)
                {
                    nextAsk = DateTime.UtcNow.AddSeconds(5);
                    var answer = Pipe.Ask(cmd.ToLine(), 1_000);
                    if (answer != null)
                    {
                        if (cmd.Verb == Verb.Status) { Console.Out.WriteLine(answer); return 0; }
                        if (cmd.Verb == Verb.Quit)
                            if (Json.Get(Json.Obj(Json.TryParse(answer)), "pid") is long p)
                            {
                                runnerPid = (int)p;
                                Log.Say("--quit: asked quavonix (pid " + runnerPid + ") to quit");
                            }
                        // A quitting answer means the runner is shutting down, so an open or link
                        // keeps waiting and then takes the mutex over and runs itself; any other
                        // answer means the command was handled.
                        if (cmd.Verb != Verb.Quit && answer != "quitting") return 0;
                    }
                }

                // The 1 s wait also paces the loop; the mutex becomes free only once the runner
                // has exited or released it.
                if (Take(mutex, 1_000))
                {
                    // It died between the ask and here: take it over and run in it.
                    if (cmd.Verb != Verb.Quit && cmd.Verb != Verb.Status) return Here(cmd, mutex);
                    mutex.ReleaseMutex();
                    WaitGone(runnerPid);
                    if (cmd.Verb == Verb.Status) { Console.Out.WriteLine(@"{""running"":false}"); return 1; }
                    return 0;
                }
            }

            Log.Say("the running quavonix didn't answer or end within " + Longest.TotalMinutes +
                    " minutes (" + cmd.ToLine() + ")");
            return 1;
        }

        private static bool Take(Mutex m, int ms)
        {
            // An abandoned mutex still passes ownership to this thread, so it counts as taken.
            try { return m.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        private static void WaitGone(int pid)
        {
            if (pid <= 0) return;
            try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(10_000); }
            catch (ArgumentException) { }                   // already gone
            catch (InvalidOperationException) { }
        }
    }
}
