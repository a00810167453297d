/*
 * Registers itself in the shared CommExec.Objects table under a numeric id. Through produce, it
 * starts a thread that sends ten random doubles on a given channel. Unlike Consumer.consume,
 * produce sends no completion signal, so the caller learns of progress only through the receiver.
 */
using System;
using System.Threading;
using MCSharp;
[Serializable]
class Producer : System.Runtime.Serialization.ISerializable
{
    public Producer()
    {
        this.mcsharp_initiate();
    }
    public Producer(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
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

        // The id is the count plus one, taken under the lock so concurrent constructors get
        // distinct ids.
        var i = MCSharp.CommExec.Objects.Count+1;
        MCSharp.CommExec.Objects.Add(i, this); 
        System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);

    }
    private void mcsharpproduceBody(channel toConsumer)
    {
        // Each call gets its own Random instance.
        Random r = new Random();
        for(int i=0; i<10; i++) 
        {
            toConsumer.Send(r.NextDouble());
        }
    }


    /// <summary>
    /// Carries the producer and the target channel into the new thread's run method.
    /// </summary>
    private class McsharpPrivateClassproduce
    {
        private Producer parent;
        private channel toConsumer;
        public McsharpPrivateClassproduce(Producer parent, channel toConsumer)
        {
            this.parent = parent;
            this.toConsumer = toConsumer;
        }
        public void run()
        {
            MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharpproduceBody(toConsumer);
        }
}
    /// <summary>
    /// This returns as soon as the thread starts.
    /// </summary>
    public void produce(channel toConsumer)
    {
        var ths = new McsharpPrivateClassproduce(this, toConsumer);
        var t = new ThreadStart(ths.run);
        var th = new Thread(t);
        th.Start();}


}
