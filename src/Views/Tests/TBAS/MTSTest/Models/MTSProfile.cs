namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Where the profile a session runs on came from.</summary>
public enum MTSProfileSource
{
    Bundled,
    RemoteThisSession,
    RemoteSnapshot,
    // The saved rows and run snapshots name a remote profile "cloud" (fetched this session) or "cache".
    Cloud = RemoteThisSession,
    Cache = RemoteSnapshot,
    Test,
}

/// <summary>Serializer options shared by the profile cache file and the profile's own JSON.</summary>
public static class MTSProfileJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

/// <summary>Strict readers for remote JSON values: a missing key or a value of the wrong kind gives
/// null, never a default.</summary>
public static class MTSValue
{
    public static JsonElement? Get(JsonElement map, string name) =>
        map.ValueKind == JsonValueKind.Object && map.TryGetProperty(name, out var value) ? value : null;

    /// <summary>Whole numbers only: 3 and 3.0 read as 3, 3.5 reads as null.</summary>
    public static int? Int(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Number } number) return null;
        if (number.TryGetInt32(out var whole)) return whole;
        return number.TryGetDouble(out var real) && real == Math.Floor(real)
            && real >= int.MinValue && real <= int.MaxValue ? (int)real : null;
    }

    public static double? Double(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Number } number && number.TryGetDouble(out var real)
            && double.IsFinite(real) ? real : null;

    public static bool? Bool(JsonElement? value) => value?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}

/// <summary>
/// The knob set one MTS round runs on. Per-count knobs hold four entries, for one to four active
/// windows. The built-in values are the bundled timings; a remote revision replaces them whole.
/// </summary>
public sealed class MTSProfile
{
    /// <summary>The largest seconds value any knob may take.</summary>
    public const int MaxSeconds = 120;

    public required int PassThreshold { get; init; }
    public required MemorizationKnobs Memorization { get; init; }
    public required CalculationKnobs Calculation { get; init; }
    public required GaugeKnobs Gauge { get; init; }
    public required RadioKnobs Radio { get; init; }

    public sealed class MemorizationKnobs
    {
        public required double FirstSetDelaySec { get; init; }
        public required double LaterSetFirstQuestionSec { get; init; }
        public required double[] FirstQuestionDelaySec { get; init; }
        public required double[] LaterSetHideSec { get; init; }
        public required double[] AnswerSec { get; init; }
        public required MTSSecondsRange[] SetGapSec { get; init; }
        public required MTSSecondsRange[] QuestionGapSec { get; init; }
    }

    public sealed class CalculationKnobs
    {
        public required double[] AnswerSec { get; init; }
        public required MTSSecondsRange[] GapSec { get; init; }
    }

    public sealed class GaugeKnobs
    {
        public required double RedRepeatSec { get; init; }
        public required MTSSecondsRange[] StartDelaySec { get; init; }
        /// <summary>From this gauge score on, the start delay uses FastStartDelaySec.</summary>
        public required int FastStartDelayScore { get; init; }
        public required MTSSecondsRange[] FastStartDelaySec { get; init; }
        public required MTSSpeedRange[] SpeedDegPerSec { get; init; }
        /// <summary>A gauge score of this many points per active window switches to FastSpeedDegPerSec.</summary>
        public required int FastSpeedScorePerWindow { get; init; }
        public required MTSSpeedRange[] FastSpeedDegPerSec { get; init; }
    }

    public sealed class RadioKnobs
    {
        public required double AnswerSec { get; init; }
        public required double FirstWaitSec { get; init; }
        public required MTSSecondsRange FirstCallSec { get; init; }
        public required MTSSecondsRange FirstGapSec { get; init; }
        public required MTSSecondsRange CallsBeforeFirstUserCall { get; init; }
        public required MTSSecondsRange CallsBetweenUserCalls { get; init; }
        /// <summary>Gap between calls by active-window count, radio included.</summary>
        public required MTSSecondsRange[] GapSec { get; init; }
        /// <summary>The gap when memorization and calculation run beside the radio; checked first.</summary>
        public required MTSSecondsRange GapWithMemorizationAndCalculationSec { get; init; }
        /// <summary>The gap when the gauge runs beside the radio.</summary>
        public required MTSSecondsRange GapWithGaugeSec { get; init; }
        public required double SimilarChance { get; init; }
        /// <summary>Below this many calls before the user's call, the similar chance grows by SimilarChanceStep a call.</summary>
        public required int SimilarRampFrom { get; init; }
        public required double SimilarChanceStep { get; init; }
        public required double SimilarChanceMax { get; init; }
    }

