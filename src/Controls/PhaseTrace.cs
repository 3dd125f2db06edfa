/*
 * Plots phase in degrees against time as a strip chart, with the newest point at the right edge
 * and older points sliding left across a 30-unit time window. `Add` appends a point, sets the
 * current time to it and trims points older than the window, but does not request a redraw. `Set`
 * and `Clear` do request one. Degrees are clamped to ±range, and a green band marks ±zone around
 * 0°.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>L-R phase strip chart with an in-zone band.</summary>
public sealed class PhaseTrace : FrameworkElement
{
    private readonly List<(double t, double deg)> _pts = new();
    private double _now, _range = 90, _zone = 10, _window = 30;
    public void Clear() { _pts.Clear(); InvalidateVisual(); }
    public void Add(double t, double deg)
    {
        _now = t; _pts.Add((t, deg));
        int cut = 0;
        while (cut < _pts.Count && _pts[cut].t < t - _window) cut++;
        if (cut > 0) _pts.RemoveRange(0, cut);
    }
    public void Set(double rangeDeg, double zoneDeg, double nowT)
    { _range = Math.Max(1, rangeDeg); _zone = Math.Max(0, zoneDeg); _now = nowT; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 60 || h < 30) return;
        double x0 = 36, x1 = w - 12, top = 8, bot = h - 8;
        double midY = (top + bot) / 2, half = (bot - top) / 2;
        dc.DrawRectangle(AzDraw.B("PanelBrush"), new Pen(AzDraw.B("LineBrush"), 1), new Rect(x0, top, x1 - x0, bot - top));
        // Half-height of the zone band: zone 10, range 90 and half 100 give about 11.1 px. A zone
        // wider than the range fills the whole plot.
        double zy = Math.Min(half, (_zone / _range) * half);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(50, 70, 200, 110)), null, new Rect(x0, midY - zy, x1 - x0, zy * 2));
        dc.DrawLine(new Pen(AzDraw.B("GoldBrush"), 1), new Point(x0, midY), new Point(x1, midY));
        var yl = AzDraw.Text(this, "0°", 11, AzDraw.B("DimBrush"), "FontMono");
        dc.DrawText(yl, new Point(x0 - yl.Width - 4, midY - yl.Height / 2));
        var tl = AzDraw.Text(this, "+" + _range.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°", 11, AzDraw.B("DimBrush"), "FontMono");
        dc.DrawText(tl, new Point(x0 - tl.Width - 4, top));
        var bl = AzDraw.Text(this, "−" + _range.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°", 11, AzDraw.B("DimBrush"), "FontMono");
        dc.DrawText(bl, new Point(x0 - bl.Width - 4, bot - bl.Height));
        // A line needs at least two points.
        if (_pts.Count < 2) return;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            bool first = true;
            foreach (var (t, deg) in _pts)
            {
                // A point 15 time units old with window 30 lands midway between x0 and x1.
                double x = x1 - ((_now - t) / _window) * (x1 - x0);
                double y = midY - Math.Max(-_range, Math.Min(_range, deg)) / _range * half;
                if (first) { c.BeginFigure(new Point(x, y), false, false); first = false; }
                else c.LineTo(new Point(x, y), true, false);
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, new Pen(AzDraw.B("GoldLightBrush"), 2) { LineJoin = PenLineJoin.Round }, g);
    }
}
