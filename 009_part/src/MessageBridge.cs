using System;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable()]
public class MessageBridge : System.Runtime.Serialization.ISerializable {
  public channel Messages;
  public handler Responder;

  [NonSerialized] private ThreadQ mcsharpQueueh;

  const int mcsharp_mask_h = 1;
  const int mcsharp_mask_c = 2;
  const int mcsharp_mask_hc = 3;

  [NonSerialized] private BitMask mcsharpBitMaskhc = new BitMask();

  public MessageBridge()   { mcsharp_initiate(); }
  public MessageBridge(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    MCSharp.Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate()  {
    Monitor.Enter(CommExec.Objects);
    // Read and add under one lock so two bridges never get the same id.
    var mcsharpLClock = CommExec.Objects.Count + 1;
    CommExec.Objects.Add(mcsharpLClock, this);
    Monitor.Exit(CommExec.Objects);
    Messages      = new channel(this, mcsharpLClock, "mcsharpChannelc");
    mcsharpQueueh = new ThreadQ();
    Responder     = new handler(this, mcsharpLClock, "mcsharpHandlerh");
  }

  void scanhc () {
    // Wake a queued caller only when waiters (bit 1) and messages (bit 2) both exist.
    if (mcsharpBitMaskhc.match(mcsharp_mask_hc)) { mcsharpQueueh.wakeup(); }
  }

  [OneWay]
  public void mcsharpChannelc(string s)
  {
    lock (mcsharpQueueh)
    {
      Messages.Enqueue(
        new object[] {
          s,
        });
      // Only a message into an empty queue sets bit 2 and scans.
      if (! mcsharpBitMaskhc.match(mcsharp_mask_c)) {
        mcsharpBitMaskhc.set(mcsharp_mask_c);
        scanhc();
      }
    } // unlock
  }

  public string mcsharpHandlerh()
  {
    Monitor.Enter(mcsharpQueueh); // lock
    // A caller waits at once only if bit 1 shows others already queued, keeping arrival order.
    bool mcsharpWait = mcsharpBitMaskhc.match(mcsharp_mask_h);
    while (true) {
      if (mcsharpWait) {
        mcsharpQueueh.yield(mcsharpQueueh);
        if (mcsharpQueueh.empty) {
          // No waiters remain, so bit 1 is dropped.
          mcsharpBitMaskhc.clear(mcsharp_mask_h);
        }
      }
      if (mcsharpBitMaskhc.match(mcsharp_mask_c)) { break; }
      mcsharpBitMaskhc.set(mcsharp_mask_h);
      mcsharpWait = true;
    }
    var mcsharpResult = (string)((object[]) Messages.Dequeue())[0];
    // Bit 2 stays set while messages remain, so later callers take them without waiting.
    if (Messages.Count == 0) { mcsharpBitMaskhc.clear(mcsharp_mask_c); }
    scanhc();
    Monitor.Exit(mcsharpQueueh); // unlock
    return mcsharpResult + " and from B !";  // end of mcsharpHandlerh
  }
}
