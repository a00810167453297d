/*
 * Counts the solutions of 6x6 Sudoku puzzles read from a text file, splitting the puzzles into
 * contiguous ranges with one thread per range. Each worker fills a board for each puzzle, runs the
 * backtracking counter Sudoku, which checks moves with isAllowed, and sends its block of report
 * lines with its index through the sendResult channel. The getResult handler, guarded by a two-bit
 * mask and a thread queue, hands one queued message to each caller, which stores it at that index.
 * Main waits for one message per thread and prints the blocks in thread order, whatever order the
 * threads finished in.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using MCSharp;

[System.Serializable]
public class Sudoku6x6 : System.Runtime.Serialization.ISerializable {
	private void mcsharpSolverBody(int myNumber, int from_, int to, char[] data, channel sendResult) {
	int offset;
	int[,] board = new int[6,6];
	// Indexed by the capped solution count: 0 gives NO, 1 gives UNIQUE, and 2 or more give
	// MULTIPLY, because Math.Min keeps larger counts inside the four-entry table.
	string[] result = {"NO", "UNIQUE", "MULTIPLY", "MULTIPLY"};
	StringBuilder sb = new StringBuilder(29 * (to - from_));
	for( int i = from_; i < to; i++) {
		// Each puzzle record takes 37 characters, and fillBoard reads only the first 36 of them;
		// puzzle 2 starts at 74.
		offset = i * 37;
		// Every cell is overwritten here, so a board left partly filled by the previous search
		// does not carry into the next puzzle.
		fillBoard(ref board, data, offset);
		sb.Append(("Puzzle # " + (i + 1) + ":" + result[Math.Min(Sudoku(
									    board, 0, 0
									    ), 3)] + "\n"));
	}
	// Sends exactly one message per worker; myNumber tells the receiver which slot of the results
	// array to fill.
	sendResult.Send(new object[] { sb, myNumber });
}
	/// <summary>
	/// Returns at once; the range [from_, to) is solved on a newly started thread.
	/// </summary>
	public void Solver(int myNumber, int from_, int to, char[] data, channel sendResult){
        (new System.Threading.Thread((new McsharpPrivateClassSolver(this, myNumber, from_, to, data, sendResult).run))).Start();
    }
    
    private class McsharpPrivateClassSolver {
        Sudoku6x6 parent;
        int myNumber;
        int from_;
        int to;
        char[] data;
        channel sendResult;
        public McsharpPrivateClassSolver(Sudoku6x6 parent, int myNumber, int from_, int to, char[] data, channel sendResult){ this.parent = parent; this.myNumber = myNumber; this.from_ = from_; this.to = to; this.data = data; this.sendResult = sendResult; }
        public void run(){
	    MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharpSolverBody(myNumber, from_, to, data, sendResult);
        }
    }



    public channel sendResult;
    public handler getResult;
    [NonSerialized]
    private ThreadQ mcsharpQueuegetResult;
    
    /// <summary>
    /// Bit 0 marks a getResult caller waiting in the queue, and bit 1 marks messages pending in
    /// sendResult. A waiter is woken only when both bits are set.
    /// </summary>
    private const int mcsharp_mask_getResult = (1 << 0);
    private const int mcsharp_mask_sendResult = (1 << 1);
    const int mcsharp_mask_getResultsendResult = (mcsharp_mask_getResult | mcsharp_mask_sendResult);
    [NonSerialized]
    private BitMask mcsharpBitMaskgetResultsendResult = new BitMask();
    
    private void scangetResultsendResult() {
        if (((mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResultsendResult))))
            mcsharpQueuegetResult.wakeup();
    }
    
    





    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChannelsendResult(StringBuilder sb, int n) {
        // The channel and the handler lock the same queue object, so enqueueing and dequeueing
        // cannot interleave.
        object locker = mcsharpQueuegetResult;
        
        
        lock(locker) {
            
            sendResult.Enqueue(new object[] { sb, n });
            // Only the first message into an empty queue sets the bit and tries to wake a waiter;
            // later messages find the bit already set.
            if (!(mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult)))
            {
                
                mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_sendResult);
                
                scangetResultsendResult();
            }
            
            
        }
    }
    
    public void mcsharpHandlergetResult(StringBuilder[] results) {
        Monitor.Enter(mcsharpQueuegetResult);
        
        // If another caller is already waiting, this caller queues behind it instead of taking a
        // message first.
        bool mustWait = mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResult);
        
        while (true)
        {
            if (mustWait)
            {
                mcsharpQueuegetResult.yield(mcsharpQueuegetResult);
                
                // The last waiter to leave the queue clears the waiting bit.
                if (mcsharpQueuegetResult.empty)
                {
                    mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_getResult);
                }
            }
            
            if ((mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult)))
            {
                object[] obj = ((object[])(sendResult.Dequeue()));
                StringBuilder sb = ((StringBuilder)(obj[0]));
                int n = ((int)(obj[1]));
                
                if ((sendResult.Count == 0))
                {
                    mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_sendResult);
                }
                
                // Wakes a further waiter when messages remain and another caller still waits.
                scangetResultsendResult();
                
                // The monitor is released before the result is stored, so the array write happens
                // outside the lock.
                Monitor.Exit(mcsharpQueuegetResult);
                results[(n)] = sb;
                return;
            }
            
            // No message is pending yet, so the caller records that it waits and loops back to
            // yield.
            mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_getResult);
            mustWait = true;
        }
    }


    public Sudoku6x6() {
        mcsharp_initiate();
    }
    
    public Sudoku6x6(System.Runtime.Serialization.SerializationInfo info,
    System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                              System.Runtime.Serialization.StreamingContext context) {
        MCSharp.Serialization.Pack(info, context, this);
    }
    public void mcsharp_initiate() {

        int id;
        lock (MCSharp.CommExec.Objects) {
            // The id is the registry size plus one, taken under the lock so that two objects
            // cannot pick the same id. The channel and handler are bound to this object through
            // that id and the names of the methods above.
            id = MCSharp.CommExec.Objects.Count + 1;
            MCSharp.CommExec.Objects.Add(id, this);
        }
        sendResult = new channel(this, id, "mcsharpChannelsendResult");
        mcsharpQueuegetResult = new ThreadQ();
        getResult = new handler(this, id, "mcsharpHandlergetResult");
    }
	
    public static void Main(String[] args) {


	// Returns without running anything when session setup fails.
	if( !MCSharp.Session.Init(args) )
		return;


	Main_MCSharp_Wrapper(args);
	
		MCSharp.Session.FinalizeIt();
}

	static void Main_MCSharp_Wrapper(String[] args) {
	
	
	string dataFileName;
	int numberOfCPUs = 1;

	if (args.Length > 0)
		dataFileName = args[0];
	else {
		Console.WriteLine("Usage: Sudoku.exe <file-name> [<number of cores/threads>]");
		return;
	}
	if (args.Length > 1)
		numberOfCPUs = Convert.ToInt32(args[1]);
	int i;
	FileStream dataStream = new FileStream(dataFileName, FileMode.Open, FileAccess.Read);
	int streamLength = Convert.ToInt32(dataStream.Length);
	char[] buffer = new char[streamLength];
	StreamReader input = new StreamReader(dataStream);
	int  nChar = input.ReadBlock(buffer, 0, streamLength);
	// Trailing characters that do not make up a full 37-character record are ignored.
	int numberOfProblems = streamLength / 37;
	Sudoku6x6 parello = new Sudoku6x6();

	// The first extra ranges get one puzzle more than the rest; 10 puzzles on 3 threads give
	// [0,4), [4,7) and [7,10).
	int bigChunk = numberOfProblems / numberOfCPUs;
	int extra = numberOfProblems % numberOfCPUs;
	int from_ = 0;
	for( i = 0; i < numberOfCPUs; i++) {
		int to = from_ + bigChunk + (i < extra ? 1 : 0);
		parello.Solver(i, from_, to, buffer, parello.sendResult);
		    from_ = to;
	}

	StringBuilder[] results = new StringBuilder[numberOfCPUs];
		for( i = 0; i < numberOfCPUs; i++) {

			// Each Get takes one message, so calling it once per thread collects every block.
			parello.getResult.Get(new object[] { results });
	}
	for( i = 0; i < numberOfCPUs; i++) {
		Console.Write(results[i]);
	}

}

	/// <summary>
	/// Returns 1 for a full board. Otherwise it returns the sum of solutions found by trying 1 to 6
	/// in the first empty cell at or after (i0, j0). The loop stops once that sum reaches 2, so the
	/// count is exact only for 0 and 1. Cells before (i0, j0) must already be filled, which the
	/// row-major recursion keeps true.
	/// </summary>
	public static int Sudoku(int[,] board, int i0, int j0) {
	// Find empty cell
	int i, j, k;
	bool foundEmpty = false;
	i = i0;
	j = j0;
	while(!foundEmpty && i < 6)
		if( board[i, j] == 0 ) 
			foundEmpty = true;
		else if( j < 5 )
			j++;
		else {
			i++; j = 0;
		}
	if( !foundEmpty ) // Solution is found
		return 1;
	// Cycle on all values
	int next_i, next_j;
	int nSolutions = 0;
	for(k = 1; nSolutions < 2 && k < 7; k++) {
		if( isAllowed(board, i, j, k) ) {
			board[i, j] = k;
			// This picks the next cell in row-major order; after (2,5) comes (3,0).
			if(  j < 5 ) {
				next_i = i;
				next_j = j + 1;
			} else {
				next_i = i + 1;
				next_j = 0;
			}
			nSolutions += Sudoku(board, next_i, next_j);
			// After two solutions are found, the cell stays filled and the search ends.
			if( nSolutions < 2 ) { // restore initial value
				board[i, j] = 0;
			}
		}
	}
	return nSolutions;
}

	/// <summary>
	/// Returns false when k already appears in row i, in column j, or in the 2-row by 3-column box
	/// that holds (i, j).
	/// </summary>
	public static bool isAllowed(int[,] board, int i, int j, int k) {
	// Look along the vertical
	bool place_found = false;
	int ii;
	int jj = 0;
	while(!place_found && jj < 6)
		if( board[i, jj] != k )
			jj++;
		else
			place_found = true;
	if(place_found)
		return false;
	ii = 0;
	while(!place_found && ii < 6)
		if( board[ii, j] != k )
			ii++;
		else
			place_found = true;
	if(place_found)
		return false;
	// Look along the rectangle
	int imax; int jmax;
	// Box rows pair as 0-1, 2-3 and 4-5, and box columns split as 0-2 and 3-5. For (3,4), the scan
	// visits rows 2 and 3 across columns 3 to 5.
	if( i % 2 == 0 ) {
		ii = i;
		imax = i + 2;
	} else {
		ii = i - 1;
		imax = i + 1;
	}
	if( j < 3 ) {
		jj = 0;
		jmax = 2;
	} else {
		jj = 3;
		jmax = 5;
	}
	while( !place_found && ii < imax )
		if (board[ii, jj] == k)
			place_found = true;
		else if( jj < jmax ) 
			jj++;
		else {
			// After the last column of a box row, the scan moves down one row and back to the
			// box's first column.
			ii++; jj -= 2;
		}
    	return !place_found;
}

	public static void fillBoard(ref int[,] board, char[] buffer, int offset) {
	int i;
	for(int iRow = 0; iRow < 6; iRow++)
		for(int jRow = 0; jRow < 6; jRow++) {
			i = iRow * 6 + jRow + offset;
			// '*' marks an empty cell, stored as 0. Any other character is parsed as a number, and
			// a non-digit makes Convert.ToInt32 throw.
			if( buffer[i] == '*' )
				board[iRow, jRow] = 0;
			else
				board[iRow, jRow] = Convert.ToInt32(buffer[i].ToString());
		}
}
}
