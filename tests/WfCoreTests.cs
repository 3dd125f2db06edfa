/*
 * Drives WfCore with tones generated in 512-frame blocks and checks its snapshot and raw stream.
 * The tests cover the speed offset, the level, weighted and unweighted flutter, the weighting's
 * damping at 40 Hz, channel selection, the reset after a signal gap and a 3150 Hz tone at 96 kHz.
 */
using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class WfCoreTests
{
    /// <summary>Feeds a tone whose phase accumulates 2π·f(t)/fs, in 512-frame blocks.</summary>
    static void Feed(WfCore core, int fs, double seconds, Func<double, double> f, double amp = 0.316,
        int ch = 2, int channel = 0, bool silent = false)
    {
        var buf = new float[512 * ch];
        long total = (long)(seconds * fs);
        double ph = 0;
        for (long i = 0; i < total; i += 512)
        {
            Array.Clear(buf);
            for (int k = 0; k < 512; k++)
            {
                double t = (i + k) / (double)fs;
                buf[k * ch] = silent ? 0 : (float)(amp * Math.Sin(ph));
                // Accumulating phase from f(t) keeps the waveform continuous while the frequency
                // changes, as real wow does.
                ph += 2 * Math.PI * f(t) / fs;
            }
            core.Process(buf, 512, ch, channel);
        }
    }

    /// <summary>
    /// The tone runs 0.5 % fast with a ±0.1 % sinusoidal deviation at the given rate. That
    /// deviation has an RMS of 0.1/√2 = 0.0707 % and a peak of 0.1 %.
    /// </summary>
    static double Mod(double t, double rate) => 3000 * (1 + 0.005 + 0.001 * Math.Sin(2 * Math.PI * rate * t));

    [Fact]
    public void MeasuresSpeedLevelAndFlutterOfAFourHertzWow()
    {
        var core = new WfCore(48000, 3000);
        Feed(core, 48000, 8, t => Mod(t, 4));
        var s = core.Snapshot;
        Assert.True(s.Valid);
        Assert.False(s.Settling);
        Assert.InRange(s.SpeedPct, 0.48, 0.52);
        // An amplitude of 0.316 is 20·log10(0.316) ≈ −10 dBFS.
        Assert.InRange(s.LevelDb, -10.5, -9.5);
        Assert.InRange(s.Wrms, 0.0707 * 0.9, 0.0707 * 1.1);
        Assert.InRange(s.Wpeak, 0.100 * 0.85, 0.100 * 1.15);
        Assert.InRange(s.Urms, 0.0707 * 0.9, 0.0707 * 1.1);
        var raw = new List<float>();
        core.DrainRaw(raw);
        // 8 s at 400 Hz is 3200 samples. The second drain adds nothing, so the count stays the
        // same.
        Assert.InRange(raw.Count, 3168, 3232);
        Assert.InRange(raw.Average(), 0.48, 0.52);
        core.DrainRaw(raw);
        Assert.InRange(raw.Count, 3168, 3232);
    }

    [Fact]
    public void WeightingDampsFlutterAtFortyHertz()
    {
        var core = new WfCore(48000, 3000);
        Feed(core, 48000, 8, t => Mod(t, 40));
        var s = core.Snapshot;
        Assert.InRange(s.Urms, 0.0707 * 0.9, 0.0707 * 1.1);
        // At 40 Hz the weighted RMS must be 0.22 to 0.4 times the unweighted RMS.
        Assert.InRange(s.Wrms / s.Urms, 0.22, 0.4);   // IEC 60386: about −10 dB at 40 Hz
    }

    [Fact]
    public void ToneOnlyCountsOnTheChosenChannelAndAfterAGapSettlesAgain()
    {
        var other = new WfCore(48000, 3000);
        // Feed writes only channel 0, so a core reading channel 1 sees silence.
        Feed(other, 48000, 3, t => 3000, channel: 1);
        Assert.False(other.Snapshot.Valid);

        var core = new WfCore(48000, 3000);
        Feed(core, 48000, 3, t => 3000, silent: true);
        Assert.False(core.Snapshot.Valid);
        // 4 s of tone is past SettleN (800 samples at 400 Hz, or 2 s), so the result is valid and
        // settled.
        Feed(core, 48000, 4, t => 3000);
        Assert.True(core.Snapshot.Valid);
        Assert.False(core.Snapshot.Settling);
        Feed(core, 48000, 0.5, t => 3000, silent: true);
        // The half-second of silence resets the run of good samples, so the result is invalid at
        // once.
        Assert.False(core.Snapshot.Valid);
        Feed(core, 48000, 1, t => 3000);
        Assert.True(core.Snapshot.Valid);
        // 1 s after the gap is past ValidMin but short of SettleN again, so the result is valid
        // but still settling.
        Assert.True(core.Snapshot.Settling);
    }

    [Fact]
    public void ReadsNoOffsetForA3150ToneAt96k()
    {
        var core = new WfCore(96000, 3150);
        Feed(core, 96000, 4, t => 3150);
        Assert.InRange(core.Snapshot.SpeedPct, -0.02, 0.02);
    }
}
