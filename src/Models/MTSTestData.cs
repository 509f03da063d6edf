using System;

namespace AFOQTTBASPrep.Models;

public sealed class MTSTestData
{
    public string TestSessionId { get; set; } = string.Empty;

    public DateTime DateTaken { get; set; }
    public int TotalSimulatorTime { get; set; }

    public int MemorizationScore { get; set; }
    public int CalculationScore { get; set; }
    public int GaugeScore { get; set; }
    public int RadioScore { get; set; }

    public bool MemorizationSelected { get; set; }
    public bool CalculationSelected { get; set; }
    public bool GaugeSelected { get; set; }
    public bool RadioSelected { get; set; }

    /// <summary>
    /// A 180-minute session needs 35; any other length, including zero, needs 70.
    /// </summary>
    public int MinimumScore => TotalSimulatorTime == 180 ? 35 : 70;
    /// <summary>
    /// PassingScore always equals MinimumScore, so changing the minimum moves the pass mark too.
    /// </summary>
    public int PassingScore => MinimumScore; // Same as minimum for MTS
}
