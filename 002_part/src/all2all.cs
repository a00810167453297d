/*
 * Runs an all-to-all exchange among P threads using message channels whose handlers block until a
 * message arrives. Main starts P DistribProcess threads, and each one registers a pair of
 * BDChannel objects with one shared All2all object through sendBDC. Main gathers these pairs into
 * arrays indexed by process number, then sends the full array of interaction channels back to
 * every process. Each process sends its number to every other process, prints the P-1 numbers it
 * receives and signals sendStop. Main returns after collecting P stops.
 */
using System;
using MCSharp;

[System.Serializable]
class BDChannel : System.Runtime.Serialization.ISerializable
{
    public channel Send;
    public handler Receive;

    /// <summary>
    /// Queue of threads blocked in mcsharpHandlerReceive; the same object is also the monitor that
    /// both mcsharpChannelSend and the handler lock.
    /// </summary>
    [field:System.NonSerialized()]
    private ThreadQ mcsharpQueueReceive;

    /// <summary>
    /// Bit 0x1 marks a Receive caller waiting, bit 0x2 marks at least one queued Send message; only
    /// 0x3, both set, lets scanReceiveSend wake a waiter.
    /// </summary>
    private const int mcsharp_mask_Receive=0x1;
    private const int mcsharp_mask_Send=0x2;
    private const int mcsharp_mask_ReceiveSend=0x3;

    [field:System.NonSerialized()]
    private BitMask mcsharpBitMaskReceiveSend=new BitMask();


    public BDChannel() 
    {
        mcsharp_initiate();
    }

    /// <summary>
    /// Restores fields through UnPack and does not run mcsharp_initiate.
    /// </summary>
    public BDChannel(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.UnPack(info,context,this);
    }

    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.Pack(info,context,this);
    }

    /// <summary>
    /// Registers this object in the shared CommExec.Objects table under key Count+1 while holding
    /// that table's monitor, so two objects created at once do not read the same count; e.g. with 4
    /// entries the new key is 5. The channel and handler are then built with that key and the name
    /// of the method that implements each.
    /// </summary>
    public void  mcsharp_initiate()
    { int mcsharpr_index;
    System.Threading.Monitor.Enter(CommExec.Objects);
    mcsharpr_index=CommExec.Objects.Count+1;
    CommExec.Objects.Add(mcsharpr_index,this);
    System.Threading.Monitor.Exit(CommExec.Objects);

        Send = new channel(this,mcsharpr_index,"mcsharpChannelSend");
        mcsharpQueueReceive =  new ThreadQ();
        Receive = new handler(this,mcsharpr_index,"mcsharpHandlerReceive");       
    }

    /// <summary>
    /// Wakes one waiting receiver, and only when a receiver is flagged as waiting and a message is
    /// pending.
    /// </summary>
    private void  
    scanReceiveSend()
    {
        if (mcsharpBitMaskReceiveSend.match(mcsharp_mask_ReceiveSend))
            mcsharpQueueReceive.wakeup();        
    }
    
    /// <summary>
    /// Under remoting, OneWay means the caller does not wait for this method to finish.
    /// </summary>
    [System.Runtime.Remoting.Messaging.OneWay()]
    public void 
    mcsharpChannelSend(object obj)
    {
        object mcsharp_lock;

        mcsharp_lock = mcsharpQueueReceive;
        System.Threading.Monitor.Enter(mcsharp_lock);
        try 
        {
           Send.Enqueue(new object[]{obj});
            // The bit is set and a scan run only when the queue goes from empty to non-empty;
            // later messages rely on the handler's own scan after each dequeue to wake further
            // waiters.
            if (!mcsharpBitMaskReceiveSend.match(mcsharp_mask_Send)) 
            {
                mcsharpBitMaskReceiveSend.set(mcsharp_mask_Send);
                scanReceiveSend();
            }       
        } finally {
            System.Threading.Monitor.Exit(mcsharp_lock);
        }
    }

    public object 
    mcsharpHandlerReceive()
    {
        System.Threading.Monitor.Enter(mcsharpQueueReceive);
        // If other receivers are already waiting, this caller yields first so it lines up behind
        // them; the waiting bit is cleared once the queue has no threads left.
        if (mcsharpBitMaskReceiveSend.match(mcsharp_mask_Receive))
        {
            mcsharpQueueReceive.yield(mcsharpQueueReceive);
            if (mcsharpQueueReceive.empty)
                mcsharpBitMaskReceiveSend.clear(mcsharp_mask_Receive);
        } 
        // Loops until a message is pending, flagging itself as waiting before each yield and
        // rechecking after waking, since another receiver may have taken the message first.
        while (!mcsharpBitMaskReceiveSend.match(mcsharp_mask_Send)) 
        {
            mcsharpBitMaskReceiveSend.set(mcsharp_mask_Receive);
            mcsharpQueueReceive.yield(mcsharpQueueReceive);
            if (mcsharpQueueReceive.empty)
                mcsharpBitMaskReceiveSend.clear(mcsharp_mask_Receive);
        }
        object[] result_Send=(object[])Send.Dequeue();
        object mcsharptmpResult=result_Send[0];
        // The message bit is cleared only when the last message is taken; the scan that follows
        // wakes the next waiter if both messages and waiters remain.
        if (Send.Count==0) 
            mcsharpBitMaskReceiveSend.clear(mcsharp_mask_Send);
        scanReceiveSend();
        System.Threading.Monitor.Exit(mcsharpQueueReceive);
        return mcsharptmpResult;
    }
}
[System.Serializable]
class All2all : System.Runtime.Serialization.ISerializable
{
    /// <summary>
    /// Each process sends (number, bdc, interact_bdc) here once; getBDC consumes one such message
    /// per call.
    /// </summary>
    public channel sendBDC;
    public handler getBDC;

