/*
 * Draws a square vectorscope: a frame, L and R axes, an inner circle at 80% of the radius, a
 * dashed L=R diagonal and a green zone ellipse along it, then the L/R sample pairs as one polyline
 * with L on x and R on y. `Set` keeps references to the caller's arrays plus a sample count and
 * requests a redraw. `Clear` only zeroes the count, so the next render draws just the background.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>Polar / Lissajous vectorscope: axes, L=R target, L/R labels.</summary>
public sealed class LissajousScope : FrameworkElement
{
    private float[] _l = Array.Empty<float>(), _r = Array.Empty<float>();
    private int _n;
    private double _zoneDeg = 10;

    /// <summary>
    /// Render reads indices 0 to n-1 of both arrays, so each must hold at least n samples. A
    /// negative zone width is clamped to 0.
    /// </summary>
    public void Set(float[] l, float[] r, int n, double zoneDeg)
    { _l = l; _r = r; _n = n; _zoneDeg = Math.Max(0, zoneDeg); InvalidateVisual(); }
    public void Clear() { _n = 0; InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Side of the square plot, leaving a 4 px margin; below 60 px nothing is drawn.
        double s = Math.Min(w, h) - 4;
        if (s < 60) return;
        double cx = w / 2, cy = h / 2, rad = s / 2;
        var rect = new Rect(cx - rad, cy - rad, s, s);
        var labelBrush = AzDraw.B("DimBrush");
        dc.DrawRectangle(AzDraw.B("PanelBrush"), new Pen(AzDraw.B("LineBrush"), 1), rect);
        var axis = new Pen(AzDraw.B("LineBrush"), 1);
        dc.DrawLine(axis, new Point(cx - rad, cy), new Point(cx + rad, cy));      // horizontal (L)
        dc.DrawLine(axis, new Point(cx, cy - rad), new Point(cx, cy + rad));      // vertical (R)
        dc.DrawEllipse(null, axis, new Point(cx, cy), rad * 0.8, rad * 0.8);      // inner circle
        var target = new Pen(AzDraw.B("GoldBrush"), 1) { DashStyle = DashStyles.Dash };
        dc.DrawLine(target, new Point(cx - rad, cy + rad), new Point(cx + rad, cy - rad)); // L=R target

        // Zone: ellipse along the L=R diagonal; half-axes √2·l·cos(θ/2) and √2·l·sin(θ/2).
        double l = rad * 0.8, th = _zoneDeg * Math.PI / 180, gap = Math.Sqrt(2) * l * Math.Cos(th / 2);
        // The short half-axis is at least 1 px, so a zero-degree zone still shows as a thin
        // ellipse.
        double d = Math.Max(1, Math.Sqrt(2) * l * Math.Sin(th / 2));
        // Rotating by -45° lays the long axis along the L=R diagonal, which runs from lower left
        // to upper right.
        dc.PushTransform(new RotateTransform(-45, cx, cy));
        dc.DrawEllipse(
            new SolidColorBrush(Color.FromArgb(36, 70, 200, 110)),
            new Pen(new SolidColorBrush(Color.FromArgb(150, 70, 200, 110)), 1.2), new Point(cx, cy), gap, d);
        dc.Pop();
        var chL = AzDraw.Text(this, "L →", 11, labelBrush, "FontMono");
        dc.DrawText(chL, new Point(cx + rad - chL.Width - 4, cy + 3));
        var chR = AzDraw.Text(this, "R ↑", 11, labelBrush, "FontMono");
        dc.DrawText(chR, new Point(cx + 4, cy - rad + 2));

        // With fewer than 8 samples no trace is drawn.
        if (_n < 8) return;
        double mx = 0;
        for (int i = 0; i < _n; i++)
        {
            double a = Math.Abs(_l[i]), b = Math.Abs(_r[i]);
            if (a > mx) mx = a; if (b > mx) mx = b;
        }
        if (mx < 1e-4) return;
        // Scales the largest absolute sample to the inner circle: a peak of 0.5 with l = 100 gives
        // k = 200.
        double k = l / mx;                                   // auto gain: ~80% scale
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // R is negated because screen y grows downward, so positive R plots upward.
            c.BeginFigure(new Point(cx + _l[0] * k, cy - _r[0] * k), false, false);
            for (int i = 1; i < _n; i++)
                c.LineTo(new Point(cx + _l[i] * k, cy - _r[i] * k), true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, new Pen(AzDraw.B("GoldLightBrush"), 1.4) { LineJoin = PenLineJoin.Round }, g);
    }
}
