/*
 * Draws a two-axis time chart directly in OnRender. Primary series are scaled against a left axis
 * that starts at zero, and series flagged Secondary are scaled against a right axis; both axes
 * share one set of horizontal grid lines. Axis ranges are either fixed or derived from the data on
 * each render, with NiceCeil rounding spans to 1, 2 or 5 times a power of ten. Each series passes
 * through Build, which thins dense input to one averaged point per unit of X and splits the line
 * at NaN values. The properties are plain CLR properties, so callers change Series or settings and
 * then call Refresh.
 */
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>
/// Report chart: W&F on the left axis, speed on the right axis.
/// Fixed axes span W&F 0-0.20 and +/-50 Hz about the center frequency;
/// otherwise both axes are auto-scaled to the data.
/// </summary>
public class ReportChart : FrameworkElement
{
    static readonly Typeface Mono = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface MonoBold = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Series are drawn in list order, so later entries paint over earlier ones; the same order
    /// sets the legend positions.
    /// </summary>
    public List<ChartSeries> Series { get; } = new();
    public bool FixedAxes { get; set; } = true;
    public double CenterHz { get; set; } = 3000;
    public double XMax { get; set; } = 2700;
    public string Caption { get; set; } = "";
    public string LeftTitle { get; set; } = "W&F [%]";
    public string RightTitle { get; set; } = "Speed [Hz]";
    public string XTitle { get; set; } = "Time [min]";

    /// <summary>Light paper theme (white background, black ink, black frame).</summary>
    public bool Print { get; set; }

    /// <summary>
    /// Neither the properties nor the Series list trigger a redraw on their own, so this forces
    /// OnRender to run again.
    /// </summary>
    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// Each key has one color for the dark screen theme and a darker one for print; any unknown key
    /// falls back to grey.
    /// </summary>
    public static Color SeriesColor(string key, bool print) => key switch
    {
        "wrms" => print ? Color.FromRgb(30, 142, 90) : Color.FromRgb(79, 208, 143),
        "din" => print ? Color.FromRgb(224, 123, 11) : Color.FromRgb(245, 166, 60),
        // speeds toned down (muted blue, no oversaturated cyber-blue)
        "hz" => print ? Color.FromRgb(31, 47, 200) : Color.FromRgb(120, 140, 255),
        "t_wrms" => print ? Color.FromRgb(208, 32, 32) : Color.FromRgb(255, 90, 90),
        "t_din" => print ? Color.FromRgb(0, 0, 0) : Color.FromRgb(240, 237, 232),
        _ => print ? Color.FromRgb(119, 119, 119) : Color.FromRgb(168, 163, 154),
    };

