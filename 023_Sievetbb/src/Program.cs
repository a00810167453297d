/*
 * Counts the primes in [2, n) with a segmented sieve over odd numbers split across p threads, then
 * prints the count and the elapsed time. Main parses n and p. ParallelCountPrimes sieves the odd
 * primes below m (the square root of n, rounded up to even) once, then splits [m, n) into whole
 * windows of width m and starts one thread per share through Sieve.SuperCalc. Each thread sieves
 * its windows with its own Sieve and sends one count on the sendResult channel. The main thread
 * then calls Get once per thread, and mcsharpHandlerGet pairs each call with one queued count and
 * adds it to the static totalCountPrimes. The Get handler and the channel method share a lock on
 * mcsharpQueueGet and a bit mask that records whether a Get is waiting and whether counts are
 * queued.
 */
using System; //Console, Math, Convert
using System.Threading;
using System.Text;
using System.Reflection; //Assembly, MemberInfo, MethodBase
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;

namespace Sieve_tbb
{
    /// <summary>
    /// Serialized through MCSharp.Serialization.Pack and UnPack. Only the parameterless constructor
    /// registers the object and builds the channel, handler and queue.
    /// </summary>
    [Serializable]
    public class Program : ISerializable
    {
        /// <summary>
        /// Set only when a third argument is exactly verb; when true, find_primes_in_window prints
        /// each prime it finds in a window.
        /// </summary>
        private static bool PrintPrimes;

        public MCSharp.channel sendResult;
        public MCSharp.handler Get;
        [NonSerialized]
        private MCSharp.ThreadQ mcsharpQueueGet;
        /// <summary>
        /// Bit 1 means a Get call is parked on mcsharpQueueGet, bit 2 means sendResult holds at
        /// least one count, and 3 is both bits together.
        /// </summary>
        private const int mcsharp_mask_Get = 1;
        private const int mcsharp_mask_sendResult = 2;
        private const int mcsharp_mask_GetsendResult = 3;
        [NonSerialized]
        private MCSharp.BitMask mcsharpBitMaskGetsendResult = default(MCSharp.BitMask);

        public Program()
        {
            mcsharp_initiate();
        }
        public Program(SerializationInfo info, StreamingContext context)
        {
            MCSharp.Serialization.UnPack(info, context, this);
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            MCSharp.Serialization.Pack(info, context, this);
        }
        /// <summary>
        /// Takes the next id as Count+1 inside the lock, so two objects registering at once read
        /// different counts, then binds the channel and handler to that id and to the method names
        /// mcsharpChannelsendResult and mcsharpHandlerGet.
        /// </summary>
        public void mcsharp_initiate()
        {
            int id;
            lock (MCSharp.CommExec.Objects)
            {
                id = MCSharp.CommExec.Objects.Count + 1;
                MCSharp.CommExec.Objects.Add(id, this);
            }
            sendResult = new MCSharp.channel(this, id, "mcsharpChannelsendResult");
            mcsharpQueueGet = new MCSharp.ThreadQ();
            Get = new MCSharp.handler(this, id, "mcsharpHandlerGet");
        }
        
        /// <summary>
        /// Process-wide total: ParallelCountPrimes adds 2 and the base primes, each Get adds one
        /// worker's count, and Main prints the result.
        /// </summary>
        private static int totalCountPrimes = 0;
        /// <summary>
        /// Blocks until a worker count is queued, takes it, and returns the running total after
        /// adding it. If another Get is already marked waiting, this call yields on the queue
        /// first. Once a count is there it is dequeued, bit 2 is cleared when the queue empties,
        /// and scanGetsendResult may wake the next parked Get. If no count is there, bit 1 is set
        /// and the loop waits again.
        /// </summary>
        public int mcsharpHandlerGet ()
        {
            int countPrimes;
            lock (mcsharpQueueGet)
            {
                bool waiting = mcsharpBitMaskGetsendResult.match(mcsharp_mask_Get);
                while (true)
                {
                    if (waiting)
                    {
                        mcsharpQueueGet.yield(mcsharpQueueGet);
                        if (mcsharpQueueGet.empty)
                            mcsharpBitMaskGetsendResult.clear(mcsharp_mask_Get);
                    }
                    if (mcsharpBitMaskGetsendResult.match(mcsharp_mask_sendResult))
                    {
                        object[] message = (object[])sendResult.Dequeue();
                        countPrimes = (int)message[0];
                        if (sendResult.Count == 0)
                            mcsharpBitMaskGetsendResult.clear(mcsharp_mask_sendResult);
                        scanGetsendResult();
                        break;
                    }
                    mcsharpBitMaskGetsendResult.set(mcsharp_mask_Get);
                    waiting = true;
                }
            }
                totalCountPrimes += countPrimes;
            return totalCountPrimes;
        }
        
