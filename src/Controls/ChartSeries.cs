using System;
using System.Collections.Generic;
using System.Windows;

namespace TalriNor.Controls;

/// <summary>
/// A named chart series of points, with flags for a secondary scale and a trend line.
/// </summary>
public class ChartSeries
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public IReadOnlyList<Point> Points { get; set; } = Array.Empty<Point>();
    /// <summary>
    /// Secondary and Trend are only flags here; nothing in this class acts on them.
    /// </summary>
    public bool Secondary { get; set; }
    public bool Trend { get; set; }
}
