using System;
using System.IO;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using MCSharp;

/**
 * A distributed version of the game of life.
 */

[Serializable]
[Mobile()]
public class GameOfLife
{
    public static void Main(string[] args)
    {
        if (!Session.Init(args)) {
            return;
        }
        {
            Main_MCSharp_Wrapper(args);
        }
        Session.FinalizeIt();
    }
    private static void Main_MCSharp_Wrapper(string[] args)
    {
        int i;
        int P = 1;
        int gens;
        
        Cell c1 = null, c2 = null;  // for printing only part of the map

        string filename;

        if (args.Length > 0) {
            filename = args[0];
            if (args.Length > 1) {
                P = Convert.ToInt32(args[1]);
            }
        }
        else {
            Console.WriteLine("\nUsage: GameOfLife <file_name> [<procs/threads>]");
            return;
        }
        Console.WriteLine("FILE NAME: " + filename);


        // Must run before any worker starts, since workers read the shared map, neighbor counts,
        // comms and delta arrays.
        Initialize(P, filename, out gens, out c1, out c2);
        GameOfLife obj = new GameOfLife();
        DateTime start = DateTime.Now;

        // Rows are split into P contiguous blocks and the first MAXROW % P blocks get one extra
        // row, e.g. 5000 rows over 3 workers gives 1667, 1667 and 1666 rows.
        int blockSizeRow = MAXROW / P;  // we're doing row-wise division
        int remainingRows = MAXROW % P;
        int firstRow = 0;
        
        for (i = 0; i < P; i++)
        {
            int lastRow = firstRow + blockSizeRow - 1 + (i < remainingRows ? 1 : 0);
            obj.Worker(i, P, gens, firstRow, lastRow, obj.sendStop);
            firstRow = lastRow + 1;
        }

        // Waits for one stop signal per worker before the map is printed and the time taken.
        for (i = 0; i < P; i++)
            obj.getStop.Get();

        DateTime finish = DateTime.Now;

        WriteMap(gens, c1, c2);
        Console.WriteLine("\nElapsed time: " + (finish - start).TotalSeconds + " secs.");
    }

    // Constants
    public static int DEAD = 0;
    public static int ALIVE = 1;
    public static int MAXROW = 5000;
    public static int MAXCOL = 5000;

    // Global status of the game
    public static int[,] map = new int[MAXROW, MAXCOL]; // whether alive or dead
    /// <summary>
    /// Live-neighbor count of every cell, kept up to date incrementally instead of being recounted
    /// each generation.
    /// </summary>
    public static int[,] numNeighbors = new int[MAXROW, MAXCOL]; // number of neighbors

    // Inter-thread communication
    public static Communicator[] comms = null;

    // other variables
    public static int[,] up_deltas;   
    /// <summary>
    /// Per-worker, per-column pending change in neighbor counts for the row just beyond a worker's
    /// last row (up_deltas for the row above its first). The neighboring worker applies and zeroes
    /// them.
    /// </summary>
    public static int[,] down_deltas;

    public channel sendStop;
    public handler getStop;

    [NonSerialized] private ThreadQ mcsharpQueuegetStop;
    const int mcsharp_mask_getStop = 1;
    const int mcsharp_mask_sendStop = 2;
    const int mcsharp_mask_getStopsendStop = 3;
    [NonSerialized] private BitMask mcsharpBitMaskgetStopsendStop = new BitMask();
    
    public GameOfLife()
    {
        mcsharp_initiate();
    }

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

    void scangetStopsendStop()
    {
        if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
        {
            mcsharpQueuegetStop.wakeup();
        }
    }

