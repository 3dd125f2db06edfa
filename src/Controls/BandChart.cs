using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TalriNor.Core;

namespace TalriNor.Controls;

/// <summary>Per-band chart: shaded bands, top-anchored scale, L/R marks per band joined by lines,
/// right-aligned Lch/Rch maxima header. With LiveBand set, that band shows an overlay bar easing
/// toward the live L/R values.</summary>
public class BandChart : FrameworkElement
{
    private static readonly Typeface Mono = new("JetBrains Mono, Consolas");
    private static readonly Brush BgBrush = Frozen(new SolidColorBrush(Color.FromRgb(10, 10, 10)));
    private static readonly Brush DimBrush = Frozen(new SolidColorBrush(Color.FromRgb(154, 149, 140)));
    private static readonly Brush GoldBrush = Frozen(new SolidColorBrush(Color.FromRgb(200, 169, 110)));
    private static readonly Brush DecadeBrush = Frozen(new SolidColorBrush(Color.FromArgb(38, 200, 169, 110)));
    private static readonly Pen GridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(56, 200, 169, 110))), 1));
    private static readonly Pen ZeroPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(160, 200, 169, 110))), 1.2));
    private static readonly Pen FramePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(46, 42, 34))), 1));
    private static readonly Color ColL = Color.FromRgb(77, 163, 255);
    private static readonly Color ColR = Color.FromRgb(227, 0, 27);

    public string Caption { get; set; } = "";
    public string YTitle { get; set; } = "dB";
    public bool ShowRight { get; set; } = true;
    public double LiveL { get; set; } = double.NaN;          // NaN → no live value
    public double LiveR { get; set; } = double.NaN;
    public double MaxL { get; set; } = double.NaN;           // maxima shown in the header;
    public double MaxR { get; set; } = double.NaN;           // NaN → no value shown

    /// <summary>One pair of L/R curves with an optional label drawn at its right end.</summary>
    public sealed class Series { public double[]? L, R; public string Label = ""; }
    private List<Series> _series = new();
    private double _top = 5, _span = 20;

    /// <summary>Single-series setter with a fixed scale.</summary>
    public void SetData(double[]? l, double[]? r, double top, double span)
    { _series = new() { new Series { L = l, R = r } }; _top = top; _span = span; InvalidateVisual(); }
    /// <summary>Multi-series setter with a fixed scale.</summary>
    public void SetSeries(IEnumerable<Series> series, double top, double span)
    { _series = series.ToList(); _top = top; _span = span; InvalidateVisual(); }

    /// <summary>Band that shows the eased live L/R bar; a negative value stops the animation.</summary>
    public int LiveBand
    {
        get => _liveBand;
        set
        {
            if (value == _liveBand) return;
            _liveBand = value;
            // Both eased heights restart at the scale floor, so the bar of the newly chosen band
            // rises from the bottom.
            _animL = _animR = _top - _span;                  // reset the eased height so the new band drops in
            // Setting the band fires the 16 ms timer; a negative band stops it, so no overlay is
            // drawn and no ticks redraw the control.
            if (value >= 0) _anim.Start(); else _anim.Stop();
        }
    }

    /// <summary>Redraw with the same data.</summary>
    public void Refresh() => InvalidateVisual();

    private int _liveBand = -1;
    private double _animL = double.NaN, _animR = double.NaN;
    private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(16) };

    public BandChart()
    {
        _anim.Tick += (_, _) =>
        {
            double bot = _top - _span;
            _animL = Approach(_animL, LiveL, bot);
            _animR = Approach(_animR, LiveR, bot);
            InvalidateVisual();
        };
        // The timer is stopped on unload so it does not keep ticking and redrawing a control that
        // is no longer shown, and started again when the control is shown with a live band.
        Unloaded += (_, _) => _anim.Stop();
        Loaded += (_, _) => { if (_liveBand >= 0) _anim.Start(); };
    }

    private double Approach(double cur, double target, double bot)
    {
        // A NaN target leaves the current height unchanged, so the bar holds wherever it was.
        if (double.IsNaN(target)) return cur;
        // A height that has never been set starts from the floor rather than spreading NaN through
        // the easing.
        if (double.IsNaN(cur)) cur = bot;
        double d = target - cur;
        // It snaps once within 0.05, so the easing ends in a finite number of ticks.
        if (Math.Abs(d) < 0.05) return target;
        // From 0 toward 10 the steps run 1.0, 1.9, 2.71 and so on, each 10% of what is left.
        return cur + d * 0.10;                               // 10% of the distance per tick
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 80 || h < 80) return;
        dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));

        const double left = 62; double right = 16;          // plot frame & header insets (L = dB labels)
        double top = Caption.Length > 0 ? 34 : 16, bottom = 50;
        // Any labelled series widens the right inset for every series, not just the labelled one.
        if (_series.Any(s => s.Label.Length > 0)) right = 64;   // room for labels beyond the plot's right edge
        string NumTxt(double v) => !double.IsNaN(v) ? " " + v.ToString("0.0", CultureInfo.InvariantCulture) : "";
        double pw = w - left - right, ph = h - top - bottom; // ph: value axis (adaptive height)
        if (pw < 50 || ph < 50) return;

        // One slot per entry of PbCore.Centers; a series array longer than this would be drawn
        // past the frame's right edge.
        int nb = PbCore.Centers.Length;                      // bars per series cell
        double slot = pw / nb;                               // bar cell width
        double bot = _top - _span;                           // value-axis floor (scale top is _top)
        // Values are clamped to the range from floor to top before mapping, e.g. top 5, span 20,
        // ph 200: 5 maps to top, −15 to top+200, −20 to top+200 as well.
        double Y(double db) => top + (_top - Math.Min(_top, Math.Max(bot, db))) / _span * ph;

        // shading behind bands 8, 18 and 28
        foreach (int b in new int[] { 8, 18, 28 })
            dc.DrawRectangle(DecadeBrush, null, new Rect(left + b * slot, top, slot, ph));

        // Grid step grows with span: span 20 gives lines every 5 dB, starting at the first
        // multiple of the step at or above the floor.
        double step = _span <= 12 ? 2 : (_span <= 60 ? 5 : 10);
        // The 1e-9 slack keeps a top that is an exact multiple of the step from being lost to
        // rounding.
        for (double v = Math.Ceiling(bot / step) * step; v <= _top + 1e-9; v += step)
        {
            double y = Y(v);
            // The 0 dB line gets a stronger pen; the tolerance stands in for exact equality on
            // accumulated doubles.
            dc.DrawLine(Math.Abs(v) < 1e-9 ? ZeroPen : GridPen, new Point(left, y), new Point(left + pw, y));
            var t = Txt(v.ToString("0", CultureInfo.InvariantCulture), 11, DimBrush);
            dc.DrawText(t, new Point(left - 8 - t.Width, y - t.Height / 2));
        }
        dc.DrawRectangle(null, FramePen, new Rect(left, top, pw, ph));

        bool allLabels = slot >= 30;                         // wide slots: all labels, odd ones staggered; narrow: odd ones dropped
        for (int i = 0; i < nb; i++)
        {
            if (!allLabels && i % 2 == 1) continue;
            var t = Txt(PbCore.Labels[i], 11, DimBrush);
            // With wide slots, odd labels drop 12 px so neighbours do not overlap.
            dc.DrawText(t, new Point(left + (i + 0.5) * slot - t.Width / 2, top + ph + 6 + (allLabels && i % 2 == 1 ? 12 : 0)));
        }
        var tx = Txt("Frequency [Hz]", 11, DimBrush);
        dc.DrawText(tx, new Point(left + pw / 2 - tx.Width / 2, h - tx.Height - 1));
        var ty = Txt(YTitle, 11, DimBrush);
        dc.PushTransform(new RotateTransform(-90, 12, top + ph / 2));
        dc.DrawText(ty, new Point(12 - ty.Width / 2, top + ph / 2 - ty.Height / 2)); dc.Pop();

        foreach (var s in _series)
        {
            var endL = DrawSeries(dc, s.L, ColL, -1, left, slot, Y, _animL, bot);
            var endR = ShowRight ? DrawSeries(dc, s.R, ColR, 1, left, slot, Y, _animR, bot) : null;
            // A label is drawn only when at least one channel produced a mark.
            if (s.Label.Length > 0 && (endL is { } || endR is { }))
            {
                // The label goes after whichever channel ends farther right; the R mark sits to
                // the right when both reach the same band.
                var end = endL is { } a && endR is { } b ? (a.X >= b.X ? a : b) : (endL ?? endR!.Value);
                var lt = Txt(s.Label, 13, GoldBrush);
                // X is clamped so a long label stays inside the control's right edge.
                dc.DrawText(lt, new Point(Math.Min(end.X + slot * 0.45, w - lt.Width - 2), end.Y - lt.Height / 2));
            }
        }

        // right-aligned header: "Lch" and its maximum in blue, "Rch" and its maximum in red
        var lch = Txt("Lch", 12, Frozen(new SolidColorBrush(ColL))); var lv = Txt(NumTxt(MaxL), 12, Frozen(new SolidColorBrush(ColL)));
        var sep = Txt("  /  ", 12, DimBrush);
        var rch = Txt("Rch", 12, Frozen(new SolidColorBrush(ColR))); var rv = Txt(NumTxt(MaxR), 12, Frozen(new SolidColorBrush(ColR)));
        // The total width is measured before any text is drawn so the whole header can be
        // right-aligned on the plot's edge.
        double tot = lch.Width + lv.Width + (ShowRight ? sep.Width + rch.Width + rv.Width : 0);
        double x = left + pw - tot - 8, yy = top + 4;
        dc.DrawText(lch, new Point(x, yy)); x += lch.Width;
        dc.DrawText(lv, new Point(x, yy)); x += lv.Width;
        if (ShowRight)
        {
            dc.DrawText(sep, new Point(x, yy)); x += sep.Width;
            dc.DrawText(rch, new Point(x, yy)); x += rch.Width;
            dc.DrawText(rv, new Point(x, yy));
        }
        if (Caption.Length > 0) dc.DrawText(Txt(Caption, 14, GoldBrush), new Point(left, 8));
    }

    /// <summary>Draws one polyline (per-band flat marks + a joining line); returns the right end of the last mark for labeling.</summary>
    private Point? DrawSeries(DrawingContext dc, double[]? v, Color col, int side, double left, double slot, Func<double, double> Y, double live, double bot)
    {
        if (v == null) return null;
        var brush = Frozen(new SolidColorBrush(col));
        var fill = Frozen(new SolidColorBrush(Color.FromArgb(192, col.R, col.G, col.B)));
        var pen = Frozen(new Pen(brush, 1.8) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat });
        var joint = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(144, col.R, col.G, col.B))), 0.7));
        Point? prev = null, end = null;
        for (int i = 0; i < v.Length; i++)
        {
            // A NaN band breaks the joining line; the next valid mark starts a new segment.
            if (double.IsNaN(v[i])) { prev = null; continue; }   // gap → close this segment; lone/short segments still draw their own marks
            // side −1 moves L left of the slot centre and +1 moves R right, by 22% of the slot, so
            // the two marks do not overlap.
            double x = left + (i + 0.5) * slot + side * slot * 0.22;
            double y = Y(v[i]);
            // The live bar is drawn only in the LiveBand slot and only when that band's own value
            // is not NaN.
            if (i == LiveBand && !double.IsNaN(live))            // overlay fill behind the band's mark
            {
                double yl = Y(live), yb = Y(bot);
                // Bars under 1 px high are skipped.
                if (yb - yl >= 1) dc.DrawRectangle(fill, null, new Rect(x - slot * 0.2, yl, slot * 0.4, yb - yl));
            }
            dc.DrawLine(pen, new Point(x - slot * 0.2, y), new Point(x + slot * 0.2, y));
            var pt = new Point(x, y);
            if (prev is { }) dc.DrawLine(joint, prev.Value, pt);
            prev = pt; end = new Point(x + slot * 0.2, y);
        }
        return end;
    }

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private FormattedText Txt(string s, double size, Brush b) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
