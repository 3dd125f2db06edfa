using System;
using NAudio.Wave;

namespace TalriNor.Core;

/// <summary>
/// Decouples audio callbacks from analysis: sample blocks are queued into a bounded
/// BlockingCollection (2048 entries, excess is dropped) and pushed into PbCore on
/// a background thread.
/// </summary>
public sealed class PbRecorder : IDisposable
{
    public PbCore Core { get; }
    /// <summary>
    /// Capacity 2048. TryAdd returns false when full, so audio callbacks never block and
    /// overflowing blocks are lost.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<(float[] buf, int n, int ch)> _q = new(2048);
    private readonly System.Threading.Thread _t;
    private bool _stopped;
    public PbRecorder(PbCore core)
    {
        Core = core;
        _t = new System.Threading.Thread(Work) { IsBackground = true, Name = "PbRecorder" };
        _t.Start();
    }

    public void Feed(float[] buf, int n, int ch)
    {
        // After Stop, late callbacks are dropped instead of throwing on the completed collection.
        if (_stopped) return;
        // A callback that passed the check while Stop completed the queue drops its block too.
        try { _q.TryAdd((buf, n, ch)); } catch (InvalidOperationException) { }
    }

    private void Work()
    {
        // Enumeration ends only after CompleteAdding once the queue is drained, so Stop's Join
        // waits for all queued blocks.
        foreach (var b in _q.GetConsumingEnumerable())
            Core.Push(b.buf, b.n, b.ch);
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _q.CompleteAdding();
        _t.Join();
        // Flush runs after Join so no Push races with final settlement.
        Core.Flush();
    }

    public void Dispose()
    {
        try { Stop(); }
        catch { }
    }
}

/// <summary>
/// Offline analysis of a recorded file.
/// </summary>
public static class PbFile
{
    /// <summary>Offline: push the whole file through PbCore then flush.</summary>
    public static PbCore Analyze(string path, bool stepsMode)
    {
        using var a = new AudioFileReader(path); int ch = a.WaveFormat.Channels, fs = a.WaveFormat.SampleRate;
        var core = new PbCore(fs, ch) { StepsMode = stepsMode };
        // Half a second of interleaved samples, rounded to a whole number of frames: 48 kHz stereo
        // gives 48000 floats.
        var buf = new float[fs * ch / 2 / ch * ch];
        int rd;
        while ((rd = a.Read(buf, 0, buf.Length)) > 0) core.Push(buf, rd / ch, ch);
        core.Flush(); return core;
    }
}
