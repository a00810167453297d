using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using MCSharp;

[Serializable]
public class RoomAssignment:ISerializable
{
	public static int THRESHOLD;
	public static string [] names;
	public static int [,] disharmonies;
	public static int [,] assignments;
	public static float [] TDs;
	public static int number;

	public static bool contin = true;

	public channel sendStop;

	public handler getStop;

	[NonSerialized]
	// ThreadQ for receive-able method: getStop
	private ThreadQ mcsharpQueuegetStop;

	// Bit masks for accept-able and receive-able methods

	// Mask bit for receive-able method: getStop
	private const int mcsharp_mask_getStop = 1;

	// Mask bit for accept-able asynchronous method: sendStop
	private const int mcsharp_mask_sendStop = 2;

	// Mask bits for accept-able conditional method: getStopsendStop
	private const int mcsharp_mask_getStopsendStop = 3;

	[NonSerialized]
	// Bit mask for conditional method getStopsendStop
	private BitMask mcsharpBitMaskgetStopsendStop = new BitMask();
	//
	// Constructors
	//
	public RoomAssignment()
	{
		mcsharp_initiate();
	}

	//
	// Serialization constructor
	//
	public RoomAssignment (SerializationInfo info, StreamingContext context)
	{
		MCSharp.Serialization.UnPack(info, context, this);
	}

