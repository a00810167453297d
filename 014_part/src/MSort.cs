/*
 * Sorts a range of a two-row int array with a merge sort whose upper levels run on separate
 * threads. sort starts a thread that runs mcsharpsortBody. While myNumber is below P, that body
 * splits the range and starts two child MSort tasks that report to its own sendStop. It then waits
 * for two getStop messages and merges the halves; otherwise it falls back to the sequential
 * local_sort. A range finished at a given level ends up in row level of x, and each task announces
 * completion by sending one empty message on the channel c it was given.
 */
using System;
using System.Threading;
using MCSharp;
[System.Serializable]
public class MSort: System.Runtime.Serialization.ISerializable {
    /// <summary>
    /// Completion channel handed to child tasks; each message sent on it is queued until a
    /// getStop.Get takes it.
    /// </summary>
    public  MCSharp.channel sendStop ;
    public  MCSharp.handler getStop ;
    [System.NonSerialized]
    private MCSharp.ThreadQ mcsharpQueuegetStop = default( MCSharp.ThreadQ) ;
    /// <summary>
    /// Bit 1 marks getters waiting in the queue, bit 2 marks at least one queued sendStop message,
    /// and 3 means both.
    /// </summary>
    private const int mcsharp_mask_getStop = 1;
    private const int mcsharp_mask_sendStop = 2;
    private const int mcsharp_mask_getStopsendStop = 3;
    [System.NonSerialized]
    private MCSharp.BitMask mcsharpBitMaskgetStopsendStop = default( MCSharp.BitMask) ;

    public MSort () {
        mcsharp_initiate ();
    }

    /// <summary>
    /// Rebuilds the object through MCSharp.Serialization without calling mcsharp_initiate.
    /// </summary>
    public MSort (  System.Runtime.Serialization.SerializationInfo info,  System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.UnPack (info, context, this);
    }

    public void GetObjectData (  System.Runtime.Serialization.SerializationInfo info,  System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.Pack (info, context, this);
    }

    /// <summary>
    /// Registers this object in the shared CommExec.Objects table under index Count + 1 (so the
    /// first is 1) while holding its monitor, then binds the channel and handler to that index; the
    /// strings match the method names mcsharpChannelsendStop and mcsharpHandlergetStop below.
    /// </summary>
    public void mcsharp_initiate () {
        Monitor.Enter (MCSharp.CommExec.Objects);
        int ind = MCSharp.CommExec.Objects.Count + 1;
        MCSharp.CommExec.Objects.Add (ind, this);
        Monitor.Exit (MCSharp.CommExec.Objects);
        sendStop = new MCSharp.channel (this, ind, "mcsharpChannelsendStop");
        mcsharpQueuegetStop = new MCSharp.ThreadQ ();
        getStop = new MCSharp.handler (this, ind, "mcsharpHandlergetStop");
    }

    /// <summary>
    /// Body of one task: with P = 4 the root (myNumber 1) splits, its children get 2 and split
    /// again, and their children get 4 and sort locally, giving four sequential leaves. Children
    /// work on the disjoint halves [m,n) and [n,k), so they share x without overlapping.
    /// </summary>
    private void mcsharpsortBody (int myNumber,int level,int m,int k,int[,] x,int  P,MCSharp.channel  c) {
        if (myNumber < P) {
            // A single element sits in row 0; as in local_sort, it is copied when the parent
            // reads it from row 1.
            if (m + 1 == k) {
                if (level == 1)
                    x[1, m] = x[0, m];
                c.Send (new object[0]);
            }
            else {
                int new_level = 1 - level;
                int n = m + (k - m) / 2;
                // Children sort into the other row so the merge below can move both halves back
                // into row level.
                new  MSort().sort(myNumber * 2, new_level, m, n, x, P, sendStop);
                new  MSort().sort(myNumber * 2, new_level, n, k, x, P, sendStop);
                // One Get per child; the merge must not start until both halves are done.
                for (int i = 0; i < 2; i++) {
                    getStop.Get();
                }
                merge(new_level, m, n, k, x);
                c.Send (new object[0]);
            }
        }
        else {
            local_sort(level, m, k, x);
            c.Send (new object[0]);
        }
    }

    /// <summary>
    /// Returns as soon as the thread is started; the caller learns of completion only through the
    /// message sent on c.
    /// </summary>
    public  void sort(int myNumber,int level,int m,int k,int[,] x,int  P,MCSharp.channel  c) {
        MSort.McsharpPrivateClasssort  mcsharpLocalClasssort = new MSort.McsharpPrivateClasssort  (this, myNumber, level, m, k, x, P, c);
        System.Threading.ThreadStart  mcsharpThreadClasssort;
        mcsharpThreadClasssort = new System.Threading.ThreadStart  (mcsharpLocalClasssort.run);
        new Thread (mcsharpThreadClasssort).Start ();
    }

