/*
 * Counts and prints every way to place M queens and M knights on an N×N board with no piece
 * attacking another, starting from an M given by a formula and lowering it until some placement
 * exists. Main places the first one or two queens with Backtrack and posts each partial placement
 * as a task on sendTask. Each worker thread pulls tasks through getTask, finishes the queens with
 * Backtrack_Queens and keeps only placements that pass isMinimal. It then places knights with
 * Backtrack_Knights and writes each board and its distinct symmetric images into its own
 * StringBuilder. Workers report a count per round on sendCount and, once a 0 on sendStart ends
 * them, their text on sendResult, which Main writes to a file; each channel/handler pair shares
 * one ThreadQ lock and a BitMask where bit 1 marks a waiting reader and bit 2 pending messages.
 */
using System.IO;
using System.Text;
using System.Threading;
using System;
using System.Runtime.Serialization;
using MCSharp;

[Serializable]
public class Queens_and_Knights : ISerializable
{
    /// <summary>
    /// Carries one search task: the left, down and right attack bit sets, the queen count q, the
    /// next row, the row vector and N, in that order; getTask reads them.
    /// </summary>
    public channel sendTask;
    public handler getTask;
    [NonSerialized]
    private ThreadQ mcsharpQueuegetTask;
    /// <summary>
    /// Bit 1 is set while a getTask reader waits, bit 2 while sendTask holds messages; 3 means
    /// both, the only state in which the scan method wakes a reader. The other three pairs use the
    /// same layout.
    /// </summary>
    private const int mcsharp_mask_getTask = 1;
    private const int mcsharp_mask_sendTask = 2;
    private const int mcsharp_mask_getTasksendTask = 3;
    /// <summary>
    /// Carries the M for the next round to each worker; a 0 ends the worker's loop.
    /// </summary>
    public channel sendStart;
    public handler startIteration;
    [NonSerialized]
    private ThreadQ mcsharpQueuestartIteration;
    private const int mcsharp_mask_startIteration = 1;
    private const int mcsharp_mask_sendStart = 2;
    private const int mcsharp_mask_startIterationsendStart = 3;
    /// <summary>
    /// Carries one solution count per worker per round back to Main.
    /// </summary>
    public channel sendCount;
    public handler getCount;
    [NonSerialized]
    private ThreadQ mcsharpQueuegetCount;
    private const int mcsharp_mask_getCount = 1;
    private const int mcsharp_mask_sendCount = 2;
    private const int mcsharp_mask_getCountsendCount = 3;
    /// <summary>
    /// Carries each worker's accumulated board text once it has been told to stop.
    /// </summary>
    public channel sendResult;
    public handler getResult;
    [NonSerialized]
    private ThreadQ mcsharpQueuegetResult;
    private const int mcsharp_mask_getResult = 1;
    private const int mcsharp_mask_sendResult = 2;
    private const int mcsharp_mask_getResultsendResult = 3;
    /// <summary>
    /// Starts with no bits set: no reader waiting and no message queued.
    /// </summary>
    [NonSerialized]
    private BitMask mcsharpBitMaskgetTasksendTask = default(BitMask);
    [NonSerialized]
    private BitMask mcsharpBitMaskstartIterationsendStart = default(BitMask);
    [NonSerialized]
    private BitMask mcsharpBitMaskgetCountsendCount = default(BitMask);
    [NonSerialized]
    private BitMask mcsharpBitMaskgetResultsendResult = default(BitMask);
    // Standard namespace, for serialization and session management
    #region namespace mcsharp

