/*
 * Converts study-progress records (academic tests, MTS simulator runs, rear-cockpit tracking runs,
 * UAV sessions and lesson completion) into string-keyed dictionaries named for Firestore writes.
 * Each record class has a ToFirestoreDictionary method. It writes the always-present fields first,
 * adds optional fields only when they hold a value, and nests child objects by calling their own
 * ToFirestoreDictionary. Every top-level record embeds a SyncMetadata dictionary under
 * "syncMetadata", and every DateTime passes through ProgressSyncModelHelpers.ToUtcDateTime before
 * it is stored. Keys mostly mirror the property names in camelCase, so renaming a key changes the
 * stored shape that readers of these documents depend on.
 */
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Sync bookkeeping carried by each top-level record: creation and modification times, an optional
/// sync time, the writing device and platform, and a version number.
/// </summary>
public sealed class SyncMetadata
{
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    /// <summary>
    /// Null means the record has no sync time, and the dictionary then has no "syncedAt" key at all
    /// rather than a null entry.
    /// </summary>
    public DateTime? SyncedAt { get; set; }
    public string SourceDeviceId { get; set; } = string.Empty;
    public SyncPlatform SourcePlatform { get; set; }
    /// <summary>
    /// A new instance starts at 2, and the value is written unchanged under "version".
    /// </summary>
    public int Version { get; set; } = 2;

    /// <summary>
    /// The switch has only the discard arm, so every SyncPlatform value maps to the same stored
    /// string "windows".
    /// </summary>
    private static string WireValue(SyncPlatform platform) => platform switch
    {
        _ => "windows"
    };

