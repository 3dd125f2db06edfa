using System.Collections.Generic;
using TalriNor.Controls;
using Pt = System.Windows.Point;

namespace TalriNor;

/// <summary>Last wow &amp; flutter measurement.</summary>
public sealed class WfSnapshot
{
    public bool IsDemo;
    public List<Pt> Hz = new(), Wrms = new(), Peak = new();
    /// <summary>
    /// These defaults set the report's reference tone (3000 Hz) and the chart's minimum time span
    /// (45 min = 2700 s).
    /// </summary>
    public double RefHz = 3000, DurationMin = 45;
    /// <summary>The measured device's name — the report's fallback deck name.</summary>
    public string Device = "";
    public string Date = "", Source = "", Mech = "";
    /// <summary>
    /// The report shows the limit line only when Limit is a number and WRMS data exists.
    /// </summary>
    public double Limit = double.NaN;   // deck's own W&F spec (%), NaN = none
}

/// <summary>Last pink-band linearity measurement.</summary>
public sealed class PbSnapshot
{
    public double Top, Span;
    public List<BandChart.Series> Series = new();
    public string YTitle = "", Source = "";
    public bool ShowRight = true;
}
