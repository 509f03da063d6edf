using System.Text.Json;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>Single place a round or window gets graded. Every screen, the round results,
/// and history read from here, so the same round cannot come out different on two of them.</summary>
public static class MTSGrader
{
    public const int PassLine = 70;
    public const string Dash = "—";

    /// <summary>Whole percent of a round's attempted tasks (right plus wrong plus missed plus
    /// extra taps) answered right, and whether it clears the pass line. Percent only: nothing in
    /// this window measures speed, so none comes back. With nothing attempted it cannot
    /// pass — an empty window is never the lowest window, and an all-empty round is blocked from
    /// saving before it gets here.</summary>
    /// <example>5 right, 1 wrong: <c>GradeWindow(new(0,5,1,0,0))</c> is <c>(6, "83%", true)</c>,
    /// clearing the 70% line; 4 right, 2 wrong is 66%, which does not.</example>
    public static (long attempted, string shown, bool passed) GradeWindow(MTSWindowCounts c, int line = PassLine)
    {
        // The sum is taken in long so four int counts near int.MaxValue cannot wrap before the
        // division.
        long done = (long)c.Right + c.Wrong + c.Missed + c.ExtraTaps;
        if (done == 0) { return (done, Dash, false); }
        // Integer division truncates, so 139 right of 200 shows "69%", not 70%.
        long rightPct = 100L * c.Right / done;
        // The pass test compares right*100 with line*done exactly, which keeps it in step with the
        // truncated percent. For 139 of 200, 13900 < 14000, so it fails and agrees with the "69%"
        // shown.
        return (done, $"{rightPct}%", (long)c.Right * 100 >= line * done);
    }

    /// <summary>A round is passed only when every window it tested passed.</summary>
    public static bool RunPassed(IEnumerable<(long attempted, string shown, bool passed)> grades) =>
        grades.All(g => g.passed);

    /// <summary>A stored value as a finite number. Database drivers hand numbers back as long,
    /// double, or decimal rather than int, and values arrive as <c>object?</c> off the history
    /// record, so every count and setting is read through this one path.</summary>
    internal static double? Number(object? v) =>
        v switch
        {
            int i => i,
            long l => l,
            decimal m => (double)m,
            double d when double.IsFinite(d) => d,
            _ => null,
        };

    /// <summary>
    /// A stored value as a non-negative int truncated toward zero, or null when it is not a number
    /// or falls outside 0..int.MaxValue. For example, 3.9 reads as 3, while -2 and 3e9 read as
    /// null. A float or a numeric string is also null, because Number has no arm for them.
    /// </summary>
    public static int? Whole(object? v)
    {
        // Only IEEE numbers reach here (Number excludes everything else), so int MaxValue round-
        // trips through double exactly; bounding in double keeps the cast to int in range.
        double? n = Number(v);
        if (n is not double d) { return null; }
        double t = Math.Truncate(d);
        return t is >= 0 and <= int.MaxValue ? (int)t : null;
    }

    /// <summary>True when a saved scoringVersion marks a grading-2 result. Used by
    /// the merge to decide which side of a conflicting save to keep.</summary>
    internal static bool IsGradedValue(object? v) => Whole(v) is >= 2;

    /// <summary>The pass line a saved result was graded at, resolved once. Grading-1 saves stored
    /// none.</summary>
    public static int SavedLine(IReadOnlyDictionary<string, object?> record) =>
        Whole(record.GetValueOrDefault("passThreshold")) is > 0 and <= 100 and int v ? v : PassLine;

    // The exam-counting set: each field is kept only when it still has a readable value,
    // so every test subset (count 2 through all four) merges right, which one flat record cannot.
    // Counts, the threshold and scoringVersion go through Whole; settingsRevision doesn't.
    public static readonly string[] GradingKeys =
    {
        "scoringVersion", "passThreshold", "settingsRevision",
        "memorizationPrompts", "memorizationRight", "memorizationWrong", "memorizationMissed", "memorizationExtraTaps",
        "calculationPrompts", "calculationRight", "calculationWrong", "calculationMissed", "calculationExtraTaps",
        "gaugePrompts", "gaugeRight", "gaugeWrong", "gaugeMissed", "gaugeExtraTaps",
        "radioPrompts", "radioRight", "radioWrong", "radioMissed", "radioExtraTaps",
    };

