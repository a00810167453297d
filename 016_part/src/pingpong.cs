/*
 * Runs a two-thread ping-pong exchange. Pong and Ping each expose a channel, an inbox of string
 * messages, and a handler whose Get waits for the next message. A channel call enqueues under the
 * lock of the class's ThreadQ and sets the "messages pending" bit. A handler call takes the same
 * lock, parks in the ThreadQ while no message is pending, and is woken when the scan sees both the
 * waiter bit and the message bit set. Main creates one PingPong, one Pong and one Ping, then
 * starts each body on its own thread with the other side's handler and channel for four rounds.
 */
using System;
using System.Threading;
using System.Runtime.Serialization;
using MCSharp;

[Serializable]
public class Pong : ISerializable
{
    public channel toPong;
    public handler getPong;

    /// <summary>
    /// Bit 1 marks a thread waiting in the handler and bit 2 marks queued messages on toPong. Mask
    /// 3 means both are set, which is the state the scan looks for before waking a waiter.
    /// </summary>
    private const int mcsharp_mask_getPong = 1;
    private const int mcsharp_mask_toPong = 2;
    private const int mcsharp_mask_getPongtoPong = 3;

    [NonSerialized]
    private BitMask mcsharpBitMaskgetPongtoPong = new BitMask();

    [NonSerialized]
    private ThreadQ mcsharpQueuegetPong;

    public Pong()
    {
        mcsharp_initiate();
    }

    /// <summary>
    /// Deserialization goes through Serialization.UnPack rather than mcsharp_initiate, so no new id
    /// is registered here.
    /// </summary>
    public Pong(SerializationInfo info, StreamingContext context)
    {
        Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        Serialization.Pack(info, context, this);
    }

    public void mcsharp_initiate()
    {
        System.Threading.Monitor.Enter(CommExec.Objects);
        // Each id is the registry size plus one, taken under the registry's monitor; with two
        // objects already registered, this one gets 3.
        int mcsInstanceID = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(mcsInstanceID, this);
        System.Threading.Monitor.Exit(CommExec.Objects);

        // The channel and handler receive this object's id and the name of the method in this
        // class that backs each one.
        toPong = new channel(this, mcsInstanceID, "mcsharpChanneltoPong");
        mcsharpQueuegetPong = new ThreadQ();
        getPong = new handler(this, mcsInstanceID, "mcsharpHandlergetPong");
    }

    private void scangetPongtoPong()
    {
        // A parked thread is woken only when a waiter and a message are both present (mask 3);
        // either bit alone does nothing.
        if (mcsharpBitMaskgetPongtoPong.match(mcsharp_mask_getPongtoPong))
        {
            /* wake up the thread blocked in the handler */
            mcsharpQueuegetPong.wakeup();
        }
    }

    /// <summary>
    /// OneWay lets a remoting caller send without waiting for this method to return.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChanneltoPong(string m)
    {
        lock(mcsharpQueuegetPong)
        {
            toPong.Enqueue(new object[]{m});
            // The bit is set and the scan run only when the channel goes from empty to non-empty.
            // Later messages just queue, since the handler clears the bit only once Count reaches
            // 0.
            if (!(mcsharpBitMaskgetPongtoPong.match(mcsharp_mask_toPong)))
            {
                mcsharpBitMaskgetPongtoPong.set(mcsharp_mask_toPong);
                scangetPongtoPong();
            }
        }
    }