    public static MTSProfile BuiltIn { get; } = new()
    {
        PassThreshold = MTSBuiltInSettings.PassThreshold,
        Memorization = new MemorizationKnobs
        {
            FirstSetDelaySec = 3,
            LaterSetFirstQuestionSec = 13,
            FirstQuestionDelaySec = [2.5, 4, 4.25, 5],
            LaterSetHideSec = [5, 7, 7, 7],
            AnswerSec = [4, 7, 7, 9],
            SetGapSec = [new(4, 5), new(6, 8), new(6, 8), new(8, 10)],
            QuestionGapSec = [new(2, 6), new(3, 10), new(3, 11), new(4, 13)],
        },
        Calculation = new CalculationKnobs
        {
            AnswerSec = [12, 17, 20, 25],
            GapSec = [new(3, 7), new(4, 10), new(5, 12), new(7, 15)],
        },
        Gauge = new GaugeKnobs
        {
            RedRepeatSec = 7,
            StartDelaySec = [new(2, 6), new(5, 10), new(10, 20), new(13, 20)],
            FastStartDelayScore = 30,
            FastStartDelaySec = [new(2, 5), new(4, 8), new(8, 16), new(10, 16)],
            SpeedDegPerSec = [new(43.2, 54), new(36, 54), new(21.6, 27), new(12.7, 18)],
            FastSpeedScorePerWindow = 6,
            FastSpeedDegPerSec = [new(60, 120), new(54, 83), new(36, 54), new(18, 28.4)],
        },
        Radio = new RadioKnobs
        {
            AnswerSec = 14,
            FirstWaitSec = 4,
            FirstCallSec = new(3, 5),
            FirstGapSec = new(0, 0),
            CallsBeforeFirstUserCall = new(1, 5),
            CallsBetweenUserCalls = new(2, 7),
            GapSec = [new(1, 2), new(3, 5), new(4, 9), new(4, 11)],
            GapWithMemorizationAndCalculationSec = new(3, 7),
            GapWithGaugeSec = new(1, 2),
            SimilarChance = 0.30,
            SimilarRampFrom = 3,
            SimilarChanceStep = 0.10,
            SimilarChanceMax = 0.70,
        },
    };

    /// <summary>True when every knob lies inside the bounds this client plays.</summary>
    [JsonIgnore]
    public bool PlatformValid => Check();

    public string ToJson() => JsonSerializer.Serialize(this, MTSProfileJson.Options);

