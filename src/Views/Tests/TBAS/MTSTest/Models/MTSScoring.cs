/*
 * Holds one MTS session result: per-subtest points, the selected subtests, and optional raw
 * grading counts with the scoring settings used. FromRound attaches per-window counts to an
 * already scored result, ToRecordDictionary flattens the grading facts into the persisted
 * key-value form, and WithGradingFrom reads the same keys back from a merged dictionary.
 * CountValues supplies the shared list of count keys, so the keys written and the keys read stay
 * in step.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

using System.Text.Json.Serialization;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// Counts of points available/earned for each MTS training test.
public sealed class MTSSessionResult
{
    /// <summary>
    /// Each new instance gets a fresh id and the current UTC time; FromRound and WithGradingFrom
    /// copy both, so a rebuilt result keeps its identity.
    /// </summary>
    public Guid TestUuid { get; init; } = Guid.NewGuid();
    public DateTime DateTaken { get; init; } = DateTime.UtcNow;
    public int MemorizationScore { get; init; }
    public int GaugeScore { get; init; }
    public int CalculationScore { get; init; }
    public int RadioScore { get; init; }
    public int TotalSimulatorTime { get; init; }
    public MTSSelectedSubtests SelectedSubtests { get; init; } = new();
    /// Scoring v2 raw grading facts + settings revision. Null on older rows.
    public int? ScoringVersion { get; init; }
    public int? PassThreshold { get; init; }
    public string? SettingsRevision { get; init; }
    public int? MemorizationPrompts { get; init; }
    public int? MemorizationRight { get; init; }
    public int? MemorizationWrong { get; init; }
    public int? MemorizationMissed { get; init; }
    public int? MemorizationExtraTaps { get; init; }
    public int? CalculationPrompts { get; init; }
    public int? CalculationRight { get; init; }
    public int? CalculationWrong { get; init; }
    public int? CalculationMissed { get; init; }
    public int? CalculationExtraTaps { get; init; }
    public int? GaugePrompts { get; init; }
    public int? GaugeRight { get; init; }
    public int? GaugeWrong { get; init; }
    public int? GaugeMissed { get; init; }
    public int? GaugeExtraTaps { get; init; }
    public int? RadioPrompts { get; init; }
    public int? RadioRight { get; init; }
    public int? RadioWrong { get; init; }
    public int? RadioMissed { get; init; }
    public int? RadioExtraTaps { get; init; }
    /// Training mode and full-mode data, carried but omitted from the record dictionary.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrainingMode { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MTSFullModeData? FullModeData { get; set; }
    /// Round-only cloud-sync sidecar; not part of the record dictionary.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, System.Text.Json.JsonElement>? CloudSyncMetadata { get; set; }

    /// Copies raw per-window counts onto a score result without rewriting scores.
    public static MTSSessionResult FromRound(
        MTSSessionResult points,
        IReadOnlyDictionary<string, MTSWindowCounts> counts,
        int passThreshold = MTSBuiltInSettings.PassThreshold,
        string settingsRevision = MTSEffectiveProfile.BuiltInRevision)
    {
        // A window's counts are used only when its subtest was selected and the window name is
        // present; otherwise all five of its fields stay null and drop out of the record
        // dictionary.
        MTSWindowCounts? For(string window, bool on) =>
            on && counts.TryGetValue(window, out var c) ? c : null;
        var selected = points.SelectedSubtests;
        var m = For("memorization", selected.Memorization);
        var ca = For("calculation", selected.Calculation);
        var g = For("gauge", selected.Gauge);
        var r = For("radio", selected.Radio);
        // ScoringVersion always takes the built-in version here, passThreshold and
        // settingsRevision default to the built-in values when the caller passes none, and the
        // points are copied unchanged.
        return new MTSSessionResult
        {
            TestUuid = points.TestUuid,
            DateTaken = points.DateTaken,
            MemorizationScore = points.MemorizationScore,
            GaugeScore = points.GaugeScore,
            CalculationScore = points.CalculationScore,
            RadioScore = points.RadioScore,
            TotalSimulatorTime = points.TotalSimulatorTime,
            SelectedSubtests = selected,
            ScoringVersion = MTSBuiltInSettings.ScoringVersion,
            PassThreshold = passThreshold,
            SettingsRevision = settingsRevision,
            MemorizationPrompts = m?.Prompts,
            MemorizationRight = m?.Right,
            MemorizationWrong = m?.Wrong,
            MemorizationMissed = m?.Missed,
            MemorizationExtraTaps = m?.ExtraTaps,
            CalculationPrompts = ca?.Prompts,
            CalculationRight = ca?.Right,
            CalculationWrong = ca?.Wrong,
            CalculationMissed = ca?.Missed,
            CalculationExtraTaps = ca?.ExtraTaps,
            GaugePrompts = g?.Prompts,
            GaugeRight = g?.Right,
            GaugeWrong = g?.Wrong,
            GaugeMissed = g?.Missed,
            GaugeExtraTaps = g?.ExtraTaps,
            RadioPrompts = r?.Prompts,
            RadioRight = r?.Right,
            RadioWrong = r?.Wrong,
            RadioMissed = r?.Missed,
            RadioExtraTaps = r?.ExtraTaps,
        };
    }

    /// <summary>
    /// Yields all 20 count keys in a fixed order, five per subtest, nulls included; these are the
    /// same key names WithGradingFrom reads back.
    /// </summary>
    public IEnumerable<(string Key, int? Value)> CountValues()
    {
        yield return ("memorizationPrompts", MemorizationPrompts);
        yield return ("memorizationRight", MemorizationRight);
        yield return ("memorizationWrong", MemorizationWrong);
        yield return ("memorizationMissed", MemorizationMissed);
        yield return ("memorizationExtraTaps", MemorizationExtraTaps);
        yield return ("calculationPrompts", CalculationPrompts);
        yield return ("calculationRight", CalculationRight);
        yield return ("calculationWrong", CalculationWrong);
        yield return ("calculationMissed", CalculationMissed);
        yield return ("calculationExtraTaps", CalculationExtraTaps);
        yield return ("gaugePrompts", GaugePrompts);
        yield return ("gaugeRight", GaugeRight);
        yield return ("gaugeWrong", GaugeWrong);
        yield return ("gaugeMissed", GaugeMissed);
        yield return ("gaugeExtraTaps", GaugeExtraTaps);
        yield return ("radioPrompts", RadioPrompts);
        yield return ("radioRight", RadioRight);
        yield return ("radioWrong", RadioWrong);
        yield return ("radioMissed", RadioMissed);
        yield return ("radioExtraTaps", RadioExtraTaps);
    }

    /// Persisted record dictionary shared by sync and local database writes.
    /// Points remain a `totalSimulatorTime` mirror for legacy compatibility.
    public Dictionary<string, object> ToRecordDictionary()
    {
        // Keys compare case-insensitively, so two keys differing only in case would land on one
        // entry.
        var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Null grading fields and an empty settings revision are left out, so a result without
        // scoring v2 facts writes only the subtest flags and the time.
        if (ScoringVersion is { } version) data["scoringVersion"] = version;
        if (PassThreshold is { } threshold) data["passThreshold"] = threshold;
        if (!string.IsNullOrEmpty(SettingsRevision)) data["settingsRevision"] = SettingsRevision;
        foreach (var (key, value) in CountValues())
        {
            if (value is { } count) data[key] = count;
        }
        // Subtest flags are always written, as a nested dictionary, even when all four are false.
        data["selectedSubtests"] = new Dictionary<string, object>
        {
            ["memorization"] = SelectedSubtests.Memorization,
            ["calculation"] = SelectedSubtests.Calculation,
            ["gauge"] = SelectedSubtests.Gauge,
            ["radio"] = SelectedSubtests.Radio,
        };
        // The per-subtest points are not written; both keys carry the same TotalSimulatorTime
        // value.
        data["totalSimulatorTime"] = TotalSimulatorTime;
        data["timeUsed"] = TotalSimulatorTime;
        return data;
    }

    /// Carries grading facts forward from a merged record dictionary, keeping this
    /// result's values wherever the dictionary has none.
    public MTSSessionResult WithGradingFrom(IReadOnlyDictionary<string, object?> merged)
    {
        // Each grading field takes the merged value when MTSGrader.Whole yields one and otherwise
        // keeps this result's value; settingsRevision is taken only when it is a string. Example:
        // merged radioRight 7 over a null RadioRight gives 7, while a missing radioRight keeps the
        // current value. Points, subtests, identity and the sidecar fields are copied unchanged.
        return new MTSSessionResult
        {
            TestUuid = TestUuid,
            DateTaken = DateTaken,
            MemorizationScore = MemorizationScore,
            GaugeScore = GaugeScore,
            CalculationScore = CalculationScore,
            RadioScore = RadioScore,
            TotalSimulatorTime = TotalSimulatorTime,
            SelectedSubtests = SelectedSubtests,
            ScoringVersion = Int("scoringVersion") ?? ScoringVersion,
            PassThreshold = Int("passThreshold") ?? PassThreshold,
            SettingsRevision = merged.GetValueOrDefault("settingsRevision") as string ?? SettingsRevision,
            MemorizationPrompts = Int("memorizationPrompts") ?? MemorizationPrompts,
            MemorizationRight = Int("memorizationRight") ?? MemorizationRight,
            MemorizationWrong = Int("memorizationWrong") ?? MemorizationWrong,
            MemorizationMissed = Int("memorizationMissed") ?? MemorizationMissed,
            MemorizationExtraTaps = Int("memorizationExtraTaps") ?? MemorizationExtraTaps,
            CalculationPrompts = Int("calculationPrompts") ?? CalculationPrompts,
            CalculationRight = Int("calculationRight") ?? CalculationRight,
            CalculationWrong = Int("calculationWrong") ?? CalculationWrong,
            CalculationMissed = Int("calculationMissed") ?? CalculationMissed,
            CalculationExtraTaps = Int("calculationExtraTaps") ?? CalculationExtraTaps,
            GaugePrompts = Int("gaugePrompts") ?? GaugePrompts,
            GaugeRight = Int("gaugeRight") ?? GaugeRight,
            GaugeWrong = Int("gaugeWrong") ?? GaugeWrong,
            GaugeMissed = Int("gaugeMissed") ?? GaugeMissed,
            GaugeExtraTaps = Int("gaugeExtraTaps") ?? GaugeExtraTaps,
            RadioPrompts = Int("radioPrompts") ?? RadioPrompts,
            RadioRight = Int("radioRight") ?? RadioRight,
            RadioWrong = Int("radioWrong") ?? RadioWrong,
            RadioMissed = Int("radioMissed") ?? RadioMissed,
            RadioExtraTaps = Int("radioExtraTaps") ?? RadioExtraTaps,
            TrainingMode = TrainingMode,
            FullModeData = FullModeData,
            CloudSyncMetadata = CloudSyncMetadata,
        };

        // Local function used by the initializer above; a missing key passes null to
        // MTSGrader.Whole.
        int? Int(string key) => MTSGrader.Whole(merged.GetValueOrDefault(key));
    }
}

/// Selected subtest flags for one MTS session.
public sealed class MTSSelectedSubtests
{
    public bool Memorization { get; init; }
    public bool Gauge { get; init; }
    public bool Calculation { get; init; }
    public bool Radio { get; init; }

    /// <summary>
    /// Counts the selected subtests, from 0 when none is set up to 4.
    /// </summary>
    public int ActiveSubtestCount => (Memorization ? 1 : 0) + (Gauge ? 1 : 0) + (Calculation ? 1 : 0)
        + (Radio ? 1 : 0);
}
