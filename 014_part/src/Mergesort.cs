/*
 * Reads integers from a text file, sorts them with MSort using P as the task-number threshold,
 * writes them to sorted.out and prints the time each phase takes. Main sets up the MCSharp
 * session, runs the work and finalises the session. The work creates a Mergesort object only for
 * its sendStop/getStop pair. The root MSort task sends on that channel when done, and getStop.Get
 * blocks the main thread until then. The join logic below matches MSort's: a bitmask records
 * waiting getters and pending messages, guarded by the queue object's lock.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using MCSharp;
[System.Serializable]
public class Mergesort: System.Runtime.Serialization.ISerializable {
    public  MCSharp.channel sendStop ;
    public  MCSharp.handler getStop ;
    [System.NonSerialized]
    private MCSharp.ThreadQ mcsharpQueuegetStop = default( MCSharp.ThreadQ) ;
    private const int mcsharp_mask_getStop = 1;
    private const int mcsharp_mask_sendStop = 2;
    private const int mcsharp_mask_getStopsendStop = 3;
    [System.NonSerialized]
    private MCSharp.BitMask mcsharpBitMaskgetStopsendStop = default( MCSharp.BitMask) ;

    public Mergesort () {
        mcsharp_initiate ();
    }

    public Mergesort (  System.Runtime.Serialization.SerializationInfo info,  System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.UnPack (info, context, this);
    }

    public void GetObjectData (  System.Runtime.Serialization.SerializationInfo info,  System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.Pack (info, context, this);
    }

    /// <summary>
    /// Same registration as in MSort: the index is Count + 1, taken under the table's monitor, and
    /// the channel and handler are bound to it.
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

    public static void Main(String[] args) {
        // When session setup fails, Main returns without reading or sorting.
        if(!MCSharp.Session.Init(args)) {
        return ;
        }
        Main_MCSharp_Wrapper(args);
        MCSharp.Session.FinalizeIt();
    }

    private static void Main_MCSharp_Wrapper(String[] args) {
        int i;
        int j;
        int n_per_write;// Number of written data.
        // P defaults to 1, which makes the root task sort everything sequentially.
        int P = 1;
        int buff_size = 10000;// Buffer size for output file
        string file_name = "InputData.in";//Input data filename.
        DateTime t_start, t_fin;

        DateTime start, fin;

        start = DateTime.Now;

        if (args.Length > 0)
            file_name = args[0];
        if (args.Length > 1)
            P = Convert.ToInt32(args[1]);

        // Read data and count
        FileStream fs_read = new FileStream(file_name, FileMode.Open, FileAccess.Read);
        StreamReader sr_read = new StreamReader(fs_read);
        // The input's first line is the element count; each following line holds one integer.
        int n_data = Convert.ToInt32(sr_read.ReadLine());
        Console.WriteLine("N = " + n_data);
        // Row 0 holds the input and the final output; row 1 is scratch space for the merges.
        int[,] data = new int[2, n_data];
        // Read data
        t_start = DateTime.Now;
        for (i = 0; i < n_data; i++)
            data[0, i] = Convert.ToInt32(sr_read.ReadLine());
        t_fin = DateTime.Now;
        Console.WriteLine("read_data: " + (t_fin - t_start).TotalSeconds + " secs.");
        sr_read.Close();
        fs_read.Close();
        // sort
        t_start = DateTime.Now;
        
        Mergesort  m;        
        m = new Mergesort();
        // The root task starts at level 0 with myNumber 1, so the finished result always lands
        // back in row 0 of data.
        new  MSort().sort(1, 0, 0, n_data, data, P, m.sendStop);
        // Blocks until the root task's single completion message arrives, so data is fully sorted
        // before output starts.
        m.getStop.Get();
        t_fin = DateTime.Now;
        Console.WriteLine("sort_time : " + (t_fin - t_start).TotalSeconds + " secs.");

        // Output
        StringBuilder s_buff = new StringBuilder(buff_size * 15);
        // FileMode.Create replaces any existing sorted.out.
        FileStream fs_write = new FileStream("sorted.out", FileMode.Create, FileAccess.Write);
        StreamWriter sw_write = new StreamWriter(fs_write);

        t_start = DateTime.Now;
        i = 0;
        while (i < n_data) {
            // Output goes in chunks of buff_size lines; with 25000 items the chunks are 10000,
            // 10000 and 5000.
            if (i + buff_size <= n_data)
                n_per_write = buff_size;
            else
                n_per_write = n_data - i;
            // Empties the reused builder so each chunk starts fresh.
            s_buff.Length = 0;
            for (j = 0; j < n_per_write; j++) {
                s_buff.Append(data[0, i + j]);
                s_buff.Append("\n");
            }
            sw_write.Write(s_buff.ToString());
            i += n_per_write;
        }
        t_fin = DateTime.Now;
        Console.WriteLine("write_data: " + (t_fin - t_start).TotalSeconds + " secs.");

        sw_write.Close();
        fs_write.Close();
        fin = DateTime.Now;
        Console.WriteLine("Total time: " + (fin - start).TotalSeconds + " secs.");
    }

    private void scangetStopsendStop () {
        // Both bits set means a waiting getter and a pending message exist, so one waiter can
        // proceed.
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
    /// Getters are served in queue order: a new caller yields behind existing waiters before
    /// looping until a message is pending, then takes one message and clears the pending bit when
    /// none remain.
    /// </summary>
    public void mcsharpHandlergetStop () {
        Monitor.Enter (mcsharpQueuegetStop);
        if (mcsharpBitMaskgetStopsendStop.match (mcsharp_mask_getStop)) {
            mcsharpQueuegetStop.yield (mcsharpQueuegetStop);
            if (mcsharpQueuegetStop.empty) {
                mcsharpBitMaskgetStopsendStop.clear (mcsharp_mask_getStop);
            }
        }
        // Rechecks after each wake-up rather than assuming a message is still there.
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
        // Hands the turn to the next waiter if both messages and getters remain.
        scangetStopsendStop ();
        Monitor.Exit (mcsharpQueuegetStop);
        return ;
    }
}//End of class Mergesort