	//
	// GetObjectData for custom serialization
	//
	public void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		MCSharp.Serialization.Pack(info, context, this);
	}

	//
	// mCSharp initiation method
	//
	public void mcsharp_initiate()
	{

		// Register object
		Monitor.Enter(CommExec.Objects);
		// The id is taken and the object registered while holding the lock, so two objects created
		// at the same time cannot get the same key.
		int entry_in_CommExec = CommExec.Objects.Count + 1;
		CommExec.Objects.Add(entry_in_CommExec,this);
		Monitor.Exit(CommExec.Objects);

		// Create the channel for the asynchronous method sendStop.
	    sendStop = new channel(this, entry_in_CommExec, "mcsharpChannelsendStop");

		// Create private synchronization queue for the receive-able method getStop.
		mcsharpQueuegetStop = new ThreadQ();

	    getStop = new handler(this, entry_in_CommExec, "mcsharpHandlergetStop");
	} // mcsharp_initiate()


	public static void Main(string[] args) {
		if(!Session.Init(args)) return;
		Main_MCSharp_Wrapper(args);
		Session.FinalizeIt();
	}


	private static void Main_MCSharp_Wrapper(string[] args) {
		int P = 1;	//Default: One worker thread
		int time = 120;      //Default : Run for 2 minutes
		if(args.Length > 0)
		{
				P = Convert.ToInt32(args[0]);    //Number of worker threads
		}
		if(args.Length > 1)
		{
				time = Convert.ToInt32(args[1]);    //Running time for the worker threads
		}
		int N = InputDataFromFile();            //Input Student names and disharmony vectors
		// THRESHOLD counts consecutive failed swaps, not total swaps. For N = 100 a worker gives
		// up after 20000 tries in a row with no improvement.
		THRESHOLD = N*200;                      //Termination threshold
		assignments = new int[P,N];
		TDs = new float[P];
		getInitialAssignments(P,N);		        //Initial room assignment for the P worker threads
		float initial_disharmony = EvaluateRooms(N);		//Disharmony for the initial room assignment
		Console.WriteLine ("The initial Disharmony is "+initial_disharmony);
		DateTime t0 = DateTime.Now;
		float solnTD = ComputeRoomAssignments (N,P,time);      //Use the concurrent program to compute a final room assignment
		DateTime t1 = DateTime.Now;
		Console.WriteLine("Time to compute room assignments is "+(t1-t0).TotalSeconds+" seconds");
		Console.WriteLine("Final Disharmony is "+solnTD);
		PrintRoomAssignmentToFile(N);            //Print the final assignment to a file
	}


	public static float ComputeRoomAssignments(int N, int P, int time)
	{
		//Start the Timer thread
		RoomAssignment controller = new RoomAssignment();
		controller.Timer(time, controller.sendStop);

		//Start some Worker threads
		int i;
		// All workers share one channel, and each sends exactly one message when its loop ends.
		for(i=0; i<P; i++) controller.Worker(i, N, controller.sendStop);

		//Wait for a worker thread to stop, either due to timeout or threshold condition
		i = 0;
		while (contin && i < P)	//wait for a worker thread to stop
		{
			// A value of -1 comes only from the timer and ends the wait early. A value of 0 comes
			// from a worker that hit THRESHOLD without improving, and counts as one finished
			// worker.
			int flag = (int) controller.getStop.Get();
			if(flag == -1) contin = false;
			else i++;
		}
		
		//All worker threads started stop and wait for each thread to stop
		contin = false;
		// Workers see contin cleared and each sends one 0. Every worker not yet counted must be
		// collected here so that TDs and assignments are final before they are read.
		for(int j=i; j < P; j++) controller.getStop.Get();


		//Select the thread with the lowest ThreadDisharmony at the end of concurrent execution
		float minTD = 999999.9f;
		number = -1;
		for(i = 0; i<P; i++)
		{
			// A strict comparison means ties keep the lowest worker index. number selects the row
			// written by PrintRoomAssignmentToFile.
			if(TDs[i]<minTD)
			{
				minTD = TDs[i];
				number = i;
			}
		}
		return minTD;
	}

	public void  Timer(int time, channel sendStop){
		McsharpPrivateClassTimer runnable = new McsharpPrivateClassTimer(this, time, sendStop);
		ThreadStart threadDelegate = new ThreadStart(runnable.run);
		new Thread(threadDelegate).Start();
	}
	private class McsharpPrivateClassTimer
	{	
		private RoomAssignment parent;
		private int time;
		private channel sendStop;
		public McsharpPrivateClassTimer(RoomAssignment parent, int time, channel sendStop)
		{
			this.parent = parent;
			this.time = time;
			this.sendStop = sendStop;
		}
		public void run()
		{
			ThreadManager.SetThreadAffinityMask();
			parent.mcsharpTimerBody(time, sendStop);
		}
	}

	private void scangetStopsendStop()
	{
		// Mask 3 is both bits: a waiting getStop and a pending sendStop. Only then is the waiting
		// receiver woken.
		if( mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop) )
			mcsharpQueuegetStop.wakeup();
	}
	[OneWay]
	public void mcsharpChannelsendStop(int n)
	{
		lock(mcsharpQueuegetStop)
		{
			// Send pending execution signal.
			sendStop.Enqueue(new object[] { n });
			// Call scanning
			if(!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop) )
			{ 
				// The bit is set and the receiver is scanned only when the queue goes from empty
				// to non-empty. Later sends just enqueue.
				mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
				scangetStopsendStop();
			}
		} 
	}


	public int mcsharpHandlergetStop()
	{
		Monitor.Enter(mcsharpQueuegetStop);
		bool waiting = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
		while (true)
		{
			if (waiting)
			{
				mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
				// Once no other receiver is queued, the waiting bit is cleared so the next scan
				// does not wake anyone.
				if(mcsharpQueuegetStop.empty) mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
			}

			if(mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
			{
				object [] message = (object []) sendStop.Dequeue();
				int n = (int)message[0];
				// The pending bit stays set while messages remain, so later Get calls return at
				// once without blocking.
				if(sendStop.Count == 0) mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
				scangetStopsendStop();
				Monitor.Exit(mcsharpQueuegetStop);
				return n;
			}

			// enqueue and wait
			mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
			waiting = true;
		}
	}

	private void  mcsharpTimerBody(int time, channel sendStop) {
		// Stops half a second short of the requested run time. For example, time = 120 sleeps
		// 119500 ms before sending -1.
		Thread.Sleep(time*1000 - 500);
		sendStop.Send(-1);
	}

	private void  mcsharpWorkerBody(int ownNumber, int N , channel sendStop) {
		//Find the disharmony for at the initial room assignment
		int i, u, w, p, q, pr, qr, pp, qq;
		float m, n;
		Random myRnd = new Random();
		float[] disharmony = new float[N/2];
		for(i=0; i<N/2; i++)
		disharmony[i] = getPairDisharmony(assignments[ownNumber, 2*i], assignments[ownNumber, 2*i+1]);
		// The starting total is computed from this worker's own row, so the rows can start from
		// different permutations.
		TDs[ownNumber] = 0.0f;
		for(i=0; i<N/2; i++)
		TDs[ownNumber] += disharmony[i];

		//Iterate to find a room reduce the overall disharmony
		int count = 0;
		while (contin && count < THRESHOLD)
		{
			u = myRnd.Next(N);
			w = myRnd.Next(N);
			p = assignments[ownNumber, u];
			q = assignments[ownNumber, w];
			// Positions 2r and 2r+1 of a row form room r, so u/2 is the room index and the other
			// slot of the pair is the roommate.
			pr = u/2;
			qr = w/2;
			// Swapping two students who share a room would not change its disharmony, so those
			// draws are skipped without counting as failures.
			if (pr != qr)
			{
				if(u%2 == 0)
				pp = assignments[ownNumber, u+1];
				else pp = assignments[ownNumber, u-1];
				if(w%2 == 0)
				qq = assignments[ownNumber, w+1];
				else qq = assignments[ownNumber, w-1];
				// After the swap, q sits with p's roommate pp, and p sits with q's roommate qq.
				m = getPairDisharmony(q, pp);
				n = getPairDisharmony(p, qq);
				// Only a strict decrease is accepted, and the failure count restarts. Equal-cost
				// swaps therefore never reset progress.
				if(m + n < disharmony[pr] + disharmony[qr])
				{
					count = 0;
					assignments[ownNumber, u] = q;
					assignments[ownNumber, w] = p;
					// TDs is updated by the change in the two rooms rather than by resumming all
					// rooms. For example, rooms at 1.0 and 0.8 replaced by 0.7 and 0.6 lower the
					// total by 0.5.
					TDs[ownNumber] += (m + n - disharmony[pr] - disharmony[qr]);
					disharmony[pr] = m;
					disharmony[qr] = n;
				}
				else count++;
			}
		}
		sendStop.Send(0);	//Send a regular termination condition
	}

	public void  Worker(int ownNumber, int N, channel sendStop){
		McsharpPrivateClassWorker runnable = new McsharpPrivateClassWorker(this, ownNumber, N, sendStop);
		ThreadStart threadDelegate = new ThreadStart(runnable.run);
		new Thread(threadDelegate).Start();
	}
	private class McsharpPrivateClassWorker
	{	
		private RoomAssignment parent;
		private int ownNumber;
		private int N;
		private channel sendStop;
		public McsharpPrivateClassWorker(RoomAssignment parent, int ownNumber, int N , channel sendStop)
		{
			this.parent = parent;
			this.ownNumber = ownNumber;
			this.N = N;
			this.sendStop = sendStop;
		}
		public void run()
		{
			ThreadManager.SetThreadAffinityMask();
			parent.mcsharpWorkerBody(ownNumber, N, sendStop);
		}
	}

	// Get an initial random assignment of N students into N/2 rooms for P worker threads
	public static void getInitialAssignments(int P, int N)
	{
		//First arrangement is in sequential order
		int i;
	    	// Row 0 keeps the input order. EvaluateRooms reports the initial disharmony from this
	    	// row only.
	    	for(i=0; i<N; i++) assignments[0, i] = i;
		int u, pos;
		Random myRnd = new Random();
		ArrayList list = new ArrayList();
		//Other arrangements are obtained after permuting the elements
		for(i=1; i<P; i++)
		{
			for(u=0; u<N; u++) list.Add(u);
			for(u=0; u<N; u++)
			{
				// Draws from the students not yet placed, so each row is a permutation of 0..N-1.
				// The list ends each row empty, so it can be reused for the next row.
				pos = myRnd.Next(N-u);
				assignments[i,u] = (int)(list[pos]);
				list.RemoveAt(pos);
			}
		}
	}


	//Compute disharmony between two students with ids i and j
	public static float getPairDisharmony(int i, int j)
	{
		int distance = 0;
		for(int k=0; k<50; k++)
		{
			// This is the sum of absolute differences over the 50 single-digit traits. It ranges
			// from 0 to 450, which becomes 0 to 2.25 after dividing by 200.
			if(disharmonies[i,k] < disharmonies[j,k])
			distance += disharmonies[j,k] - disharmonies[i,k];
			else distance += disharmonies[i,k] - disharmonies[j,k];
		}
		//Normalize the disharmony
		float disharmony = distance/200.0f;
		return disharmony;
	}

	//Input the students' names and disharmony vectors from a file
	//Should be a file named Students.in in the same directory
	public static int InputDataFromFile()
	{
		FileStream infile = new FileStream("Students.in", FileMode.Open, FileAccess.Read);
		StreamReader instream = new StreamReader(infile);
		int N = Convert.ToInt32(instream.ReadLine());
		Console.WriteLine("N = "+N);
		names = new string[N];
		disharmonies = new int[N,50];
		string temp;
		int i, j;
		for(i =0 ; i<N; i++)
		{
			temp = instream.ReadLine();
			// Each line holds a 10-character name, then one skipped character, then 50 digits in
			// columns 11 to 60.
			names[i] = temp.Substring(0, 10);
			for(j=0; j<50; j++)
			disharmonies[i,j]=Convert.ToInt32(temp.Substring(11+j,1));
		}
		instream.Close();
		infile.Close();
		return N;
	}
	//Find the disharmony for a room assignment
	public static float EvaluateRooms(int N)
	{
		float disharmony = 0.0f;
		for(int i=0; i<N/2; i++)
		disharmony += getPairDisharmony(assignments[0, 2*i], assignments[0, 2*i+1]);
		return disharmony;
	}
	//Output the final assignment to a file
	public static void PrintRoomAssignmentToFile(int N)
	{
		FileStream outfile = new FileStream("Assignments.out", FileMode.Create, FileAccess.Write);
		StreamWriter outstream = new StreamWriter(outfile);
		//Write the students, with a blank line before each room
		for(int i = 0; i<N; i++)
		{
			if(i%2 == 0)
			outstream.WriteLine();
			// A blank line precedes every even position, which separates the rooms in the output.
			outstream.WriteLine(names[assignments[number, i]]);
		}
		outstream.Close();
		outfile.Close();
	}
}
