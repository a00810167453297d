using System;

namespace MCSharp
{
    /// <summary>
    /// The MC# session of a program: Main starts it before its work and ends it after.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Starts the session on this machine; the program goes on when it returns true.
        /// </summary>
        public static bool Init(string[] args)
        {
            return true;
        }

        /// <summary>
        /// Ends the session. Threads still at work go on to their end, and the process ends with
        /// the last of them.
        /// </summary>
        public static void FinalizeIt()
        {
            Console.Out.Flush();
        }
    }
}
