/*
 * Turns one saved MTS session result into the flat shape the progress card binds to.
 * FromSessionResult copies the date, simulator time, four subtest scores and the selection flags.
 * It marks a full run when the result carries full-mode data or its training mode is "full" in any
 * letter case, and it asks MTSGrader.ReadRecord for the per-window reading. MinimumScore and
 * PassingScore then derive the pass line from the simulator time alone.
 */
using System;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

namespace AFOQTTBASPrep.Models;

public sealed class MTSTestData
{
    /// <summary>
    /// FromSessionResult fills this with the text form of the result's TestUuid; it stays empty
    /// only on instances built some other way.
    /// </summary>
    public string TestSessionId { get; set; } = string.Empty;

    public DateTime DateTaken { get; set; }
    public int TotalSimulatorTime { get; set; }

    /// <summary>
    /// Each score is copied from the result whether or not its subtest was selected.
    /// </summary>
    public int MemorizationScore { get; set; }
    public int CalculationScore { get; set; }
    public int GaugeScore { get; set; }
    public int RadioScore { get; set; }

    public bool MemorizationSelected { get; set; }
    public bool CalculationSelected { get; set; }
    public bool GaugeSelected { get; set; }
    public bool RadioSelected { get; set; }

    /// <summary>True for a saved full run (its rounds folded into one row).</summary>
    public bool IsFullRun { get; set; }
    /// <summary>Per-window grades, read once from the saved result by MTSGrader.ReadRecord.</summary>
    public MTSResultReading Reading { get; set; } = new(true, MTSGrader.PassLine, new System.Collections.Generic.Dictionary<string, (string, bool)>());
    /// <summary>
    /// Null when the saved result had no full-mode data; IsFullRun then rests on the training-mode
    /// text alone.
    /// </summary>
    public MTSFullModeData? FullModeData { get; set; }

    /// <summary>The progress card's view of one saved MTS result.</summary>
    public static MTSTestData FromSessionResult(MTSSessionResult result) => new()
    {
        TestSessionId = result.TestUuid.ToString(),
        DateTaken = result.DateTaken,
        TotalSimulatorTime = result.TotalSimulatorTime,
        MemorizationScore = result.MemorizationScore,
        CalculationScore = result.CalculationScore,
        GaugeScore = result.GaugeScore,
        RadioScore = result.RadioScore,
        MemorizationSelected = result.SelectedSubtests.Memorization,
        CalculationSelected = result.SelectedSubtests.Calculation,
        GaugeSelected = result.SelectedSubtests.Gauge,
        RadioSelected = result.SelectedSubtests.Radio,
        IsFullRun = result.FullModeData != null
            || string.Equals(result.TrainingMode, "full", StringComparison.OrdinalIgnoreCase),
        Reading = MTSGrader.ReadRecord(result),
        FullModeData = result.FullModeData,
    };

    /// <summary>
    /// A run whose TotalSimulatorTime is exactly 180 needs 35. Any other time, such as 179 or 181,
    /// falls back to MTSGrader.PassLine.
    /// </summary>
    public int MinimumScore => TotalSimulatorTime == 180 ? 35 : MTSGrader.PassLine;
    public int PassingScore => MinimumScore; // Same as minimum for MTS
}
