using AFOQTTBASPrep.Models;
using TestSubject = AFOQTTBASPrep.Models.TestSubject;
using AFOQTTBASPrep.Services.FullAfoqtRun;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services
{
    /// <summary>The import's decision for one legacy run; the caller turns it into a store import.</summary>
    public sealed class FullAfoqtLegacyPlan
    {
        public string RunId { get; init; } = string.Empty;
        public string PresetId { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
        public IReadOnlyList<FullAfoqtLegacyLeg> Legs { get; init; } = Array.Empty<FullAfoqtLegacyLeg>();
    }

    /// <summary>Pure decisions for the one-time legacy import. No I/O: the caller loads the rows and writes the result.</summary>
    public static class FullAfoqtLegacyImport
    {
        public const string LegacyInProgress = "in_progress";
        public const string LegacyCompleted = "completed";
        public const string LegacyDiscarded = "discarded";

        /// <summary>Maps a legacy preset id onto the locked set all / acad / special; null when unknown.</summary>
        public static string? MapPresetId(string? legacyPresetId)
        {
            // Matching is exact and case-sensitive, so "All" maps to null.
            switch (legacyPresetId)
            {
                case "all":
                case "all10":
                    return "all";
                case "academics":
                case "acad":
                    return "acad";
                case "special":
                    return "special";
                default:
                    return null;
            }
        }

        /// <summary>Discarded runs are dropped outright; a run needs at least one attempt to be worth keeping.</summary>
        public static bool ShouldImport(string? legacyStatus, IReadOnlyDictionary<int, Guid> attempts) => legacyStatus != LegacyDiscarded && attempts.Count > 0;

        /// <summary>
        /// Plans one legacy run. Metadata comes only from the legacy record; attempts are attributed to a component only by loading their rows
        /// and inspecting Subject. An imported subject that maps to no code, or to a different code than its slot, is cross-board
        /// and dropped from the legs. Null when nothing survives.
        /// </summary>
        public static FullAfoqtLegacyPlan? Plan(string? legacyRunId, string? legacyPresetId, string? legacyStatus, DateTime startedAt, IReadOnlyDictionary<int, Guid> attempts,
            Func<Guid, CompletedTestData?> rowLookup)
        {
            var presetId = MapPresetId(legacyPresetId);
            if (presetId == null || !ShouldImport(legacyStatus, attempts))
                return null;

            var subjects = FullAfoqtRunPlan.ComponentsForPreset(presetId);
            var legs = new List<FullAfoqtLegacyLeg>();
            // Slots are visited in ascending order, so legs come out sorted by index.
            foreach (var kv in attempts.OrderBy(k => k.Key))
            {
                // Slots outside the preset's component list are dropped.
                if (kv.Key < 0 || kv.Key >= subjects.Count)
                    continue;
                var attempt = kv.Value;
                if (attempt == Guid.Empty)
                    continue;
                var row = rowLookup(attempt);
                // A missing row, an unknown subject, or a subject that belongs to another slot
                // drops the leg.
                if (row == null || !FullAfoqtRunContract.TryWireCode(row.Subject, out var rowCode) || rowCode != FullAfoqtRunContract.WireCode(subjects[kv.Key]))
                    continue;
                // The looked-up row object itself is changed so its TestUUID equals the attempt id
                // it was filed under.
                row.TestUUID = attempt;
                legs.Add(new FullAfoqtLegacyLeg { Index = kv.Key, AttemptId = attempt.ToString("D").ToUpperInvariant(), Row = row });
            }
            if (legs.Count == 0)
                return null;

            // A guid-shaped legacy id is adopted (uppercased); anything else gets a fresh id.
            var runId = !string.IsNullOrWhiteSpace(legacyRunId) && TbasRunContract.IsUpperUuid(legacyRunId.ToUpperInvariant()) ? legacyRunId.ToUpperInvariant() : TbasRunContract.NewId();
            // A default start time becomes the current UTC time. Otherwise ToUniversalTime treats
            // an Unspecified value as local.
            return new FullAfoqtLegacyPlan { RunId = runId, PresetId = presetId, CreatedAt = startedAt == default ? DateTime.UtcNow : startedAt.ToUniversalTime(), Legs = legs };
        }
    }

    /// <summary>
    /// Start settings for a Full AFOQT instrument / block-counting leg.
    /// </summary>
    public sealed class FullAfoqtSpecialTestStartArgs
    {
        public int QuestionCount { get; init; }
        public int TimeLimitSeconds { get; init; }
        public bool ShowCorrectAnswer { get; init; }
    }
}