    /// <summary>The windows a graded record ran: a window counts as selected when any of its count
    /// keys is present, readable or not, so a ran window with unreadable counts is still graded
    /// against the line rather than dropped.</summary>
    public static MTSSelectedSubtests DeriveSelectedSubtests(IReadOnlyDictionary<string, object?> record)
    {
        bool Ran(string window) => GradingKeys.Any(key => key.StartsWith(window, StringComparison.Ordinal) && record.ContainsKey(key));
        return new MTSSelectedSubtests
        {
            Memorization = Ran("memorization"),
            Calculation = Ran("calculation"),
            Gauge = Ran("gauge"),
            Radio = Ran("radio"),
        };
    }

    /// <summary>Per-window merge for one result. A grading-2 value is more recent than any
    /// grading-1 value for the same window, so when local is grading-2, or neither side is, local's
    /// set stays; when only remote is grading-2, remote's readable values win over local's. That keeps
    /// a mixed record's counts, score, and pass decision on the same side.</summary>
    public static IReadOnlyDictionary<string, object?> MergeRecord(
        IReadOnlyDictionary<string, object?> local, IReadOnlyDictionary<string, object?> remote)
    {
        var merged = new Dictionary<string, object?>(local);
        // The early return hands back a copy, so the caller can change the merged record without
        // touching local. When both sides are grading-2, local's set stays even where remote
        // differs.
        if (IsGradedValue(local.GetValueOrDefault("scoringVersion")) || !IsGradedValue(remote.GetValueOrDefault("scoringVersion"))) { return merged; }
        // remote is grading-2 and local isn't: normalize local's values, dropping unreadable ones,
        // then lay remote's readable values over them.
        foreach (string key in GradingKeys)
        {
            // Local is normalized before the overlay, so keys remote lacks still come out as int,
            // or as a string for settingsRevision, rather than as whatever type the driver
            // returned.
            if (!merged.TryGetValue(key, out object? v)) { continue; }
            object? audit = key == "settingsRevision" ? v as string : Whole(v);
            if (audit is null) { merged.Remove(key); } else { merged[key] = audit; }
        }
        foreach (string key in GradingKeys)
        {
            // A remote value that is unreadable leaves local's normalized value in place instead
            // of removing it.
            if (!remote.TryGetValue(key, out object? v)) { continue; }
            if (key == "settingsRevision")
            {
                // settingsRevision is copied only when it is a string; any other type on remote is
                // skipped.
                if (v is string s) { merged[key] = s; }
            }
            else if (Whole(v) is int n) { merged[key] = n; }
        }
        return merged;
    }

    /// <summary>One pass bar over a performance history, so History, the Performance page's sparkline, and
    /// the aggregates cannot disagree about a locally saved result. A grading-2 save is graded at its saved
    /// line when one is given and in range, else at PassLine; a grading-1 save at the test's own line.</summary>
    public static MTSResultReading ReadRecord(MTSSessionResult result)
    {
        MTSSelectedSubtests sel = result.SelectedSubtests;
        // A null ScoringVersion, or one below 2, takes the grading-1 path.
        if (result.ScoringVersion is not >= 2)
        {
            // Grading-1 save: no counts to read. Pass/fail comes off the score against the test's own
            // line: 35 for a 180-second run, else PassLine.
            int line = result.TotalSimulatorTime == 180 ? 35 : PassLine;
            // Shown as the saved number so History and the score screen agree.
            return new MTSResultReading(true, line, BuildLegacyWindows(result, line, sel));
        }
        // A missing threshold, 0, a negative or anything above 100 falls back to PassLine.
        int min = result.PassThreshold is > 0 and <= 100 and int saved ? saved : PassLine;
        var windows = new Dictionary<string, (string shown, bool passed)>(StringComparer.OrdinalIgnoreCase);
        TryAddWindow(windows, "memorization", sel.Memorization, UsableCounts(result, "memorization"), min);
        TryAddWindow(windows, "calculation", sel.Calculation, UsableCounts(result, "calculation"), min);
        TryAddWindow(windows, "gauge", sel.Gauge, UsableCounts(result, "gauge"), min);
        TryAddWindow(windows, "radio", sel.Radio, UsableCounts(result, "radio"), min);
        return new MTSResultReading(false, min, windows);
    }

    /// <summary>One ran window's grade, or a failing dash when the disk has no counts for it, so a
    /// ran window with null counts is not trusted rather than guessing a number.</summary>
    private static void TryAddWindow(Dictionary<string, (string shown, bool passed)> windows,
        string key, bool selected, MTSWindowCounts? counts, int passLine)
    {
        // An unselected window is left out of the dictionary entirely, so it neither passes nor
        // fails.
        if (!selected) { return; }
        if (counts is null) { windows[key] = (Dash, false); return; }
        var grade = GradeWindow(counts, passLine);
        windows[key] = (grade.shown, grade.passed);
    }

