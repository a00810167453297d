/*
 * Provides two signal queues between neighbouring workers, one per direction, where each signal
 * carries no data. Each direction has a channel method that queues a signal and a handler method
 * that waits for one and removes it. The channel and handler objects are created with the names of
 * these methods. Each direction has its own ThreadQ, which also serves as its lock, and its own
 * BitMask, so the two directions never share a lock.
 */
using System;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable]
[Mobile()]
public class Communicator
{
    public channel toUp;
    public handler fromDown;
    public channel toDown;
    public handler fromUp;

    public Communicator()
    {
        mcsharp_initiate();
    }

    /// <summary>
    /// Worker k+1 sends toUp and worker k takes it with fromDown; worker k sends toDown and worker
    /// k+1 takes it with fromUp. Each Get takes one earlier Send and waits if none is queued.
    /// </summary>
    public void mcsharp_initiate()
    {
        int id;
        lock (CommExec.Objects)
        {
            // Ids start at 1 and equal the registry size plus one; the lock keeps two constructors
            // from taking the same id.
            id = CommExec.Objects.Count + 1;
            CommExec.Objects.Add(id, this);
        }
        toUp = new channel(this, id, "mcsharpChanneltoUp");
        // Each ThreadQ is created before its handler, and it is the lock for both methods of its
        // direction.
        mcsharpQueuefromDown = new ThreadQ();
        fromDown = new handler(this, id, "mcsharpHandlerfromDown");
        toDown = new channel(this, id, "mcsharpChanneltoDown");
        mcsharpQueuefromUp = new ThreadQ();
        fromUp = new handler(this, id, "mcsharpHandlerfromUp");
    }

    [NonSerialized] private ThreadQ mcsharpQueuefromDown;
    /// <summary>
    /// Bit 1 records that a Get is waiting and bit 2 that at least one Send is queued; 3 covers
    /// both.
    /// </summary>
    const int mcsharp_mask_fromDown = 1;
    const int mcsharp_mask_toUp = 2;
    const int mcsharp_mask_fromDowntoUp = 3;
    [NonSerialized] private BitMask mcsharpBitMaskfromDowntoUp = new BitMask();

    /// <summary>
    /// Calls wakeup only when both bits are set, that is, when a signal is queued and a Get is
    /// waiting for it.
    /// </summary>
    void scanfromDowntoUp()
    {
        if (mcsharpBitMaskfromDowntoUp.match(mcsharp_mask_fromDowntoUp))
        {
            mcsharpQueuefromDown.wakeup();
        }
    }

    [OneWay]
    public void mcsharpChanneltoUp()
    {
        lock (mcsharpQueuefromDown)
        {
            // The empty array is the whole message; only the number of queued entries matters.
            toUp.Enqueue(new object[] {});
            // Only the first queued signal sets bit 2 and scans; later Sends find the bit already
            // set and just add to the queue.
            if (!mcsharpBitMaskfromDowntoUp.match(mcsharp_mask_toUp))
            {
                mcsharpBitMaskfromDowntoUp.set(mcsharp_mask_toUp);
                scanfromDowntoUp();
            }
        }
    }

    public void mcsharpHandlerfromDown()
    {
        lock (mcsharpQueuefromDown)
        {
            // A new Get waits first whenever other Gets are already waiting, so it lines up behind
            // them instead of taking the signal first.
            bool waiting = mcsharpBitMaskfromDowntoUp.match(mcsharp_mask_fromDown);
            while (true)
            {
                if (waiting)
                {
                    mcsharpQueuefromDown.yield(mcsharpQueuefromDown);
                    if (mcsharpQueuefromDown.empty)
                    {
                        mcsharpBitMaskfromDowntoUp.clear(mcsharp_mask_fromDown);
                    }
                }
                if (mcsharpBitMaskfromDowntoUp.match(mcsharp_mask_toUp))
                {
                    toUp.Dequeue();
                    // Bit 2 stays set while signals remain: after two Sends and one Get, Count is
                    // 1 and the bit is still set.
                    if (toUp.Count == 0)
                    {
                        mcsharpBitMaskfromDowntoUp.clear(mcsharp_mask_toUp);
                    }
                    // Rescanning passes any signal still queued to the next waiting Get.
                    scanfromDowntoUp();
                    return;
                }
                // No signal is queued, so this Get marks itself as waiting and loops back to wait.
                mcsharpBitMaskfromDowntoUp.set(mcsharp_mask_fromDown);
                waiting = true;
            }
        }
    }

    /// <summary>
    /// Mirrors the toUp and fromDown pair above, with its own queue, lock and mask.
    /// </summary>
    [NonSerialized] private ThreadQ mcsharpQueuefromUp;
    const int mcsharp_mask_fromUp = 1;
    const int mcsharp_mask_toDown = 2;
    const int mcsharp_mask_fromUptoDown = 3;
    [NonSerialized] private BitMask mcsharpBitMaskfromUptoDown = new BitMask();

    void scanfromUptoDown()
    {
        if (mcsharpBitMaskfromUptoDown.match(mcsharp_mask_fromUptoDown))
        {
            mcsharpQueuefromUp.wakeup();
        }
    }

    [OneWay]
    public void mcsharpChanneltoDown()
    {
        lock (mcsharpQueuefromUp)
        {
            toDown.Enqueue(new object[] {});
            if (!mcsharpBitMaskfromUptoDown.match(mcsharp_mask_toDown))
            {
                mcsharpBitMaskfromUptoDown.set(mcsharp_mask_toDown);
                scanfromUptoDown();
            }
        }
    }

    public void mcsharpHandlerfromUp()
    {
        lock (mcsharpQueuefromUp)
        {
            bool waiting = mcsharpBitMaskfromUptoDown.match(mcsharp_mask_fromUp);
            while (true)
            {
                if (waiting)
                {
                    mcsharpQueuefromUp.yield(mcsharpQueuefromUp);
                    if (mcsharpQueuefromUp.empty)
                    {
                        mcsharpBitMaskfromUptoDown.clear(mcsharp_mask_fromUp);
                    }
                }
                if (mcsharpBitMaskfromUptoDown.match(mcsharp_mask_toDown))
                {
                    toDown.Dequeue();
                    if (toDown.Count == 0)
                    {
                        mcsharpBitMaskfromUptoDown.clear(mcsharp_mask_toDown);
                    }
                    scanfromUptoDown();
                    return;
                }
                mcsharpBitMaskfromUptoDown.set(mcsharp_mask_fromUp);
                waiting = true;
            }
        }
    }
}
