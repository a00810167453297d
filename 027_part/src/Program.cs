/*
 * Adds two integer arrays element by element on the GPU: Main starts an MCSharp session, the
 * wrapper fills the inputs, launches the kernel through the vecadd extension, prints C, and the
 * session is then finalized.
 */
using MCSharp;
using GPU.NET;
using System;

[Serializable]
public static class VectorAddition
{

    public static void Main(string[] args)
    {
        if (!MCSharp.Session.Init(args))
        {
            return;
        }
        Main_MCSharp_Wrapper(args);
        MCSharp.Session.FinalizeIt();
    }

    private static void Main_MCSharp_Wrapper(string[] args)
    {
        // args[0] must exist and parse as an integer, or this line throws.
        int N = System.Convert.ToInt32(args[0]);
        System.Console.WriteLine("N = " + N);
        int[] A = new int[N];
        int[] B = new int[N];
        int[] C = new int[N];
        for (int i = 0; i < N; ++i)
        {
            A[i] = i;
            B[i] = i + 1;
        }
        GpuConfig gpuconfig = new GpuConfig();
        // The block is sized to N, so the kernel's thread index covers 0 to N - 1.
        gpuconfig.SetBlockSize(N);
        gpuconfig.vecadd(A, B, C);
        for (int i = 0; i < N; ++i)
        {
            System.Console.WriteLine(C[i]);
        }
    }
    public static void vecadd(this GpuConfig gpuconfig, int[] A, int[] B, int[] C)
    {
        _VectorAddition_vecadd_delegate _VectorAddition_vecadd_delegate_instance = _VectorAddition_gpu_vecadd;
        GpuRuntime.PrepareAndCallGpuMethod(gpuconfig, _VectorAddition_vecadd_delegate_instance, new object[] {A, B, C});
    }
    public delegate void _VectorAddition_vecadd_delegate(int[] A, int[] B, int[] C);
    public static void _VectorAddition_gpu_vecadd(int[] A, int[] B, int[] C)
    {
        int tid = GpuDotNet.Cuda.ThreadIndex.X;
        // Each thread writes one slot, and with A[i] = i and B[i] = i + 1 that gives C[i] = 2i +
        // 1, so N = 3 prints 1, 3 and 5.
        C[tid] = A[tid] + B[tid];
    }
}
