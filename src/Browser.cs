/*
 * Finds the Chrome executable, first through the App Paths registry entries and then under the
 * usual install folders, and opens pages or settings through the shell. For windows, it looks for
 * a Chrome process in this session that has a main window, then restores and focuses it. With
 * QUAVONIX_NO_BROWSER set to 1, Open and BringChromeForward only log what they would do, while
 * Chrome and ChromeRunning still look things up.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
namespace Quavonix
{
    // Chrome only.
    internal static class Browser
    {
        /// <summary>
        /// Set QUAVONIX_NO_BROWSER=1 to log instead of opening or focusing windows.
        /// </summary>
        private static bool Off { get { return Environment.GetEnvironmentVariable("QUAVONIX_NO_BROWSER") == "1"; } }

        public static string Chrome()
        {
            // The per-user registration is tried before the 64-bit and then the 32-bit machine
            // views, so a per-user install wins.
            foreach (var r in new[]
            {
                new { H = RegistryHive.CurrentUser,  V = RegistryView.Default    },
                new { H = RegistryHive.LocalMachine, V = RegistryView.Registry64 },
                new { H = RegistryHive.LocalMachine, V = RegistryView.Registry32 },
            })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(r.H, r.V))
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
                    {
                        // The default value may be quoted, so quotes are trimmed before the file
                        // check; a path that no longer exists falls through to the next view.
                        var path = key?.GetValue(null) as string;
                        if (path != null && System.IO.File.Exists(path.Trim('"'))) return path.Trim('"');
                    }
                }
                catch (Exception) { }
            }

            // ProgramW6432 gives the 64-bit Program Files folder even from a 32-bit process, and
            // LOCALAPPDATA covers per-user installs.
            foreach (var v in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)", "LOCALAPPDATA" })
            {
                var root = Environment.GetEnvironmentVariable(v);
                if (string.IsNullOrEmpty(root)) continue;
                var path = System.IO.Path.Combine(root, @"Google\Chrome\Application\chrome.exe");
                if (System.IO.File.Exists(path)) return path;
            }

            return null;
        }

        // Chrome's windows in this session.
        public static bool ChromeRunning() { return ChromeWindow() != IntPtr.Zero; }

        private static IntPtr ChromeWindow()
        {
            var session = Process.GetCurrentProcess().SessionId;
            foreach (var p in Process.GetProcessesByName("chrome"))
            {
                try
                {
                    // Chrome runs many processes, and only one with a main window counts; windows
                    // in other sessions are skipped. Every process object is disposed, including
                    // the one whose handle is returned.
                    if (p.SessionId == session && p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
                }
                catch (Exception) { }       // no access to that one
                finally { p.Dispose(); }
            }
            return IntPtr.Zero;
        }

        public static void BringChromeForward()
        {
            if (Off) { Log.Say("would bring Chrome forward"); return; }
            var h = ChromeWindow();
            if (h == IntPtr.Zero) return;
            // SetForegroundWindow alone doesn't restore a minimized window.
            if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
            Native.SetForegroundWindow(h);
        }

        public static void OpenPage(string url)
        {
            var chrome = Chrome();
            if (chrome == null) { Open(Pages.NoChrome, null); return; }
            Open(chrome, url);
        }

        public static void OpenStartupApps() { Open("ms-settings:startupapps", null); }

        public static void Launch(string file, string args)
        {
            var info = new ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = true,
            };
            Process.Start(info)?.Dispose();
        }

        private static void Open(string file, string url)
        {
            var what = url == null ? file : url + " in Chrome";
            if (Off) { Log.Say("would open " + what); return; }
            // The URL is quoted so it reaches Chrome as one argument.
            try { Launch(file, url == null ? null : "\"" + url + "\""); }
            catch (Exception e) { Log.Say("couldn't open " + what + ": " + e.Message); }
        }
    }
}