        /// <summary>
        /// For n below 3 nothing is counted. Otherwise 2 and the odd primes below m are added
        /// directly, [m, n) goes to p threads in whole windows of width m, and the method waits for
        /// p counts.
        /// </summary>
        public static void ParallelCountPrimes (int n, int p)
        {
            Program notifier = new Program();
            if (n>=3)
            {
                totalCountPrimes++; //accounting for 2 - the only prime in [2,3)
                Sieve par_s = new Sieve(n, PrintPrimes);
                // m is floor(sqrt(n)) rounded up to even, so n=100 gives 10 and n=50 gives 8.
                // Every odd composite below n then has an odd prime factor below m, which the base
                // sieve holds.
                int windowSize = par_s.multiples.m;
                totalCountPrimes += par_s.multiples.n_factor; //accounting for primes in [3..M)
                // Workers are capped at windowSize threads.
                if (p > windowSize)
                {
                    Console.WriteLine ("Warning: Threads number (" + p + ") can't be greate then Window Size (" + windowSize + ");");
                    p = windowSize;
                    Console.WriteLine ("Warning: Threads number set to " + windowSize + ";");
                }
                
                int Q = n / windowSize;//divides desired range n,
                                       // into Q sub-ranges of size windowSize
                for (int i=0; i<p; i++)
                {
                    int start, fin, k;
                    
                    // Each worker gets span whole windows. For example, n=100, p=2 gives
                    // windowSize=10, Q=10 and span=5: worker 0 covers [10,50) and worker 1 covers
                    // [50,100). With p above Q, span is 0: only the last worker has windows, and
                    // they start at windowSize too.
                    int span = Q / p;
                    k = span * windowSize;
                    // Worker 0 starts at windowSize because the base sieve already counted [0,
                    // windowSize), so its span loses one window.
                    if (i==0)
                    {
                        start = windowSize;
                        k -= windowSize;
                    }
                    else
                        start = Math.Max(i * span, 1) * windowSize;
                    
                    // The last worker also takes the windows left over by the integer division and
                    // the partial window ending at n. For n=105 and p=2 it covers [50,105), and
                    // calc cuts its last window to [100,105).
                    if (i==p-1)
                    {
                        fin = n;
                        k += n - Q * windowSize;
                    }
                    else
                        fin = start + k;
                        
                    // Starts a thread and returns at once; the count arrives later on
                    // notifier.sendResult.
                    par_s.SuperCalc (windowSize, start, fin, n, notifier.sendResult);
                }
                
                // One Get per started worker, each consuming one sent count in mcsharpHandlerGet,
                // so every worker's count is in the total when the loop ends.
                for (int i = 0; i < p; i++)
                    notifier.Get.Get(new object[0]);
            }
        }

        /// <summary>
        /// Checks the combined mask 3, so a parked Get is woken only when a Get is waiting and a
        /// count is queued. It is called both after a count is queued and after one is taken.
        /// </summary>
        private void scanGetsendResult()
        {
            if (mcsharpBitMaskGetsendResult.match(mcsharp_mask_GetsendResult))
                mcsharpQueueGet.wakeup();
        }