    public Queens_and_Knights() { mcsharp_initiate(); }
    /// <summary>
    /// Rebuilds the object through Serialization.UnPack rather than mcsharp_initiate; GetObjectData
    /// below is its counterpart through Serialization.Pack.
    /// </summary>
    public Queens_and_Knights(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    { Serialization.UnPack(info, context, this); }
    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    { Serialization.Pack(info, context, this); }
    /// <summary>
    /// Registers this object in CommExec.Objects and builds each channel and handler with this
    /// object, its id and the name of the matching method defined below.
    /// </summary>
    public void mcsharp_initiate()
    {
        Monitor.Enter(CommExec.Objects);
        // Count is read and the new entry added under the same lock, so two constructors running
        // at once do not read the same Count and take the same id.
        int id = CommExec.Objects.Count + 1;
        CommExec.Objects.Add(id, this);
        Monitor.Exit(CommExec.Objects);
        sendTask = new channel(this, id, "mcsharpChannelsendTask");
        mcsharpQueuegetTask = new ThreadQ();
        getTask = new handler(this, id, "mcsharpHandlergetTask");
        sendStart = new channel(this, id, "mcsharpChannelsendStart");
        mcsharpQueuestartIteration = new ThreadQ();
        startIteration = new handler(this, id, "mcsharpHandlerstartIteration");
        sendCount = new channel(this, id, "mcsharpChannelsendCount");
        mcsharpQueuegetCount = new ThreadQ();
        getCount = new handler(this, id, "mcsharpHandlergetCount");
        sendResult = new channel(this, id, "mcsharpChannelsendResult");
        mcsharpQueuegetResult = new ThreadQ();
        getResult = new handler(this, id, "mcsharpHandlergetResult");
    }
    #endregion namespace mcsharp
    // End standard namespace

    public static void Main(string[] args)
    {
        // When Session.Init fails the program returns without searching and without calling
        // Session.FinalizeIt.
        if (!Session.Init(args))
            return;
        Main_MCSharp_Wrapper(args);
        Session.FinalizeIt();
    }
    private static void Main_MCSharp_Wrapper(string[] args)
    {
        // Sum of all workers' counts for the current round; it stays 0 while no placement is
        // found.
        int nSols = 0;
        // Number of worker threads, taken from args[1] when given; args[0] with N is required.
        int BOUND = 1;
        DateTime start = DateTime.Now;
        int N = Convert.ToInt32(args[0]);
        if (args.Length > 1)
            BOUND = Convert.ToInt32(args[1]);

        Queens_and_Knights app = new Queens_and_Knights();

        // Column bit of the queen in each row, 0 for an empty row; Backtrack writes and clears it
        // in place.
        int[] vN = new int[N];

        //start worker
        for (int i = 0; i < BOUND; i++)
            app.Worker(i, N, app.getTask, app.startIteration, app.sendCount, app.sendResult, BOUND);

        // Low N bits set, one per column; N = 8 gives 255.
        int MASK = (1 << N) - 1;

        //determine search depth
        double r = N + 0.5 - 0.5 * Math.Sqrt(4 * (double)N + 9);
        // Starting number of queens and of knights; N = 8 gives r = 8.5 - 0.5·√41 ≈ 5.298, so M =
        // 5, and N = 10 gives exactly 7.
        int M = (int) Math.Floor(r);

        // Number of queens Main places before handing a placement to a worker; Backtrack receives
        // it as its BOUND parameter, 1 for N up to 4 and 2 above.
        int minKnightsSum = 1;
        if (N > 4)
            minKnightsSum = 2;

        //work
        for (; nSols == 0 && M > 0; M--)
        {
            // One M per worker, since each worker takes exactly one value from startIteration per
            // round.
            for (int i = 0; i < BOUND; i++)
                app.sendStart.Send(M);

            // Posts every partial placement with minKnightsSum queens as a task; vN is all zeros
            // again when it returns.
            Backtrack(0, 0, 0, 0, 0, N, M, MASK, minKnightsSum, vN, app.sendTask);
            // One -1 sentinel per worker, posted after the round's real tasks; a worker that reads
            // one stops taking tasks and reports its count.
            for (int i = 0; i < BOUND; i++)
                app.sendTask.Send(-1, -1, -1, -1, -1, vN, N);

            // Blocks until every worker has reported. The loop decrements M after a successful
            // round, so the solved size is M + 1 afterwards; if no round succeeds, the loop leaves
            // with M = 0 and nSols = 0.
            for (int i = 0; i < BOUND; i++)
                nSols += (int)app.getCount.Get();
        }

        //terminate worker threads running in other places
        for (int i = 0; i < BOUND; i++)
            app.sendStart.Send(0);

        // Writes the count and then every board found to QNboard followed by N and .out, replacing
        // any earlier file.
        FileStream myFile = new FileStream("QNboard" + N + ".out", FileMode.Create, FileAccess.Write);
        StreamWriter Writer = new StreamWriter(myFile);
        Writer.Write("There are " + nSols + " possible board positions for " + (M + 1) + " queens and knights on " + N + " X " + N + " board.\n\n");
        // Takes one text per worker, in the order they arrive; each is sent only after that worker
        // has read the 0 above.
        for (int i = 0; i < BOUND; i++)
            Writer.Write(app.getResult.Get());
        Writer.Close();
        myFile.Close();

        DateTime end = DateTime.Now;
        // M + 1 is the last size tried, as M was decremented once more when the loop ended.
        Console.WriteLine(M + 1 + " queens and knights fit on a " + N + " X " + N + " board");
        Console.WriteLine(nSols + " possible board positions are in QNboard" + N + ".out file");
        Console.WriteLine("Elapsed time = " + (end - start).TotalSeconds + " secs. ");



    }

    /// <summary>
    /// Wakes the reader queue only when a reader waits and a message is present.
    /// </summary>
    private void scangetTasksendTask()
    {
        if (mcsharpBitMaskgetTasksendTask.match(mcsharp_mask_getTasksendTask))
            mcsharpQueuegetTask.wakeup();
    }

    /// <summary>
    /// Queues one sendTask message under the ThreadQ lock shared with mcsharpHandlergetTask.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendTask(int left, int down, int right, int q, int line, int[] vN, int N)
    {
        object queue = mcsharpQueuegetTask;
        Monitor.Enter(queue);
        try
        {
            // The field order here is the order in which mcsharpHandlergetTask unpacks message[0]
            // to message[6].
            sendTask.Enqueue(new object[] { left, down, right, q, line, vN, N });
            // The bit and the scan are needed only when the queue goes from empty to non-empty;
            // otherwise the bit is already set and a waiting reader has already been signalled.
            if (!mcsharpBitMaskgetTasksendTask.match(mcsharp_mask_sendTask))
            {
                mcsharpBitMaskgetTasksendTask.set(mcsharp_mask_sendTask);
                scangetTasksendTask();
            }
        }
        finally
        {
            Monitor.Exit(queue);
        }
    }

    /// <summary>
    /// Blocks until a sendTask message exists, then removes one and copies it into task[0..4] and
    /// vector[0..N-1].
    /// </summary>
    public void mcsharpHandlergetTask(int[] task, int[] vector)
    {
        Monitor.Enter(mcsharpQueuegetTask);
        // If other readers are already waiting, this caller yields behind them before looking at
        // the messages.
        bool waiting = mcsharpBitMaskgetTasksendTask.match(mcsharp_mask_getTask);
        for (;;)
        {
            if (waiting)
            {
                // Waits on the ThreadQ; after waking, clears the waiting bit when no other reader
                // remains in the queue.
                mcsharpQueuegetTask.yield(mcsharpQueuegetTask);
                if (mcsharpQueuegetTask.empty)
                    mcsharpBitMaskgetTasksendTask.clear(mcsharp_mask_getTask);
            }
            // Leaves the loop only with a message available; otherwise it marks itself as waiting
            // and yields on the next pass.
            if (mcsharpBitMaskgetTasksendTask.match(mcsharp_mask_sendTask))
                break;
            mcsharpBitMaskgetTasksendTask.set(mcsharp_mask_getTask);
            waiting = true;
        }
        object[] message = (object[])sendTask.Dequeue();
        int left = (int)message[0];
        int down = (int)message[1];
        int right = (int)message[2];
        int q = (int)message[3];
        int line = (int)message[4];
        int[] vN = (int[])message[5];
        int N = (int)message[6];
        // The message bit is cleared only when the queue is drained, so the bit tracks "at least
        // one message".
        if (sendTask.Count == 0)
            mcsharpBitMaskgetTasksendTask.clear(mcsharp_mask_sendTask);
        // Rescans so that another waiting reader is woken if messages are still left.
        scangetTasksendTask();
        // The lock is released before the copy, which touches only the dequeued message and the
        // caller's arrays.
        Monitor.Exit(mcsharpQueuegetTask);
        task[0] = left;
        task[1] = down;
        task[2] = right;
        task[3] = q;
        task[4] = line;
        // Copies N entries, so vector must hold at least N.
        for (int i = 0; i < N; i++)
            vector[i] = vN[i];
    }

    private void scanstartIterationsendStart()
    {
        if (mcsharpBitMaskstartIterationsendStart.match(mcsharp_mask_startIterationsendStart))
            mcsharpQueuestartIteration.wakeup();
    }

    /// <summary>
    /// Same enqueue-and-flag protocol as mcsharpChannelsendTask, for one int.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendStart(int x)
    {
        object queue = mcsharpQueuestartIteration;
        Monitor.Enter(queue);
        try
        {
            sendStart.Enqueue(new object[] { x });
            if (!mcsharpBitMaskstartIterationsendStart.match(mcsharp_mask_sendStart))
            {
                mcsharpBitMaskstartIterationsendStart.set(mcsharp_mask_sendStart);
                scanstartIterationsendStart();
            }
        }
        finally
        {
            Monitor.Exit(queue);
        }
    }

    /// <summary>
    /// Same wait-and-dequeue protocol as mcsharpHandlergetTask, returning the int sent on
    /// sendStart.
    /// </summary>
    public int mcsharpHandlerstartIteration()
    {
        Monitor.Enter(mcsharpQueuestartIteration);
        bool waiting = mcsharpBitMaskstartIterationsendStart.match(mcsharp_mask_startIteration);
        for (;;)
        {
            if (waiting)
            {
                mcsharpQueuestartIteration.yield(mcsharpQueuestartIteration);
                if (mcsharpQueuestartIteration.empty)
                    mcsharpBitMaskstartIterationsendStart.clear(mcsharp_mask_startIteration);
            }
            if (mcsharpBitMaskstartIterationsendStart.match(mcsharp_mask_sendStart))
                break;
            mcsharpBitMaskstartIterationsendStart.set(mcsharp_mask_startIteration);
            waiting = true;
        }
        object[] message = (object[])sendStart.Dequeue();
        int x = (int)message[0];
        if (sendStart.Count == 0)
            mcsharpBitMaskstartIterationsendStart.clear(mcsharp_mask_sendStart);
        scanstartIterationsendStart();
        Monitor.Exit(mcsharpQueuestartIteration);
        return x;
    }

    private void scangetCountsendCount()
    {
        if (mcsharpBitMaskgetCountsendCount.match(mcsharp_mask_getCountsendCount))
            mcsharpQueuegetCount.wakeup();
    }

    /// <summary>
    /// Same enqueue-and-flag protocol as mcsharpChannelsendTask, for one count.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendCount(int count)
    {
        object queue = mcsharpQueuegetCount;
        Monitor.Enter(queue);
        try
        {
            sendCount.Enqueue(new object[] { count });
            if (!mcsharpBitMaskgetCountsendCount.match(mcsharp_mask_sendCount))
            {
                mcsharpBitMaskgetCountsendCount.set(mcsharp_mask_sendCount);
                scangetCountsendCount();
            }
        }
        finally
        {
            Monitor.Exit(queue);
        }
    }

    /// <summary>
    /// Same wait-and-dequeue protocol as mcsharpHandlergetTask, returning the count sent on
    /// sendCount.
    /// </summary>
    public int mcsharpHandlergetCount()
    {
        Monitor.Enter(mcsharpQueuegetCount);
        bool waiting = mcsharpBitMaskgetCountsendCount.match(mcsharp_mask_getCount);
        for (;;)
        {
            if (waiting)
            {
                mcsharpQueuegetCount.yield(mcsharpQueuegetCount);
                if (mcsharpQueuegetCount.empty)
                    mcsharpBitMaskgetCountsendCount.clear(mcsharp_mask_getCount);
            }
            if (mcsharpBitMaskgetCountsendCount.match(mcsharp_mask_sendCount))
                break;
            mcsharpBitMaskgetCountsendCount.set(mcsharp_mask_getCount);
            waiting = true;
        }
        object[] message = (object[])sendCount.Dequeue();
        int count = (int)message[0];
        if (sendCount.Count == 0)
            mcsharpBitMaskgetCountsendCount.clear(mcsharp_mask_sendCount);
        scangetCountsendCount();
        Monitor.Exit(mcsharpQueuegetCount);
        return count;
    }

    private void scangetResultsendResult()
    {
        if (mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResultsendResult))
            mcsharpQueuegetResult.wakeup();
    }

