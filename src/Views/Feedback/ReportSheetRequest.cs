/*
 * Builds the immutable request that opens a feedback report sheet for one of five surfaces:
 * subject, lesson, review question, test question or whole test. Each static factory normalizes
 * its input and picks the surface. It derives a draft key of the form "Surface:contentId" and
 * fills the context title, subtitle and expanded text that the sheet shows. The surface also
 * selects the sheet's settings through ReportSheetScenarioTable, which ResolveCategory reads. Full
 * AFOQT and full TBAS runs are first folded into a synthetic CompletedTestData so they reuse the
 * whole-test summary, title and text helpers.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using static AFOQTTBASPrep.Services.FeedbackManager;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Each factory sets only the fields its surface uses; every other string stays empty rather than
/// null.
/// </summary>
public sealed class ReportSheetRequest
{
    public ReportSheetSurface Surface { get; init; }
    /// <summary>
    /// Two requests for the same surface and content id produce the same key, for example
    /// "Lesson:abc", so they refer to the same draft.
    /// </summary>
    public string DraftKey { get; init; } = string.Empty;
    public string ContextTitle { get; init; } = string.Empty;
    public string ContextSubtitle { get; init; } = string.Empty;
    public string ContextExpandedText { get; init; } = string.Empty;
    public string SubjectTitle { get; init; } = string.Empty;
    public string LessonId { get; init; } = string.Empty;
    public string LessonName { get; init; } = string.Empty;
    public string? ContextIconAsset { get; init; }
    /// <summary>
    /// Looked up on every read rather than stored; the table indexer throws KeyNotFoundException
    /// for a surface with no entry.
    /// </summary>
    public ReportSheetScenarioConfig Config => ReportSheetScenarioTable.Get(Surface);
    public ReviewQuestion? ReviewQuestion { get; init; }
    public CompletedQuestionResult? TestQuestion { get; init; }
    public CompletedTestData? CompletedTestData { get; init; }

    public static ReportSheetRequest ForSubject(string subjectTitle)
    {
        // Blank or whitespace titles become "Unknown Subject", so all blank subjects share the
        // single key "Subject:Unknown Subject".
        var normalized = string.IsNullOrWhiteSpace(subjectTitle) ? "Unknown Subject" : subjectTitle.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Subject,
            DraftKey = BuildDraftKey(ReportSheetSurface.Subject, normalized),
            ContextTitle = normalized,
            SubjectTitle = normalized,
        };
    }

    public static ReportSheetRequest ForLesson(string lessonId, string lessonTitle)
    {
        var normalizedTitle = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        // When the lesson id is blank, the trimmed title stands in for it, so the draft key still
        // differs by lesson title.
        var normalizedLessonId = string.IsNullOrWhiteSpace(lessonId) ? normalizedTitle : lessonId.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Lesson,
            DraftKey = BuildDraftKey(ReportSheetSurface.Lesson, normalizedLessonId),
            ContextTitle = normalizedTitle,
            LessonId = normalizedLessonId,
            LessonName = normalizedTitle,
        };
    }

    public static ReportSheetRequest ForReviewQuestion(
        string lessonId,
        string lessonTitle,
        ReviewQuestion? reviewQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        bool fromExplanation = false)
    {
        var normalizedTitle = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        var normalizedLessonId = string.IsNullOrWhiteSpace(lessonId) ? normalizedTitle : lessonId.Trim();
        // The key joins the lesson id and the raw question text with a pipe, for example "L1|What
        // is 2+2?", so the draft follows the question's text and not its position. A null question
        // gives "L1|unknown".
        var contentKey = $"{normalizedLessonId}|{reviewQuestion?.QuestionText ?? "unknown"}";
        // Both numbers must be positive; with the default zeros the context title stays empty.
        var positionLabel = questionNumber > 0 && questionTotal > 0
            ? $"Review Question {questionNumber} OF {questionTotal}"
            : string.Empty;
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.ReviewQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.ReviewQuestion, contentKey),
            ContextTitle = positionLabel,
            ContextSubtitle = normalizedTitle,
            ContextExpandedText = BuildReviewQuestionExpandedText(reviewQuestion),
            ContextIconAsset = fromExplanation
                ? ReportSheetScenarioTable.LessonReviewExplanationIconAsset
                : null,
            LessonId = normalizedLessonId,
            LessonName = normalizedTitle,
            ReviewQuestion = reviewQuestion,
        };
    }

    public static ReportSheetRequest ForTestQuestion(
        CompletedQuestionResult? testQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        TestSubject? testSubject = null)
    {
        // Questions without an id all share the key "TestQuestion:unknown".
        var contentKey = string.IsNullOrWhiteSpace(testQuestion?.QuestionId)
            ? "unknown"
            : testQuestion.QuestionId;
        var subjectLabel = testSubject is { } testSubjectValue ? BuildTestSubjectDisplayTitle(testSubjectValue) : string.Empty;
        // With a valid position such as 3 of 20, the title is "Test Question 3 OF 20" and the
        // subject label moves to the subtitle. Without one, the subject label becomes the title
        // and the subtitle is empty.
        var positionLabel = questionNumber > 0 && questionTotal > 0
            ? $"Test Question {questionNumber} OF {questionTotal}"
            : subjectLabel;
        var subjectSubtitle = questionNumber > 0 && questionTotal > 0
            ? subjectLabel
            : string.Empty;

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.TestQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.TestQuestion, contentKey),
            ContextTitle = positionLabel,
            ContextSubtitle = subjectSubtitle,
            ContextExpandedText = BuildTestQuestionExpandedText(testQuestion),
            TestQuestion = testQuestion,
        };
    }

    public static ReportSheetRequest ForWholeTest(CompletedTestData? completedTest)
    {
        var testTitle = BuildWholeTestDisplayTitle(completedTest);
        // A non-empty TestUUID keys the draft. A null test or Guid.Empty falls back to the display
        // title, for example "WholeTest:Unknown Test".
        var contentKey = completedTest?.TestUUID is { } uuid && uuid != Guid.Empty
            ? uuid.ToString()
            : testTitle;
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.WholeTest,
            DraftKey = BuildDraftKey(ReportSheetSurface.WholeTest, contentKey),
            ContextTitle = BuildWholeTestSummaryLine(completedTest),
            ContextSubtitle = testTitle,
            ContextExpandedText = BuildWholeTestExpandedText(completedTest),
            CompletedTestData = completedTest,
        };
    }

    public static ReportSheetRequest ForFullAfoqtTest(FullAfoqtResultSnapshot snapshot, Guid runSessionId = default)
    {
        // The snapshot is converted first because the summary line, the key and the base text all
        // read from the converted data.
        var completedTest = BuildFullAfoqtCompletedTestData(snapshot, runSessionId);
        var subjectLabel = FullAfoqtRunPlan.UserProgressCardTitle(snapshot.PresetKey);
        // The builder replaces an empty id with Guid.NewGuid(), so the key is normally a Guid.
        // When no session id is available, each call gets a different key.
        var contentKey = completedTest.TestUUID != Guid.Empty ? completedTest.TestUUID.ToString() : subjectLabel;

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.WholeTest,
            DraftKey = BuildDraftKey(ReportSheetSurface.WholeTest, contentKey),
            ContextTitle = BuildWholeTestSummaryLine(completedTest),
            ContextSubtitle = subjectLabel,
            ContextExpandedText = BuildFullAfoqtExpandedText(snapshot, completedTest),
            CompletedTestData = completedTest,
        };
    }

    public static ReportSheetRequest ForFullTbasTest(FullTbasResultSnapshot snapshot, Guid runSessionId = default)
    {
        // Pass results are evaluated once and shared by the data builder and the expanded text, so
        // both report the same verdicts.
        var passes = FullTbasRunPassEvaluator.Evaluate(snapshot);
        var completedTest = BuildFullTbasCompletedTestData(snapshot, passes, runSessionId);
        var testTitle = BuildWholeTestDisplayTitle(completedTest);
        // The TBAS id can be Guid.Empty when no leg carries a session; in that case the display
        // title keys the draft.
        var contentKey = completedTest.TestUUID != Guid.Empty ? completedTest.TestUUID.ToString() : testTitle;

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.WholeTest,
            DraftKey = BuildDraftKey(ReportSheetSurface.WholeTest, contentKey),
            ContextTitle = BuildWholeTestSummaryLine(completedTest),
            ContextSubtitle = testTitle,
            ContextExpandedText = BuildFullTbasExpandedText(snapshot, passes, completedTest),
            CompletedTestData = completedTest,
        };
    }

    /// <summary>
    /// When the sheet hides the category chips, the category is forced to Suggestion. Otherwise the
    /// user's choice is used, and Other is the default when nothing was picked.
    /// </summary>
    public IssueCategory ResolveCategory(IssueCategory? selectedCategory)
    {
        if (!Config.ShowsCategoryZone)
        {
            return FeedbackManager.IssueCategory.Suggestion;
        }

        return selectedCategory ?? IssueCategory.Other;
    }

    private static string BuildDraftKey(ReportSheetSurface surface, string contentId)
    {
        // The surface's enum name prefixes the id so that equal content ids on different surfaces
        // don't collide.
        return $"{surface}:{contentId}";
    }

    private static string BuildReviewQuestionExpandedText(ReviewQuestion? reviewQuestion)
    {
        if (reviewQuestion is null)
        {
            return string.Empty;
        }

        // A null Answers list leaves the answers block empty, while the other headings are still
        // written.
        var answers = reviewQuestion.Answers is null
            ? string.Empty
            : string.Join("\n", reviewQuestion.AnswerTexts);
        // Null question, answer or explanation fields interpolate as empty text.
        return $"Question:\n{reviewQuestion.QuestionText}\n\nAnswers:\n{answers}\n\nCorrect answer: {reviewQuestion.CorrectAnswer}\n\nExplanation:\n{reviewQuestion.Explanation}";
    }

    private static string BuildTestQuestionExpandedText(CompletedQuestionResult? testQuestion)
    {
        if (testQuestion is null)
        {
            return string.Empty;
        }

        var answers = testQuestion.Answers is null
            ? string.Empty
            : string.Join("\n", testQuestion.Answers);
        return $"Question:\n{testQuestion.QuestionText}\n\nAnswers:\n{answers}\n\nCorrect answer: {testQuestion.CorrectAnswerText}\n\nExplanation:\n{testQuestion.Explanation}";
    }

    /// <summary>
    /// Any subject not listed falls back to its enum member name.
    /// </summary>
    private static string BuildTestSubjectDisplayTitle(TestSubject testSubject)
    {
        return testSubject switch
        {
            TestSubject.MathKnowledge => "Math Knowledge Test",
            TestSubject.ArithmeticReasoning => "Arithmetic Reasoning Test",
            TestSubject.WordKnowledge => "Word Knowledge Test",
            TestSubject.VerbalAnalogies => "Verbal Analogies Test",
            TestSubject.ReadingComprehension => "Reading Comprehension Test",
            TestSubject.PhysicalScience => "Physical Science Test",
            TestSubject.AviationInformation => "Aviation Information Test",
            TestSubject.BlockCounting => "Block Counting Test",
            TestSubject.TableReading => "Table Reading Test",
            TestSubject.InstrumentComprehension => "Instrument Comprehension Test",
            _ => testSubject.ToString()
        };
    }

    private static string BuildWholeTestExpandedText(CompletedTestData? completedTest)
    {
        if (completedTest is null)
        {
            return string.Empty;
        }

        // F0 formats the time with no decimals, so 92.6 shows as "93 seconds".
        return $"Questions answered: {completedTest.QuestionsAnswered}\n" +
               $"Questions correct: {completedTest.QuestionsCorrect}\n" +
               $"Time used: {completedTest.TimeUsed:F0} seconds";
    }

    private static string BuildWholeTestSummaryLine(CompletedTestData? completedTest)
    {
        // A zero or negative answered count shows only "TEST RESULT". Otherwise 17 correct of 20
        // gives "TEST RESULT · 17 OF 20". For TBAS the counts are components, so the line reads
        // like "2 OF 3".
        if (completedTest is null || completedTest.QuestionsAnswered <= 0)
        {
            return "TEST RESULT";
        }

        return $"TEST RESULT · {completedTest.QuestionsCorrect} OF {completedTest.QuestionsAnswered}";
    }

    private static string BuildWholeTestDisplayTitle(CompletedTestData? completedTest)
    {
        if (completedTest is null)
        {
            return "Unknown Test";
        }

        // A whitespace-only title is treated like a missing one.
        if (!string.IsNullOrWhiteSpace(completedTest.TestTitle))
        {
            return completedTest.TestTitle.Trim();
        }
        return "Unknown Test";
    }

    private static CompletedTestData BuildFullAfoqtCompletedTestData(FullAfoqtResultSnapshot snapshot, Guid runSessionId)
    {
        // Only legs with an attempt count; unattempted legs add nothing to the totals or the date.
        var completedLegs = snapshot.Legs.Where(leg => leg.Attempt is not null).ToList();
        var answered = completedLegs.Sum(leg => leg.Attempt!.QuestionsAnswered);
        var correct = completedLegs.Sum(leg => leg.Attempt!.QuestionsCorrect);
        // The latest attempt date marks completion; with no attempts the current local time is
        // used.
        var completedAt = completedLegs.Count > 0
            ? completedLegs.Max(leg => leg.Attempt!.DateTaken)
            : DateTime.Now;
        // An explicit run session id wins. Otherwise the snapshot's string id is parsed, and an
        // unparsable id leaves Guid.Empty, which becomes a new random Guid below.
        var resolvedRunSessionId = runSessionId;
        if (resolvedRunSessionId == Guid.Empty
            && Guid.TryParse(snapshot.RunSessionId, out var parsedRunSessionId))
        {
            resolvedRunSessionId = parsedRunSessionId;
        }

        return new CompletedTestData
        {
            Subject = completedLegs.FirstOrDefault()?.Subject ?? TestSubject.VerbalAnalogies,
            IsFullAFOQT = true,
            FullRunId = snapshot.RunSessionId,
            TestUUID = resolvedRunSessionId == Guid.Empty ? Guid.NewGuid() : resolvedRunSessionId,
            QuestionsAnswered = answered,
            QuestionsCorrect = correct,
            DateTaken = completedAt,
        };
    }

    private static string BuildFullAfoqtExpandedText(FullAfoqtResultSnapshot snapshot, CompletedTestData completedTest)
    {
        var baseText = BuildWholeTestExpandedText(completedTest);
        // Each attempted leg adds a line "ComponentTitle: correct/answered", such as "...: 12/25",
        // under a Components heading.
        var legLines = snapshot.Legs
            .Where(leg => leg.Attempt is not null)
            .Select(leg =>
            {
                var attempt = leg.Attempt!;
                return $"{FullAfoqtRunPlan.ComponentTitle(leg.Subject)}: {attempt.QuestionsCorrect}/{attempt.QuestionsAnswered}";
            })
            .ToList();

        return legLines.Count == 0
            ? baseText
            : baseText + "\n\nComponents:\n" + string.Join("\n", legLines);
    }

    private static CompletedTestData BuildFullTbasCompletedTestData(
        FullTbasResultSnapshot snapshot,
        FullTbasLegPassResults passes,
        Guid runSessionId)
    {
        // TBAS has no question counts, so its three legs are counted as components. A present leg
        // counts as answered, and it counts as correct only if its pass flag is set. For example,
        // UAV passed, MTS failed and RCS missing gives 1 of 2.
        var componentsCompleted = 0;
        var componentsPassed = 0;
        if (snapshot.Uav is not null)
        {
            componentsCompleted++;
            if (passes.UavPassed)
            {
                componentsPassed++;
            }
        }

        if (snapshot.Mts is not null)
        {
            componentsCompleted++;
            if (passes.MtsPassed)
            {
                componentsPassed++;
            }
        }

        // The RCS leg is judged by the cockpit pass flag.
        if (snapshot.Rcs is not null)
        {
            componentsCompleted++;
            if (passes.CockpitPassed)
            {
                componentsPassed++;
            }
        }

        return new CompletedTestData
        {
            Subject = TestSubject.FullTBASTest,
            TestUUID = ResolveFullTbasRunSessionId(snapshot, runSessionId),
            QuestionsAnswered = componentsCompleted,
            QuestionsCorrect = componentsPassed,
            DateTaken = FullTbasRunPassEvaluator.ResolveCompletedAt(snapshot),
        };
    }

    private static string BuildFullTbasExpandedText(
        FullTbasResultSnapshot snapshot,
        FullTbasLegPassResults passes,
        CompletedTestData completedTest)
    {
        var baseText = BuildWholeTestExpandedText(completedTest);
        var legLines = new List<string>();
        // Lines appear only for present legs, in the fixed order UAV, MTS, Cockpit.
        if (snapshot.Uav is not null)
        {
            legLines.Add("UAV: " + (passes.UavPassed ? "PASS" : "FAIL"));
        }

        if (snapshot.Mts is not null)
        {
            legLines.Add("MTS: " + (passes.MtsPassed ? "PASS" : "FAIL"));
        }

        if (snapshot.Rcs is not null)
        {
            legLines.Add("Cockpit: " + (passes.CockpitPassed ? "PASS" : "FAIL"));
        }

        return legLines.Count == 0
            ? baseText
            : baseText + "\n\nComponents:\n" + string.Join("\n", legLines);
    }

    /// <summary>
    /// Prefers the passed-in id. When the caller
    /// passes <see cref="Guid.Empty"/>, falls back to a deterministic composite of any leg session strings.
    /// </summary>
    private static Guid ResolveFullTbasRunSessionId(FullTbasResultSnapshot snapshot, Guid runSessionId)
    {
        if (runSessionId != Guid.Empty)
        {
            return runSessionId;
        }

        // The two leg session strings and the RCS Guid are joined with pipes. A missing leg leaves
        // an empty slot, so the position of each id is kept: "a||" and "||a" differ.
        var composite = string.Join(
            '|',
            snapshot.Uav?.TestSessionId ?? string.Empty,
            snapshot.Mts?.TestSessionId ?? string.Empty,
            snapshot.Rcs?.TestUuid.ToString() ?? string.Empty);
        // If every slot is empty, the composite is "||", which trims to nothing, and Guid.Empty is
        // returned.
        if (string.IsNullOrWhiteSpace(composite.Trim('|')))
        {
            return Guid.Empty;
        }

        // An MD5 digest is exactly 16 bytes, the size of a Guid, so the same leg ids always yield
        // the same run id.
        var digest = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(composite));
        return new Guid(digest);
    }
}
