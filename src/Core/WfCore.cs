using System;
using System.Collections.Generic;

namespace TalriNor.Core;

/// <summary>
/// Live wow &amp; flutter analysis of a test tone (3000 / 3150 Hz). The tone is mixed down with a
/// complex oscillator at refHz, low-pass filtered (800 Hz) and decimated to 4800 Hz; the phase step
/// between samples gives the instantaneous frequency, which is band-limited to 200 Hz and
/// decimated to 400 Hz. On that stream: the speed (mean), the unweighted deviation (0.5–200 Hz)
/// and the IEC 60386 weighted deviation (RMS and two-sigma peak over a sliding window).
/// Process runs on the audio thread; Snapshot and DrainRaw on the UI thread.
/// </summary>
public sealed class WfCore
{
    /// <summary>Rate of the raw speed stream that DrainRaw hands out.</summary>
    public const double RawFs = 400;
    private const double MidFs = 4800;
    private const int Block = 12;                    // MidFs / RawFs
    private const double FloorAmp = 0.00316;         // −50 dBFS
    private const double MaxDevPct = 10;             // tone within ±10 % of refHz
    private const int ValidMin = 8;                  // 20 ms of good blocks before Valid
    private const int Warm = 200;                    // 0.5 s for the weighting filters to settle
    private const int SettleN = 800;                 // 2 s: filters and window hold good data only
    private const int Win = 1200;                    // 3 s statistics window
    private const int SpeedN = 400;                  // 1 s speed average

    private readonly object _lock = new();
    private readonly double _refHz, _dph;
    private readonly int _dec;
    private readonly Biquad[] _bb, _bbQ, _aa;
    private readonly Biquad _hp, _bp;
    private double _ph, _pi = 1, _pq;                // oscillator phase, previous baseband sample
    private int _decPhase, _bn;
    private readonly double[] _bDev = new double[Block], _bAmp = new double[Block];
    private long _blocks;
    private int _run;                                // consecutive good 400 Hz samples
    private double _amp, _hold;
    private readonly List<float> _pending = new();
    private readonly double[] _w = new double[Win], _u = new double[Win], _spd = new double[SpeedN];
    private int _wPos, _wCount, _sPos, _sCount;

    public WfCore(int sampleRate, double refHz)
    {
        _refHz = refHz;
        _dph = 2 * Math.PI * refHz / sampleRate;
        _dec = Math.Max(1, (int)(sampleRate / MidFs));
        // 6th-order Butterworth: passes ±10 % offset plus 200 Hz sidebands, removes the 2·refHz image
        _bb = Butter(sampleRate, 800, 0.5176, 0.7071, 1.9319);
        _bbQ = Butter(sampleRate, 800, 0.5176, 0.7071, 1.9319);
        _aa = Butter(MidFs, 200, 0.5412, 1.3066);
        // IEC 60386 weighting: band-pass at 4 Hz (Q 0.33, ~6 dB/oct) after the 0.5 Hz high-pass
        _hp = Biquad.HighPass(RawFs, 0.5, 0.7071);
        _bp = Biquad.BandPass(RawFs, 4, 0.33);
    }

    private static Biquad[] Butter(double fs, double fc, params double[] qs)
        => Array.ConvertAll(qs, q => Biquad.LowPass(fs, fc, q));

    public void Process(float[] buf, int n, int ch, int channel)
    {
        lock (_lock)
        {
            for (int i = 0; i < n; i++)
            {
                double x = buf[i * ch + channel];
                var (s, c) = Math.SinCos(_ph);
                _ph += _dph;
                if (_ph > Math.PI) _ph -= 2 * Math.PI;
                double zi = x * c, zq = -x * s;
                foreach (var f in _bb) zi = f.Run(zi);
                foreach (var f in _bbQ) zq = f.Run(zq);
                if (++_decPhase < _dec) continue;
                _decPhase = 0;
                // phase step of z·conj(zprev) is the frequency offset from refHz
                double dphi = Math.Atan2(zq * _pi - zi * _pq, zi * _pi + zq * _pq);
                _pi = zi; _pq = zq;
                _bDev[_bn] = dphi * MidFs / (2 * Math.PI) / _refHz * 100;
                _bAmp[_bn] = 2 * Math.Sqrt(zi * zi + zq * zq);
                if (++_bn == Block) { _bn = 0; EndBlock(); }
            }
        }
    }

