/*
 * Draws one polyline over an x and y range given by the caller. SetData stores the point list and
 * ranges, and OnRender maps data to pixels through mx and my. It draws the frame, grid and tick
 * labels, then any unit labels and markers, and finally the line. Y ticks and default x ticks come
 * from NiceTicks, and when there are more than two points per pixel column the line is reduced to
 * a min/max pair per column. The range is never derived from the points. Formatting properties do
 * not invalidate the visual, so set them and then call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>
/// Generic line plot with an optional log10 x axis, vertical markers and per-column
/// min/max decimation for series with more points than pixel columns.
/// </summary>
public class LineChart : FrameworkElement
{
    static readonly Typeface Mono = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Brush BgBrush   = Frozen(new SolidColorBrush(Color.FromRgb(0x0a, 0x0a, 0x0a)));
    static readonly Brush DimBrush  = Frozen(new SolidColorBrush(Color.FromRgb(0x9a, 0x95, 0x8c)));
    static readonly Brush LightBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xd8, 0xbc, 0x85)));
    static readonly Pen GridPen   = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x38, 0xc8, 0xa9, 0x6e))), 1));
    static readonly Pen ZeroPen   = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0xa0, 0xc8, 0xa9, 0x6e))), 1.2));
    static readonly Pen FramePen  = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x2e, 0x2a, 0x22))), 1));
    /// <summary>
    /// The line pen reuses the frozen LightBrush, the same colour as the unit labels.
    /// </summary>
    static readonly Pen LinePen   = Frozen(new Pen(LightBrush, 1.4) { LineJoin = PenLineJoin.Round });
    // Amber dashed verticals for artifact/exclusion markers.
    static readonly Pen MarkPen   = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0xb0, 0xe0, 0x9a, 0x3c))), 1) { DashStyle = DashStyles.Dash });

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    IReadOnlyList<Point>? _pts;
    /// <summary>
    /// These defaults give a valid 0..1 range, so before SetData only the frame and grid appear.
    /// </summary>
    double _x0, _x1 = 1, _y0, _y1 = 1;

    public string XFormat { get; set; } = "0.##";
    /// <summary>Y tick number format.</summary>
    public string YFormat { get; set; } = "0.00";
    public string XUnit { get; set; } = "";
    public string YUnit { get; set; } = "";
    /// <summary>Plot x on a log10 axis.</summary>
    public bool LogX { get; set; }
    /// <summary>Explicit x tick values in data units; otherwise a 1-2-5 sequence is used.</summary>
    public double[]? XTicks { get; set; }
    /// <summary>Vertical markers at given x values (e.g. audio-path artifacts).</summary>
    public IReadOnlyList<(double X, string Label)>? Markers { get; set; }

    public void Refresh() => InvalidateVisual();

    public void SetData(IReadOnlyList<Point> pts, double x0, double x1, double y0, double y1)
    {
        // Keeps the caller's list reference, so the points are read again on every render.
        _pts = pts; _x0 = x0; _x1 = x1; _y0 = y0; _y1 = y1;
        InvalidateVisual();
    }

    /// <summary>1-2-5 sequence ticks inside [lo,hi].</summary>
    static List<double> NiceTicks(double lo, double hi, int target)
    {
        var t = new List<double>();
        var span = hi - lo;
        // Returns no ticks for an empty or inverted range.
        if (span <= 0) return t;
        var raw = span / target;
        // mag is the power of ten at or below raw, and step is the first of 1, 2, 2.5, 5 or 10
        // times mag that reaches raw. Example: a range of 0..7 with target 6 gives raw ≈ 1.17, mag
        // 1, step 2, and ticks 0, 2, 4, 6.
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = mag;
        foreach (var m in new[] { 1.0, 2.0, 2.5, 5.0, 10.0 })
        {
            step = m * mag;
            if (step >= raw) break;
        }
        // The −1e-9 keeps a tick lying on lo whose quotient lands just above a whole number, and
        // the hi tolerance keeps one on hi. Rounding each value to a multiple of step removes the
        // drift from repeated addition.
        for (double v = Math.Ceiling(lo / step - 1e-9) * step; v <= hi + step * 1e-6; v += step)
            t.Add(Math.Round(v / step) * step);
        return t;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        // Controls smaller than 120 by 70 px draw nothing.
        if (W < 120 || H < 70) return;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Plot area leaves room for left tick labels and bottom tick+unit lines.
        double L = 62, T = 10, R = W - 14, B = H - 28;
        var plot = new Rect(L, T, R - L, B - T);
        // The background and frame are drawn before the range check, so an invalid range still
        // shows an empty frame.
        dc.DrawRectangle(BgBrush, FramePen, plot);
        // In log mode the x range is given in data units and mapped through log10.
        double lx0 = LogX ? Math.Log10(Math.Max(_x0, 1e-9)) : _x0;
        double lx1 = LogX ? Math.Log10(Math.Max(_x1, 1e-9)) : _x1;
        // Stops on an empty or inverted range, which would divide by zero or flip the mapping in
        // mx and my.
        if (lx1 <= lx0 || _y1 <= _y0) return;
        double mx(double v)
        {
            double u = LogX ? Math.Log10(Math.Max(v, 1e-9)) : v;
            return L + (u - lx0) / (lx1 - lx0) * plot.Width;
        }
        // y0 maps to the bottom edge B and y1 to the top. Values are not clamped; the clip pushed
        // before the line trims it.
        double my(double v) => B - (v - _y0) / (_y1 - _y0) * plot.Height;
        // Y gridlines + labels
        foreach (var v in NiceTicks(_y0, _y1, 6))
        {
            var y = my(v);
            // A tick within 1e-12 of zero gets the brighter, thicker pen and prints as exact zero.
            dc.DrawLine(Math.Abs(v) < 1e-12 ? ZeroPen : GridPen, new(L, y), new(R, y));
            var tx = Txt((Math.Abs(v) < 1e-12 ? 0 : v).ToString(YFormat, CultureInfo.CurrentCulture), DimBrush, ppd, 11);
            dc.DrawText(tx, new(L - 8 - tx.Width, y - tx.Height / 2));
        }
        // X ticks: explicit XTicks, or a 1-2-5 sequence over the range.
        double[] xticks = XTicks ?? NiceTicks(_x0, _x1, 8).ToArray();
        foreach (var v in xticks)
        {
            // Ticks outside the range, explicit ones included, are skipped. Default ticks are
            // evenly spaced in data units even under LogX, and mx still places them on the log
            // scale.
            if (v < _x0 || v > _x1) continue;
            var x = mx(v);
            dc.DrawLine(GridPen, new(x, T), new(x, B));
            // Tick numbers follow the current culture's number format.
            var tx = Txt(v.ToString(XFormat, CultureInfo.CurrentCulture), DimBrush, ppd, 11);
            dc.DrawText(tx, new(x - tx.Width / 2, B + 6));
        }
        if (YUnit.Length > 0) dc.DrawText(Txt(YUnit, LightBrush, ppd, 11), new(L + 6, T + 3));
        if (XUnit.Length > 0)
        {
            var u = Txt(XUnit, LightBrush, ppd, 11);
            dc.DrawText(u, new(R - u.Width - 6, B - u.Height - 3));
        }
        if (Markers is { Count: > 0 })
        {
            // Markers are clipped to the plot and drawn in x order, so the label rows below cycle
            // from left to right.
            dc.PushClip(new RectangleGeometry(plot));
            int k = 0;
            foreach (var (x, s) in Markers.OrderBy(q => q.X))
            {
                if (x < _x0 || x > _x1) continue;
                var px = mx(x);
                dc.DrawLine(MarkPen, new(px, T), new(px, B));
                var tx = Txt(s, LightBrush, ppd, 10);
                double ox = Math.Min(px + 4, R - tx.Width - 2);
                // Labels are nudged left to stay inside R and stacked in four rows 13 px apart,
                // counting only drawn markers; the fifth drawn marker returns to the top row.
                dc.DrawText(tx, new(ox, T + 3 + (k++ % 4) * 13));
            }
            dc.Pop();
        }

        var pts = _pts;
        // Fewer than two points draw no line.
        if (pts == null || pts.Count < 2) return;
        dc.PushClip(new RectangleGeometry(plot));
        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            int n = pts.Count;
            bool open = false;
            // Draws point by point while there are at most two points per pixel column. For
            // example, a 600 px plot draws up to 1200 points directly and decimates 5000.
            if (n <= plot.Width * 2)
            {
                // NaN and infinite values break the line into separate figures.
                for (int i = 0; i < n; i++)
                {
                    var q = pts[i];
                    if (double.IsNaN(q.Y) || double.IsInfinity(q.Y)) { open = false; continue; }
                    var pt = new Point(mx(q.X), my(q.Y));
                    if (!open) { sg.BeginFigure(pt, false, false); open = true; }
                    else sg.LineTo(pt, isStroked: true, isSmoothJoin: false);
                }
            }
            else
            {
                // Fewer pixel columns than points: per-column min/max (the standard scope
                // peak-detect decimation) keeps every extreme visible at any zoom level.
                int cols = (int)plot.Width;
                // There is one min slot and one max slot per whole pixel column, each starting at
                // ±infinity so that an untouched column can be recognised.
                var lo = new double[cols]; var hi = new double[cols];
                Array.Fill(lo, double.PositiveInfinity);
                Array.Fill(hi, double.NegativeInfinity);
                for (int i = 0; i < n; i++)
                {
                    var q = pts[i];
                    // NaN and infinite values are skipped, as in the direct path.
                    if (double.IsNaN(q.Y) || double.IsInfinity(q.Y)) continue;
                    // The column index is the truncated pixel offset; points whose x maps outside
                    // the plot are dropped rather than clipped.
                    int c = (int)(mx(q.X) - L);
                    if (c < 0 || c >= cols) continue;
                    if (q.Y < lo[c]) lo[c] = q.Y;
                    if (q.Y > hi[c]) hi[c] = q.Y;
                }
                bool started = false;
                for (int c = 0; c < cols; c++)
                {
                    // Empty columns are skipped, and the next filled column joins on with a LineTo
                    // rather than a new figure.
                    if (double.IsInfinity(lo[c])) continue;
                    // Each column draws a vertical stroke from its min to its max at the pixel
                    // centre (+.5), joined from the previous column's max.
                    var pLo = new Point(L + c + .5, my(lo[c]));
                    var pHi = new Point(L + c + .5, my(hi[c]));
                    if (!started) { sg.BeginFigure(pLo, false, false); started = true; }
                    else sg.LineTo(pLo, isStroked: true, isSmoothJoin: false);
                    sg.LineTo(pHi, isStroked: true, isSmoothJoin: false);
                }
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, LinePen, g);
        // Removes the plot clip pushed before the line geometry.
        dc.Pop();
    }

    /// <summary>
    /// Text is built with the current culture, matching the culture used for the tick numbers.
    /// </summary>
    static FormattedText Txt(string s, Brush b, double ppd, double size = 11) =>
        new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Mono, size, b, ppd);
}
