/*
 * Sums a BinTree concurrently. Each internal node starts two child summers on new threads, and
 * they send their subtree sums to this object's c1 and c2 channels. A join waits for both, then
 * sends the node's value plus their sum up the channel it was given. Channel sends only queue the
 * argument and set a bit, while handler Get calls block on a thread queue until their pattern's
 * bits all match. Main builds the tree, starts the root Sum on channel c, and blocks on Get for
 * the total.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using MCSharp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

#pragma warning disable

[Serializable]
public class SumBinTree : ISerializable {

  // BEGIN: Channel and procedure introduction

  // c: results goes here

  public channel c;
  public handler Get;

  /// <summary>
  /// Bit 1 marks a waiting Get caller and c uses bit 2, so the pattern 3 needs both a caller and a
  /// queued value.
  /// </summary>
  private const int mcsharp_mask_Get = 1;

  [NonSerialized]
  private ThreadQ mcsharpQueueGet;
  private const int mcsharp_mask_c = 2;

  private const int mcsharp_mask_Getc = 3;

  // c1, c2: channels receiving the results of the two subtree sums
  // Get2: composes the results of c1 and c2

  public channel c1;
  public channel c2;
  public handler Get2;

  private const int mcsharp_mask_Get2 = 1;

  [NonSerialized]
  private ThreadQ mcsharpQueueGet2;
  private const int mcsharp_mask_c1 = 2;

  private const int mcsharp_mask_c2 = 4;

  /// <summary>
  /// 7 is Get2 (1) plus c1 (2) plus c2 (4), so the join fires only when a caller waits and both
  /// child results are queued.
  /// </summary>
  private const int mcsharp_mask_Get2c1c2 = 7;

  // END:   Channel and procedure introduction
  [NonSerialized]
  private BitMask mcsharpBitMaskGetc = new BitMask();

  [NonSerialized]
  private BitMask mcsharpBitMaskGet2c1c2 = new BitMask();

  public SumBinTree() {
    mcsharp_initiate();
  }

  public SumBinTree(SerializationInfo info, StreamingContext context) {
    Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context) {
    Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate() {
    Monitor.Enter(CommExec.Objects);
    int key = CommExec.Objects.Count+1;
    CommExec.Objects.Add(key, this);
    Monitor.Exit(CommExec.Objects);
    // Channels and handlers are created after registration because they take its key, along with
    // the name of the method they dispatch to.
    c = new channel(this, key, "mcsharpChannelc");
    mcsharpQueueGet = new ThreadQ();
    Get = new handler(this, key, "mcsharpHandlerGet");
    c1 = new channel(this, key, "mcsharpChannelc1");
    c2 = new channel(this, key, "mcsharpChannelc2");
    mcsharpQueueGet2 = new ThreadQ();
    Get2 = new handler(this, key, "mcsharpHandlerGet2");
  }

  // Main function, construct tree and launch communication

  public static void Main(string[] args) {  if (!Session.Init(args)) return;

    Main_MCSharp_Wrapper(args);
    Session.FinalizeIt();
  }
  private static void Main_MCSharp_Wrapper(string[] args) {
    if (args.Length < 1) {
      Console.WriteLine("Usage: SumBinTree.exe <depth of tree>");
      return;
    }
    // Convert.ToInt32 throws on a non-numeric argument.
    int depth = Convert.ToInt32(args[0]);
    SumBinTree root = new SumBinTree();
    BinTree btree = new BinTree(depth);
    // Sum returns at once after starting a thread, and Get below blocks until that thread sends
    // the total on c.
    root.Sum(btree, root.c);
    Console.WriteLine("Sum = " + root.Get.Get(new object[0]));
  }

  private void scanGetc() {
    if( mcsharpBitMaskGetc.match(mcsharp_mask_Get
                                + mcsharp_mask_c) )
      mcsharpQueueGet.wakeup();
  }

  [OneWay]
  public void mcsharpChannelc(int x) {
    lock( mcsharpQueueGet ) {
      c.Enqueue(new object[]{ x });
      // The bit is set only by the first queued message; later messages just enqueue, and the
      // handler clears it once the queue drains.
      if( !mcsharpBitMaskGetc.match(mcsharp_mask_c) ) {
        mcsharpBitMaskGetc.set(mcsharp_mask_c);
        scanGetc();
      }
    }
  }

  public int mcsharpHandlerGet() {
    lock( mcsharpQueueGet ) {
      // If callers already wait, this one yields behind them first; after a wakeup, an empty wait
      // queue clears the waiting bit.
      bool waiting = mcsharpBitMaskGetc.match(mcsharp_mask_Get);
      while( true ) {
        if( waiting ) {
          mcsharpQueueGet.yield(mcsharpQueueGet);
          if( mcsharpQueueGet.empty)
            mcsharpBitMaskGetc.clear(mcsharp_mask_Get);
        }
        waiting = true;
        if( mcsharpBitMaskGetc.match(mcsharp_mask_c) ) {
          object[] mcsharp_args = (object[])c.Dequeue();
          int result = (int)mcsharp_args[0];
          if( c.Count==0 )
            mcsharpBitMaskGetc.clear(mcsharp_mask_c);
          // Rescans after consuming, so another waiter is woken if values still remain.
          scanGetc();
          return result;
        }
        // With no value yet, marks a waiter and loops back to yield until a send completes the
        // pattern.
        mcsharpBitMaskGetc.set(mcsharp_mask_Get);
      }
    }
  }

  // channel c: results goes here
  // channel c1, c2 are defined in SumBinTree

  private void mcsharpSumBody(BinTree btree, channel c) {
    // Only the left child is checked, and trees from BinTree(int) always have both children or
    // neither.
    if (btree.left == null) {
      c.Send(btree.value);
    }
    else {
      SumBinTree subtree = new SumBinTree();
      // Both children report into this object's c1 and c2 rather than the passed channel c, which
      // carries only this node's total.
      subtree.Sum(btree.left, c1);
      SumBinTree subtree2 = new
      SumBinTree();
      subtree2.Sum(btree.right, c2);
      // Blocks until both children have sent, then adds this node's own value; depth 3 gives
      // 1 + 3 + 3 = 7, every node being 1.
      c.Send(btree.value + (int)Get2.Get(new object[0]));
    }
  }

  public void Sum(BinTree btree, channel c) { // pass in channel as parameter

    McsharpPrivateClassSum mcsharp_private_class_object = new
    McsharpPrivateClassSum(this, btree, c);
    ThreadStart mcsharp_thread = new
    ThreadStart(mcsharp_private_class_object.run);
    new Thread(mcsharp_thread).Start();
  }

  private void scanGet2c1c2() {
    if( mcsharpBitMaskGet2c1c2.match(mcsharp_mask_Get2
                                    + mcsharp_mask_c1
                                    + mcsharp_mask_c2) )
      mcsharpQueueGet2.wakeup();
  }

  [OneWay]
  public void mcsharpChannelc1(int x) {
    lock( mcsharpQueueGet2 ) {
      c1.Enqueue(new object[]{ x });
      if( !mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c1) ) {
        mcsharpBitMaskGet2c1c2.set(mcsharp_mask_c1);
        scanGet2c1c2();
      }
    }
  }

  [OneWay]
  public void mcsharpChannelc2(int y) {
    lock( mcsharpQueueGet2 ) {
      c2.Enqueue(new object[]{ y });
      if( !mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c2) ) {
        mcsharpBitMaskGet2c1c2.set(mcsharp_mask_c2);
        scanGet2c1c2();
      }
    }
  }

  public int mcsharpHandlerGet2() {
    lock( mcsharpQueueGet2 ) {
      bool waiting = mcsharpBitMaskGet2c1c2.match(mcsharp_mask_Get2);
      while( true ) {
        if( waiting ) {
          mcsharpQueueGet2.yield(mcsharpQueueGet2);
          if( mcsharpQueueGet2.empty)
            mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_Get2);
        }
        waiting = true;
        // One value is taken from each queue together, so a + b always pairs one left result with
        // one right result.
        if( mcsharpBitMaskGet2c1c2.match(mcsharp_mask_c1 + mcsharp_mask_c2) ) {
          object[] mcsharp_args = (object[])c1.Dequeue();
          int a = (int)mcsharp_args[0];
          if( c1.Count==0 )
            mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_c1);
          object[] mcsharp_args2 = (object[])c2.Dequeue();
          int b = (int)mcsharp_args2[0];
          if( c2.Count==0 )
            mcsharpBitMaskGet2c1c2.clear(mcsharp_mask_c2);
          scanGet2c1c2();
          return a + b;
        }

        mcsharpBitMaskGet2c1c2.set(mcsharp_mask_Get2);
      }
    }
  }

  private class McsharpPrivateClassSum {
    private SumBinTree parent;
    private BinTree btree;
    private channel c;
    public McsharpPrivateClassSum(SumBinTree parent, BinTree btree, channel c) { this.parent = parent; this.btree = btree; this.c = c;
    }
    /// <summary>
    /// Sets the thread affinity, then runs the sum body for the captured node and channel on this
    /// new thread.
    /// </summary>
    public void run() { ThreadManager.SetThreadAffinityMask();
      parent.mcsharpSumBody(btree, c);
    }
  }
}
