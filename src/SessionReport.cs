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

/// <summary>Last recording frequency response measurement.</summary>
public sealed class RecSnapshot
{
    public List<FrChart.Series> Series = new();
    public bool Auto;
    public string Source = "";
}

/// <summary>Last head azimuth measurement.</summary>
public sealed class AzSnapshot
{
    public double PhaseDeg, DelayUs, FreqHz, LevelL, LevelR, ZoneUs, RangeDeg;
    public List<Pt> Trace = new();      // (s, °)
    public string Source = "";
}

/// <summary>Measurements of this session and the report's free-text fields.</summary>
public static class SessionReport
{
    public static WfSnapshot? Wf;
    public static PbSnapshot? Pb;
    public static RecSnapshot? Rec;
    public static AzSnapshot? Az;
    public static string Customer = "", Deck = "", Serial = "", Date = "", Notes = "";
}
