/*
 * Builds the JSON objects for the run ledger's "start" and "component" ops from a
 * FullAfoqtRunRecord. It also turns a completed test row into the test-data payload that Component
 * carries as result data, and reads such payloads back into CompletedTestData. Writer and reader
 * share SubjectFlags. Writing sets a subject's exact flag plus its broad aggregate; reading
 * ignores the aggregates and requires exactly one exact flag to be true. Run and attempt
 * identifiers are upper-cased on every path, and dateTaken is read back only when it matches a
 * fixed millisecond Zulu format. The class is static and keeps no state.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

/// <summary>
/// Builds and interprets the full-run ledger wire contract v1: pure dictionaries byte-identical to iOS / web /
/// Android, plus the canonical AFOQTTest-row → famData adapter. Platform
/// differences enter only through the platform / app-version parameters.
/// </summary>
public static class FullAfoqtRunOps
{
    /// <summary>The canonical testType camelCase token per subject.</summary>
    public static string TestTypeName(TestSubject subject) => subject switch
    {
        TestSubject.MathKnowledge => "mathKnowledge",
        TestSubject.ArithmeticReasoning => "arithmeticReasoning",
        TestSubject.WordKnowledge => "wordKnowledge",
        TestSubject.VerbalAnalogies => "verbalAnalogies",
        TestSubject.ReadingComprehension => "readingComprehension",
        TestSubject.TableReading => "tableReading",
        TestSubject.PhysicalScience => "physicalScience",
        TestSubject.AviationInformation => "aviationInformation",
        TestSubject.InstrumentComprehension => "instrumentComprehension",
        TestSubject.BlockCounting => "blockCounting",
        _ => string.Empty,
    };

    // ── wire payloads — keys byte-identical to iOS / web (inherited v1
    //    lock; the envelope op verb similarly, no `channel` key) ──

    public static JsonObject Start(
        FullAfoqtRunRecord record,
        DateTime at,
        string appVersion,
        string opId,
        bool qaShortened = false,
        string platform = "Windows") =>
        new()
        {
            ["opId"] = opId,
            ["op"] = "start",
            ["sessionId"] = record.RunId,
            ["exam"] = "AFOQT",
            ["preset"] = record.PresetId,
            ["planVersion"] = FullAfoqtRunContract.PlanVersion,
            ["snapshot"] = record.Snapshot,
            ["lockHash"] = record.LockHash,
            ["mtsProfileSnapshot"] = null,
            ["qaShortened"] = qaShortened,
            ["componentsExpected"] = record.Legs.Count,
            ["platform"] = platform,
            ["appVersion"] = appVersion,
            ["clientAt"] = TbasRunContract.Iso(at),
        };

    /// <summary>
    /// Wraps a test-data payload, typically from PayloadForRow, under result.data with category
    /// "academicTests". The payload is deep-cloned because a JsonNode can have only one parent;
    /// inserting the caller's node directly would fail if it were already attached. Neither index
    /// nor code is checked against record.Legs here.
    /// </summary>
    public static JsonObject Component(
        FullAfoqtRunRecord record,
        int index,
        string code,
        string attemptId,
        JsonObject payload,
        DateTime at,
        string appVersion,
        string opId,
        bool qaShortened = false,
        string platform = "Windows") =>
        new()
        {
            ["opId"] = opId,
            ["op"] = "component",
            ["sessionId"] = record.RunId,
            ["lockHash"] = record.LockHash,
            ["index"] = index,
            ["code"] = code,
            ["kind"] = "academic",
            ["attemptId"] = attemptId.ToUpperInvariant(),
            ["platform"] = platform,
            ["appVersion"] = appVersion,
            ["clientAt"] = TbasRunContract.Iso(at),
            ["qaShortened"] = qaShortened,
            ["result"] = new JsonObject
            {
                ["category"] = "academicTests",
                ["data"] = payload.DeepClone(),
            },
        };

    /// <summary>The cloud-compatible full-AFOQT test-data payload: the direct <c>AFOQTTestResultsHistory</c> shape plus the
    /// subtest-only arrays. The ten subject flags (server
    /// <c>_subject_flags_valid</c> one-of rule) are set canonically;
    /// broad reporting aggregates in-scope ride along. Special codes carry the answered count as the total
    /// with every difficulty counter zeroed.</summary>
    public static JsonObject PayloadForRow(CompletedTestData row, string attemptId)
    {
        TestSubject subject = row.Subject;
        // Whether a subject is special depends on its wire code, not on the row's contents.
        bool special = FullAfoqtRunContract.IsSpecialCode(
            FullAfoqtRunContract.WireCode(subject));
        HashSet<string> flags = SubjectFlags(subject);
        // For special rows all eight difficulty counters are forced to zero, so the four derived
        // totals below are zero too, whatever the row held.
        int easyCorrect = special ? 0 : row.EasyQuestionsCorrect;
        int easyIncorrect = special ? 0 : row.EasyQuestionsIncorrect;
        int moderateCorrect = special ? 0 : row.ModerateQuestionsCorrect;
        int moderateIncorrect = special ? 0 : row.ModerateQuestionsIncorrect;
        int hardCorrect = special ? 0 : row.HardQuestionsCorrect;
        int hardIncorrect = special ? 0 : row.HardQuestionsIncorrect;
        int veryHardCorrect = special ? 0 : row.VeryHardQuestionsCorrect;
        int veryHardIncorrect = special ? 0 : row.VeryHardQuestionsIncorrect;

        // Each difficulty total is the sum of its own two counters after zeroing; for example, 5
        // easy correct and 2 easy incorrect give easyQuestionsTotal 7. For a special row with 12
        // answered out of 20, questionsTotal is 12. Every flag key is always written and is true
        // only for the subject's own set. isFullAFOQT is always false here.
        JsonObject payload = new()
        {
            ["testUUID"] = attemptId.ToUpperInvariant(),
            ["testType"] = TestTypeName(subject),
            ["dateTaken"] = TbasRunContract.Iso(row.DateTaken),
            ["questionsAnswered"] = row.QuestionsAnswered,
            ["questionsCorrect"] = row.QuestionsCorrect,
            ["questionsTotal"] = special ? row.QuestionsAnswered : row.TotalQuestions,
            ["timeUsed"] = row.TimeUsed,
            ["averageTimeToAnswerQuestions"] = row.AverageTimeToAnswerQuestions,
            ["easyQuestionsCorrect"] = easyCorrect,
            ["easyQuestionsIncorrect"] = easyIncorrect,
            ["moderateQuestionsCorrect"] = moderateCorrect,
            ["moderateQuestionsIncorrect"] = moderateIncorrect,
            ["hardQuestionsCorrect"] = hardCorrect,
            ["hardQuestionsIncorrect"] = hardIncorrect,
            ["veryHardQuestionsCorrect"] = veryHardCorrect,
            ["veryHardQuestionsIncorrect"] = veryHardIncorrect,
            ["easyQuestionsTotal"] = easyCorrect + easyIncorrect,
            ["moderateQuestionsTotal"] = moderateCorrect + moderateIncorrect,
            ["hardQuestionsTotal"] = hardCorrect + hardIncorrect,
            ["veryHardQuestionsTotal"] = veryHardCorrect + veryHardIncorrect,
            ["isVerbalAnalogies"] = flags.Contains("isVerbalAnalogies"),
            ["isArethmeticReasoning"] = flags.Contains("isArethmeticReasoning"),
            ["isWordKnowledge"] = flags.Contains("isWordKnowledge"),
            ["isMathKnowledge"] = flags.Contains("isMathKnowledge"),
            ["isReadingComprehensionTest"] = flags.Contains("isReadingComprehensionTest"),
            ["isScienceTest"] = flags.Contains("isScienceTest"),
            ["isTableReading"] = flags.Contains("isTableReading"),
            ["isInstrumentComprehension"] = flags.Contains("isInstrumentComprehension"),
            ["isBlockCounting"] = flags.Contains("isBlockCounting"),
            ["isAviationInformation"] = flags.Contains("isAviationInformation"),
            ["isReadingTest"] = flags.Contains("isReadingTest"),
            ["isMathTest"] = flags.Contains("isMathTest"),
            ["isAviationTest"] = flags.Contains("isAviationTest"),
            ["isFullAFOQT"] = false,
        };
        // Hash arrays are added only for non-special rows, and only when non-empty; otherwise the
        // keys are absent. On read, Strings turns an absent key into an empty list.
        if (!special)
        {
            if (row.CorrectlyAnsweredQuestionHashes is { Count: > 0 } correct)
                payload["correctlyAnsweredQuestionHashes"] = StringArray(correct);
            if (row.IncorrectlyAnsweredQuestionHashes is { Count: > 0 } incorrect)
                payload["incorrectlyAnsweredQuestionHashes"] = StringArray(incorrect);
        }
        return payload;
    }

    /// <summary>The subject's exact flag plus its broad aggregate, if any;
    /// every other subject carries none (inherited v1
    /// <c>_subject_flags_valid</c>).</summary>
    private static HashSet<string> SubjectFlags(TestSubject subject) => subject switch
    {
        TestSubject.VerbalAnalogies => new HashSet<string>
        { "isVerbalAnalogies", "isReadingTest" },
        TestSubject.ArithmeticReasoning => new HashSet<string>
        { "isArethmeticReasoning", "isMathTest" },
        TestSubject.WordKnowledge => new HashSet<string>
        { "isWordKnowledge", "isReadingTest" },
        TestSubject.MathKnowledge => new HashSet<string>
        { "isMathKnowledge", "isMathTest" },
        TestSubject.ReadingComprehension => new HashSet<string>
        { "isReadingComprehensionTest", "isReadingTest" },
        TestSubject.PhysicalScience => new HashSet<string> { "isScienceTest" },
        TestSubject.TableReading => new HashSet<string>
        { "isTableReading", "isReadingTest" },
        TestSubject.InstrumentComprehension => new HashSet<string>
        { "isInstrumentComprehension", "isAviationTest" },
        TestSubject.BlockCounting => new HashSet<string> { "isBlockCounting" },
        TestSubject.AviationInformation => new HashSet<string>
        { "isAviationInformation", "isAviationTest" },
        _ => new HashSet<string>(),
    };

    /// <summary>
    /// Wraps each string as a JsonValue and gathers them into a new JsonArray, keeping the order.
    /// </summary>
    private static JsonArray StringArray(IEnumerable<string> values) =>
        new([.. values.Select(v => JsonValue.Create(v))]);

    // ── read interpreter helpers ──

    public static bool TryPulledRunId(JsonObject doc, out string runId)
    {
        // runId starts empty, so every false return leaves it empty. A missing or empty fullRunId
        // yields false; any other value is upper-cased.
        runId = string.Empty;
        string? value = doc["fullRunId"]?.GetValue<string>();
        if (value is null || value.Length == 0) return false;
        runId = value.ToUpperInvariant();
        return true;
    }

    public static bool TryRowFromPayload(JsonObject payload, out CompletedTestData row)
    {
        // The catch turns exceptions from GetValue on a mismatched JSON type, such as a string
        // where an int is expected, into false. Because the final assignment in TryReadRow happens
        // only after its initializer finishes, row is then an empty CompletedTestData.
        row = new CompletedTestData();
        try
        {
            return TryReadRow(payload, out row);
        }
        catch (Exception)
        {
            return false;   // a foreign type mismatch → un-acked, decoded honestly
        }
    }

    private static bool TryReadRow(JsonObject payload, out CompletedTestData row)
    {
        row = new CompletedTestData();
        // Checks run in this order: subject flags, then testUUID in any format Guid.TryParse
        // accepts, then dateTaken. Any failure returns false with an empty row.
        if (!TrySubjectFromFlags(payload, out TestSubject subject)) return false;
        if (!Guid.TryParse(payload["testUUID"]?.GetValue<string>(), out Guid uuid))
            return false;
        if (!TryParseIso(payload["dateTaken"]?.GetValue<string>(), out DateTime takenAt))
            return false;
        // Missing numeric keys read as zero and missing hash arrays as empty lists. questionsTotal
        // and the four difficulty totals written by PayloadForRow are not read back. IsFullAFOQT
        // is always set to false.
        row = new CompletedTestData
        {
            TestUUID = uuid,
            Subject = subject,
            DateTaken = takenAt,
            QuestionsAnswered = Int(payload, "questionsAnswered"),
            QuestionsCorrect = Int(payload, "questionsCorrect"),
            TimeUsed = Number(payload, "timeUsed"),
            AverageTimeToAnswerQuestions = Number(payload, "averageTimeToAnswerQuestions"),
            EasyQuestionsCorrect = Int(payload, "easyQuestionsCorrect"),
            EasyQuestionsIncorrect = Int(payload, "easyQuestionsIncorrect"),
            ModerateQuestionsCorrect = Int(payload, "moderateQuestionsCorrect"),
            ModerateQuestionsIncorrect = Int(payload, "moderateQuestionsIncorrect"),
            HardQuestionsCorrect = Int(payload, "hardQuestionsCorrect"),
            HardQuestionsIncorrect = Int(payload, "hardQuestionsIncorrect"),
            VeryHardQuestionsCorrect = Int(payload, "veryHardQuestionsCorrect"),
            VeryHardQuestionsIncorrect = Int(payload, "veryHardQuestionsIncorrect"),
            IsFullAFOQT = false,
            CorrectlyAnsweredQuestionHashes = Strings(payload, "correctlyAnsweredQuestionHashes"),
            IncorrectlyAnsweredQuestionHashes = Strings(payload, "incorrectlyAnsweredQuestionHashes"),
        };
        return true;
    }

    /// <summary>Classify a row by its exact subject flag,
    /// ignoring the broad aggregates; exactly one recognised subject flag
    /// is required.</summary>
    private static bool TrySubjectFromFlags(JsonObject payload, out TestSubject subject)
    {
        // This default only matters when the method returns false.
        subject = TestSubject.MathKnowledge;
        List<TestSubject> matches = [];
        foreach (TestSubject candidate in Enum.GetValues<TestSubject>())
        {
            // Subjects without a wire code are skipped, so their flags can never match.
            if (!FullAfoqtRunContract.TryWireCode(candidate, out _)) continue;
            // A HashSet does not promise enumeration order, so the exact flag is found by
            // filtering out broad ones rather than taking the first element. PhysicalScience and
            // BlockCounting have only one flag each, and it counts as exact.
            string? exact = SubjectFlags(candidate).FirstOrDefault(f => !BroadFlag(f));
            // A flag matches only if it is present and true. A non-bool value throws, and
            // TryRowFromPayload catches it.
            if (exact is not null && (payload[exact]?.GetValue<bool>() ?? false))
                matches.Add(candidate);
        }
        // Zero matches or several both fail. A payload with isWordKnowledge and isTableReading
        // both true is rejected, and one carrying only isReadingTest matches nothing.
        if (matches.Count != 1) return false;
        subject = matches[0];
        return true;
    }

    /// <summary>
    /// These are the three aggregate names that SubjectFlags adds beside an exact flag.
    /// </summary>
    private static bool BroadFlag(string flag) =>
        flag is "isReadingTest" or "isMathTest" or "isAviationTest";

    /// <summary>
    /// A missing key or JSON null gives 0; a value of another type throws.
    /// </summary>
    private static int Int(JsonObject payload, string key) =>
        payload[key]?.GetValue<int>() ?? 0;

    /// <summary>
    /// Same rule as Int, for fractional values such as timeUsed.
    /// </summary>
    private static double Number(JsonObject payload, string key) =>
        payload[key]?.GetValue<double>() ?? 0;

    /// <summary>
    /// A missing or non-array value gives an empty list, and null elements become empty strings, so
    /// the element count is kept.
    /// </summary>
    private static List<string> Strings(JsonObject payload, string key) =>
        payload[key] is JsonArray array
            ? [.. array.Select(n => n?.GetValue<string>() ?? string.Empty)]
            : [];

    /// <summary>The canonical millisecond ISO-8601 Zulu form (same as the
    /// inherited ledger's client timestamps).</summary>
    private static bool TryParseIso(string? value, out DateTime date)
    {
        // Requires the literal Z and exactly three fractional digits, so a value without
        // milliseconds or with a numeric offset is rejected. The style flags make the parsed
        // DateTime's Kind Utc.
        date = default;
        if (string.IsNullOrEmpty(value)) return false;
        return DateTime.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out date);
    }
}
