/*
 * Draws a horizontal analog meter entirely in OnRender: a rounded face, a fill bar from the zero
 * or minimum point to the value, major and minor ticks with formatted labels, an optional caption,
 * an optional limit zone and a red needle. Every input is a dependency property registered with
 * AffectsRender, so setting any of them redraws the control. Drawing uses shared frozen brushes
 * and pens. The order of drawing calls decides what paints over what: the limit zone tints over
 * the ticks, and the needle comes last, on top.
 */
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>
/// Analog strip meter: dark face, light scale, red pointer, optional red
/// limit zone + label. With Minimum &lt; 0 the scale spans negative too,
/// zero marked by a bold vertical line.
/// </summary>
public class StripMeter : FrameworkElement
{
    static readonly Typeface Mono = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Freezes the object and returns it so one static instance can be shared by every meter; a
    /// frozen object can no longer be changed.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static readonly Brush FaceBrush = Frozen(new SolidColorBrush(Color.FromRgb(15, 15, 15)));
    static readonly Brush FillBrush = Frozen(new SolidColorBrush(Color.FromArgb(85, 200, 169, 110)));
    static readonly Brush GoldBrush = Frozen(new SolidColorBrush(Color.FromRgb(200, 169, 110)));
    static readonly Brush LightBrush = Frozen(new SolidColorBrush(Color.FromRgb(216, 188, 133)));
    static readonly Brush DimBrush = Frozen(new SolidColorBrush(Color.FromRgb(154, 149, 140)));
    static readonly Brush RedBrush = Frozen(new SolidColorBrush(Color.FromRgb(227, 0, 27)));
    static readonly Pen FacePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(46, 42, 34))), 1));
    static readonly Pen BasePen = Frozen(new Pen(GoldBrush, 1.5));
    static readonly Pen MajorPen = Frozen(new Pen(LightBrush, 1.6));
    static readonly Pen MinorPen = Frozen(new Pen(DimBrush, 1));
    static readonly Brush TextBrush = Frozen(new SolidColorBrush(Color.FromRgb(240, 237, 232)));
    // Zero marker: wide, tall, bold — strongly marked zero point.
    static readonly Pen ZeroPen = Frozen(new Pen(LightBrush, 3.6));
    static readonly Typeface MonoBold = new(new FontFamily("JetBrains Mono, Consolas"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    static readonly Pen NeedlePen = Frozen(new Pen(RedBrush, 2.6)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
    });

    /// <summary>
    /// The property type comes from T, so the default literal fixes it: Reg("Value", 0.0) registers
    /// a double, while 0 would register an int and the double cast in the getter would fail.
    /// </summary>
    static DependencyProperty Reg<T>(string name, T def) =>
        DependencyProperty.Register(name, typeof(T), typeof(StripMeter),
            new FrameworkPropertyMetadata(def, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueProperty = Reg("Value", 0.0);
    public static readonly DependencyProperty MinimumProperty = Reg("Minimum", 0.0);
    public static readonly DependencyProperty MaximumProperty = Reg("Maximum", 1.0);
    public static readonly DependencyProperty MajorStepProperty = Reg("MajorStep", 0.1);
    public static readonly DependencyProperty MinorPerMajorProperty = Reg("MinorPerMajor", 5);
    public static readonly DependencyProperty LabelFormatProperty = Reg("LabelFormat", "0.##");
    public static readonly DependencyProperty CaptionProperty = Reg("Caption", "");
    /// <summary>
    /// NaN means no limit, and OnRender then skips the zone entirely.
    /// </summary>
    public static readonly DependencyProperty LimitProperty = Reg("Limit", double.NaN);
    public static readonly DependencyProperty LimitLabelProperty = Reg("LimitLabel", "");

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double MajorStep { get => (double)GetValue(MajorStepProperty); set => SetValue(MajorStepProperty, value); }
    public int MinorPerMajor { get => (int)GetValue(MinorPerMajorProperty); set => SetValue(MinorPerMajorProperty, value); }
    public string LabelFormat { get => (string)GetValue(LabelFormatProperty); set => SetValue(LabelFormatProperty, value); }
    public double Limit { get => (double)GetValue(LimitProperty); set => SetValue(LimitProperty, value); }
    public string LimitLabel { get => (string)GetValue(LimitLabelProperty); set => SetValue(LimitLabelProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    static readonly Brush LimitZoneBrush = Frozen(new SolidColorBrush(Color.FromArgb(38, 227, 0, 27)));
    static readonly Pen LimitPen = Frozen(new Pen(TextBrush, 1.6) { DashStyle = DashStyles.Dash });

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn, not even the face, when the control is smaller than 80 by 50, the
        // range is empty or inverted, or the step is not positive.
        if (w < 80 || h < 50 || Maximum <= Minimum || MajorStep <= 0) return;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        dc.DrawRoundedRectangle(FaceBrush, FacePen, new Rect(0.5, 0.5, w - 1, h - 1), 8, 8);
        double left = 34, right = w - 34;
        // Values are clamped to the range before mapping, so an out-of-range Value pins the needle
        // and fill at the nearest end of the scale.
        double X(double v) => left + (Math.Clamp(v, Minimum, Maximum) - Minimum) / (Maximum - Minimum) * (right - left);
        double baseY = h * 0.56;
        double zeroRef = Minimum < 0 ? 0 : Minimum; // fills grow from zero (negative scale)
        double x0 = X(zeroRef), x1 = X(Value);
        // e.g. with Minimum -1, Maximum 1 and Value -0.4, x0 is the centre and the fill runs
        // leftward to x1, which is why the rectangle uses Min and Abs.
        dc.DrawRectangle(FillBrush, null,
            new Rect(Math.Min(x0, x1), baseY - 6, Math.Abs(x1 - x0), 12));
        dc.DrawLine(BasePen, new Point(left, baseY), new Point(right, baseY));
        // Rounding absorbs floating error in the division, e.g. a range of 1.0 with step 0.1 gives
        // 10 majors and 11 labels.
        int majors = (int)Math.Round((Maximum - Minimum) / MajorStep);
        // A MinorPerMajor of 1 or less draws no minor ticks, since the inner loop runs from 1 to
        // minors - 1.
        int minors = Math.Max(1, MinorPerMajor);
        double majorTick = 13, minorTick = 6;
        for (int i = 0; i <= majors; i++)
        {
            double lab = Minimum + i * MajorStep;
            double x = X(lab);
            // Zero is tested with a tolerance scaled to the step because Minimum + i * MajorStep
            // can land a hair away from zero; the test only applies when the scale crosses zero.
            bool zero = Minimum < 0 && Maximum > 0
                        && Math.Abs(lab) < MajorStep * 1e-6;
            if (zero)
                dc.DrawLine(ZeroPen, new Point(x, baseY - majorTick - 8),
                    new Point(x, baseY + majorTick + 2));
            else
                dc.DrawLine(MajorPen, new Point(x, baseY - majorTick), new Point(x, baseY + majorTick));
            string s = lab.ToString(LabelFormat, System.Globalization.CultureInfo.CurrentCulture);
            // Zero label: bolder + a step lower so it nests under its own
            // heavy tick.
            var ft = zero
                ? new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, MonoBold, 15, LightBrush, ppd)
                : new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Mono, 12, LightBrush, ppd);
            dc.DrawText(ft, new Point(x - ft.Width / 2, baseY + (zero ? 17 : 16)));
            // Minor ticks sit between this major and the next, so none follow the last major.
            if (i < majors)
                for (int j = 1; j < minors; j++)
                {
                    double xx = X(lab + j * MajorStep / minors);
                    dc.DrawLine(MinorPen, new Point(xx, baseY - minorTick), new Point(xx, baseY + minorTick));
                }
        }
        if (!string.IsNullOrEmpty(Caption))
        {
            var ft = new FormattedText(Caption, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Mono, 11, DimBrush, ppd);
            // The caption sits at the top left; the limit label shares the same top row.
            dc.DrawText(ft, new Point(14, 8));
        }
        // The limit is shown only when strictly inside the range; its zone tints from the limit to
        // the right end of the scale.
        if (!double.IsNaN(Limit) && Limit > Minimum && Limit < Maximum)
        {
            double lx = X(Limit);
            dc.DrawRectangle(LimitZoneBrush, null, new Rect(lx, baseY - 30, right - lx, 52));
            dc.DrawLine(LimitPen, new Point(lx, baseY - 34), new Point(lx, baseY + 22));
            if (!string.IsNullOrEmpty(LimitLabel))
            {
                var ft = new FormattedText(LimitLabel, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, MonoBold, 11, TextBrush, ppd);
                // The label goes to the right of the limit line unless it would come within 8 of
                // the control's right edge, in which case it is placed on the left.
                double tx = lx + 6 + ft.Width > w - 8 ? lx - 6 - ft.Width : lx + 6;
                dc.DrawText(ft, new Point(tx, 8));
            }
        }
        // Drawn last so the needle and its round tip dot sit above the fill, ticks and limit zone.
        double ax = X(Value);
        dc.DrawLine(NeedlePen, new Point(ax, baseY - 36), new Point(ax, baseY + 12));
        dc.DrawEllipse(RedBrush, null, new Point(ax, baseY - 38), 4.5, 4.5);
    }
}
