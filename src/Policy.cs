using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quavonix
{
    // The restart rule for the companion child: a clean exit ends it; 75 is its own "update staged, restart me",
    // which comes back at once; everything else waits, doubling up to a minute, so a companion that will not start
    // cannot hot loop. A run that lasted five minutes starts the wait over.
    public sealed class Restarts
    {
        public const int Again = 75;
        public static readonly TimeSpan Settled = TimeSpan.FromMinutes(5);
        public const int Longest = 60;

        int wait = 1;

        public Decision After(int code, TimeSpan ran)
        {
            // A clean exit ends the loop whatever came before.
            if (code == 0)
                return new Decision { Next = Next.Exit };
            // The reset comes first, so a long run that then exits with 75 or fails starts again
            // from 1 s.
            if (ran >= Settled)
                wait = 1;
            if (code == Again)
                return new Decision { Next = Next.Now };
            // The wait goes 1, 2, 4, 8, 16, 32, 60, 60 seconds, and 75 never doubles it.
            Decision d = new Decision { Next = Next.Later, Seconds = wait };
            wait = Math.Min(wait * 2, Longest);
            return d;
        }
    }

    // An update ready to install: its version and the installer's path.
    public sealed class Ready
    {
        public string Version, Path;
    }

    // LoginItem.State from the registry: the Run value, and the bytes StartupApproved\Run keeps for it.
    public static class LoginState
    {
        public static string From(bool registered, byte[] approved)
        {
            if (!registered)
                return "not-registered";
            // An odd first byte is an item turned off in Startup apps; no bytes at all count as enabled.
            if (approved != null && approved.Length > 0 && (approved[0] & 1) != 0)
                return "requires-approval";
            return "enabled";
        }
    }

    // The facts the first run notes down.
    public static class FirstRun
    {
        // The IMAGE_FILE_MACHINE value IsWow64Process2 reports, by name.
        public static string Arch(ushort machine)
        {
            switch (machine)
            {
                case 0x014C: return "x86";
                case 0xAA64: return "arm64";
                // 0x8664, and anything unknown, as Machine.Arch falls back to.
                default: return "x64";
            }
        }
    }

    // The tray menu's first line, from /v1/version and /v1/write/status.
    public static class StatusLine
    {
        public static bool Writing(Dictionary<string, object> w)
        {
            return Json.Get(w, "writing") is bool writing && writing;
        }

        public static string From(Dictionary<string, object> v, Dictionary<string, object> w)
        {
            if (v == null)
                return "Not connected";
            if (Writing(w))
                return Json.Get(w, "done") is long done && Json.Get(w, "total") is long total
                    ? "Writing " + done + " of " + total : "Writing";
            string update = Json.Get(Json.Obj(Json.Get(v, "update")), "version") as string;
            return update != null ? "Update " + update + " ready" : "Connected";
        }
    }

    // FindPage's decision on each tick while Chrome runs: is the page already open, or should a tab open?
    public static class PageWait
    {
        // How long a page has to call the companion once it answers.
        public static readonly TimeSpan Grace = TimeSpan.FromSeconds(4);
        // How long the companion has to answer at all.
        public static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

        public static Wait Decide(DateTime now, DateTime started, DateTime? answered, string lastPage)
        {
            if (!string.IsNullOrEmpty(lastPage))
                return Wait.Done;
            if (answered.HasValue ? now - answered.Value >= Grace : now - started >= Limit)
                return Wait.OpenTab;
            return Wait.Waiting;
        }
    }

    // When an update the companion staged is installed: the user asked for it lately, or it has waited an hour,
    // and never while a write runs.
    public sealed class Updates
    {
        public static readonly TimeSpan Settles = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan Stale = TimeSpan.FromMinutes(5);
        static readonly TimeSpan Asked = TimeSpan.FromMinutes(10);
        static readonly TimeSpan Patience = TimeSpan.FromHours(1);

        DateTime? wanted;
        string seen;
        DateTime since;

        public static Ready ReadyIn(Dictionary<string, object> v, Version mine)
        {
            Dictionary<string, object> update = Json.Obj(Json.Get(v, "update"));
            string text = Json.Get(update, "version") as string;
            Version version;
            if (!Version.TryParse(text, out version) || version <= mine)
                return null;
            return new Ready { Version = text, Path = Json.Get(update, "path") as string };
        }

        public static bool Busy(Dictionary<string, object> w) { return StatusLine.Writing(w); }

        public void Want(DateTime now) { wanted = now; }

        public void Saw(Dictionary<string, object> v, DateTime now)
        {
            string version = Json.Get(Json.Obj(Json.Get(v, "update")), "version") as string;
            if (version == seen)
                return;
            seen = version;
            since = now;
        }

        public bool ShouldInstall(Dictionary<string, object> v, Dictionary<string, object> w, Version mine, DateTime now)
        {
            Ready ready = ReadyIn(v, mine);
            if (ready == null || Busy(w))
                return false;
            return wanted.HasValue && now - wanted.Value <= Asked || seen == ready.Version && now - since >= Patience;
        }
    }

    // How the supervisor starts the companion: the bundled Python, `-m companion`, beside the tray.
    public static class ChildEnv
    {
        public static string Python(string app) { return System.IO.Path.Combine(app, "python", "pythonw.exe"); }

        public static string CommandLine(string app) { return "\"" + Python(app) + "\" -m companion"; }

        // Keys compare ignoring case, as Windows does. PYTHONPATH points at the install folder, where the companion
        // package lives, and a PYTHONHOME from outside can't send the bundled Python elsewhere.
        public static Dictionary<string, string> Build(IEnumerable<KeyValuePair<string, string>> current, string app)
        {
            Dictionary<string, string> env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> e in current)
                env[e.Key] = e.Value;
            env.Remove("PYTHONHOME");
            env["PYTHONPATH"] = app;
            return env;
        }

        // CreateProcess's Unicode block: KEY=VALUE\0 each, sorted, then one more \0.
        public static string Block(Dictionary<string, string> env)
        {
            StringBuilder block = new StringBuilder();
            foreach (KeyValuePair<string, string> e in env.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                block.Append(e.Key).Append('=').Append(e.Value).Append('\0');
            return block.Append('\0').ToString();
        }
    }
}