    private static Dictionary<string, (string shown, bool passed)> BuildLegacyWindows(
        MTSSessionResult result, int min, MTSSelectedSubtests sel)
    {
        var windows = new Dictionary<string, (string shown, bool passed)>(StringComparer.OrdinalIgnoreCase);
        // Invariant culture keeps the shown number the same on every locale.
        if (sel.Memorization) { windows["memorization"] = (result.MemorizationScore.ToString(System.Globalization.CultureInfo.InvariantCulture), result.MemorizationScore >= min); }
        if (sel.Calculation) { windows["calculation"] = (result.CalculationScore.ToString(System.Globalization.CultureInfo.InvariantCulture), result.CalculationScore >= min); }
        if (sel.Gauge) { windows["gauge"] = (result.GaugeScore.ToString(System.Globalization.CultureInfo.InvariantCulture), result.GaugeScore >= min); }
        if (sel.Radio) { windows["radio"] = (result.RadioScore.ToString(System.Globalization.CultureInfo.InvariantCulture), result.RadioScore >= min); }
        return windows;
    }

    /// <summary>A result's counts for one window, or null when any of right, wrong, missed or extra
    /// taps is absent. A null result is graded AGAINST the line, not excluded.</summary>
    private static MTSWindowCounts? UsableCounts(MTSSessionResult r, string window)
    {
        var (p, rt, w, m, x) = window switch
        {
            "memorization" => (r.MemorizationPrompts, r.MemorizationRight, r.MemorizationWrong, r.MemorizationMissed, r.MemorizationExtraTaps),
            "calculation" => (r.CalculationPrompts, r.CalculationRight, r.CalculationWrong, r.CalculationMissed, r.CalculationExtraTaps),
            "gauge" => (r.GaugePrompts, r.GaugeRight, r.GaugeWrong, r.GaugeMissed, r.GaugeExtraTaps),
            "radio" => (r.RadioPrompts, r.RadioRight, r.RadioWrong, r.RadioMissed, r.RadioExtraTaps),
            _ => ((int?)null, (int?)null, (int?)null, (int?)null, (int?)null),
        };
        // Prompts may be absent because grading never reads it; it becomes 0 below.
        if (rt is null || w is null || m is null || x is null) { return null; }
        return new MTSWindowCounts(p ?? 0, (int)rt, (int)w, (int)m, (int)x);
    }

    /// <summary>
    /// A mutable per-window tally while events replay. Snapshot freezes it into the MTSWindowCounts
    /// that GradeWindow takes.
    /// </summary>
    private sealed class ReplayWindowCounter
    {
        public int Prompts { get; set; }
        public int Right { get; set; }
        public int Wrong { get; set; }
        public int Missed { get; set; }
        public int ExtraTaps { get; set; }

        public MTSWindowCounts Snapshot() => new(Prompts, Right, Wrong, Missed, ExtraTaps);
    }

    /// <summary>The parsed outputs of one grading-2 round: per-window results keyed by window name,
    /// the run-level pass decision, the single score (null unless a practice run or a full round over
    /// all windows has an attempted window), and the advice card (Tile and TileColor, "green" or "red",
    /// set only in a full round).</summary>
    public sealed record RoundReplayOutput(
        IReadOnlyDictionary<string, MTSRoundWindowResult> Windows,
        bool Passed,
        int? ScorePct,
        string? Tile,
        string? TileColor);

    /// <summary>One replayed window in the store's record shape: its counts, the shown grade, and
    /// whether it cleared the line.</summary>
    public sealed record MTSRoundWindowResult(
        int Prompts,
        int Right,
        int Wrong,
        int Missed,
        int ExtraTaps,
        string Shown,
        bool Passed);