    public Dictionary<string, object> ToFirestoreDictionary()
    {
        // Dictionary values are non-nullable object, so SourceDeviceId falls back to an empty
        // string if a caller assigned null over the initializer's default.
        var dict = new Dictionary<string, object>
        {
            ["createdAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CreatedAt),
            ["modifiedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(ModifiedAt),
            ["sourceDeviceId"] = SourceDeviceId ?? string.Empty,
            ["sourcePlatform"] = WireValue(SourcePlatform),
            ["version"] = Version
        };

        if (SyncedAt.HasValue)
        {
            dict["syncedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(SyncedAt.Value);
        }

        return dict;
    }
}

/// <summary>
/// One timed practice test: overall and per-difficulty question counts, one flag per subject area,
/// optional lists of answered-question hashes and its sync metadata.
/// </summary>
public sealed class UnifiedAcademicTest
{
    public string DocumentId { get; set; } = string.Empty;
    public Guid TestUUID { get; set; }
    public string TestType { get; set; } = string.Empty;
    public DateTime DateTaken { get; set; }
    public int QuestionsAnswered { get; set; }
    public int QuestionsCorrect { get; set; }
    public int QuestionsTotal { get; set; }
    public double TimeUsed { get; set; }
    public double AverageTimeToAnswerQuestions { get; set; }
    public int EasyQuestionsIncorrect { get; set; }
    public int ModerateQuestionsIncorrect { get; set; }
    public int HardQuestionsIncorrect { get; set; }
    public int VeryHardQuestionsIncorrect { get; set; }
    public int EasyQuestionsCorrect { get; set; }
    public int ModerateQuestionsCorrect { get; set; }
    public int HardQuestionsCorrect { get; set; }
    public int VeryHardQuestionsCorrect { get; set; }
    public int EasyQuestionsTotal { get; set; }
    public int ModerateQuestionsTotal { get; set; }
    public int HardQuestionsTotal { get; set; }
    public int VeryHardQuestionsTotal { get; set; }
    public bool IsMathTest { get; set; }
    public bool IsMathKnowledge { get; set; }
    public bool IsArethmeticReasoning { get; set; }
    public bool IsReadingTest { get; set; }
    public bool IsWordKnowledge { get; set; }
    public bool IsVerbalAnalogies { get; set; }
    public bool IsTableReading { get; set; }
    public bool IsReadingComprehensionTest { get; set; }
    public bool IsScienceTest { get; set; }
    public bool IsAviationTest { get; set; }
    public bool IsAviationInformation { get; set; }
    public bool IsInstrumentComprehension { get; set; }
    public bool IsBlockCounting { get; set; }
    public bool IsFullAFOQT { get; set; }
    /// <summary>
    /// Either hash list may be null; null and an empty list are treated alike when serialising.
    /// </summary>
    public List<string>? CorrectlyAnsweredQuestionHashes { get; set; }
    public List<string>? IncorrectlyAnsweredQuestionHashes { get; set; }
    public SyncMetadata SyncMetadata { get; set; } = new();

    /// <summary>
    /// Writes every count and every flag unconditionally, so false and zero are stored explicitly;
    /// only the two hash lists are conditional. TestUUID is stored as the Guid's default
    /// 36-character hyphenated string.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        // The nested "syncMetadata" dictionary is built fresh on each call, so later changes to
        // SyncMetadata are not reflected in an already returned dictionary.
        var dict = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString(),
            ["testType"] = TestType ?? string.Empty,
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["questionsAnswered"] = QuestionsAnswered,
            ["questionsCorrect"] = QuestionsCorrect,
            ["questionsTotal"] = QuestionsTotal,
            ["timeUsed"] = TimeUsed,
            ["averageTimeToAnswerQuestions"] = AverageTimeToAnswerQuestions,
            ["easyQuestionsIncorrect"] = EasyQuestionsIncorrect,
            ["moderateQuestionsIncorrect"] = ModerateQuestionsIncorrect,
            ["hardQuestionsIncorrect"] = HardQuestionsIncorrect,
            ["veryHardQuestionsIncorrect"] = VeryHardQuestionsIncorrect,
            ["easyQuestionsCorrect"] = EasyQuestionsCorrect,
            ["moderateQuestionsCorrect"] = ModerateQuestionsCorrect,
            ["hardQuestionsCorrect"] = HardQuestionsCorrect,
            ["veryHardQuestionsCorrect"] = VeryHardQuestionsCorrect,
            ["easyQuestionsTotal"] = EasyQuestionsTotal,
            ["moderateQuestionsTotal"] = ModerateQuestionsTotal,
            ["hardQuestionsTotal"] = HardQuestionsTotal,
            ["veryHardQuestionsTotal"] = VeryHardQuestionsTotal,
            ["isMathTest"] = IsMathTest,
            ["isMathKnowledge"] = IsMathKnowledge,
            ["isArethmeticReasoning"] = IsArethmeticReasoning,
            ["isReadingTest"] = IsReadingTest,
            ["isWordKnowledge"] = IsWordKnowledge,
            ["isVerbalAnalogies"] = IsVerbalAnalogies,
            ["isTableReading"] = IsTableReading,
            ["isReadingComprehensionTest"] = IsReadingComprehensionTest,
            ["isScienceTest"] = IsScienceTest,
            ["isAviationTest"] = IsAviationTest,
            ["isAviationInformation"] = IsAviationInformation,
            ["isInstrumentComprehension"] = IsInstrumentComprehension,
            ["isBlockCounting"] = IsBlockCounting,
            ["isFullAFOQT"] = IsFullAFOQT,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // The property pattern matches only a non-null list with at least one entry, so both null
        // and an empty list leave the key out. The list object itself is stored, so changing it
        // after this call also changes the returned dictionary.
        if (CorrectlyAnsweredQuestionHashes is { Count: > 0 })
        {
            dict["correctlyAnsweredQuestionHashes"] = CorrectlyAnsweredQuestionHashes;
        }

        // Same rule as the correct-answer list: stored by reference, and only when non-empty.
        if (IncorrectlyAnsweredQuestionHashes is { Count: > 0 })
        {
            dict["incorrectlyAnsweredQuestionHashes"] = IncorrectlyAnsweredQuestionHashes;
        }

        return dict;
    }
}

/// <summary>
/// Which of the four MTS subtests were chosen for a run; all four flags are always written,
/// including false ones.
/// </summary>
public sealed class UnifiedMTSSelectedSubtests
{
    public bool Memorization { get; set; }
    public bool Gauge { get; set; }
    public bool Calculation { get; set; }
    public bool Radio { get; set; }

    public Dictionary<string, object> ToFirestoreDictionary()
    {
        return new Dictionary<string, object>
        {
            ["memorization"] = Memorization,
            ["gauge"] = Gauge,
            ["calculation"] = Calculation,
            ["radio"] = Radio
        };
    }
}

/// <summary>
/// One MTS run: four subtest scores that are always stored, plus optional settings, per-subtest
/// prompt and response tallies, and an untyped full-mode payload.
/// </summary>
public sealed class UnifiedMTSData
{
    public string DocumentId { get; set; } = string.Empty;
    public Guid TestUUID { get; set; }
    public DateTime DateTaken { get; set; }
    public int MemorizationScore { get; set; }
    public int GaugeScore { get; set; }
    public int CalculationScore { get; set; }
    public int RadioScore { get; set; }
    public int? TotalSimulatorTime { get; set; }
    public UnifiedMTSSelectedSubtests? SelectedSubtests { get; set; }
    public int? ScoringVersion { get; set; }
    public int? PassThreshold { get; set; }
    public string? SettingsRevision { get; set; }
    public string? TrainingMode { get; set; }
    /// <summary>
    /// Stored by reference exactly as given; its contents are neither inspected nor converted, so
    /// nested dates or custom types reach the writer unchanged.
    /// </summary>
    public Dictionary<string, object>? FullModeData { get; set; }
    public int? MemorizationPrompts { get; set; }
    public int? MemorizationRight { get; set; }
    public int? MemorizationWrong { get; set; }
    public int? MemorizationMissed { get; set; }
    public int? MemorizationExtraTaps { get; set; }
    public int? CalculationPrompts { get; set; }
    public int? CalculationRight { get; set; }
    public int? CalculationWrong { get; set; }
    public int? CalculationMissed { get; set; }
    public int? CalculationExtraTaps { get; set; }
    public int? GaugePrompts { get; set; }
    public int? GaugeRight { get; set; }
    public int? GaugeWrong { get; set; }
    public int? GaugeMissed { get; set; }
    public int? GaugeExtraTaps { get; set; }
    public int? RadioPrompts { get; set; }
    public int? RadioRight { get; set; }
    public int? RadioWrong { get; set; }
    public int? RadioMissed { get; set; }
    public int? RadioExtraTaps { get; set; }
    public SyncMetadata SyncMetadata { get; set; } = new();

    /// <summary>
    /// Pairs each of the twenty nullable tallies with its stored key, in the fixed order
    /// memorization, calculation, gauge, radio. ToFirestoreDictionary walks this sequence, so a new
    /// tally needs both a property and an entry here before it is stored.
    /// </summary>
    public IEnumerable<(string Key, int? Value)> CountValues()
    {
        return new[]
        {
            ("memorizationPrompts", MemorizationPrompts),
            ("memorizationRight", MemorizationRight),
            ("memorizationWrong", MemorizationWrong),
            ("memorizationMissed", MemorizationMissed),
            ("memorizationExtraTaps", MemorizationExtraTaps),
            ("calculationPrompts", CalculationPrompts),
            ("calculationRight", CalculationRight),
            ("calculationWrong", CalculationWrong),
            ("calculationMissed", CalculationMissed),
            ("calculationExtraTaps", CalculationExtraTaps),
            ("gaugePrompts", GaugePrompts),
            ("gaugeRight", GaugeRight),
            ("gaugeWrong", GaugeWrong),
            ("gaugeMissed", GaugeMissed),
            ("gaugeExtraTaps", GaugeExtraTaps),
            ("radioPrompts", RadioPrompts),
            ("radioRight", RadioRight),
            ("radioWrong", RadioWrong),
            ("radioMissed", RadioMissed),
            ("radioExtraTaps", RadioExtraTaps)
        };
    }

    /// <summary>
    /// Starts with the identity, date, four scores and metadata, then adds each optional field only
    /// when it is set, so an absent value never appears as a null or a zero.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString(),
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["memorizationScore"] = MemorizationScore,
            ["gaugeScore"] = GaugeScore,
            ["calculationScore"] = CalculationScore,
            ["radioScore"] = RadioScore,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // When set, the same number is stored under both "totalSimulatorTime" and "timeUsed"; for
        // example 540 gives both keys the value 540, and null gives neither key.
        if (TotalSimulatorTime.HasValue)
        {
            dict["totalSimulatorTime"] = TotalSimulatorTime.Value;
            dict["timeUsed"] = TotalSimulatorTime.Value;
        }

        if (SelectedSubtests is not null)
        {
            dict["selectedSubtests"] = SelectedSubtests.ToFirestoreDictionary();
        }

        if (ScoringVersion.HasValue)
        {
            dict["scoringVersion"] = ScoringVersion.Value;
        }

        if (PassThreshold.HasValue)
        {
            dict["passThreshold"] = PassThreshold.Value;
        }

        // IsNullOrEmpty keeps a whitespace-only revision such as " ", unlike the TrainingMode
        // check below, which drops whitespace-only strings.
        if (!string.IsNullOrEmpty(SettingsRevision))
        {
            dict["settingsRevision"] = SettingsRevision;
        }

        // Only tallies with a value are written. For example, with MemorizationRight = 7 and every
        // other tally null, the loop adds just "memorizationRight": 7, so a stored 0 means a
        // counted zero rather than an unknown.
        foreach (var (key, value) in CountValues())
        {
            if (value.HasValue)
            {
                dict[key] = value.Value;
            }
        }

        if (!string.IsNullOrWhiteSpace(TrainingMode))
        {
            dict["trainingMode"] = TrainingMode;
        }

        // Stored by reference without conversion, the same as the academic hash lists.
        if (FullModeData is not null)
        {
            dict["fullModeData"] = FullModeData;
        }

        return dict;
    }
}

/// <summary>
/// One rear-cockpit tracking run: time on target as an integer percentage, time used, optional
/// target bias values and an optional typed three-section full-mode result.
/// </summary>
public sealed class UnifiedRearCockpitData
{
    public string DocumentId { get; set; } = string.Empty;
    public Guid TestUUID { get; set; }
    public DateTime DateTaken { get; set; }
    public int TimeOnTGTPercentageInteger { get; set; }
    public int TimeUsed { get; set; }
    public string? TrainingMode { get; set; }
    public int? TargetBiasRudder { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    public UnifiedRCFullModeData? FullModeData { get; set; }
    public SyncMetadata SyncMetadata { get; set; } = new();

    /// <summary>
    /// Follows the same always-then-optional pattern. Unlike the MTS record, FullModeData here is a
    /// typed object serialised through its own ToFirestoreDictionary.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["testUUID"] = TestUUID.ToString(),
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["timeOnTGTPercentageInteger"] = TimeOnTGTPercentageInteger,
            ["timeUsed"] = TimeUsed,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // Whitespace-only and empty mode names are dropped, so "trainingMode" is present only with
        // visible text.
        if (!string.IsNullOrWhiteSpace(TrainingMode))
        {
            dict["trainingMode"] = TrainingMode;
        }

        // Each bias value is checked on its own, so any subset of the three may be present.
        if (TargetBiasRudder.HasValue)
        {
            dict["targetBiasRudder"] = TargetBiasRudder.Value;
        }

        if (TargetBiasMain.HasValue)
        {
            dict["targetBiasMain"] = TargetBiasMain.Value;
        }

        if (TargetBiasDifference.HasValue)
        {
            dict["targetBiasDifference"] = TargetBiasDifference.Value;
        }

        if (FullModeData is not null)
        {
            dict["fullModeData"] = FullModeData.ToFirestoreDictionary();
        }

        return dict;
    }
}

/// <summary>
/// Result for one section of a full-mode rear-cockpit run. Time on target, time used and the pass
/// flag are always stored; bias values and the threshold only when set.
/// </summary>
public sealed class UnifiedRCFullModeSectionResult
{
    public int TimeOnTGTPercentageInteger { get; set; }
    public int TimeUsed { get; set; }
    public bool Passed { get; set; }
    public int? TargetBiasRudder { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    public int? PassThreshold { get; set; }

    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["timeOnTGTPercentageInteger"] = TimeOnTGTPercentageInteger,
            ["timeUsed"] = TimeUsed,
            ["passed"] = Passed
        };

