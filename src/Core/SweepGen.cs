using System;
using NAudio.Wave;

namespace TalriNor.Core;

/// <summary>
/// Logarithmic sweep generator (Farina exponential). The instantaneous phase is
/// φ(t) = (2πf0·T/ln(f1/f0)) * (exp(t·ln(f1/f0)/T) − 1); the instantaneous
/// frequency therefore grows exponentially from f0 at t = 0 to f1 at t = T.
/// A 50 ms linear fade is applied at the start and at the end; after T the
/// output is silence. Output is stereo IEEE float with both channels equal.
/// </summary>
public sealed class SweepGen : IWaveProvider
{
    public WaveFormat WaveFormat { get; }
    public double Seconds { get { return _dur; } }
    /// <summary>
    /// Finished means every sweep sample has been produced, even if silence is still being served.
    /// </summary>
    public bool Finished { get { return _n >= (long)(_dur * _rate); } }

    private readonly double _f0, _ratio, _dur, _amp;
    private readonly int _rate;
    private long _n;
    private readonly double _lnr, _k;

    public SweepGen(int rate, double f0, double f1, double seconds, double levelDbfs)
    {
        _rate = rate; _f0 = f0; _ratio = f1 / f0; _dur = seconds;
        _lnr = Math.Log(_ratio);
        _k = 2 * Math.PI * f0 * seconds / _lnr;
        _amp = Math.Pow(10, levelDbfs / 20);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // count is assumed to be a multiple of 8 bytes: one stereo float frame. Any trailing odd
        // float is left unwritten.
        var pcm = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count));
        long total = (long)(_dur * _rate);
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            float s = 0;
            if (_n < total)
            {
                double t = _n / (double)_rate;
                double ph = _k * (Math.Exp(t * _lnr / _dur) - 1.0);
                // The envelope ramps 0→1 over the first 50 ms and 1→0 over the last 50 ms. Max(0,
                // env) guards t slightly past _dur.
                double env = Math.Min(1.0, Math.Min(t / FadeSec, (_dur - t) / FadeSec));
                s = (float)(_amp * Math.Max(0, env) * Math.Sin(ph));
                _n++;
            }
            pcm[i] = s;
            pcm[i + 1] = s;
        }
        // Always returns count, so the provider never signals end of stream. Callers check
        // Finished.
        return count;
    }

    /// <summary>Duration of the linear fade applied at both the start and the end of the sweep.</summary>
    public const double FadeSec = 0.05;
}