    [field:System.NonSerialized()]
    private ThreadQ mcsharpQueuegetBDC;

    private const int mcsharp_mask_getBDC=0x1;
    private const int mcsharp_mask_sendBDC=0x2;
    private const int mcsharp_mask_getBDCsendBDC=0x3;

    [field:System.NonSerialized()]
    private BitMask mcsharpBitMaskgetBDCsendBDC=new BitMask();

    /// <summary>
    /// Stop messages carry no data; each process sends one when it has finished, so getStop calls
    /// count finished processes.
    /// </summary>
    public channel sendStop;
    public handler getStop;

    [field:System.NonSerialized()]
    private ThreadQ mcsharpQueuegetStop;

    private const int mcsharp_mask_getStop=0x1;
    private const int mcsharp_mask_sendStop=0x2;
    private const int mcsharp_mask_getStopsendStop=0x3;

    [field:System.NonSerialized()]
    private BitMask mcsharpBitMaskgetStopsendStop=new BitMask();


    public All2all() 
    {
        mcsharp_initiate();
    }

    public All2all(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.UnPack(info,context,this);
    }

    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.Pack(info,context,this);
    }

    public void  mcsharp_initiate()
    { int mcsharpr_index;
    System.Threading.Monitor.Enter(CommExec.Objects);
    mcsharpr_index=CommExec.Objects.Count+1;
    CommExec.Objects.Add(mcsharpr_index,this);
    System.Threading.Monitor.Exit(CommExec.Objects);

        sendBDC = new channel(this,mcsharpr_index,"mcsharpChannelsendBDC");
        mcsharpQueuegetBDC =  new ThreadQ();
        getBDC = new handler(this,mcsharpr_index,"mcsharpHandlergetBDC");
        sendStop = new channel(this,mcsharpr_index,"mcsharpChannelsendStop");
        mcsharpQueuegetStop =  new ThreadQ();
        getStop = new handler(this,mcsharpr_index,"mcsharpHandlergetStop");       
    }

    public static void 
    Main(String[] args)
    {
        // If Session.Init fails, the program exits without running the exchange or calling
        // FinalizeIt.
        if (!Session.Init(args))
            return;
        Main_MCSharp_Wrapper(args);
        Session.FinalizeIt();
    }

    static void Main_MCSharp_Wrapper(String[] args)
    {
    if (args.Length < 1) 
    {
      Console.WriteLine("Usage: all2all.exe <number of processes>");
      return;
    }

    int i;
    // Convert.ToInt32 throws FormatException for non-numeric text; a negative P starts no threads
    // but then makes the array allocation below throw OverflowException.
    int P = Convert.ToInt32(args[0]);

    All2all all2all = new All2all();
    DistribProcess distr = new DistribProcess();
    // All processes share the same sendBDC and sendStop channels of the one All2all object.
    for (i = 0; i < P; i++) 
    {
    distr.Start(i, all2all.sendBDC, all2all.sendStop);
    }

    BDChannel[] bdchans = new BDChannel[P];
    BDChannel[] interact_bdchans = new BDChannel[P];

    // Each Get blocks for one registration and stores it at the sender's number, so arrival order
    // does not matter; after P calls with distinct numbers 0..P-1, every slot is filled.
    for (i = 0; i < P; i++) all2all.getBDC.Get(bdchans, interact_bdchans);
    // Every process receives the same complete array of interaction channels through its own
    // private bdc.
    for (i = 0; i < P; i++) bdchans[i].Send.Send(new object[]{interact_bdchans});

    // Blocks until all P processes have sent their stop, so Main does not return while threads are
    // still printing.
    for (i = 0; i < P; i++) all2all.getStop.Get();
    }

    private void  
    scangetBDCsendBDC()
    {
        if (mcsharpBitMaskgetBDCsendBDC.match(mcsharp_mask_getBDCsendBDC))
            mcsharpQueuegetBDC.wakeup();        
    }
    
    [System.Runtime.Remoting.Messaging.OneWay()]
    public void 
    mcsharpChannelsendBDC(int i,BDChannel bdc,BDChannel interact_bdc)
    {
        object mcsharp_lock;

        mcsharp_lock = mcsharpQueuegetBDC;
        System.Threading.Monitor.Enter(mcsharp_lock);
        try 
        {
           sendBDC.Enqueue(new object[]{i,bdc,interact_bdc});
            if (!mcsharpBitMaskgetBDCsendBDC.match(mcsharp_mask_sendBDC)) 
            {
                mcsharpBitMaskgetBDCsendBDC.set(mcsharp_mask_sendBDC);
                scangetBDCsendBDC();
            }       
        } finally {
            System.Threading.Monitor.Exit(mcsharp_lock);
        }
    }

    /// <summary>
    /// Blocks like mcsharpHandlerReceive, then writes the received pair into the caller's arrays at
    /// the index the sender supplied.
    /// </summary>
    public void 
    mcsharpHandlergetBDC(BDChannel[] bdchans,BDChannel[] interact_bdchans)
    {
        System.Threading.Monitor.Enter(mcsharpQueuegetBDC);
        if (mcsharpBitMaskgetBDCsendBDC.match(mcsharp_mask_getBDC))
        {
            mcsharpQueuegetBDC.yield(mcsharpQueuegetBDC);
            if (mcsharpQueuegetBDC.empty)
                mcsharpBitMaskgetBDCsendBDC.clear(mcsharp_mask_getBDC);
        } 
        while (!mcsharpBitMaskgetBDCsendBDC.match(mcsharp_mask_sendBDC)) 
        {
            mcsharpBitMaskgetBDCsendBDC.set(mcsharp_mask_getBDC);
            mcsharpQueuegetBDC.yield(mcsharpQueuegetBDC);
            if (mcsharpQueuegetBDC.empty)
                mcsharpBitMaskgetBDCsendBDC.clear(mcsharp_mask_getBDC);
        }
        object[] result_sendBDC=(object[])sendBDC.Dequeue();
        int mcsharptmpResult=(int)result_sendBDC[0];
        BDChannel tmpbdc=(BDChannel)result_sendBDC[1];
        BDChannel tmpinteract_bdc=(BDChannel)result_sendBDC[2];
        if (sendBDC.Count==0) 
            mcsharpBitMaskgetBDCsendBDC.clear(mcsharp_mask_sendBDC);
        scangetBDCsendBDC();
        System.Threading.Monitor.Exit(mcsharpQueuegetBDC);
        // The array writes happen after the monitor is released; each index is written by exactly
        // one call when sender numbers are distinct.
        bdchans[mcsharptmpResult]=tmpbdc;
        interact_bdchans[mcsharptmpResult]=tmpinteract_bdc;
    }
    private void  
    scangetStopsendStop()
    {
        if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
            mcsharpQueuegetStop.wakeup();        
    }
    
    [System.Runtime.Remoting.Messaging.OneWay()]
    public void 
    mcsharpChannelsendStop()
    {
        object mcsharp_lock;

        mcsharp_lock = mcsharpQueuegetStop;
        System.Threading.Monitor.Enter(mcsharp_lock);
        try 
        {
           sendStop.Enqueue(new object[]{});
            if (!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop)) 
            {
                mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
                scangetStopsendStop();
            }       
        } finally {
            System.Threading.Monitor.Exit(mcsharp_lock);
        }
    }

    public void 
    mcsharpHandlergetStop()
    {
        System.Threading.Monitor.Enter(mcsharpQueuegetStop);
        if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop))
        {
            mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
            if (mcsharpQueuegetStop.empty)
                mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
        } 
        while (!mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop)) 
        {
            mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
            mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
            if (mcsharpQueuegetStop.empty)
                mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
        }
        // Only the arrival of a stop matters here, not its empty contents.
        object[] result_sendStop=(object[])sendStop.Dequeue();
        if (sendStop.Count==0) 
            mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
        scangetStopsendStop();
        System.Threading.Monitor.Exit(mcsharpQueuegetStop);
    }
}
[System.Serializable]
class DistribProcess : System.Runtime.Serialization.ISerializable
{