        if (TargetBiasRudder.HasValue)
        {
            dict["targetBiasRudder"] = TargetBiasRudder.Value;
        }

        if (TargetBiasMain.HasValue)
        {
            dict["targetBiasMain"] = TargetBiasMain.Value;
        }

        if (TargetBiasDifference.HasValue)
        {
            dict["targetBiasDifference"] = TargetBiasDifference.Value;
        }

        if (PassThreshold.HasValue)
        {
            dict["passThreshold"] = PassThreshold.Value;
        }

        return dict;
    }
}

/// <summary>
/// Full-mode result for a rear-cockpit run: three sections, total time, break lengths and the
/// overall pass flag, plus optional layout numbers.
/// </summary>
public sealed class UnifiedRCFullModeData
{
    /// <summary>
    /// Each section starts as a new empty result, so a section that was never filled in still
    /// serialises with zeros and Passed false.
    /// </summary>
    public UnifiedRCFullModeSectionResult HttSection { get; set; } = new();
    public UnifiedRCFullModeSectionResult AttSection { get; set; } = new();
    public UnifiedRCFullModeSectionResult ComboSection { get; set; } = new();
    public int TotalTimeUsed { get; set; }
    /// <summary>
    /// Starts empty and is always written by reference, so a run with no breaks stores an empty
    /// array rather than omitting the key.
    /// </summary>
    public List<double> BreakDurations { get; set; } = new();
    public bool OverallPassed { get; set; }
    public int? SchemaVersion { get; set; }
    public int? SectionCount { get; set; }
    public int? SectionSeconds { get; set; }