    [OneWay]
    public void mcsharpChannelsendStop()
    {
        lock (mcsharpQueuegetStop)
        {
            sendStop.Enqueue(new object[] {});
            if (!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
            {
                mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
                scangetStopsendStop();
            }
        }
    }

    public void mcsharpHandlergetStop()
    {
        lock (mcsharpQueuegetStop)
        {
            bool waiting = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
            while (true)
            {
                if (waiting)
                {
                    mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
                    if (mcsharpQueuegetStop.empty)
                    {
                        mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
                    }
                }
                if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
                {
                    sendStop.Dequeue();
                    if (sendStop.Count == 0)
                    {
                        mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
                    }
                    scangetStopsendStop();
                    return;
                }
                mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
                waiting = true;
            }
        }
    }


    /**
     * Called by the intitial thread to initialize all static
     * structures and variables.
     *
     * @param P     Total number of processes/threads. (for creating communicators)
     * @param fName Name of the input file.
     * @param gens  Output parameter for the total number generation to perform.
     * @param c1    Output parameter Left-uppper corner of the print area.
     * @param c2    Output parameter Right-down corner of the print area.
     */
    public static void Initialize(int P, string fName, out int gens, out Cell c1, out Cell c2)
    {
        int i;
        // One communicator per boundary between adjacent blocks, so P workers need P-1; a single
        // worker needs none.
        if (P>1) {
            comms = new Communicator[P-1];
            for (i=0;i<P-1;i++) {
                comms[i] = new Communicator();
            }
        } 
        
        up_deltas = new int[P,MAXCOL];
        down_deltas = new int[P,MAXCOL];
        for (i=0;i<P;i++) {
            for (int j=0;j<MAXCOL;j++) {
                up_deltas[i,j] = 0;
                down_deltas[i,j] = 0;
            }
        }
        ReadMap(fName, out gens, out c1, out c2);
    }
    
    
    /**
     * Called by the intitial thread with the input file to initialize the map
     * and the total numbers of neighbors of each cell. The number of
     * generation to perform, and the actual size of the map printed using
     * WriteMap() are also initialized, via out parameters, accordingly.
     *
     * @param fName Name of the input file.
     * @param gens  Output parameter for the total number generation to perform.
     * @param c1    Output parameter Left-uppper corner of the print area.
     * @param c2    Output parameter Right-down corner of the print area.
     */
    public static void ReadMap(string fName, out int gens, out Cell c1, out Cell c2)
    {
        int row, col, i, j;
        int liveCells = 0, outOfRange = 0, duplicated = 0;

        for (row = 0; row < MAXROW; row++)
        {
            for (col = 0; col < MAXCOL; col++)
            {
                map[row, col] = DEAD;
                numNeighbors[row, col] = 0;
            }
        }
        
        FileStream fs = new FileStream(fName, FileMode.Open);
        StreamReader reader = new StreamReader(fs);
        
        Console.WriteLine("Reading input data from " + fName + " ...");
        string[] temp_str = reader.ReadLine().Split(' ');
        row = Convert.ToInt32(temp_str[0]);
        col = Convert.ToInt32(temp_str[1]);
        
        // A "0 0" line ends the list of live cells; input coordinates are one-based.
        while ((row != 0) || (col != 0))
        {
            if ((row >= 1) && (row <= MAXROW) && (col >= 1) && (col <= MAXCOL)) // in range
            {
                    // A cell already alive counts as a duplicate and must not bump its neighbors
                    // again.
                    if (map[row - 1, col - 1] == DEAD) // not duplicated
                    {
                    liveCells++;
                    map[row - 1, col - 1] = ALIVE;
                    
                        // Adds one to every in-grid neighbor of the new cell (zero-based row-1,
                        // col-1), skipping the cell itself.
                        for (i = row - 2; i <= row; i++)
                            for (j = col - 2; j <= col; j++)
                                if ((i >= 0) && (i < MAXROW) && (j >= 0) && (j < MAXCOL))
                                    if ((i != (row - 1)) || (j != (col - 1)))
                                        numNeighbors[i, j]++;
                }
                else
                {
                    duplicated++;
                }
            }
            else
            {
                outOfRange++;
            }
            temp_str = reader.ReadLine().Split(' ');
            row = Convert.ToInt32(temp_str[0]);
            col = Convert.ToInt32(temp_str[1]);
        }

        // Two more lines follow the terminator: the generation count, then the print area as two
        // one-based corners.
        temp_str = reader.ReadLine().Split(' ');
        gens = Convert.ToInt32(temp_str[0]); // from extra input data

        temp_str = reader.ReadLine().Split(' ');
        c1 = new Cell(Convert.ToInt32(temp_str[0]) - 1, Convert.ToInt32(temp_str[1]) - 1);
        c2 = new Cell(Convert.ToInt32(temp_str[2]) - 1, Convert.ToInt32(temp_str[3]) - 1);

        Console.Write("Done.\n " + liveCells + " cells created");
        if (outOfRange > 0) 
            Console.Write(", " + outOfRange + " cells out of range");
        if (duplicated > 0) 
            Console.Write(" and " + duplicated + " cells duplicated");

        Console.WriteLine("\nNumber of generations to simulate: " + gens);
        Console.WriteLine("Final print area is " + (c1.row + 1) + " "+ (c1.col + 1) + " " + (c2.row + 1) + " " + (c2.col + 1));

        reader.Close();
        fs.Close();
    }

    private void WorkerBody(int ownNumber, int P, int gens, int first, int last, channel sendStop)
    {
        int gen = 0;
        
        // the reusable lists
        ReusableCellList mayBeBorn = new ReusableCellList(MAXCOL);
        ReusableCellList mayliveNeigh = new ReusableCellList(MAXCOL);
        ReusableCellList mayDie = new ReusableCellList(MAXCOL);
        ReusableCellList mayDieNeigh = new ReusableCellList(MAXCOL);

        int row, col;
        
        // Seeds the candidate lists from the loaded grid; after this, candidates come only from
        // neighbor-count changes.
        for (row = first; row <= last; row++)
        {
            for (col = 0; col < MAXCOL; col++)
            {
                if ((map[row, col] == DEAD) && (numNeighbors[row, col] == 3))
                {
                    mayBeBorn.AddCell(row, col);
                }
                if (map[row, col] == ALIVE)
                {
                    if ((numNeighbors[row, col] <= 1) || (numNeighbors[row, col] >= 4))
                    {
                        mayDie.AddCell(row, col);
                    }
                }
            }
        }

        while (gen < gens)
        {
            gen++;

            Vivify(ownNumber, first, last, P, mayBeBorn, mayliveNeigh);
            mayBeBorn.Clear();
            Kill(ownNumber, first, last, P, mayDie, mayDieNeigh);
            mayDie.Clear();

            // First barrier: both neighbors must finish Vivify and Kill, so all boundary deltas
            // for this generation are written before anyone reads them.
            if (ownNumber != 0)
                comms[ownNumber - 1].toUp.Send();
            if (ownNumber != P - 1)
                comms[ownNumber].toDown.Send();
            if (ownNumber != 0)
                comms[ownNumber - 1].fromUp.Get();
            if (ownNumber != P - 1)
                comms[ownNumber].fromDown.Get();

            // Updates counts only inside this block's rows; the effect on neighboring blocks
            // travels through the delta arrays.
            AddNeighbors(first, last, mayliveNeigh, mayBeBorn, mayDie);
            mayliveNeigh.Clear();
            
            SubtractNeighbors(first, last, mayDieNeigh, mayBeBorn, mayDie);
            mayDieNeigh.Clear();
            
            // The worker above wrote down_deltas for its last row, which is this block's first
            // row, and the worker below wrote up_deltas for this block's last row.
            if (ownNumber != 0)
                HandleDeltas(ownNumber - 1, down_deltas, first, mayBeBorn, mayDie);
            if (ownNumber != P - 1)
                HandleDeltas(ownNumber + 1, up_deltas, last, mayBeBorn, mayDie);

            // Second barrier: deltas must be consumed and zeroed before neighbors start the next
            // generation and write them again.
            if (ownNumber != 0)
                comms[ownNumber - 1].toUp.Send();
            if (ownNumber != P - 1)
                comms[ownNumber].toDown.Send();
            if (ownNumber != 0)
                comms[ownNumber - 1].fromUp.Get();
            if (ownNumber != P - 1)
                comms[ownNumber].fromDown.Get();
        }
        
        // Tells the main thread this worker has done all generations.
        sendStop.Send();
    }

    /**
     * Starts a thread that computes the given rows for all generations.
     *
     * @param ownNumber id of the calling thread
     * @param P number of calling threads
     * @param gens   number of generations to perform
     * @param first  first row number computed by this thread
     * @param last   last row number
     * @param sendStop  channel to send a stop signal to the master thread
     */
    public void Worker(int ownNumber, int P, int gens, int first, int last, channel sendStop)
    {
        (new Thread(new ThreadStart(delegate() {
        ThreadManager.SetThreadAffinityMask();
        WorkerBody(ownNumber, P, gens, first, last, sendStop);
    }))).Start();
    
    }

    /**
     * Vivify cells that may live.
     *
     * @param first low bound row number (INCLUDING) of the chunk computed by this thread.
     * @param last upper bound row number  (INCLUDING) of the chunk computed by this thread.
     * @param maylive may live cells.
     * @param newlive newly live cells. To be added to *numNeighbors* by AddNeighbors().
     */
    public static void Vivify(int ownNumber, int first, int last, int P, ReusableCellList maylive, ReusableCellList newlive)
    {
        int i;
        int j;

        for (i = 0; i < maylive.Count; i++)
        {
            Cell cell = maylive.GetByIndex(i);
            // Rechecks the condition because a cell may be listed more than once or its count may
            // have moved since it was listed.
            if (map[cell.row, cell.col] == DEAD && numNeighbors[cell.row, cell.col] == 3)
            {
                map[cell.row, cell.col] = ALIVE;
                newlive.AddCell(cell.row, cell.col);
                // A change on the block's first row alters the neighbor counts of three columns in
                // the row owned by the worker above; they are recorded for it in up_deltas.
                if (ownNumber != 0 && cell.row == first) {
                    for (j = cell.col - 1; j <= cell.col + 1; j++) 
                        if (j >=0 && j < MAXCOL) 
                            up_deltas[ownNumber,j]++;
                }
                if (ownNumber != P - 1 && cell.row == last) {
                    for (j = cell.col - 1; j <= cell.col + 1; j++)
                        if (j >=0 && j < MAXCOL) 
                            down_deltas[ownNumber,j]++;
                }
            }
        }
    }
   

    /**
     * Kill cells that may die.
     *
     * @param first low bound row number (INCLUDING) of the chunk computed by this thread.
     * @param last upper bound row number  (INCLUDING) of the chunk computed by this thread.
     * @param maydie may die cells.
     * @param newdie newly die cells. To be subtracted from *numNeighbors* by SubtractNeighbors().
     */
    public static void Kill(int ownNumber, int first, int last, int P, ReusableCellList maydie, ReusableCellList newdie)
    {
        int i;
        int j;

        for (i = 0; i < maydie.Count; i++)
        {
            Cell cell = maydie.GetByIndex(i);
            if (map[cell.row, cell.col] == ALIVE)
            {
                // Live cells survive with exactly 2 or 3 neighbors.
                if ((numNeighbors[cell.row, cell.col] > 3) || (numNeighbors[cell.row, cell.col] < 2))
                {
                    map[cell.row, cell.col] = DEAD;
                    newdie.AddCell(cell.row, cell.col);
                    if (ownNumber != 0 && cell.row == first) {
                        for (j = cell.col - 1; j <= cell.col + 1; j++) 
                        if (j >=0 && j < MAXCOL) 
                            up_deltas[ownNumber,j]--;
                    }
                    if (ownNumber != P - 1 && cell.row == last) {
                        for (j = cell.col - 1; j <= cell.col + 1; j++) 
                        if (j >=0 && j < MAXCOL) 
                            down_deltas[ownNumber,j]--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the neighbor's pending deltas one unit at a time, so each count threshold crossed on
    /// the way (3 for birth, 4 or 1 for death) is seen and queues the cell; the delta ends at zero.
    /// </summary>
    public static void HandleDeltas(int neigh, int[,] deltas, int line, ReusableCellList maylive, ReusableCellList maydie) 
    {
        for (int j = 0; j < MAXCOL; j++) 
        {
            if (deltas[neigh,j] > 0) 
            {
                while (deltas[neigh,j] != 0) 
                {
                    deltas[neigh,j]--;
                    numNeighbors[line,j]++;
                    if (map[line,j] == DEAD && numNeighbors[line,j] == 3) 
                    {
                        maylive.AddCell(line,j);
                    } else if (map[line,j] == ALIVE && numNeighbors[line,j] == 4) 
                    {
                        maydie.AddCell(line,j); 
                    }
                }
            } else if (deltas[neigh,j] < 0) 
            {
                while (deltas[neigh,j] != 0) 
                {
                    deltas[neigh,j]++;
                    numNeighbors[line,j]--;
                    if (map[line,j] == DEAD && numNeighbors[line,j] == 3) 
                    {
                        maylive.AddCell(line,j);
                    } else if (map[line,j] == ALIVE && numNeighbors[line,j] == 1) 
                    {
                        maydie.AddCell(line,j); 
                    }
                }
            }
        }
    }

    

    /**
     * Add the neighbors of newlive cells.
     *
     * @param first low bound row number (INCLUDING) of the chunk computed by this thread.
     * @param last upper bound row number  (INCLUDING) of the chunk computed by this thread.
     * @param newlive newly live cells
     * @param maylive may-live cells. for the next generation
     * @param maydie  may-die cells. for the next generation
     */
    public static void AddNeighbors(int first, int last, ReusableCellList newlive, ReusableCellList maylive, ReusableCellList maydie)
    {
        int i;
        int row, col;

        for (i = 0; i < newlive.Count; i++)
        {
            Cell cell = newlive.GetByIndex(i);
            for (row = cell.row - 1; row <= cell.row + 1; row++) 
            {
                // Rows outside this block belong to other workers and are updated through the
                // delta arrays instead.
                if (row >= first && row <= last) 
                {
                    for (col = cell.col - 1; col <= cell.col + 1; col++)
                    {
                        if (col >= 0 && col < MAXCOL) 
                        {
                            if (row != cell.row || col != cell.col)
                            {
                                numNeighbors[row, col]++;
                                // Only the exact crossing into 3 or 4 queues a cell, so each
                                // change queues it at most once per step; Vivify and Kill reverify
                                // later.
                                if (map[row, col] == DEAD && numNeighbors[row, col] == 3)
                                    maylive.AddCell(row, col);
                                else if (map[row, col] == ALIVE && numNeighbors[row, col] == 4)
                                    maydie.AddCell(row, col);
                            }
                        }
                    }
                }
            }
        }
    }

    /**
     * Subtract the neighbors of newdie cells.
     *
     * @param first low bound row number (INCLUDING) of the chunk computed by this thread.
     * @param last upper bound row number  (INCLUDING) of the chunk computed by this thread.
     * @param newdie newly die cells
     * @param maylive may-live cells. for the next generation
     * @param maydie  may-die cells. for the next generation
     */
    public static void SubtractNeighbors(int first, int last, ReusableCellList newdie, ReusableCellList maylive, ReusableCellList maydie)
    {
        int i;
        int row, col;

        for (i = 0; i < newdie.Count; i++)
        {
            Cell cell = newdie.GetByIndex(i);
            for (row = cell.row - 1; row <= cell.row + 1; row++)
            {
                if (row >= first && row <= last) 
                {
                    for (col = cell.col - 1; col <= cell.col + 1; col++)
                    {
                        if (col >=0 && col < MAXCOL)
                        {
                            if (row != cell.row || col != cell.col)
                            {
                                numNeighbors[row, col]--;
                                if (map[row, col] == DEAD && numNeighbors[row, col] == 3)
                                    maylive.AddCell(row, col);
                                else if (map[row, col] == ALIVE && numNeighbors[row, col] == 1)
                                    maydie.AddCell(row, col);
                            }
                        }
                    }
                }
            }
        }
    }

    public static void WriteMap(int gens, Cell c1, Cell c2)
    {
        Console.Write("\n\n");
        // Centres the heading above a print area of the given width; both corners must lie inside
        // the grid with c1 not after c2.
        for (int j = 0; j < (c2.col - c1.col) / 2; j++) 
        {
            Console.Write(" ");
        }
        Console.WriteLine("GENERATION #" + gens + "\n");
        for (int i = c1.row; i <= c2.row; i++)
        {
            for (int j = c1.col; j <= c2.col; j++)
            {
                if (map[i, j] == ALIVE)
                {
                    Console.Write("*");
                }
                else
                {
                Console.Write("-");
                }
            }
            Console.WriteLine();
        }
    }
}
