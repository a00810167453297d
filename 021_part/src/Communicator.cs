/*
 * Provides a one-way signal between threads: each call on Send queues an empty message, and each
 * call on Receive blocks until a message is queued, then takes exactly one. The channel and
 * handler are built with the names of mcsharpChannelSend and mcsharpHandlerReceive. Both methods
 * lock the same receive queue and share a two-bit mask, so one queued message releases one
 * receiver.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using MCSharp;

[Serializable]
public class Communicator : ISerializable {
  public channel Send;

  public handler Receive;

  public Communicator() {
    mcsharp_initiate();
  }

  public Communicator(SerializationInfo info, StreamingContext context) {
    Serialization.UnPack(info, context, this);
  }

  public void GetObjectData(SerializationInfo info, StreamingContext context) {
    Serialization.Pack(info, context, this);
  }

  public void mcsharp_initiate() {
    int id;
    lock(CommExec.Objects) {
	// Ids start at 1. The lock keeps two objects created at the same time from reading the same
	// count.
	id = CommExec.Objects.Count + 1;
	CommExec.Objects.Add(id, this);
    }
    
    Send = new channel(this, id, "mcsharpChannelSend");
    mcsharpQueueReceive = new ThreadQ();
    Receive = new handler(this, id, "mcsharpHandlerReceive");
  }
  [NonSerialized] private ThreadQ mcsharpQueueReceive;
  
  const int mcsharp_mask_Receive = 1;
  const int mcsharp_mask_Send = 2;
  /// <summary>
  /// Bit 1 marks a waiting receiver and bit 2 marks pending messages. scanReceiveSend wakes the
  /// queue only when both are set, that is, when the mask matches 3.
  /// </summary>
  const int mcsharp_mask_ReceiveSend = 3;
  
  [NonSerialized] private BitMask mcsharpBitMaskReceiveSend = new BitMask();
  
  void scanReceiveSend() {
    if (mcsharpBitMaskReceiveSend.match(mcsharp_mask_ReceiveSend)) {
	mcsharpQueueReceive.wakeup();
    }
  }
  
  [OneWay]
  public void mcsharpChannelSend() {
    lock(mcsharpQueueReceive) {
	Send.Enqueue(new object[]{});
	
	if (! mcsharpBitMaskReceiveSend.match(mcsharp_mask_Send)) {
	  mcsharpBitMaskReceiveSend.set(mcsharp_mask_Send);
	  scanReceiveSend();
	}
    }
  }


  public void mcsharpHandlerReceive() {
    lock(mcsharpQueueReceive) {
	bool waiting = mcsharpBitMaskReceiveSend.match(mcsharp_mask_Receive);
	while (true) {
	  if (waiting) {
	    mcsharpQueueReceive.yield(mcsharpQueueReceive);
	    
	    if (mcsharpQueueReceive.empty) {
	      mcsharpBitMaskReceiveSend.clear(mcsharp_mask_Receive);
	    }
	  }
	  if (mcsharpBitMaskReceiveSend.match(mcsharp_mask_Send)) {
	    object[] args = (object[])Send.Dequeue();
	    
	    // The pending bit is cleared only once the last message is taken, so a later receiver can
	    // still return without waiting while messages remain.
	    if (Send.Count == 0) {
	      mcsharpBitMaskReceiveSend.clear(mcsharp_mask_Send);
	    }
	    scanReceiveSend();
	    return;
	  }
	  mcsharpBitMaskReceiveSend.set(mcsharp_mask_Receive);
	  waiting = true;
	}
    }
  }

}
