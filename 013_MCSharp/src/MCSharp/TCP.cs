using System.Threading;

namespace MCSharp
{
    /// <summary>
    /// Delivery of movable methods. This session runs on one machine, so a movable method runs on
    /// a new thread here.
    /// </summary>
    public class TCP
    {
        /// <summary>
        /// Runs the named public method of obj with args on a new thread and returns at once.
        /// </summary>
        public static void DeliverMovableMethod(object obj, string method, object[] args)
        {
            new Thread(delegate()
            {
                ThreadManager.SetThreadAffinityMask();
                obj.GetType().GetMethod(method).Invoke(obj, args);
            }).Start();
        }
    }
}
