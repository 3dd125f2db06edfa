namespace TalriNor.Core;

/// <summary>Ena meritev azimuta.</summary>
public sealed class AzimuthResult
{
    public bool Valid;
    public double FreqHz;
    public double LevelLDb, LevelRDb;   // dBFS
    public double SumDb;
    public double PhaseDeg;
    public double DelayUs;
    public double PeakLDb, PeakRDb;     // vrh v oknu
}

/// <summary>
/// Merilnik azimuta + faze za stereo glavo: FFT obeh kanalov s Hann oknom,
/// vrh v pasu okrog nominalne frekvence, faza iz križnega spektra L·R*,
/// glajena z eksponentnim povprečjem enotskega fazorja.
/// </summary>
public sealed class AzimuthCore
{
    private readonly int _rate, _n, _hop, _ch;
    private readonly float[] _l, _r;
    private readonly double[] _win;
    private readonly double[] _re1, _im1, _re2, _im2;   // stalne tabele za FFT L in R
    /// <summary>
    /// The window sum is kept but Analyze scales by 32/(3N²) instead.
    /// </summary>
    private readonly double _sw;      // vsota okna
    private int _pos, _filled, _since;
    private float _pkL, _pkR;
    private bool _have;
    private double _ux, _uy;          // EMA enotski fazor
    private double _dbL, _dbR, _dbS, _fHz;

    /// <summary>Nominalna frekvenca (Hz) za ±8% pas merjenja; 0 = privzeti
    /// pas 5–18 kHz.</summary>
    public double NominalHz { get; set; }
    public int Rate => _rate;
    public int Channels => _ch;

