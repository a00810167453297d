/*
 * Multiplies two constant-filled float matrices on the GPU and prints the first element of the
 * product. Main brackets the work between session setup and teardown. The wrapper sizes and fills
 * the host arrays and launches a grid of 16 by 16 thread blocks. MatrixMul then hands the kernel
 * to the runtime as a delegate, and each thread computes one element of C.
 */
using System;

[Serializable()]
static public class gpuSimpleMatrixMult
{
	// Thread block size
	const int BLOCK_SIZE = 16;

	static public void Main(System.String[] args)
	{
	    if (!MCSharp.Session.Init(args)) return;

		Main_MCSharp_Wrapper(args);

	    MCSharp.Session.FinalizeIt();
	}

	static void Main_MCSharp_Wrapper(System.String[] args)
	{
		// All three sizes must be given; with fewer arguments the defaults stand.
		if (args.Length > 2) 
		{
			HA = System.Convert.ToInt32(args[0]);
			WA = System.Convert.ToInt32(args[1]);
			HB = WA;
			WB = System.Convert.ToInt32(args[2]);
			HC = HA;
			WC = WB;
		}
	
		float[] h_A = new float[HA*WA];
		float[] h_B = new float[HB*WB];
		float[] h_C = new float[HC*WC];
		int y;
	
		for (y = 0; y < HA*WA; ++y)
			h_A[y] = 0.1f;
		for (y = 0; y < HB*WB; ++y)
			h_B[y] = 0.2f;
		for (y = 0; y < HC*WC; ++y)
			h_C[y] = 0.0f;
		
		var gpu_config_y = new GpuConfig();
		gpu_config_y.SetBlockSize(BLOCK_SIZE, BLOCK_SIZE);
		// The defaults give an 8 by 5 grid, which covers C's 128 by 80 elements.
		gpu_config_y.SetGridSize(WC / BLOCK_SIZE, HC / BLOCK_SIZE);
		MatrixMul(gpu_config_y, h_C, h_A, h_B, WA, WB);
		
		System.Console.WriteLine("C[0,0] = " + h_C[0]);
	}

	static int WA = 48;
	static int HA = 80;
	static int WB = 128;
	static int HB = WA;
	static int WC = WB;
	static int HC = HA;


	public static void MatrixMul(this GpuConfig gpuconfig , float[] C, float[] A, float[] B, int wA, int wB)
	{
		var del = new _gpuSimpleMatrixMult_MatrixMul_delegate (_gpuSimpleMatrixMult_gpu_MatrixMul);
		GpuRuntime.PrepareAndCallGpuMethod (gpuconfig, del, C,A,B, wA, wB);
	}
    public delegate void _gpuSimpleMatrixMult_MatrixMul_delegate(float[] C, float[] A, float[] B, int wA, int wB);
	static public void _gpuSimpleMatrixMult_gpu_MatrixMul(float[] C, float[] A, float[] B, int wA, int wB)
	{
		float Csub = 0;
		int by = GpuDotNet.Cuda.BlockIndex.Y * GpuDotNet.Cuda.BlockSize.Y + GpuDotNet.Cuda.ThreadIndex.Y;
		int bx = GpuDotNet.Cuda.BlockIndex.X * GpuDotNet.Cuda.BlockSize.X + GpuDotNet.Cuda.ThreadIndex.X;
		
		for (int i = 0; i < wA; ++i)
			Csub += A[by * wA + i] * B[i * wB + bx];
		
		C[by * wB + bx] = Csub;
	}
}
