/*
 * Collects values sent on the data channel one at a time through the GetData handler, and runs a
 * loop on its own thread that reads and prints them. mcsharpChanneldata queues each value under
 * the monitor of mcsharpQueueGetData and sets the data bit in a shared bit mask.
 * mcsharpHandlerGetData holds the same monitor, parks on the ThreadQ while no value is pending,
 * then dequeues one value and updates the mask. scanGetDatadata wakes a parked reader when both
 * bits are set. consume starts a thread that reads ten values and then sends on isDone.
 */
using System;
using System.Threading;
using MCSharp;
[Serializable]
class Consumer : System.Runtime.Serialization.ISerializable
{
    public channel data;
    public handler GetData;
    [NonSerialized]
    ThreadQ mcsharpQueueGetData; 
    private const int mcsharp_mask_GetData = 1;
    private const int mcsharp_mask_data = 2;
    /// <summary>
    /// The value 3 is bits 1 and 2 together, so scanGetDatadata checks for a waiting reader and
    /// pending data at once.
    /// </summary>
    private const int mcsharp_mask_GetDatadata = 3;
    [NonSerialized]
    BitMask mcsharpBitMaskGetDatadata = new BitMask();
    public Consumer()
    {
        this.mcsharp_initiate();
    }
    public Consumer(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.UnPack(info, context, this);
    }
    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.Pack(info, context, this);
    }
    public void mcsharp_initiate()
    {

        System.Threading.Monitor.Enter(MCSharp.CommExec.Objects);

        // The count is read and the entry added under one lock, so two constructors can't take the
        // same id; with two objects registered, this one gets 3.
        var i = MCSharp.CommExec.Objects.Count+1;
        MCSharp.CommExec.Objects.Add(i, this); 
        System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);
        // The channel and the handler both receive this object and its registry id.
        data = new channel(this,i,"mcsharpChanneldata");
        mcsharpQueueGetData  = new MCSharp.ThreadQ();
        GetData = new handler(this,i,"mcsharpHandlerGetData");
    }
    void scanGetDatadata()
    {
        if(mcsharpBitMaskGetDatadata.match(mcsharp_mask_GetDatadata))
        {
            mcsharpQueueGetData.wakeup();
        }
    }
    [System.Runtime.Remoting.Messaging.OneWay]
    public void mcsharpChanneldata(double x)
    {
        // This is the monitor mcsharpHandlerGetData holds, so enqueueing and mask updates never
        // interleave with a reader.
        object obj = mcsharpQueueGetData;
        lock(obj)
        {
            data.Enqueue(new object[]{x});
            // Only the step from no pending data to pending data sets the bit and looks for a
            // waiting reader; later values just join the queue.
            if(!mcsharpBitMaskGetDatadata.match(mcsharp_mask_data))
            {
                mcsharpBitMaskGetDatadata.set(mcsharp_mask_data);
                scanGetDatadata();
            }
        }
    }
    public double mcsharpHandlerGetData()
    {
        System.Threading.Monitor.Enter(mcsharpQueueGetData);
        // A caller arriving while readers are marked waiting yields on the queue first, before
        // looking for data.
        bool waiting = mcsharpBitMaskGetDatadata.match(mcsharp_mask_GetData);
        while(true)
        {
            if(waiting)
                {
                    mcsharpQueueGetData.yield(mcsharpQueueGetData);
                    // If no other reader is parked, the waiting bit is cleared.
                    if (mcsharpQueueGetData.empty)
                    {
                        mcsharpBitMaskGetDatadata.clear(mcsharp_mask_GetData);
                    }
                }
            if(mcsharpBitMaskGetDatadata.match(mcsharp_mask_data))
                {
                    object[] result = (object[])(data.Dequeue());
                    double returnValue = (double)(result[0]);
                    // The data bit stays set until the queue drains, so the next send scans again.
                    if(data.Count == 0)
                    {
                        mcsharpBitMaskGetDatadata.clear(mcsharp_mask_data);
                    }
                    // This wakes another parked reader if values remain.
                    scanGetDatadata();
                    System.Threading.Monitor.Exit(mcsharpQueueGetData);
                    return returnValue;
                }
            // With no data, this marks a reader as waiting and loops back to yield.
            mcsharpBitMaskGetDatadata.set(mcsharp_mask_GetData);
            waiting = true;
        }
    }
    private void mcsharpconsumeBody(channel isDone)
    {
        for(int i=0; i<10; i++) 
        {
            Console.WriteLine(i + "  "  + GetData.Get());
        }
        isDone.Send();
    }


    private class McsharpPrivateClassconsume
    {
        private Consumer parent;
        private channel isDone;
        public McsharpPrivateClassconsume(Consumer parent, channel isDone)
        {
            this.parent = parent;
            this.isDone = isDone;
        }
        public void run()
        {
            MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharpconsumeBody(isDone);
        }
}
    /// <summary>
    /// This returns at once, and completion is reported on isDone.
    /// </summary>
    public void consume(channel isDone)
    {
        var ths = new McsharpPrivateClassconsume(this, isDone);
        var t = new ThreadStart(ths.run);
        var th = new Thread(t);
        th.Start();}


}
