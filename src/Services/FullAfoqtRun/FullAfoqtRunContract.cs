/*
 * Describes a Full AFOQT run as fixed data. Each subject is mapped to a short wire code. The TR,
 * IC and BC subtests get fixed lock settings, and the code builds a JSON snapshot of a preset's
 * components. The snapshot is canonicalized through TbasCanonicalJson, and its SHA-256 hex is
 * compared with a stored hash for that preset. Changing a code, the component order, a lock value
 * or a version constant changes the canonical text, so VerifyLock fails until the matching hash
 * constant is updated. CanPlay combines these checks against a snapshot and hash supplied by the
 * caller.
 */
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

public sealed class FullAfoqtLockProfile
{
    public string ProfileId { get; init; } = string.Empty;
    public int QuestionCount { get; init; }
    public int TimeLimitSeconds { get; init; }
    /// <summary>
    /// A null value leaves the key out of Values entirely instead of writing false, so IC's
    /// lockValues carry only questionCount and timeLimitSeconds.
    /// </summary>
    public bool? ShowCorrectAnswer { get; init; }

    public JsonObject Values()
    {
        var values = new JsonObject
        {
            ["questionCount"] = QuestionCount,
            ["timeLimitSeconds"] = TimeLimitSeconds,
        };
        // The property pattern matches only a non-null value and binds it to showCorrect.
        if (ShowCorrectAnswer is { } showCorrect)
            values["showCorrectAnswer"] = showCorrect;
        return values;
    }
}

public static class FullAfoqtRunContract
{
    public const string Exam = "AFOQT";
    public const int PlanVersion = 1;

    public const int SnapshotVersion = 1;
    public const int SchemaVersion = 1;
    public const string Platform = "Windows";
    public const string OriginTests = "tests";
    public const string OriginUserProgress = "userProgress";
    public const string OriginLegacy = "legacy";
    public const string ResultCategory = "academicTests";
    public const string LegKind = "academic";
    public const bool CloudEnabled = true;

    public const string LockHashAll =
        "ad25048901a38cc028bcf6f89c4177ec34decf7837f8caac5aba530170f8d9ad";
    public const string LockHashAcad =
        "231b3e492ce73ce2d118dd27847df6bc296de1b254f1cd171f89a3c506b6aff6";
    public const string LockHashSpecial =
        "33d01e11665ec036dfb3616d784df3134625f24ea23e2af5f51745cdd976a122";

    public static readonly IReadOnlyList<string> ProductionLockHashes =
    [
        LockHashAll,
        LockHashAcad,
        LockHashSpecial,
    ];

    /// <summary>
    /// 40 questions in 420 seconds, which is seven minutes.
    /// </summary>
    public static readonly FullAfoqtLockProfile TableReadingLock = new()
    {
        ProfileId = "afoqt-tr-full@1",
        QuestionCount = 40,
        TimeLimitSeconds = 420,
        ShowCorrectAnswer = false,
    };

    public static readonly FullAfoqtLockProfile InstrumentComprehensionLock = new()
    {
        ProfileId = "afoqt-ic-full@1",
        QuestionCount = 25,
        TimeLimitSeconds = 300,
        ShowCorrectAnswer = null,
    };

    public static readonly FullAfoqtLockProfile BlockCountingLock = new()
    {
        ProfileId = "afoqt-bc-full@1",
        QuestionCount = 30,
        TimeLimitSeconds = 270,
        ShowCorrectAnswer = false,
    };

    /// <summary>
    /// For any subject not listed, code is set to the empty string and the method returns false, so
    /// callers can test membership without catching an exception.
    /// </summary>
    public static bool TryWireCode(TestSubject subject, out string code)
    {
        code = subject switch
        {
            TestSubject.VerbalAnalogies => "VAT",
            TestSubject.ArithmeticReasoning => "ART",
            TestSubject.WordKnowledge => "WKT",
            TestSubject.MathKnowledge => "MKT",
            TestSubject.ReadingComprehension => "RCT",
            TestSubject.PhysicalScience => "PST",
            TestSubject.TableReading => "TR",
            TestSubject.InstrumentComprehension => "IC",
            TestSubject.BlockCounting => "BC",
            TestSubject.AviationInformation => "AIT",
            _ => string.Empty,
        };
        return code.Length > 0;
    }

