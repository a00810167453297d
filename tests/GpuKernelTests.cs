/*
 * Fills A and B from a fixed seed, runs the tiled kernel through Gpu.callGpu, and checks each
 * element of C against a direct triple loop.
 */
using System;
using Xunit;

/// <summary>
/// 012's tiled kernel, run through the GPU stand-in, against a plain product.
/// </summary>
public class GpuKernelTests
{
    [Fact]
    public void MatrixMultComputesEveryElementOfC()
    {
        const int HA = 32, WA = 48, WB = 16;
        Random random = new Random(7);
        double[] A = new double[HA * WA], B = new double[WA * WB], C = new double[HA * WB];
        for (int i = 0; i < A.Length; i++) A[i] = random.NextDouble();
        for (int i = 0; i < B.Length; i++) B[i] = random.NextDouble();
        Gpu.callGpu(0, A, B, C, HA, WA, WB);
        for (int i = 0; i < HA; i++)
            for (int j = 0; j < WB; j++)
            {
                double expected = 0;
                // All three arrays are row-major, so C[i,j] sums A[i,k]·B[k,j] over the shared WA.
                // The result must agree to nine decimal places.
                for (int k = 0; k < WA; k++) expected += A[i * WA + k] * B[k * WB + j];
                Assert.Equal(expected, C[i * WB + j], 9);
            }
    }
}