        /// <summary>
        /// Sieves odd numbers only. Index j stands for 2j+1 in the base sieve and for start+2j+1
        /// inside a window. my_factor holds the odd primes below m. my_striker holds each factor's
        /// next index to strike, counted from the previous window's start, which is why
        /// find_primes_in_window subtracts m/2 before use.
        /// </summary>
        [Serializable]
        class Multiples : ISerializable
        {
            /// <summary>
            /// Marks every stride-th index from start below limit and returns the first index at or
            /// past limit. An index step of p is a value step of 2p, so only odd multiples are hit.
            /// A stride under 2 marks nothing and returns start unchanged.
            /// </summary>
            private int strike (int start, int limit, int stride)
            {
                if (stride >= 2)
                    for (; start < limit; start += stride)
                        my_is_composite[start] = true;
                return start;
            }
            public Multiples()
            {
                mcsharp_initiate();
            }
            public Multiples(SerializationInfo info, StreamingContext context)
            {
                MCSharp.Serialization.UnPack(info, context, this);
            }
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                MCSharp.Serialization.Pack(info, context, this);
            }
            public void mcsharp_initiate()
            {
                lock (MCSharp.CommExec.Objects)
                {
                    int id = MCSharp.CommExec.Objects.Count + 1;
                    MCSharp.CommExec.Objects.Add(id, this);
                }
            }
            public Multiples (int n, bool printFactors)
            {
                mcsharp_initiate();
                m = (int)Math.Sqrt (n);
                // An even m makes m/2 slots cover exactly the odd numbers 1 to m-1.
                m += m & 1; // up to even
                
                my_is_composite = new bool[m / 2];
                my_striker = new int[m / 2];
                my_factor = new int[m / 2];
                n_factor = 0;
                
                for (int i = 0; i < m / 2; i++)
                    my_is_composite[i] = false;
                // Striking starts at the prime's own index, so the prime is marked too, but it has
                // already been recorded. For n=100 (m=10), 3 marks 3 and 9 and stores striker 7, 5
                // stores 7, 7 stores 10, and 9 is skipped, so n_factor is 3.
                for (int i = 3; i < m; i += 2)
                {
                    if (!my_is_composite[i / 2])
                    {
                        if (printFactors)
                            Console.WriteLine(i);
                        my_striker[n_factor] = strike (i / 2, m / 2, i);
                        my_factor[n_factor++] = i;
                    }
                }
            }
            /// <summary>
            /// Clears the flags, moves each striker into this window by subtracting m/2, strikes up
            /// to window_size/2 and stores where each stopped, then counts the unmarked slots. For
            /// start=10 and size 10, the strikers 7, 7, 10 become 2, 2, 5: 3 and 5 both mark 15, 7
            /// marks nothing, and 11, 13, 17 and 19 give 4.
            /// </summary>
            public int find_primes_in_window (int start, int window_size)
            {
                int count = 0;

                for (int i = 0; i < m / 2; i++)
                    my_is_composite[i] = false;
                for (uint i = 0; i < n_factor; i++)
                    my_striker[i] = strike (my_striker[i] - m / 2, window_size / 2, my_factor[i]);
                for (int i = 0; i < window_size / 2; i++)
                    if (!my_is_composite[i])
                    {
                        if (PrintPrimes)
                            Console.WriteLine (start + 2 * i + 1);
                        count++;
                    }
                return count;
            }
            /// <summary>
            /// Rebuilds the strikers for a window whose start is a multiple of m; for start below 1
            /// nothing changes. k is the largest multiple of the factor at or below start-1, taken
            /// mod m, which is its offset from start-m. Adding one or two factors reaches the next
            /// odd multiple, and halving turns that into an index from start-m that is at least
            /// m/2. For start=20 and factor 3, 18 mod 10 = 8 is even, so (8+3)/2 = 5, which becomes
            /// window index 0, the number 21.
            /// </summary>
            public void initialize (int start) // test all primes up to `start'
            {
                if (start >= 1)
                {
                    my_is_composite = new bool[m / 2];
                    my_striker = new int[m / 2];
                                        
                    for (uint i = 0; i < n_factor; i++)
                    {
                        int factor = my_factor[i];
                        int k = (start - 1) / factor * factor % m;
                        my_striker[i] = (Convert.ToBoolean (k & 1) ? k + 2 * factor : k + factor) / 2;
                        if (m / 2 > my_striker[i]) return;
                    }
                }
            }
            
            private bool[] my_is_composite;
            private int[] my_factor;
            private int[] my_striker;
            
            /// <summary>
            /// Count of odd primes below m; ParallelCountPrimes adds it to the total.
            /// </summary>
            public int n_factor;
            public int m;
        }
        
        /// <summary>
        /// Wraps one Multiples. SuperCalc runs a range of windows on a new thread and sends the
        /// range's prime count on the given channel.
        /// </summary>
        [Serializable]
        class Sieve : ISerializable
        {
            public void SuperCalc (int window_size, int start, int fin, int n, MCSharp.channel sendCountPrimes)
            {
                McsharpPrivateClassSuperCalc worker = new McsharpPrivateClassSuperCalc(this, window_size, start, fin, n, sendCountPrimes);
                // The thread is never joined; its end is seen only through the count it sends.
                new Thread(new ThreadStart(worker.run)).Start();
            }
            
