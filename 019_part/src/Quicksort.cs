/*
 * Reads N integers from a file, sorts them in place with a parallel quicksort, and writes the
 * result to Sorted.out. Each QSort object pairs a sendStop channel with a getStop handler as a
 * completion join. Child sorts send on their parent's sendStop, and the parent calls getStop once
 * per child it spawned before it signals its own parent. Quicksort holds only the top-level join
 * that Run waits on. In stopMask, MaskSendStop means messages are queued and MaskGetStop means
 * callers are waiting.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable]
public class Quicksort : ISerializable
{
  public channel sendStop;
  public handler getStop;

  [NonSerialized]
  private ThreadQ getStopQueue;

  private const int MaskGetStop = 1;
  private const int MaskSendStop = 2;
  private const int MaskGetStopSendStop = 3;

  [NonSerialized]
  private BitMask stopMask = default(BitMask);

  public Quicksort()
  {
    mcsharp_initiate();
  }

  public Quicksort(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate()
  {
    int id;
    lock (CommExec.Objects)
      {
	// Ids are taken as the current count plus one under the lock, so they stay unique only while
	// entries are never removed.
	id = CommExec.Objects.Count + 1;
	CommExec.Objects.Add(id, this);
      }
    sendStop = new channel(this, id, "mcsharpChannelsendStop");
    getStopQueue = new ThreadQ();
    getStop = new handler(this, id, "mcsharpHandlergetStop");
  }

  public static void Main(String[] args)
  {
    if (!Session.Init(args))
      return;

    Run(args);

    Session.FinalizeIt();
  }

  private static void Run(String[] args)
  {
    int num_threads = 1;

    if (args.Length < 2)
      {
	Console.WriteLine("Usage: Quicksort.exe <Number of threads/cores> <Input file name>");
	return;
      }
    num_threads = Convert.ToInt32(args[0]);

    // Read data
    FileStream in_file = new FileStream(args[1], FileMode.Open, FileAccess.Read);
    StreamReader sr = new StreamReader(in_file);

    int N = Convert.ToInt32(sr.ReadLine());
    Console.WriteLine("N = " + N);
    int[] x = new int[N];

    DateTime starttime = DateTime.Now;

    for (int i=0;i<N;i++)
      x[i] = Convert.ToInt32(sr.ReadLine());

    DateTime endtime = DateTime.Now;
    Console.WriteLine("read_data: " + (endtime - starttime).TotalSeconds + " sec.");

    sr.Close();
    in_file.Close();

    Quicksort stop = new Quicksort();

    // With N = 1000 and 4 threads this gives 1000 / 16 = 62, so a range is split onto new threads
    // while its span is over 62.
    int THRESHOLD = N / (4 * num_threads);
    
    // Invoke algorithm
    starttime = DateTime.Now;

    // quicksort only starts a thread and returns at once; the Get below blocks until the root sort
    // sends on stop.sendStop, so the timing covers the whole sort.
    new QSort().quicksort(0, N-1, x, stop.sendStop, THRESHOLD);
    stop.getStop.Get(new object[0]);

    endtime = DateTime.Now;
    Console.WriteLine(N + " integers have been sorted in " + (endtime - starttime).TotalSeconds + " sec. in " + num_threads + " thread(s)");

    // Write data
    FileStream out_file = new FileStream("Sorted.out", FileMode.Create, FileAccess.Write);
    StreamWriter sw = new StreamWriter(out_file);

    starttime = DateTime.Now;

    for (int i=0;i<N;i++)
      sw.WriteLine(x[i]);

    endtime = DateTime.Now;
    Console.WriteLine("write_data: " + (endtime - starttime).TotalSeconds + " sec.");

    sw.Close();
    out_file.Close();
  }

  private void ScanStop()
  {
    // Both bits set means a message is queued and a caller is waiting, so one waiter is woken to
    // take it.
    if (stopMask.match(MaskGetStopSendStop))
      getStopQueue.wakeup();
  }

  [OneWay]
  public void mcsharpChannelsendStop()
  {
    // This takes the same lock on getStopQueue as the handler, so the enqueue and the bit updates
    // cannot interleave with a Get.
    object queue = getStopQueue;
    Monitor.Enter(queue);
    try
      {
	sendStop.Enqueue(new object[0]);
	// Only the first queued message sets the bit and wakes a waiter; later messages are just
	// enqueued.
	if (!stopMask.match(MaskSendStop))
	  {
	    stopMask.set(MaskSendStop);
	    ScanStop();
	  }
      }
    finally
      {
	Monitor.Exit(queue);
      }
  }

  public void mcsharpHandlergetStop()
  {
    Monitor.Enter(getStopQueue);
    // If callers are already waiting, this caller queues behind them instead of taking a message
    // first.
    bool waiting = stopMask.match(MaskGetStop);
    while (true)
      {
	if (waiting)
	  {
	    getStopQueue.yield(getStopQueue);
	    // The GetStop bit is cleared once no other caller remains queued.
	    if (getStopQueue.empty)
	      stopMask.clear(MaskGetStop);
	  }

	if (stopMask.match(MaskSendStop))
	  {
	    // Takes one message, clears the bit when none are left, and calls ScanStop so that another
	    // waiter can proceed if messages remain.
	    sendStop.Dequeue();
	    if (sendStop.Count == 0)
	      stopMask.clear(MaskSendStop);
	    ScanStop();
	    Monitor.Exit(getStopQueue);
	    return;
	  }

	// No message yet, so this caller marks itself as waiting and loops back to wait for a wakeup
	// from ScanStop.
	stopMask.set(MaskGetStop);
	waiting = true;
      }
  }
}


[Serializable]
public class QSort : ISerializable
{
  public channel sendStop;
  public handler getStop;

  [NonSerialized]
  private ThreadQ getStopQueue;

  private const int MaskGetStop = 1;
  private const int MaskSendStop = 2;
  private const int MaskGetStopSendStop = 3;

  [NonSerialized]
  private BitMask stopMask = default(BitMask);

  public QSort()
  {
    mcsharp_initiate();
  }

  public QSort(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.Pack(info, context, this);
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
    getStopQueue = new ThreadQ();
    getStop = new handler(this, id, "mcsharpHandlergetStop");
  }

  static public void local_quicksort(int begin, int end, int[] x)
  {
    if (begin >= end)
      return;

    int i,j,temp;
    // The first element is the pivot. j cannot run past begin, because x[begin] equals the pivot
    // and is not greater than it.
    int pivot = x[begin];
    i = begin + 1;
    j = end;

    while (i < end && x[i] <= pivot)
      i++;

    while (x[j] > pivot)
      j--;

    // For [3,1,4,2]: i stops at 4 and j at 2, they swap to [3,1,2,4], then i=3 and j=2 end the
    // loop, and the final swap gives [2,1,3,4] with the pivot at index 2.
    while (i < j)
      {
	temp = x[j];
	x[j] = x[i];
	x[i] = temp;

	do i++; while (x[i] <= pivot);
	do j--; while (x[j] > pivot);
      }

    // After this swap, everything left of j is at most the pivot and everything right of j is
    // greater.
    temp = x[j];
    x[j] = x[begin];
    x[begin] = temp;

    local_quicksort(begin, j - 1, x);
    local_quicksort(j + 1, end, x);
  }

  public void quicksort(int begin, int end, int[] x, channel c, int THRESHOLD)
  {
    new Thread(delegate() {
	ThreadManager.SetThreadAffinityMask();
	quicksortBody(begin, end, x, c, THRESHOLD);
      }).Start();
  }

  void quicksortBody(int begin, int end, int[] x, channel c, int THRESHOLD)
  {
    int local_spawn = 0;
    int i = begin,j = end;

    // An empty or single-element range still sends on c, so the parent's count of getStop calls
    // always matches.
    if (begin >= end)
      {
	c.Send(new object[0]);
	return;
      }

    while (j-i > THRESHOLD)
      {
	int pivot = x[i];

	int m = i+1;
	int n = j;

	while (x[m] <= pivot && m<j)   // Left-right marker.
	  m++;

	while (x[n] > pivot)   // Right-left marker.
	  n--;

	while (m < n)
	  {
	    int temp = x[n];
	    x[n] = x[m];
	    x[m] = temp;

	    do m++; while (x[m] <= pivot);
	    do n--; while (x[n] > pivot);
	  }

	int temp2 = x[n];
	x[n] = x[i];
	x[i] = temp2;

	// The smaller side goes to a new thread that reports to this object's sendStop, and the larger
	// side stays in the loop. For example, with i=0, j=99 and n=30, range 0..29 is spawned and the
	// loop continues on 31..99.
	if (n-i < j-n)
	  {
	    new QSort().quicksort(i,n-1,x,sendStop,THRESHOLD);
	    i = n+1;
	  }
	else
	  {
	    new QSort().quicksort(n+1,j,x,sendStop,THRESHOLD);
	    j = n-1;
	  }

	local_spawn++;
      }

    local_quicksort(i,j,x);

    // This waits once for every child spawned above before reporting completion upward, so the
    // parent's signal means the whole range is sorted.
    for (int k=0;k<local_spawn;k++)
      getStop.Get(new object[0]);

    c.Send(new object[0]);
  }

  private void ScanStop()
  {
    if (stopMask.match(MaskGetStopSendStop))
      getStopQueue.wakeup();
  }

  [OneWay]
  public void mcsharpChannelsendStop()
  {
    object queue = getStopQueue;
    Monitor.Enter(queue);
    try
      {
	sendStop.Enqueue(new object[0]);
	if (!stopMask.match(MaskSendStop))
	  {
	    stopMask.set(MaskSendStop);
	    ScanStop();
	  }
      }
    finally
      {
	Monitor.Exit(queue);
      }
  }

  public void mcsharpHandlergetStop()
  {
    Monitor.Enter(getStopQueue);
    bool waiting = stopMask.match(MaskGetStop);
    while (true)
      {
	if (waiting)
	  {
	    getStopQueue.yield(getStopQueue);
	    if (getStopQueue.empty)
	      stopMask.clear(MaskGetStop);
	  }

	if (stopMask.match(MaskSendStop))
	  {
	    sendStop.Dequeue();
	    if (sendStop.Count == 0)
	      stopMask.clear(MaskSendStop);
	    ScanStop();
	    Monitor.Exit(getStopQueue);
	    return;
	  }

	stopMask.set(MaskGetStop);
	waiting = true;
      }
  }
}
