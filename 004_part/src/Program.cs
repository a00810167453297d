/*
 * Registers each new Program in a shared object table, delegates serialization to MCSharp helpers,
 * and runs a short session from Main. Main initializes the session, creates a Program and a
 * ChannelListener, and starts a background thread that sends one greeting into the listener's
 * inbox. It then waits for a key press before finalizing the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

[System.Serializable]
class Program : System.Runtime.Serialization.ISerializable {

    public Program()
    {
        this.mcsharp_initiate();
    }
    #region Serializable
    public Program(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.UnPack(info, context, this);
    }

    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        MCSharp.Serialization.Pack(info, context, this);
    }

    #endregion
    public void mcsharp_initiate()
    {
        System.Threading.Monitor.Enter(MCSharp.CommExec.Objects);
        // The key is the table size plus one under the lock, so with two objects registered this
        // Program gets key 3.
        int mcsharp_number_variable2 = MCSharp.CommExec.Objects.Count + 1;
        MCSharp.CommExec.Objects.Add(mcsharp_number_variable2, this);
        System.Threading.Monitor.Exit(MCSharp.CommExec.Objects);
    }


    public static void Main(string[] args)
    {
        // When initialization fails, neither the wrapper nor FinalizeIt runs.
        if (!MCSharp.Session.Init(args))
        {
            return;
        }
        Main_MCSharp_Wrapper(args);
        MCSharp.Session.FinalizeIt();


    }

    private static void Main_MCSharp_Wrapper(string[] args)
    {
        
        Program MCSharp_Program_variable1;
        MCSharp_Program_variable1 = new Program();

        ChannelListener MCSharp_ChannelListener_variable2;
        MCSharp_ChannelListener_variable2 = new ChannelListener();
        MCSharp_Program_variable1.StartGreetingThread(MCSharp_ChannelListener_variable2);
        // Keeps the main thread here until a key is pressed, after which Main calls FinalizeIt.
        Console.ReadKey();
    }
    private void mcsharpStartGreetingThreadBody(ChannelListener b)
    {
        System.Collections.Generic.List<object> MCSharp_SendList_variable1 = new System.Collections.Generic.List<object>();
        // The greeting travels as a one-element object array.
        MCSharp_SendList_variable1.Add("Hello !");
        b.Inbox.Send(MCSharp_SendList_variable1.ToArray());
        
    }
    public void StartGreetingThread(ChannelListener b)
    {
        #region StartGreetingThread_MCSharp wrapper
        McsharpPrivateClassStartGreetingThread mcsharpMethodObject = new McsharpPrivateClassStartGreetingThread(this, b);
        ThreadStart mcsharpThreadStart = new ThreadStart(mcsharpMethodObject.run);
        Thread mcsharpThread = new Thread(mcsharpThreadStart);
        // Start returns at once, so the caller does not wait for the greeting to be sent.
        mcsharpThread.Start();
    }
    /// <summary>
    /// Holds the Program and listener so that the argument-free ThreadStart delegate can reach
    /// them.
    /// </summary>
    class McsharpPrivateClassStartGreetingThread
    {
        Program parent;

        ChannelListener b;
        public McsharpPrivateClassStartGreetingThread(Program parent, ChannelListener b)
        {
            this.parent = parent;

            this.b = b;
        }
        public void run()
        {
            // Sets the affinity on the new thread before the greeting body runs.
            MCSharp.ThreadManager.SetThreadAffinityMask();
            parent.mcsharpStartGreetingThreadBody(b);
        }

    }; 
    #endregion
}