    /// <summary>Replay one round from its store-exported JSON, per the Shared Harness Runner file
    /// format: lengthSec, mode, windows (the enabled windows' short names), startRadio, and a
    /// time-ordered events array. Returns the per-window results in the store's record shape,
    /// the run-level pass decision (every ran window clears the line), and the round's score pct
    /// — the lowest attempted window's percent, set in a practice run or a full round over all
    /// windows. An event for a window the round did not enable is a malformed fixture and throws,
    /// by the harness's own rule.</summary>
    public static RoundReplayOutput GradeRoundFromJson(JsonElement round, int passLine = PassLine)
    {
        // GetProperty throws when lengthSec, mode, windows or events is missing. Only a JSON null
        // mode falls back to practice.
        int lengthSec = round.GetProperty("lengthSec").GetInt32();
        string mode = round.GetProperty("mode").GetString() ?? "practice";
        var enabled = round.GetProperty("windows").EnumerateArray()
            .Select(x => x.GetString()!)
            .Select(s => ShortToWindow.TryGetValue(s, out var full) ? full : s)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var windows = RunEvents(round, lengthSec, enabled);

        var ordered = new List<(string key, MTSWindowCounts counts, (long attempted, string shown, bool passed) grade)>();
        // Walking ReplayWindows instead of the JSON array fixes the order. That way Lowest's
        // earlier-window tie rule and the output do not depend on how the fixture lists windows.
        foreach (string key in ReplayWindows)
        {
            if (!windows.ContainsKey(key)) { continue; }
            var grade = GradeWindow(windows[key], passLine);
            ordered.Add((key, windows[key], grade));
        }

        // A window with nothing attempted grades as failed, so a ran but untouched window fails
        // the whole round.
        bool passed = ordered.All(g => g.grade.passed);
        // lowest-scoring attempted window; in a full round with any unattempted window the tile
        // shows a dash instead.
        var lowest = Lowest(ordered);
        // score: the lowest window's percent, in a practice run or a full round over all windows.
        int? scorePct = null;
        // JsonElement.GetString throws when fullRound holds anything but a string or null.
        if (string.Equals(mode, "practice", StringComparison.OrdinalIgnoreCase) ||
            (round.TryGetProperty("fullRound", out JsonElement fr) && fr.GetString() == "All Windows"))
        {
            // attempted is never zero here, because Lowest skips unattempted windows. The same
            // truncation as GradeWindow makes scorePct match the shown percent. With no attempted
            // window at all, the score stays null.
            scorePct = lowest is { } lw ? (int)(100L * lw.counts.Right / lw.grade.attempted) : null;
        }
        string? tile = null, tileColor = null;
        if (string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase))
        {
            // One unattempted window turns the tile into a dash even when other windows have
            // grades.
            bool anyNA = ordered.Any(g => g.grade.attempted == 0);
            tile = lowest is { } la && !anyNA ? la.grade.shown : "—";
            tileColor = passed ? "green" : "red";
        }
        return new RoundReplayOutput(
            ordered.ToDictionary(g => g.key, g => new MTSRoundWindowResult(
                g.counts.Prompts, g.counts.Right, g.counts.Wrong, g.counts.Missed, g.counts.ExtraTaps,
                g.grade.shown, g.grade.passed), StringComparer.OrdinalIgnoreCase),
            passed, scorePct, tile, tileColor);
    }

    private static (MTSWindowCounts counts, (long attempted, string shown, bool passed) grade, string key)? Lowest(
        List<(string key, MTSWindowCounts counts, (long attempted, string shown, bool passed) grade)> graded)
    {
        (MTSWindowCounts counts, (long attempted, string shown, bool passed) grade, string key)? low = null;
        foreach (var g in graded)
        {
            // Cross-multiplying compares right/attempted ratios without dividing. The product is
            // computed in long because attempted is long.
            if (g.grade.attempted == 0) { continue; }
            // lower right ratio wins; on a tie the earlier window stays.
            if (low is null || g.counts.Right * low.Value.grade.attempted < low.Value.counts.Right * g.grade.attempted)
            {
                low = (g.counts, g.grade, g.key);
            }
        }
        return low;
    }

    private enum GaugeReplayState { Still, Moving, Pinned }

    private static readonly Dictionary<string, string> ShortToWindow = new(StringComparer.OrdinalIgnoreCase)
    { ["mem"] = "memorization", ["calc"] = "calculation", ["gauge"] = "gauge", ["radio"] = "radio" };

    private static readonly string[] ReplayWindows = { "memorization", "calculation", "gauge", "radio" };

    // Replays one round's events into per-window counts, per the harness's event formats. Events at
    // or after the round's end are dropped.
    private static Dictionary<string, MTSWindowCounts> RunEvents(
        JsonElement round,
        int end,
        HashSet<string> windowsOn)
    {
        // All four counters exist up front so counts[key] never misses. Only the enabled ones are
        // returned at the end.
        var counts = ReplayWindows.ToDictionary(k => k, k => new ReplayWindowCounter(), StringComparer.OrdinalIgnoreCase);

        bool? memAnswer = null;
        int? calcAnswer = null;
        // Gauge: still until a start event sets the needle moving; a red while moving is a miss and
        // pins it; a tap while moving is right, a tap while still is an extra tap.
        var gauge = GaugeReplayState.Still;

        // This is the radio the user is on before any tap; without startRadio it is 1.
        int radio = round.TryGetProperty("startRadio", out var sr) ? sr.GetInt32() : 1;
        int? active = null;

        foreach (var ev in round.GetProperty("events").EnumerateArray())
        {
            // The time check runs before the window check, so a late event for a disabled window
            // is dropped rather than thrown. Events are not sorted, so array order is replay
            // order.
            if (ev.GetProperty("t").GetDouble() >= end) { continue; }
            string shortKey = ev.GetProperty("w").GetString()!;
            if (!ShortToWindow.TryGetValue(shortKey, out var key) || !windowsOn.Contains(key))
            {
                throw new InvalidOperationException($"Event for disabled window: {ev}");
            }
            string e = ev.GetProperty("e").GetString()!;
            var c = counts[key];
            switch (key)
            {
                case "memorization":
                    // Answers and timeouts with no pending ask fall through and count nothing.
                    if (e == "ask")
                    {
                        c.Prompts++;
                        memAnswer = ev.GetProperty("real").GetBoolean();
                    }
                    else if ((e == "yes" || e == "no") && memAnswer.HasValue)
                    {
                        // "yes" is right for a real prompt and "no" is right otherwise.
                        if ((e == "yes") == memAnswer.Value) { c.Right++; } else { c.Wrong++; }
                        memAnswer = null;
                    }
                    else if (e == "timeout" && memAnswer.HasValue)
                    {
                        c.Missed++; memAnswer = null;
                    }
                    // else: ignore
                    break;
                case "calculation":
                    if (e == "ask") { c.Prompts++; calcAnswer = ev.GetProperty("answer").GetInt32(); }
                    else if ((e == "type" || e == "over1200") && calcAnswer.HasValue)
                    {
                        bool right = e == "type"
                            ? ev.GetProperty("value").GetInt32() == (calcAnswer.Value) && calcAnswer.Value <= 1200
                            : calcAnswer.Value >= 1200;
                        if (right) { c.Right++; } else { c.Wrong++; }
                        calcAnswer = null;
                    }
                    else if (e == "timeout" && calcAnswer.HasValue)
                    {
                        c.Missed++; calcAnswer = null;
                    }
                    break;
                case "gauge":
                    // Each start counts a prompt, including one that arrives while the needle is
                    // already moving.
                    if (e == "start") { c.Prompts++; gauge = GaugeReplayState.Moving; }
                    else if (e == "red")
                    {
                        // A red while still counts nothing.
                        if (gauge == GaugeReplayState.Moving) { c.Missed++; gauge = GaugeReplayState.Pinned; }
                        else if (gauge == GaugeReplayState.Pinned && ev.TryGetProperty("repeat", out var rep) && rep.GetBoolean())
                        {
                            // On a pinned gauge, only a red flagged repeat counts, and it adds a
                            // prompt and a miss together.
                            c.Prompts++; c.Missed++;
                        }
                    }
                    else if (e == "tap")
                    {
                        // A tap on a pinned gauge scores nothing, but it still resets the needle
                        // to still below.
                        if (gauge == GaugeReplayState.Moving) { c.Right++; }
                        else if (gauge == GaugeReplayState.Still) { c.ExtraTaps++; }
                        gauge = GaugeReplayState.Still;
                    }
                    break;
                case "radio":
                    if (e == "call")
                    {
                        // Calls addressed to anyone but the user are ignored.
                        if (ev.GetProperty("to").GetString() == "user")
                        {
                            // A new call to the user while one is unanswered counts the earlier
                            // call as missed.
                            if (active.HasValue) { c.Missed++; }
                            c.Prompts++;
                            active = ev.GetProperty("radio").GetInt32();
                        }
                    }
                    else if (e == "tap")
                    {
                        int box = ev.GetProperty("radio").GetInt32();
                        if (active is { } act)
                        {
                            if (box == act) { c.Right++; }
                            else { c.Wrong++; }
                            active = null;
                            // The tapped box becomes the current radio whether the answer was
                            // right or wrong.
                            radio = box;
                        }
                        else if (box != radio)
                        {
                            c.ExtraTaps++;
                            radio = box;
                        }
                    }
                    else if (e == "timeout" && active.HasValue)
                    {
                        c.Missed++; active = null;
                    }
                    break;
            }
        }

        return counts.Where(kv => windowsOn.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value.Snapshot(), StringComparer.OrdinalIgnoreCase);
    }
}
