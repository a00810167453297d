/*
 * Multiplies an HA×WA matrix by a WA×WB matrix on one or more GPU devices by splitting A and C
 * into row bands, one per device. Each band runs on its own thread, which calls Gpu.callGpu and
 * then sends on the sendStop channel, while Main calls getStop.Get once per device to wait for
 * every band. Sends and gets meet through a bitmask and a thread queue, both guarded by a monitor
 * on that queue. mcsharp_initiate must run before the channel or handler is used.
 */
using System;
using MCSharp;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Messaging;

[Serializable()]
public class MatrixMult : ISerializable
{
	// the channel on which this object operates
	public channel sendStop;

	// the handler for the channel, with its queue of waiting threads
	public handler getStop;

	/// <summary>
	/// Queue of threads waiting in getStop; it is also the lock object for the bitmask and the
	/// channel queue.
	/// </summary>
	[NonSerialized()]
	private ThreadQ mcsharpQueuegetStop;
	private const int mcsharp_mask_getStop = 1;
	private const int mcsharp_mask_sendStop = 2;
	private const int mcsharp_mask_getStopsendStop = mcsharp_mask_getStop | mcsharp_mask_sendStop;
	[NonSerialized()]
	private BitMask mcsharpBitMaskgetStopsendStop = new BitMask();

