/*
 * Keeps a companion child process running on a background thread. It spawns the child with a built
 * environment and inherited standard handles, waits for it to exit, and asks Restarts whether to
 * stop, start again at once, or start again after a delay. Stop only sets a flag and an event, so
 * a running child is still waited for, and Kill terminates it only while its pid still matches.
 * The gate lock guards the process handle and pid shared by that thread and callers, and Ended
 * fires on that thread once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace Quavonix
{
    public enum Next
    {
        Exit,
        Now,
        Later,
    }

    // What the supervisor does after the companion ends.
    public struct Decision
    {
        public Next Next;
        public int Seconds;         // for `Later`
    }

    internal sealed class Supervisor
    {
        private readonly object gate = new object();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private IntPtr process = IntPtr.Zero;
        private int pid;
        /// <summary>
        /// Volatile because Stop writes it from another thread while Run reads it outside the lock.
        /// </summary>
        private volatile bool stopping;

        public event Action Ended;

        public int ChildPid { get { lock (gate) return pid; } }

        public void Start()
        {
            // A background thread doesn't keep the process alive at exit.
            new Thread(Run) { IsBackground = true, Name = "companion" }.Start();
        }

        public void Stop()
        {
            stopping = true;
            stop.Set();
        }

        public void Kill(int which)
        {
            lock (gate)
            {
                // The pid check keeps a late kill from hitting a restarted child: Kill(1200) after
                // 1200 exited and 1300 started does nothing.
                if (pid != which || process == IntPtr.Zero) return;
                Log.Say("the companion (pid " + pid + ") didn't stop within 20 s: ended");
                Native.TerminateProcess(process, 1);
            }
        }

        private void Run()
        {
            var restarts = new Restarts();
            try
            {
                while (true)
                {
                    var started = DateTime.UtcNow;
                    IntPtr h;
                    lock (gate)
                    {
                        if (stopping) break;
                        // Spawning under the lock means process and pid are set before Kill or
                        // ChildPid can read them.
                        h = Spawn();
                    }
                    // Spawn can fail: a zero handle means "didn't start", and the back-off
                    // below handles that.
                    int code = h == IntPtr.Zero ? -1 : WaitFor(h);
                    // A stop during the wait ends the loop without consulting Restarts.
                    if (stopping) break;

                    // A failed spawn reaches Restarts as code -1 with its short run time.
                    var next = restarts.After(code, DateTime.UtcNow - started);
                    if (next.Next == Next.Exit) { Log.Say("the companion stopped (0)"); break; }
                    if (next.Next == Next.Now) Log.Say("the companion asked to be started again (" + code + ")");
                    else
                    {
                        Log.Say("the companion ended with " + code + "; started again in " + next.Seconds + " s");
                        // Returns true when Stop sets the event, cutting the delay short.
                        if (stop.WaitOne(TimeSpan.FromSeconds(next.Seconds))) break;
                    }
                }
            }
            catch (Exception e) { Log.Say("the companion's supervisor failed: " + e); }
            Ended?.Invoke();
        }

        private IntPtr Spawn()
        {
            var app = Places.App;
            var env = ChildEnv.Build(Current(), app);
            var line = new StringBuilder(ChildEnv.CommandLine(app));

            // Its standard output and error follow the launcher's log when it has one;
            // otherwise both go away. Its standard input is `nul`.
            var self = Native.GetCurrentProcess();
            var log = Log.Handle;
            IntPtr outTo = IntPtr.Zero;
            // CreateProcess with inheritance on passes only inheritable handles, so an inheritable
            // duplicate of the log handle is made.
            if (log != IntPtr.Zero) Native.DuplicateHandle(self, log, self, out outTo,
                                                           0, true, Native.DUPLICATE_SAME_ACCESS);

            // Read-write: it also stands in for standard output and error.
            var attrs = new Native.SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf(typeof(Native.SECURITY_ATTRIBUTES)),
                bInheritHandle = true,
            };
            var share = Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE;
            IntPtr nul = Native.CreateFile("NUL", Native.GENERIC_READ | Native.GENERIC_WRITE,
                                           share, ref attrs, Native.OPEN_EXISTING, 0, IntPtr.Zero);
            if (outTo == IntPtr.Zero) outTo = nul;

            var start = new Native.STARTUPINFO
            {
                cb = Marshal.SizeOf(typeof(Native.STARTUPINFO)),
                dwFlags = Native.STARTF_USESTDHANDLES,
                hStdInput  = nul,
                hStdOutput = outTo,
                hStdError  = outTo,
            };

            // CreateProcess copies the environment block, so it can be freed right after.
            var block = Marshal.StringToHGlobalUni(ChildEnv.Block(env));
            bool ok = Native.CreateProcess(null, line, IntPtr.Zero, IntPtr.Zero, true,
                                           Native.CREATE_UNICODE_ENVIRONMENT |
                                           Native.CREATE_NO_WINDOW,
                                           block, app, ref start, out var info);
            // Read before any other call can overwrite the last error.
            int err = Marshal.GetLastWin32Error();
            Marshal.FreeHGlobal(block);
            // The child holds its own inherited copies, so these are closed; outTo isn't closed
            // twice when it is nul.
            if (outTo != nul && outTo != IntPtr.Zero) Native.CloseHandle(outTo);
            if (nul != Native.INVALID_HANDLE_VALUE) Native.CloseHandle(nul);

            if (!ok) { Log.Say("the companion couldn't be started (" + ChildEnv.Python(app) + "): Win32 error " + err); return IntPtr.Zero; }
            Native.CloseHandle(info.hThread);
            process = info.hProcess;
            pid = info.dwProcessId;
            Log.Say("the companion started (pid " + pid + ")");
            return process;
        }

        private int WaitFor(IntPtr h)
        {
            Native.WaitForSingleObject(h, Native.INFINITE);
            Native.GetExitCodeProcess(h, out var code);
            // Closes the same handle as h, and clears pid so Kill and ChildPid see no child.
            lock (gate) { Native.CloseHandle(process); process = IntPtr.Zero; pid = 0; }
            return (int)code;
        }

        // This process's environment, as pairs.
        private static IEnumerable<KeyValuePair<string, string>> Current()
        {
            foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
                yield return new KeyValuePair<string, string>((string)e.Key, (string)e.Value);
        }
    }
}
