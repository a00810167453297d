/*
 * Computes a Fibonacci number by recursive fan-out over join channels. Each Fib.Compute call runs
 * on its own thread. For n above 1 it starts two child computations that send into this object's
 * c1 and c2, then blocks on Get2 until both hold a value and forwards their sum to the channel it
 * was given. Channel methods enqueue under the lock of the handler's ThreadQ and set bits in a
 * shared BitMask, and the handler tests those bits under the same lock. ComputeFib is a
 * one-channel variant whose Main wires the two together and prints the result.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using MCSharp;

#region MCSharp generated code
/// <summary>
/// Each instance holds one join of c1, c2 and Get2, and a computation reads its partial results
/// only from its own channels, so each recursion step needs a fresh Fib.
/// </summary>
[Serializable()]
public class Fib : ISerializable {
#region MCSharp channel declarations
  public channel c1 ;
  public channel c2 ;
  public handler Get2;
#endregion
#region MCSharp runtime support (fields)
  /// <summary>
  /// Serves both as the lock for every channel and handler method here and as the queue of Get2
  /// callers that must wait.
  /// </summary>
  [NonSerialized()] private ThreadQ mcsharpQueueGet2 = null;

  /// <summary>
  /// One bit each records a waiting Get2 caller, a non-empty c1 and a non-empty c2.
  /// </summary>
  private const int mcsharp_mask_Get2 = 0x001;
  private const int mcsharp_mask_c1 = 0x002;
  private const int mcsharp_mask_c2 = 0x004;
  private const int mcsharp_mask_Get2c1c2 = 0x007;

  [NonSerialized()] private MCSharp.BitMask mcsharpBitMaskGet2c1c2 = new MCSharp.BitMask();
#endregion

#region MCSharp serialization
  public Fib(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.Pack(info, context, this);
  }
#endregion
  
#region MCSharp initialization
  public Fib(){mcsharp_initiate();}
  public void mcsharp_initiate()
  {
    int id;
    // Count is read and the entry added under one lock, so two objects built at once do not draw
    // the same id.
    lock(MCSharp.CommExec.Objects)
    {
      id = MCSharp.CommExec.Objects.Count + 1;
      MCSharp.CommExec.Objects.Add(id, this);
    }
#region MCSharp channel declarations
    c1 = new channel(this, id, "mcsharpChannelc1");
    c2 = new channel(this, id, "mcsharpChannelc2");
    mcsharpQueueGet2 = new ThreadQ();
    Get2 = new handler(this, id, "mcsharpHandlerGet2");
#endregion
  }

#endregion


#region MCSharp code
#region MCSharp scan methods and channels

  private void scanGet2c1c2()
  {
    // All three masks combined: a waiting Get2 caller plus data on both c1 and c2.
    if (mcsharpBitMaskGet2c1c2.match(mcsharp_mask_Get2c1c2))
      {
        // Runs only when a caller is waiting and both channels hold a value.
        mcsharpQueueGet2.wakeup();
      }
  }

  [OneWay]
  public void mcsharpChannelc1 (long  x)
  {
      ThreadQ myTQ = mcsharpQueueGet2;
      lock(myTQ)
      {
        c1.Enqueue(new object[] {x});
	  // The bit is set and the scan run only when c1 goes from empty to non-empty. Later values
	  // just queue, because the handler clears the bit only once c1.Count reaches zero.
	  if  (!mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c1))
      {
            mcsharpBitMaskGet2c1c2.set(mcsharp_mask_c1);
            scanGet2c1c2();
      }
      }
  }


  [OneWay]
  public void mcsharpChannelc2 (long  y)
  {
      ThreadQ myTQ = mcsharpQueueGet2;
      lock(myTQ)
      {
        c2.Enqueue(new object[] {y});
	  if  (!mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c2))
      {
            mcsharpBitMaskGet2c1c2.set(mcsharp_mask_c2);
            scanGet2c1c2();
      }
      }
  }



 public long mcsharpHandlerGet2()
{
    // Held across the bit tests and both dequeues so they cannot interleave with a channel method,
    // which locks the same queue.
    System.Threading.Monitor.Enter(mcsharpQueueGet2);
    // If other callers are already waiting, this one queues behind them instead of taking values
    // first.
    bool mustWait = mcsharpBitMaskGet2c1c2.match(mcsharp_mask_Get2);
    while (true)
    {
      if (mustWait)
      {
        mcsharpQueueGet2.yield(mcsharpQueueGet2);
        // When no caller is left on the queue, the Get2 bit is dropped so later sends do not wake
        // an empty queue.
        if (mcsharpQueueGet2.empty) mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_Get2);
      }
     if(mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c1 | mcsharp_mask_c2))
    {
      object[] c1packed = (object[])c1.Dequeue();
      long  x = (long) c1packed[0];
      if (c1.Count == 0) { mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_c1); }
      object[] c2packed = (object[])c2.Dequeue();
      long  y = (long) c2packed[0];
      if (c2.Count == 0) { mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_c2); }
      // Rescans because both channels may still hold values while other callers wait.
      scanGet2c1c2();

      System.Threading.Monitor.Exit(mcsharpQueueGet2);
      // For n = 2 the children send 1 on c1 and 0 on c2, so 1 is returned.
      return x + y;
        }
          mcsharpBitMaskGet2c1c2.set(mcsharp_mask_Get2);
          mustWait = true;
    }
}
#endregion

  void mcsharpComputeBody (long  n, channel  c)
  {
	// An n of 1, 0 or below is sent unchanged, so Compute(-3) reports -3.
	if (n <= 1)
	    c.Send(new object[] {n});
	else
	  {
	    (new Fib()).Compute(n - 1, c1);
		
	    (new Fib()).Compute(n - 2, c2);
		
	    // Blocks until both children have sent, then sends the sum upward. Each child runs on its
	    // own thread, so one thread is started per node of the recursion tree.
	    c.Send(new object[] {Get2.Get(new object[0])});
	  }
  }

  public void Compute (long  n, channel  c)
  {
   // The arguments are captured in a helper object because ThreadStart takes no parameters.
   // Compute returns at once, and the result arrives only on c.
   McsharpPrivateClassCompute mymcsharpthreadrun = new McsharpPrivateClassCompute(this, n, c);
   new System.Threading.Thread(new System.Threading.ThreadStart(mymcsharpthreadrun.run)).Start();
  }
#endregion
#region Private class methods and data
  private class McsharpPrivateClassCompute
  {
    private Fib parent;
    private long n;
    private channel c;
    public McsharpPrivateClassCompute(Fib parent, long n, channel c){
      this.parent = parent;
      this.n = n;
      this.c = c;
    }
    public void run()
     {
       MCSharp.ThreadManager.SetThreadAffinityMask();
       parent.mcsharpComputeBody(n, c);
     }
  }
#endregion
}

/// <summary>
/// Uses the same join pattern as Fib with a single channel: Get returns one value sent on c and
/// waits if none is queued.
/// </summary>
[Serializable()]
public class ComputeFib : ISerializable {
#region MCSharp channel declarations
  public channel c ;
  public handler Get;
#endregion
#region MCSharp runtime support (fields)
  [NonSerialized()] private ThreadQ mcsharpQueueGet = null;
  private const int mcsharp_mask_Get = 0x001;
  private const int mcsharp_mask_c = 0x002;
  private const int mcsharp_mask_Getc = 0x003;

  [NonSerialized()] private MCSharp.BitMask mcsharpBitMaskGetc = new MCSharp.BitMask();
#endregion

#region MCSharp serialization
  public ComputeFib(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context)
  {
    MCSharp.Serialization.Pack(info, context, this);
  }
#endregion
  
#region MCSharp initialization
  public ComputeFib(){mcsharp_initiate();}
  public void mcsharp_initiate()
  {
    int id;
    lock(MCSharp.CommExec.Objects)
    {
      id = MCSharp.CommExec.Objects.Count + 1;
      MCSharp.CommExec.Objects.Add(id, this);
    }
#region MCSharp channel declarations
    c = new channel(this, id, "mcsharpChannelc");
    mcsharpQueueGet = new ThreadQ();
    Get = new handler(this, id, "mcsharpHandlerGet");
#endregion
  }

#endregion

  private void scanGetc()
  {
    if (mcsharpBitMaskGetc.match(mcsharp_mask_Getc))
      {
        mcsharpQueueGet.wakeup();
      }
  }

  [OneWay]
  public void mcsharpChannelc (long  x)
  {
      ThreadQ myTQ = mcsharpQueueGet;
      lock(myTQ)
      {
        c.Enqueue(new object[] {x});
	  if  (!mcsharpBitMaskGetc.match(mcsharp_mask_c))
      {
            mcsharpBitMaskGetc.set(mcsharp_mask_c);
            scanGetc();
      }
      }
  }




 public long mcsharpHandlerGet()
{
    System.Threading.Monitor.Enter(mcsharpQueueGet);
    bool mustWait = mcsharpBitMaskGetc.match(mcsharp_mask_Get);
    while (true)
    {
      if (mustWait)
      {
        mcsharpQueueGet.yield(mcsharpQueueGet);
        if (mcsharpQueueGet.empty) mcsharpBitMaskGetc.clear(mcsharp_mask_Get);
      }
     if(mcsharpBitMaskGetc.match(mcsharp_mask_c))
    {
      object[] cpacked = (object[])c.Dequeue();
      long  x = (long) cpacked[0];
      if (c.Count == 0) { mcsharpBitMaskGetc.clear(mcsharp_mask_c); }
      scanGetc();

      System.Threading.Monitor.Exit(mcsharpQueueGet);
      return x ;
        }
          mcsharpBitMaskGetc.set(mcsharp_mask_Get);
          mustWait = true;
    }
}

  public static void Main(string[] args)
  {
    
    // If session setup fails, the program returns without calling FinalizeIt.
    if(!MCSharp.Session.Init(args))
    {
       return;
    }    
    Main_MCSharp_Wrapper(args);
    MCSharp.Session.FinalizeIt();
}

  static void Main_MCSharp_Wrapper(String [] args)
  {
    if (args.Length < 1)
     {
       System.Console.WriteLine("Usage: Fib.exe <number>");
       return;
     }
    // Convert.ToInt32 throws FormatException on non-numeric text, and nothing here catches it.
    int number = System.Convert.ToInt32(args[0]);
    
    ComputeFib cf = new ComputeFib();

    Fib fib = new Fib();

    // Passing cf.c makes the top-level computation send its answer into ComputeFib.
    fib.Compute(number, cf.c);

    // Get blocks until that answer arrives. For input 5 it prints 5.
    System.Console.WriteLine("For n = " + number + " value is " + cf.Get.Get(new object[0]));
  }
}
#endregion
