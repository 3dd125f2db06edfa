/*
 * Draws a horizontal phase scale running from −range to +range degrees, with a green zone around
 * zero and, when the reading is valid, a red needle with its value printed above. Set stores the
 * four values and calls InvalidateVisual. OnRender then redraws the whole control from those
 * stored fields, so the control changes only through Set.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>Horizontal L-R phase scale (−range … +range) with a green zone and a needle.</summary>
public sealed class AzimuthGauge : FrameworkElement
{
    private double _phase, _range = 90, _zone = 10;
    private bool _valid;

    /// <summary>zoneDeg is the green zone's half-width in degrees; no needle while !valid.</summary>
    public void Set(double phaseDeg, bool valid, double rangeDeg, double zoneDeg)
    {
        _phase = phaseDeg; _valid = valid;
        // The range is kept at 1 or more so the division in X never uses zero. The zone is kept at
        // 0 or more, so zr is never left of zl.
        _range = Math.Max(1, rangeDeg); _zone = Math.Max(0, zoneDeg);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 80 by 40 pixels nothing is drawn, not even the panel.
        if (w < 80 || h < 40) return;
        double x0 = 24, x1 = w - 24, y = h * 0.55, mid = (x0 + x1) / 2;
        // Maps degrees to x and pins out-of-range values to the ends. With w = 248, x0 = 24, x1 =
        // 224 and mid = 124, so +45° on a 90° range gives 124 + 0.5·100 = 174, and +200° clamps to
        // 90° and gives 224.
        double X(double deg) => mid + Math.Clamp(deg, -_range, _range) / _range * (x1 - x0) / 2;
        dc.DrawRectangle(AzDraw.B("PanelBrush"), new Pen(AzDraw.B("LineBrush"), 1), new Rect(0, 0, w, h));
        // green zone ±zone around 0, in PhaseTrace's band colours
        double zl = X(-_zone), zr = X(_zone);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(50, 70, 200, 110)),
            new Pen(new SolidColorBrush(Color.FromArgb(150, 70, 200, 110)), 1),
            new Rect(zl, y - 16, Math.Max(1, zr - zl), 32));
        dc.DrawLine(new Pen(AzDraw.B("GoldBrush"), 1.5), new Point(x0, y), new Point(x1, y));
        var dim = AzDraw.B("DimBrush");
        // Nine ticks at quarter-range steps. Even i get long, labelled ticks, and i = 0 is the
        // wider centre tick. With range 90 the labels read −90, −45, 0, +45 and +90.
        for (int i = -4; i <= 4; i++)
        {
            double deg = _range * i / 4, x = X(deg);
            dc.DrawLine(new Pen(i == 0 ? AzDraw.B("GoldLightBrush") : dim, i == 0 ? 2 : 1),
                new Point(x, y - (i % 2 == 0 ? 12 : 6)), new Point(x, y + (i % 2 == 0 ? 12 : 6)));
            if (i % 2 != 0) continue;
            // The format puts an explicit plus on positive values, a typographic minus on negative
            // ones and a bare 0 at zero.
            var t = AzDraw.Text(this, deg.ToString("+0;−0;0", CultureInfo.InvariantCulture) + "°", 11, dim, "FontMono");
            dc.DrawText(t, new Point(x - t.Width / 2, y + 16));
        }
        // An invalid reading leaves the scale and zone on screen with no needle.
        if (!_valid) return;
        double xn = X(_phase);
        var red = AzDraw.B("RedBrush");
        dc.DrawLine(new Pen(red, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new Point(xn, y - 30), new Point(xn, y + 10));
        dc.DrawEllipse(red, null, new Point(xn, y - 32), 5, 5);
        var v = AzDraw.Text(this, _phase.ToString("+0.0;−0.0;0.0", CultureInfo.InvariantCulture) + "°", 13, AzDraw.B("TextBrush"), "FontMono");
        // The value label is centred on the needle but kept at least 2 px inside both edges.
        dc.DrawText(v, new Point(Math.Clamp(xn - v.Width / 2, 2, w - v.Width - 2), 4));
    }
}