    /// <summary>
    /// Builds the three section dictionaries on each call, and adds schema version, section count
    /// and section length only when they are set.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["httSection"] = HttSection.ToFirestoreDictionary(),
            ["attSection"] = AttSection.ToFirestoreDictionary(),
            ["comboSection"] = ComboSection.ToFirestoreDictionary(),
            ["totalTimeUsed"] = TotalTimeUsed,
            ["breakDurations"] = BreakDurations,
            ["overallPassed"] = OverallPassed
        };

        if (SchemaVersion.HasValue)
        {
            dict["schemaVersion"] = SchemaVersion.Value;
        }

        if (SectionCount.HasValue)
        {
            dict["sectionCount"] = SectionCount.Value;
        }

        if (SectionSeconds.HasValue)
        {
            dict["sectionSeconds"] = SectionSeconds.Value;
        }

        return dict;
    }
}

/// <summary>
/// One UAV session: its identity and date, an optional training mode and untyped full-mode payload,
/// and the ordered list of target attempts.
/// </summary>
public sealed class UnifiedUAVSession
{
    public string DocumentId { get; set; } = string.Empty;
    public Guid SessionUUID { get; set; }
    public DateTime DateTaken { get; set; }
    public string? TrainingMode { get; set; }
    public Dictionary<string, object>? FullModeData { get; set; }
    public List<UnifiedUAVTarget> Targets { get; set; } = new();
    public SyncMetadata SyncMetadata { get; set; } = new();