    /// <summary>
    /// BuildSnapshot and CodesForPreset use this throwing form, so a preset that yields an unmapped
    /// subject makes them throw instead of skipping that subject.
    /// </summary>
    public static string WireCode(TestSubject subject)
    {
        if (!TryWireCode(subject, out var code))
            throw new ArgumentOutOfRangeException(nameof(subject), subject, "not a Full AFOQT subtest");
        return code;
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "tr" is not treated as special.
    /// </summary>
    public static bool IsSpecialCode(string code) =>
        string.Equals(code, "TR", StringComparison.Ordinal) ||
        string.Equals(code, "IC", StringComparison.Ordinal) ||
        string.Equals(code, "BC", StringComparison.Ordinal);

    public static FullAfoqtLockProfile? LockProfileFor(string code) => code switch
    {
        "TR" => TableReadingLock,
        "IC" => InstrumentComprehensionLock,
        "BC" => BlockCountingLock,
        _ => null,
    };

    public static bool IsKnownPreset(string presetId) =>
        string.Equals(presetId, "all", StringComparison.Ordinal) ||
        string.Equals(presetId, "acad", StringComparison.Ordinal) ||
        string.Equals(presetId, "special", StringComparison.Ordinal);

    /// <summary>
    /// Any id other than "acad" or "special" falls through to the "all" hash, unknown ids included.
    /// VerifyLock and CanPlay therefore check IsKnownPreset before they rely on this result.
    /// </summary>
    public static string LockHashFor(string presetId)
    {
        if (string.Equals(presetId, "acad", StringComparison.Ordinal))
            return LockHashAcad;
        if (string.Equals(presetId, "special", StringComparison.Ordinal))
            return LockHashSpecial;
        return LockHashAll;
    }

    public static IReadOnlyList<string> CodesForPreset(string presetId) =>
        FullAfoqtRunPlan.ComponentsForPreset(presetId).Select(WireCode).ToArray();

    /// <summary>
    /// Components keep the order returned by ComponentsForPreset, and index counts from 0 in that
    /// order, so the second component gets index 1.
    /// </summary>
    public static JsonObject BuildSnapshot(string presetId)
    {
        if (!IsKnownPreset(presetId))
            throw new ArgumentOutOfRangeException(nameof(presetId), presetId, "unknown preset");
        var components = new JsonArray();
        var index = 0;
        foreach (var subject in FullAfoqtRunPlan.ComponentsForPreset(presetId))
        {
            var code = WireCode(subject);
            var component = new JsonObject
            {
                ["code"] = code,
                ["index"] = index,
                ["kind"] = LegKind,
                ["required"] = true,
            };
            // Only TR, IC and BC have a profile. A TR entry gets lockProfile "afoqt-tr-full@1" and
            // lockValues {questionCount: 40, timeLimitSeconds: 420, showCorrectAnswer: false}.
            if (LockProfileFor(code) is { } profile)
            {
                component["lockProfile"] = profile.ProfileId;
                component["lockValues"] = profile.Values();
            }
            components.Add(component);
            index++;
        }
        return new JsonObject
        {
            ["components"] = components,
            ["exam"] = Exam,
            ["planVersion"] = PlanVersion,
            ["preset"] = presetId,
            ["schemaVersion"] = SchemaVersion,
            ["snapshotVersion"] = SnapshotVersion,
        };
    }

    /// <summary>
    /// This canonical text is exactly what VerifyLock hashes and what CanPlay compares against.
    /// </summary>
    public static string Snapshot(string presetId) =>
        TbasCanonicalJson.Canonicalize(BuildSnapshot(presetId));

    /// <summary>
    /// The snapshot is rebuilt and rehashed on every call; nothing is cached.
    /// </summary>
    public static bool VerifyLock(string presetId) =>
        IsKnownPreset(presetId) &&
        string.Equals(
            TbasCanonicalJson.Sha256Hex(Snapshot(presetId)),
            LockHashFor(presetId),
            StringComparison.Ordinal);

    /// <summary>
    /// Both comparisons are ordinal over the full strings. A snapshot that differs from the
    /// canonical text only in whitespace or key order still fails.
    /// </summary>
    public static bool CanPlay(string presetId, string snapshot, string lockHash) =>
        IsKnownPreset(presetId) &&
        VerifyLock(presetId) &&
        string.Equals(lockHash, LockHashFor(presetId), StringComparison.Ordinal) &&
        string.Equals(snapshot, Snapshot(presetId), StringComparison.Ordinal);
}
