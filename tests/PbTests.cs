/*
 * Runs PbFile, PbCore and PbRecorder on WAV files and buffers built in memory. A generated log
 * sweep must give a flat response at its own level. Steps mode must keep steady tones that sweep
 * mode drops. Feeding through the recorder must give the same points as pushing straight into a
 * core. Each test writes its files into a private temp folder that Dispose deletes.
 */
using NAudio.Wave;
using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class PbTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("talrinor-pb").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string Wav(float[] stereo)
    {
        string path = Path.Combine(_dir, Guid.NewGuid() + ".wav");
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        w.WriteSamples(stereo, 0, stereo.Length);
        return path;
    }

    /// <summary>10 s log sweep 20 Hz – 20 kHz at −6 dBFS, then 1 s of silence.</summary>
    static float[] Sweep()
    {
        var g = new SweepGen(48000, 20, 20000, 10, -6);
        // Stereo 32-bit float takes 8 bytes per frame, so this buffer holds 11 s: the 10 s sweep
        // plus 1 s of silence.
        var bytes = new byte[48000 * 8 * 11];
        g.Read(bytes, 0, bytes.Length);
        var f = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
        return f;
    }

    [Fact]
    public void SweepFileGivesAFlatResponseAtItsLevel()
    {
        // Going by the next test, false selects sweep mode. Points(1) is the second channel.
        var core = PbFile.Analyze(Wav(Sweep()), false);
        Assert.NotEmpty(core.Points(1));
        var pts = core.Points(0);
        var bands = PbCore.Bands(pts);
        double refDb = bands[PbCore.RefBand];
        Assert.InRange(refDb, -6.5, -5.5);
        // Every band from index 8 to 28 must lie within ±1 dB of the reference band.
        for (int i = 8; i <= 28; i++)                 // 100 Hz … 10 kHz
            Assert.InRange(bands[i], refDb - 1, refDb + 1);
        // The top band lies above the sweep's 20 kHz end, so it never gets a value and stays NaN.
        Assert.True(double.IsNaN(PbCore.BandsPeak(pts)[^1]));   // 25 kHz: never reached
        Assert.InRange(PbCore.BandsPeak(pts)[PbCore.RefBand], -6.5, -5.5);
    }

    [Fact]
    public void StepsModeKeepsSteadyTonesThatTheSweepModeDiscards()
    {
        double[] tones = { 250, 1000, 4000 };
        // Three 2 s stereo tones. i / 96000 turns the frame index into the tone index, because
        // 96000 frames make 2 s.
        var x = new float[48000 * 2 * 2 * tones.Length];
        for (int i = 0; i < x.Length / 2; i++)
            x[2 * i] = x[2 * i + 1] = (float)(0.5 * Math.Sin(2 * Math.PI * tones[i / 96000] * i / 48000.0));
        string path = Wav(x);
        var steps = PbFile.Analyze(path, true).Points(0);
        var sweep = PbFile.Analyze(path, false).Points(0);
        for (int i = 0; i < tones.Length; i++)
        {
            // the middle second of each 2 s tone, away from the jumps between tones
            bool Mid(FrPoint p) => Math.Abs(p.T - (2 * i + 1)) <= 0.5;
            // Steps mode must give at least two points within 1 % of the tone, while sweep mode
            // must give none in that window.
            Assert.True(steps.Count(p => Mid(p) && Math.Abs(p.F / tones[i] - 1) < 0.01) >= 2, $"{tones[i]} Hz");
            Assert.DoesNotContain(sweep, Mid);
        }
    }

    [Fact]
    public void RecorderGivesTheSamePointsAsADirectPush()
    {
        var x = Sweep();
        var rec = new PbRecorder(new PbCore(48000));
        var direct = new PbCore(48000);
        for (int i = 0; i < x.Length; i += 1024)
        {
            // 1024 floats are 512 stereo frames. The last block may be shorter, so the frame count
            // comes from its length.
            var block = x[i..Math.Min(x.Length, i + 1024)];
            rec.Feed(block, block.Length / 2, 2);
            direct.Push(block, block.Length / 2, 2);
        }
        // Both paths are finished off before their points are compared for exact equality.
        rec.Stop();
        direct.Flush();
        Assert.NotEmpty(direct.Points(0));
        Assert.Equal(direct.Points(0), rec.Core.Points(0));
        Assert.Equal(direct.Points(1), rec.Core.Points(1));
    }
}
