using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quavonix
{
    // Where quavonix keeps things: its data folder under LocalApplicationData, and the install folder beside the exe.
    internal static class Places
    {
        public static readonly string Exe = typeof(Places).Assembly.Location;
        // The install folder: the companion lives here.
        public static readonly string App = Path.GetDirectoryName(Exe);

        /// <summary>
        /// Created when first needed.
        /// </summary>
        public static string Data
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quavonix");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        // Read afresh on every call, so a companion that wrote a new token is followed without a restart.
        public static string ReadToken()
        {
            try { return File.ReadAllText(Path.Combine(Data, "token")).Trim(); }
            catch (Exception) { return null; }
        }

        // The marker says an install is under way, so the start after it is not taken for a first run.
        public static void MarkUpdating(bool on)
        {
            string marker = Path.Combine(Data, "updating");
            if (on) File.WriteAllText(marker, "");
            else File.Delete(marker);
        }

        public static bool TakeMarker()
        {
            string marker = Path.Combine(Data, "updating");
            if (!File.Exists(marker))
                return false;
            File.Delete(marker);
            return true;
        }

        public static void NoteFirstRun(Dictionary<string, object> facts, bool first)
        {
            if (first)
                File.WriteAllText(Path.Combine(Data, "first-run.json"), Json.Write(facts));
        }
    }

    // quavonix.log in the data folder, and standard error. The UI, the pipe and the supervisor all write here.
    internal static class Log
    {
        static readonly object gate = new object();
        static FileStream file;
        static bool opened;

        /// <summary>
        /// The open log file's OS handle, or IntPtr.Zero when it couldn't be opened.
        /// </summary>
        public static IntPtr Handle
        {
            get { lock (gate) return Open() == null ? IntPtr.Zero : file.SafeFileHandle.DangerousGetHandle(); }
        }

        public static void Say(string text)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text
                    + Environment.NewLine;
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                lock (gate)
                {
                    Console.Error.Write(line);
                    if (Open() == null)
                        return;
                    // Other launches and the companion write to the same file: each line goes at its end.
                    file.Seek(0, SeekOrigin.End);
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush();
                }
            }
            catch (Exception) { }
        }

        // Opened once; a log that can't be opened leaves standard error alone.
        static FileStream Open()
        {
            if (opened)
                return file;
            opened = true;
            try
            {
                file = new FileStream(Path.Combine(Places.Data, "quavonix.log"), FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception) { }
            return file;
        }
    }
}
