using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Quavonix
{
    // How a launch hands its command line to the copy that runs: one line there, one line back.
    internal static class Pipe
    {
        /// <summary>
        /// One pipe per user and sign-in session, as the mutex is Local\.
        /// </summary>
        static readonly string Name = "dev.valtabex.quavonix." + Environment.UserName + "." + Session();

        static int Session()
        {
            try { using (Process me = Process.GetCurrentProcess()) return me.SessionId; }
            catch (Exception) { return 0; }
        }

        public static void Serve(Func<string, string> answer)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // One connection at a time, each closed once it is answered.
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1))
                        {
                            pipe.WaitForConnection();
                            StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                            StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
                            writer.WriteLine(answer(reader.ReadLine()));
                            writer.Flush();
                            // Mono has no drain; its pipe delivers what was written before the close.
                            try { pipe.WaitForPipeDrain(); }
                            catch (PlatformNotSupportedException) { }
                        }
                    }
                    catch (Exception x) { Log.Say("the pipe failed: " + x.Message); }
                }
            }) { IsBackground = true, Name = "pipe" }.Start();
        }

        // Null where nobody serves within ms or anything fails.
        public static string Ask(string line, int ms)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut))
                {
                    pipe.Connect(ms);
                    StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    writer.WriteLine(line);
                    writer.Flush();
                    return new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