    public string mcsharpHandlergetPong()
    {
        System.Threading.Monitor.Enter(mcsharpQueuegetPong);
        // If bit 1 is already set, another caller is waiting, so this one parks first instead of
        // taking a message ahead of it.
        bool blocked = mcsharpBitMaskgetPongtoPong.match(mcsharp_mask_getPong);
        while (true)
        {
            if (blocked)
            {
                mcsharpQueuegetPong.yield(mcsharpQueuegetPong);
                // After waking, the waiter bit is cleared once no other thread is left parked in
                // the queue.
                if (mcsharpQueuegetPong.empty)
                {
                     mcsharpBitMaskgetPongtoPong.clear(mcsharp_mask_getPong);
                }
            }
            if (mcsharpBitMaskgetPongtoPong.match(mcsharp_mask_toPong))
            {
                object[] m = (object[])(toPong.Dequeue());
                string m1 = (string)(m[0]);
                // Clearing bit 2 on the last message lets the next send see the empty-to-non-empty
                // transition and scan again.
                if (toPong.Count == 0)
                {
                     mcsharpBitMaskgetPongtoPong.clear(mcsharp_mask_toPong);
                }
                // The rescan wakes another parked thread if messages remain. The monitor is
                // released only after that, just before the string is returned.
                scangetPongtoPong();
                System.Threading.Monitor.Exit(mcsharpQueuegetPong);
                return m1;
            }
            // With no message yet, the thread marks itself as a waiter and loops to park. A later
            // channel call sets bit 2, the scan sees mask 3 and wakes this thread.
            mcsharpBitMaskgetPongtoPong.set(mcsharp_mask_getPong);
            blocked = true;
        }
    }

    private void mcsharppongBody(handler getPing, channel toPing)
    {
        // Each of four rounds sends "ping..." to Ping, then prints what this object's own handler
        // returns once Ping's "pong..." arrives, then pauses one second.
        for(int i = 0; i<4; i++)
        {
            toPing.Send(new object[]{"ping..."}) ;
            System.Console.WriteLine(getPong.Get());
            Thread.Sleep(1000);
        }
    }

    public void pong(handler getPing, channel toPing)
    {      
        // ThreadStart takes no arguments, so the endpoints travel in a private holder whose run
        // method calls the body; pong returns as soon as the thread is started.
        McsharpPrivateClasspong thispong = new McsharpPrivateClasspong(this, getPing, toPing);
        ThreadStart thispong2 = new ThreadStart(thispong.run);
        Thread thispong1 = new Thread(thispong2);
        thispong1.Start();
    }

    private class McsharpPrivateClasspong
    {
        private Pong  parent;
        private handler getPing;        private channel toPing;        
        public McsharpPrivateClasspong(Pong parent, handler getPing, channel toPing)
        {
            this.parent = parent;
            this.getPing = getPing;            this.toPing = toPing;        
        }
        public void run()
        {
            // The affinity mask is applied on the new thread before the body runs.
            MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharppongBody(getPing, toPing);
        }
    }
} 
/// <summary>
/// Mirrors Pong with the roles reversed: its channel receives the "ping..." messages and its body
/// answers them.
/// </summary>
[Serializable]
public class Ping : ISerializable
{
    public channel toPing;
    public handler getPing;

    private const int mcsharp_mask_getPing = 1;
    private const int mcsharp_mask_toPing = 2;
    private const int mcsharp_mask_getPingtoPing = 3;

    [NonSerialized]
    private BitMask mcsharpBitMaskgetPingtoPing = new BitMask();

    [NonSerialized]
    private ThreadQ mcsharpQueuegetPing;

    public Ping()
    {
        mcsharp_initiate();
    }

    public Ping(SerializationInfo info, StreamingContext context)
    {
        Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        Serialization.Pack(info, context, this);
    }

    public void mcsharp_initiate()
    {
        System.Threading.Monitor.Enter(CommExec.Objects);
        int mcsInstanceID = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(mcsInstanceID, this);
        System.Threading.Monitor.Exit(CommExec.Objects);

        toPing = new channel(this, mcsInstanceID, "mcsharpChanneltoPing");
        mcsharpQueuegetPing = new ThreadQ();
        getPing = new handler(this, mcsInstanceID, "mcsharpHandlergetPing");
    }

    private void scangetPingtoPing()
    {
        if (mcsharpBitMaskgetPingtoPing.match(mcsharp_mask_getPingtoPing))
        {
            /* wake up the thread blocked in the handler */
            mcsharpQueuegetPing.wakeup();
        }
    }

    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChanneltoPing(string m)
    {
        lock(mcsharpQueuegetPing)
        {
            toPing.Enqueue(new object[]{m});
            if (!(mcsharpBitMaskgetPingtoPing.match(mcsharp_mask_toPing)))
            {
                mcsharpBitMaskgetPingtoPing.set(mcsharp_mask_toPing);
                scangetPingtoPing();
            }
        }
    }

