using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Services
{
#if false // repeat of the model classes in ProgressSyncModels.cs; only ProgressSyncModelHelpers below is built
    /// <summary>
    /// Sync details shared by every record; serialized as a nested map under "syncMetadata" in each
    /// record's dictionary.
    /// </summary>
    public sealed class SyncMetadata
    {
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public DateTime? SyncedAt { get; set; }
        public string SourceDeviceId { get; set; } = string.Empty;
        public SyncPlatform SourcePlatform { get; set; }
        /// <summary>
        /// New instances default to format version 2, matching what CreateWindowsSyncMetadata
        /// stamps.
        /// </summary>
        public int Version { get; set; } = 2;

        /// <summary>
        /// Every platform value, including unknown ones, currently maps to "windows", so the wire
        /// value never fails for an unlisted enum member.
        /// </summary>
        private static string WireValue(SyncPlatform platform) => platform switch
        {
            SyncPlatform.Windows => "windows",
            _ => "windows"
        };

        /// <summary>
        /// Timestamps are converted to UTC before storing; an Unspecified kind is treated as local
        /// time by ToUtcDateTime.
        /// </summary>
        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["createdAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CreatedAt),
                ["modifiedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(ModifiedAt),
                ["sourceDeviceId"] = SourceDeviceId ?? string.Empty,
                ["sourcePlatform"] = WireValue(SourcePlatform),
                ["version"] = Version
            };

            // "syncedAt" is omitted rather than written as null while the record has never been
            // synced.
            if (SyncedAt.HasValue)
            {
                dictionary["syncedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(SyncedAt.Value);
            }

            return dictionary;
        }
    }

    public sealed class UnifiedLessonProgress
    {
        public string Id { get; set; } = string.Empty;
        public string LessonTitle { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public bool Completed { get; set; }
        public DateTime? CompletedAt { get; set; }
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        /// <summary>
        /// Both "documentId" and "id" carry the same Id value; a null Id becomes an empty string in
        /// both.
        /// </summary>
        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["documentId"] = Id ?? string.Empty,
                ["id"] = Id ?? string.Empty,
                ["lessonTitle"] = LessonTitle ?? string.Empty,
                ["subject"] = Subject ?? string.Empty,
                ["completed"] = Completed,
                ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
            };

            if (CompletedAt.HasValue)
            {
                dictionary["completedAt"] = ProgressSyncModelHelpers.ToUtcDateTime(CompletedAt.Value);
            }

            return dictionary;
        }
    }

    public sealed class UnifiedAcademicTest
    {
        public string DocumentId { get; set; } = string.Empty;
        public Guid TestUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public string TestType { get; set; } = string.Empty;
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
        /// These two lists have no initializer and may be null; ToFirestoreDictionary handles that.
        /// </summary>
        public List<string> CorrectlyAnsweredQuestionHashes { get; set; }
        public List<string> IncorrectlyAnsweredQuestionHashes { get; set; }
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        /// <summary>
        /// Counts and flags are copied as they stand; nothing here checks that correct plus
        /// incorrect equals total.
        /// </summary>
        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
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

            // Null and empty hash lists are both omitted, so readers must treat a missing key as
            // an empty list.
            if (CorrectlyAnsweredQuestionHashes != null && CorrectlyAnsweredQuestionHashes.Count > 0)
            {
                dictionary["correctlyAnsweredQuestionHashes"] = CorrectlyAnsweredQuestionHashes;
            }

            // Same rule as the correct list: only a non-empty list is written.
            if (IncorrectlyAnsweredQuestionHashes != null && IncorrectlyAnsweredQuestionHashes.Count > 0)
            {
                dictionary["incorrectlyAnsweredQuestionHashes"] = IncorrectlyAnsweredQuestionHashes;
            }

            return dictionary;
        }
    }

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
        public UnifiedMTSSelectedSubtests SelectedSubtests { get; set; }
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            // The testUUID is written with Guid.ToString, which yields the lowercase hyphenated
            // form.
            var dictionary = new Dictionary<string, object>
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

            // The simulator time is written under both "totalSimulatorTime" and "timeUsed"; when
            // null, neither key appears.
            if (TotalSimulatorTime.HasValue)
            {
                dictionary["totalSimulatorTime"] = TotalSimulatorTime.Value;
                dictionary["timeUsed"] = TotalSimulatorTime.Value;
            }

            // Null subtests are omitted rather than written as a map of false values.
            if (SelectedSubtests != null)
            {
                dictionary["selectedSubtests"] = SelectedSubtests.ToFirestoreDictionary();
            }

            return dictionary;
        }
    }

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

    public sealed class UnifiedRearCockpitData
    {
        public string DocumentId { get; set; } = string.Empty;
        public Guid TestUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public int TimeOnTGTPercentageInteger { get; set; }
        public int TimeUsed { get; set; }
        public string TrainingMode { get; set; }
        public int? TargetBiasRudder { get; set; }
        public int? TargetBiasMain { get; set; }
        public int? TargetBiasDifference { get; set; }
        public UnifiedRCFullModeData FullModeData { get; set; }
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["documentId"] = DocumentId ?? string.Empty,
                ["testUUID"] = TestUUID.ToString(),
                ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
                ["timeOnTGTPercentageInteger"] = TimeOnTGTPercentageInteger,
                ["timeUsed"] = TimeUsed,
                ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
            };

            // A null, empty or whitespace-only training mode leaves out the key entirely.
            if (!string.IsNullOrWhiteSpace(TrainingMode))
            {
                dictionary["trainingMode"] = TrainingMode;
            }

            // Each bias value is written only when set, so a stored zero differs from an absent
            // value.
            if (TargetBiasRudder.HasValue)
            {
                dictionary["targetBiasRudder"] = TargetBiasRudder.Value;
            }

            if (TargetBiasMain.HasValue)
            {
                dictionary["targetBiasMain"] = TargetBiasMain.Value;
            }

            if (TargetBiasDifference.HasValue)
            {
                dictionary["targetBiasDifference"] = TargetBiasDifference.Value;
            }

            if (FullModeData != null)
            {
                dictionary["fullModeData"] = FullModeData.ToFirestoreDictionary();
            }

            return dictionary;
        }
    }

    public sealed class UnifiedRCFullModeData
    {
        public UnifiedRCFullModeSectionResult HttSection { get; set; } = new UnifiedRCFullModeSectionResult();
        public UnifiedRCFullModeSectionResult AttSection { get; set; } = new UnifiedRCFullModeSectionResult();
        public UnifiedRCFullModeSectionResult ComboSection { get; set; } = new UnifiedRCFullModeSectionResult();
        public int TotalTimeUsed { get; set; }
        /// <summary>
        /// The list is written by reference, not converted, so later changes to it before
        /// serialization show up in the output.
        /// </summary>
        public List<double> BreakDurations { get; set; } = new List<double>();
        public bool OverallPassed { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            return new Dictionary<string, object>
            {
                ["httSection"] = HttSection.ToFirestoreDictionary(),
                ["attSection"] = AttSection.ToFirestoreDictionary(),
                ["comboSection"] = ComboSection.ToFirestoreDictionary(),
                ["totalTimeUsed"] = TotalTimeUsed,
                ["breakDurations"] = BreakDurations,
                ["overallPassed"] = OverallPassed
            };
        }
    }

    public sealed class UnifiedRCFullModeSectionResult
    {
        public int TimeOnTGTPercentageInteger { get; set; }
        public int TimeUsed { get; set; }
        public bool Passed { get; set; }
        public int? TargetBiasRudder { get; set; }
        public int? TargetBiasMain { get; set; }
        public int? TargetBiasDifference { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["timeOnTGTPercentageInteger"] = TimeOnTGTPercentageInteger,
                ["timeUsed"] = TimeUsed,
                ["passed"] = Passed
            };

            if (TargetBiasRudder.HasValue)
            {
                dictionary["targetBiasRudder"] = TargetBiasRudder.Value;
            }

            if (TargetBiasMain.HasValue)
            {
                dictionary["targetBiasMain"] = TargetBiasMain.Value;
            }

            if (TargetBiasDifference.HasValue)
            {
                dictionary["targetBiasDifference"] = TargetBiasDifference.Value;
            }

            return dictionary;
        }
    }

    public sealed class UnifiedUAVSession
    {
        public string DocumentId { get; set; } = string.Empty;
        public Guid SessionUUID { get; set; }
        public DateTime DateTaken { get; set; }
        public List<UnifiedUAVTarget> Targets { get; set; } = new List<UnifiedUAVTarget>();
        public SyncMetadata SyncMetadata { get; set; } = new SyncMetadata();

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            return new Dictionary<string, object>
            {
                ["documentId"] = DocumentId ?? string.Empty,
                ["sessionUUID"] = SessionUUID.ToString(),
                ["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken),
                ["targets"] = Targets.Select(target => target.ToFirestoreDictionary()).ToList(),
                ["syncMetadata"] = SyncMetadata.ToFirestoreDictionary()
            };
        }
    }

    public sealed class UnifiedUAVTarget
    {
        public Guid? TestUUID { get; set; }
        public DateTime? DateTaken { get; set; }
        public bool CorrectTarget { get; set; }
        public double ReactionTime { get; set; }
        public int Offset { get; set; }
        public int AircraftDirection { get; set; }
        public int RequestedTarget { get; set; }

        public Dictionary<string, object> ToFirestoreDictionary()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["correctTarget"] = CorrectTarget,
                ["reactionTime"] = ReactionTime,
                ["offset"] = Offset,
                ["aircraftDirection"] = AircraftDirection,
                ["requestedTarget"] = RequestedTarget
            };

            // Target-level UUID and date are optional and left out when unset.
            if (TestUUID.HasValue)
            {
                dictionary["testUUID"] = TestUUID.Value.ToString();
            }

            if (DateTaken.HasValue)
            {
                dictionary["dateTaken"] = ProgressSyncModelHelpers.ToUtcDateTime(DateTaken.Value);
            }

            return dictionary;
        }
    }

