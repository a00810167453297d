/*
 * Sums each row of a size-by-size matrix of Cell values concurrently and prints the sums in row
 * order. Main fills cell (i, j) with i+j and starts one thread per row through LineSum. Each
 * thread sends an {row, sum} pair into the shared LMain's ResultChannel. Main then calls Get once
 * per row, and mcsharpHandlerGet pairs each call with one queued message using a bit mask and a
 * thread queue. Each Cell or LMain built with a constructor that calls mcsharp_initiate registers
 * itself in CommExec.Objects under the next id.
 */
using System;
using MCSharp;

[Serializable]public class Cell : System.Runtime.Serialization.ISerializable {
   private int n; 
   public Cell() {
      mcsharp_initiate();
   }

   /// <summary>
   /// Restores fields through Serialization.UnPack and takes no new registry id.
   /// </summary>
   public Cell(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
      Serialization.UnPack(info, context, this);
   }

   public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
      Serialization.Pack(info, context, this);
   }

   public void mcsharp_initiate() {
      System.Threading.Monitor.Enter(CommExec.Objects);
      // The count and the insertion happen under the registry's monitor, so code that also locks
      // it cannot take the same id in between.
      int id = CommExec.Objects.Count + 1;
      CommExec.Objects.Add(id, this);
      System.Threading.Monitor.Exit(CommExec.Objects);
   }

   public Cell(int n) {
      mcsharp_initiate();
      this.n = n;
   }
   public int GetValue() {
      return n;
   }
}

