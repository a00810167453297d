/*
 * Builds an optimal binary search tree over weighted words and reports how many nodes a lookup of
 * each query word visits. The main thread reads the words and their counts, fills the weight sums,
 * then starts P worker threads that fill the cost and root tables one diagonal at a time. After
 * each diagonal, every worker signals sendStop and blocks on its own Communicator. The main thread
 * collects P signals and then releases all P workers, so no diagonal is read before the previous
 * one is complete.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Threading;
using MCSharp;
using System.IO;

[Serializable]
public class SearchTrees : ISerializable {
  public SearchTrees() {
    mcsharp_initiate();
  }

  public SearchTrees(SerializationInfo info, StreamingContext context) {
    Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context) {
    Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate() {
    int id;
    lock(CommExec.Objects) {
	id = CommExec.Objects.Count + 1;
	CommExec.Objects.Add(id, this);
    }
    
    sendStop = new channel(this, id, "mcsharpChannelsendStop");
    mcsharpQueuegetStop = new ThreadQ();
    getStop = new handler(this, id, "mcsharpHandlergetStop");
  }
  public static void Main(string[] args) {
    if (! Session.Init(args)) {
      return;
    }
    
    Main_MCSharp_Wrapper(args);
    Session.FinalizeIt();
  }

  private static void Main_MCSharp_Wrapper(string[] args) {
    int P = 1;
    int k, i, j;
    int n;
    string line;
    string[] arr;
    float[] p;
    string fileName;
    int[] frequency;
    string[] traduction;
    Communicator[] comms;
    bool found;
    int count;
    float r;

    if (args.Length < 2) {
      Console.WriteLine("More parameteres needed ...");
      return;
    }
    if (args.Length > 2) {
      // P, the number of worker threads, defaults to 1 when no third argument is given.
      P = Convert.ToInt32(args[2]);
    }
    DateTime start = DateTime.Now;
    
    fileName = args[0];
    FileStream fin = new FileStream(fileName, FileMode.Open, FileAccess.Read);
    StreamReader sr = new StreamReader(fin);
    // The input file holds a count n, followed by n lines that each contain a word and an integer
    // frequency separated by one space.
    n = Convert.ToInt32(sr.ReadLine());
    Console.WriteLine("n = " + n);
    frequency = new int[n];
    p = new float[n];
    traduction = new string[n];
    long frqTotal = 0;
    for (k = 0; k < n; k++) {
      line = sr.ReadLine();
      arr = line.Split(' ');
      traduction[k] = arr[0];
      frequency[k] = Convert.ToInt32(arr[1]);
      frqTotal += frequency[k];
    }
    sr.Close();
    fin.Close();
    
    for (k = 0; k < n; k++) {
	p[k] = (float)frequency[k]/frqTotal;
    }

    float[,] cost = new float[n+1, n+1]; 
    int[,] root = new int[n+1, n+1];
    
    // Fills the lower triangle: cost[j,i] with j > i becomes the total weight of keys i..j-1. For
    // frequencies 2, 3 and 5 this gives cost[1,0]=0.2, cost[3,1]=0.8 and cost[3,0]=1.0. The upper
    // triangle, cost[i,j] with i < j, later holds the best tree cost for those keys.
    for (i = n-1; i >= 0; i--) {
      r = frequency[i] / (float)frqTotal;
      for (j = i+1; j <= n; j++) {
        cost[j,i] = cost[j,i+1] + r;
      }
      root[i,i] = i;
    }

    // Create P communicators and start P threads
    comms = new Communicator[P];
    for (int l = 0; l < P; l++) {
      comms[l] = new Communicator();
    }
    SearchTrees st = new SearchTrees();
    for (int l = 0; l < P; l++) {
      st.Worker(l, n, P, comms, p, cost, root, st.sendStop);
    }
    
    // Each round matches one pass of the workers' diagonal loop, so both loops must run the same
    // number of rounds or the threads stay blocked.
    for (int d = 1; d < n+1; d++) {
      // Synchronize ...
      for (int l = 0; l < P; l++) {
        st.getStop.Get();
      }
      // and release ...
      for (int l = 0; l < P; l++) {
        comms[l].Send.Send();
      }
    }
    // The measured time covers reading the input and building the tables, not answering the
    // queries.
    DateTime end = DateTime.Now;
    Console.WriteLine("Elapsed time = " + (end-start).TotalSeconds + " secs.");

    fileName = args[1];
    fin = new FileStream(fileName, FileMode.Open, FileAccess.Read);
    sr = new StreamReader(fin);
    line = sr.ReadLine();
    // Reading stops at end of file or at the first empty line.
    while (line != null && line.Length != 0) {
      found = true;
      i = 0;
      while (found && i < n) {
        if (line.Equals(traduction[i])) {
          found = false;
        } else {
          i++;
        }
      }
      // i equals n only when the linear scan found no matching word.
      if (i < n) {
        // Word found, count nodes ...
        count = 1;
        search(i, ref count, 0, n-1, root);
        // ...  and print result
        Console.WriteLine(traduction[i] + "   " + count + " nodes");
      } else {
        // No word match -- there are no nodes in the tree
        Console.WriteLine(line + "   0 nodes");
      }
      line = sr.ReadLine();
    }
    sr.Close();
    fin.Close();
  }
  /// <summary>
  /// Counts the nodes on the path from the tree's root down to key, which is a word index.
  /// root[low, high+1] is the root chosen for keys low..high, and count starts at 1 for the root
  /// itself. With n=3, root[0,3]=2 and root[0,2]=0, a search for key 0 ends with count 2.
  /// </summary>
  public static void search(int key, ref int count, int low, int high, int[,] root) {
    int rootkey = root[low,high+1];
    if (key == rootkey) {
      return;
    } else {
      count++;
      if (key < rootkey) {
        search(key, ref count, low, rootkey-1, root);
      } else {
        search(key, ref count, rootkey+1, high, root);
      }
    }
  }

  public channel sendStop;

  public handler getStop;

  [NonSerialized] private ThreadQ mcsharpQueuegetStop;
  
  const int mcsharp_mask_getStop = 1;
  const int mcsharp_mask_sendStop = 2;
  const int mcsharp_mask_getStopsendStop = 3;
  
  [NonSerialized] private BitMask mcsharpBitMaskgetStopsendStop = new BitMask();
  
  /// <summary>
  /// Bit 1 marks the main thread waiting in getStop and bit 2 marks unclaimed stop signals. The
  /// queue is woken only when both are set.
  /// </summary>
  void scangetStopsendStop() {
    if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop)) {
	mcsharpQueuegetStop.wakeup();
    }
  }
  
  [OneWay]
  public void mcsharpChannelsendStop() {
    lock(mcsharpQueuegetStop) {
	sendStop.Enqueue(new object[]{});
	
	if (! mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop)) {
	  mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
	  scangetStopsendStop();
	}
    }
  }


  /// <summary>
  /// Takes one stop signal, blocking on the queue until one has been sent. Main_MCSharp_Wrapper
  /// calls it P times per diagonal.
  /// </summary>
  public void mcsharpHandlergetStop() {
    lock(mcsharpQueuegetStop) {
	bool waiting = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
	while (true) {
	  if (waiting) {
	    mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
	    
	    if (mcsharpQueuegetStop.empty) {
	      mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
	    }
	  }
	  if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop)) {
	    object[] args = (object[])sendStop.Dequeue();
	    
	    if (sendStop.Count == 0) {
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

  private void mcsharpWorkerBody(int myNumber, int n, int P, Communicator[] comms, float[] p, float[,] cost, int[,] root, channel sendStop) {
    int rootij = 0;
    for (int d = 1; d < n+1; d++) {
      // Q is the number of cells on diagonal d, with i running from 0 to n-d. The first r workers
      // take q+1 consecutive cells each and the rest take q. For n=10, d=1, P=3: Q=10, q=3, r=1,
      // so the workers get cells 0..3, 4..6 and 7..9.
      int Q = n+1-d;
      int q = Q/P;
      int r = Q % P;
      int lb, ub;
      if (myNumber < r) {
        lb = myNumber*(q+1);
        ub = lb+q+1;
      } else {
        lb = r*(q+1)+(myNumber-r)*q;
        ub = lb+q;
      }
      int i, j, k, l;
      float tmp, mintmp = 0;
      i = lb;
      j = i+d;
      for (l = lb; l < ub; l++) {
        mintmp = float.MaxValue;
        // The setup loop never sets root[n,n], so for the last cell of the first diagonal the
        // usual range starting at root[n-1,n-1] would be empty whenever n > 1. Here the split at
        // n-1 is taken directly.
        if (i == n-1 && j == n) {
          mintmp = cost[i,i] + cost[i+1,j];
          rootij = i;
        } else {
          // Only roots between those of the two neighbouring subranges are tried. Those subranges
          // are one diagonal shorter and already complete.
          for (k = root[i,j-1]; k <= root[i+1,j]; k++) {
            tmp = cost[i,k] + cost[k+1,j];
            if (tmp < mintmp) {
              mintmp = tmp;
              rootij = k;
            }
          }
        }
        // Adding the lower-triangle weight of keys i..j-1 turns the summed subtree costs of the
        // best split into the cost of this range.
        cost[i,j] = mintmp + cost[j,i];
        root[i,j] = rootij;
        i++;
        j++;
      }
      // Tells the main thread this worker's slice is done, then waits for the release before
      // starting the next diagonal, which reads cells that other workers wrote.
      sendStop.Send();
      comms[myNumber].Receive.Get();
    }
  }
  /// <summary>
  /// Starts a new thread for one worker and returns at once. The arrays are references shared by
  /// every thread.
  /// </summary>
  public void Worker(int myNumber, int n, int P, Communicator[] comms, float[] p, float[,] cost, int[,] root, channel sendStop) {
    McsharpPrivateClassWorker worker = new McsharpPrivateClassWorker(this, myNumber, n, P, comms, p, cost, root, sendStop);
    ThreadStart mcsharpWorkerThreadStart = new ThreadStart(worker.run);
    new Thread(mcsharpWorkerThreadStart).Start();
  }

  private class McsharpPrivateClassWorker {
    private SearchTrees parent;
    private int myNumber;
    private int n;
    private int P;
    private Communicator[] comms;
    private float[] p;
    private float[,] cost;
    private int[,] root;
    private channel sendStop;

    public McsharpPrivateClassWorker(SearchTrees parent, int myNumber, int n, int P, Communicator[] comms, float[] p, float[,] cost, int[,] root, channel sendStop) {
      this.parent = parent;
      this.myNumber = myNumber;
      this.n = n;
      this.P = P;
      this.comms = comms;
      this.p = p;
      this.cost = cost;
      this.root = root;
      this.sendStop = sendStop;
    }

    public void run() {
      ThreadManager.SetThreadAffinityMask();
      parent.mcsharpWorkerBody(myNumber, n, P, comms, p, cost, root, sendStop);
    }
  }
}
