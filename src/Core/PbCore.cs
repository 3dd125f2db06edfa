/*
 * Tracks a sine sweep (or stepped tones) in streamed audio and turns it into frequency and level
 * points for each channel. Push can halve the sample rate with a 63-tap FIR. Emit fills a ring of
 * N samples and calls Frame every N/4 samples. Frame finds the strongest band of bins and its SNR
 * and queues a Raw. FinalizeFrame turns a Raw into an FrPoint once three later frames exist, or
 * when Flush runs. Raws, Points and Peak are touched under _lock, which the readers also take, and
 * Bands and BandsPeak reduce a point set to 33 bands a tenth of a decade apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriNor.Core;

/// <summary>
/// 掃頻追蹤分析器。每個聲道的輸入在必要時先做 2 倍降頻，再逐帧做 Hann 視窗 FFT，
/// 找出最強的掃頻音 bin。通過 SNR 門檻的帧以加權質心估算頻率與電平，累積成 FrPoint。
/// GUI 端只讀 Points / Bands / PeakDb。
/// </summary>
public sealed class PbCore
{
    /// <summary>
    /// Index into Centers and Labels of the 1 kHz band, since Centers starts at n = -18.
    /// </summary>
    public const int RefBand = 18;             // 1 kHz（Centers 中 n=0）
    private const double MinRateOctPerS = 0.02; // 掃頻速率下限（倍頻/s）
    /// <summary>
    /// Frame compares against this as a power ratio, 10^(20/10) = 100.
    /// </summary>
    private const double MinSnrDb = 20;         // SNR 低於此(20 dB)的帧不產生點
    private readonly object _lock = new();
    public int Fs { get; }                      // 輸入取樣率
    public int Fd { get; }                      // 解碼後取樣率
    public int N { get; }                       // FFT 點數
    public bool StepsMode { get; set; }         // true=步進訊號：不檢查掃頻速率、不加寬搜尋窗
    /// <summary>
    /// _dec is the decimation factor (1 or 2) and _hop the frame step (N/4, so frames overlap 75%);
    /// _lo and _hi bound the bins searched for the tone.
    /// </summary>
    private readonly int _dec, _hop, _half, _lo, _hi;
    /// <summary>
    /// _bw is the bin width in Hz; _sw2 is the sum of squared window values, used to turn bin power
    /// back into sine amplitude.
    /// </summary>
    private readonly double _bw, _sw2;
    private readonly double[] _win, _h;
    private readonly int[] _hw;                 // 各 bin 的搜尋半寬

    private sealed class Chan
    {
        public readonly List<Raw> Raws = new();
        public readonly List<FrPoint> Points = new();
        public double[] Hist = Array.Empty<double>();
        public double[] Ring = Array.Empty<double>();
        public int HPos, Phase, RPos;
        public long Total;
        public int Finalized;
        public double Peak;
    }
    private readonly Chan[] _ch;
    public int Channels { get; }
    public PbCore(int fs, int channels = 2)
    {
        Fs = fs;
        Channels = Math.Clamp(channels, 1, 2);
        // fs ≥ 160 kHz 時先以 63 階 Kaiser 窗 half-band FIR 做 2 倍降頻。
        _dec = fs >= 160000 ? 2 : 1;
        Fd = fs / _dec;
        // Example: at fs = 48000, 0.6·48000 = 28800, so N = 32768, bin width about 1.46 Hz, hop
        // 8192 and _lo = 9; 27 kHz exceeds Nyquist, so _hi is clamped to _half = 16384.
        int n = 1; while (n < 0.6 * Fd) n <<= 1;   // N：不小於 0.6·Fd 的 2 的冪
        N = n; _hop = N / 4; _half = N / 2;
        _bw = (double)Fd / N;
        _lo = (int)(14 / _bw);
        _hi = Math.Min(_half, (int)(27000 / _bw));
        _win = new double[N]; double s2 = 0;
        for (int i = 0; i < N; i++) { _win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1)); s2 += _win[i] * _win[i]; }
        _sw2 = s2;
        _hw = new int[_half + 1];
        // Half-width is about 6% of the bin index (k = 1000 gives 60 bins), never below 3, so the
        // searched width is roughly constant in relative terms.
        for (int k = 0; k <= _half; k++) _hw[k] = Math.Max(3, (int)(0.06 * k));
        _h = new double[63];
        // Windowed-sinc lowpass with cutoff 0.24 of the input rate, just below the 0.25 that
        // becomes the new Nyquist after halving; mm = 31 is the centre tap.
        double fc = 0.24, ss = 0; int mm = 31;
        for (int i = 0; i < 63; i++)
        {
            double t = i - mm;
            double s = t == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * t) / (Math.PI * t);
            double a = 2.0 * i / 62 - 1;
            // Kaiser window with beta 9, where a runs from -1 to 1 across the taps.
            double w = Bessel0(9 * Math.Sqrt(Math.Max(0, 1 - a * a))) / Bessel0(9);
            _h[i] = s * w; ss += _h[i];
        }
        // Taps are scaled to sum to 1, giving unity gain at DC.
        for (int i = 0; i < 63; i++) _h[i] /= ss;
        _ch = new Chan[Channels];
        // Hist is the FIR delay line and Ring holds the last N decimated samples.
        for (int c = 0; c < Channels; c++) _ch[c] = new Chan { Hist = new double[63], Ring = new double[N] };
    }
    /// <summary>
    /// Power series for the modified Bessel function I0: each term multiplies the previous one by
    /// (x/2k)^2, summed over 39 terms.
    /// </summary>
    private static double Bessel0(double x) { double s = 1, t = 1; for (int k = 1; k < 40; k++) { t *= (x / (2 * k)) * (x / (2 * k)); s += t; } return s; }
    /// <summary>
    /// 第一聲道已處理的累計秒數。
    /// </summary>
    public double Seconds { get { lock (_lock) return (double)_ch[0].Total * _dec / Fs; } }
    /// <summary>尖峰 dB（每次 Push 以 0.97 衰減的包絡）。</summary>
    public double PeakDb(int ch) { lock (_lock) return 20 * Math.Log10(Math.Max(_ch[ch].Peak, 1e-9)); }
    public int PointCount { get { lock (_lock) return _ch.Max(c => c.Points.Count); } }
    public FrPoint[] Points(int ch) { lock (_lock) return _ch[ch].Points.ToArray(); }
    /// <summary>
    /// 推入一段交錯樣本。
    /// </summary>
    public void Push(float[] interleaved, int frames, int channels)
    {
        // Channels beyond those this core was built for are ignored, but samples are read with the
        // caller's stride.
        for (int c = 0; c < Channels && c < channels; c++)
        {
            Chan st = _ch[c];
            double peak = 0;
            for (int i = 0; i < frames; i++)
            {
                double x = interleaved[i * channels + c];
                // The peak is taken from the input before decimation.
                double ax = Math.Abs(x); if (ax > peak) peak = ax;
                if (_dec == 1) { Emit(c, st, x); continue; }
                // Every input sample enters the delay line, but only every _dec-th one produces an
                // output, which is the decimation itself.
                st.Hist[st.HPos] = x; if (++st.HPos == st.Hist.Length) st.HPos = 0;
                if (++st.Phase >= _dec)
                {
                    st.Phase = 0;
                    // HPos points at the oldest sample, so stepping back from it visits the newest
                    // first; the taps are symmetric, so the direction does not change y.
                    double y = 0; int j = st.HPos;
                    for (int k = 0; k < _h.Length; k++) { if (--j < 0) j = st.Hist.Length - 1; y += _h[k] * st.Hist[j]; }
                    Emit(c, st, y);
                }
            }
            // The held peak decays by 0.97 per Push call, so the decay speed depends on block
            // size; a higher block peak replaces it.
            lock (_lock) st.Peak = Math.Max(peak, st.Peak * 0.97);
        }
    }
    private void Emit(int c, Chan st, double y)
    {
        // The & (N - 1) wrap relies on N being a power of two, which the constructor ensures.
        st.Ring[st.RPos] = y; st.RPos = (st.RPos + 1) & (N - 1); st.Total++;
        // The first frame runs when the ring first fills, then every _hop samples.
        if (st.Total >= N && (st.Total - N) % _hop == 0) Frame(c, st);
    }
    private void Frame(int c, Chan st)
    {
        // 取 ring 最新 N 點加窗做 FFT
        var re = new double[N]; var im = new double[N];
        // RPos is the next write slot and so the oldest sample, which puts the unrolled frame in
        // time order.
        int start = st.RPos;
        for (int i = 0; i < N; i++) re[i] = st.Ring[(start + i) & (N - 1)] * _win[i];
        Spectrum.Fft(re, im);
        var p = new double[_half + 1];
        for (int k = 0; k <= _half; k++) p[k] = re[k] * re[k] + im[k] * im[k];
        // Prefix sums: cs[b] - cs[a] is the power in bins a to b-1, so each window sum below costs
        // O(1).
        var cs = new double[_half + 2];
        for (int k = 0; k <= _half; k++) cs[k + 1] = cs[k] + p[k];
        int kStar = _lo; double best = -1;
        for (int k = _lo; k < _hi; k++)
        {
            int hw = _hw[k];
            double w = cs[Math.Min(k + hw + 1, _half + 1)] - cs[Math.Max(k - hw, 0)];
            if (w > best) { best = w; kStar = k; }
        }
        // Noise floor is the median of every fourth bin in the search range; m equals the count of
        // such bins, ceil((_hi - _lo) / 4).
        int m = Math.Max(1, (_hi - _lo + 3) / 4); var v = new double[m]; int n = 0;
        for (int k = _lo; k < _hi && n < m; k += 4) v[n++] = p[k];
        Array.Sort(v, 0, n);
        double med = n > 0 ? v[n / 2] : 0;
        // Compares the window's power with what the noise floor would give over the same number of
        // bins.
        double snr = best / Math.Max(1e-30, med * (2 * _hw[kStar] + 1));
        // Time of the frame centre, in seconds at the decimated rate.
        double t = (st.Total - N / 2.0) / Fd;
        var r = new Raw { T = t, K = kStar, Snr = snr, Med = med,
                          P = snr >= Math.Pow(10.0, MinSnrDb / 10.0) ? p : null };
        lock (_lock)
        {
            // Raws keep T and K for every frame, because FinalizeFrame reads up to three later
            // neighbours to estimate the sweep rate.
            st.Raws.Add(r);
            while (st.Finalized + 3 < st.Raws.Count)   // 延後結算：±3 帧後才把結果釋出去畫
                FinalizeFrame(st, st.Finalized++);
        }
    }
    private sealed class Raw { public double T, Med; public int K; public double Snr; public double[] P; }

    /// <summary>
    /// 把末尾尚未達 ±3 帧前視的帧一次結算（錄檔結束時呼叫）。
    /// </summary>
    public void Flush()
    {
        lock (_lock)
        {
            foreach (var st in _ch)
                while (st.Finalized < st.Raws.Count) FinalizeFrame(st, st.Finalized++);
        }
    }

    private void FinalizeFrame(Chan st, int i)
    {
        Raw r = st.Raws[i]; double[] p = r.P; r.P = null!;  // 頻譜用完即釋放
        if (p == null) return;  // SNR 門檻以下的帧不產生點
        // Neighbours up to three frames on each side, clipped at the list ends.
        int a = Math.Max(0, i - 3), b = Math.Min(st.Raws.Count - 1, i + 3);
        double dt = st.Raws[b].T - st.Raws[a].T;
        double dk = Math.Abs(st.Raws[b].K - st.Raws[a].K);
        // Octaves per second: dk/K approximates the change in ln f, then division by ln 2 and dt.
        // Example at 48 kHz: K = 1000, dk = 60 over 6 hops (about 1.02 s) gives 0.06/0.693/1.02 ≈
        // 0.085, above the 0.02 floor. With a single frame b == a and the rate is 0.
        double rate = b > a ? dk / Math.Max(1, r.K) / Math.Log(2) / dt : 0;
        // 非步進模式：掃頻速率過低的帧捨棄。
        if (!StepsMode && rate < MinRateOctPerS) return;
        double dF = b > a ? dk * _bw / dt : 0;
        // W is how far in Hz the tone moves during one FFT frame of N/Fd seconds; steps mode
        // treats the tone as stationary.
        double W = StepsMode ? 0 : dF * N / Fd;
        // 搜尋半寬依帧間頻率移動量加寬；加權質心最多迭代三次。
        int siw = Math.Max(_hw[r.K], (int)Math.Ceiling(W / 2 / _bw * 1.25) + 6);
        int c = r.K;
        int lo = 0, hi = 0;
        for (int iter = 0; iter < 3; iter++)
        {
            lo = Math.Max(0, c - siw); hi = Math.Min(_half, c + siw);
            double sw = 0, sk = 0;
            for (int j = lo; j <= hi; j++)
            {
                double pd = Math.Max(p[j] - r.Med, 0.0);  // 扣除中值雜訊基底
                sw += pd; sk += j * pd;
            }
            // Stops when no bin rises above the noise floor or when the centre stops moving.
            if (sw <= 0) break;
            int nk = (int)Math.Round(sk / sw);
            if (nk == c) break;
            c = nk;
        }
        // The final centroid uses the window around the last centre, even if the loop ended
        // without converging.
        lo = Math.Max(0, c - siw); hi = Math.Min(_half, c + siw);
        double wSum = 0, kSum = 0;
        for (int j = lo; j <= hi; j++)
        {
            double pd = Math.Max(p[j] - r.Med, 0.0);
            wSum += pd; kSum += j * pd;
        }
        if (wSum <= 0) return;
        double f = kSum / wSum * _bw;
        // By Parseval, a sine of amplitude A puts N·A²·_sw2/4 of power into the positive bins, so
        // this yields 20·log10(A), and amplitude 1 reads 0 dB.
        double db = 10 * Math.Log10(4 * wSum / (N * _sw2));
        st.Points.Add(new FrPoint(r.T, f, db));
    }
    /// <summary>
    /// 33 centres at 10^(n/10) kHz for n = -18..14, about 15.8 Hz to 25.1 kHz, matching Labels one
    /// to one.
    /// </summary>
    public static readonly double[] Centers = Enumerable.Range(-18, 33).Select(n => 1000.0 * Math.Pow(10, n / 10.0)).ToArray();
    public static readonly string[] Labels = { "16", "20", "25", "31.5", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800", "1k", "1.25k", "1.6k", "2k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k", "10k", "12.5k", "16k", "20k", "25k" };

    /// <summary>Per-band PEAK dB over an arbitrary point set: the largest dB of the
    /// points within ±0.05 dec of each band center, NaN for an empty band.</summary>
    public static double[] BandsPeak(FrPoint[] pts)
    {
        var o = new double[Centers.Length];
        Array.Fill(o, double.NaN);
        foreach (FrPoint q in pts)
            for (int i = 0; i < Centers.Length; i++)
            {
                double c = Centers[i];
                // Bands are half-open and span ±0.05 decade, so neighbours meet without overlap
                // and a point matches at most one band, hence the break.
                if (q.F < c * Math.Pow(10, -0.05) || q.F >= c * Math.Pow(10, 0.05)) continue;
                if (double.IsNaN(o[i]) || q.Db > o[i]) o[i] = q.Db;
                break;
            }
        return o;
    }

    /// <summary>
    /// Per-band estimate over the points within ±0.05 dec of each band center:
    /// the intercept (at f = center) of a linear fit of dB over log10(f/center)
    /// when there are at least 3 points spread wide enough, otherwise the mean dB;
    /// NaN for an empty band.
    /// </summary>
    public static double[] Bands(FrPoint[] pts)
    {
        var o = new double[Centers.Length];
        for (int i = 0; i < Centers.Length; i++)
        {
            double c = Centers[i], lo = c * Math.Pow(10, -0.05), hi = c * Math.Pow(10, 0.05);
            double sx = 0, sy = 0, sxx = 0, sxy = 0, xmin = double.MaxValue, xmax = double.MinValue;
            int n = 0;
            foreach (FrPoint q in pts)
            {
                if (q.F < lo || q.F >= hi) continue;
                // x is the offset from the centre in decades, within [-0.05, 0.05).
                double x = Math.Log10(q.F / c);
                sx += x; sy += q.Db; sxx += x * x; sxy += x * q.Db; n++;
                if (x < xmin) xmin = x;
                if (x > xmax) xmax = x;
            }
            if (n == 0) { o[i] = double.NaN; continue; }
            double den = n * sxx - sx * sx;
            // The fit needs at least 3 points spread over more than a fifth of the band's 0.1
            // decade. Example: points at x = -0.03, 0, 0.03 with -1, 0 and 1 dB give a slope of
            // about 33 and an intercept of 0.
            if (n >= 3 && xmax - xmin > 0.02 && Math.Abs(den) > 1e-12)
            {
                double slope = (n * sxy - sx * sy) / den;
                double intercept = (sy - slope * sx) / n;
                o[i] = intercept;
            }
            else
            {
                o[i] = sy / n;  // fallback：樣本過少或 f 分布過窄
            }
        }
        return o;
    }
}
