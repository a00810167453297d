using System;
using System.Collections;

namespace MCSharp
{
    /// <summary>
    /// An asynchronous channel of an object. It is also the FIFO of the messages that wait for a
    /// handler; the owner's generated methods lock on it, or on their queue, around Enqueue and
    /// Dequeue.
    /// </summary>
    [Serializable]
    public class channel : Queue
    {
        private object owner;
        private int id;
        private string method;

        public channel(object owner, int id, string method)
        {
            this.owner = owner;
            this.id = id;
            this.method = method;
        }

        /// <summary>
        /// Delivers a message: calls the owner's method that serves this channel with the given
        /// arguments.
        /// </summary>
        public void Send(params object[] args)
        {
            handler.Call(owner, method, args);
        }
    }
}
