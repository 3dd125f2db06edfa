/*
 * Feeds AzimuthCore one second of a 10 kHz stereo tone with a known right-channel delay and checks
 * the result it reports last. A mono input and a very quiet tone must both be reported as invalid.
 */
using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class AzimuthCoreTests
{
    /// <summary>1 s of a 10 kHz tone at 48 kHz, the right channel lagging by lagUs, in 512-frame blocks.</summary>
    static AzimuthResult Run(double amp, double lagUs, int ch = 2)
    {
        var core = new AzimuthCore(48000, ch);
        var buf = new float[512 * ch];
        for (int i = 0; i < 48000; i += 512)
        {
            for (int k = 0; k < 512; k++)
            {
                double t = (i + k) / 48000.0;
                buf[k * ch] = (float)(amp * Math.Sin(2 * Math.PI * 10000 * t));
                // Delaying the right channel by lagUs is a phase lag of 360·f·lag. At 10 kHz, 10
                // µs is a tenth of a period, or 36°.
                if (ch > 1) buf[k * ch + 1] = (float)(amp * Math.Sin(2 * Math.PI * 10000 * (t - lagUs * 1e-6)));
            }
            core.Process(buf, 512, ch);
        }
        return core.Latest;
    }

    [Fact]
    public void ReadsTheLagOfTheRightChannel()
    {
        var r = Run(0.3, 10);
        Assert.True(r.Valid);
        Assert.InRange(r.FreqHz, 9950, 10050);
        Assert.InRange(r.PhaseDeg, 35, 37);
        Assert.InRange(r.DelayUs, 9.7, 10.3);
    }

    [Fact]
    public void MonoInputAndATooWeakToneAreInvalid()
    {
        Assert.False(Run(0.3, 10, ch: 1).Valid);
        // An amplitude of 0.0005 is about −66 dBFS.
        Assert.False(Run(0.0005, 10).Valid);
    }
}
