// Stand-in for the GPU.NET library: what a kernel reads and calls on the device, served by
// GPU.NET.CpuDevice on the CPU.
using System;
using GPU.NET;

namespace GpuDotNet.Cuda
{
    public static class BlockIndex
    {
        public static int X { get { return CpuDevice.BlockX; } }
        public static int Y { get { return CpuDevice.BlockY; } }
    }

    public static class BlockSize
    {
        public static int X { get { return CpuDevice.Config.BlockSizeX; } }
        public static int Y { get { return CpuDevice.Config.BlockSizeY; } }
    }

    public static class ThreadIndex
    {
        public static int X { get { return CpuDevice.ThreadX; } }
        public static int Y { get { return CpuDevice.ThreadY; } }
    }

    public static class CudaRuntime
    {
        /// <summary>
        /// Waits until every thread of the calling thread's block has reached this call.
        /// </summary>
        public static void SyncThreads()
        {
            CpuDevice.Block.SignalAndWait();
        }
    }

    /// <summary>
    /// An array in the shared memory of a block; each block gets its own.
    /// </summary>
    public class Shared1D<T>
    {
        private T[] items;

        internal Shared1D(int length)
        {
            items = new T[length];
        }

        public T this[int i]
        {
            get { return items[i]; }
            set { items[i] = value; }
        }
    }

    /// <summary>
    /// The length of a static Shared1D field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StaticArrayAttribute : Attribute
    {
        public readonly int Length;

        public StaticArrayAttribute(int length)
        {
            Length = length;
        }
    }
}
