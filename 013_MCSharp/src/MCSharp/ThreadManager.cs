using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MCSharp
{
    /// <summary>
    /// Places the threads of movable methods on the processors of this machine.
    /// </summary>
    public class ThreadManager
    {
        private static int started = 0;

        [DllImport("libc", EntryPoint = "sched_setaffinity")]
        private static extern int SchedSetAffinity(int tid, IntPtr size, ref ulong mask);

        [DllImport("kernel32", EntryPoint = "SetThreadAffinityMask")]
        private static extern UIntPtr Win32SetThreadAffinityMask(IntPtr thread, UIntPtr mask);

        [DllImport("kernel32")]
        private static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Pins the calling thread to one processor, taking the processors in turn; a refusal
        /// from the system is ignored and the thread runs where the system puts it.
        /// </summary>
        public static void SetThreadAffinityMask()
        {
            int processor = (Interlocked.Increment(ref started) - 1) % Math.Min(Environment.ProcessorCount, 64);
            ulong mask = 1UL << processor;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Win32SetThreadAffinityMask(GetCurrentThread(), new UIntPtr(mask));
                else
                    SchedSetAffinity(0, new IntPtr(sizeof(ulong)), ref mask);
            }
            catch (Exception)
            {
            }
        }
    }
}
