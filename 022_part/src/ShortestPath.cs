/*
 * Reads a weighted undirected graph from a text file and computes shortest-path distances from
 * each node to every higher-indexed node with a Dijkstra-style search. It then writes the 20
 * lowest and 20 highest distances, and the count of unconnected pairs, to path.out.
 * Main_MCSharp_Wrapper splits the source nodes into contiguous ranges and calls
 * ComputeShortestPath once per range; each call starts a thread that fills its rows of SP and then
 * sends one empty sendStop message. The main thread calls getStop.Get once per thread range before
 * reading SP. The handler and channel methods pair each Get with one queued sendStop message,
 * using a shared bit mask under the queue lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable]
public class Triple : ISerializable
{
    /// <summary>
    /// Holds a distance in v and the node indices of the pair in i and j, as writeFile uses them.
    /// </summary>
    public int v;
    public int i;
    public int j;
    public Triple ()
    {
	mcsharp_initiate();
    }
    public Triple (SerializationInfo info, StreamingContext context)
    {
	MCSharp.Serialization.UnPack(info, context, this);
    }
    public void GetObjectData (SerializationInfo info, StreamingContext context)
    {
	MCSharp.Serialization.Pack(info, context, this);
    }
    public void mcsharp_initiate ()
    {
	Monitor.Enter(CommExec.Objects);
	// Each instance is registered in the shared CommExec.Objects table under an id of the current
	// count plus one, with the table locked during the lookup and add.
	int id = CommExec.Objects.Count + 1;
	CommExec.Objects.Add(id, this);
	Monitor.Exit(CommExec.Objects);
    }
    public Triple (int v, int i, int j)
    {
	mcsharp_initiate();
	this.v = v;
	this.i = i;
	this.j = j;
    }
}
[Serializable]
public class Parallel_ShortestPath : ISerializable
{
    public channel sendStop;
    public handler getStop;

    [NonSerialized]
    private ThreadQ mcsharpQueuegetStop;
    /// <summary>
    /// Bit 1 is set while a getStop caller is waiting and bit 2 while sendStop messages are queued;
    /// mask 3 tests for both at once.
    /// </summary>
    private const int mcsharp_mask_getStop = 1;
    private const int mcsharp_mask_sendStop = 2;
    private const int mcsharp_mask_getStopsendStop = 3;
    [NonSerialized]
    private BitMask mcsharpBitMaskgetStopsendStop;

    public Parallel_ShortestPath ()
    {
	mcsharp_initiate();
    }

    public Parallel_ShortestPath (SerializationInfo info, StreamingContext context)
    {
	MCSharp.Serialization.UnPack(info, context, this);
    }

    public void GetObjectData (SerializationInfo info, StreamingContext context)
    {
	MCSharp.Serialization.Pack(info, context, this);
    }

    public void mcsharp_initiate ()
    {
	Monitor.Enter(CommExec.Objects);
	int id = CommExec.Objects.Count + 1;
	CommExec.Objects.Add(id, this);
	Monitor.Exit(CommExec.Objects);
	// The name strings equal the mcsharpChannelsendStop and mcsharpHandlergetStop methods below,
	// and both objects carry this instance's registry id.
	sendStop = new channel(this, id, "mcsharpChannelsendStop");
	mcsharpQueuegetStop = new ThreadQ();
	getStop = new handler(this, id, "mcsharpHandlergetStop");
    }

    public static void Main (string[] args)
    {
	// If session setup returns false, the program exits without running the wrapper or finalizing.
	if (!MCSharp.Session.Init(args))
	    return;
	Main_MCSharp_Wrapper(args);
	MCSharp.Session.FinalizeIt();
    }

    private static void Main_MCSharp_Wrapper (string[] args)
    {
	string fileName=null;
	int num_threads = 1;
	DateTime time0, time2, time3;

	time0 = DateTime.Now;
	
	if (args.Length > 0)
	    fileName = args[0];
	else {
	    Console.WriteLine ("Usage: ShortestPath  <file-name> [<number-of-threads/cores>]");
	    return ;
	}

	if (args.Length > 1)
	    num_threads = Convert.ToInt32 (args[1]);

	int i, j;
	string s;
	string[] rec;

	int num_nodes;
	int[,] weights;
	int[] degrees;
	int[,] edges;
	int item_num;
	int node1;
	int node2;
	int weight;
	
	int num;
	int max;

	int[,] SP;

	Hashtable htable;
	
	string[] nodes_names;
	
	FileStream fs1 = new FileStream (fileName, FileMode.Open, FileAccess.Read);
	StreamReader sr = new StreamReader(fs1);

	time2 = DateTime.Now;

	// The first line gives the node count; each later line is "name1 name2 weight", separated by
	// single spaces.
	num_nodes = Convert.ToInt32 (sr.ReadLine());
	Console.WriteLine ("Number of nodes = "+num_nodes);

	// A weight of -1 means no edge and the diagonal is 0; only weights above 0 become edges later,
	// so a zero-weight line adds no neighbour.
	weights = new int [num_nodes, num_nodes];
	for (i=0; i < num_nodes; i++)
	    for (j=0; j < num_nodes; j++)
		if (i == j)
		    weights[i,j] = 0;
		else
		    weights[i,j] = -1;
	
	degrees = new int [num_nodes];
	for (i=0; i < num_nodes; i++)
	    degrees[i] = 0;

	// Names get indices in the order they are first seen, and nodes_names maps an index back to
	// its name; the file must not hold more distinct names than the first line states.
	htable = new Hashtable(num_nodes);
	
	nodes_names = new string [num_nodes];

	item_num = 0;

	s = sr.ReadLine();
	while (s != null)
	    {
		rec = s.Split(' ');
		
		if (htable.ContainsKey (rec[0]))
		    node1 = ((int) htable[rec[0]]);
		else {
		    htable.Add (rec[0], item_num);
		    nodes_names[item_num] = rec[0];
		    node1 = item_num;
		    item_num++;
		}

		if (htable.ContainsKey (rec[1]))
		    node2 = ((int) htable[rec[1]]);
		else {
		    htable.Add (rec[1], item_num);
		    nodes_names[item_num] = rec[1];
		    node2 = item_num;
		    item_num++;
		}

		weight = Convert.ToInt32 (rec[2]);

		// Edges are undirected, so both directions are stored; a later line for the same pair
		// overwrites the weight.
		weights[node1,node2] = weight;
		weights[node2,node1] = weight;
		degrees[node1] ++;
		degrees[node2] ++;
		
		s = sr.ReadLine();
	    }
	
	// From here on num, the count of names actually seen, sizes the arrays, and it may be below
	// num_nodes.
	num = item_num;

	max = degrees[0];
	for (i=1; i < num; i++)
	    if (degrees[i] > max)
		max = degrees[i];

	// Each row holds at most max neighbours; degrees counts every input line, so a repeated pair
	// inflates it, and each row's degree is then set to the neighbours actually stored.
	edges = new int [num,max];
	for (i=0; i < num; i++)
	    {
		item_num = 0;
		for (j=0; j < num; j++)
		    if (weights[i,j] > 0)
			{
			    edges[i,item_num] = j;
			    item_num++;
			}
		degrees[i] = item_num;
	    }
	
	SP = new int[num,num];

	time3 = DateTime.Now;

	Console.WriteLine ("read time = "+(time3-time2).TotalSeconds+" secs.");

	time2 = DateTime.Now;

	Parallel_ShortestPath psp = new Parallel_ShortestPath();
	// For example, with num = 10 and 3 threads, thread_size is 3 and extra is 1, giving the ranges
	// [0,4), [4,7) and [7,10).
	int thread_size = num/num_threads;
	int thread_size_extra = num % num_threads;
	int from = 0;
	int to;

	for (i=0; i < num_threads; i++)
	    {
		to = from + thread_size;
		if (i < thread_size_extra)
		    to = to + 1;

		// Each call returns at once after starting a thread; the threads share weights, degrees
		// and edges and write disjoint rows of SP.
		psp.ComputeShortestPath(from, to, num, weights, degrees, edges, SP, psp.sendStop);
		from = to;
	    }
	// Each Get consumes one sendStop message, so this waits for one message per started thread
	// before SP is read.
	for (i=0; i < num_threads; i++)
	    psp.getStop.Get();
	
	time3 = DateTime.Now;

	Console.WriteLine ("compute time = "+(time3-time2).TotalSeconds+" secs.");

	time2 = DateTime.Now;

	writeFile(num, SP, nodes_names);

	time3 = DateTime.Now;

	Console.WriteLine ("write time = "+ (time3-time2).TotalSeconds+" secs.");
	Console.WriteLine ("Total time = "+ (time3-time0).TotalSeconds+" secs.");

    }

    /// <summary>
    /// Scans only pairs with i &lt; j, counting -1 entries as unconnected, and keeps lowest in
    /// ascending and highest in descending order, 20 entries each at most.
    /// </summary>
    public static void writeFile (int n, int[,] SP, string [] names)
    {
	int lowest_size = 0;
	int highest_size = 0;
	Triple[]lowest;
	Triple[]highest;
	lowest = new Triple[20];
	highest = new Triple[20];

	int not_connected_nodes = 0;

	int i,j;
	int node1;

	for (i=0; i < n-1; i++)
	    {
		node1 = i+1;
		for (j=node1; j < n; j++)
		    {
			if (SP[i,j] == -1)
			    not_connected_nodes ++;
			else
			    {
				if (lowest_size == 0)
				    {
					lowest[0] = new Triple(SP[i,j],i,j);
					lowest_size ++;
				    }
				else if (lowest_size < 20)
				    {
					insert_to_lowest(SP[i,j],i,j,lowest,lowest_size);
					lowest_size ++;
				    }
				else if (SP[i,j] < lowest[19].v)
				    insert_to_lowest(SP[i,j],i,j,lowest,19);
				
				if (highest_size == 0)
				    {
					highest[0] = new Triple(SP[i,j],i,j);
					highest_size ++;
				    }
				else if (highest_size < 20)
				    {
					insert_to_highest(SP[i,j],i,j,highest,highest_size);
					highest_size ++;
				    }
				else if (SP[i,j] > highest[19].v)
				    insert_to_highest(SP[i,j],i,j,highest,19);
			    }
		    }
	    }
	
	/* Write results to file */
	FileStream fs2 = new FileStream ("path.out", FileMode.Create, FileAccess.Write);
	StreamWriter sw = new StreamWriter(fs2);
	
	sw.WriteLine("Lowest :");
	for (j=0; j < lowest_size; j++)
	    sw.WriteLine(names[lowest[j].i]+" "+names[lowest[j].j]+" "+lowest[j].v);
			
	sw.WriteLine("Highest :");
	for (j=0; j < highest_size; j++)
	    sw.WriteLine(names[highest[j].i]+" "+names[highest[j].j]+" "+highest[j].v);
	
	sw.WriteLine("There are " +not_connected_nodes+ " node pairs that have no path.");
	sw.Close();
	fs2.Close();
    }

    private void scangetStopsendStop ()
    {
	// Wakes a waiting getStop caller only when a caller is waiting and a message is queued.
	if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
	    mcsharpQueuegetStop.wakeup();
    }

    [OneWay]
    public void mcsharpChannelsendStop ()
    {
	// Enqueues an empty message under the same lock the handler holds, and sets the message bit
	// only on its first transition from empty.
	object queueLock = mcsharpQueuegetStop;
	Monitor.Enter(queueLock);
	try
	    {
		sendStop.Enqueue(new object[0]);
		if (!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
		    {
			mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
			scangetStopsendStop();
		    }
	    }
	finally
	    {
		Monitor.Exit(queueLock);
	    }
    }

    public void mcsharpHandlergetStop ()
    {
	// If another caller is already waiting, this one yields first; after waking, it clears the
	// waiting bit when no callers remain queued.
	Monitor.Enter(mcsharpQueuegetStop);
	bool wait = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
	while (true)
	    {
		if (wait)
		    {
			mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
			if (mcsharpQueuegetStop.empty)
			    mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
		    }

		if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
		    {
			// Takes one message, clears the message bit when none remain, and rescans so that
			// another waiter can be woken if messages are still queued.
			sendStop.Dequeue();
			if (sendStop.Count == 0)
			    mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
			scangetStopsendStop();
			Monitor.Exit(mcsharpQueuegetStop);
			return;
		    }

		mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
		wait = true;
	    }
    }

    /// <summary>
    /// Runs Dijkstra from each source in [from, to): queue maps a distance to a SortedList of nodes
    /// at that distance, dist uses -1 for unreached, and Xset marks settled nodes.
    /// </summary>
    void mcsharpComputeShortestPathBody (int from, int to, int n, int[,] w, int[] degrees, int[,] edges, int[,] SP, channel sendStop)
    {
	    int i, j;
	    int node2;
	    int dist_new;
	    int item;

	    int[] Xset = new int[n];
	    int[] dist = new int[n];

	    SortedList queue;
	    SortedList list;

	    int item_num;

	    for (i = from; i < to; i++)
	    {
		for (j=0; j < n; j++)
		    {
			Xset[j] = 0;
			dist[j] = -1;
		    }
		
		dist[i] = 0;
		
		queue = new SortedList(n);
		list = new SortedList();

		list.Add(i,null);

		queue.Add(0,list);
		
		// Counts the nodes above i; for n = 5 and i = 1 that is 3. The search stops when the last
		// of them is popped, while lower nodes are still expanded because paths may pass through
		// them.
		item_num = n-i-1;
		int item_count = 0;
		while ((item_count < item_num) && (queue.Count != 0))
		    {
			list = (SortedList) queue.GetByIndex(0);
			item = (int) list.GetKey(0);
			
			if (i < item)
			    item_count++;

			if (item_count < item_num)
			    {
				list.RemoveAt(0);
				
				if (list.Count == 0)
				    queue.RemoveAt(0);
				
				Xset[item] = 1;
				
				for (j = 0; j < degrees[item]; j++)
				    {
					node2 = edges[item,j];
					if (Xset[node2] == 0)
					    {
						// All stored edge weights are above 0, so a popped node's distance is
						// final; on improvement the old queue entry is removed first, so each node
						// sits in one bucket at most.
						dist_new = dist[item] + w[item,node2];
						if (dist[node2] == -1)
						    {
							dist[node2] = dist_new;
							insert(queue,dist_new,node2);
						    }
						else if (dist_new < dist[node2])
						    {
							remove(queue,dist[node2],node2);
							
							insert(queue,dist_new,node2);
							
							dist[node2] = dist_new;
						    }
					    }
				    }
			    }
			
		    }

		// Only the upper triangle of SP is written, matching the pairs writeFile reads.
		for (j=i+1; j < n; j++)
		    SP[i,j] = dist[j];
	    }
	    	    
	    // One message per thread, sent after its whole range is done.
	    sendStop.Send();
	
    }
    
    public void ComputeShortestPath (int from, int to, int n, int[,] w, int[] degrees, int[,] edges, int[,] SP, channel sendStop)
    {
	McsharpPrivateClassComputeShortestPath task = new McsharpPrivateClassComputeShortestPath(this, from, to, n, w, degrees, edges, SP, sendStop);
	ThreadStart start = new ThreadStart(task.run);
	new Thread(start).Start();
    }
	
    /// <summary>
    /// Buckets are keyed by distance and sort their nodes by index, so equal distances are popped
    /// lowest index first; adding a node already in the bucket would throw.
    /// </summary>
    public static void insert (SortedList B, int key, int value)
    {
	SortedList B1;

	if (B.ContainsKey(key))
	    {
		B1 = (SortedList) B[key];
		B1.Add(value, null);
	    }
	else 
	    {
		B1 = new SortedList();
		B1.Add (value,null);
		B.Add (key,B1);
	    }
    }

    /// <summary>
    /// Empty buckets are dropped so that queue.GetByIndex(0) always yields a bucket with a node.
    /// </summary>
    public static void remove (SortedList B, int key, int value)
    {
	SortedList B1;

	B1 = (SortedList) B[key];
	B1.Remove (value);
	if (B1.Count == 0)
	    B.Remove (key);
    }

    public static void insert_to_lowest (int v, int i, int j, Triple[]lowest, int size)
    {
	int k;
	int count;

	
	count = 0;
	// Skips entries with equal or smaller v, so ties keep the earlier entries first. For example,
	// [2,5,7] with v = 5 gives count 2, 7 shifts to index 3, and the result is [2,5,5,7].
	while ((count < size) && (lowest[count].v <= v))
	    count++;

	k = size;
	while (k > count)
	    {
		lowest[k] = lowest[k-1];
		k--;
	    }

	lowest[count] = new Triple(v,i,j);
    }

    public static void insert_to_highest (int v, int i, int j, Triple[]highest, int size)
    {
	int k;
	int count;

	
	count = 0;
	// Mirrors insert_to_lowest with the comparison reversed, keeping the array in descending
	// order.
	while ((count < size) && (highest[count].v >= v))
	    count++;

	k = size;
	while (k > count)
	    {
		highest[k] = highest[k-1];
		k--;
	    }

	highest[count] = new Triple(v,i,j);
    }

    private class McsharpPrivateClassComputeShortestPath
    {
	private Parallel_ShortestPath parent;
	private int from;
	private int to;
	private int n;
	private int[,] w;
	private int[] degrees;
	private int[,] edges;
	private int[,] SP;
	private channel sendStop;

	public McsharpPrivateClassComputeShortestPath (Parallel_ShortestPath parent, int from, int to, int n, int[,] w, int[] degrees, int[,] edges, int[,] SP, channel sendStop)
	{
	    this.parent = parent;
	    this.from = from;
	    this.to = to;
	    this.n = n;
	    this.w = w;
	    this.degrees = degrees;
	    this.edges = edges;
	    this.SP = SP;
	    this.sendStop = sendStop;
	}

	public void run ()
	{
	    // Sets the thread's affinity before running the search body on the parent instance.
	    ThreadManager.SetThreadAffinityMask();
	    parent.mcsharpComputeShortestPathBody(from, to, n, w, degrees, edges, SP, sendStop);
	}
    }
    
}