[Serializable]internal class LMain : System.Runtime.Serialization.ISerializable {
  public channel ResultChannel; 
  public handler Get; 
  [NonSerialized] private ThreadQ mcsharpQueueGet;
  /// <summary>
  /// Bit 1 marks a waiting Get caller, bit 2 marks queued ResultChannel messages, and 3 combines
  /// both, the state in which a waiter can proceed.
  /// </summary>
  private const int mcsharp_mask_Get = 1;
  private const int mcsharp_mask_ResultChannel = 2;
  private const int mcsharp_mask_GetResultChannel = 3;
  [NonSerialized] private BitMask mcsharpBitMaskGetResultChannel = default(BitMask);

  public LMain() {
    mcsharp_initiate();
  }

  public LMain(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate() {
    System.Threading.Monitor.Enter(CommExec.Objects);
    int id = CommExec.Objects.Count + 1;
    CommExec.Objects.Add(id, this);
    System.Threading.Monitor.Exit(CommExec.Objects);
    // The name strings match the mcsharpChannelResultChannel and mcsharpHandlerGet methods below.
    ResultChannel = new channel(this, id, "mcsharpChannelResultChannel");
    mcsharpQueueGet = new ThreadQ();
    Get = new handler(this, id, "mcsharpHandlerGet");
  }

  public static void Main(String[] args) {
    if (!Session.Init(args)) return;
    Main_MCSharp_Wrapper(args);
    Session.FinalizeIt();
  }

  private static void Main_MCSharp_Wrapper(string  [] args) {
   if (args.Length < 1) {
     Console.WriteLine("Usage: LineSum.exe <square matrix size>");
     return;
   }

   Cell[][] lines;
   int[] lineSums;
    
   int[] linesum = new int[2];
   int i = 0, j = 0;

   // Convert.ToInt32 throws on non-numeric input; a size of 0 prints nothing.
   int size = Convert.ToInt32(args[0]);
   LMain m = new LMain();
   lines = new Cell[size][];
   for (i = 0; i < size; i++) {
      lines[i] = new Cell[size];
   }
   lineSums = new int[size];

   /* Initialize */
   for (i = 0; i < size; i++) {
      for (j = 0; j < size; j++) {
         // With size 3, row 1 holds 1, 2, 3 and sums to 6; row i sums to size*i + size*(size-1)/2.
         lines[i][j] = new Cell(i+j);
      }
   }

   /* Compute Line Sum */
   for (i = 0; i < size; i++) {
      // Each row thread gets a fresh LMain as parent, but every result goes to m's channel, so
      // only m collects.
      new LMain().LineSum(i, lines[i], m.ResultChannel);
   }  

   /* Summation */
   for (i = 0; i < size; i++) {
       linesum = (int[])m.Get.Get(new object[0]);
       // Threads finish in any order, so the sum is placed by the row index it carries, not by the
       // loop counter.
       lineSums[linesum[0]] = linesum[1];
   }

   /* Print */
   for (i = 0; i < size; i++) {
      Console.WriteLine("Line " + i + " summa = " + lineSums[i]);
   }
}

 private void mcsharpLineSumBody(int i, Cell[] line, channel c) {
    int size = line.Length;
    int j;
    int[] linesum = new int[2];
    int sum = 0;
    
    for (j = 0; j < size; j++) {
        sum += line[j].GetValue();
    }
    linesum[0] = i;
    linesum[1] = sum;
    // mcsharpHandlerGet later takes element 0 of this array as the int[] pair.
    c.Send(new object[] { linesum });
}
   private void LineSum(int  i, Cell[] line, channel  c) {
      // Returns at once, so Main starts every row before collecting any result.
      mcsharpLineSum_thread a = new mcsharpLineSum_thread(this, i, line, c);
      System.Threading.ThreadStart b = new System.Threading.ThreadStart(a.run);
      new System.Threading.Thread(b).Start();
   }

  private void scanGetResultChannel() {
      // Wakes the Get queue only when a caller waits and a message is queued.
      if (mcsharpBitMaskGetResultChannel.match(mcsharp_mask_GetResultChannel)) {
          mcsharpQueueGet.wakeup();
      }
  }

 /// <summary>
 /// Locks the same monitor mcsharpHandlerGet holds, so an enqueue and its bit change cannot
 /// interleave with a dequeue.
 /// </summary>
 [System.Runtime.Remoting.Messaging.OneWay]public void mcsharpChannelResultChannel(int[]  r) {
      lock (mcsharpQueueGet) {
         ResultChannel.Enqueue(new object[]{r});
         // Only the empty-to-nonempty transition needs a rescan; a later send finds the
         // ResultChannel bit already set.
         if (!mcsharpBitMaskGetResultChannel.match(mcsharp_mask_ResultChannel)) {
            mcsharpBitMaskGetResultChannel.set(mcsharp_mask_ResultChannel);
            scanGetResultChannel();
         }
      }
  }

  public int[] mcsharpHandlerGet() {
      System.Threading.Monitor.Enter(mcsharpQueueGet);
      // A set Get bit means another caller already waits, so this one queues behind it.
      bool mustWait = mcsharpBitMaskGetResultChannel.match(mcsharp_mask_Get);
      while (true) {
         if (mustWait) {
            mcsharpQueueGet.yield(mcsharpQueueGet);
            if (mcsharpQueueGet.empty) {
               // The last woken waiter clears the Get bit, since no caller remains queued.
               mcsharpBitMaskGetResultChannel.clear(mcsharp_mask_Get);
            }
         }
         // The ResultChannel bit means at least one message is queued; it is cleared only when
         // the queue drains, so it stays in step with ResultChannel.Count.
         if (mcsharpBitMaskGetResultChannel.match(mcsharp_mask_ResultChannel)) {
            object[] a = (object[])ResultChannel.Dequeue();
            int[] result = (int[])a[0];
            if (ResultChannel.Count == 0) {
               mcsharpBitMaskGetResultChannel.clear(mcsharp_mask_ResultChannel);
            }
            // With two messages and two waiting callers, the first dequeues, one message keeps bit
            // 2, the mask still matches 3, and the second caller is woken.
            scanGetResultChannel();
            System.Threading.Monitor.Exit(mcsharpQueueGet);
            return result;
         }
         // No message yet: mark a waiting caller and loop to yield until a send wakes the queue.
         mcsharpBitMaskGetResultChannel.set(mcsharp_mask_Get);
         mustWait = true;
      }
  }

  /// <summary>
  /// Carries LineSum's arguments, because ThreadStart takes none.
  /// </summary>
  private class mcsharpLineSum_thread {
      private LMain parent;
      private int  i; 
      private Cell[]  line; 
      private channel  c; 

      public mcsharpLineSum_thread(LMain parent, int  i, Cell[]  line, channel  c) {
          this.parent = parent;
          this.i = i; 
          this.line = line; 
          this.c = c; 
      }

      public void run() {
          ThreadManager.SetThreadAffinityMask();
          parent.mcsharpLineSumBody(i, line, c);
      }
  }
}