    public string mcsharpHandlergetPing()
    {
        System.Threading.Monitor.Enter(mcsharpQueuegetPing);
        bool blocked = mcsharpBitMaskgetPingtoPing.match(mcsharp_mask_getPing);
        while (true)
        {
            if (blocked)
            {
                mcsharpQueuegetPing.yield(mcsharpQueuegetPing);
                if (mcsharpQueuegetPing.empty)
                {
                     mcsharpBitMaskgetPingtoPing.clear(mcsharp_mask_getPing);
                }
            }
            if (mcsharpBitMaskgetPingtoPing.match(mcsharp_mask_toPing))
            {
                object[] m = (object[])(toPing.Dequeue());
                string m1 = (string)(m[0]);
                if (toPing.Count == 0)
                {
                     mcsharpBitMaskgetPingtoPing.clear(mcsharp_mask_toPing);
                }
                scangetPingtoPing();
                System.Threading.Monitor.Exit(mcsharpQueuegetPing);
                return m1;
            }
            mcsharpBitMaskgetPingtoPing.set(mcsharp_mask_getPing);
            blocked = true;
        }
    }

    private void mcsharppingBody(handler getPong, channel toPong)
    {
        // Each round first waits on this object's own handler for a "ping...", prints it, sleeps a
        // second, then sends "pong...". The two bodies therefore alternate for four rounds.
        for(int i = 0; i<4; i++)
        {
            System.Console.WriteLine(getPing.Get());
            Thread.Sleep(1000);
            toPong.Send(new object[]{"pong..."}) ;
        }
    }

    public void ping(handler getPong, channel toPong)
    {      
        McsharpPrivateClassping thisping = new McsharpPrivateClassping(this, getPong, toPong);
        ThreadStart thisping2 = new ThreadStart(thisping.run);
        Thread thisping1 = new Thread(thisping2);
        thisping1.Start();
    }

    private class McsharpPrivateClassping
    {
        private Ping  parent;
        private handler getPong;        private channel toPong;        
        public McsharpPrivateClassping(Ping parent, handler getPong, channel toPong)
        {
            this.parent = parent;
            this.getPong = getPong;            this.toPong = toPong;        
        }
        public void run()
        {
            MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharppingBody(getPong, toPong);
        }
    }
}

[Serializable]
public class PingPong : ISerializable
{
    public PingPong()
    {
        mcsharp_initiate();
    }

    public PingPong(SerializationInfo info, StreamingContext context)
    {
        Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        Serialization.Pack(info, context, this);
    }

    /// <summary>
    /// PingPong has no channels or handlers, so initiation only registers it in CommExec.Objects to
    /// give it an id.
    /// </summary>
    public void mcsharp_initiate()
    {
        System.Threading.Monitor.Enter(CommExec.Objects);
        int mcsInstanceID = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(mcsInstanceID, this);
        System.Threading.Monitor.Exit(CommExec.Objects);

    }

    public static void Main(string[] args)
    {
        // If Session.Init reports failure, the program returns without running the exchange or
        // calling FinalizeIt.
        if (Session.Init(args) == false)
            return;
        
        Main_MCSharp_Wrapper(args);
        
        Session.FinalizeIt();
    }
    private static void Main_MCSharp_Wrapper(string[] args)
    {
        PingPong p = new PingPong();
        
        Pong pong = new Pong();
        
        Ping ping = new Ping();

        // Each side gets the other side's handler and channel. Pong is started first, and its
        // opening "ping..." goes into Ping's channel queue.
        pong.pong(ping.getPing, ping.toPing);
        ping.ping(pong.getPong, pong.toPong);
        
        // Waits for Enter, so FinalizeIt is not reached while the two worker threads may still be
        // exchanging messages.
        Console.ReadLine();
    }
}
