using System;
using GpuDotNet.Cuda;

[Serializable]
public static class Gpu
{
	private const int BLOCK_SIZE = 16;

	/// <summary>
	/// Both tiles live in per-block shared memory, one double per thread of a 16 x 16 block.
	/// </summary>
	[StaticArray(BLOCK_SIZE * BLOCK_SIZE)]
	private static Shared1D<double> As;

	[StaticArray(BLOCK_SIZE * BLOCK_SIZE)]
	private static Shared1D<double> Bs;

	/// <summary>
	/// HA here is the row count of this device's slice of A, not of the whole matrix.
	/// </summary>
	public static void callGpu(int myNum, double[] A, double[] B, double[] C, int HA, int WA, int WB)
	{
		var gpu_config = new GpuConfig();
		gpu_config.SetDeviceNumber(myNum);
		gpu_config.SetBlockSize(BLOCK_SIZE, BLOCK_SIZE);
		// Integer division drops any remainder, so WB and HA must be multiples of BLOCK_SIZE; with
		// 1024 that gives a 64 x 64 grid, while a width of 1000 would leave the last 8 columns
		// uncomputed.
		gpu_config.SetGridSize(WB / BLOCK_SIZE, HA / BLOCK_SIZE);
		gpu_config.MatrixMul(C, A, B, WA, WB);
	}

	public delegate void _Gpu_MatrixMul_delegate(double[] C, double[] A, double[] B, int wA, int wB);
	/// <summary>
	/// Extension on GpuConfig so the launch reads as a call; the runtime runs the delegate's body
	/// on the configured device.
	/// </summary>
	public static void MatrixMul(this GpuConfig gpuconfig, double[] C, double[] A, double[] B, int wA, int wB)
	{
		var d = new _Gpu_MatrixMul_delegate(_Gpu_gpu_MatrixMul);
		GpuRuntime.PrepareAndCallGpuMethod(gpuconfig, d, C, A, B, wA, wB);
	}
	public static void _Gpu_gpu_MatrixMul(double[] C, double[] A, double[] B, int wA, int wB)
	{
		// Block index
		int bx = BlockIndex.X;
		int by = BlockIndex.Y;

		// Thread index
		int tx = ThreadIndex.X;
		int ty = ThreadIndex.Y;

		// Index of the first sub-matrix of A processed by the block
		int aBegin = wA * BLOCK_SIZE * by;

		// Index of the last sub-matrix of A processed by the block
		int aEnd = aBegin + wA - 1;

		// Step size used to iterate through the sub-matrices of A
		int aStep = BLOCK_SIZE;

		// Index of the first sub-matrix of B processed by the block
		int bBegin = BLOCK_SIZE * bx;

		// Step size used to iterate through the sub-matrices of B
		int bStep = BLOCK_SIZE * wB;

		// Csub is used to store the element of the block sub-matrix
		// that is computed by the thread
		double Csub = 0;

		// Loop over all the sub-matrices of A and B
		// required to compute the block sub-matrix
		for (int a = aBegin, b = bBegin; a <= aEnd; a += aStep, b += bStep)
		{
			// Load the matrices from device memory
			// to shared memory; each thread loads
			// one element of each matrix
			As[ty * BLOCK_SIZE + tx] = A[a + wA * ty + tx];

			// Reads B[b + wB * ty + tx] with no bounds check, which relies on the grid exactly
			// covering WB and HA.
			Bs[ty * BLOCK_SIZE + tx] = B[b + wB * ty + tx];

			// Synchronize to make sure the matrices are loaded
			CudaRuntime.SyncThreads();

			// Multiply the two matrices together;
			// each thread computes one element of the block sub-matrix
			for (int k = 0; k < BLOCK_SIZE; ++k) Csub += As[ty * BLOCK_SIZE + k] * Bs[k * BLOCK_SIZE + tx];

			// Synchronize to make sure that the computation is done
			// before loading two new sub-matrices of A and B in the next iteration
			CudaRuntime.SyncThreads();
		}

		// Write the block sub-matrix to device memory; each thread writes one element
		int c = wB * BLOCK_SIZE * by + BLOCK_SIZE * bx;
		// Each thread writes one distinct element, so no synchronization is needed for C.
		C[c + wB * ty + tx] = Csub;
	}
}
