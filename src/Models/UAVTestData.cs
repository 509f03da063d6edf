using System;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// One saved UAV session as the User Progress card and the Full TBAS result show it.
/// </summary>
public sealed class UAVTestData
{
    public string TestSessionId { get; set; } = string.Empty;

    public DateTime DateTaken { get; set; }
    public int CorrectTargets { get; set; }
    public int TotalTargets { get; set; }
    public double AverageTimePerCorrectTarget { get; set; }
    public bool IsFullRun { get; set; }

    /// <summary>
    /// A fraction of 1, not a percent: 8 of 10 gives 0.8. Zero targets give 0.
    /// </summary>
    public double AccuracyPercentage => TotalTargets > 0 ? (double)CorrectTargets / TotalTargets : 0;
}
