using System;
using System.Linq;

namespace TalriNor.Core;

/// <summary>
/// 錄製分析用的對數頻率格點。
/// </summary>
public static class RecAnalysis
{
    // log₂ f 刻度：10 Hz × 2^(i/24)，共 277 點（10 Hz–約 29 kHz）
    public static readonly double[] Grid = Enumerable.Range(0, 277).Select(i => 10.0 * Math.Pow(2, i / 24.0)).ToArray();
}