    public AzimuthCore(int rate, int channels)
    {
        _rate = rate;
        _ch = channels;
        // Smallest power of two at or above rate/6, about 0.17 s of audio: 48000/6 = 8000 gives
        // 8192.
        _n = 1; while (_n < rate / 6) _n <<= 1;   // ~8192 @ 48 k, 16384 @ 96 k, 32768 @ 192 k
        // 75 % overlap: one analysis every N/4 samples once the buffer is full.
        _hop = _n / 4;
        _l = new float[_n]; _r = new float[_n];
        _win = new double[_n];
        double s = 0;
        // Symmetric Hann window over N-1, so the first and last weights are exactly zero.
        for (int i = 0; i < _n; i++) { _win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_n - 1)); s += _win[i]; }
        _sw = s;                          // Σ w
        // stalne tabele za FFT, brez alokacij v Analyze
        _re1 = new double[_n]; _im1 = new double[_n];
        _re2 = new double[_n]; _im2 = new double[_n];
    }

    private readonly object _lock = new();
    private AzimuthResult _last = new();

    /// <summary>Zadnja meritev (varno iz drugih niti).</summary>
    public AzimuthResult Latest { get { lock (_lock) return _last; } }

    /// <summary>Pobriše zadnjo meritev in glajenje.</summary>
    public void Reset()
    {
        lock (_lock) _last = new AzimuthResult();
        // Clearing _have makes the next valid analysis seed the averages instead of blending with
        // old values.
        _have = false;
    }

    public void Process(float[] buf, int n, int ch)
    {
        // Mono input is ignored; only the first two interleaved channels are used.
        if (ch < 2) return;
        for (int i = 0; i < n; i++)
        {
            float l = buf[i * ch], r = buf[i * ch + 1];
            _l[_pos] = l; _r[_pos] = r;
            float al = Math.Abs(l), ar = Math.Abs(r);
            if (al > _pkL) _pkL = al;
            if (ar > _pkR) _pkR = ar;
            if (++_pos >= _n) _pos = 0;
            if (_filled < _n) _filled++;
            // No analysis runs until a full window is collected, then one runs every hop.
            if (++_since >= _hop && _filled >= _n) { _since = 0; Analyze(); }
        }
    }

    /// <summary>Kopija zadnjih vzorcev L in R; vrne število kopiranih.</summary>
    public int Snapshot(float[] l, float[] r)
    {
        int m = Math.Min(Math.Min(l.Length, r.Length), Math.Min(_filled, _n));
        // Returns the newest m samples in time order; adding _n before the modulo keeps the index
        // non-negative.
        int start = (_pos - m + _n) % _n;
        for (int i = 0; i < m; i++)
        {
            int k = start + i; if (k >= _n) k -= _n;
            l[i] = _l[k]; r[i] = _r[k];
        }
        return m;
    }

    /// <summary>
    /// Floored at 1e-9, so silence reads -180 dB instead of negative infinity.
    /// </summary>
    private static double Db(double a) => 20 * Math.Log10(Math.Max(a, 1e-9));

    private void Analyze()
    {
        double P(int k) => _re1[k] * _re1[k] + _im1[k] * _im1[k] + _re2[k] * _re2[k] + _im2[k] * _im2[k];

        int n = _n;
        // okno na krožni buffer, od najstarejšega vzorca naprej
        for (int i = 0; i < n; i++)
        {
            // Starting at _pos puts the oldest sample at window index 0.
            int k = _pos + i; if (k >= n) k -= n;
            double w = _win[i];
            _re1[i] = _l[k] * w; _im1[i] = 0;
            _re2[i] = _r[k] * w; _im2[i] = 0;
        }
        Spectrum.Fft(_re1, _im1);
        Spectrum.Fft(_re2, _im2);

        double binHz = (double)_rate / n;
        double nom = NominalHz;
        // pas okrog nominalne ±8 % (sicer 5–18 kHz)
        double lo = nom > 0 ? nom * 0.92 : 5000, hi = nom > 0 ? nom * 1.08 : 18000;
        // The band top stays below 0.47 of the rate, just under Nyquist.
        hi = Math.Min(hi, _rate * 0.47);
        // Eight bins are kept clear at each end so the ±6 and ±2 bin neighbourhoods below never go
        // out of range.
        int bmin = Math.Max(8, (int)Math.Ceiling(lo / binHz));
        int bmax = Math.Min(n / 2 - 8, (int)Math.Floor(hi / binHz));

        float pkL = _pkL, pkR = _pkR;
        // Peaks are reset each analysis, so they cover only the samples since the previous hop.
        _pkL = 0; _pkR = 0;
        var res = new AzimuthResult { Valid = false, PeakLDb = Db(pkL), PeakRDb = Db(pkR) };
        // Too narrow a band, e.g. a nominal frequency near Nyquist, publishes an invalid result
        // and resets smoothing.
        if (bmax <= bmin + 8) { Publish(res, false); return; }

        // vrh skupne moči L² + R²
        int bk = bmin;
        double best = -1;
        for (int k = bmin; k <= bmax; k++)
        {
            double m = _re1[k] * _re1[k] + _im1[k] * _im1[k] + _re2[k] * _re2[k] + _im2[k] * _im2[k];
            if (m > best) { best = m; bk = k; }
        }
        // šumni pod: povprečna moč v pasu izven vrha
        double noise = 0; int cnt = 0;
        for (int k = bmin; k <= bmax; k++)
            if (Math.Abs(k - bk) > 6)
            {
                noise += _re1[k] * _re1[k] + _im1[k] * _im1[k] + _re2[k] * _re2[k] + _im2[k] * _im2[k];
                cnt++;
            }
        // The 1e-30 floor keeps the noise test defined when the whole band is near the peak.
        noise = cnt > 0 ? noise / cnt : 1e-30;

        // križni spekter L·R* ter moči L, R in L+R v vrh ±2 bina
        double sx = 0, sy = 0, powL = 0, powR = 0, powS = 0;
        for (int k = bk - 2; k <= bk + 2; k++)
        {
            double ar = _re1[k], ai = _im1[k];
            double br = _re2[k], bi = _im2[k];
            sx += ar * br + ai * bi;
            sy += ai * br - ar * bi;
            powL += ar * ar + ai * ai;
            powR += br * br + bi * bi;
            double qr = ar + br, qi = ai + bi;
            powS += qr * qr + qi * qi;
        }

        // amplituda iz moči okrog vrha; faktor 32/(3N²) za Hann okno
        double scale = 32.0 / (3.0 * n * n);
        double ampL = Math.Sqrt(powL * scale);
        double ampR = Math.Sqrt(powR * scale);
        double ampS = Math.Sqrt(powS * scale);

        // oba kanala nad pragom in vrh dovolj nad šumom
        if (!(ampL > 0.001 && ampR > 0.001 && powL + powR > 100 * noise * 5))
            { Publish(res, false); return; }

        double mag = Math.Sqrt(sx * sx + sy * sy);
        if (mag <= 0) { Publish(res, false); return; }
        // enotski fazor
        double cu = sx / mag, cv = sy / mag;
        double dbL = Db(ampL), dbR = Db(ampR), dbS = Db(ampS);

        // parabolična interpolacija vrha v logaritmu moči
        double fHz = bk * binHz;
        double l0 = Math.Log(Math.Max(P(bk - 1), 1e-30));
        double l1 = Math.Log(Math.Max(P(bk), 1e-30));
        double l2 = Math.Log(Math.Max(P(bk + 1), 1e-30));
        double den = l0 - 2 * l1 + l2;
        if (Math.Abs(den) > 1e-12)
            fHz = (bk + Math.Max(-0.5, Math.Min(0.5, 0.5 * (l0 - l2) / den))) * binHz;
        if (!_have)
        {
            _ux = cu; _uy = cv; _dbL = dbL; _dbR = dbR; _dbS = dbS; _fHz = fHz;
            _have = true;
        }
        else
        {
            // Exponential averaging with weight 0.4 on the new reading; averaging the phasor
            // rather than the angle avoids wrap at ±180°.
            _ux = 0.6 * _ux + 0.4 * cu;
            _uy = 0.6 * _uy + 0.4 * cv;
            _dbL = 0.6 * _dbL + 0.4 * dbL;
            _dbR = 0.6 * _dbR + 0.4 * dbR;
            _dbS = 0.6 * _dbS + 0.4 * dbS;
            _fHz = 0.6 * _fHz + 0.4 * fHz;
        }

        double ang = Math.Atan2(_uy, _ux) * 180.0 / Math.PI;
        // Example: 90° at 10 kHz is 0.25 of a period, 25 µs.
        double delayUs = ang / (360.0 * _fHz) * 1e6;

        var result = new AzimuthResult
        {
            Valid = true,
            FreqHz = _fHz,
            LevelLDb = _dbL,
            LevelRDb = _dbR,
            SumDb = _dbS,
            PhaseDeg = ang,
            DelayUs = delayUs,
            PeakLDb = Db(pkL),
            PeakRDb = Db(pkR),
        };
        Publish(result, true);
    }

    private void Publish(AzimuthResult r, bool valid)
    {
        // Any invalid result drops the smoothing, so averaging restarts after a dropout.
        if (!valid) _have = false;
        lock (_lock) _last = r;
    }
}
