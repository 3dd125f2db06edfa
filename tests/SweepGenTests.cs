/*
 * Checks SweepGen's 1 kHz to 2 kHz, 1 s sweep at −6 dBFS: identical channels, the start and end
 * frequencies, fade-in and fade-out, full level in between, and silence afterwards.
 */
using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class SweepGenTests
{
    [Fact]
    public void SweepsFromF0ToF1WithFadesThenFallsSilent()
    {
        var g = new SweepGen(48000, 1000, 2000, 1, -6);
        // One second of stereo float is 48000·8 bytes. The first read takes half a second, so the
        // sweep cannot be finished yet.
        var bytes = new byte[48000 * 8 * 2];
        g.Read(bytes, 0, 48000 * 8 / 2);
        Assert.False(g.Finished);
        g.Read(bytes, 48000 * 8 / 2, bytes.Length - 48000 * 8 / 2);
        Assert.True(g.Finished);
        var x = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, x, 0, bytes.Length);
        // Both channels carry the same samples.
        for (int i = 0; i < x.Length; i += 2) Assert.Equal(x[i], x[i + 1]);
        double Peak(double t0, double t1) => Enumerable.Range((int)(t0 * 48000), (int)((t1 - t0) * 48000)).Max(i => Math.Abs(x[2 * i]));
        // frequency from the zero crossings of a 20 ms stretch
        double Freq(double t0) => Enumerable.Range((int)(t0 * 48000), 960).Count(i => x[2 * i] < 0 != x[2 * i + 2] < 0) / 0.04;
        Assert.InRange(Freq(0), 970, 1040);
        Assert.InRange(Freq(0.98), 1940, 2040);
        double amp = Math.Pow(10, -6 / 20.0);
        Assert.InRange(Peak(0.4, 0.6), amp * 0.99, amp * 1.001);
        // The first and last tenth of FadeSec stay below 11 % of full amplitude.
        Assert.True(Peak(0, SweepGen.FadeSec / 10) <= amp * 0.11);
        Assert.True(Peak(1 - SweepGen.FadeSec / 10, 1) <= amp * 0.11);
        Assert.True(Peak(SweepGen.FadeSec, 0.2) > amp * 0.99);
        // The second after the sweep is exactly zero.
        Assert.Equal(0, Peak(1.0, 2.0));
    }
}