    /// <summary>One 400 Hz sample from the last 12 mid-rate samples.</summary>
    private void EndBlock()
    {
        _blocks++;
        double amp = 0, mean = 0;
        bool ok = true;
        for (int i = 0; i < Block; i++)
        {
            amp += _bAmp[i] / Block; mean += _bDev[i] / Block;
            if (Math.Abs(_bDev[i]) > MaxDevPct) ok = false;
        }
        ok &= amp >= FloorAmp;
        _amp = ok && _run > 0 ? _amp + 0.1 * (amp - _amp) : amp;
        if (!ok)
        {
            // gap: the next good sample starts over, the raw stream holds its last value
            _run = 0;
            _pending.Add((float)_hold);
            return;
        }
        if (_run == 0)
        {
            foreach (var f in _aa) f.Prime(mean, mean);
            _hp.Prime(mean, 0);
            _bp.Prime(0, 0);
            _wPos = _wCount = _sPos = _sCount = 0;
        }
        double y = 0;
        for (int i = 0; i < Block; i++)
        {
            y = _bDev[i];
            foreach (var f in _aa) y = f.Run(y);
        }
        _run++;
        _hold = y;
        _pending.Add((float)y);
        _spd[_sPos] = y; _sPos = (_sPos + 1) % SpeedN; _sCount = Math.Min(SpeedN, _sCount + 1);
        double u = _hp.Run(y), w = _bp.Run(u);
        if (_run <= Warm) return;
        _u[_wPos] = u; _w[_wPos] = w;
        _wPos = (_wPos + 1) % Win; _wCount = Math.Min(Win, _wCount + 1);
    }

    /// <summary>Appends the speed deviation (%, 400 Hz) produced since the last call.</summary>
    public void DrainRaw(List<float> raw)
    {
        lock (_lock)
        {
            raw.AddRange(_pending);
            _pending.Clear();
        }
    }

    public WfSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                var s = new WfSnapshot { Valid = _run >= ValidMin };
                s.Settling = s.Valid ? _run < SettleN : _blocks == 0;
                s.LevelDb = 20 * Math.Log10(Math.Max(_amp, 1e-9));
                double sp = 0;
                for (int i = 0; i < _sCount; i++) sp += _spd[i];
                s.SpeedPct = _sCount > 0 ? sp / _sCount : 0;
                s.SpeedHz = _refHz * (1 + s.SpeedPct / 100);
                if (_wCount == 0) return s;
                double ww = 0, uu = 0;
                var abs = new double[_wCount];
                for (int i = 0; i < _wCount; i++)
                {
                    ww += _w[i] * _w[i]; uu += _u[i] * _u[i];
                    abs[i] = Math.Abs(_w[i]);
                }
                s.Wrms = Math.Sqrt(ww / _wCount);
                s.Urms = Math.Sqrt(uu / _wCount);
                // two-sigma peak: the level |w| exceeds 5 % of the time
                Array.Sort(abs);
                s.Wpeak = abs[Math.Min(_wCount - 1, (int)(0.95 * _wCount))];
                return s;
            }
        }
    }

    /// <summary>Direct form I biquad (RBJ cookbook).</summary>
    private sealed class Biquad
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;
        private double _x1, _x2, _y1, _y2;

        private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
        { _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0; }

        private static (double c, double a) W(double fs, double f, double q)
        {
            double w = 2 * Math.PI * f / fs;
            return (Math.Cos(w), Math.Sin(w) / (2 * q));
        }

        public static Biquad LowPass(double fs, double f, double q)
        { var (c, a) = W(fs, f, q); return new((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + a, -2 * c, 1 - a); }

        public static Biquad HighPass(double fs, double f, double q)
        { var (c, a) = W(fs, f, q); return new((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + a, -2 * c, 1 - a); }

        /// <summary>Band-pass with 0 dB at f.</summary>
        public static Biquad BandPass(double fs, double f, double q)
        { var (c, a) = W(fs, f, q); return new(a, 0, -a, 1 + a, -2 * c, 1 - a); }

        /// <summary>Steady state for a constant input x with output y.</summary>
        public void Prime(double x, double y) { _x1 = _x2 = x; _y1 = _y2 = y; }

        public double Run(double x)
        {
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
            return y;
        }
    }
}
