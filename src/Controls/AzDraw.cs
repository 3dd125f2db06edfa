using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TalriNor.Controls;

/// <summary>Shared drawing helpers of the azimuth controls: App brushes and fonts by key.</summary>
public static class AzDraw
{
    public static Brush B(string key) => (Brush)Application.Current.Resources[key];

    public static FormattedText Text(Visual v, string s, double size, Brush b, string fontKey) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface((FontFamily)Application.Current.Resources[fontKey], FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal),
            size, b, VisualTreeHelper.GetDpi(v).PixelsPerDip);
}
