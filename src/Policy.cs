using System;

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
}
