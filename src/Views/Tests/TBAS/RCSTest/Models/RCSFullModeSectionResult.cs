/*
 * A plain settable record of one full-mode section's outcome, with nullable bias values and JSON
 * payloads that default to null.
 */
using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

/// <summary>
/// Section-level result for one leg of Full Mode, ready for Firestore / HealthKit export.
/// </summary>
public sealed class RCSFullModeSectionResult
{
    public string SectionName { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public int TimeOnTGTPercentageInteger { get; set; }
    public int TimeUsed { get; set; }

    public int? TargetBiasRudder { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    /// <summary>
    /// Stored apart from the bias values; the simulator card recomputes pass or fail from those
    /// values instead.
    /// </summary>
    public bool TargetBiasDidPass { get; set; }

    public JsonElement? HealthKitCurrentActivitySummary { get; set; }
    public JsonElement? HealthKitCurrentActiveEnergyStatistics { get; set; }
    public JsonElement? HealthKitCurrentHeartRateStatistics { get; set; }
}
