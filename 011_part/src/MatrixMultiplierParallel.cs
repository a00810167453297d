/*
 * Multiplies two random square matrices in parallel by splitting the result's rows into contiguous
 * bands, each computed on its own thread. Each thread then posts 0 on the sendStop channel, and
 * Main calls getStop once per band to wait for all of them. The sendStop/getStop pair is a join: a
 * bit mask records pending sendStop messages and blocked getStop callers, and when both are
 * present a blocked caller is woken to consume one message.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using MCSharp;

[Serializable]
public class MatrixMultiplierParallel : ISerializable
{
    public channel sendStop;
    public handler getStop;

    [NonSerialized]
    private ThreadQ mcsharpQueuegetStop;

    /// <summary>
    /// Bit 1 marks a blocked getStop caller, bit 2 a queued sendStop message; 3 is both, the
    /// condition for waking a caller.
    /// </summary>
    private const int mcsharp_mask_getStop = 1;
    private const int mcsharp_mask_sendStop = 2;
    private const int mcsharp_mask_getStopsendStop = 3;

    [NonSerialized]
    private BitMask mcsharpBitMaskgetStopsendStop = default(BitMask);

    public MatrixMultiplierParallel()
    {
        mcsharp_initiate();
    }

    public MatrixMultiplierParallel(SerializationInfo info, StreamingContext context)
    {
        MCSharp.Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        MCSharp.Serialization.Pack(info, context, this);
    }

    /// <summary>
    /// Registers the object under the next id (current count plus one, taken under the lock so ids
    /// don't repeat), then builds the channel and handler from that id and the names of the methods
    /// below.
    /// </summary>
    public void mcsharp_initiate()
    {
        int id;
        lock (CommExec.Objects)
        {
            id = CommExec.Objects.Count + 1;
            CommExec.Objects.Add(id, this);
        }
        sendStop = new channel(this, id, "mcsharpChannelsendStop");
        mcsharpQueuegetStop = new ThreadQ();
        getStop = new handler(this, id, "mcsharpHandlergetStop");
    }

    /// <summary>
    /// Wakes one thread queued in getStop only when a caller is waiting and a message is queued.
    /// </summary>
    private void scangetStopsendStop()
    {
        if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
        {
            mcsharpQueuegetStop.wakeup();
        }
    }

    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendStop(int x)
    {
        lock (mcsharpQueuegetStop)
        {
            sendStop.Enqueue(new object[] { x });
            // The bit is set and a rescan made only on the first queued message; later messages
            // just add to the queue.
            if (!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
            {
                mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
                scangetStopsendStop();
            }
        }
    }

    public int mcsharpHandlergetStop()
    {
        lock (mcsharpQueuegetStop)
        {
            // If another caller is already blocked, this caller queues behind it instead of taking
            // a message first.
            bool waiting = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
            while (true)
            {
                if (waiting)
                {
                    mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
                    // The last waiter to leave clears the waiting bit so later sends don't try to
                    // wake nobody.
                    if (mcsharpQueuegetStop.empty)
                    {
                        mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
                    }
                }
                if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
                {
                    object[] message = (object[])sendStop.Dequeue();
                    int x = (int)message[0];
                    // The message bit stays set while messages remain, and the rescan can wake the
                    // next blocked caller for them.
                    if (sendStop.Count == 0)
                    {
                        mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
                    }
                    scangetStopsendStop();
                    return x;
                }
                mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
                waiting = true;
            }
        }
    }

    /// <summary>
    /// Each thread writes only rows from..to-1 of C, so bands don't overlap; += relies on C
    /// starting at zero.
    /// </summary>
    private void mcsharpMultiplyBody(int N, double[,] A, double[,] B, double[,] C, int from, int to, channel sendStop)
    {
        for (int i = from; i < to; i++)
        {
            for (int j = 0; j < N; j++)
            {
                for (int k = 0; k < N; k++)
                {
                    C[i, j] += A[i, k] * B[k, j];
                }
            }
        }
        // Signal to 0 indicates thread completion
        sendStop.Send(new object[] { 0 });
    }

    public void Multiply(int N, double[,] A, double[,] B, double[,] C, // Input and output matrices
        int from, int to, // Range of rows to be calculated
        channel sendStop)
    {
        new Thread(() => {
            ThreadManager.SetThreadAffinityMask();
            mcsharpMultiplyBody(N, A, B, C, from, to, sendStop);
        }).Start();
    }

    public static void Main(string[] args) {
        if (!Session.Init(args)) {
            return;
        }
        Main_MCSharp_Wrapper(args);
        Session.FinalizeIt();
    }

    private static void Main_MCSharp_Wrapper(string[] args) {
        if (args.Length < 2) {
            Console.WriteLine("Usage: matrixmult.exe <size> <parts>");
            return;
        }
        int size = Convert.ToInt32(args[0]);
        int parts = Convert.ToInt32(args[1]);
        double[,] a = new double[size, size];
        double[,] b = new double[size, size];
        double[,] c = new double[size, size];
        Random rand = new Random();
        for (int i = 0; i < size; i++) {
            for (int j = 0; j < size; j++) {
                a[i, j] = rand.NextDouble();
                b[i, j] = rand.NextDouble();
                c[i, j] = 0;
            }
        }
        int n = size / parts;
        int k = size % parts;
        int from = 0;
        int to;
        MatrixMultiplierParallel ms = new MatrixMultiplierParallel();
        DateTime start = DateTime.Now;
        for (int i = 0; i < parts; i++) {
            // The remainder k is spread one extra row over the first k bands, e.g. size 10, parts
            // 3 gives n 3, k 1 and bands 0–4, 4–7, 7–10.
            to = from + n + ((i < k) ? 1 : 0);
            ms.Multiply(size, a, b, c, from, to, ms.sendStop);
            from = to;
        }
        // One getStop per band blocks until that many completion messages have arrived, so the
        // timing covers all threads.
        for (int i = 0; i < parts; i++) {
            ms.getStop.Get(new object[0]);
        }
        Console.WriteLine("Matrix size: {0}, Number of parts: {1}.", size, parts);
        Console.WriteLine("Elapsed time " + (DateTime.Now - start).TotalSeconds + " sec.");
    }
}