    public DistribProcess() 
    {
        mcsharp_initiate();
    }

    public DistribProcess(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.UnPack(info,context,this);
    }

    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)  
    {
        MCSharp.Serialization.Pack(info,context,this);
    }

    /// <summary>
    /// Registers the object like the other classes do, but builds no channels or handlers.
    /// </summary>
    public void  mcsharp_initiate()
    { int mcsharpr_index;
    System.Threading.Monitor.Enter(CommExec.Objects);
    mcsharpr_index=CommExec.Objects.Count+1;
    CommExec.Objects.Add(mcsharpr_index,this);
    System.Threading.Monitor.Exit(CommExec.Objects);
       
    }

    

    void mcsharpStartBody(int myNumber, channel sendBDC, channel sendStop)
    {
    int i;
    // bdc receives the array of all interaction channels from Main; interact_bdc receives the
    // other processes' numbers.
    BDChannel bdc = new BDChannel(),interact_bdc = new BDChannel();
    sendBDC.Send(new object[]{myNumber, bdc, interact_bdc});
    // Blocks until Main has collected every registration and sent the array back.
    BDChannel[] bdchans = (BDChannel[])bdc.Receive.Get();
    // Sends this process's number to every other process; e.g. with P=3, process 1 sends 1 to the
    // channels at indexes 0 and 2.
    for (i = 0; i < bdchans.Length; i++)
      if (i != myNumber) 
      {
    bdchans[i].Send.Send(new object[]{myNumber});
      }

    // Reads exactly P-1 numbers, one from each peer, and prints them in arrival order, e.g. "1 <-
    // 2" then "1 <- 0".
    for (i = 0; i < bdchans.Length - 1; i++)
      Console.WriteLine(myNumber + " <- " + interact_bdc.Receive.Get());

      // Sent only after all peer numbers have arrived, which lets Main's getStop loop know this
      // process is done.
      sendStop.Send();
    
    }

    /// <summary>
    /// Starts the body on a new thread and returns immediately; the caller does not wait for it.
    /// </summary>
    public void Start(int myNumber, channel sendBDC, channel sendStop)
    {
    System.Threading.ThreadStart thrstrt = new System.Threading.ThreadStart(new McsharpPrivateClassStart(this,myNumber,sendBDC,sendStop).run);
    (new System.Threading.Thread(thrstrt)).Start();
    }
    /// <summary>
    /// Holds the Start arguments so the parameterless ThreadStart delegate can pass them to
    /// mcsharpStartBody.
    /// </summary>
    private class McsharpPrivateClassStart

    {
        private DistribProcess parent;

        private int myNumber;

        private channel sendBDC;

        private channel sendStop;


        public McsharpPrivateClassStart(DistribProcess parent, int myNumber, channel sendBDC, channel sendStop)
        { 
              this.parent=parent;
              this.myNumber=myNumber;
              this.sendBDC=sendBDC;
              this.sendStop=sendStop;

        }

        public void run()
        {
        // Sets the thread's affinity before the body runs.
        ThreadManager.SetThreadAffinityMask();
        parent.mcsharpStartBody(myNumber,sendBDC,sendStop);
        }
    }
}
