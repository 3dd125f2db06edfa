/*
 * Draws a frequency-response plot from the series list that SetSeries stores. The x axis is
 * log-scaled from 10 Hz to 30 kHz, and the dB range on y is either fixed at −40 to +10 or fitted
 * to the data when auto is set. Each render recomputes layout, range and mapping, then draws the
 * grid, tick labels, axis titles, each series' curves and label, the channel key and the caption.
 * SetSeries and Refresh only invalidate the visual, and Caption and YTitle are plain properties,
 * so callers set them and then call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>Log-frequency Fr plot: Lch and Rch curves over a fixed or automatic dB range.</summary>
public sealed class FrChart : FrameworkElement
{
    /// <summary>
    /// Fixed x span; mr clamps frequencies below FMin to the left edge, while frequencies above
    /// FMax are not clamped and map past the right edge.
    /// </summary>
    const double FMin = 10, FMax = 30000;
    static readonly Typeface Mono = new(new FontFamily("JetBrains Mono, Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Brush BgBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x0a, 0x0a, 0x0a)));
    static readonly Brush DimBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x9a, 0x95, 0x8c)));
    static readonly Brush GoldBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xc8, 0xa9, 0x6e)));
    static readonly Pen MinorPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(36, 200, 169, 110))), 1));
    static readonly Pen MajorPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(80, 200, 169, 110))), 1));
    static readonly Pen FramePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x2e, 0x2a, 0x22))), 1));
    static readonly Color ColL = Color.FromRgb(0x4d, 0xa3, 0xff), ColR = Color.FromRgb(0xe3, 0x00, 0x1b);

    public string Caption { get; set; } = "";
    /// <summary>Label for the Y axis.</summary>
    public string YTitle { get; set; } = "Level [dB]";

    /// <summary>
    /// Freezes a brush or pen and returns the same instance, so the static resources are immutable
    /// and shared by every render.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>
    /// One plotted entry: L and R hold dB values matched by index to F, or R to FR when set. NaN
    /// marks a gap, a null array is not drawn, and CL/CR override the default channel colours.
    /// </summary>
    public sealed class Series
    {
        public double[] F = Array.Empty<double>();
        public double[]? L, R;
        /// <summary>If set, R is plotted against this f-axis instead of F.</summary>
        public double[]? FR;
        public Color? CL, CR;
        public string Label = "";
    }

    List<Series> _s = new();
    bool _auto;
    /// <summary>
    /// Takes a list copy of the series along with the range mode. The Series objects themselves are
    /// shared, so later edits to their arrays show on the next render.
    /// </summary>
    public void SetSeries(IEnumerable<Series> s, bool auto) { _s = s.ToList(); _auto = auto; InvalidateVisual(); }
    /// <summary>Redraw without replacing series — for style / range changes.</summary>
    public void Refresh() => InvalidateVisual();

    FormattedText Txt(string s, double size, Brush b) => new(s, CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, Mono, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight, L, pw, T, ph;
        // Below 80 px in either direction nothing at all is drawn, not even the background.
        if (W < 80 || H < 80) return;
        dc.DrawRectangle(BgBrush, null, new Rect(0, 0, W, H));
        // Margins are 62 px left for dB labels, 16 px top or 34 px with a caption, 20 px right and
        // 44 px bottom for frequency labels and the title. For example, W = 700 gives pw = 618.
        L = 62; T = Caption.Length > 0 ? 34 : 16;
        pw = W - L - 20; ph = H - T - 44;
        if (pw < 50 || ph < 50) return;
        double hi = 10, lo = -40;
        if (_auto)
        {
            // Auto range scans only non-NaN values between 20 Hz and 20 kHz, each on its own
            // curve's axis. With no such value, p stays infinite and the fixed range is kept.
            double p = double.NegativeInfinity, n = double.PositiveInfinity;
            foreach (var s in _s) foreach (var (c, f) in new[] { (s.L, s.F), (s.R, s.FR ?? s.F) })
            {
                if (c == null) continue;
                for (int k = 0; k < c.Length && k < f.Length; k++)
                    if (!double.IsNaN(c[k]) && f[k] >= 20 && f[k] <= 20000)
                    { p = Math.Max(p, c[k]); n = Math.Min(n, c[k]); }
            }
            // hi is the peak plus 3 dB rounded up to a multiple of 10, and lo is the minimum minus
            // 3 dB rounded down, kept within 100 dB of hi and widened to at least 20 dB. Example:
            // values from 6.9 to 7 give hi = 10 and lo = 0, then lo widens to −10.
            if (!double.IsInfinity(p)) { hi = Math.Ceiling((p + 3) / 10) * 10; lo = Math.Max(Math.Floor((n - 3) / 10) * 10, hi - 100); if (hi - lo < 20) lo = hi - 20; }
        }
        double lg0 = Math.Log10(FMin), lg1 = Math.Log10(FMax);
        // Log-frequency mapping. Example: at a plot width pw of 600, 1 kHz lands at L + 600·2/3.477
        // ≈ L + 345.
        double mr(double f) => L + pw * (Math.Log10(Math.Max(f, FMin)) - lg0) / (lg1 - lg0);
        // Clamps the level to [lo, hi] before mapping, so out-of-range values sit on the top or
        // bottom frame line; hi maps to T and lo to T + ph.
        double mt(double db) => T + (hi - Math.Min(hi, Math.Max(lo, db))) / (hi - lo) * ph;
        // Gridlines fall at 1–9 times each decade from 10 Hz, with 10, 100, 1k and 10k in the
        // major pen. In the last decade, 40 kHz exceeds FMax and ends the loop.
        for (double dec = FMin; dec < FMax; dec *= 10)
            for (int k = 1; k <= 9; k++)
            {
                double f = dec * k; if (f > FMax) break;
                double x = mr(f);
                dc.DrawLine(k == 1 ? MajorPen : MinorPen, new(x, T), new(x, T + ph));
            }
        // The tick step is 5 dB for spans up to 30 dB and 10 dB otherwise; the 1e-9 keeps the tick
        // at hi despite rounding.
        double step = hi - lo <= 30 ? 5 : 10;
        for (double v = Math.Ceiling(lo / step) * step; v <= hi + 1e-9; v += step)
        {
            double y = mt(v);
            dc.DrawLine(MajorPen, new(L, y), new(L + pw, y));
            var tx = Txt(v.ToString("0", CultureInfo.InvariantCulture), 11, DimBrush);
            dc.DrawText(tx, new(L - 8 - tx.Width, y - tx.Height / 2));
        }
        dc.DrawRectangle(null, FramePen, new Rect(L, T, pw, ph));
        // Frequency labels are a fixed 1-2-5 list centred on their gridlines; the 30 kHz right
        // edge has none.
        foreach (var (f, s) in new[] { (10.0, "10"), (20.0, "20"), (50.0, "50"), (100.0, "100"), (200.0, "200"),
                (500.0, "500"), (1000.0, "1k"), (2000.0, "2k"), (5000.0, "5k"), (10000.0, "10k"), (20000.0, "20k") })
        {
            var tx = Txt(s, 11, DimBrush);
            dc.DrawText(tx, new(mr(f) - tx.Width / 2, T + ph + 6));
        }
        var xt = Txt("Frequency [Hz]", 11, DimBrush);
        dc.DrawText(xt, new(L + pw / 2 - xt.Width / 2, H - xt.Height - 2));
        // Y axis title, rotated along the left edge.
        var yt = Txt(YTitle, 11, DimBrush);
        // Rotation is about (12, T + ph/2), so the text centred on that point reads bottom to top
        // along the left edge.
        dc.PushTransform(new RotateTransform(-90, 12, T + ph / 2));
        dc.DrawText(yt, new(12 - yt.Width / 2, T + ph / 2 - yt.Height / 2));
        dc.Pop();
        void Curve(double[] f, double[]? v, Color col)
        {
            if (v == null) return;
            // A new pen is made per curve, since each series may carry its own colour.
            var pen = Frozen(new Pen(Frozen(new SolidColorBrush(col)), 1) { LineJoin = PenLineJoin.Round });
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                bool open = false;
                // Runs to the shorter of the value and axis arrays. A NaN ends the current figure,
                // so the next valid point begins a new one and leaves a gap.
                for (int i = 0; i < v.Length && i < f.Length; i++)
                {
                    if (double.IsNaN(v[i])) { open = false; continue; }
                    var pt = new Point(mr(f[i]), mt(v[i]));
                    // Figures are neither filled nor closed, so only the stroke shows.
                    if (!open) { cx.BeginFigure(pt, false, false); open = true; }
                    else cx.LineTo(pt, true, true);
                }
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
        bool anyR = false;
        foreach (var s in _s)
        {
            Curve(s.F, s.L, s.CL ?? ColL);
            // Only a present R curve sets anyR, which decides whether the key shows "Rch" as well
            // as "Lch".
            if (s.R != null) { Curve(s.FR ?? s.F, s.R, s.CR ?? ColR); anyR = true; }
            if (s.Label.Length > 0)
            {
                // Put the label above the higher curve near 300 Hz.
                static int Near(double[] f)
                {
                    int near = 0; double d = double.MaxValue;
                    for (int i = 0; i < f.Length; i++)
                    {
                        // Nearest point to 300 Hz on a log scale. With an empty axis, near stays 0
                        // and the bounds checks below yield NaN, so no label is drawn.
                        double q = Math.Abs(Math.Log(f[i] / 300));
                        // A zero or negative frequency gives an infinite or NaN distance, which
                        // fails this comparison and is never chosen.
                        if (q < d) { d = q; near = i; }
                    }
                    return near;
                }
                // R on its own FR axis takes its point nearest 300 Hz there.
                int near = Near(s.F), nearR = Near(s.FR ?? s.F);
                double v1 = s.L != null && near < s.L.Length ? s.L[near] : double.NaN;
                double v2 = s.R != null && nearR < s.R.Length ? s.R[nearR] : double.NaN;
                // Uses the higher of the two levels, or whichever one exists; for example, L at −3
                // dB and R at −5 dB place the label at −3 dB.
                double lab = double.IsNaN(v1) ? v2 : double.IsNaN(v2) ? v1 : Math.Max(v1, v2);
                if (!double.IsNaN(lab))
                {
                    var tx = Txt(s.Label, 13, GoldBrush);
                    // Centred horizontally on 300 Hz, with its bottom 4 px above the clamped
                    // level.
                    dc.DrawText(tx, new(mr(300) - tx.Width / 2, mt(lab) - tx.Height - 4));
                }
            }
        }
        // Channel key top-right.
        var kl = Txt("Lch", 12, Frozen(new SolidColorBrush(ColL)));
        var slash = Txt(" / ", 12, DimBrush);
        var kr = Txt("Rch", 12, Frozen(new SolidColorBrush(ColR)));
        // Right-aligns the key 8 px inside the frame; its width includes " / Rch" only when some
        // series has an R curve.
        double kx = L + pw - kl.Width - (anyR ? slash.Width + kr.Width : 0) - 8;
        dc.DrawText(kl, new(kx, T + 4));
        if (anyR) { dc.DrawText(slash, new(kx + kl.Width, T + 4)); dc.DrawText(kr, new(kx + kl.Width + slash.Width, T + 4)); }
        // The caption sits 8 px from the top, inside the 34 px top margin reserved for it.
        if (Caption.Length > 0) dc.DrawText(Txt(Caption, 14, GoldBrush), new(L, 8));
    }
}
