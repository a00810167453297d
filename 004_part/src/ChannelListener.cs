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
    private const int mcsharp_mask_c = 1;
    /// <summary>
    /// Not serialized; after UnPack this field is not set by the shown constructor.
    /// </summary>
    [NonSerialized]private BitMask mcsharpBitMaskc = new BitMask();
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
        // IDs start at 1 and follow insertion count, which holds only while no entry is removed
        // from Objects.
        int objID = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(objID, this);
        Monitor.Exit(CommExec.Objects);
        Inbox = new channel(this, objID, "mcsharpChannelc");

    }
    private void scanc()
    {
        // The flag stays set until the queue is emptied, so a second caller skips scanning while
        // one drain is running.
        if (mcsharpBitMaskc.match(mcsharp_mask_c))
        {
            Monitor.Enter(Inbox);
            object[] obj = (object[])Inbox.Dequeue();
            String s = (String)obj[0];
            if (Inbox.Count == 0)
            {
                mcsharpBitMaskc.clear(mcsharp_mask_c);
            }
            Monitor.Exit(Inbox);
            // Each message gets its own new thread, so bodies may run concurrently and out of
            // arrival order.
            McsharpPrivateClassc temp = new McsharpPrivateClassc(this, s);
            ThreadStart tstart = new ThreadStart(temp.Run);
            new Thread(tstart).Start();
            // Recurses once per queued message, so a long backlog deepens the stack by one frame
            // each.
            scanc();
        }
    }
    private class McsharpPrivateClassc
    {
        private ChannelListener parent;
        private String s;
        public McsharpPrivateClassc(ChannelListener parent,String s)
        {
            this.parent = parent;
            this.s = s;
        }

        public void Run()
        {
            ThreadManager.SetThreadAffinityMask();
            parent.mcsharpcBody(s);
        }
    }
    [OneWay()] public void mcsharpChannelc(String s)
    {

        object obj = this.Inbox;
        Monitor.Enter(obj);
        try
        {
            Inbox.Enqueue(new object[] { s});
            if (!mcsharpBitMaskc.match(mcsharp_mask_c))
            {
                mcsharpBitMaskc.set(mcsharp_mask_c);
                // Runs while this thread still holds the Inbox monitor; Monitor is reentrant, so
                // scanc's own Enter/Exit on Inbox nests inside it.
                scanc();
            }
        }
        finally
        {
            Monitor.Exit(obj);
        }
    }
    private void mcsharpcBody(String s)
    {
        Console.WriteLine("Object b Channel c received message : " + s);
    }
}
