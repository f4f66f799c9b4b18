/*
 * Drives the built program end to end. The static constructor points its data folder, port,
 * browser and update folder at a fresh temporary root through environment variables, Runner starts
 * the lasting copy, and Main or Printed make each later launch. Tests poll --status through
 * Eventually until the running copy shows the expected line, then check the log, exit codes and
 * the companion's process id, and end with Quit. Test parallelization is off because every test
 * shares those variables, the data folder and the pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavonix.Tests
{
    // Each job through the program's own entry point. Mono's named mutex is private to its process, so the running
    // copy runs in this one, on a thread in a domain of its own, and every later launch on the test's thread.
    public class Jobs
    {
        /// <summary>
        /// A GUID-named folder per run, so files from an earlier run are never read.
        /// </summary>
        static readonly string Root = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "quavonix-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Places.Data is LocalApplicationData plus quavonix, and under Mono that folder follows
        /// XDG_DATA_HOME, which is set below to Root/data.
        /// </summary>
        static readonly string Data = Path.Combine(Root, "data", "quavonix");
        static readonly string Staged = Path.Combine(Root, "updates");

        static Jobs()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so
            // the running copy can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            foreach (KeyValuePair<string, string> e in new Dictionary<string, string>
            {
                ["XDG_DATA_HOME"] = Path.Combine(Root, "data"), ["QUAVONIX_PORT"] = port,
                ["QUAVONIX_NO_BROWSER"] = "1", ["QUAVONIX_UPDATES"] = Staged,
            })
                Environment.SetEnvironmentVariable(e.Key, e.Value);
        }

        /// <summary>
        /// Invokes the program's own entry point by reflection; its int result is the exit code,
        /// and an exception from it arrives wrapped in TargetInvocationException.
        /// </summary>
        static int Main(params string[] args)
        {
            return (int)typeof(Command).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        // What a launch printed, and what it returned.
        static string Printed(out int code, params string[] args)
        {
            // Output is swapped back in finally, so a launch that throws still leaves later tests
            // printing to the console; Trim drops the line break WriteLine adds.
            TextWriter was = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try { code = Main(args); }
            finally { Console.SetOut(was); }
            return printed.ToString().Trim();
        }

        static Dictionary<string, object> Status()
        {
            // The exit code is dropped: with nothing running, --status still prints JSON and
            // returns 1.
            return Json.Obj(Json.TryParse(Printed(out _, "--status")));
        }

        static string LogText()
        {
            // FileShare.ReadWrite is needed because Log holds the file open for writing.
            using (FileStream f = new FileStream(Path.Combine(Data, "quavonix.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(f).ReadToEnd();
        }

        /// <summary>
        /// Polls every 250 ms until done holds or time runs out, then asserts on the last value so
        /// a failure shows it as JSON; 30 s allows about 120 polls.
        /// </summary>
        static T Eventually<T>(Func<T> what, Func<T, bool> done, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            T value = what();
            while (!done(value) && DateTime.UtcNow < end)
            {
                Thread.Sleep(250);
                value = what();
            }
            Assert.True(done(value), "still " + Json.Write(value));
            return value;
        }

        // The running copy: a domain of its own stands for its process, so its threads end with it.
        sealed class Runner : IDisposable
        {
            readonly AppDomain domain = AppDomain.CreateDomain("quavonix", null, AppDomain.CurrentDomain.SetupInformation);
            readonly Thread thread;
            /// <summary>
            /// Stays -1 if the domain is unloaded before the entry point returns.
            /// </summary>
            public int Code = -1;

            public Runner(params string[] args)
            {
                thread = new Thread(() =>
                {
                    try { Code = domain.ExecuteAssembly(typeof(Command).Assembly.Location, args); }
                    catch (AppDomainUnloadedException) { }      // a failed test unloads it still running
                });
                // The copy's Windows Forms UI needs a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }

            public bool Ended(int ms) { return thread.Join(ms); }

            // A domain can't be unloaded while its supervisor waits on a live companion: a failed test asks it to quit.
            public void Dispose()
            {
                if (!Ended(0))
                    Main("--quit");
                AppDomain.Unload(domain);
            }
        }

        // Up, with its companion answering through it.
        static long Connected(string line = "Connected")
        {
            // Json reads integers as long, hence the long child id.
            Dictionary<string, object> s = Eventually(Status, v => Json.Get(v, "line") as string == line);
            Assert.Equal(true, Json.Get(s, "running"));
            return (long)Json.Get(s, "child");
        }

        static void Quit(Runner runner, long child)
        {
            // GetProcessById throws ArgumentException for a process id that no longer runs, which
            // proves the companion ended with the copy.
            Assert.Equal(0, Main("--quit"));
            Assert.True(runner.Ended(30_000));
            Assert.Equal(0, runner.Code);
            Assert.Throws<ArgumentException>(() => Process.GetProcessById((int)child));
        }

        [Fact]
        public void NeitherSwitchNorLinkIsUsage()
        {
            // An argument that is neither a switch nor a link gives 64, the same code as each bad
            // --pick-folder below.
            Assert.Equal(64, Main("hello"));
        }

        [Fact]
        public void PickFolderNeedsATitleAndAtMostAFolder()
        {
            Assert.Equal(64, Main("--pick-folder"));
            // A blank title counts as missing.
            Assert.Equal(64, Main("--pick-folder", " "));
            Assert.Equal(64, Main("--pick-folder", "Save to", "/tmp", "more"));
        }

        [Fact]
        public void StatusWithNothingRunning()
        {
            Assert.Equal(@"{""running"":false}", Printed(out int code, "--status"));
            Assert.Equal(1, code);
        }

        [Fact]
        public void RunningCopyAnswersFollowsLinksAndQuits()
        {
            using (Runner runner = new Runner())
            {
                long child = Connected();
                // The running copy is a domain in this process, so its pid is the test's own.
                Assert.Equal(Process.GetCurrentProcess().Id, (long)Json.Get(Status(), "pid"));
                Assert.Contains("would open https://app.example/?mac=no-chrome", LogText());

                // Registering chrome under App Paths makes the link open in Chrome; the finally
                // deletes the key so later tests find none.
                string chrome = Path.Combine(Root, "chrome"), key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                File.WriteAllText(chrome, "");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                    k.SetValue("", chrome);
                try
                {
                    Assert.Equal(0, Main("b2bmac:chrome?path=/orders"));
                    Assert.Contains("would open https://app.example/orders in Chrome", LogText());
                }
                finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
                Quit(runner, child);
            }
        }

        [Fact]
        public void CompanionIsStartedAgainWhenKilled()
        {
            using (Runner runner = new Runner("--companion"))
            {
                long child = Connected();
                string token = File.ReadAllText(Path.Combine(Data, "token"));
                using (Process p = Process.GetProcessById((int)child))
                    p.Kill();
                // The pattern also rejects a null child while none is running; a new id means the
                // supervisor started one again.
                long again = (long)Eventually(() => Json.Get(Status(), "child"), c => c is long pid && pid != child);
                Assert.Contains("started again in 1 s", LogText());
                // Listening once it has written its own token.
                Eventually(() => File.ReadAllText(Path.Combine(Data, "token")), t => t != token);
                Quit(runner, again);
            }
        }

        [Fact]
        public void UpdateAskedForIsInstalled()
        {
            Directory.CreateDirectory(Staged);
            string installer = Path.Combine(Staged, "quavonix-9.9.9-setup.exe"), ran = Path.Combine(Root, "installer-ran");
            // The installer is a shell script that writes its arguments to ran, so the switches
            // passed can be checked.
            File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > '" + ran + "'\n");
            Process.Start("chmod", "+x " + installer).WaitForExit();
            try
            {
                using (Runner runner = new Runner("--companion"))
                {
                    // 9.9.9 is staged and is newer than the program, so the status line offers it.
                    Connected("Update 9.9.9 ready");
                    Assert.Equal(0, Main("b2bmac:update"));
                    // Installing ends the running copy with 0; the installer's output is polled
                    // for afterwards because it may finish later.
                    Assert.True(runner.Ended(60_000));
                    Assert.Equal(0, runner.Code);
                }
                Eventually(() => File.Exists(ran), r => r);
                Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-", File.ReadAllText(ran).Trim());
                // The marker must exist after the handover; the finally removes it along with the
                // staged installer.
                Assert.True(File.Exists(Path.Combine(Data, "updating")));
            }
            finally
            {
                File.Delete(installer);
                File.Delete(Path.Combine(Data, "updating"));
            }
        }
    }
}
