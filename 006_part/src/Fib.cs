/*
 * Computes Fibonacci numbers and splits large inputs across chained Fib objects. Compute passes
 * the call through TCP.DeliverMovableMethod to Compute_Body_MCSharpWrapper. That method computes a
 * small n at once with the recursive cfib and sends the result on the caller's channel. For n of
 * 44 or more it computes cfib(n-2) itself, asks a new Fib for n-1 on its own channel c1, and waits
 * in Get for that part. c1, the mask and the thread queue form a queued mailbox that works like
 * the one in ComputeFib, guarded by a lock on mcsharpQueueGet.
 */
using System;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable]
public class Fib: ISerializable
{
  public channel c1;

  public handler Get;

  [NonSerialized()] 
  private ThreadQ mcsharpQueueGet;

  private const int mcsharp_mask_Get = 1;

  private const int mcsharp_mask_c1 = 2;

  private const int mcsharp_mask_Getc1 = mcsharp_mask_Get|mcsharp_mask_c1;

  [NonSerialized()]
  private BitMask mcsharpBitMaskGetc1 = new BitMask();

  public Fib()
  {
    mcsharp_initiate();
  }
  public Fib(SerializationInfo info, StreamingContext context)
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
    int mcsharpId = CommExec.Objects.Count + 1;
    CommExec.Objects.Add(mcsharpId, this);
    Monitor.Exit(CommExec.Objects);

    c1 = new channel(this, mcsharpId, "mcsharpChannelc1");

    mcsharpQueueGet = new ThreadQ();

    Get = new handler(this, mcsharpId, "mcsharpHandlerGet");
  }

public void Compute(int n, channel c)
{
 TCP.DeliverMovableMethod(this, "Compute_Body_MCSharpWrapper", new object[] { n, c});
}
public void Compute_Body_MCSharpWrapper(int n, channel c)
{
  Console.WriteLine("Movable -> n = " + n);
  // Example: for n = 45 this object computes cfib(43) and sends n = 44 to a new Fib. That Fib
  // computes cfib(42) and hands n = 43 to another Fib, which computes it directly.
  if (n < 44) {
    Console.WriteLine("Local -> n = " + n);    
  	c.Send(cfib(n)); }
  else {
    Console.WriteLine("Local -> n = " + (n-2));
    Fib f = new Fib();
    f.Compute(n-1, c1);
    // Get blocks until the child's result for n-1 arrives on c1, so the two parts add up to
    // fib(n).
    c.Send(cfib(n-2) + (int) Get.Get());
  }
}

  private void scanGetc1()
  {
    if ((mcsharpBitMaskGetc1.match(mcsharp_mask_Getc1)))
    {
      mcsharpQueueGet.wakeup();
    }
  }

[OneWay()]
  public void mcsharpChannelc1(int x)
  {
    lock (mcsharpQueueGet)
    {
      c1.Enqueue(new object[] {x});
      if (!(mcsharpBitMaskGetc1.match(mcsharp_mask_c1)))
      {
        mcsharpBitMaskGetc1.set(mcsharp_mask_c1);
        scanGetc1();
      }
    }
  }

  public int mcsharpHandlerGet()
  {
    Monitor.Enter(mcsharpQueueGet);
    if ((mcsharpBitMaskGetc1.match(mcsharp_mask_Get)))
    {
      mcsharpQueueGet.yield(mcsharpQueueGet);
      if (mcsharpQueueGet.empty)
      {
        mcsharpBitMaskGetc1.clear(mcsharp_mask_Get);
      }
    }
    while (true)
    {
      if ((mcsharpBitMaskGetc1.match(mcsharp_mask_c1)))
      {
        int x = (int) ((object[]) c1.Dequeue())[0];
        if (c1.Count == 0)
        {
          mcsharpBitMaskGetc1.clear(mcsharp_mask_c1);
        }
        scanGetc1();
        Monitor.Exit(mcsharpQueueGet);     
        return x;    
      }
      else
      {
        mcsharpBitMaskGetc1.set(mcsharp_mask_Get);
      }
      mcsharpQueueGet.yield(mcsharpQueueGet);
      if (mcsharpQueueGet.empty)
      {
        mcsharpBitMaskGetc1.clear(mcsharp_mask_Get);
      }
    }
  }
private int cfib(int n)
{
 // Base cases: cfib(0) is 0 and cfib(1) is 1; a negative n is returned unchanged.
 if (n <= 1)
  return n;
 return
  cfib(n - 1) + cfib(n - 2);
}
} 
