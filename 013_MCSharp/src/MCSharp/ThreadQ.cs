using System.Threading;

namespace MCSharp
{
    /// <summary>
    /// Queue of the threads that wait in a handler, served first come, first served.
    /// </summary>
    public class ThreadQ
    {
        private long arrived;    // callers that have entered yield
        private long released;   // callers released by wakeup, in arrival order

        /// <summary>
        /// Waits until wakeup releases this caller. Called while holding lockObj's monitor, which
        /// is the queue itself; the monitor is given up while waiting and held again on return.
        /// </summary>
        public void yield(object lockObj)
        {
            long ticket = arrived++;
            while (released <= ticket)
                Monitor.Wait(lockObj);
        }

        /// <summary>
        /// Releases the longest waiting caller; does nothing if none waits.
        /// </summary>
        public void wakeup()
        {
            lock (this)
            {
                if (released < arrived)
                {
                    released++;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// True when no caller waits.
        /// </summary>
        public bool empty
        {
            get { lock (this) return released == arrived; }
        }
    }
}
