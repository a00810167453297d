/*
 * Pairs an asynchronous string channel with a synchronous responder. Senders post strings to
 * Messages without waiting, and each Responder call blocks until a string is queued, then returns
 * it with a suffix. A shared bit mask records whether responders are waiting (bit 1) and whether
 * messages are pending (bit 2). Both paths lock the responder queue.
 */
using System;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using MCSharp;

[Serializable()]
public class MessageBridge : System.Runtime.Serialization.ISerializable {
  public channel Messages;
  public handler Responder;

  [NonSerialized] private ThreadQ mcsharpQueueResponder;

  const int mcsharp_mask_Responder = 1;
  const int mcsharp_mask_Messages = 2;
  const int mcsharp_mask_ResponderMessages = 3;

  [NonSerialized] private BitMask mcsharpBitMaskResponderMessages = new BitMask();

  public MessageBridge()   { mcsharp_initiate(); }
  public MessageBridge(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    MCSharp.Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
    MCSharp.Serialization.Pack(info, context, this);
  }

  /// <summary>
  /// Registers this instance under id Count + 1 (the first object gets 1) while holding the shared
  /// table's lock, then binds the channel and handler to that id.
  /// </summary>
  public void mcsharp_initiate()  {
    Monitor.Enter(CommExec.Objects);
    var mcsharpId = CommExec.Objects.Count + 1;
    CommExec.Objects.Add(mcsharpId, this);
    Monitor.Exit(CommExec.Objects);
    Messages      = new channel(this, mcsharpId, "mcsharpChannelMessages");
    mcsharpQueueResponder = new ThreadQ();
    Responder     = new handler(this, mcsharpId, "mcsharpHandlerResponder");
  }

  void scanResponderMessages () {
    // Wakes a waiting responder only when a caller is waiting and a message is pending (mask 3 = 1
    // | 2).
    if (mcsharpBitMaskResponderMessages.match(mcsharp_mask_ResponderMessages)) { mcsharpQueueResponder.wakeup(); }
  }

  [OneWay]
  public void mcsharpChannelMessages(string s)
  {
    lock (mcsharpQueueResponder)
    {
      Messages.Enqueue(
        new object[] {
          s,
        });
      // Only a message arriving while the pending bit is clear sets it and rescans; later ones
      // find it already set.
      if (! mcsharpBitMaskResponderMessages.match(mcsharp_mask_Messages)) {
        mcsharpBitMaskResponderMessages.set(mcsharp_mask_Messages);
        scanResponderMessages();
      }
    } // unlock
  }

  public string mcsharpHandlerResponder()
  {
    Monitor.Enter(mcsharpQueueResponder); // lock
    // A caller that finds others already waiting queues behind them instead of taking a message
    // ahead of them.
    bool mcsharpWait = mcsharpBitMaskResponderMessages.match(mcsharp_mask_Responder);
    while (true) {
      if (mcsharpWait) {
        mcsharpQueueResponder.yield(mcsharpQueueResponder);
        // The last waiter to leave the queue clears the waiting bit.
        if (mcsharpQueueResponder.empty) {
          mcsharpBitMaskResponderMessages.clear(mcsharp_mask_Responder);
        }
      }
      if (mcsharpBitMaskResponderMessages.match(mcsharp_mask_Messages)) { break; }
      mcsharpBitMaskResponderMessages.set(mcsharp_mask_Responder);
      mcsharpWait = true;
    }
    var mcsharpResult = (string)((object[]) Messages.Dequeue())[0];
    // The pending bit is cleared only when the last message is taken; the rescan then wakes the
    // next waiter if messages remain.
    if (Messages.Count == 0) { mcsharpBitMaskResponderMessages.clear(mcsharp_mask_Messages); }
    scanResponderMessages();
    Monitor.Exit(mcsharpQueueResponder); // unlock
    // For example, a posted "hi" is returned as "hi and from B !".
    return mcsharpResult + " and from B !";  // end of mcsharpHandlerResponder
  }
}
