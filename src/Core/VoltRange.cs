namespace TalriNor.Core;

/// <summary>One voltmeter scale: full scale, tick steps, reference mark and label divisor.</summary>
public sealed class VoltRange
{
    public double MaxV, StepV, MarkV, Div = 1;
    public int MinorPerMajor;
    public bool HasMark;
    public string Unit = "", Name = "";
}
