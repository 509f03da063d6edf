/*
 * Defines the fixed TBAS run plan and checks it against a pinned hash. BuildSnapshot assembles the
 * plan as a fresh JSON tree, SnapshotJson canonicalizes it with TbasCanonicalJson, and
 * SnapshotMatchesLock compares its SHA-256 hex to LockHash, so editing any key or value in the
 * snapshot makes the check fail. Alongside, it maps leg kinds to wire codes, wire indexes, result
 * collection paths and display names. It also provides the ID and timestamp formats used on
 * records, with validators that accept the shapes the generators produce.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>
/// The pinned TBAS identity. Any change — a component, an index, a lock value —
/// changes the hash and no longer matches <see cref="LockHash"/>.
/// </summary>
public static class TbasRunContract
{
    /// <summary>
    /// Exam, Preset, the three version numbers and Kind are written into the snapshot, so changing
    /// any of them changes the snapshot hash.
    /// </summary>
    public const string Exam = "TBAS";
    public const string Preset = "tbas";
    public const int SnapshotVersion = 1;
    public const int SchemaVersion = 1;
    public const int PlanVersion = 1;
    public const int ComponentCount = 3;
    public const string Kind = "simulator";
    public const string Platform = "Windows";
    public const int MtsClientLevel = 2;
    public const string Endpoint =
        "https://functions.example/fullTestSessionSync";
    /// <summary>
    /// Lower-case hex, compared ordinally with Sha256Hex output, so its case must match.
    /// </summary>
    public const string LockHash = "261462cb2f998888ae28ec9ebbe09eb56c5c847727b9d2662bf08533ec3f7633";

    /// <summary>
    /// Every plan that production has ever honoured.
    /// </summary>
    public static readonly IReadOnlyList<string> ProductionLockHashes = new[] { LockHash };

    /// <summary>
    /// Fields a client must never write: the server assigns them.
    /// </summary>
    public static readonly IReadOnlyList<string> ServerOwnedKeys = new[]
    {
        "fullRunId", "fullRunIndex", "fullRunCount", "fullRunPlan",
        "fullRunConflict", "syncMetadata", "documentId",
    };

    /// <summary>
    /// Each call builds a new tree, so a caller may modify the result without affecting later
    /// snapshots. Key order here does not matter because Canonicalize sorts keys, but every name
    /// and value ends up in the hashed text.
    /// </summary>
    public static JsonObject BuildSnapshot()
    {
        // Each component's index and code agree with KindFromIndex and Code: UAV is 0, MTS is 1,
        // RC is 2.
        var components = new JsonArray(
            new JsonObject
            {
                ["code"] = "UAV",
                ["index"] = 0,
                ["kind"] = Kind,
                ["lockProfile"] = "afoqt-uav-full@1",
                ["lockValues"] = new JsonObject
                {
                    ["audioCallouts"] = true,
                    ["hardDifficulty"] = true,
                    ["passPercent"] = 80,
                    ["rapidFire"] = true,
                    ["showCorrectAnswer"] = false,
                    ["targets"] = 48,
                },
                ["required"] = true,
            },
            new JsonObject
            {
                ["code"] = "MTS",
                ["index"] = 1,
                ["kind"] = Kind,
                ["lockProfile"] = "afoqt-mts-full@1",
                ["lockValues"] = new JsonObject
                {
                    ["baselineRounds"] = 4,
                    ["fullModeSchemaVersion"] = 1,
                    ["mode"] = "full",
                    ["scoredFromRound"] = 5,
                    ["scoringVersion"] = 2,
                },
                ["required"] = true,
            },
            new JsonObject
            {
                ["code"] = "RC",
                ["index"] = 2,
                ["kind"] = Kind,
                ["lockProfile"] = "afoqt-rc-full@1",
                ["lockValues"] = new JsonObject
                {
                    ["attPassPercent"] = 50,
                    ["comboPassPercent"] = 30,
                    ["httPassPercent"] = 60,
                    ["mode"] = "full",
                    ["schemaVersion"] = 2,
                    ["sectionCount"] = 3,
                    ["sectionSeconds"] = 90,
                },
                ["required"] = true,
            });

        // Top-level plan: the component list plus the exam, preset and version fields.
        return new JsonObject
        {
            ["components"] = components,
            ["exam"] = Exam,
            ["planVersion"] = PlanVersion,
            ["preset"] = Preset,
            ["schemaVersion"] = SchemaVersion,
            ["snapshotVersion"] = SnapshotVersion,
        };
    }

    /// <summary>The plan snapshot exactly as a run records it.</summary>
    public static string SnapshotJson => TbasCanonicalJson.Canonicalize(BuildSnapshot());

    /// <summary>True if this build's plan snapshot is the locked one.</summary>
    public static bool SnapshotMatchesLock() =>
        string.Equals(
            TbasCanonicalJson.Sha256Hex(SnapshotJson), LockHash, StringComparison.Ordinal);

    /// <summary>Wire code for a leg kind.</summary>
    public static string Code(TbasRunLegKind kind) => kind switch
    {
        TbasRunLegKind.Uav => "UAV",
        TbasRunLegKind.Mts => "MTS",
        _ => "RC",
    };

    /// <summary>The leg a wire index names.</summary>
    public static TbasRunLegKind? KindFromIndex(int index) => index switch
    {
        0 => TbasRunLegKind.Uav,
        1 => TbasRunLegKind.Mts,
        2 => TbasRunLegKind.Rc,
        _ => null,
    };

    /// <summary>
    /// Result collection that owns the leg's data.
    /// </summary>
    public static string Category(TbasRunLegKind kind) => kind switch
    {
        TbasRunLegKind.Uav => "simulators/uav/sessions",
        TbasRunLegKind.Mts => "simulators/mts/sessions",
        _ => "simulators/rearCockpit/sessions",
    };

    /// <summary>Human name for a leg.</summary>
    public static string LegName(TbasRunLegKind kind) => kind switch
    {
        TbasRunLegKind.Uav => "UAV Simulator",
        TbasRunLegKind.Mts => "Multi-Tasking Simulator",
        _ => "Cockpit Simulator",
    };

    /// <summary>
    /// Anchored 8-4-4-4-12 pattern of upper-case hex digits only; a lower-case UUID or one wrapped
    /// in braces fails.
    /// </summary>
    private static readonly Regex UpperUuid = new(
        "^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$",
        RegexOptions.CultureInvariant);

    /// <summary>The on-device ID grammar: uppercase UUID.</summary>
    public static bool IsUpperUuid(string? value) =>
        value != null && UpperUuid.IsMatch(value);

    /// <summary>
    /// Guid format D is 36 hyphenated lower-case characters; upper-casing it makes each new ID pass
    /// IsUpperUuid.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>
    /// Case-insensitive, so an upper-case ID and its lower-case spelling match even though
    /// IsUpperUuid rejects the latter; two nulls also compare equal.
    /// </summary>
    public static bool SameId(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ISO-8601 UTC with fractional seconds and an explicit Z.
    /// </summary>
    public static string Iso(DateTime value)
    {
        // Unspecified times are treated as local before conversion to UTC.
        DateTime utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime(),
        };
        // The result is 24 characters: date, T, time, three millisecond digits and Z;
        // sub-millisecond ticks are dropped.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>True if the value has the form <see cref="Iso"/> produces.</summary>
    public static bool IsIso(string? value)
    {
        // The length check rejects other shapes before parsing; the exact format with a literal Z,
        // read as UTC, accepts only strings shaped like Iso output, and the parsed value itself is
        // discarded.
        return value is { Length: 24 }
            && DateTime.TryParseExact(
                value,
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                out _);
    }
}
