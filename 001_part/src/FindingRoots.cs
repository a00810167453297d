using System;
using System.Runtime.Serialization;
using System.Threading;
using MCSharp;

[Serializable]
public class Result : ISerializable {
	public double Root;
        public bool isFound;

	public Result() {
		mcsharp_initiate();
	}

	public Result( SerializationInfo info, StreamingContext context ) {
		MCSharp.Serialization.UnPack( info, context, this );
		}

	public void GetObjectData( SerializationInfo info, StreamingContext context ) {
		MCSharp.Serialization.Pack( info, context, this );
		}

	public void mcsharp_initiate() {
		System.Threading.Monitor.Enter(MCSharp.CommExec.Objects);
		// The id is the count plus one, so it is unique only while entries are never removed.
		int mcsharpID = MCSharp.CommExec.Objects.Count + 1; 
		MCSharp.CommExec.Objects.Add(mcsharpID, this);
		System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);
	}
}

[Serializable]
public class FindingRoots : ISerializable {
	
	public MCSharp.channel sendResult;
	public MCSharp.handler getResult;
	
	public static double DELTA_X = 1.0E-11;
	

		private void scangetResultsendResult(){
			// Both bits are needed, a waiting caller and a pending message, before one waiter is woken.
			if (mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResultsendResult)) {
				mcsharpQueuegetResult.wakeup();
			}
		}

		[System.Runtime.Remoting.Messaging.OneWay]
		public void /* async */ mcsharpChannelsendResult(Result  r)
		{
			lock(mcsharpQueuegetResult) {
				sendResult.Enqueue( new object[] { r } );
				// Only the first message into an empty channel sets bit 2 and wakes a waiter;
				// later ones just queue.
				if (!mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult)) {
					mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_sendResult);
					scangetResultsendResult();
				}
			}
		}

		public Result /* sync */ mcsharpHandlergetResult()
		{
			lock (mcsharpQueuegetResult) {
				// Bit 1 marks a caller of getResult already parked in the queue; bit 2 marks that
				// sendResult holds at least one message.
				bool waiting = mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResult);
				while (true) {
					if (waiting) {
						// Wait in turn behind earlier callers, then drop bit 1 once no caller is
						// left queued.
						mcsharpQueuegetResult.yield( mcsharpQueuegetResult );
						if (mcsharpQueuegetResult.empty) {
							mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_getResult);
						}
					}
					if ( mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult) ) {
						break;
					}
					mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_getResult);
					waiting = true;
				}
				object[] parms =  (object[]) sendResult.Dequeue();
				Result r = (Result)(parms[0]);
				// Bit 2 is cleared only when the last message is taken, so the next caller blocks
				// until another send arrives.
				if (sendResult.Count==0) {
					mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_sendResult);
				}
				scangetResultsendResult();
				return r;
			}
		}

		const int mcsharp_mask_getResult = 1;
		const int mcsharp_mask_sendResult = 2;
		const int mcsharp_mask_getResultsendResult = mcsharp_mask_getResult | mcsharp_mask_sendResult;
		[NonSerialized]
		private BitMask mcsharpBitMaskgetResultsendResult = new BitMask();

		[NonSerialized]
		private ThreadQ mcsharpQueuegetResult;


		private void mcsharpWorkerBody(double a, double b, MCSharp.channel sendResult) { 
	{
		double x;
		double fa = F(a);
		double fb = F(b);
		double fx;

		while(Math.Abs(b-a) > DELTA_X) {
			// Midpoint of the current bracket, whichever end is larger; for a=0, b=1 this gives x=0.5.
			x =  a + (b-a) / 2;
			fx = F(x);

			// Keeps the half whose ends differ in sign; an exact zero at fx counts as a sign of
			// its own and moves b. An end where F is NaN (no sign) is the end that moves.
			if(double.IsNaN(fa) || (!double.IsNaN(fx) && Math.Sign(fx) == Math.Sign(fa))) {
				a = x;
				fa = fx;
			} else {
				b = x;
				fb = fx;
			}
		}

		Result r= new Result();

		// A sign change between the final ends means a root lies within DELTA_X of a; equal signs,
		// including a part with no change at the start, and an end where F is NaN, report not found.
		if(!double.IsNaN(fa) && !double.IsNaN(fb) && Math.Sign(fa) != Math.Sign(fb)) { /* The root is found */
			r.isFound = true;
			r.Root =a;
		} else {  /* The root is not found */
			r.isFound = false;
			r.Root = 0; 
		}

                sendResult.Send( new object[] { r } );
	}
		}
		public void Worker( double a, double b , MCSharp.channel sendResult ) { 
	{
	ThreadStart f = new ThreadStart( new McsharpPrivateClassWorker( this, a, b, sendResult ).run );
	new Thread( f ).Start();
}	
		}

	private class McsharpPrivateClassWorker {
		private FindingRoots parent;
		private double a;
		private double b;
		private MCSharp.channel sendResult;
		public McsharpPrivateClassWorker(FindingRoots parent, double a, double b, MCSharp.channel sendResult) {
		this.parent = parent;
		this.a = a;
		this.b = b;
		this.sendResult = sendResult;
		}
		public void run()  { 
			MCSharp.ThreadManager.SetThreadAffinityMask();
			parent.mcsharpWorkerBody( a, b, sendResult ); 
		}
	}

	public static double F(double x) {  /* function for which the root will be found */

		double s = -2; 
		double term = 1;
		int k;

		// Sums sin(x^k) for k=1..1000, minus 2; |x| above about 2.03 makes x^k overflow to
		// infinity, so Sin returns NaN.
		for (k = 1; k <= 1000; k++) {
			term *= x;
			s += Math.Sin(term);
		}

		return s; 
	}


	public static void Main(String[] args) {

		if(!MCSharp.Session.Init( args )) {
			return;
		}
		Main_MCSharp_Wrapper( args );
		MCSharp.Session.FinalizeIt();
	}


	public FindingRoots() {
		mcsharp_initiate();
	}
	
	public FindingRoots( SerializationInfo info, StreamingContext context ) {
		MCSharp.Serialization.UnPack( info, context, this );
		}
		
	public void GetObjectData( SerializationInfo info, StreamingContext context ) {
		MCSharp.Serialization.Pack( info, context, this );
		}

	public void mcsharp_initiate() {
		System.Threading.Monitor.Enter(MCSharp.CommExec.Objects);
		int mcsharpID = MCSharp.CommExec.Objects.Count + 1; 
		MCSharp.CommExec.Objects.Add(mcsharpID, this);
		System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);

		sendResult = new MCSharp.channel( this, mcsharpID, "mcsharpChannelsendResult" ); 
		mcsharpQueuegetResult = new MCSharp.ThreadQ(); 
		getResult = new MCSharp.handler( this, mcsharpID, "mcsharpHandlergetResult" );
	}	
		private static void Main_MCSharp_Wrapper(String[] args) {
	

		double rangeBegin = 0;
		double rangeEnd = 1;
		int nbProcs = 1;
		System.Globalization.NumberFormatInfo ni =
		new System.Globalization.NumberFormatInfo();
		ni.NumberDecimalSeparator=".";
		if(args.Length>1)
			{
		rangeBegin = Convert.ToDouble(args[0], ni);
		rangeEnd = Convert.ToDouble(args[1], ni);
			}
		if(args.Length>2)
			{
		// Zero here makes interval infinite or NaN and starts no workers.
		nbProcs = Convert.ToInt32(args[2]);
			}
		Console.WriteLine("\nGiven interval: [ " + rangeBegin 
			+ ", " + rangeEnd + " ),  number of procs/cores = " + nbProcs);

		// Each worker gets an equal width; for [0,1) with 4 workers the parts are 0.25 wide, each
		// end shared with its neighbour.
		double interval = ( rangeEnd - rangeBegin ) / nbProcs;

		FindingRoots workers = new FindingRoots();

		int i;

		/* Divide the interval into nbProcs subintervals and let each processor
		or core gets to work on searching for roots in its assigned subinterval. */
		for(i=0; i < nbProcs; i++)
			workers.Worker( rangeBegin + i*interval, rangeBegin + (i+1)*interval , workers.sendResult);

		double root = 0;
		bool isFound = false;

		// Exactly one result is read per worker started, so this blocks until all report.
		for(i=0; i < nbProcs; i++)
		{     
			Result result = (Result) workers.getResult.Get(new object[0]);
			if (result.isFound)
			{
				// If several parts find a root, the last one read wins, in arrival order.
				root = result.Root; 
				isFound = true;
			} 
		}

		if(isFound)
			Console.WriteLine("The root is " + root);
		else
			Console.WriteLine("The root isn't found in given interval ...");

	}
}
