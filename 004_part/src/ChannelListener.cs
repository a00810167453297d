/*
 * Receives string messages on a channel and handles each one on a new thread, which writes it to
 * the console. Construction registers the object in the shared CommExec.Objects table and creates
 * the Inbox channel that targets mcsharpChannelInbox. A call to mcsharpChannelInbox queues the
 * message under the Inbox monitor and, if the inbox bit was clear, sets it and calls scanInbox.
 * scanInbox dequeues messages and starts one handler thread per message until the queue is empty.
 */
using MCSharp;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

[Serializable]
public class ChannelListener : ISerializable
{
    public channel Inbox;
    private const int mcsharp_mask_Inbox = 1;
    /// <summary>
    /// Set while messages wait in Inbox, so only a call that finds it clear starts a scan.
    /// </summary>
    [NonSerialized]private BitMask mcsharpBitMaskInbox = new BitMask();
    public ChannelListener()
    {
        mcsharp_initiate();
    }
    public ChannelListener(SerializationInfo info, StreamingContext context)
    {
        Serialization.UnPack(info, context, this);

    }
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        Serialization.Pack(info, context, this);
    }
    public void mcsharp_initiate()
    {
        Monitor.Enter(CommExec.Objects);
        // The ID is derived under the lock from the table size: with 3 objects registered, this
        // one gets 4.
        int objID = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(objID, this);
        Monitor.Exit(CommExec.Objects);
        Inbox = new channel(this, objID, "mcsharpChannelInbox");

    }
    private void scanInbox()
    {
        if (mcsharpBitMaskInbox.match(mcsharp_mask_Inbox))
        {
            Monitor.Enter(Inbox);
            object[] obj = (object[])Inbox.Dequeue();
            String s = (String)obj[0];
            // The bit is cleared under the Inbox lock, so a concurrent enqueue, which takes the
            // same lock, sees it clear and starts a new scan.
            if (Inbox.Count == 0)
            {
                mcsharpBitMaskInbox.clear(mcsharp_mask_Inbox);
            }
            Monitor.Exit(Inbox);
            McsharpPrivateClassInbox temp = new McsharpPrivateClassInbox(this, s);
            ThreadStart tstart = new ThreadStart(temp.Run);
            new Thread(tstart).Start();
            // Recurses once per queued message until the bit is cleared.
            scanInbox();
        }
    }
    private class McsharpPrivateClassInbox
    {
        private ChannelListener parent;
        private String s;
        public McsharpPrivateClassInbox(ChannelListener parent,String s)
        {
            this.parent = parent;
            this.s = s;
        }

        public void Run()
        {
            ThreadManager.SetThreadAffinityMask();
            parent.mcsharpInboxBody(s);
        }
    }
    /// <summary>
    /// Marked one-way for remoting, so a remote caller does not wait for the message to be handled.
    /// </summary>
    [OneWay()] public void mcsharpChannelInbox(String s)
    {

        object obj = this.Inbox;
        Monitor.Enter(obj);
        try
        {
            Inbox.Enqueue(new object[] { s});
            if (!mcsharpBitMaskInbox.match(mcsharp_mask_Inbox))
            {
                mcsharpBitMaskInbox.set(mcsharp_mask_Inbox);
                // Runs while this thread still holds the Inbox monitor; Monitor is reentrant, so
                // scanInbox's own Enter/Exit on Inbox nests inside it.
                scanInbox();
            }
        }
        finally
        {
            Monitor.Exit(obj);
        }
    }
    private void mcsharpInboxBody(String s)
    {
        Console.WriteLine("Object b Channel c received message : " + s);
    }
}
