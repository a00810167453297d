/*
 * Prints perfect numbers in order by running Lucas-Lehmer tests on Mersenne numbers 2^p-1 across P
 * threads. Main fills a shared IntX table, indexed by exponent, with zeros. Each worker tests
 * exponents 3+ownNumber, then every P-th one after it, and writes 2^(p-1)*(2^p-1) or -1 into that
 * exponent's slot. Main polls the slots in order and prints the positive ones until N are shown,
 * then clears contin so the workers stop.
 */
using System;


using System.Threading;

using Oyster.Math;

[Serializable]
public class PerfectNumbers : System.Runtime.Serialization.ISerializable
{
    public PerfectNumbers()
    {
        mcsharp_initiate();
    }
	
	public PerfectNumbers(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context) 
      { 
      	MCSharp.Serialization.UnPack(info, context, this); 
      }
      
      public void GetObjectData(
          System.Runtime.Serialization.SerializationInfo info, 
          System.Runtime.Serialization.StreamingContext context) 
      { 
          MCSharp.Serialization.Pack(info, context, this); 
      } 
      
      /// <summary>
      /// Registers this object under the key Count+1 while holding the collection's monitor, so
      /// reading the count and adding the entry happen together.
      /// </summary>
      public void mcsharp_initiate()
    	{
    		Monitor.Enter(MCSharp.CommExec.Objects);
    		int objectId = MCSharp.CommExec.Objects.Count + 1;
    		
    		MCSharp.CommExec.Objects.Add(objectId,this);
    		
    		Monitor.Exit(MCSharp.CommExec.Objects);
    	}

	// size of the result table, indexed by the exponent; exponents from M on are not tested
	public static int    M         	= 5000; 
	
	// checking if the program should stop or not 

	public static bool   contin = true;

	/// <summary>
	/// Carries one worker's arguments into a thread, since ThreadStart takes no parameters; run
	/// sets the thread affinity and then enters the shared loop.
	/// </summary>
	private class McsharpPrivateClassWorker
	{
		private PerfectNumbers parent;
		private int ownNumber;
		private int P;
		private IntX[] perf_numbers;
		
		
        public McsharpPrivateClassWorker(PerfectNumbers parent,int ownNumber,int P,IntX[] perf_numbers){
	        this.parent = parent;
	     	
	     	this.ownNumber = ownNumber;
	     	this.P = P;
	     	this.perf_numbers = perf_numbers;    	
        }
		
		
	    public void run()
	    {
	    	MCSharp.ThreadManager.SetThreadAffinityMask();
	    	parent.mcsharpWorkerBody(ownNumber, P, perf_numbers);
	    }

	}

	public static void Main(string[] args)
	{
		if(!MCSharp.Session.Init(args))
		{
			return;
		}

		Main_MCSharp_Wrapper(args);
		//close the session and finalize the wrappings
		MCSharp.Session.FinalizeIt();		
	}
	
	private static void Main_MCSharp_Wrapper(string[] args)
	{
		int    i;
		IntX   zero        = new IntX(0);
	
		if(args.Length<2)
		{
			Console.WriteLine( "Usage: PerfectNumbers.exe <Number of the perfect numbers> <Number of threads/cores>" );

			return;

		}	
		// given by the user
		int N             = System.Convert.ToInt32(args[0]);  
		int P             = System.Convert.ToInt32(args[1]);	
		// p = 2,3,5,7,13,17,19,31,61,89,107,127, 521, 607, 1279, 2203, 2281, 3217, 4253, 4423, 9689, 9941, 11213, 19937, 21701, 23209, 44497, 86243, 110503, 132049, 216091, 756839, 859433, 1257787, 1398269
		// Mp = 3, 7, 31, 127, 8191, 131071, 524287, 2147483647, 2305843009213693951, 618970019642690137449562111, 162259276829213363391578010288127,...
		PerfectNumbers test = new PerfectNumbers();	

	
		IntX[] perf_numbers = new IntX[M]; 
		for(i=0;i<M;i++){
			perf_numbers[i] = zero;
		}
		// No worker is given exponent 2, so its perfect number 6 is set here and counted as the
		// first one found.
		perf_numbers[2] = new IntX(6);
	
	// out
		Console.WriteLine(""+perf_numbers[2]+"\n");
	
	
		for (i=0;i<P;i++)
		{
			test.Worker(i, P, perf_numbers);
		}
	
		int FoundPerfectNumbers = 1; 
		// print the results in order of the exponent
		int j = 2;
		while(FoundPerfectNumbers < N && j + 1 < M){
			// Zero marks an untested exponent, and workers fill a slot with the number or -1, so
			// waiting on slot j+1 keeps the output ordered by exponent.
			while(perf_numbers[j+1] == 0){
				Thread.Sleep(10);
			}
			j++;
			if (perf_numbers[j] > 0){
				Console.WriteLine(""+perf_numbers[j]+"\n");
				FoundPerfectNumbers++;
				}		
		}
		// Workers leave their loops once they see this flag; as foreground threads they would
		// otherwise keep the process alive.
		contin = false;
	}


private void mcsharpWorkerBody(int ownNumber, int P, IntX[] perf_numbers)
{
		int    i, exp;
		IntX   Mp,Mp_p;
		IntX   minus_one   = new IntX(-1);
		IntX   t;
	
		// the first exponent checked is 3
		exp = 3 + ownNumber;
	
		// Builds Mp_p = 2^(exp-1): for exp 3 the loop runs once, 2 becomes 4, and Mp is 7.
		Mp_p = new IntX(2);
		for(i=1;i<exp-1;i++)
			Mp_p *= 2;
		
		Mp = Mp_p*2 - 1;
		while(contin && exp < M)
		{
			i = 0;
			t = new IntX(4);
			// Runs exp-2 squarings starting from 4; for exp 3, one step gives (16-2)%7 = 0, so 4*7
			// = 28 is stored.
			for(i=1;i<exp-1;i++){
				if (contin)
				{
					t  = (t*t -2) % Mp;
				}
			}
			
			// Leaves without writing when stopped mid-test, so an unfinished result is never
			// stored as -1.
			if(!contin)
				break;
			
			if (t == 0){
				// Mp is prime -> store the perfect number at its exponent

				perf_numbers[exp] = Mp_p * Mp; 
			}
			else{
				perf_numbers[exp] = minus_one; 
			}
			// Multiplies Mp_p by 2 P times to keep Mp_p = 2^(exp-1); with P 2, exp goes from 3 to
			// 5, Mp_p from 4 to 16, and Mp becomes 31.
			i = exp - 1;
			exp += P;
			for(;i<exp-1;i++)
				Mp_p *= 2;
			
			Mp = Mp_p*2-1;
		} 
}

public void Worker(int ownNumber, int P, IntX[] perf_numbers)
{
	//create a new thread and send the mcsharpThread the object with all its dependencies to execute
	{
		// Each call starts one thread that is not joined; the array is shared with the caller by
		// reference.
		McsharpPrivateClassWorker TObj = new McsharpPrivateClassWorker(this,ownNumber,P,perf_numbers);
		System.Threading.ThreadStart ts = new System.Threading.ThreadStart(TObj.run);
		System.Threading.Thread t = new System.Threading.Thread(ts);
		t.Start();

	}

}
	



}
