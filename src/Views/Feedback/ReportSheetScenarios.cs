/*
 * Defines fixed per-surface settings for the report sheet: the title, the context label and icon,
 * the feedback type, which zones show, whether details are required by default and which category
 * chips are offered. All settings sit in one static dictionary read through Get, which
 * ReportSheetRequest.Config calls with its surface. IsDetailsRequired and GetDetailsPlaceholder
 * combine a config with the chip the user selected, so the details field's rule and hint change as
 * the selection changes.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using static AFOQTTBASPrep.Services.FeedbackManager;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Pairs the label shown on a chip with the category submitted when it is chosen.
/// </summary>
public sealed class ReportSheetChipOption
{
    public string Label { get; init; } = string.Empty;
    public IssueCategory Category { get; init; }
}

public sealed class ReportSheetScenarioConfig
{
    public ReportSheetSurface Surface { get; init; }
    public string SheetTitle { get; init; } = string.Empty;
    public string ContextSectionLabel { get; init; } = string.Empty;
    public string ContextIconAsset { get; init; } = string.Empty;
    public FeedbackManager.FeedbackType FeedbackType { get; init; }
    public bool ShowContextIcon { get; init; }
    public bool ShowsCategoryZone { get; init; }
    public bool DetailsRequiredByDefault { get; init; }
    public bool ContextExpandable { get; init; }
    public bool ShowsPreSubmitPauseDisclosure { get; init; }
    public bool ShowsPostSubmitPauseNote { get; init; }
    /// <summary>
    /// Defaults to an empty list, so the subject and lesson configs, which set no chips, offer
    /// none.
    /// </summary>
    public IReadOnlyList<ReportSheetChipOption> Chips { get; init; } = new List<ReportSheetChipOption>();
}

public static class ReportSheetScenarioTable
{
    public const string LessonSelectionIconAsset = "ms-appx:///Assets/Icons/report_lesson_selection_icon.webp";
    public const string LessonViewIconAsset = "ms-appx:///Assets/Icons/report_lesson_view_icon.webp";
    public const string LessonReviewIconAsset = "ms-appx:///Assets/Icons/report_lesson_review_icon.webp";

    /// <summary>
    /// Used by ReportSheetRequest for review questions opened from an explanation, and also as the
    /// test-question config's icon.
    /// </summary>
    public const string LessonReviewExplanationIconAsset = "ms-appx:///Assets/Icons/report_lesson_review_explanation_icon.webp";

    public const string TestResultIconAsset = "ms-appx:///Assets/Icons/report_test_result_icon.webp";

    /// <summary>
    /// Content chips shared by the review-question and test-question configs, kept in declaration
    /// order.
    /// </summary>
    private static readonly IReadOnlyList<ReportSheetChipOption> CatsContent = new[]
    {
        Chip("Wrong answer", IssueCategory.IncorrectAnswer),
        Chip("Explanation mismatch", IssueCategory.ExplanationMismatch),
        Chip("Content error", IssueCategory.ContentError),
        Chip("Image problem", IssueCategory.ImageIssue),
        Chip("Typo or grammar", IssueCategory.Typo),
        Chip("Suggestion", IssueCategory.Suggestion),
        Chip("Something else", IssueCategory.Other),
    };

    /// <summary>
    /// Whole-test chips reuse ContentError for scoring or timing problems, which is why the test
    /// placeholder maps ContentError to a scoring prompt.
    /// </summary>
    private static readonly IReadOnlyList<ReportSheetChipOption> CatsTest = new[]
    {
        Chip("Scoring or timing", IssueCategory.ContentError),
        Chip("Suggestion", IssueCategory.Suggestion),
        Chip("Something else", IssueCategory.Other),
    };

    /// <summary>
    /// Each of the five surfaces has one entry. ContextSectionLabel is set only for subject and
    /// lesson, and only the test-question entry enables the pause disclosure and note.
    /// </summary>
    private static readonly Dictionary<ReportSheetSurface, ReportSheetScenarioConfig> Table =
        new()
        {
            [ReportSheetSurface.Subject] = new ReportSheetScenarioConfig
            {
                Surface = ReportSheetSurface.Subject,
                FeedbackType = FeedbackManager.FeedbackType.Subject,
                SheetTitle = "Report a problem or suggestion",
                ContextSectionLabel = "SUBJECT",
                ShowContextIcon = true,
                ShowsCategoryZone = false,
                DetailsRequiredByDefault = true,
                ContextIconAsset = LessonSelectionIconAsset,
                ContextExpandable = false,
            },
            [ReportSheetSurface.Lesson] = new ReportSheetScenarioConfig
            {
                Surface = ReportSheetSurface.Lesson,
                FeedbackType = FeedbackManager.FeedbackType.Lesson,
                SheetTitle = "Report a problem or suggestion",
                ContextSectionLabel = "LESSON",
                ShowContextIcon = true,
                ContextIconAsset = LessonViewIconAsset,
                ShowsCategoryZone = false,
                DetailsRequiredByDefault = true,
                ContextExpandable = false,
            },
            [ReportSheetSurface.ReviewQuestion] = new ReportSheetScenarioConfig
            {
                Surface = ReportSheetSurface.ReviewQuestion,
                FeedbackType = FeedbackManager.FeedbackType.ReviewQuestion,
                SheetTitle = "Report a problem",
                ShowContextIcon = true,
                ContextIconAsset = LessonReviewIconAsset,
                ShowsCategoryZone = true,
                DetailsRequiredByDefault = false,
                ContextExpandable = false,
                Chips = CatsContent,
            },
            [ReportSheetSurface.TestQuestion] = new ReportSheetScenarioConfig
            {
                Surface = ReportSheetSurface.TestQuestion,
                FeedbackType = FeedbackManager.FeedbackType.TestQuestion,
                SheetTitle = "Report a problem",
                ShowContextIcon = true,
                ContextIconAsset = LessonReviewExplanationIconAsset,
                ShowsCategoryZone = true,
                DetailsRequiredByDefault = false,
                ContextExpandable = false,
                ShowsPreSubmitPauseDisclosure = true,
                ShowsPostSubmitPauseNote = true,
                Chips = CatsContent,
            },
            [ReportSheetSurface.WholeTest] = new ReportSheetScenarioConfig
            {
                Surface = ReportSheetSurface.WholeTest,
                FeedbackType = FeedbackManager.FeedbackType.TestReview,
                SheetTitle = "Report a problem",
                ShowContextIcon = true,
                ContextIconAsset = TestResultIconAsset,
                ShowsCategoryZone = true,
                DetailsRequiredByDefault = true,
                ContextExpandable = false,
                Chips = CatsTest,
            },
        };

    /// <summary>
    /// Throws KeyNotFoundException for a surface that is missing from the table.
    /// </summary>
    public static ReportSheetScenarioConfig Get(ReportSheetSurface surface) => Table[surface];

    public static bool IsDetailsRequired(ReportSheetScenarioConfig config, IssueCategory? selectedCategory)
    {
        // Other and Suggestion always require details, even where the default is optional. A
        // review question with "Wrong answer" needs none, but with "Something else" it does.
        if (selectedCategory is IssueCategory.Other or IssueCategory.Suggestion)
        {
            return true;
        }

        return config.DetailsRequiredByDefault;
    }

    public static string GetDetailsPlaceholder(ReportSheetScenarioConfig config, IssueCategory? selectedCategory)
    {
        // Subject and lesson placeholders ignore the selection. Question and whole-test surfaces
        // show a generic hint until a chip is picked, then that chip's prompt.
        return config.Surface switch
        {
            ReportSheetSurface.Subject => "Tell us what is wrong with this subject, or what you would add.",
            ReportSheetSurface.Lesson => "Tell us what is wrong with this lesson, or what you would add.",
            ReportSheetSurface.ReviewQuestion or ReportSheetSurface.TestQuestion => selectedCategory is null
                ? "Add anything that helps us find it. Optional."
                : GetContentChipPlaceholder(selectedCategory.Value),
            ReportSheetSurface.WholeTest => selectedCategory is null
                ? "Tell us what happened with this test."
                : GetTestChipPlaceholder(selectedCategory.Value),
            _ => string.Empty,
        };
    }

    private static string GetContentChipPlaceholder(IssueCategory category) => category switch
    {
        IssueCategory.IncorrectAnswer => "Which answer is wrong and why?",
        IssueCategory.ExplanationMismatch => "How does the explanation not match?",
        IssueCategory.ContentError => "What content is incorrect?",
        IssueCategory.ImageIssue => "What's wrong with the image?",
        IssueCategory.Typo => "Where is the typo or grammar issue?",
        IssueCategory.Suggestion => "What would you suggest?",
        IssueCategory.Other => "Please describe the issue.",
        _ => string.Empty,
    };

    /// <summary>
    /// Content-only categories such as Typo get an empty placeholder here.
    /// </summary>
    private static string GetTestChipPlaceholder(IssueCategory category) => category switch
    {
        IssueCategory.ContentError => "What scoring or timing issue did you notice?",
        IssueCategory.Suggestion => "What would you suggest?",
        IssueCategory.Other => "Please describe the issue.",
        _ => string.Empty,
    };

    /// <summary>
    /// Keeps the chip list literals short.
    /// </summary>
    private static ReportSheetChipOption Chip(string label, IssueCategory category) => new()
    {
        Label = label,
        Category = category,
    };
}
