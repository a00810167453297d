/*
 * Runs a program that, once Session.Init accepts the arguments, creates a Program, starts a worker
 * thread through StartAsync and sends a string into a MessageBridge's Messages, while the worker
 * reads a value from the bridge's Responder and prints it. The parameterless constructor registers
 * each new Program in the shared CommExec.Objects table.
 */
using MCSharp;
using System;
using System.Threading;
using System.Runtime.Serialization;

[Serializable]
class Program : ISerializable
{
    public Program()
    {
        mcsharp_initiate();
    }
    public Program(SerializationInfo info, StreamingContext context)
    {
        Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        Serialization.Pack(info, context, this);
    }
    
    
    public void mcsharp_initiate()
    {
        // The lock makes reading Count and adding the entry one step against other threads; with 2
        // entries the new id is 3.
        System.Threading.Monitor.Enter(MCSharp.CommExec.Objects);
        int mcsharpId = MCSharp.CommExec.Objects.Count +1;
        MCSharp.CommExec.Objects.Add(mcsharpId, this);
        System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);
    }


  public static void Main(string[] args)
  {
    // When Init fails, neither the wrapper nor FinalizeIt runs.
    if(!Session.Init(args))return;
    Main_MCSharp_Wrapper(args);
    Session.FinalizeIt();
  }
  
  static private void Main_MCSharp_Wrapper
  (
     string[] args
  )
  {
    Program p = new Program();
    MessageBridge b = new MessageBridge();
    p.StartAsync(b);
    b.Messages.Send( new object[]{ "Hello from root ! " } );
    // Waits for a key press before returning to Main, which then calls FinalizeIt.
    Console.ReadKey();
  }

  private void mcsharpStartAsyncBody
  (MessageBridge b)
  {//[async]
    string message = (string)b.Responder.Get() ;
    Console.WriteLine("Async method received the message  '" + message+"' through the handler");
  }

  public void StartAsync(MessageBridge b)
  {//[async]
    // ThreadStart takes no arguments, so this helper object carries the Program and bridge into
    // the new thread.
    ThreadStart mcsharpThreadStart = new ThreadStart(new McsharpPrivateClassStartAsync(this, b).run);
    Thread mcsharpThread = new Thread(mcsharpThreadStart);
    mcsharpThread.Start();
  }

  private class McsharpPrivateClassStartAsync
  {
    private Program parent;
    private MessageBridge b;
    public McsharpPrivateClassStartAsync(Program parent, MessageBridge b)
    {
        this.parent = parent;
        this.b = b;
    }

    public void run()
    {
      ThreadManager.SetThreadAffinityMask();
      // The body runs on the new thread only after the affinity call returns.
      parent.mcsharpStartAsyncBody( b );
    }
  }
}
