/*
 * Draws a horizontal meter: a rounded panel, a baseline with major and minor ticks laid out from a
 * VoltRange, a caption, a unit label and a needle at Value. All drawing happens in OnRender. Each
 * dependency property is registered with AffectsRender, so setting any of them triggers a redraw.
 * Brushes, pens and typefaces are shared statics, frozen once, while the needle pen is rebuilt on
 * every render from NeedleBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>
/// 水平目盛りと針で現在値を示す表示ストリップ。
/// </summary>
public class VoltStrip : FrameworkElement
{
    private static readonly Typeface Mono = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface MonoBold = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Brush FaceBrush = Frozen(new SolidColorBrush(Color.FromRgb(15, 15, 15)));
    private static readonly Brush GoldBrush = Frozen(new SolidColorBrush(Color.FromRgb(200, 169, 110)));
    private static readonly Brush LightBrush = Frozen(new SolidColorBrush(Color.FromRgb(216, 188, 133)));
    private static readonly Brush DimBrush = Frozen(new SolidColorBrush(Color.FromRgb(154, 149, 140)));
    private static readonly Brush TextBrush = Frozen(new SolidColorBrush(Color.FromRgb(240, 237, 232)));
    private static readonly Brush RedBrush = Frozen(new SolidColorBrush(Color.FromRgb(227, 0, 27)));
    private static readonly Pen FacePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(46, 42, 34))), 1.0));
    private static readonly Pen SelPen = Frozen(new Pen(GoldBrush, 2.0));
    private static readonly Pen BasePen = Frozen(new Pen(GoldBrush, 1.5));
    private static readonly Pen MajorPen = Frozen(new Pen(LightBrush, 1.6));
    private static readonly Pen MinorPen = Frozen(new Pen(DimBrush, 1.0));
    private static readonly Pen MarkPen = Frozen(new Pen(LightBrush, 3.6));

    /// <summary>
    /// Freezes the object and returns the same instance, so the static brushes and pens can be
    /// built inline and become read-only.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Registers a property of type T with the given default; AffectsRender makes any change re-run
    /// OnRender.
    /// </summary>
    private static DependencyProperty Reg<T>(string name, T def) =>
        DependencyProperty.Register(name, typeof(T), typeof(VoltStrip),
            new FrameworkPropertyMetadata(def, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueProperty = Reg(nameof(Value), 0.0);
    public static readonly DependencyProperty RangeProperty = Reg<Core.VoltRange?>(nameof(Range), null);
    public static readonly DependencyProperty NeedleBrushProperty = Reg(nameof(NeedleBrush), RedBrush);
    public static readonly DependencyProperty CaptionProperty = Reg(nameof(Caption), "");
    public static readonly DependencyProperty SelectedProperty = Reg(nameof(Selected), false);

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Core.VoltRange? Range { get => (Core.VoltRange?)GetValue(RangeProperty); set => SetValue(RangeProperty, value); }
    public Brush NeedleBrush { get => (Brush)GetValue(NeedleBrushProperty); set => SetValue(NeedleBrushProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public bool Selected { get => (bool)GetValue(SelectedProperty); set => SetValue(SelectedProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        var r = Range;
        // Draws nothing at all without a range or when the element is smaller than 120 by 70.
        if (r is null || w < 120 || h < 70) return;
        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // 面
        dc.DrawRoundedRectangle(FaceBrush, Selected ? SelPen : FacePen,
            new Rect(1, 1, w - 2, h - 2), 8, 8);

        var left = 40.0;
        var right = w - 40.0;
        // Maps a value linearly onto the baseline after clamping it to 0..MaxV, e.g. width 400
        // gives left 40 and right 360, so with MaxV 10 a value of 5 lands at 40 + 0.5 × 320 = 200.
        double X(double v) => left + Math.Clamp(v, 0, r.MaxV) / r.MaxV * (right - left);
        var y = h * 0.60; // ベースライン

        // 赤針を先に描くと目盛りで被る。必ず最前面で描く。
        var needlePen = new Pen(NeedleBrush, 3.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The baseline goes down before the ticks so that the ticks are drawn over it.
        dc.DrawLine(BasePen, new Point(left, y), new Point(right, y));

        // Number of major intervals, e.g. MaxV 10 and StepV 2 give 5, so the loop draws six major
        // ticks at 0, 2, …, 10.
        var majorN = (int)Math.Round(r.MaxV / r.StepV);
        // At least 1, so a MinorPerMajor of 0 or 1 leaves the inner minor loop empty.
        int minorN = Math.Max(1, r.MinorPerMajor);

        for (var i = 0; i <= majorN; i++)
        {
            var v = i * r.StepV;
            var x = X(v);
            // Compares with a tolerance scaled by StepV because i × StepV may not exactly equal
            // MarkV in floating point.
            var isMark = r.HasMark && Math.Abs(v - r.MarkV) < r.StepV * 1e-6;
            if (isMark)
                dc.DrawLine(MarkPen, new Point(x, y - 26), new Point(x, y + 18));
            else
                dc.DrawLine(MajorPen, new Point(x, y - 14), new Point(x, y + 14));

            // The label shows the tick value divided by Div with up to three decimals, e.g. 1500
            // with Div 1000 prints "1.5".
            var lbl = (v / r.Div).ToString("0.###", CultureInfo.InvariantCulture);
            var ft = new FormattedText(lbl, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                isMark ? MonoBold : Mono, isMark ? 17 : 12,
                isMark ? TextBrush : LightBrush, ppd);
            dc.DrawText(ft, new Point(x - ft.Width / 2, y + (isMark ? 21 : 17)));

            // MINOR（主目盛の間）
            if (i < majorN)
                for (var k = 1; k < minorN; k++)
                {
                    // Minor ticks split one major step into minorN parts and are skipped after the
                    // last major tick.
                    var xm = X(v + k * r.StepV / minorN);
                    dc.DrawLine(MinorPen, new Point(xm, y - 6), new Point(xm, y + 6));
                }
        }

        // ラベル
        var cap = new FormattedText(Caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            MonoBold, 20, NeedleBrush, ppd);
        dc.DrawText(cap, new Point(16, 8));
        var unit = new FormattedText(r.Unit + "  (" + r.Name + ")", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Mono, 12, DimBrush, ppd);
        dc.DrawText(unit, new Point(w - 16 - unit.Width, 12));

        // 針（現在値）
        var val = Value;
        // X clamps the needle, so values above MaxV sit at the right end and negative values at
        // the left end.
        var xv = X(val);
        dc.DrawLine(needlePen, new Point(xv, y - 42), new Point(xv, y + 12));
        dc.DrawEllipse(NeedleBrush, null, new Point(xv, y - 44), 5, 5);
        // Only overshoot above MaxV gets the OVER marker; values below zero show no marker.
        if (val > r.MaxV)
        {
            var over = new FormattedText("OVER ►", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                MonoBold, 14, RedBrush, ppd);
            dc.DrawText(over, new Point(right - over.Width, y - 62));
        }
    }
}
