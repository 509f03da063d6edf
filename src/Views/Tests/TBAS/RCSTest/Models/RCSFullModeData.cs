/*
 * Groups the three section results of a full-mode run into one object. HttSection, AttSection and
 * ComboSection default to empty results, and SchemaVersion is taken from
 * GameData.CurrentFullModeSchemaVersion.
 */
using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

/// <summary>
/// Grouped per-mode scoring for a Target Bias Full Mode run (schema v3).
/// Heart rate is intentionally absent until the final unified HealthKit session is uploaded.
/// </summary>
public sealed class RCSFullModeData
{
    public const string JsonContractVersion = "1.0";

    public int SchemaVersion { get; set; } = GameData.CurrentFullModeSchemaVersion;
    public string FullModeContractVersion { get; set; } = JsonContractVersion;

    public RCSFullModeSectionResult HttSection { get; set; } = new();
    public RCSFullModeSectionResult AttSection { get; set; } = new();
    public RCSFullModeSectionResult ComboSection { get; set; } = new();

    public JsonElement? HealthKitUnifiedWorkout { get; set; }
    public JsonElement? HealthKitUnifiedMergeMetadata { get; set; }
    public JsonElement? HealthKitTransportNotes { get; set; }

    public static RCSFullModeData FromSectionResults(IReadOnlyList<RCSFullModeSectionResult> sectionResults)
    {
        var data = new RCSFullModeData();
        // Sections are matched case-sensitively by SectionName against the enum member names HTT,
        // ATT and Combo. Unmatched names are skipped, a later duplicate replaces an earlier one,
        // and a missing section keeps its empty default.
        foreach (var result in sectionResults)
        {
            switch (result.SectionName)
            {
                case nameof(RCTrainingMode.HTT):
                    data.HttSection = result;
                    break;
                case nameof(RCTrainingMode.ATT):
                    data.AttSection = result;
                    break;
                case nameof(RCTrainingMode.Combo):
                    data.ComboSection = result;
                    break;
            }
        }

        return data;
    }
}
