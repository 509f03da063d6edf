using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

/// <summary>
/// Persisted record of one full UAV run, stored as FullModeDataJson and sent as "fullModeData".
/// A full run plays the locked values of the TBAS plan (48 targets, hard, rapid fire, callouts,
/// no show-correct) and passes at 80% correct.
/// </summary>
public sealed class UAVFullModeData
{
    public const string PracticeProgressTitle = "UAV Simulator";
    public const string FullProgressTitle = "UAV Simulator - FULL";
    public const int FullTargetCount = 48;
    public const int FullPassPercent = 80;

    public int SchemaVersion { get; init; } = 1;
    public int TotalTargets { get; init; }
    public int CorrectTargets { get; init; }
    public int PassPercent { get; init; } = FullPassPercent;
    public double AverageReactionTime { get; init; }
    public bool Passed { get; init; }

    public static string ProgressTitleFor(bool isFullRun) => isFullRun ? FullProgressTitle : PracticeProgressTitle;

    /// <summary>
    /// Passed is set when the correct share reaches PassPercent: 39 of 48 (81.25%) passes, 38 of 48
    /// (79.2%) fails.
    /// </summary>
    public static UAVFullModeData Build(List<TargetData> targets)
    {
        var total = targets?.Count ?? 0;
        var correct = targets?.Count(t => t.IsCorrect) ?? 0;
        return new UAVFullModeData
        {
            TotalTargets = total,
            CorrectTargets = correct,
            AverageReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targets), 2, MidpointRounding.AwayFromZero),
            Passed = total > 0 && correct * 100.0 / total >= FullPassPercent
        };
    }

    /// <summary>
    /// A null, blank or unreadable text gives null, as does a record that fails FromJsonElement.
    /// </summary>
    public static UAVFullModeData? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return FromJsonElement(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for anything but an object with every field present and in range.
    /// </summary>
    public static UAVFullModeData? FromJsonElement(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !TryInt(value, "schemaVersion", out var schemaVersion) || schemaVersion < 1
            || !TryInt(value, "totalTargets", out var total) || total < 1
            || !TryInt(value, "correctTargets", out var correct) || correct < 0 || correct > total
            || !TryInt(value, "passPercent", out var passPercent) || passPercent < 1 || passPercent > 100
            || !value.TryGetProperty("averageReactionTime", out var avgEl) || avgEl.ValueKind != JsonValueKind.Number
            || !value.TryGetProperty("passed", out var passedEl) || passedEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return new UAVFullModeData
        {
            SchemaVersion = schemaVersion,
            TotalTargets = total,
            CorrectTargets = correct,
            PassPercent = passPercent,
            AverageReactionTime = avgEl.GetDouble(),
            Passed = passedEl.GetBoolean()
        };
    }

    /// <summary>A practice row stores no full-mode JSON, so only a readable record counts as full.</summary>
    public static bool IsFullSession(string? fullModeDataJson) => FromJson(fullModeDataJson) is not null;

    public string ToJson() => JsonSerializer.Serialize(ToDictionary());

    public Dictionary<string, object> ToDictionary() => new()
    {
        ["schemaVersion"] = SchemaVersion,
        ["totalTargets"] = TotalTargets,
        ["correctTargets"] = CorrectTargets,
        ["passPercent"] = PassPercent,
        ["averageReactionTime"] = AverageReactionTime,
        ["passed"] = Passed
    };

    private static bool TryInt(JsonElement value, string name, out int result)
    {
        result = 0;
        return value.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt32(out result);
    }
}
