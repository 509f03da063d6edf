using System;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The question/answers layout of the review and test screens (stacked, or split with the question
/// on the left or right) and the split guideline, kept in <see cref="UserSettingsService"/>.
/// </summary>
public sealed class LandscapeLayoutPreferences
{
    public const double MinGuideline = 0.25;
    public const double MaxGuideline = 0.75;

    public static LandscapeLayoutPreferences Instance { get; } = new();

    private LandscapeLayoutPreferences()
    {
        Load();
    }

    public QuestionAnswerLayoutMode LayoutMode { get; private set; }

    public double GuidelinePercent { get; private set; } = 0.5;

    public bool IsSplitLayout => LayoutMode != QuestionAnswerLayoutMode.Stacked;

    public bool IsQuestionOnLeft => LayoutMode != QuestionAnswerLayoutMode.SplitQuestionRight;

    public static double ClampGuideline(double percent) =>
        double.IsNaN(percent) ? 0.5 : Math.Clamp(percent, MinGuideline, MaxGuideline);

    public void Load()
    {
        var settings = UserSettingsService.Instance;
        LayoutMode = Enum.IsDefined(settings.LayoutMode) ? settings.LayoutMode : QuestionAnswerLayoutMode.Stacked;
        GuidelinePercent = ClampGuideline(settings.LayoutGuidelinePercent);
    }

    /// <summary>Stacked, then split with the question on the left, then on the right, then stacked again.</summary>
    public void CycleLayoutMode()
    {
        LayoutMode = LayoutMode switch
        {
            QuestionAnswerLayoutMode.Stacked => QuestionAnswerLayoutMode.SplitQuestionLeft,
            QuestionAnswerLayoutMode.SplitQuestionLeft => QuestionAnswerLayoutMode.SplitQuestionRight,
            _ => QuestionAnswerLayoutMode.Stacked
        };
        UserSettingsService.Instance.LayoutMode = LayoutMode;
        _ = UserSettingsService.Instance.SaveAsync();
    }

    /// <summary>Moves the guideline during a drag without saving it.</summary>
    public void UpdateGuidelineTransient(double percent)
    {
        GuidelinePercent = ClampGuideline(percent);
    }

    public void SaveGuidelinePercent(double percent)
    {
        GuidelinePercent = ClampGuideline(percent);
        UserSettingsService.Instance.LayoutGuidelinePercent = GuidelinePercent;
        _ = UserSettingsService.Instance.SaveAsync();
    }
}
