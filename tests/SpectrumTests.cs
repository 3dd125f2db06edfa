/*
 * Checks the FFT's scaling and sign on a sine that fits the frame exactly.
 */
using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class SpectrumTests
{
    [Fact]
    public void FftPutsAFittingSineIntoItsBin()
    {
        var re = Enumerable.Range(0, 64).Select(i => Math.Sin(2 * Math.PI * 5 * i / 64)).ToArray();
        var im = new double[64];
        Spectrum.Fft(re, im);
        for (int k = 0; k < 64; k++)
        {
            double mag = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            // Five whole cycles in 64 samples land in bin 5 and its mirror bin 59, each with
            // magnitude N/2 = 32, and leave every other bin at zero.
            Assert.Equal(k == 5 || k == 59 ? 32 : 0, mag, 1e-9);
        }
        // The transform has a negative exponent, so sin gives −j·N/2 in bin 5.
        Assert.Equal(-32, im[5], 1e-9);
    }
}
