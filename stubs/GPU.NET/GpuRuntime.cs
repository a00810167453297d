// Stand-in for the GPU.NET library: there is no GPU here, so GpuRuntime runs a kernel on the CPU
// (GPU.NET.CpuDevice). Only the members that the programs call.
using System;

/// <summary>
/// How a kernel is launched: the device, the threads of a block and the blocks of the grid. Sizes
/// not set are 1.
/// </summary>
public class GpuConfig
{
    internal int DeviceNumber;
    internal int BlockSizeX = 1, BlockSizeY = 1;
    internal int GridSizeX = 1, GridSizeY = 1;

    public void SetDeviceNumber(int device)
    {
        DeviceNumber = device;
    }

    public void SetBlockSize(int x)
    {
        BlockSizeX = x;
    }

    public void SetBlockSize(int x, int y)
    {
        BlockSizeX = x;
        BlockSizeY = y;
    }

    public void SetGridSize(int x, int y)
    {
        GridSizeX = x;
        GridSizeY = y;
    }
}

public static class GpuRuntime
{
    /// <summary>
    /// Runs the kernel with args once for every thread of every block of the grid, and returns
    /// when all are done; the results are left in the caller's arrays.
    /// </summary>
    public static void PrepareAndCallGpuMethod(GpuConfig config, Delegate kernel, params object[] args)
    {
        GPU.NET.CpuDevice.Launch(config, kernel, args);
    }
}
