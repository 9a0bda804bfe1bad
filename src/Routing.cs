/*
 * Picks which bundled shot recording a weapon plays and tests whether an object name is the target
 * weapon; each Sequence keeps its own timing and cycles through opening and sustained clips
 * separately.
 */
using System;

namespace M60Sound
{
    public static class Routing
    {
        public const int Opens = 4, Runs = 16, Total = 20;
        public static bool Matches(string name)
        {
            if (String.IsNullOrEmpty(name)) return false;
            string id = name.Replace("(Clone)", "").Replace("-", "").Replace(" ", "").Replace("_", "").Trim().ToUpperInvariant();
            return id == "M60" || id == "M60E1" || id == "M60E2" || id == "M60E3" || id == "M60E4" || id == "M60E5" || id == "M60E6" || id == "M60D" || id == "M60B" || id == "M60C"
                || id == "MK43" || id == "MK43MOD0" || id == "MK43MOD1";
        }
        /// <summary>
        /// Indices below Opens map to Open0 to Open3; index 5 gives Run1.
        /// </summary>
        public static string Resource(int i) { return i < Opens ? "Open" + i : "Run" + (i - Opens); }
        public sealed class Sequence
        {
            float previous = -100f; int nextOpen, nextRun;
            public int Index(float time)
            {
                float delay = time - previous; previous = time;
                // The first shot, a gap over 0.215 s or a clock that runs backwards takes the next
                // opening clip; a shot 0.1 s after the last takes the next run clip.
                if (delay < 0f || delay > 0.215f)
                { int result = nextOpen; nextOpen = (nextOpen + 1) % Opens; return result; }
                int run = nextRun; nextRun = (nextRun + 1) % Runs; return Opens + run;
            }
        }
    }
}
