/*
 * Builds the context for one report sheet. Each static factory fills in fallback names for blank
 * inputs and picks a surface. It then derives a draft key of the form "Surface:contentId" and
 * formats the title, subtitle and plain-text body for the context card. Config looks up the
 * presentation defaults from the surface, and ResolveCategory uses them to choose the issue
 * category a submission carries.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Caller-supplied context for one report sheet instance.
/// </summary>
public sealed class ReportSheetRequest
{
    public ReportSheetSurface Surface { get; init; }
    public string DraftKey { get; init; } = string.Empty;

    /// <summary>Short primary label in the context card (e.g. subject name, “Review Question 3 OF 12”).</summary>
    public string ContextTitle { get; init; } = string.Empty;

    /// <summary>Secondary line in the context card (e.g. lesson or test name).</summary>
    public string ContextSubtitle { get; init; } = string.Empty;

    /// <summary>Plain text shown in the context body.</summary>
    public string ContextExpandedText { get; init; } = string.Empty;

    /// <summary>Optional image shown with the report context (set when opened from a review explanation).</summary>
    public string? ContextIconAsset { get; init; }

    public string SubjectTitle { get; init; } = string.Empty;
    public string LessonId { get; init; } = string.Empty;
    public string LessonName { get; init; } = string.Empty;

    public ReviewQuestion? ReviewQuestion { get; init; }
    public CompletedQuestionResult? TestQuestion { get; init; }
    public CompletedTestData? CompletedTestData { get; init; }

    /// <summary>
    /// Looked up from Surface on every access rather than stored on the request.
    /// </summary>
    public ReportSheetScenarioConfig Config => ReportSheetScenarioTable.Get(Surface);

    public static ReportSheetRequest ForSubject(string? subjectTitle)
    {
        // A blank title becomes "Unknown Subject", so every unnamed subject shares the draft key
        // "Subject:Unknown Subject".
        var normalized = string.IsNullOrWhiteSpace(subjectTitle) ? "Unknown Subject" : subjectTitle.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Subject,
            DraftKey = BuildDraftKey(ReportSheetSurface.Subject, normalized),
            ContextTitle = normalized,
            SubjectTitle = normalized
        };
    }

    public static ReportSheetRequest ForLesson(string? lessonId, string? lessonTitle)
    {
        var name = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        // A missing id falls back to the trimmed title. For example, a null id and the title "
        // Vectors " give the key "Lesson:Vectors".
        var id = string.IsNullOrWhiteSpace(lessonId) ? name : lessonId.Trim();
        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.Lesson,
            DraftKey = BuildDraftKey(ReportSheetSurface.Lesson, id),
            ContextTitle = name,
            LessonId = id,
            LessonName = name
        };
    }

    public static ReportSheetRequest ForReviewQuestion(
        string? lessonId,
        string? lessonTitle,
        ReviewQuestion? reviewQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        bool fromExplanation = false)
    {
        var lessonName = string.IsNullOrWhiteSpace(lessonTitle) ? "Unknown Lesson" : lessonTitle.Trim();
        var id = string.IsNullOrWhiteSpace(lessonId) ? lessonName : lessonId.Trim();
        // The key uses the question text as given, untrimmed, so any edit to the wording starts a
        // separate draft. A missing question or text uses "unknown".
        var questionKey = reviewQuestion?.QuestionText ?? "unknown";
        // The ordinal title appears only when both numbers are positive. For example, 3 and 12
        // give "Review Question 3 OF 12", while the default zeros leave the title empty and show
        // only the lesson name beneath it.
        var hasOrdinal = questionNumber > 0 && questionTotal > 0;

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.ReviewQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.ReviewQuestion, id + "|" + questionKey),
            ContextTitle = hasOrdinal ? $"Review Question {questionNumber} OF {questionTotal}" : string.Empty,
            ContextSubtitle = lessonName,
            ContextExpandedText = BuildReviewQuestionExpandedText(reviewQuestion),
            ContextIconAsset = fromExplanation
                ? "ms-appx:///Assets/Icons/report_lesson_review_explanation_icon.webp"
                : null,
            LessonId = id,
            LessonName = lessonName,
            ReviewQuestion = reviewQuestion
        };
    }

    public static ReportSheetRequest ForTestQuestion(
        CompletedQuestionResult? testQuestion,
        int questionNumber = 0,
        int questionTotal = 0,
        TestSubject? testSubject = null)
    {
        // Keyed by question id alone, not by test or subject, so one question id reached from
        // different tests shares a single draft.
        var questionKey = string.IsNullOrWhiteSpace(testQuestion?.QuestionId)
            ? "unknown"
            : testQuestion.QuestionId;

        var subjectLine = testSubject.HasValue
            ? BuildTestSubjectDisplayTitle(testSubject.Value)
            : string.Empty;

        string title;
        string subtitle;
        // Without a valid ordinal, the subject line moves up to the title. With no subject as
        // well, both the title and the subtitle are empty.
        if (questionNumber > 0 && questionTotal > 0)
        {
            title = $"Test Question {questionNumber} OF {questionTotal}";
            subtitle = subjectLine;
        }
        else
        {
            title = subjectLine;
            subtitle = string.Empty;
        }

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.TestQuestion,
            DraftKey = BuildDraftKey(ReportSheetSurface.TestQuestion, questionKey),
            ContextTitle = title,
            ContextSubtitle = subtitle,
            ContextExpandedText = BuildTestQuestionExpandedText(testQuestion),
            TestQuestion = testQuestion
        };
    }

    public static ReportSheetRequest ForWholeTest(CompletedTestData? completedTest)
    {
        var displayTitle = BuildWholeTestDisplayTitle(completedTest);
        // Prefers the test's GUID. An empty GUID or a missing test falls back to the display
        // title, so untitled tests all share "WholeTest:Unknown Test".
        var contentId = completedTest != null && completedTest.TestUUID != System.Guid.Empty
            ? completedTest.TestUUID.ToString()
            : displayTitle;

        return new ReportSheetRequest
        {
            Surface = ReportSheetSurface.WholeTest,
            DraftKey = BuildDraftKey(ReportSheetSurface.WholeTest, contentId),
            ContextTitle = BuildWholeTestSummaryLine(completedTest),
            ContextSubtitle = displayTitle,
            ContextExpandedText = BuildWholeTestExpandedText(completedTest),
            CompletedTestData = completedTest
        };
    }

    /// <summary>
    /// Surfaces without a category zone always submit Suggestion, whatever was selected. Otherwise,
    /// no selection becomes Other.
    /// </summary>
    public FeedbackManager.IssueCategory ResolveCategory(FeedbackManager.IssueCategory? selectedCategory)
    {
        if (!Config.ShowsCategoryZone)
            return FeedbackManager.IssueCategory.Suggestion;

        return selectedCategory ?? FeedbackManager.IssueCategory.Other;
    }

    private static string BuildDraftKey(ReportSheetSurface surface, string contentId) => $"{surface}:{contentId}";

    private static string BuildReviewQuestionExpandedText(ReviewQuestion? reviewQuestion)
    {
        if (reviewQuestion == null)
            return string.Empty;

        var answers = reviewQuestion.Answers == null ? string.Empty : string.Join("\n", reviewQuestion.AnswerTexts);
        // Blank lines separate the sections, and each answer sits on its own line. Null fields
        // interpolate as empty text.
        return $"Question:\n{reviewQuestion.QuestionText}\n\nAnswers:\n{answers}\n\nCorrect answer: {reviewQuestion.CorrectAnswer}\n\nExplanation:\n{reviewQuestion.Explanation}";
    }

    private static string BuildTestQuestionExpandedText(CompletedQuestionResult? testQuestion)
    {
        if (testQuestion == null)
            return string.Empty;

        var answers = testQuestion.Answers == null ? string.Empty : string.Join("\n", testQuestion.Answers);
        // Uses the same layout as the review body, but takes its answers from the Answers list and
        // the correct answer from CorrectAnswerText.
        return $"Question:\n{testQuestion.QuestionText}\n\nAnswers:\n{answers}\n\nCorrect answer: {testQuestion.CorrectAnswerText}\n\nExplanation:\n{testQuestion.Explanation}";
    }

    private static string BuildTestSubjectDisplayTitle(TestSubject testSubject)
    {
        // Any subject not listed here falls back to its enum member name.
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
        if (completedTest == null)
            return string.Empty;

        // F0 shows TimeUsed with no decimal places, so a value of 92.6 shows as "93 seconds".
        return
            $"Questions answered: {completedTest.QuestionsAnswered}\n" +
            $"Questions correct: {completedTest.QuestionsCorrect}\n" +
            $"Time used: {completedTest.TimeUsed:F0} seconds";
    }

    private static string BuildWholeTestSummaryLine(CompletedTestData? completedTest)
    {
        // Zero or negative answered counts drop the score, so the title never reads "OF 0". For
        // example, 7 correct of 10 gives "TEST RESULT · 7 OF 10".
        if (completedTest == null || completedTest.QuestionsAnswered <= 0)
            return "TEST RESULT";

        return $"TEST RESULT · {completedTest.QuestionsCorrect} OF {completedTest.QuestionsAnswered}";
    }

    private static string BuildWholeTestDisplayTitle(CompletedTestData? completedTest)
    {
        if (completedTest == null)
            return "Unknown Test";

        // A blank title is handled the same way as a missing test.
        if (!string.IsNullOrWhiteSpace(completedTest.TestTitle))
            return completedTest.TestTitle.Trim();

        return "Unknown Test";
    }
}
