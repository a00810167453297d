/*
 * Runs the entry point and waits for a Fibonacci result to come back over a channel. Main starts a
 * session, parses n, gives n and this object's channel c to a Fib, then blocks in Get until a
 * value arrives. Values sent on c reach mcsharpChannelc, which queues them and sets a mask bit.
 * mcsharpHandlerGet takes one queued value or parks the caller on a thread queue until scanGetc
 * sees both a waiting Get and a pending value. Both sides lock mcsharpQueueGet, so the mask and
 * the queue change together.
 */
using System;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable]
class ComputeFib: ISerializable
{
  
  public channel c;

  public handler Get;

  [NonSerialized()] 
  private ThreadQ mcsharpQueueGet;

  /// <summary>
  /// Mask bits: 1 marks a waiting Get caller, 2 marks a pending value on c, and 3 is the pair that
  /// lets a waiter be woken.
  /// </summary>
  private const int mcsharp_mask_Get = 1;

  private const int mcsharp_mask_c = 2;

  private const int mcsharp_mask_Getc = mcsharp_mask_Get|mcsharp_mask_c;

  [NonSerialized()]
  private BitMask mcsharpBitMaskGetc = new BitMask();

  public ComputeFib()
  {
    mcsharp_initiate();
  }
  public ComputeFib(SerializationInfo info, StreamingContext context)
  {
    Serialization.UnPack(info, context, this);
  }
  public void GetObjectData(SerializationInfo info, StreamingContext context)
  {
    Serialization.Pack(info, context, this);
  }
  public void mcsharp_initiate()
  {
    Monitor.Enter(CommExec.Objects);
    // Ids are the count plus one, so the first registered object gets 1.
    int mcsharpId = CommExec.Objects.Count + 1;
    CommExec.Objects.Add(mcsharpId, this);
    Monitor.Exit(CommExec.Objects);

    c = new channel(this, mcsharpId, "mcsharpChannelc");

    mcsharpQueueGet = new ThreadQ();

    Get = new handler(this, mcsharpId, "mcsharpHandlerGet");
  }

  public static void Main(string[] args)
  {
      if (!Session.Init(args)) return;

      Main_MCSharp_Wrapper(
            args
      );
      Session.FinalizeIt();
  }
  private static void Main_MCSharp_Wrapper(
    string[] args
  )
{
    if (args.Length < 1) {
      Console.WriteLine("Usage: FibAdv.exe <number>");
      return;
    }
    int n = Convert.ToInt32(args[0]);
    
    ComputeFib r = new ComputeFib();
    Fib f = new Fib();
    f.Compute(n, r.c);
    Console.WriteLine("For n = " + n +
            " value is " + r.Get.Get());
  
}

  private void scanGetc()
  {
    if ((mcsharpBitMaskGetc.match(mcsharp_mask_Getc)))
    {
      mcsharpQueueGet.wakeup();
    }
  }

[OneWay()]
  public void mcsharpChannelc(int x)
  {
    lock (mcsharpQueueGet)
    {
      c.Enqueue(new object[] {x});
      // Only a value arriving at an empty queue sets the bit and scans; later values just join the
      // queue.
      if (!(mcsharpBitMaskGetc.match(mcsharp_mask_c)))
      {
        mcsharpBitMaskGetc.set(mcsharp_mask_c);
        scanGetc();
      }
    }
  }

  public int mcsharpHandlerGet()
  {
    Monitor.Enter(mcsharpQueueGet);
    if ((mcsharpBitMaskGetc.match(mcsharp_mask_Get)))
    {
      mcsharpQueueGet.yield(mcsharpQueueGet);
      if (mcsharpQueueGet.empty)
      {
        mcsharpBitMaskGetc.clear(mcsharp_mask_Get);
      }
    }
    while (true)
    {
      if ((mcsharpBitMaskGetc.match(mcsharp_mask_c)))
      {
        int x = (int) ((object[]) c.Dequeue())[0];
        // The bit is cleared only once c is drained, so while it is set, c holds a value.
        if (c.Count == 0)
        {
          mcsharpBitMaskGetc.clear(mcsharp_mask_c);
        }
        scanGetc();
        Monitor.Exit(mcsharpQueueGet);     
        return x;    
      }
      else
      {
        // No value yet: record a waiter, then yield until a scan wakes it.
        mcsharpBitMaskGetc.set(mcsharp_mask_Get);
      }
      mcsharpQueueGet.yield(mcsharpQueueGet);
      if (mcsharpQueueGet.empty)
      {
        mcsharpBitMaskGetc.clear(mcsharp_mask_Get);
      }
    }
  }
} 
