/*
 * Checks the pure rules behind the jobs with fixed inputs. These cover how arguments and pipe
 * lines become a Command, how links parse and which page a Chrome link may open, what the JSON
 * reader accepts and the writer emits, and restart back-off. They also cover login and status
 * text, page waiting, update readiness and timing, and the child's environment. Clock times are
 * passed in as values, so timing rules are tested at their exact edges without waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Quavonix.Tests
{
    // The rules the jobs rest on.
    public class Rules
    {
        static Dictionary<string, object> D(string json) { return Json.Obj(Json.Parse(json)); }

        [Fact]
        public void SwitchesCountOnlyAsTheFirstArgument()
        {
            // Only the first argument is read as a switch: --status first wins over a link after
            // it, while a switch in second place leaves usage.
            Assert.Equal(Verb.Status, Command.Parse(new[] { "--status", "b2bmac:update" }).Verb);
            Assert.Equal(Verb.Usage, Command.Parse(new[] { "x", "--status" }).Verb);
            Assert.Equal(Verb.Open, Command.FromLine("").Verb);
            // A pipe line is split at tabs into the same fields as arguments.
            Command c = Command.FromLine("--pick-folder\tSave\tC:\\x");
            Assert.Equal((Verb.PickFolder, "Save", "C:\\x"), (c.Verb, c.Title, c.Folder));
            // A blank folder becomes null rather than being kept.
            c = Command.Parse(new[] { "--pick-folder", "Save", " " });
            Assert.Equal((Verb.PickFolder, (string)null), (c.Verb, c.Folder));
        }

        [Fact]
        public void LinksParse()
        {
            // Scheme and host match without case and What is lower case; the first path wins over
            // later ones, and a bad escape stays as written.
            QuavonixLink l = QuavonixLink.Parse("B2BMAC://Chrome/more?path=%2Forders&path=/second&bad=%zz#path=/fragment");
            Assert.Equal("chrome", l.What);
            Assert.Equal("/orders", l.Query["path"]);
            Assert.Equal("%zz", l.Query["bad"]);
            Assert.Null(QuavonixLink.Parse("https://app.example/"));
        }

        [Fact]
        public void OnlyAPathOnTheSiteOpens()
        {
            // The decoded path, here /orders?id=1, is joined to the site; an absolute URL or a
            // missing path falls back to Pages.Web.
            Assert.Equal("https://app.example/orders?id=1", Pages.ChromeLinkTarget(QuavonixLink.Parse("b2bmac:chrome?path=%2Forders%3Fid%3D1")));
            Assert.Equal(Pages.Web, Pages.ChromeLinkTarget(QuavonixLink.Parse("b2bmac:chrome?path=https://elsewhere.example/")));
            Assert.Equal(Pages.Web, Pages.ChromeLinkTarget(QuavonixLink.Parse("b2bmac:chrome")));
        }

        [Fact]
        public void JsonReadsExactlyWhatItIsGiven()
        {
            // Integers read as long and decimals as double; 9223372036854775808 is one past long's
            // maximum, so it becomes the double 2^63.
            Assert.IsType<long>(Json.Parse(" 12 "));
            Assert.IsType<double>(Json.Parse("1.0"));
            Assert.Equal(9.223372036854776E18, Json.Parse("9223372036854775808"));
            Assert.Equal("aA\n/", Json.Parse("\"a\\u0041\\n\\/\""));
            // Rejected in turn: a trailing comma, text after the value, a cut literal, an unknown
            // escape, a raw control character, a bare minus and nothing at all.
            foreach (string bad in new[] { "{\"a\":1,}", "[1] x", "tru", "\"\\x\"", "\"a\u0001\"", "-", "" })
                Assert.Null(Json.TryParse(bad));
            // Nesting up to 65 deep parses; 66 fails.
            Assert.NotNull(Json.TryParse(new string('[', 65) + new string(']', 65)));
            Assert.Null(Json.TryParse(new string('[', 66) + new string(']', 66)));
        }

        [Fact]
        public void JsonWritesKeysInOrdinalOrder()
        {
            Assert.Equal("{\"B\":true,\"a\":[null,\"q\\\"\\u0001\"],\"b\":1}", Json.Write(new Dictionary<string, object>
                { ["b"] = 1L, ["a"] = new object[] { double.NaN, "q\"\u0001" }, ["B"] = true }));
        }

        [Fact]
        public void RestartsBackOffAndStartOver()
        {
            Restarts r = new Restarts();
            TimeSpan brief = TimeSpan.FromSeconds(1);
            Assert.Equal(Next.Now, r.After(Restarts.Again, brief).Next);
            List<Decision> waits = Enumerable.Range(0, 8).Select(_ => r.After(1, brief)).ToList();
            Assert.All(waits, d => Assert.Equal(Next.Later, d.Next));
            // After short runs that end with 1, waits double from 1 s and stop at 60: 32 doubled
            // would be 64, which is capped.
            Assert.Equal(new[] { 1, 2, 4, 8, 16, 32, 60, 60 }, waits.Select(d => d.Seconds));
            // A run lasting Restarts.Settled resets the wait to 1 s.
            Assert.Equal(1, r.After(1, Restarts.Settled).Seconds);
            Assert.Equal(Next.Exit, r.After(0, brief).Next);
        }

        [Fact]
        public void LoginStateReadsTheApprovedBytes()
        {
            // Unregistered is reported whatever the bytes; registered with no bytes counts as
            // enabled.
            Assert.Equal("not-registered", LoginState.From(false, null));
            Assert.Equal("enabled", LoginState.From(true, null));
            Assert.Equal("enabled", LoginState.From(true, new byte[] { 2, 0 }));
            Assert.Equal("requires-approval", LoginState.From(true, new byte[] { 3, 0 }));
        }

        [Fact]
        public void StatusLineSaysTheMostPressingThing()
        {
            Dictionary<string, object> v = D("{\"update\":{\"version\":\"2.0.0\"}}");
            // No version info means not connected even mid-write; writing comes before a ready
            // update, with counts shown only when done and total are present.
            Assert.Equal("Not connected", StatusLine.From(null, D("{\"writing\":true}")));
            Assert.Equal("Writing 2 of 5", StatusLine.From(v, D("{\"writing\":true,\"done\":2,\"total\":5}")));
            Assert.Equal("Writing", StatusLine.From(v, D("{\"writing\":true}")));
            Assert.Equal("Update 2.0.0 ready", StatusLine.From(v, D("{\"writing\":false}")));
            Assert.Equal("Connected", StatusLine.From(D("{\"update\":null}"), null));
        }

        [Fact]
        public void PageWaitOpensATabOnlyWhenNoPageCalls()
        {
            DateTime t = new DateTime(2026, 1, 1), answered = t.AddSeconds(3);
            // Arguments are now, start, when a page answered, and its URL. A non-empty URL ends
            // the wait, a page without one gets Grace after answering, and no answer gets Limit
            // from start; each case opens a tab exactly at its bound.
            Assert.Equal(Wait.Done, PageWait.Decide(t.AddSeconds(3), t, answered, "https://app.example"));
            Assert.Equal(Wait.Waiting, PageWait.Decide(answered + PageWait.Grace - TimeSpan.FromSeconds(1), t, answered, null));
            Assert.Equal(Wait.OpenTab, PageWait.Decide(answered + PageWait.Grace, t, answered, ""));
            Assert.Equal(Wait.Waiting, PageWait.Decide(t + PageWait.Limit - TimeSpan.FromSeconds(1), t, null, null));
            Assert.Equal(Wait.OpenTab, PageWait.Decide(t + PageWait.Limit, t, null, null));
        }

        [Fact]
        public void ReadyOnlyForANewerVersion()
        {
            Version mine = new Version(1, 0, 0, 0);
            // Only a parsable version above the program's own is ready; equal, unparsable, null
            // and missing updates give null.
            Ready r = Updates.ReadyIn(D("{\"update\":{\"version\":\"1.0.1\",\"path\":\"/u/setup.exe\"}}"), mine);
            Assert.Equal(("1.0.1", "/u/setup.exe"), (r.Version, r.Path));
            Assert.Null(Updates.ReadyIn(D("{\"update\":{\"version\":\"1.0.0\"}}"), mine));
            Assert.Null(Updates.ReadyIn(D("{\"update\":{\"version\":\"soon\"}}"), mine));
            Assert.Null(Updates.ReadyIn(D("{\"update\":null}"), mine));
            Assert.Null(Updates.ReadyIn(null, mine));
        }

        [Fact]
        public void InstallWhenAskedOrSeenAnHourButNotWhileWriting()
        {
            Version mine = new Version(1, 0, 0, 0);
            Dictionary<string, object> v = D("{\"update\":{\"version\":\"1.1.0\"}}"), v2 = D("{\"update\":{\"version\":\"1.2.0\"}}");
            DateTime t = new DateTime(2026, 1, 1);
            Updates u = new Updates();
            u.Saw(v, t);
            // Saw starts the hour from first sight, so 59 minutes is too soon.
            Assert.False(u.ShouldInstall(v, null, mine, t.AddMinutes(59)));
            Assert.True(u.ShouldInstall(v, null, mine, t.AddHours(1)));
            // Another version starts the hour again.
            u.Saw(v2, t.AddHours(1));
            Assert.False(u.ShouldInstall(v2, null, mine, t.AddHours(1.5)));
            // Want allows the install for ten minutes from the ask but not eleven, and writing
            // blocks it even then.
            u.Want(t.AddHours(1.5));
            Assert.True(u.ShouldInstall(v2, null, mine, t.AddHours(1.5).AddMinutes(10)));
            Assert.False(u.ShouldInstall(v2, D("{\"writing\":true}"), mine, t.AddHours(1.5)));
            Assert.False(u.ShouldInstall(v2, null, mine, t.AddHours(1.5).AddMinutes(11)));
        }

        [Fact]
        public void ChildEnvPointsPythonAtTheInstall()
        {
            // Keys match without case: PythonHome is dropped, pythonpath is replaced by PYTHONPATH
            // pointing at the install, and other variables pass through.
            Dictionary<string, string> env = ChildEnv.Build(new Dictionary<string, string>
                { ["PythonHome"] = "/elsewhere", ["pythonpath"] = "/old", ["QUAVONIX_PORT"] = "1234" }, "/app");
            Assert.False(env.ContainsKey("PYTHONHOME"));
            Assert.Equal(("/app", "1234"), (env["PYTHONPATH"], env["QUAVONIX_PORT"]));
            // The block sorts names without case, ends each entry with a NUL and adds one more NUL
            // at the end, as CreateProcess expects of a Unicode environment.
            Assert.Equal("a=1\0B=2\0c=3\0\0", ChildEnv.Block(new Dictionary<string, string> { ["c"] = "3", ["B"] = "2", ["a"] = "1" }));
        }
    }
}