    private class McsharpPrivateClasssort {
        private MSort parent;
        private int myNumber;
        private int level;
        private int m;
        private int k;
        private int[,] x;
        private int  P;
        private MCSharp.channel  c;

        public McsharpPrivateClasssort(  MSort parent,  int myNumber,  int level,  int m,  int k,  int[,] x,  int  P,  MCSharp.channel  c) {
            this.parent = parent;
            this.myNumber = myNumber;
            this.level = level;
            this.m = m;
            this.k = k;
            this.x = x;
            this.P = P;
            this.c = c;
        }

        public void run() {
            MCSharp.ThreadManager.SetThreadAffinityMask ();
            parent.mcsharpsortBody(myNumber, level, m, k, x, P, c);
        }
    }

    /// <summary>
    /// Wakes one queued getter only when both a waiting getter and a pending message are marked.
    /// </summary>
    private void scangetStopsendStop () {
        if (mcsharpBitMaskgetStopsendStop.match (mcsharp_mask_getStopsendStop)) {
            mcsharpQueuegetStop.wakeup ();
        }
    }

    [System.Runtime.Remoting.Messaging.OneWayAttribute()]
    public void mcsharpChannelsendStop () {
        lock (mcsharpQueuegetStop) {
            sendStop.Enqueue (new object[0]);
            if (!mcsharpBitMaskgetStopsendStop.match (mcsharp_mask_sendStop)) {
                mcsharpBitMaskgetStopsendStop.set (mcsharp_mask_sendStop);
                scangetStopsendStop ();
            }
        }
    }

    /// <summary>
    /// Blocking receive: a caller first yields behind any getters already waiting, then loops until
    /// a message is pending, takes one, clears the pending bit once no messages remain, and rescans
    /// so another waiter can proceed if messages are left.
    /// </summary>
    public void mcsharpHandlergetStop () {
        Monitor.Enter (mcsharpQueuegetStop);
        if (mcsharpBitMaskgetStopsendStop.match (mcsharp_mask_getStop)) {
            mcsharpQueuegetStop.yield (mcsharpQueuegetStop);
            if (mcsharpQueuegetStop.empty) {
                mcsharpBitMaskgetStopsendStop.clear (mcsharp_mask_getStop);
            }
        }
        while (!mcsharpBitMaskgetStopsendStop.match (mcsharp_mask_sendStop)) {
            mcsharpBitMaskgetStopsendStop.set (mcsharp_mask_getStop);
            mcsharpQueuegetStop.yield (mcsharpQueuegetStop);
            if (mcsharpQueuegetStop.empty) {
                mcsharpBitMaskgetStopsendStop.clear (mcsharp_mask_getStop);
            }
        }
        object[] margs = (object[])sendStop.Dequeue ();
        if (sendStop.Count == 0) {
            mcsharpBitMaskgetStopsendStop.clear (mcsharp_mask_sendStop);
        }
        scangetStopsendStop ();
        Monitor.Exit (mcsharpQueuegetStop);
        return ;
    }

    /// <summary>
    /// Sequential version: the result for [m,k) lands in row level, by sorting each half into the
    /// other row and merging back. Example: level 0, m=0, k=3 copies [0,1) into row 1, sorts [1,3)
    /// into row 1, then merges both into row 0.
    /// </summary>
    public void local_sort(int level,int m,int k,int[,] x) {
        int new_level = 1 - level;
        // An empty range (a count of 0) has nothing to sort.
        if (m == k)
            return;
        if (m + 1 == k) {
            if (level == 1)// When new_level == 0
                x[1, m] = x[0, m];// copy
            return;
        }
        int n = m + (k - m) / 2;
        local_sort(new_level, m, n, x);
        local_sort(new_level, n, k, x);
        merge(new_level, m, n, k, x);
    }

    /// <summary>
    /// Merges two sorted runs from row from into row 1 - from over [m,k); equal values are taken
    /// from the right run first. Example: row from holding 1,4 | 2,3 with m=0, n=2, k=4 writes
    /// 1,2,3,4 to the other row.
    /// </summary>
    public static void merge(int from,int  m,
    int  n,int  k,int[,] x) {
        // merge from [from] to [1-from]
        // in place of [m,n) U [n,k)
        int i, j, tmp;
        int into = 1 - from;
        i = m;
        j = n;
        tmp = m;
        while (tmp < k) {
            if (i == n) {
                // left[m,n) is empty so
                // move the rest of the right side to the target.
                while (j < k) {
                    x[into, tmp] = x[from, j];
                    j++;
                    tmp++;
                }
            } else if (j == k) {
                // right[n,k) is empty so
                // move the rest of the left side to the target.
                while (i < n) {
                    x[into, tmp] = x[from, i];
                    i++;
                    tmp++;
                }
            } else {
                if (x[from, i] < x[from, j]) {
                    x[into, tmp] = x[from, i];
                    i++;
                } else {
                    x[into, tmp] = x[from, j];
                    j++;
                }
                tmp++;
            }
        }
    }
}//End of class MSort
