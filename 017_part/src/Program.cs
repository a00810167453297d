/*
 * Makes the main thread wait until a consumer signals completion, by pairing each message sent on
 * the finish channel with one call to isFinished. Pending finish messages and waiting isFinished
 * callers are each tracked as one bit in a shared mask, guarded by the monitor of the thread
 * queue. When both bits are set, the scan wakes the queue. Each object registers itself in
 * CommExec.Objects on construction, and its channel and handler are bound to that id.
 */
using MCSharp;
using System;
using System.Runtime.Remoting.Messaging;
using System.Threading;


[Serializable]
public class Program : System.Runtime.Serialization.ISerializable
{
    public channel finish;
    public handler isFinished;

    [NonSerialized]
    ThreadQ mcsharpQueueisFinished;

    public Program()
    {
        mcsharp_initiate();
    }

    public void mcsharp_initiate()
    {
        Monitor.Enter(CommExec.Objects);
        // The id is the count plus one, computed and added while holding the monitor; with two
        // objects registered, the next gets 3.
        int objectId = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(objectId, this);
        Monitor.Exit(CommExec.Objects);

        finish = new channel(this, objectId, "mcsharpChannelfinish");
        this.mcsharpQueueisFinished = new ThreadQ();
        isFinished = new handler(this, objectId, "mcsharpHandlerisFinished");
    }

    const int mcsharp_mask_isFinished = 1;
    const int mcsharp_mask_finish = 2;
    /// <summary>
    /// Equals 3, meaning both a finish message and a waiting caller are present.
    /// </summary>
    const int mcsharp_mask_isFinishedfinish = mcsharp_mask_isFinished + mcsharp_mask_finish;

    void scanisFinishedfinish()
    {
        if (mcsharpBitMaskisFinishedfinish.match(mcsharp_mask_isFinishedfinish))
        {
            mcsharpQueueisFinished.wakeup();
        }
    }

    [OneWay]
    public void mcsharpChannelfinish()
    {
        object thisLock = mcsharpQueueisFinished;

        lock (thisLock)
        {
            finish.Enqueue(new object[0]);

            // The bit is set only when the queue had no pending message, so later messages simply
            // queue.
            if (!mcsharpBitMaskisFinishedfinish.match(mcsharp_mask_finish))
            {
                mcsharpBitMaskisFinishedfinish.set(mcsharp_mask_finish);

                scanisFinishedfinish();
            }
        }
    }


    [NonSerialized]
    BitMask mcsharpBitMaskisFinishedfinish = new BitMask();

    public void mcsharpHandlerisFinished()
    {
        Monitor.Enter(mcsharpQueueisFinished);

        // If another caller is already flagged as waiting, this caller yields first too.
        bool mustWait = mcsharpBitMaskisFinishedfinish.match(mcsharp_mask_isFinished);

        while (true)
        {
            if (mustWait)
            {
                mcsharpQueueisFinished.yield(mcsharpQueueisFinished);

                // Clears the waiting bit only when no other caller remains queued.
                if (mcsharpQueueisFinished.empty)
                {
                    mcsharpBitMaskisFinishedfinish.clear(mcsharp_mask_isFinished);
                }
            }

            if (mcsharpBitMaskisFinishedfinish.match(mcsharp_mask_finish))
            {
                object[] channelArgs = (object[])finish.Dequeue();

                // The finish bit stays set while messages remain, so each handler call consumes
                // exactly one message.
                if (finish.Count == 0)
                {
                    mcsharpBitMaskisFinishedfinish.clear(mcsharp_mask_finish);
                }

                scanisFinishedfinish();

                Monitor.Exit(mcsharpQueueisFinished);

                return;
            }

            // No message yet, so flag a waiting caller and loop back to yield.
            mcsharpBitMaskisFinishedfinish.set(mcsharp_mask_isFinished);

            mustWait = true;
        }
    }

    public static void Main(string[] args)
    {
        if (!Session.Init(args))
        {
            return;
        }
        Main_MCSharp_Wrapper(args);
        Session.FinalizeIt();
    }

    static void Main_MCSharp_Wrapper(string[] args)
    {
        Program p1=new Program();
        Consumer c1=new Consumer();
        Producer p=new Producer();

        // The producer feeds the consumer's data, the consumer gets the finish channel to signal
        // with, and Main then blocks on isFinished.
        p.produce(c1.data);
        c1.consume(p1.finish);
        p1.isFinished.Get(new object[0]);
        Console.WriteLine("Finished!");
    }


    public Program(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.Pack(info, context, this);
    }

}
