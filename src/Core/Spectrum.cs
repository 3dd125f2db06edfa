/*
 * Provides the unscaled forward FFT used by PbCore.Frame and by Welch. Welch averages
 * Hann-windowed, zero-padded, mean-removed segments of a long signal into
 * amplitude-versus-frequency points.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TalriNor.Core;

/// <summary>
/// Spectral analysis utilities: in-place radix-2 Fft, Welch periodogram.
/// </summary>
public static class Spectrum
{
    /// <summary>
    /// Welch periodogram of x(fs): 16 s Hann segments, 50% overlap (up to 8 segs),
    /// 0.2–100 Hz; amplitude estimate in original amplitude units.
    /// </summary>
    public static List<Point> Welch(IList<float> x, double fs, double segSec = 16, double overlap = 0.5, double fMin = 0.2, double fMax = 100, int maxSegments = 8)
    {
        var pts = new List<Point>();
        int n = x.Count;
        int seg = (int)Math.Min(segSec * fs, n);
        // Fewer than two seconds of data returns an empty list.
        if (seg < (int)(2 * fs)) return pts;
        // Segments are zero-padded up to the next power of two, as Fft requires.
        int nfft = 1; while (nfft < seg) nfft <<= 1;
        var win = new double[seg]; double s2 = 0;
        // s2 is the plain window sum, so 2|X|/s2 below reads a sine's peak amplitude.
        for (int i = 0; i < seg; i++) { win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (seg - 1)); s2 += win[i]; }
        int hop = Math.Max(1, (int)(seg * (1 - overlap)));
        int nseg = Math.Min(maxSegments, (n - seg) / hop + 1);
        // off makes the last segment end exactly at the end of x, so any surplus is skipped at the
        // start. Example: fs = 1000 and 60 s give seg 16000, nfft 16384, hop 8000, nseg 6 and off
        // 4000.
        int off = (n - seg) - (nseg - 1) * hop;
        int half = nfft / 2;
        var p = new double[half + 1];
        // Analysis buffers are reused across segments and cleared for each one.
        var re = new double[nfft];
        var im = new double[nfft];
        for (int s = 0; s < nseg; s++)
        {
            int o = off + s * hop;
            // Removing each segment's mean keeps DC out of the lowest bins.
            double mean = 0; for (int i = 0; i < seg; i++) mean += x[o + i]; mean /= seg;
            Array.Clear(re);
            Array.Clear(im);
            for (int i = 0; i < seg; i++) re[i] = (x[o + i] - mean) * win[i];
            Fft(re, im);
            for (int k = 0; k <= half; k++)
            {
                double a = 2.0 * Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / s2;
                // Squared amplitudes are summed, so the result is the RMS of the per-segment
                // amplitudes.
                p[k] += a * a;
            }
        }
        // k starts at 1, skipping the DC bin.
        for (int k = 1; k <= half; k++)
        {
            double f = k * fs / nfft;
            if (f < fMin || f > fMax) continue;
            pts.Add(new Point(f, Math.Sqrt(p[k] / nseg)));
        }
        return pts;
    }

    /// <summary>
    /// In-place radix-2 Cooley-Tukey. n must be a power of two.
    /// </summary>
    public static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation: j tracks i with its bits reversed, and each pair is swapped
        // only once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle gives the forward transform, and no 1/n scaling is applied.
            double ang = -2 * Math.PI / len;
            double cos = Math.Cos(ang), sin = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                // The twiddle starts at 1 and is rotated by the stage angle after each butterfly.
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tr = re[b] * cr - im[b] * ci;
                    double ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    (cr, ci) = (cr * cos - ci * sin, cr * sin + ci * cos);
                }
            }
        }
    }
}
