using System;
using System.Diagnostics;

namespace DaktylDB.Utils
{
    /// <summary>
    /// Console progress log; timed lines start with the milliseconds since the logger started or
    /// was last cleaned.
    /// </summary>
    public static class SimpleLogger
    {
        private static Stopwatch stopwatch = Stopwatch.StartNew();

        public static void print(string text, bool timed)
        {
            if (timed)
            {
                Console.WriteLine("[" + stopwatch.ElapsedMilliseconds + " ms] " + text);
            }
            else
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Restarts the clock and clears the earlier progress lines from the console window.
        /// </summary>
        public static void clean()
        {
            stopwatch.Restart();
            if (!Console.IsOutputRedirected)
            {
                Console.Clear();
            }
        }
    }
}
