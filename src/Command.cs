using System;
using System.Collections.Generic;

namespace Quavonix
{
    // What the quavonix tray process is being asked to do. Everything arrives as one of these: the page's `b2bmac:`
    // links and the tray's own switches alike.
    public sealed class Command
    {
        public Verb Verb { get; private set; }
        public QuavonixLink Link { get; private set; }
        public string[] Args { get; private set; }
        // `--pick-folder <title> [<current>]`: the native browse dialog a page asks for, because a browser can't
        // return the path it chose.
        public string Title { get; private set; }
        public string Folder { get; private set; }

        public static Command Parse(string[] args)
        {
            if (args == null)
                args = new string[0];
            Command c = new Command { Args = args };
            string first = args.Length == 0 ? null : args[0];
            // No arguments means a plain launch that opens the page.
            if (first == null) { c.Verb = Verb.Open; return c; }
            // A switch counts only as the first argument, and what follows it is ignored, except
            // for --pick-folder.
            if (first == "--companion") { c.Verb = Verb.Companion; return c; }
            if (first == "--quit") { c.Verb = Verb.Quit; return c; }
            if (first == "--status") { c.Verb = Verb.Status; return c; }
            if (first == "--pick-folder") { PickFolder(c, args); return c; }
            // Anything that is neither a switch nor a b2bmac: link becomes Usage.
            c.Link = QuavonixLink.Parse(first);
            if (c.Link != null) { c.Verb = Verb.Link; return c; }
            c.Verb = Verb.Usage;
            return c;
        }

        static void PickFolder(Command c, string[] args)
        {
            // This needs two or three arguments and a title that isn't blank. A blank current
            // folder is the same as none.
            if (args.Length < 2 || args.Length > 3 || string.IsNullOrWhiteSpace(args[1]))
            {
                c.Verb = Verb.Usage;
                return;
            }
            c.Verb = Verb.PickFolder;
            c.Title = args[1];
            c.Folder = args.Length == 3 && !string.IsNullOrWhiteSpace(args[2]) ? args[2] : null;
        }

        // How one process hands its argv to another: tab-joined, and back. A path with a tab in it is the only way
        // this breaks.
        public string ToLine() { return string.Join("\t", Args); }
        /// <summary>
        /// An empty line parses as no arguments, which means Open. "--pick-folder\tSave\tC:\x"
        /// splits back into three arguments.
        /// </summary>
        public static Command FromLine(string line) { return Parse(string.IsNullOrEmpty(line) ? new string[0] : line.Split('\t')); }
    }

    // What follows `b2bmac:`, lowercased, and the part after `?` decoded.
    public sealed class QuavonixLink
    {
        public string What { get; private set; }
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public static QuavonixLink Parse(string url)
        {
            if (url == null || !url.StartsWith("b2bmac:", StringComparison.OrdinalIgnoreCase))
                return null;
            string rest = url.Substring("b2bmac:".Length);
            if (rest.StartsWith("//", StringComparison.Ordinal))
                rest = rest.Substring(2);
            int hashMark = rest.IndexOf('#');
            if (hashMark >= 0)
                rest = rest.Substring(0, hashMark);
            int q = rest.IndexOf('?');
            string query = q >= 0 ? rest.Substring(q + 1) : "";
            string what = q >= 0 ? rest.Substring(0, q) : rest;
            int slash = what.IndexOf('/');
            if (slash >= 0)
                what = what.Substring(0, slash);
            QuavonixLink link = new QuavonixLink { What = what.ToLowerInvariant() };
            foreach (string pair in query.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string key = Unescape(eq >= 0 ? pair.Substring(0, eq) : pair);
                // Among repeated keys the first wins, and later ones are dropped.
                if (!link.Query.ContainsKey(key))
                    link.Query[key] = Unescape(eq >= 0 ? pair.Substring(eq + 1) : "");
            }
            return link;
        }

        static string Unescape(string s)
        {
            // A string that can't be unescaped is kept as written.
            try { return Uri.UnescapeDataString(s); }
            catch (UriFormatException) { return s; }
        }
    }

    // Where the quavonix tray points, and the only page these links may name.
    public static class Pages
    {
        public const string Web = "https://app.example";
        public const string LoginItems = Web + "/?mac=login-items";
        public const string NoChrome = Web + "/?mac=no-chrome";

        // A path that is not a page on the site opens Web instead.
        public static string PageUrl(string path)
        {
            // Only a path beginning with "/" is appended to Web.
            if (path == null || !path.StartsWith("/", StringComparison.Ordinal))
                return Web;
            Uri url;
            if (!Uri.TryCreate(Web + path, UriKind.Absolute, out url))
                return Web;
            // The joined URL is parsed again and must still be https on the same host and default
            // port with no user info. Anything else opens Web.
            return url.Scheme == Uri.UriSchemeHttps && url.Host == "app.example" && url.IsDefaultPort
                && url.UserInfo.Length == 0 ? url.AbsoluteUri : Web;
        }

        // Only the relative path a page sends; a full URL opens as Web.
        public static string ChromeLinkTarget(QuavonixLink link)
        {
            string path;
            // A link without a "path" key opens Web.
            return PageUrl(link != null && link.Query.TryGetValue("path", out path) ? path : null);
        }
    }
}