#endif
    public static class ProgressSyncModelHelpers
    {
        /// <summary>
        /// Builds a lowercase id from a title: letters and digits stay, space, hyphen and
        /// underscore become one underscore, other characters are dropped. Example: "  Fractions -
        /// Part 2! " becomes "fractions_part_2". Null, blank or all-dropped input gives "lesson".
        /// </summary>
        public static string NormalizedLessonId(string lessonTitle)
        {
            var normalized = (lessonTitle ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "lesson";
            }

            var chars = new List<char>(normalized.Length);
            foreach (var ch in normalized)
            {
                // char.IsLetterOrDigit accepts non-ASCII letters and digits too, so accented
                // titles keep those characters.
                if (char.IsLetterOrDigit(ch))
                {
                    chars.Add(ch);
                    continue;
                }

                if (ch == ' ' || ch == '-' || ch == '_')
                {
                    chars.Add('_');
                }
            }

            var rebuilt = new string(chars.ToArray());
            // Repeated replacement is needed because a single pass turns "____" into "__", not
            // "_".
            while (rebuilt.Contains("__", StringComparison.Ordinal))
            {
                rebuilt = rebuilt.Replace("__", "_", StringComparison.Ordinal);
            }

            // Trimming after collapsing removes separators left at either end, e.g. "-math-"
            // becomes "math".
            rebuilt = rebuilt.Trim('_');
            return string.IsNullOrWhiteSpace(rebuilt) ? "lesson" : rebuilt;
        }

        /// <summary>
        /// Firestore document ids cannot contain '/', so it is replaced with '-'; null or
        /// whitespace input gives an empty string.
        /// </summary>
        public static string SanitizedFirestoreId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Replace('/', '-');
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces; unknown or null track ids fall back to
        /// "overview".
        /// </summary>
        public static string ToCloudSyllabusSubject(string trackId)
        {
            return (trackId ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "overview" => "overview",
                "math" => "math",
                "reading" => "reading",
                "science" => "science",
                "aviation" => "aviation",
                "puzzle" => "puzzleSolving",
                "puzzlesolving" => "puzzleSolving",
                "sdi" => "selfDescriptionInventory",
                "selfdescriptioninventory" => "selfDescriptionInventory",
                "tbas" => "tbas",
                _ => "overview"
            };
        }

        /// <summary>
        /// This key differs from AcademicTestTypeName for math knowledge ("mathKnowledgeSkills" vs
        /// "mathKnowledge") and has no TBAS case, so TBAS maps to "fullAFOQT" here.
        /// </summary>
        public static string AcademicSubjectKey(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledge => "mathKnowledgeSkills",
            TestSubject.ArithmeticReasoning => "arithmeticReasoning",
            TestSubject.WordKnowledge => "wordKnowledge",
            TestSubject.VerbalAnalogies => "verbalAnalogies",
            TestSubject.ReadingComprehension => "readingComprehension",
            TestSubject.TableReading => "tableReading",
            TestSubject.PhysicalScience => "physicalScience",
            TestSubject.AviationInformation => "aviationInformation",
            TestSubject.InstrumentComprehension => "instrumentComprehension",
            TestSubject.BlockCounting => "blockCounting",
            _ => "fullAFOQT"
        };

        public static string AcademicTestTypeName(TestSubject subject) => subject switch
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
            TestSubject.TBAS => "tbas",
            _ => "fullAFOQT"
        };

        /// <summary>
        /// Only sets flags to true and never clears them, so call this on a fresh test. Physical
        /// science and block counting set a single flag; any other subject, such as TBAS, sets
        /// none.
        /// </summary>
        public static void ApplyAcademicSubjectFlags(UnifiedAcademicTest test, TestSubject subject)
        {
            switch (subject)
            {
                case TestSubject.MathKnowledge:
                    test.IsMathTest = true;
                    test.IsMathKnowledge = true;
                    break;
                case TestSubject.ArithmeticReasoning:
                    test.IsMathTest = true;
                    test.IsArethmeticReasoning = true;
                    break;
                case TestSubject.WordKnowledge:
                    test.IsReadingTest = true;
                    test.IsWordKnowledge = true;
                    break;
                case TestSubject.VerbalAnalogies:
                    test.IsReadingTest = true;
                    test.IsVerbalAnalogies = true;
                    break;
                case TestSubject.ReadingComprehension:
                    test.IsReadingTest = true;
                    test.IsReadingComprehensionTest = true;
                    break;
                case TestSubject.TableReading:
                    test.IsReadingTest = true;
                    test.IsTableReading = true;
                    break;
                case TestSubject.PhysicalScience:
                    test.IsScienceTest = true;
                    break;
                case TestSubject.AviationInformation:
                    test.IsAviationTest = true;
                    test.IsAviationInformation = true;
                    break;
                case TestSubject.InstrumentComprehension:
                    test.IsAviationTest = true;
                    test.IsInstrumentComprehension = true;
                    break;
                case TestSubject.BlockCounting:
                    test.IsBlockCounting = true;
                    break;
            }
        }

        /// <summary>
        /// Unknown modes fall back to "att".
        /// </summary>
        public static string RcTrainingModeWireValue(RCTrainingMode mode) => mode switch
        {
            RCTrainingMode.ATT => "att",
            RCTrainingMode.HTT => "htt",
            RCTrainingMode.Combo => "combo",
            RCTrainingMode.Full => "full",
            _ => "att"
        };

        /// <summary>
        /// A null input gives null, which ToFirestoreDictionary then omits. The break list is
        /// copied so later changes to the source do not affect the record.
        /// </summary>
        public static UnifiedRCFullModeData ToUnifiedFullModeData(RCSFullModeData fullModeData)
        {
            if (fullModeData == null)
            {
                return null;
            }

            return new UnifiedRCFullModeData
            {
                HttSection = ToUnifiedSection(fullModeData.HttSection),
                AttSection = ToUnifiedSection(fullModeData.AttSection),
                ComboSection = ToUnifiedSection(fullModeData.ComboSection),
                TotalTimeUsed = fullModeData.TotalTimeUsed,
                BreakDurations = fullModeData.BreakDurations.ToList(),
                OverallPassed = fullModeData.OverallPassed
            };
        }

        /// <summary>
        /// Expects a non-null section; a null one throws.
        /// </summary>
        private static UnifiedRCFullModeSectionResult ToUnifiedSection(RCSFullModeSectionResult section)
        {
            return new UnifiedRCFullModeSectionResult
            {
                TimeOnTGTPercentageInteger = section.TimeOnTGTPercentageInteger,
                TimeUsed = section.TimeUsed,
                Passed = section.Passed,
                TargetBiasRudder = section.TargetBiasRudder,
                TargetBiasMain = section.TargetBiasMain,
                TargetBiasDifference = section.TargetBiasDifference
            };
        }

        /// <summary>
        /// Lowercased so ids match the form of testUUID written by Guid.ToString.
        /// </summary>
        public static string CanonicalSimulatorDocumentId(Guid id)
        {
            return id.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// SyncedAt starts null so the record reads as not yet synced; the device id comes from the
        /// install-level id.
        /// </summary>
        public static SyncMetadata CreateWindowsSyncMetadata(DateTime createdAt, DateTime modifiedAt)
        {
            return new SyncMetadata
            {
                CreatedAt = ToUtcDateTime(createdAt),
                ModifiedAt = ToUtcDateTime(modifiedAt),
                SyncedAt = null,
                SourceDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                SourcePlatform = SyncPlatform.Windows,
                Version = 2
            };
        }

        /// <summary>
        /// Unspecified values are assumed to be local time before conversion; values already in UTC
        /// are returned unchanged.
        /// </summary>
        public static DateTime ToUtcDateTime(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
            }

            return dateTime.Kind == DateTimeKind.Utc ? dateTime : dateTime.ToUniversalTime();
        }
    }
}