	public MatrixMult()
	{
		mcsharp_initiate();
	}
	public MatrixMult(SerializationInfo info, StreamingContext context)
	{
		Serialization.UnPack(info, context, this);
	}
	public void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		Serialization.Pack(info, context, this);
	}
	public void mcsharp_initiate()
	{
		System.Threading.Monitor.Enter(CommExec.Objects);
		// The id is read and registered under the same lock, so concurrent constructions cannot
		// read the same Count before adding.
		int mcsharpId = CommExec.Objects.Count + 1;
		CommExec.Objects.Add(mcsharpId, this);
		System.Threading.Monitor.Exit(CommExec.Objects);
		sendStop = new channel(this, mcsharpId, "mcsharpChannelsendStop");
		mcsharpQueuegetStop = new ThreadQ();
		getStop = new handler(this, mcsharpId, "mcsharpHandlergetStop");
	}

	#region C# class
	static int WA = 1024;
	static int HA = 1024;
	static int WB = 1024;
	static int HB = WA;
	static int WC = WB;
	static int HC = HA;

	public static void Main(string[] args)
	{
		// standard MCSharp initialization
		if (Session.Init(args) == false) return;

		Main_MCSharp_Wrapper(args);
		Session.FinalizeIt();
	}

	private static void Main_MCSharp_Wrapper(string[] args)
	{
		int numVGPUs = 1;

		// Arguments are read only when there are more than three; otherwise the 1024-square
		// defaults and one device are used.
		if (args.Length > 3)
		{
			// When all four arguments are given, they are read: HA, WA, WB and the device count.
			HA = System.Convert.ToInt32(args[0]);
			WA = System.Convert.ToInt32(args[1]);
			HB = WA;
			WB = System.Convert.ToInt32(args[2]);
			HC = HA;
			WC = System.Convert.ToInt32(args[2]);
			numVGPUs = System.Convert.ToInt32(args[3]);
		}

		System.Console.WriteLine("HA=" + HA + " WA=" + WA + " HB=" + HB + " WB=" + WB + "");
		System.Console.WriteLine("D = " + numVGPUs);
		DateTime startTime;
		DateTime stopTime;

		// set up our matrices on the host
		double[][] A = new double[numVGPUs][];
		for (int k = 0; k < numVGPUs; k++)
		{
			// Gpu.callGpu sizes its grid as WB/16 by band rows/16, so the band height and WB
			// should be multiples of 16 for the whole band to be covered; for example, 1024 rows
			// over 4 devices gives 256 rows, or 16 blocks.
			A[k] = new double[HA / numVGPUs * WA];
		}

		double[] B = new double[HB * WB];
		double[][] C = new double[numVGPUs][];
		for (int k = 0; k < numVGPUs; k++)
		{
			C[k] = new double[HC / numVGPUs * WC];
		}

		// initialize A, B, and C
		for (int k = 0; k < numVGPUs; k++)
		{
			for (int i = 0; i < HA / numVGPUs * WA; i++)
			{
				A[k][i] = 0.1;
			}
		}

		for (int k = 0; k < HB * WB; k++)
		{
			B[k] = 0.2;
		}

		for (int k = 0; k < numVGPUs; k++)
		{
			for (int i = 0; i < HC / numVGPUs * WC; i++)
			{
				C[k][i] = 0;
			}
		}

		// multiplication
		startTime = DateTime.Now;
		MatrixMult target = new MatrixMult();
		for (int k = 0; k < numVGPUs; k++)
		{
			// Each call starts a thread and returns at once; all bands share B and the same
			// sendStop channel.
			target.multiply(k, A[k], B, C[k], HA / numVGPUs, WA, WB, target.sendStop);
		}

		for (int k = 0; k < numVGPUs; k++)
		{
			// Each Get consumes one stop message, so the timing ends only after every band has
			// signalled.
			target.getStop.Get(new object[0]);
		}

		stopTime = DateTime.Now;
		double elapsedTime = stopTime.Subtract(startTime).TotalSeconds;
		Console.WriteLine("Elapsed time = " + elapsedTime + " secs.");
		// Every element equals WA × 0.1 × 0.2, so with WA=1024 it prints about 20.48.
		Console.WriteLine("C [ " + 0 + ", " + 0 + " ] = " + C[0][0]);
		return;
	}

	private void scangetStopsendStop()
	{
		// A getter is woken only when both bits are set: one is waiting and a message is present.
		if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStopsendStop))
		{
			mcsharpQueuegetStop.wakeup();
		}
	}

	[OneWay()]
	public void mcsharpChannelsendStop()
	{
		object mcsharptmplocker0 = mcsharpQueuegetStop;
		System.Threading.Monitor.Enter(mcsharptmplocker0);
		try
		{
			sendStop.Enqueue(new object[0]);
			// Only the transition from empty to non-empty needs to set the bit and rescan.
			if ((mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop) == false))
			{
				mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_sendStop);
				scangetStopsendStop();
			}
		}
		finally
		{
			System.Threading.Monitor.Exit(mcsharptmplocker0);
		}
	}
	public void mcsharpHandlergetStop()
	{
		System.Threading.Monitor.Enter(mcsharpQueuegetStop);
		// If a getter is already waiting, this one queues behind it instead of taking the message
		// first.
		bool mustWait = mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_getStop);
		while (true)
		{
			if (mustWait)
			{
				mcsharpQueuegetStop.yield(mcsharpQueuegetStop);
				if (mcsharpQueuegetStop.empty)
				{
					mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_getStop);
				}
			}

			if (mcsharpBitMaskgetStopsendStop.match(mcsharp_mask_sendStop))
			{
				object[] mcsharpTmpVar2 = (object[])sendStop.Dequeue();
				// The bit is cleared only when the queue is drained, so leftover messages keep it
				// set.
				if (sendStop.Count == 0)
				{
					mcsharpBitMaskgetStopsendStop.clear(mcsharp_mask_sendStop);
				}

				// Rescan so another waiting getter is woken if messages remain.
				scangetStopsendStop();
				Monitor.Exit(mcsharpQueuegetStop);
				return;
			}

			// No message is present, so mark this getter as waiting and loop back to yield.
			mcsharpBitMaskgetStopsendStop.set(mcsharp_mask_getStop);
			mustWait = true;
		}
	}
	private void mcsharpmultiplyBody(int myNum, double[] A, double[] B, double[] C, int HA, int WA, int WB, channel sendStop)
	{
		Gpu.callGpu(myNum, A, B, C, HA, WA, WB);
		// Sent only after the GPU call returns, so each stop message means that band is finished.
		sendStop.Send(new object[0]);
	}

	public void multiply(int myNum, double[] A, double[] B, double[] C, int HA, int WA, int WB, channel sendStop)
	{
		MatrixMult.McsharpPrivateClassmultiply mcsharpMethodObject = new McsharpPrivateClassmultiply(this, myNum, A, B, C, HA, WA, WB, sendStop);
		ThreadStart threadStart = new ThreadStart(mcsharpMethodObject.run);
		Thread t = new Thread(threadStart);
		// The thread is not joined; its completion is reported only through the channel.
		t.Start();
	}
	private class McsharpPrivateClassmultiply
	{
		private MatrixMult parent;
		private int myNum;
		private double[] A;
		private double[] B;
		private double[] C;
		private int HA;
		private int WA;
		private int WB;
		private channel sendStop;

		public McsharpPrivateClassmultiply(MatrixMult parent, int myNum, double[] A, double[] B, double[] C, int HA, int WA, int WB, channel sendStop)
		{
			this.parent = parent;
			this.myNum = myNum;
			this.A = A;
			this.B = B;
			this.C = C;
			this.HA = HA;
			this.WA = WA;
			this.WB = WB;
			this.sendStop = sendStop;
		}

		public void run()
		{
			ThreadManager.SetThreadAffinityMask();
			parent.mcsharpmultiplyBody(myNum, A, B, C, HA, WA, WB, sendStop);
		}
	}
	#endregion
}
