// Stand-in for the GPU.NET library: the device that runs kernels, here on the CPU.
using System;
using System.Reflection;
using System.Threading;
using GpuDotNet.Cuda;

namespace GPU.NET
{
    /// <summary>
    /// Runs a kernel on the CPU: the blocks of the grid one after another, the threads of a block
    /// each on a thread of its own and at the same time, so that SyncThreads holds them together.
    /// One launch at a time, since shared arrays are static fields of the kernel's class.
    /// </summary>
    public static class CpuDevice
    {
        private static readonly object launching = new object();

        [ThreadStatic] internal static GpuConfig Config;
        [ThreadStatic] internal static int BlockX, BlockY, ThreadX, ThreadY;
        [ThreadStatic] internal static Barrier Block;

        internal static void Launch(GpuConfig config, Delegate kernel, object[] args)
        {
            lock (launching)
            {
                for (int by = 0; by < config.GridSizeY; by++)
                    for (int bx = 0; bx < config.GridSizeX; bx++)
                        RunBlock(config, bx, by, kernel, args);
            }
        }

        private static void RunBlock(GpuConfig config, int bx, int by, Delegate kernel, object[] args)
        {
            NewSharedArrays(kernel.Method.DeclaringType);
            Barrier block = new Barrier(config.BlockSizeX * config.BlockSizeY);
            Thread[] threads = new Thread[config.BlockSizeX * config.BlockSizeY];
            for (int i = 0; i < threads.Length; i++)
            {
                int tx = i % config.BlockSizeX, ty = i / config.BlockSizeX;
                threads[i] = new Thread(delegate()
                {
                    Config = config;
                    BlockX = bx;
                    BlockY = by;
                    ThreadX = tx;
                    ThreadY = ty;
                    Block = block;
                    kernel.DynamicInvoke(args);
                });
                threads[i].Start();
            }
            foreach (Thread t in threads)
                t.Join();
        }

        /// <summary>
        /// Gives every static Shared1D field of the kernel's class a new array of the length that
        /// its StaticArray attribute sets.
        /// </summary>
        private static void NewSharedArrays(Type kernelClass)
        {
            foreach (FieldInfo f in kernelClass.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                StaticArrayAttribute size = (StaticArrayAttribute) Attribute.GetCustomAttribute(f, typeof(StaticArrayAttribute));
                if (size != null)
                    f.SetValue(null, Activator.CreateInstance(f.FieldType,
                        BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { size.Length }, null));
            }
        }
    }
}
