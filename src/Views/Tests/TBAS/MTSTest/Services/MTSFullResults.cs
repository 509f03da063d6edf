/*
 * Turns the per-round JSON maps saved for Full mode into baseline tiles, scored rows, pass
 * verdicts, an exam summary and caption sentences. Each builder looks up a map under a "roundN"
 * key, checks the map's "windows" string for a window key, reads count properties named by that
 * key plus a suffix, and passes them to MTSGrader.GradeWindow. The grader's shown text and pass
 * flag become the cells. Rounds with no saved map are skipped rather than failed, and every public
 * call rebuilds its rows from the data.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>One scored round: its four window cells and whether every window passed.</summary>
public sealed record MTSFullScoredRow(
    int RoundNumber,
    IReadOnlyList<MTSFullWindowCell> Windows,
    bool RoundPassed);

/// <summary>Exam-round summary with per-window decrements (baseline percent minus exam percent).</summary>
public sealed record MTSFullExamSummary(
    int RoundsCompleted,
    int ExamRoundPercent,
    bool ExamRoundPassed,
    int DecrementMemorization,
    int DecrementCalculation,
    int DecrementGauge,
    int DecrementRadio);

/// <summary>
/// Scoring and labels for Full mode, built from persisted round maps.
///
/// A window's enabled state is read from <see cref="MTSFullModeData.RoundMaps"/> per round,
/// and a scored round counts all four windows.
/// </summary>
public static class MTSFullResults
{
    /// <summary>
    /// This order sets the order of cells in each scored row and of entries in the failure list.
    /// </summary>
    private static readonly string[] AllWindows = ["memorization", "calculation", "gauge", "radio"];

    /// <summary>
    /// The keys match AllWindows and the baseline mapping, so every label lookup in this class
    /// finds an entry.
    /// </summary>
    private static readonly Dictionary<string, string> WindowLabels = new(System.StringComparer.Ordinal)
    {
        ["memorization"] = "Memorization",
        ["calculation"] = "Calculation",
        ["gauge"] = "Gauge",
        ["radio"] = "Radio",
    };

    /// <summary>Baseline tiles for rounds 1 to 4, one per round with a saved map.</summary>
    public static IReadOnlyList<MTSFullBaselineTile> BuildBaselineTiles(MTSFullModeData data)
    {
        int line = data.PassThreshold;
        // The capacity is only an upper bound: rounds without a map add no tile, so a tile's list
        // index need not match its round number.
        var tiles = new List<MTSFullBaselineTile>(MTSFullLadder.BaselineRounds);

        for (int roundNumber = 1; roundNumber <= MTSFullLadder.BaselineRounds; roundNumber++)
        {
            if (!TryGetRoundMap(data, roundNumber, out var map))
                continue;

            // A baseline round grades just the one window tied to its number.
            string windowKey = WindowsKeyForBaselineRound(roundNumber);
            var cell = GradeWindowFromMap(map, windowKey, line);
            tiles.Add(new MTSFullBaselineTile(roundNumber, WindowLabels[windowKey], cell.Shown, cell.Passed));
        }

        return tiles;
    }

    /// <summary>Scored rounds, each row carrying all four window cells.</summary>
    public static IReadOnlyList<MTSFullScoredRow> BuildScoredRows(MTSFullModeData data)
    {
        int line = data.PassThreshold;
        var rows = new List<MTSFullScoredRow>();

        // Inclusive range; if ScoredFromRound exceeds RoundCount the loop never runs and no rows
        // are returned.
        for (int roundNumber = data.ScoredFromRound; roundNumber <= data.RoundCount; roundNumber++)
        {
            if (!TryGetRoundMap(data, roundNumber, out var map))
                continue;

            var cells = new List<MTSFullWindowCell>(4);
            foreach (string windowKey in AllWindows)
            {
                var cell = GradeWindowFromMap(map, windowKey, line);
                cells.Add(new MTSFullWindowCell(windowKey, WindowLabels[windowKey], cell.Shown, cell.Passed));
            }

            // An unscored window has Passed false, so a round with any disabled or incomplete
            // window fails.
            bool roundPassed = cells.All(w => w.Passed);
            rows.Add(new MTSFullScoredRow(roundNumber, cells, roundPassed));
        }

        return rows;
    }

    /// <summary>True when every scored round passed (and at least one was scored).</summary>
    public static bool OverallPassed(MTSFullModeData data)
    {
        var rows = BuildScoredRows(data);
        // All on an empty list returns true, so the Count check stops data with no scored maps
        // from counting as a pass.
        return rows.Count > 0 && rows.All(r => r.RoundPassed);
    }

    /// <summary>Summary of the last scored round, with per-window decrements from the baseline.</summary>
    public static MTSFullExamSummary Summarize(MTSFullModeData data)
    {
        var scored = BuildScoredRows(data);
        // Rows are built in ascending round order, so the last row is the highest-numbered scored
        // round that has a map.
        var exam = scored.LastOrDefault();
        var baseline = BuildBaselineTiles(data);

        int memorizationScore = exam is null ? 0 : PercentValue(exam, "memorization");
        int calculationScore = exam is null ? 0 : PercentValue(exam, "calculation");
        int gaugeScore = exam is null ? 0 : PercentValue(exam, "gauge");
        int radioScore = exam is null ? 0 : PercentValue(exam, "radio");

        // The exam percent is the weakest window. For example, scores of 90, 85, 70 and 95 give
        // 70. An unscored window parses as 0 and pulls the result to 0.
        int examPercent = exam is null
            ? 0
            : Math.Min(memorizationScore, Math.Min(calculationScore, Math.Min(gaugeScore, radioScore)));

        // This is the configured round count, not the number of rounds that had maps.
        int roundsCompleted = data.RoundCount;

        // Each decrement is the baseline percent minus the exam percent. For example, a baseline
        // of 88 and an exam score of 80 give 8. A better exam gives a negative value. A missing
        // baseline tile counts as 0.
        return new MTSFullExamSummary(
            roundsCompleted,
            examPercent,
            exam?.RoundPassed ?? false,
            BaselinePercent(baseline, 1) - memorizationScore,
            BaselinePercent(baseline, 2) - calculationScore,
            BaselinePercent(baseline, 3) - gaugeScore,
            BaselinePercent(baseline, 4) - radioScore);
    }

    /// <summary>Tile hero value: the lowest window percent, or an em dash if any window had no score.</summary>
    public static string ScoredTileValue(MTSFullScoredRow row)
    {
        // The em dash is the text GradeWindowFromMap gives a disabled or incomplete window.
        if (row.Windows.Count == 0 || row.Windows.Any(w => w.Shown == "—"))
            return "—";

        // Unparsable text maps to int.MaxValue so it never wins Min. If every cell is unparsable,
        // the result stays int.MaxValue and the dash is shown.
        int lowest = row.Windows.Select(w => int.TryParse(w.Shown.TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : int.MaxValue).Min();
        return lowest == int.MaxValue ? "—" : $"{lowest}%";
    }

    /// <summary>Summary sentence: how many windows went under the pass line, and in which rounds.</summary>
    public static string BuildSummarySentence(MTSFullModeData data)
    {
        var failures = CollectScoredFailures(data);

        if (failures.Count == 0)
            return "Every window reached the pass line in every scored round.";

        // With one failure, the sentence names the window and says whether it was unscored or
        // below the line.
        if (failures.Count == 1)
        {
            var solo = failures[0];
            if (solo.MissingScore)
                return $"Round {solo.RoundNumber}: No score was available for {WindowLabels[solo.WindowKey]}, so it did not pass.";
            return $"Round {solo.RoundNumber}: {WindowLabels[solo.WindowKey]} was under the pass line.";
        }

        // Several failures can share a round, so the rounds are deduplicated and sorted while the
        // count still counts windows. For example, two failures in round 5 and one in round 7 give
        // "Rounds 5 and 7: three windows were under the pass line."
        var rounds = failures.Select(f => f.RoundNumber).Distinct().OrderBy(n => n).ToList();
        string roundLabel = FormatFailedRounds(rounds);
        string count = FormatFailureCount(failures.Count);
        // A single unscored window switches the whole sentence to the "did not reach" wording.
        bool anyMissing = failures.Any(f => f.MissingScore);

        return anyMissing
            ? $"{roundLabel}: {count} windows did not reach the pass line."
            : $"{roundLabel}: {count} windows were under the pass line.";
    }

    public static string ScoredCaption(MTSFullModeData data) =>
        $"Rounds {data.ScoredFromRound} to {data.RoundCount}, all four windows. " +
        $"Every window must reach the pass line: {data.PassThreshold}%.";

    /// <summary>
    /// Switches to the singular wording when there is at most one baseline round.
    /// </summary>
    public static string BaselineProgressCaption(MTSFullModeData data) =>
        data.BaselineRounds > 1
            ? $"Rounds 1 to {data.BaselineRounds}, one window at a time"
            : "Round 1, one window at a time";

    /// <summary>
    /// Switches to the singular wording when the scored range holds one round or none.
    /// </summary>
    public static string ScoredProgressCaption(MTSFullModeData data) =>
        data.ScoredFromRound < data.RoundCount
            ? $"Rounds {data.ScoredFromRound} to {data.RoundCount}, all four windows"
            : $"Round {data.ScoredFromRound}, all four windows";

    /// <summary>
    /// Repeats the grading loop of BuildScoredRows, so the sentence agrees with the rows it
    /// describes.
    /// </summary>
    private static List<(int RoundNumber, string WindowKey, bool MissingScore)> CollectScoredFailures(MTSFullModeData data)
    {
        int line = data.PassThreshold;
        var failures = new List<(int, string, bool)>();

        for (int roundNumber = data.ScoredFromRound; roundNumber <= data.RoundCount; roundNumber++)
        {
            if (!TryGetRoundMap(data, roundNumber, out var map))
                continue;

            foreach (string windowKey in AllWindows)
            {
                var cell = GradeWindowFromMap(map, windowKey, line);
                if (cell.Passed)
                    continue;

                // A dash here means the window was disabled or lacked answer keys, not that it
                // scored low.
                bool missing = string.Equals(cell.Shown, "—", System.StringComparison.Ordinal);
                failures.Add((roundNumber, windowKey, missing));
            }
        }

        return failures;
    }

    /// <summary>
    /// A window disabled on the map and a window with incomplete counts both come back as a failing
    /// dash.
    /// </summary>
    private static (string Shown, bool Passed) GradeWindowFromMap(JsonElement map, string windowKey, int line)
    {
        if (!WindowEnabledOnMap(map, windowKey))
            return ("—", false);

        var counts = ReadCounts(map, windowKey);
        if (counts is null)
            return ("—", false);

        var graded = MTSGrader.GradeWindow(counts, line);
        return (graded.Item2, graded.Item3);
    }

    /// <summary>
    /// Enablement is a substring test on the map's "windows" string. For example,
    /// "memorization,gauge" enables those two windows.
    /// </summary>
    private static bool WindowEnabledOnMap(JsonElement map, string windowKey)
    {
        if (!map.TryGetProperty("windows", out var windows))
            return false;

        // JsonElement.GetString throws InvalidOperationException when the property is not a JSON
        // string or null.
        string selective = windows.GetString() ?? string.Empty;
        return selective.Contains(windowKey, System.StringComparison.Ordinal);
    }

    private static MTSWindowCounts? ReadCounts(JsonElement map, string windowKey)
    {
        // A key that is absent or holds a non-number reads as null. GetInt32 throws when the
        // number does not fit in an int.
        int? Read(string suffix) =>
            map.TryGetProperty(windowKey + suffix, out var el) && el.ValueKind == JsonValueKind.Number
                ? el.GetInt32()
                : (int?)null;

        int? prompts = Read("Prompts");
        int? right = Read("Right");
        int? wrong = Read("Wrong");
        int? missed = Read("Missed");
        int? extraTaps = Read("ExtraTaps");

        // An enabled window in a saved map should have the four answer keys; if any is missing,
        // treat it as not scored rather than assuming zeros. A missing prompt count reads as zero.
        if (right is null || wrong is null || missed is null || extraTaps is null)
            return null;

        return new MTSWindowCounts(prompts.GetValueOrDefault(), right.Value, wrong.Value, missed.Value, extraTaps.Value);
    }

    private static bool TryGetRoundMap(MTSFullModeData data, int roundNumber, out JsonElement map)
    {
        // An out parameter must be assigned before any return, including the early false return
        // below.
        map = default;
        if (data.RoundMaps is null)
            return false;

        // Maps are keyed as "round" plus the number, for example "round3".
        return data.RoundMaps.TryGetValue($"round{roundNumber}", out map);
    }

    /// <summary>
    /// Rounds 1 to 4 test windows in AllWindows order. Any other number falls back to memorization.
    /// </summary>
    private static string WindowsKeyForBaselineRound(int roundNumber) =>
        roundNumber switch
        {
            1 => "memorization",
            2 => "calculation",
            3 => "gauge",
            4 => "radio",
            _ => "memorization",
        };

    /// <summary>
    /// Joins all but the last with commas, so [3, 5, 8] gives "Rounds 3, 5 and 8". The empty case
    /// is not reached from BuildSummarySentence, which calls this only with at least two failures.
    /// </summary>
    private static string FormatFailedRounds(IReadOnlyList<int> rounds) =>
        rounds.Count switch
        {
            0 => string.Empty,
            1 => $"Round {rounds[0]}",
            2 => $"Rounds {rounds[0]} and {rounds[1]}",
            _ => $"Rounds {string.Join(", ", rounds.Take(rounds.Count - 1))} and {rounds[rounds.Count - 1]}",
        };

    /// <summary>
    /// Counts of 0 and 1 would fall through to digits, but the only caller passes two or more.
    /// </summary>
    private static string FormatFailureCount(int count) =>
        count switch
        {
            2 => "two",
            3 => "three",
            4 => "four",
            5 => "five",
            6 => "six",
            7 => "seven",
            8 => "eight",
            9 => "nine",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Anything unparsable, including the dash or null, becomes 0, so unscored windows count as 0
    /// percent in Summarize.
    /// </summary>
    private static int ParsePercent(string? shown) =>
        int.TryParse((shown ?? string.Empty).TrimEnd('%'), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : 0;

    /// <summary>
    /// The tile is found by round number rather than index, because rounds without maps leave gaps
    /// in the list.
    /// </summary>
    private static int BaselinePercent(IReadOnlyList<MTSFullBaselineTile> baseline, int round) =>
        ParsePercent(baseline.FirstOrDefault(t => t.RoundNumber == round)?.Shown);

    private static int PercentValue(MTSFullScoredRow row, string windowKey) =>
        ParsePercent(row.Windows.FirstOrDefault(w => w.WindowKey == windowKey)?.Shown);
}
