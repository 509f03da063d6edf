/*
 * Holds the summary of a full multi-round MTS run and moves it between three forms: live session
 * results, a JSON object and a Firestore-ready dictionary. Build grades each round and packs it
 * into a roundN map. FromJson checks a stored object field by field and returns null on any
 * mismatch. ToFirestoreDictionary turns everything back into plain values. The round maps live in
 * RoundMaps, and the static helpers fix which subtest windows each round number uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
 
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
 
public sealed class MTSFullModeData
{
    public const string FullProgressTitle = "MTS Test - FULL";
 
    public int SchemaVersion { get; init; } = 1;
    public int RoundCount { get; init; }
    public int RoundSeconds { get; init; }
    /// <summary>
    /// Build never sets this, ScoredFromRound or SchemaVersion, so they keep these defaults.
    /// FromJson checks baselineRounds against MTSFullLadder.BaselineRounds and scoredFromRound
    /// against 5 but copies neither into the new object.
    /// </summary>
    public int BaselineRounds { get; init; } = 4;
    public int ScoredRounds { get; init; }
    public int ScoredFromRound { get; init; } = 5;
    public int PassThreshold { get; init; }
    public string SettingsRevision { get; init; } = string.Empty;
    public int SettingsGeneration { get; init; }
    public string SettingsSource { get; init; } = string.Empty;
    public List<int> BreakDurations { get; init; } = [];
    public int TotalTimeUsed { get; init; }
    public bool OverallPassed { get; init; }
 
    /// <summary>
    /// With System.Text.Json, this collects the JSON properties that match no other property when
    /// reading, and writes its entries as top-level properties when writing. Here it holds the
    /// round1 through roundN maps.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? RoundMaps { get; set; }
 
    /// <summary>
    /// Round numbers are one-based positions in roundResults, and the first
    /// MTSFullLadder.BaselineRounds of them are baseline rounds. TotalTimeUsed sums
    /// TotalSimulatorTime over every round, baseline included.
    /// </summary>
    public static MTSFullModeData Build(
        MTSFullLadder ladder,
        MTSEffectiveProfile profile,
        IReadOnlyList<MTSSessionResult> roundResults,
        IReadOnlyList<int> breakDurations)
    {
        var passThreshold = profile.Values.PassThreshold;
        var source = MapSettingsSource(profile.Source);
        var roundMaps = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Starts true and only ever flips to false, so the run passes when no scored round fails,
        // including when there are no scored rounds at all.
        var overallPassed = true;
        var totalTime = 0;
 
        for (var i = 0; i < roundResults.Count; i++)
        {
            var round = i + 1;
            var result = roundResults[i];
            var isBaseline = round <= MTSFullLadder.BaselineRounds;
            var roundPassed = RoundPassed(result, passThreshold);
 
            // A failed baseline round is still recorded in its map but never affects the overall
            // result.
            if (!isBaseline && !roundPassed)
            {
                overallPassed = false;
            }
 
            totalTime += result.TotalSimulatorTime;
            var map = ToRoundMap(round, isBaseline, result, roundPassed);
            // Each map becomes a JsonElement so that it fits RoundMaps, under keys round1, round2
            // and so on.
            roundMaps[$"round{round}"] = JsonSerializer.SerializeToElement(map);
        }
 
        return new MTSFullModeData
        {
            RoundCount = ladder.RoundCount,
            RoundSeconds = ladder.RoundSeconds,
            ScoredRounds = ladder.ScoredRounds,
            PassThreshold = passThreshold,
            SettingsRevision = profile.Revision,
            SettingsGeneration = profile.Generation,
            SettingsSource = source,
            BreakDurations = [.. breakDurations],
            TotalTimeUsed = totalTime,
            OverallPassed = overallPassed,
            RoundMaps = roundMaps
        };
    }
 
    /// <summary>
    /// Returns null unless every required field is present, is a whole number within its range and
    /// agrees with the others. For example, 6 scored rounds need roundCount equal to
    /// MTSFullLadder.BaselineRounds plus 6.
    /// </summary>
    public static MTSFullModeData? FromJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !WholeInt(value, "schemaVersion", 1, int.MaxValue, out var schemaVersion)
            || schemaVersion < 1
            || !WholeInt(value, "baselineRounds", 0, int.MaxValue, out var baselineRounds)
            || baselineRounds != MTSFullLadder.BaselineRounds
            || !WholeInt(value, "scoredFromRound", 0, int.MaxValue, out var scoredFromRound)
            || scoredFromRound != 5
            || !WholeInt(value, "scoredRounds", 1, 20, out var scoredRounds)
            || !WholeInt(value, "roundCount", 0, int.MaxValue, out var roundCount)
            || roundCount != MTSFullLadder.BaselineRounds + scoredRounds
            || !WholeInt(value, "passThreshold", 1, 100, out var passThreshold)
            || !WholeInt(value, "roundSeconds", 0, int.MaxValue, out var roundSeconds)
            || !WholeInt(value, "settingsGeneration", 0, int.MaxValue, out var settingsGeneration)
            || !WholeInt(value, "totalTimeUsed", 0, int.MaxValue, out var totalTimeUsed)
            || !value.TryGetProperty("breakDurations", out var breaksEl)
            || breaksEl.ValueKind != JsonValueKind.Array
            || !value.TryGetProperty("overallPassed", out var overallEl)
            || overallEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }
 
        // There is one break between each pair of rounds, so a roundCount of 10 needs exactly 9
        // entries, each a non-negative Int32.
        if (breaksEl.GetArrayLength() != roundCount - 1)
        {
            return null;
        }
 
        var breaks = new List<int>();
        foreach (var item in breaksEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var breakSeconds) || breakSeconds < 0)
            {
                return null;
            }
 
            breaks.Add(breakSeconds);
        }
 
        var roundMaps = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Every round from 1 to roundCount must have a valid map; round keys beyond roundCount are
        // ignored and not copied.
        for (var round = 1; round <= roundCount; round++)
        {
            if (!value.TryGetProperty($"round{round}", out var map)
                || map.ValueKind != JsonValueKind.Object
                || !RoundMapValid(map, round))
            {
                return null;
            }
 
            roundMaps[$"round{round}"] = map;
        }
 
        // Revision and source are optional: missing or non-string values become empty strings,
        // unlike the numeric fields, which must be present.
        return new MTSFullModeData
        {
            SchemaVersion = schemaVersion,
            RoundCount = roundCount,
            RoundSeconds = roundSeconds,
            ScoredRounds = scoredRounds,
            PassThreshold = passThreshold,
            SettingsRevision = value.TryGetProperty("settingsRevision", out var rev) && rev.ValueKind == JsonValueKind.String ? rev.GetString() ?? string.Empty : string.Empty,
            SettingsGeneration = settingsGeneration,
            SettingsSource = value.TryGetProperty("settingsSource", out var src) && src.ValueKind == JsonValueKind.String ? src.GetString() ?? string.Empty : string.Empty,
            BreakDurations = breaks,
            TotalTimeUsed = totalTimeUsed,
            OverallPassed = overallEl.GetBoolean(),
            RoundMaps = roundMaps
        };
    }
 
    /// <summary>
    /// Keys are written in the same camelCase that FromJson reads. Each round element is expanded
    /// by JsonToObject into nested dictionaries, lists and primitives, and a null RoundMaps simply
    /// leaves the round keys out.
    /// </summary>
    public Dictionary<string, object?> ToFirestoreDictionary()
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = SchemaVersion,
            ["roundCount"] = RoundCount,
            ["roundSeconds"] = RoundSeconds,
            ["baselineRounds"] = BaselineRounds,
            ["scoredRounds"] = ScoredRounds,
            ["scoredFromRound"] = ScoredFromRound,
            ["passThreshold"] = PassThreshold,
            ["settingsRevision"] = SettingsRevision,
            ["settingsGeneration"] = SettingsGeneration,
            ["settingsSource"] = SettingsSource,
            ["breakDurations"] = BreakDurations.ToList(),
            ["totalTimeUsed"] = TotalTimeUsed,
            ["overallPassed"] = OverallPassed
        };
 
        if (RoundMaps is not null)
        {
            foreach (var (key, element) in RoundMaps)
            {
                result[key] = JsonToObject(element);
            }
        }
 
        return result;
    }
 
    /// <summary>
    /// Grades only the selected subtests, each against the same line threshold through
    /// MTSGrader.GradeWindow, then lets MTSGrader.RunPassed decide the round from those graded
    /// windows.
    /// </summary>
    public static bool RoundPassed(MTSSessionResult result, int line)
    {
        var windows = new List<(long attempted, string shown, bool passed)>();
        if (result.SelectedSubtests.Memorization)
        {
            windows.Add(MTSGrader.GradeWindow(WindowCountsFromResult("memorization", result), line));
        }
 
        if (result.SelectedSubtests.Calculation)
        {
            windows.Add(MTSGrader.GradeWindow(WindowCountsFromResult("calculation", result), line));
        }
 
        if (result.SelectedSubtests.Gauge)
        {
            windows.Add(MTSGrader.GradeWindow(WindowCountsFromResult("gauge", result), line));
        }
 
        if (result.SelectedSubtests.Radio)
        {
            windows.Add(MTSGrader.GradeWindow(WindowCountsFromResult("radio", result), line));
        }
 
        return MTSGrader.RunPassed(windows);
    }
 
    /// <summary>
    /// Rounds 1 to 4 each use one window, in this order; every other number, including 0 or
    /// negatives, means all four. RoundMapValid splits this string on commas to learn which fields
    /// a stored round must carry.
    /// </summary>
    public static string WindowsKeyForRound(int roundNumberOneBased)
    {
        return roundNumberOneBased switch
        {
            1 => "memorization",
            2 => "calculation",
            3 => "gauge",
            4 => "radio",
            _ => "memorization,calculation,gauge,radio"
        };
    }
 
    public static string UpNextLabel(int nextRoundOneBased)
    {
        return nextRoundOneBased switch
        {
            1 => "MEMORIZATION",
            2 => "CALCULATION",
            3 => "GAUGE",
            4 => "RADIO",
            _ => "ALL WINDOWS"
        };
    }
 
    /// <summary>
    /// True for round 4, which is radio alone, and for round 5 onward, which uses all windows;
    /// rounds 1 to 3 give false.
    /// </summary>
    public static bool NextRoundIncludesRadio(int nextRoundOneBased) =>
        nextRoundOneBased >= 5 || nextRoundOneBased == 4;
 
    /// <summary>
    /// The windows key follows the round number, while the count fields follow the subtests
    /// actually selected in result.
    /// </summary>
    private static Dictionary<string, object?> ToRoundMap(
        int roundNumber,
        bool isBaseline,
        MTSSessionResult result,
        bool roundPassed)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["kind"] = isBaseline ? "baseline" : "scored",
            ["windows"] = WindowsKeyForRound(roundNumber),
            ["timeUsed"] = result.TotalSimulatorTime,
            ["passed"] = roundPassed
        };
 
        AddWindowCounts(map, "memorization", result, result.SelectedSubtests.Memorization, result.MemorizationScore);
        AddWindowCounts(map, "calculation", result, result.SelectedSubtests.Calculation, result.CalculationScore);
        AddWindowCounts(map, "gauge", result, result.SelectedSubtests.Gauge, result.GaugeScore);
        AddWindowCounts(map, "radio", result, result.SelectedSubtests.Radio, result.RadioScore);
        return map;
    }
 
    private static void AddWindowCounts(
        Dictionary<string, object?> map,
        string window,
        MTSSessionResult result,
        bool enabled,
        int score)
    {
        // Disabled windows add no keys at all. Each enabled window adds six, such as gaugePrompts
        // through gaugeScore.
        if (!enabled)
        {
            return;
        }
 
        var counts = WindowCountsFromResult(window, result);
        map[$"{window}Prompts"] = counts.Prompts;
        map[$"{window}Right"] = counts.Right;
        map[$"{window}Wrong"] = counts.Wrong;
        map[$"{window}Missed"] = counts.Missed;
        map[$"{window}ExtraTaps"] = counts.ExtraTaps;
        map[$"{window}Score"] = score;
    }
 
    private static MTSWindowCounts WindowCountsFromResult(string window, MTSSessionResult result)
    {
        // Missing counts become 0, and an unknown window name gives all zeros rather than an
        // error.
        return window switch
        {
            "memorization" => new MTSWindowCounts(result.MemorizationPrompts ?? 0, result.MemorizationRight ?? 0, result.MemorizationWrong ?? 0, result.MemorizationMissed ?? 0, result.MemorizationExtraTaps ?? 0),
            "calculation" => new MTSWindowCounts(result.CalculationPrompts ?? 0, result.CalculationRight ?? 0, result.CalculationWrong ?? 0, result.CalculationMissed ?? 0, result.CalculationExtraTaps ?? 0),
            "gauge" => new MTSWindowCounts(result.GaugePrompts ?? 0, result.GaugeRight ?? 0, result.GaugeWrong ?? 0, result.GaugeMissed ?? 0, result.GaugeExtraTaps ?? 0),
            "radio" => new MTSWindowCounts(result.RadioPrompts ?? 0, result.RadioRight ?? 0, result.RadioWrong ?? 0, result.RadioMissed ?? 0, result.RadioExtraTaps ?? 0),
            _ => new MTSWindowCounts(0, 0, 0, 0, 0)
        };
    }
 
    /// <summary>
    /// Checks that kind matches the round's position (baseline up to MTSFullLadder.BaselineRounds,
    /// scored after) and that windows equals WindowsKeyForRound. Each listed window then needs six
    /// Int32 fields: counts must be zero or more, while Score may be negative. So round 5 onward
    /// needs 24 such fields, and round 2 needs only calculationPrompts through calculationScore.
    /// timeUsed may be an Int32 of any sign, and passed must be a boolean.
    /// </summary>
    private static bool RoundMapValid(JsonElement map, int round)
    {
        if (!map.TryGetProperty("kind", out var kind)
            || kind.ValueKind != JsonValueKind.String
            || kind.GetString() != (round <= MTSFullLadder.BaselineRounds ? "baseline" : "scored"))
        {
            return false;
        }
 
        var expectedWindows = WindowsKeyForRound(round);
        if (!map.TryGetProperty("windows", out var windows)
            || windows.ValueKind != JsonValueKind.String
            || windows.GetString() != expectedWindows)
        {
            return false;
        }
 
        foreach (var window in expectedWindows.Split(','))
        {
            foreach (var suffix in new[] { "Prompts", "Right", "Wrong", "Missed", "ExtraTaps", "Score" })
            {
                if (!map.TryGetProperty($"{window}{suffix}", out var value)
                    || value.ValueKind != JsonValueKind.Number
                    || !value.TryGetInt32(out _)
                    || (suffix != "Score" && value.GetInt32() < 0))
                {
                    return false;
                }
            }
        }
 
        return map.TryGetProperty("timeUsed", out var timeUsed)
            && timeUsed.ValueKind == JsonValueKind.Number
            && timeUsed.TryGetInt32(out _)
            && map.TryGetProperty("passed", out var passed)
            && passed.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }
 
    /// <summary>
    /// Fails and leaves result at 0 when the key is missing, is not a number, is written with a
    /// decimal point (so 5.0 is refused), does not fit in Int32, or falls outside the inclusive min
    /// to max range.
    /// </summary>
    private static bool WholeInt(JsonElement value, string key, int min, int max, out int result)
    {
        result = 0;
        if (!value.TryGetProperty(key, out var prop)
            || prop.ValueKind != JsonValueKind.Number
            || prop.GetRawText().IndexOf('.') >= 0
            || !prop.TryGetInt32(out var parsed)
            || parsed < min
            || parsed > max)
        {
            return false;
        }
 
        result = parsed;
        return true;
    }
 
    /// <summary>
    /// Recursively turns JSON into plain values. Integers that fit in a long become long, as 12
    /// does, while 1.5 or larger numbers become double. Null and undefined become an empty string.
    /// </summary>
    private static object? JsonToObject(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => JsonToObject(p.Value), StringComparer.Ordinal),
            JsonValueKind.Array => element.EnumerateArray().Select(JsonToObject).ToList(),
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => string.Empty
        };
    }
 
    /// <summary>
    /// Any source not listed here is recorded as bundled.
    /// </summary>
    private static string MapSettingsSource(MTSProfileSource source)
    {
        return source switch
        {
            MTSProfileSource.Cloud => "cloud",
            MTSProfileSource.Cache => "cache",
            MTSProfileSource.Test => "test",
            _ => "bundled"
        };
    }
}