    /// <summary>
    /// Targets is projected eagerly with ToList into a new list of per-target dictionaries in the
    /// same order. An empty Targets gives an empty list, never a missing key.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["documentId"] = DocumentId ?? string.Empty,
            ["sessionUUID"] = SessionUUID.ToString(),
            ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
            ["targets"] = Targets.Select(target => target.ToFirestoreDictionary()).ToList(),
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        if (!string.IsNullOrWhiteSpace(TrainingMode))
        {
            dict["trainingMode"] = TrainingMode;
        }

        // Stored by reference without conversion.
        if (FullModeData is not null)
        {
            dict["fullModeData"] = FullModeData;
        }

        return dict;
    }
}

/// <summary>
/// One target attempt within a UAV session; its own test identifier and date are optional.
/// </summary>
public sealed class UnifiedUAVTarget
{
    public Guid? TestUUID { get; set; }
    public DateTime? DateTaken { get; set; }
    public bool CorrectTarget { get; set; }
    public double ReactionTime { get; set; }
    public int Offset { get; set; }
    public int AircraftDirection { get; set; }
    public int RequestedTarget { get; set; }

    /// <summary>
    /// Always writes the attempt fields, and writes testUUID and dateTaken only when they have
    /// values, so targets without them carry no such keys.
    /// </summary>
    public Dictionary<string, object> ToFirestoreDictionary()
    {
        var dict = new Dictionary<string, object>
        {
            ["correctTarget"] = CorrectTarget,
            ["reactionTime"] = ReactionTime,
            ["offset"] = Offset,
            ["aircraftDirection"] = AircraftDirection,
            ["requestedTarget"] = RequestedTarget
        };

        if (TestUUID.HasValue)
        {
            dict["testUUID"] = TestUUID.Value.ToString();
        }

        if (DateTaken.HasValue)
        {
            dict["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken.Value);
        }

        return dict;
    }
}

/// <summary>
/// Completion state of one lesson, with an optional completion time.
/// </summary>
public sealed class UnifiedLessonProgress
{
    public string Id { get; set; } = string.Empty;
    public string LessonTitle { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public bool Completed { get; set; }
    public DateTime? CompletedAt { get; set; }
    public SyncMetadata SyncMetadata { get; set; } = new();

    public Dictionary<string, object> ToFirestoreDictionary()
    {
        // Id is written under both "documentId" and "id" with the same null-to-empty fallback, so
        // the two keys always match.
        var dict = new Dictionary<string, object>
        {
            ["documentId"] = Id ?? string.Empty,
            ["id"] = Id ?? string.Empty,
            ["lessonTitle"] = LessonTitle ?? string.Empty,
            ["subject"] = Subject ?? string.Empty,
            ["completed"] = Completed,
            ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
        };

        // This check ignores Completed: the time is written whenever it is set, even if Completed
        // is false, and is left out when it is null.
        if (CompletedAt.HasValue)
        {
            dict["completedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CompletedAt.Value);
        }

        return dict;
    }
}
