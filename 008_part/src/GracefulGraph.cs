using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Threading;
using MCSharp;

[Serializable]
public partial class GracefulGraph : ISerializable
{
    /// <summary>
    /// Difference between e and the next edge label below which the search spawns threads; above it
    /// the branch is finished by local_Search on the current thread.
    /// </summary>
    public static int THRESHOLD = 3;
    /// <summary>
    /// Cleared by Main once a result is taken; every search thread spins on it after sending its
    /// result, so no thread reaches the stop handshake before that.
    /// </summary>
    public static bool contin = true;

    /// <summary>
    /// Each message carries a vertex labeling, where element 0 equal to -1 means the branch found
    /// nothing.
    /// </summary>
    public channel sendResult; //To resume searches

    /// <summary>
    /// Consumers block here until a sendResult message is queued; the bit mask below records which
    /// side is waiting.
    /// </summary>
    public handler getResult;
    [NonSerialized] private ThreadQ mcsharpQueuegetResult;
    [NonSerialized]
    private BitMask mcsharpBitMaskgetResultsendResult = new BitMask(); //bit0:: getResult, bit1:: sendResult

    /// <summary>
    /// The two join sides share one mask: bit 1 means a getResult caller is waiting and bit 2 means
    /// a sendResult message is queued, so 3 means both.
    /// </summary>
    private const int mcsharp_mask_getResult = 1;
    private const int mcsharp_mask_sendResult = 2;
    private const int mcsharp_mask_getResultsendResult = 3;

    /// <summary>
    /// Carries no data; each search thread sends one stop message after all of its own children
    /// have sent theirs.
    /// </summary>
    public channel sendStop;
    public handler getStop;
    [NonSerialized] private ThreadQ mcsharpQueuegetStop;
    [NonSerialized]
    private BitMask mcsharpBitMaskgetStopsendStop = new BitMask(); //bit0:: getStop, bit1:: sendStop

    private const int mcsharp_mask_getStop = 1;
    private const int mcsharp_mask_sendStop = 2;
    private const int mcsharp_mask_getStopsendStop = 3;

    public GracefulGraph()
    {
        mcsharp_initiate();
    }

    public GracefulGraph(SerializationInfo info, StreamingContext context)
    {
        MCSharp.Serialization.UnPack(info, context, this);
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        MCSharp.Serialization.Pack(info, context, this);
    }

    /// <summary>
    /// The id is the count plus one, so with objects only ever added the ids run 1, 2, 3 and never
    /// repeat.
    /// </summary>
    public void mcsharp_initiate()
    {
        int objectId;
        lock (CommExec.Objects)
        {
            objectId = CommExec.Objects.Count + 1;
            CommExec.Objects.Add(objectId, this);
        }
        this.sendResult = new channel(this, objectId, "mcsharpChannelsendResult");
        this.mcsharpQueuegetResult = new ThreadQ();
        this.getResult = new handler(this, objectId, "mcsharpHandlergetResult");
        this.sendStop = new channel(this, objectId, "mcsharpChannelsendStop");
        this.mcsharpQueuegetStop = new ThreadQ();
        this.getStop = new handler(this, objectId, "mcsharpHandlergetStop");
    }