    /// <summary>
    /// Same enqueue-and-flag protocol as mcsharpChannelsendTask, for one string.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendResult(string s)
    {
        object queue = mcsharpQueuegetResult;
        Monitor.Enter(queue);
        try
        {
            sendResult.Enqueue(new object[] { s });
            if (!mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult))
            {
                mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_sendResult);
                scangetResultsendResult();
            }
        }
        finally
        {
            Monitor.Exit(queue);
        }
    }

    /// <summary>
    /// Same wait-and-dequeue protocol as mcsharpHandlergetTask, returning the string sent on
    /// sendResult.
    /// </summary>
    public string mcsharpHandlergetResult()
    {
        Monitor.Enter(mcsharpQueuegetResult);
        bool waiting = mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResult);
        for (;;)
        {
            if (waiting)
            {
                mcsharpQueuegetResult.yield(mcsharpQueuegetResult);
                if (mcsharpQueuegetResult.empty)
                    mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_getResult);
            }
            if (mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult))
                break;
            mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_getResult);
            waiting = true;
        }
        object[] message = (object[])sendResult.Dequeue();
        string s = (string)message[0];
        if (sendResult.Count == 0)
            mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_sendResult);
        scangetResultsendResult();
        Monitor.Exit(mcsharpQueuegetResult);
        return s;
    }

    /******************************************
	   * Q U E E N S ' A L G O R I T H M	 *
	   * recursive backtrack algorithm
	   ******************************************/

    public static void Backtrack(int q, int line, int left, int down, int right, int N, int M, int MASK, int BOUND, int[] vN, channel sendTask)
    {
        // Places queens row by row: q is the number placed, line the next row, and left, down and
        // right the columns attacked on that row by earlier queens along the two diagonals and the
        // column. At q == BOUND it posts the state as a task rather than going deeper.
        if (q == BOUND)
        {
            // The task gets its own copy, so later writes to vN by this search do not reach it.
            int[] tVM = new int[N];
            for (int i = 0; i < N; i++)
                tVM[i] = vN[i];

            sendTask.Send(left, down, right, q, line, tVM, N);

        }
        else
        {
            // Leaves enough rows for the M - q queens still to place; N = 8, M = 5, q = 0 lets the
            // first queen go on rows 0 to 3. Rows may be skipped, leaving their vN entry 0.
            while (line < N - M + 1 + q)
            {
                // Free columns on this row; MASK drops bits that left has shifted beyond column
                // N-1.
                int bitmap = MASK & ~(left | down | right);


                while (bitmap != 0)
                {
                    // Two's complement isolates the lowest set bit: bitmap 0110 gives bit 0010.
                    int bit = -bitmap & bitmap;
                    vN[line] = bit;
                    bitmap = bitmap ^ bit;

                    // On the next row the left-diagonal attacks move one column up, the
                    // right-diagonal ones one down, and the column attacks stay.
                    Backtrack(q + 1, line + 1, (left | bit) << 1, (down | bit), (right | bit) >> 1, N, M, MASK, BOUND, vN, sendTask);

                    // Clears the row so vN shows only the queens on the current path.
                    vN[line] = 0;

                }
                // Skipping this row: the diagonals still move on by one row, while down is
                // unchanged.
                line++;
                left <<= 1;
                right >>= 1;
            }
        }
    }

    /********************************************
	* W O R K E R   A L G O R I T H M (ENGINE)	*
	* Solves M queens and M knights on NxN.		*
	********************************************/

    private void mcsharpWorkerBody(int myNumber, int N, handler getTask, handler startIteration, channel sendCount, channel sendResult, int P)
    {
        // Serves rounds until startIteration yields 0: each round it takes tasks until the -1
        // sentinel, extends each to M queens and M knights, and reports the round's count; at the
        // end it sends all board text. Every array here is private to this thread and reused
        // across searches.
        int result;
        // Task header as left, down, right, q, line.
        int[] t = new int[5];
        int M;
        int[,] board = new int[N, N];
        int[] vector = new int[N];
        int[,] knights = new int[N, 2];
        int[,] kplaces = new int[N * N, 2];
        int[,] vectors = new int[8, N];
        int[] nv1 = new int[N];
        int[] nv2 = new int[N];
        int[] nv3 = new int[N];
        int[] symmetries = new int[8];

        int MASK = (1 << N) - 1;
        StringBuilder sb;
        // Buffer capacity is split among P workers; for example N = 8 and P = 4 give 5000
        // characters.
        if (N <= 10)
            sb = new StringBuilder(20 * 1000 / P);
        else
            sb = new StringBuilder(64 * 1000 * 1000 / P);

        //M queens and M knights expected
        for (M = (int)startIteration.Get(); M > 0; M = (int)startIteration.Get())
        {
            // Reset each round, since Main sums one count per worker per round.
            result = 0;
            getTask.Get(t, vector);
            // Real tasks carry non-negative attack bit sets, so a left of -1 marks the end of the
            // round.
            while (t[0] != -1)
            {
                //start recursive search
                Backtrack_Queens(ref result, t[3], t[4], t[0], t[1], t[2], board, vector, knights, kplaces, N, M, MASK, nv1, nv2, nv3, symmetries, sb, vectors);
                getTask.Get(t, vector);
            }
            sendCount.Send(result);
        }
        // Text is appended only together with a count increment, so rounds whose total was 0 added
        // nothing and the buffer holds only the final round's boards.
        sendResult.Send(sb.ToString());

    }
    /// <summary>
    /// Starts the worker thread and returns at once; P is used only to size its buffer.
    /// </summary>
    public void Worker(int myNumber, int N, handler getTask, handler startIteration, channel sendCount, channel sendResult, int P)
    {
        new Thread(() => {
            // Runs on the new thread before the search starts.
            MCSharp.ThreadManager.SetThreadAffinityMask();
            mcsharpWorkerBody(myNumber, N, getTask, startIteration, sendCount, sendResult, P);
        }).Start();
    }

    /**************************************************
	   * Q U E E N S ' W O R K E R   A L G O R I T H M	 *
	   **************************************************/

    public static void Backtrack_Queens(ref int count, int q, int line, int left, int down, int right,
         int[,] board, int[] vector, int[,] knights, int[,] kplaces,
          int N, int M, int MASK, int[] nv1, int[] nv2, int[] nv3, int[] symmetries, StringBuilder sb, int[,] vectors)
    {
        // Same row-by-row queen search as Backtrack, continued from a task's state. At q == M it
        // keeps only placements passing isMinimal, lists the squares a knight may take and starts
        // the knight search.
        if (q == M)
        {
            // The last argument is N/2 rounded up: 8 gives 4, 7 gives 4.
            bool isMin = isMinimal(vector, nv1, nv2, nv3, N, N - 1, (N % 2) != 0 ? (N / 2 + 1) : N / 2);
            if (isMin)
            {
                // Records which of the seven transformed placements differ from v and from each
                // other, for outToBuffer.
                fillSymmetries(vector, vectors, symmetries, N, N - 1, nv1, nv2);
                buildBoard(vector, board, N);

                //find acceptable positions for knights
                int kcount = 0;
                // Candidates are collected in row-major order, which updateForKnights relies on.
                for (int i = 0; i < N; i++)
                    for (int j = 0; j < N; j++)
                        if (board[i, j] == 0)
                        {
                            if (isAcceptable(i, j, board, N))
                            {
                                kplaces[kcount, 0] = i;
                                kplaces[kcount, 1] = j;
                                kcount++;
                            }
                            else
                            {
                                // A square whose knight would attack a queen gets a non-zero mark,
                                // so Backtrack_Knights never treats it as free and
                                // updateForKnights leaves it alone; buildBoard clears it again
                                // next time.
                                board[i, j] = 10000;
                            }
                        }


                // With fewer candidate squares than M knights there is nothing to search.
                if (kcount >= M)
                    Backtrack_Knights(ref count, 0, 0, kplaces, kcount, board, knights, N, M, sb, symmetries);
            }
        }
        else
        {
            // Same row limit and bit steps as in Backtrack.
            while (line < N - M + 1 + q)
            {
                int bitmap = MASK & ~(left | down | right);
                while (bitmap != 0)
                {
                    int bit = -bitmap & bitmap;
                    vector[line] = bit;
                    bitmap = bitmap ^ bit;
                    Backtrack_Queens(ref count, q + 1, line + 1, (left | bit) << 1, (down | bit), (right | bit) >> 1,
                        board, vector, knights, kplaces, N, M, MASK, nv1, nv2, nv3, symmetries, sb, vectors);
                    vector[line] = 0;
                }
                line++;
                left <<= 1;
                right >>= 1;
            }
        }
    }

    /*
     * function isMinimal returns true if and only if array v is minimal in terms of "lexicographical" order
     * N1 = N-1
     * N2 = n odd ? n/2+1 : n/2
     */
    public static bool isMinimal(int[] v, int[] nv1, int[] nv2, int[] nv3, int N, int N1, int N2)
    {
        // Compares v with its row reversal and with each rotation and that rotation's row
        // reversal; at the first row where they differ, v is rejected if the image's entry is
        // larger.
        int i;

        // Row i of the reversal is v[N1 - i]; the pairs repeat after the middle, so N2 rows settle
        // it. For odd N the middle row equals itself.
        for (i = 0; i < N2 && v[i] == v[N1 - i]; i++) ;
        if (i < N2 && v[N1 - i] > v[i])
            return false;

        // Each rotation and its row reversal are tested in turn over all N rows (the reversal of a
        // rotation is no mirror of v, so half would not do); any smaller image rejects v.
        rotation90(v, nv1, N);
        for (i = 0; i < N && v[i] == nv1[i]; i++) ;
        if (i != N && nv1[i] > v[i])
        {
            return false;
        }

        // Reading nv1 from the last row up gives the row reversal of the rotation.
        for (i = 0; i < N && v[i] == nv1[N1 - i]; i++) ;
        if (i < N && nv1[N1 - i] > v[i])
        {
            return false;
        }

        // Rotating the rotation gives the half turn in nv2, and the next call the three-quarter
        // turn in nv3.
        rotation90(nv1, nv2, N);
        for (i = 0; i < N && v[i] == nv2[i]; i++) ;
        if (i != N && nv2[i] > v[i])
        {
            return false;
        }

        for (i = 0; i < N && v[i] == nv2[N1 - i]; i++) ;
        if (i < N && nv2[N1 - i] > v[i])
        {
            return false;
        }

        rotation90(nv2, nv3, N);
        for (i = 0; i < N && v[i] == nv3[i]; i++) ;
        if (i != N && nv3[i] > v[i])
        {
            return false;
        }
        for (i = 0; i < N && v[i] == nv3[N1 - i]; i++) ;
        if (i < N && nv3[N1 - i] > v[i])
        {
            return false;
        }
        return true;
    }

    // fill vectors with up to 7 new bit vectors
    public static void fillSymmetries(int[] v, int[,] vectors, int[] symmetries, int N, int N1, int[] nv1, int[] nv2)
    {
        // Fills vectors row 0 with v and sets symmetries[1..7] to 1 for each image that is new
        // among those so far, in this order: reversal, rotation, reversed rotation, half turn,
        // reversed half turn, three-quarter turn, reversed three-quarter turn. symmetries[0] is
        // not written.
        int i;
        for (i = 0; i < N; i++)
            vectors[0, i] = v[i];
        int count = 1;/* add the vector at the beginning of vectors array */

        //new vector B1  
        for (i = 0; i < N; i++)
        {
            nv1[i] = v[N1 - i];
        }
        // nv1 and nv2 alternate as scratch, each image being built from the previous rotation.
        symmetries[1] = check(nv1, vectors, ref count, N);
        rotation90(v, nv1, N);
        symmetries[2] = check(nv1, vectors, ref count, N);
        //new vector B2   
        for (i = 0; i < N; i++)
        {
            nv2[i] = nv1[N1 - i];
        }
        symmetries[3] = check(nv2, vectors, ref count, N);
        rotation90(nv1, nv2, N);
        symmetries[4] = check(nv2, vectors, ref count, N);
        //new vector B3   
        for (i = 0; i < N; i++)
        {
            nv1[i] = nv2[N1 - i];
        }
        symmetries[5] = check(nv1, vectors, ref count, N);
        rotation90(nv2, nv1, N);
        symmetries[6] = check(nv1, vectors, ref count, N);
        //new vector B4   
        for (i = 0; i < N; i++)
        {
            nv2[i] = nv1[N1 - i];
        }
        symmetries[7] = check(nv2, vectors, ref count, N);
    }

    public static int check(int[] v, int[,] vs, ref int count, int N)
    {
        // Appends v as row count of vs and returns 1 when it matches none of the first count rows;
        // returns 0 and leaves vs alone on a duplicate. At most eight rows are ever added.
        int i, j, valid = 1;/* add the vector to the matrix, if it does not exist in the matrix. */
        /* function designed to compare rows in a matrix (without memory access overlaps). */
        for (j = 0; j < count && valid != 0; j++)
        {
            for (i = 0; i < N && v[i] == vs[j, i]; i++) ;
            if (i == N)
            {
                valid = 0;
            }
        }
        if (valid == 1)
        {
            for (i = 0; i < N; i++)
                vs[count, i] = v[i];
            count++;
        }
        return valid;
    }

    /* board derived from queens input vector */

    public static void buildBoard(int[] vector, int[,] board, int N)
    {
        // init board
        int i, j, k;
        // The board is fully cleared first, so marks from the previous placement do not survive.
        for (i = 0; i < N; i++)
            for (j = 0; j < N; j++)
                board[i, j] = 0;
        for (i = 0; i < N; i++)
        {
            if (vector[i] > 0)
            {
                // Column index from the single set bit: 8 gives 3.
                int colum = (int)Math.Round(Math.Log(vector[i], 2));

                // Queen squares get 1000 and every attacked square gains 1 per attacking queen. No
                // two queens share a row, column or diagonal, so a queen square stays exactly 1000
                // and free squares stay 0.
                board[i, colum] = 1000;
                for (j = i + 1; j < N; j++)
                    board[j, colum]++;
                for (j = i + 1, k = colum - 1; j < N && k >= 0; j++, k--)
                    board[j, k]++;
                for (j = i + 1, k = colum + 1; j < N && k < N; j++, k++)
                    board[j, k]++;
                for (j = 0; j < colum; j++)
                    board[i, j]++;
                for (j = colum + 1; j < N; j++)
                    board[i, j]++;
                for (j = 0; j < i; j++)
                    board[j, colum]++;
                for (j = i - 1, k = colum - 1; j >= 0 && k >= 0; j--, k--)
                    board[j, k]++;
                for (j = i - 1, k = colum + 1; j >= 0 && k < N; j--, k++)
                    board[j, k]++;
            }



        }
    }

    /******************************************
	   * K N I G H T ' A L G O R I T H M	 *
	   ******************************************/

    /* function checking that a knight on this square attacks no queen */

    public static bool isAcceptable(int i, int j, int[,] board, int N)
    {
        // Returns false if any of the eight knight moves from (i, j) that stay on the board lands
        // on a queen.
        if (i < (N - 1) && j > 1 && board[i + 1, j - 2] == 1000)
            return false;
        if (i < (N - 1) && j < (N - 2) && board[i + 1, j + 2] == 1000)
            return false;
        if (i < (N - 2) && j > 0 && board[i + 2, j - 1] == 1000)
            return false;
        if (i < (N - 2) && j < (N - 1) && board[i + 2, j + 1] == 1000)
            return false;
        if (i > 0 && j > 1 && board[i - 1, j - 2] == 1000)
            return false;
        if (i > 0 && j < (N - 2) && board[i - 1, j + 2] == 1000)
            return false;
        if (i > 1 && j > 0 && board[i - 2, j - 1] == 1000)
            return false;
        if (i > 1 && j < (N - 1) && board[i - 2, j + 1] == 1000)
            return false;
        return true;

    }

    /* knights' algorithm */
    /*------------------------*/
    public static void Backtrack_Knights(ref int count, int k, int c, int[,] kplaces, int kcount, int[,] board, int[,] knights, int N, int M, StringBuilder sb, int[] symmetries)
    {
        // Chooses M knights from kplaces in increasing index order so each set is counted once; a
        // square is free only while its board value is 0.
        if (k == M)
        {
            outToBuffer(ref count, sb, board, symmetries, N);
        }
        else
        {
            // Leaves enough candidates for the M - k knights still to place: kcount = 10, M = 5, k
            // = 0 lets c run to 5.
            while (c < kcount - M + 1 + k)
            {
                if (board[kplaces[c, 0], kplaces[c, 1]] == 0)
                {
                    knights[k, 0] = kplaces[c, 0];
                    knights[k, 1] = kplaces[c, 1];
                    // 2000 marks a knight, which outToBuffer prints as N.
                    board[kplaces[c, 0], kplaces[c, 1]] = 2000;
                    updateForKnights(kplaces[c, 0], kplaces[c, 1], board, N);
                    Backtrack_Knights(ref count, k + 1, c + 1, kplaces, kcount, board, knights, N, M, sb, symmetries);
                    // Undone in reverse order of the update, so the board is as it was before this
                    // knight.
                    restoreForKnights(kplaces[c, 0], kplaces[c, 1], board, N);
                    board[kplaces[c, 0], kplaces[c, 1]] = 0;
                    c++;
                }
                else
                {
                    c++;
                }
            }
        }

    }

    /* function for updating boards */

    public static void updateForKnights(int i, int j, int[,] board, int N)
    {
        // Marks only the knight moves into the next two rows: candidates are tried in row-major
        // order and a knight move always changes the row, so any later clashing knight lies there.
        // Only squares at 0 or below are decremented, leaving queens, attacked squares and the
        // 10000 marks unchanged.
        if (i < (N - 1) && j > 1 && board[i + 1, j - 2] <= 0)
            board[i + 1, j - 2]--;
        if (i < (N - 1) && j < (N - 2) && board[i + 1, j + 2] <= 0)
            board[i + 1, j + 2]--;
        if (i < (N - 2) && j > 0 && board[i + 2, j - 1] <= 0)
            board[i + 2, j - 1]--;
        if (i < (N - 2) && j < (N - 1) && board[i + 2, j + 1] <= 0)
            board[i + 2, j + 1]--;
    }

    /* function for restoring boards after every update */
    public static void restoreForKnights(int i, int j, int[,] board, int N)
    {
        // Increments only negative squares; called in reverse nesting order, each increment
        // cancels one decrement from the matching update.
        if (i < (N - 1) && j > 1 && board[i + 1, j - 2] < 0)
            board[i + 1, j - 2]++;
        if (i < (N - 1) && j < (N - 2) && board[i + 1, j + 2] < 0)
            board[i + 1, j + 2]++;
        if (i < (N - 2) && j > 0 && board[i + 2, j - 1] < 0)
            board[i + 2, j - 1]++;
        if (i < (N - 2) && j < (N - 1) && board[i + 2, j + 1] < 0)
            board[i + 2, j + 1]++;
    }

    /* function to make ninety degrees rotation of a board */
    /* something like NxN matrix transposition is optimized in the algorithm */

    public static void rotation90(int[] v, int[] nv, int N)
    {
        // For a queen in row j and column k, sets bit N-1-j in row k; with N = 4, v[0] = 2 gives
        // nv[1] = 8 and v[2] = 1 gives nv[0] = 2. Each non-zero v[j] must be a single bit below 1
        // << N, or the inner loop never matches.
        int i, j, k;
        for (int r = 0; r < N; r++)
            nv[r] = 0;
        j = 0;
        i = 1 << (N - 1);

        while (j < N)
        {
            if (v[j] != 0)
            {
                k = 0;
                int aux = 1;
                while (aux != v[j])
                {
                    aux <<= 1;
                    k++;
                }
                nv[k] = i;
            }
            j++;
            i >>= 1;
        }
    }//rotation90()

    /******************************************
	* W O R K E R ' S   O U T P U T   C A L L
	******************************************/
    /* function handling procedure for generated solutions */

    public static void outToBuffer(ref int count, StringBuilder sb, int[,] board, int[] symmetries, int N)
    {
        // Appends the board and then each transformed copy flagged in symmetries, one character
        // per square and a blank line after each board, counting one solution per board written.
        int i, j;
        for (i = 0; i < N; i++)
        {
            for (j = 0; j < N; j++)
            {
                // Only the exact marker values become letters; attacked, blocked and negative
                // squares all print as dots.
                if (board[i, j] == 1000)
                {
                    sb.Append("Q");
                }
                else if (board[i, j] == 2000)
                {
                    sb.Append("N");
                }
                else
                {
                    sb.Append(".");
                }
            }
            sb.Append("\n");
        }
        sb.Append("\n");
        count++;
        // Rows in reverse order.
        if (symmetries[1] == 1)
        {
            for (i = (N - 1); i >= 0; i--)
            {
                for (j = 0; j < N; j++)
                {
                    if (board[i, j] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[i, j] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Output row r is board column N-1-r read top to bottom.
        if (symmetries[2] == 1)
        {
            for (i = (N - 1); i >= 0; i--)
            {
                for (j = 0; j < N; j++)
                {
                    if (board[j, i] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[j, i] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Output row r is board column r read top to bottom.
        if (symmetries[3] == 1)
        {
            for (i = 0; i < N; i++)
            {
                for (j = 0; j < N; j++)
                {
                    if (board[j, i] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[j, i] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Rows and columns both reversed.
        if (symmetries[4] == 1)
        {
            for (i = (N - 1); i >= 0; i--)
            {
                for (j = (N - 1); j >= 0; j--)
                {
                    if (board[i, j] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[i, j] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }

                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Each row read right to left.
        if (symmetries[5] == 1)
        {
            for (i = 0; i < N; i++)
            {
                for (j = (N - 1); j >= 0; j--)
                {
                    if (board[i, j] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[i, j] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Output row r is board column r read bottom to top.
        if (symmetries[6] == 1)
        {
            for (i = 0; i < N; i++)
            {
                for (j = (N - 1); j >= 0; j--)
                {
                    if (board[j, i] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[j, i] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }
        // Output row r is board column N-1-r read bottom to top.
        if (symmetries[7] == 1)
        {
            for (i = (N - 1); i >= 0; i--)
            {
                for (j = (N - 1); j >= 0; j--)
                {
                    if (board[j, i] == 1000)
                    {
                        sb.Append("Q");
                    }
                    else if (board[j, i] == 2000)
                    {
                        sb.Append("N");
                    }
                    else
                    {
                        sb.Append(".");
                    }
                }
                sb.Append("\n");
            }
            sb.Append("\n");
            count++;
        }


    }//outToBuffer()
}