    /// <summary>Reads the knobs from a profile document (other keys of the document are ignored); null
    /// when a knob is missing, of the wrong kind or out of bounds.</summary>
    public static MTSProfile? Validated(JsonElement map)
    {
        if (map.ValueKind != JsonValueKind.Object) return null;
        try
        {
            var profile = map.Deserialize<MTSProfile>(MTSProfileJson.Options);
            return profile is not null && profile.Check() ? profile : null;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    public MTSSecondsRange MemorizationSetGap(int activeCount) => At(Memorization.SetGapSec, activeCount);
    public MTSSecondsRange MemorizationQuestionGap(int activeCount) => At(Memorization.QuestionGapSec, activeCount);
    public double MemorizationAnswer(int activeCount) => At(Memorization.AnswerSec, activeCount);
    public double MemorizationFirstQuestionDelay(int activeCount) => At(Memorization.FirstQuestionDelaySec, activeCount);
    public double MemorizationLaterSetHide(int activeCount) => At(Memorization.LaterSetHideSec, activeCount);
    public MTSSecondsRange CalculationGap(int activeCount) => At(Calculation.GapSec, activeCount);
    public double CalculationAnswer(int activeCount) => At(Calculation.AnswerSec, activeCount);

    public MTSSecondsRange GaugeStartDelay(int activeCount, int gaugeScore) =>
        At(gaugeScore >= Gauge.FastStartDelayScore ? Gauge.FastStartDelaySec : Gauge.StartDelaySec, activeCount);

    public MTSSpeedRange GaugeSpeedDegPerSec(int activeCount, int gaugeScore) =>
        At(gaugeScore >= Gauge.FastSpeedScorePerWindow * activeCount ? Gauge.FastSpeedDegPerSec : Gauge.SpeedDegPerSec,
            activeCount);

    /// <summary>The radio's gap between calls. The combination rules are checked before the count:
    /// with all four windows on, memorization and calculation decide.</summary>
    public MTSSecondsRange RadioGap(bool memorization, bool calculation, bool gauge)
    {
        if (memorization && calculation) return Radio.GapWithMemorizationAndCalculationSec;
        if (gauge) return Radio.GapWithGaugeSec;
        return At(Radio.GapSec, 1 + (memorization ? 1 : 0) + (calculation ? 1 : 0));
    }

    /// <summary>The chance that a call to another pilot uses a callsign like the user's. With the
    /// bundled values: 0.30 while more than 3 calls remain, then 0.40, 0.50, 0.60, capped at 0.70.</summary>
    public double RadioSimilarChance(int countdown)
    {
        var boost = countdown <= Radio.SimilarRampFrom ? (Radio.SimilarRampFrom - countdown) * Radio.SimilarChanceStep : 0;
        return Math.Min(Radio.SimilarChance + boost, Radio.SimilarChanceMax);
    }

    /// <summary>Counts outside 1..4 use the nearest entry.</summary>
    private static T At<T>(T[] values, int activeCount) => values[Math.Clamp(activeCount, 1, values.Length) - 1];

    private bool Check()
    {
        static bool Seconds(double value, double min = 0) => double.IsFinite(value) && value >= min && value <= MaxSeconds;
        static bool Range(MTSSecondsRange? range, int min = 0) =>
            range is not null && range.Low >= min && range.High >= range.Low && range.High <= MaxSeconds;
        static bool Speed(MTSSpeedRange? range) =>
            range is not null && double.IsFinite(range.Low) && double.IsFinite(range.High)
            && range.Low > 0 && range.High >= range.Low && range.High <= 360;
        static bool Four<T>(T[]? values, Func<T, bool> valid) => values is { Length: 4 } && values.All(valid);
        static bool Chance(double value) => double.IsFinite(value) && value >= 0 && value <= 1;

        if (PassThreshold is < 1 or > 100) return false;
        if (Memorization is not { } m || Calculation is not { } c || Gauge is not { } g || Radio is not { } r) return false;
        return Seconds(m.FirstSetDelaySec) && Seconds(m.LaterSetFirstQuestionSec)
            && Four(m.FirstQuestionDelaySec, v => Seconds(v)) && Four(m.LaterSetHideSec, v => Seconds(v))
            && Four(m.AnswerSec, v => Seconds(v, 1)) && Four(m.SetGapSec, v => Range(v, 1))
            && Four(m.QuestionGapSec, v => Range(v, 1))
            && Four(c.AnswerSec, v => Seconds(v, 1)) && Four(c.GapSec, v => Range(v, 1))
            && Seconds(g.RedRepeatSec, 1) && Four(g.StartDelaySec, v => Range(v, 1)) && g.FastStartDelayScore >= 0
            && Four(g.FastStartDelaySec, v => Range(v, 1)) && Four(g.SpeedDegPerSec, Speed)
            && g.FastSpeedScorePerWindow >= 0 && Four(g.FastSpeedDegPerSec, Speed)
            && Seconds(r.AnswerSec, 1) && Seconds(r.FirstWaitSec) && Range(r.FirstCallSec) && Range(r.FirstGapSec)
            && Range(r.CallsBeforeFirstUserCall) && Range(r.CallsBetweenUserCalls)
            && Four(r.GapSec, v => Range(v)) && Range(r.GapWithMemorizationAndCalculationSec) && Range(r.GapWithGaugeSec)
            && Chance(r.SimilarChance) && r.SimilarRampFrom >= 0 && Chance(r.SimilarChanceStep) && Chance(r.SimilarChanceMax);
    }
}

/// <summary>The full-mode round plan: four baseline rounds, then ScoredRounds rounds with all four
/// windows, each RoundSeconds long.</summary>
public sealed class MTSFullLadder
{
    public const int BaselineRounds = 4;
    public const int MinRoundSeconds = 30;
    public const int MaxRoundSeconds = 360;
    public const int MaxScoredRounds = 4;

    public static MTSFullLadder BuiltIn { get; } = new() { RoundSeconds = 150, ScoredRounds = 1 };

    public int RoundSeconds { get; init; }
    public int ScoredRounds { get; init; }

    [JsonIgnore]
    public int RoundCount => BaselineRounds + ScoredRounds;

    [JsonIgnore]
    public bool IsValid =>
        RoundSeconds is >= MinRoundSeconds and <= MaxRoundSeconds && ScoredRounds is >= 1 and <= MaxScoredRounds;

    /// <summary>Reads {"roundSeconds", "scoredRounds"}; null when either is missing or out of bounds.</summary>
    public static MTSFullLadder? Validated(JsonElement map)
    {
        if (MTSValue.Int(MTSValue.Get(map, "roundSeconds")) is not { } roundSeconds
            || MTSValue.Int(MTSValue.Get(map, "scoredRounds")) is not { } scoredRounds) return null;
        var ladder = new MTSFullLadder { RoundSeconds = roundSeconds, ScoredRounds = scoredRounds };
        return ladder.IsValid ? ladder : null;
    }

    public static MTSFullLadder FromEffectiveProfile(MTSEffectiveProfile profile) => profile.FullLadder;
}