    /// <summary>
    /// Rounds up to the smallest of 1, 2, 5 or 10 times a power of ten that is at least v; for
    /// example, 0.034 gives p = 0.01 and returns 0.05, and zero or negative input returns 1.
    /// </summary>
    static double NiceCeil(double v)
    {
        if (v <= 0) return 1;
        double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double m in new[] { 1, 2, 5, 10 })
            if (v <= m * p + 1e-12) return m * p;
        return 10 * p;
    }

    /// <summary>
    /// Builds an open, unfilled polyline in plot coordinates; the span comes from the first and
    /// last points, so points are expected in ascending X.
    /// </summary>
    private static Geometry Build(IReadOnlyList<Point> pts,
        Func<double, double> X, Func<double, double> Y, Rect plot)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            int n = pts.Count;
            // With fewer than two points the geometry stays empty and draws nothing.
            if (n < 2) { g.Freeze(); return g; }
            double span = pts[n - 1].X - pts[0].X;
            IReadOnlyList<Point> draw = pts;
            // Thins only when there are more than 1.2 points per unit of X, e.g. 500 points over a
            // span of 100 (limit 120); each integer bucket of X then becomes one point at the mean
            // X and mean Y of its members.
            if (span > 0 && n > span * 1.2)
            {
                var bins = new List<Point>();
                // k starts at long.MinValue so the first valid point always opens a new bucket.
                double sum = 0, tsum = 0; int cnt = 0; long k = long.MinValue; bool gap = false;
                void Flush()
                {
                    if (cnt > 0) bins.Add(new Point(tsum / cnt, sum / cnt));
                    sum = 0; tsum = 0; cnt = 0;
                }
                for (int i = 0; i < n; i++)
                {
                    Point p = pts[i];
                    // NaN points are skipped while binning, so gaps inside one bucket vanish. A gap
                    // that leaves whole buckets empty gets a NaN bin, which breaks the line below.
                    if (double.IsNaN(p.Y)) { gap = true; continue; }
                    long kk = (long)Math.Floor(p.X);
                    // Any change of bucket flushes the running average, so X returning to an
                    // earlier bucket starts a separate bin rather than merging with the old one.
                    if (kk != k) { Flush(); if (gap && kk > k + 1) bins.Add(new Point(double.NaN, double.NaN)); k = kk; }
                    sum += p.Y; tsum += p.X; cnt++; gap = false;
                }
                Flush();
                draw = bins;
                n = bins.Count;
                if (n < 2) { g.Freeze(); return g; }
            }
            // A NaN Y ends the current figure and the next valid point begins a new one, so gaps
            // show as breaks instead of connecting segments.
            bool started = false;
            for (int i = 0; i < n; i++)
            {
                Point p = draw[i];
                if (double.IsNaN(p.Y)) { started = false; continue; }
                var q = new Point(X(p.X), Y(p.Y));
                // BeginFigure with isFilled and isClosed false keeps the shape a plain stroke;
                // each LineTo segment is stroked.
                if (!started) { ctx.BeginFigure(q, false, false); started = true; }
                else ctx.LineTo(q, true, false);
            }
        }
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 240 by 160 the control draws nothing, not even the background.
        if (w < 240 || h < 160) return;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Brush paper = Print ? Brushes.White : new SolidColorBrush(Color.FromRgb(10, 10, 10));
        Brush fg = Print ? Brushes.Black : new SolidColorBrush(Color.FromRgb(240, 237, 232));
        Brush dim = Print ? new SolidColorBrush(Color.FromRgb(51, 51, 51))
                      : new SolidColorBrush(Color.FromRgb(154, 149, 140));
        var grid = new Pen(Print ? new SolidColorBrush(Color.FromRgb(48, 48, 48))
            : new SolidColorBrush(Color.FromArgb(56, 200, 169, 110)), Print ? 0.8 : 1);
        var frame = new Pen(Print ? Brushes.Black : new SolidColorBrush(Color.FromRgb(46, 42, 34)), Print ? 1.4 : 1);
        dc.DrawRectangle(paper, null, new Rect(0, 0, w, h));
        FormattedText Txt(string s, Brush b, double size, bool bold = false) => new(s,
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            bold ? MonoBold : Mono, size, b, ppd);
        // padR and B are absolute coordinates (right and bottom edges), not margins. The bottom
        // grows by 18 when a caption needs its line.
        double L = 74, padR = w - 80, padT = 42, B = h - (Caption.Length > 0 ? 66 : 48);
        // For example, w = 800 and h = 500 without a caption give a plot from (74, 42) to (720,
        // 452), 646 by 410.
        var plot = new Rect(L, padT, padR - L, B - padT);
        if (plot.Width < 50 || plot.Height < 50) return;

        // Fixed axes use 20 divisions, so the left axis steps by 0.01 and the right by 5 Hz;
        // auto-scaled axes use 10.
        int majors = FixedAxes ? 20 : 10;
        double lMax, rLo, rHi;
        if (FixedAxes) { lMax = 0.20; rLo = CenterHz - 50; rHi = CenterHz + 50; }
        else
        {
            double m = 0, lo = double.MaxValue, hi = double.MinValue;
            foreach (ChartSeries s in Series)
                foreach (Point p in s.Points)
                {
                    if (double.IsNaN(p.Y)) continue;
                    if (s.Secondary) { lo = Math.Min(lo, p.Y); hi = Math.Max(hi, p.Y); }
                    else m = Math.Max(m, p.Y);
                }
            // The 5% headroom keeps the peak below the top line; for example, a peak of 0.12
            // becomes 0.126 and rounds up to 0.2. The 0.01 floor keeps empty or all-zero data from
            // producing a zero range.
            lMax = NiceCeil(Math.Max(m * 1.05, 0.01));
            // hi below lo means no secondary point was found, so a default window 20 wide is used.
            if (hi < lo) { lo = 2990; hi = 3010; }
            // The right span is at least 10 and gets 10% headroom before being split into majors
            // equal units; e.g. lo 2995 and hi 3012 give 18.7 / 10 = 1.87, rounded to 2, so rLo =
            // 2994 and rHi = 3014.
            double unit = NiceCeil(Math.Max(10, (hi - lo) * 1.1) / majors);
            rLo = Math.Floor(lo / unit) * unit;
            rHi = rLo + majors * unit;
            while (rHi < hi) { rLo += unit; rHi += unit; } // shift up until the highest point fits
        }

        // Three decimals for small left ranges and two otherwise; right labels drop their decimal
        // once a step is at least 1.
        string lfmt = lMax <= 1 ? "0.000" : "0.00";
        double step = (rHi - rLo) / majors;
        string rfmt = step >= 1 ? "0" : "0.0";
        double YRight(double v) => B - (v - rLo) / (rHi - rLo) * plot.Height;

        // Both axes label the same majors + 1 lines, so the left and right values at one height
        // belong to the same grid line.
        for (int i = 0; i <= majors; i++)
        {
            double y = B - i * plot.Height / majors;
            dc.DrawLine(grid, new Point(L, y), new Point(padR, y));
            var lt = Txt((i * lMax / majors).ToString(lfmt, System.Globalization.CultureInfo.CurrentCulture), dim, 11);
            dc.DrawText(lt, new Point(L - 8 - lt.Width, y - lt.Height / 2));
            var rt = Txt((rLo + i * step).ToString(rfmt, System.Globalization.CultureInfo.CurrentCulture), dim, 11);
            dc.DrawText(rt, new Point(padR + 8, y - rt.Height / 2));
        }

        double xmax = Math.Max(XMax, 1);
        double tickStep = 1;
        // Picks the first step that gives at most 10 intervals; e.g. XMax 2700 skips 120 (22.5
        // intervals) and takes 300. Beyond 36000 the last step, 3600, is kept whatever the count.
        foreach (double c in new[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 })
        {
            tickStep = c;
            if (xmax / c <= 10) break;
        }
        // The small tolerance lets the final tick land on xmax despite accumulated addition error.
        for (double t = 0; t <= xmax + 1e-9; t += tickStep)
        {
            double x = L + t / xmax * plot.Width;
            // Vertical grid lines appear only on the screen theme.
            if (!Print) dc.DrawLine(grid, new Point(x, padT), new Point(x, B));
            var xt = Txt(t.ToString("0", System.Globalization.CultureInfo.CurrentCulture), dim, 11);
            dc.DrawText(xt, new Point(x - xt.Width / 2, B + 8));
        }

        // The mappings below do not clamp, so values outside the axis ranges, including negative
        // left values, are cut off by this clip.
        dc.PushClip(new RectangleGeometry(plot));
        // The X axis always runs from zero to XMax, with a floor of 1 so the division never uses
        // zero.
        double X(double v) => L + v / xmax * plot.Width;
        double YLeft(double v) => B - v / lMax * plot.Height;
        foreach (ChartSeries s in Series)
        {
            // Line width grows with plot width between 0.45 and 1.0; e.g. a 646-wide plot gives
            // 0.38, clamped to 0.45. Trend lines are at least 1.26 wide, and the "hz" series uses
            // two thirds of the base width.
            double lw = Math.Clamp(plot.Width / 1700.0, 0.45, 1.0);
            double ms = s.Trend ? 1.8 * Math.Max(lw, 0.7) : (s.Key == "hz" ? lw * 2.0 / 3.0 : lw);
            var pen = new Pen(new SolidColorBrush(SeriesColor(s.Key, Print)), ms);
            if (s.Trend && (s.Key == "t_wrms" || s.Key == "t_hz")) pen.DashStyle = DashStyles.Dash;
            // Secondary series map Y through the right-axis scale; all others use the left.
            Func<double, double> Ys = s.Secondary ? YRight : YLeft;
            dc.DrawGeometry(null, pen, Build(s.Points, X, Ys, plot));
        }
        dc.Pop();
        dc.DrawRectangle(null, frame, plot);
        // Print mode adds a heavy baseline along the X axis and a box around the legend row, which
        // is centred at y = 19 inside that 6 to 32 band.
        if (Print)
        {
            dc.DrawLine(new Pen(Brushes.Black, 4), new Point(L, B), new Point(padR, B));
        }
        if (Print)
        {
            dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(L, 6, plot.Width, 26));
        }
        // In print mode legend entries get equal slots across the plot width. On screen they flow
        // one after another and stop at the first entry whose text, plus a small margin, would
        // pass more than 60 beyond the plot's right edge.
        double slot = plot.Width / Math.Max(1, Series.Count);
        double x0 = L;
        for (int i = 0; i < Series.Count; i++)
        {
            ChartSeries s = Series[i];
            var pen = new Pen(new SolidColorBrush(SeriesColor(s.Key, Print)), s.Trend ? 1.8 : 1.6);
            if (s.Trend && (s.Key == "t_wrms" || s.Key == "t_hz")) pen.DashStyle = DashStyles.Dash;
            var t = Txt(s.Name, fg, 12);
            double x = Print ? L + i * slot + 10 : x0;
            if (!Print && x + 40 + t.Width > padR + 60) break;
            dc.DrawLine(pen, new Point(x, 19), new Point(x + 28, 19));
            dc.DrawText(t, new Point(x + 34, 19 - t.Height / 2));
            x0 = x + 34 + t.Width + 22;
        }
        // Rotates about the text centre so the title stays centred on cx, cy; -90 reads bottom to
        // top on the left, and 90 reads top to bottom on the right.
        void Rot(string s, double cx, double cy, double angle)
        {
            var t = Txt(s, fg, 13, true);
            dc.PushTransform(new RotateTransform(angle, cx, cy));
            dc.DrawText(t, new Point(cx - t.Width / 2, cy - t.Height / 2));
            dc.Pop();
        }
        Rot(LeftTitle, 18, (padT + B) / 2, -90);
        Rot(RightTitle, w - 18, (padT + B) / 2, 90);
        var xt2 = Txt(XTitle, fg, 13, true);
        dc.DrawText(xt2, new Point((L + padR) / 2 - xt2.Width / 2, B + 24));
        // The caption sits in the extra 18 pixels reserved below the X title when it is non-empty.
        if (Caption.Length > 0) dc.DrawText(Txt(Caption, fg, 15), new Point(L, h - 30));
    }
}