    /// <summary>
    /// Queues the message under the queue lock and, on the first pending message, wakes a waiting
    /// getResult caller if there is one.
    /// </summary>
    [OneWay]
    public void mcsharpChannelsendResult(int[] VL)
    {
        object mcsharpLocker = (this.mcsharpQueuegetResult);
        lock (mcsharpLocker)
        {
            this.sendResult.Enqueue(new object[]{VL});
            if (!this.mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult))
            {
                this.mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_sendResult);
                this.scangetResultsendResult();
            }
        }
    }


    /// <summary>
    /// Waits on the queue until a message is pending, takes the oldest, clears bit 2 when none
    /// remain and wakes the next waiter if more are left.
    /// </summary>
    public int[] mcsharpHandlergetResult()
    {
        Monitor.Enter(this.mcsharpQueuegetResult);
        // When other callers already wait, yield first so they are served in order before this
        // caller.
        if (this.mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResult))
        {
            this.mcsharpQueuegetResult.yield(this.mcsharpQueuegetResult);
            if (this.mcsharpQueuegetResult.empty)
            {
                this.mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_getResult);
            }
        }
        while (!this.mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_sendResult))
        {
            this.mcsharpBitMaskgetResultsendResult.set(mcsharp_mask_getResult);
            this.mcsharpQueuegetResult.yield(this.mcsharpQueuegetResult);
            if (this.mcsharpQueuegetResult.empty)
            {
                this.mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_getResult);
            }
        }
        object[] mcsharpReply = (object[]) this.sendResult.Dequeue();
        int[] VL = (int[])mcsharpReply[0];
        if (sendResult.Count == 0)
        {
            this.mcsharpBitMaskgetResultsendResult.clear(mcsharp_mask_sendResult);
        }
        this.scangetResultsendResult();
        Monitor.Exit(this.mcsharpQueuegetResult);
        return VL;
    }


    private void scangetResultsendResult()
    {
        if (this.mcsharpBitMaskgetResultsendResult.match(mcsharp_mask_getResultsendResult))
        {
            this.mcsharpQueuegetResult.wakeup();
        }
    }


    [OneWay]
    public void mcsharpChannelsendStop()
    {
        object mcsharpLocker = (this.mcsharpQueuegetStop);
        lock (mcsharpLocker)
        {
            this.sendStop.Enqueue(new object[] { });
            if (!this.mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
            {
                this.mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
                this.scangetStopsendStop();
            }
        }
    }


    /// <summary>
    /// Same join as getResult, but the message carries nothing, so only one message is consumed.
    /// </summary>
    public void mcsharpHandlergetStop()
    {
        Monitor.Enter(this.mcsharpQueuegetStop);
        if (this.mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop))
        {
            this.mcsharpQueuegetStop.yield(this.mcsharpQueuegetStop);
            if (this.mcsharpQueuegetStop.empty)
            {
                this.mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
            }
        }
        while (!this.mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
        {
            this.mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
            this.mcsharpQueuegetStop.yield(this.mcsharpQueuegetStop);
            if (this.mcsharpQueuegetStop.empty)
            {
                this.mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
            }
        }
        this.sendStop.Dequeue();
        if (sendStop.Count == 0)
        {
            this.mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
        }
        this.scangetStopsendStop();
        Monitor.Exit(this.mcsharpQueuegetStop);
    }


    private void scangetStopsendStop()
    {
        if (this.mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
        {
            this.mcsharpQueuegetStop.wakeup();
        }
    }


    /*
    * To search for the next vertex to label in level l.
    * current_label = l.
    * index_v = I, the index of the last labeled vertex.
    */
    private void mcsharpSearchBody(int current_label,
                                      int index_v,
                                      int[] VL,
                                      int[] EL,
                                      int[] elabels,
                                      int[,] G,
                                      int[,] V_matrix,
                                      int n, int e,
                                      channel toSendResult, channel toSendStop)
    {
        // Searches one branch: labels an edge at vertex index_v, checks the edges this closes, and
        // either spawns a thread per labeled vertex or finishes the branch on this thread.
        int i, j, k, d, w, label, adj, index_adj, index;
        bool finished;
        int counter = 0;//To count the number of tasks to wait for
        int task;


        int[] currentVL = null;

        // Work on copies so that sibling threads sharing the caller's arrays are not disturbed.
        int[] currentVL_1 = new int[n]; //the current state of the labeling to be extended
        VL.CopyTo(currentVL_1, 0);
        int[] currentEL_1 = new int[e]; //the current state of the labeling to be extended
        EL.CopyTo(currentEL_1, 0);
        int[] current_elabels_1 = new int[e + 1]; //the current state of labels for the edges to be extended
        elabels.CopyTo(current_elabels_1, 0);

        //current_label=l denotes that the next label to be assigned is for the vertex index_v and l=current_label
        //Hence, first move back to the first unlabeled value in current_elabels_1
        while (current_elabels_1[current_label] != -1)
        {
            current_label--;
        }


        bool exit = false;
        // Label 0 means every edge label from e down to 1 is placed, so the labeling is complete.
        if (current_label == 0)
        {
            exit = true;
        }
        else
        {
            i = index_v; //last labeled vertex
            j = 0;
            while (!exit && j < G[i, 0])
            {
                if (currentEL_1[G[i, j + 1]] != 0) //G[i,j+1]-1=index of the edge
                {
                    j++;
                } //we already assigned a label to the edge
                else
                {
                    //*Select the next adjacent vertex from the vertex xi*
                    adj = G[i, j + 1]; //the index of the current adjacent edge
                    index_adj = V_matrix[i, j + 1]; //index of the current adjacent vertex
                    //* calculate the label for the current edge
                    d = VL[i] - current_label;
                    // The new vertex takes the label current_label away from VL[i], below it when
                    // possible; for VL[i] = 2 and current_label = 5 that is 7.
                    if (d < 0) //negative edge label
                    {
                        d = VL[i] + current_label;
                    }
                    //*if the abs. label was used before (not distinct) move to next adj *
                    finished = false;
                    k = 0;
                    // Vertex labels must be distinct, so d is rejected if any vertex already
                    // carries it.
                    while (!finished && k < n)
                    {
                        if (currentVL_1[k] == d)
                        {
                            finished = true;
                        }
                        else
                        {
                            k++;
                        }
                    }
                    if (finished) //the label for the edge (i,index_adj) was used before, move to next adj
                    {
                        j++;
                    }
                    else
                    {
                        //*assign the edge label to the edge (i,index_adj)*
                        currentEL_1[adj] = current_label; //to avoid considering it later
                        current_elabels_1[current_label] = adj;

                        //*calculate the label to the adjacent vertex xindex_adj*
                        currentVL_1[index_adj] = d;

                        //*Forward check to use the parity condition-necessary condition-*

                        //For every label neighbor of x_index_adj
                        finished = false;
                        k = 0;
                        while (!finished && k < G[index_adj, 0])
                        {
                            label = V_matrix[index_adj, k + 1];
                            // Each edge from the new vertex to an already labeled vertex now has a
                            // fixed label; a repeat among edge labels ends this branch.
                            if (currentVL_1[label] != -1 && currentEL_1[G[index_adj, k + 1]] == 0)
                            {
                                //calculate its edge label
                                w = d - currentVL_1[label];
                                if (w < 0)
                                {
                                    w = -w;
                                }

                                //Check it the edge label was used before
                                if (current_elabels_1[w] != -1)
                                {
                                    finished = true;
                                }
                                else
                                {
                                    //assign w to the edge label of edge (index_adj,label)
                                    currentEL_1[G[index_adj, k + 1]] = w;
                                    //current_labels is used to unassign the edge labels if required
                                    current_elabels_1[w] = G[index_adj, k + 1];
                                    k++;
                                }
                            }
                            else
                            {
                                k++;
                            }
                        }

                        if (finished) //dead branch: unassign all labels and move to next adj
                        {
                            // Only the first k neighbors were tested, so only the edges they
                            // labeled are undone.
                            for (index = 0; index < k; index++)
                            {
                                current_elabels_1[currentEL_1[G[index_adj, index + 1]]] = -1;
                                currentEL_1[G[index_adj, index + 1]] = 0;
                            }
                            currentEL_1[adj] = 0;
                            current_elabels_1[current_label] = -1;
                            currentVL_1[index_adj] = -1;
                            j++;
                        }
                        else
                        {
                            // Near the top labels each labeled vertex gets its own thread; k is
                            // reused as the loop index here.
                            if ((e - current_label) < THRESHOLD)// Call Search //block
                            {
                                task = 0;
                                for (k = 0; k < n; k++)
                                {
                                    if (currentVL_1[k] != -1) // label of the kth vertex...does it label
                                    {
                                        task++;           //to count the number of search calls
                                       
                                        GracefulGraph gracefulGraph=new GracefulGraph();
                                        gracefulGraph.Search(current_label - 1, k, currentVL_1, currentEL_1, current_elabels_1, G,
                                            V_matrix, n, e, this.sendResult, this.sendStop);
                                        //We decrease the current label because we already assign a label to 
                                        //the edge = current_label
                                    }
                                }

                                // Each spawned child later sends one stop message, and this count
                                // fixes how many stop messages to wait for.
                                counter += task;

                                exit = false;
                                k = 0;
                                // Reads results until one is a full labeling; the rest are left in
                                // the queue for other readers.
                                while (!exit && k < task)
                                {
                                    // All threads send their results to this object's channel, so
                                    // a message may come from any child, not only this branch.
                                    currentVL = (int[]) this.getResult.Get(new object[] { });
                                    if (currentVL[0] == -1)
                                    {
                                        k++;
                                    } //keep waiting for a result label assignmet
                                    else
                                    {
                                        exit = true;
                                    } //we got a label assignment
                                } //end_while
                                //*we could not found a complet labeling*

                                if (!exit) //no other choice for values on column index_ranks, move to next adj
                                {
                                    // Every child failed: restore the state, as below for
                                    // local_Search, before the next adjacent vertex is tried.
                                    for (index = 0; index < G[index_adj, 0]; index++)
                                    {
                                        current_elabels_1[currentEL_1[G[index_adj, index + 1]]] = -1;
                                        currentEL_1[G[index_adj, index + 1]] = 0;
                                    } //end_for_index //unassigned
                                    currentVL_1[index_adj] = -1;
                                    j++;
                                } //end_if  //restored
                                else
                                {
                                    // A found labeling is copied over the local state so it is
                                    // what gets sent upward.
                                    currentVL.CopyTo(currentVL_1, 0);
                                } //end_else //restored
                            }
                            else //call dfs not a thread.
                            {
                                exit = false;
                                exit = local_Search(current_label - 1, currentVL_1, currentEL_1, current_elabels_1, G, V_matrix,
                                    n, e);
                                if (!exit) //dead branch; unassign all labels and move to next adj
                                {
                                    // Clears every edge at index_adj; local_Search on failure has
                                    // undone its own labels, so only those set here remain.
                                    for (index = 0; index < G[index_adj, 0]; index++)
                                    {
                                        current_elabels_1[currentEL_1[G[index_adj, index + 1]]] = -1;
                                        currentEL_1[G[index_adj, index + 1]] = 0;
                                    } //end_for_index //unassigned
                                    currentVL_1[index_adj] = -1;
                                    j++;
                                } //end_if
                            } //end_else
                        } //end_else #if currentVL_1[index_adj]!=-1
                    } //end_else #if currentVL_1[d]==-1
                } //end_else #if currentEL_1[adj] != -1
            } //end_loop_j
        } //*end_if #if j > G[I,0]*/
        // Marks the result as failed for the receiver.
        if (!exit)
        {
            currentVL_1[0] = -1;
        }

        //send result to the main loop and wait for that loop to return back this recursive method.
        toSendResult.Send(new object[] { currentVL_1 });

        // Holds the thread until Main has its result, so children are not told to stop while
        // results are still being read.
        while (contin)
        {
            Thread.Sleep(10);
        }
        // Waits for a stop from each spawned child so this thread stops only after its whole
        // subtree.
        for (k = 0; k < counter; k++)
            this.getStop.Get(new object[] { });

        toSendStop.Send(new object[] { });

    }



    // THis should be a thread for recursive Search method...
    public void Search(int current_label, int index_v, int[] VL, int[] EL, int[] elabels, int[,] G, int[,] V_matrix, int n,
                          int e, channel toSendResult, channel toSendStop)
    {
        McsharpPrivateClassSearch mcsharpStartInfo;
        ThreadStart           mcsharpThreadrun;

        // The arrays are passed as they are; mcsharpSearchBody copies them when the thread begins.
        mcsharpStartInfo 
            = new McsharpPrivateClassSearch(this, current_label,
                                           index_v, VL,
                                           EL, elabels, G, V_matrix,
                                           n, e, toSendResult, toSendStop);
        mcsharpThreadrun =
            new ThreadStart(mcsharpStartInfo.run);
        (new Thread(mcsharpThreadrun)).Start();
    }


    private class McsharpPrivateClassSearch
    {
        public McsharpPrivateClassSearch(GracefulGraph  parent,int                    current_label,
               int                    index_v,
               int[]                  VL,
               int[]                  EL,
               int[]                  elabels,
               int[,]                 G,
               int[,]                 V_matrix,
               int                    n,
               int                    e,
               channel                toSendResult,
               channel                toSendStop)
        {
            this.parent=parent;
        this.current_label   = current_label  ;
        this.index_v         = index_v        ;
        this.VL              = VL             ;
        this.EL              = EL             ;
        this.elabels         = elabels        ;
        this.G               = G              ;
        this.V_matrix        = V_matrix       ;
        this.n               = n              ;
        this.e               = e              ;
        this.toSendResult    = toSendResult   ;
        this.toSendStop      = toSendStop     ;
        }
        GracefulGraph  parent;
        int                    current_label;
        int                    index_v;
        int[]                  VL;
        int[]                  EL;
        int[]                  elabels;
        int[,]                 G;
        int[,]                 V_matrix;
        int                    n;
        int                    e;
        channel                toSendResult;
        channel                toSendStop;
        public void run()
        {
ThreadManager.SetThreadAffinityMask();
parent.mcsharpSearchBody(current_label, index_v, VL, EL, elabels, G, V_matrix, n, e, toSendResult, toSendStop);
        }
    }

   /// <summary>
   /// Finishes a branch on the calling thread, changing VL, EL and elabels in place; on failure
   /// every label it set is undone, on success they are kept.
   /// </summary>
   public static bool local_Search(int current_label, int[] VL, int[] EL, int[] elabels, int[,] G, int[,] V_matrix, int n,
                                    int e)
    {
        int i, j, k, d, w, adj, label, index_adj, index;
        bool finished, assigned = false;

        //current_label=l denotes that the next label to be assigned is for the vertex index_v and l=current_label
        //Hence, first move back to the first unlabeled value in current_elabels_1
        while (elabels[current_label] != -1)
        {

            current_label--;
        }


        if (current_label == 0)
        {
            return true;
        }

        i = 0;
        // Unlike the threaded search, any labeled vertex can hold the next edge label, so all are
        // tried in index order.
        while (i < n && VL[i] == -1) //find the first labeled vertex
        {
            i++;
        } //end_loop

        while (!assigned && i < n) //try to label every labeled vertex x_i
        {
            j = 0;
            while (!assigned && j < G[i, 0])
            {
                if (EL[G[i, j + 1]] != 0) //G[i,j+1]-1=index of the edge
                {
                    j++;
                } //we already assigned a label to the edge
                else
                {
                    //*Select the next adjacent vertex from the vertex xi*
                    adj = G[i, j + 1]; //the index of the current adjacent edge
                    index_adj = V_matrix[i, j + 1]; //index of the current adjacent vertex
                    //*calculate the label for the current edge
                    d = VL[i] - current_label;
                    if (d < 0) //negative edge label
                    {
                        d = VL[i] + current_label;
                    }

                    //*if the abs. label was used before (not distinct) move to next adj *
                    finished = false;
                    k = 0;
                    while (!finished && k < n)
                    {
                        if (VL[k] == d)
                        {
                            finished = true;
                        }
                        else
                        {
                            k++;
                        }
                    }
                    if (finished) //the label for the edge (i,index_adj) was used before, move to next adj
                    {
                        j++;
                    }
                    else
                    {
                        //*assign the edge label to the edge (i,index_adj)*
                        EL[adj] = current_label; //to avoid considering it later
                        elabels[current_label] = adj;

                        //*calculate the label to the adjacent vertex xindex_adj*
                        VL[index_adj] = d;

                        //*Forward check to use the parity condition-necessary condition-*

                        //For every label neighbor of x_index_adj
                        finished = false;
                        k = 0;
                        while (!finished && k < G[index_adj, 0])
                        {
                            label = V_matrix[index_adj, k + 1];
                            if (VL[label] != -1 && EL[G[index_adj, k + 1]] == 0)
                            {
                                //calculate its edge label
                                w = d - VL[label]; //with another kind of labeling w should be checked in a different way
                                if (w < 0)
                                {
                                    w = -w;
                                }

                                //Check it the edge label was used before
                                if (elabels[w] != -1)
                                {
                                    finished = true;
                                }
                                else
                                {
                                    //assign w to the edge label of edge (index_adj,label)
                                    EL[G[index_adj, k + 1]] = w;
                                    elabels[w] = G[index_adj, k + 1];
                                    k++;
                                }
                            }
                            else
                            {
                                k++;
                            }
                        }

                        if (finished) //dead branch: unassign all labels and move to next adj
                        {
                            for (index = 0; index < k; index++)
                            {
                                elabels[EL[G[index_adj, index + 1]]] = -1;
                                EL[G[index_adj, index + 1]] = 0;
                            }
                            EL[adj] = 0;
                            elabels[current_label] = -1;
                            VL[index_adj] = -1;
                            j++;
                        }
                        else
                        {
                            // Labels go downward from e, so each edge label is placed once in
                            // order.
                            assigned = local_Search(current_label - 1, VL, EL, elabels, G, V_matrix, n, e);
                            if (!assigned) //dead branch; unassign all labels and move to next adj
                            {
                                for (index = 0; index < G[index_adj, 0]; index++)
                                {
                                    elabels[EL[G[index_adj, index + 1]]] = -1;
                                    EL[G[index_adj, index + 1]] = 0;
                                }
                                VL[index_adj] = -1;
                                j++;
                            }
                        } //end_else #if dfs label assignment is a solution
                    } //end_else #if VL[d]==-1
                } //end_else #if EL[adj] != -1
            } //end_loop_j

            if (!assigned)
            {
                i++;
                while (i < n && VL[i] == -1)
                {
                    i++;
                } //find the first labeled vertex
            }
        } //end_loop_i
        return assigned;
    } //end_function
}