            private void SuperCalcBody (int window_size, int start, int fin, int n, MCSharp.channel sendCountPrimes)
            {
                int PrimesCount = 0;
                // A fresh Sieve per window keeps the mutable arrays private to this thread and
                // resets the strikers, at the cost of redoing the base sieve each time.
                for (int i = start; i < fin; i += window_size)
                {
                    // The per-window Sieve does not print the base primes again.
                    Sieve private_s = new Sieve(n, false);
                    // initialize needs a start that is a multiple of m. Every start set in
                    // ParallelCountPrimes is one, so each window passes this test.
                    if (i % private_s.multiples.m == 0 )
                        PrimesCount += private_s.calc(i, window_size, n);
                }
                
                // One send per thread, even for an empty range, which the p Get calls count on.
                sendCountPrimes.Send (new object[] { PrimesCount });
            }
            public Sieve()
            {
                mcsharp_initiate();
            }
            public Sieve(SerializationInfo info, StreamingContext context)
            {
                MCSharp.Serialization.UnPack(info, context, this);
            }
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                MCSharp.Serialization.Pack(info, context, this);
            }
            public void mcsharp_initiate()
            {
                lock (MCSharp.CommExec.Objects)
                {
                    int id = MCSharp.CommExec.Objects.Count + 1;
                    MCSharp.CommExec.Objects.Add(id, this);
                }
            }
            public Sieve (int n, bool printFactors)
            {
                mcsharp_initiate();
                multiples = new Multiples (n, printFactors);
            }
            private int calc (int start, int window_size, int n)
            {
                multiples.initialize (start);
                
                int size = window_size;
                // Cuts the last window at n: start=100 and n=105 give size 5, so only 101 and 103
                // are scanned.
                if (start + window_size > n)
                    size = n - start;
                return multiples.find_primes_in_window (start, size);
            }

            public Multiples multiples;

            /// <summary>
            /// Carries the SuperCalc arguments over to the new thread.
            /// </summary>
            private class McsharpPrivateClassSuperCalc
            {
                private Sieve parent;
                private int window_size;
                private int start;
                private int fin;
                private int n;
                private MCSharp.channel sendCountPrimes;

                public McsharpPrivateClassSuperCalc(Sieve parent, int window_size, int start, int fin, int n, MCSharp.channel sendCountPrimes)
                {
                    this.parent = parent;
                    this.window_size = window_size;
                    this.start = start;
                    this.fin = fin;
                    this.n = n;
                    this.sendCountPrimes = sendCountPrimes;
                }
                public void run()
                {
                    MCSharp.ThreadManager.SetThreadAffinityMask();
                    parent.SuperCalcBody(window_size, start, fin, n, sendCountPrimes);
                }
            }
        }

        static void Main (string[] args)
        {
            // When Init fails, the count never runs. FinalizeIt runs only if the wrapper returns
            // without throwing.
            if (!MCSharp.Session.Init(args)) return;
            Main_MCSharp_Wrapper(args);
            MCSharp.Session.FinalizeIt();
        }
        static void Main_MCSharp_Wrapper (string [] args)
        {
            // Fewer than two arguments prints the usage text and returns. Printing turns on only
            // with exactly three arguments, the third being verb. Convert.ToInt32 throws on a
            // non-numeric n or p.
            int n=0, p=0;
            if (args.Length>=2)
            {
                n= Convert.ToInt32 (args [0]);
                p= Convert.ToInt32 (args [1]);
                if (args.Length==3) 
                    PrintPrimes = args [2]=="verb";
            }
            else
            {
                Console.WriteLine (Usage ());
                return;
            }
            // Wall-clock time around the whole count, including thread starts and the waits for
            // results.
            DateTime start = DateTime.Now;
             
            ParallelCountPrimes (n, p);
            
            DateTime end = DateTime.Now;
            Console.WriteLine ("#primes from [2.." + n + ") = " + Program.totalCountPrimes+ 
                               " (" + (end - start).TotalSeconds +" sec with "+p+"-threads)");
        }
        
        static string Usage()
        {
            string executableName = Assembly.GetEntryAssembly ().GetName ().Name;
            StringBuilder line = new StringBuilder();
            // Frames the usage text with dash lines as wide as the console window.
            for (int i = 0; i < Console.WindowWidth; i++)
                line.Append("-");
            return line.ToString() + Environment.NewLine +
                "Usage: " + executableName + " n p [verb]" + Environment.NewLine +
                "where" + Environment.NewLine +
                " n -  upper excluded bound of numbers [2...n)" + Environment.NewLine + 
                " p -  threads number" + Environment.NewLine +
                " verb - verbosity" + Environment.NewLine +
                line.ToString() + Environment.NewLine;
        }
        
        /// <summary>
        /// [OneWay] lets the sender go on without waiting. The count is queued under the same lock
        /// that mcsharpHandlerGet holds. If bit 2 was clear, it is set and a parked Get may be
        /// woken.
        /// </summary>
        [OneWay]
        public void mcsharpChannelsendResult (int countPrimes)
        {
            lock (mcsharpQueueGet)
            {
                sendResult.Enqueue(new object[] { countPrimes });
                if (!mcsharpBitMaskGetsendResult.match(mcsharp_mask_sendResult))
                {
                    mcsharpBitMaskGetsendResult.set(mcsharp_mask_sendResult);
                    scanGetsendResult();
                }
            }
        }
    }
}
