/*
 * A card control that turns one CompletedTestData record into display text, counts and
 * visibilities for its XAML bindings. Assigning TestData runs OnTestDataChanged, which calls
 * UpdateDisplay. UpdateDisplay either fills the read-only properties from the record or resets
 * them through SetDefaults. It then calls Bindings.Update, because the plain property setters
 * raise no change notifications. RCS sessions get different wording and the single bar, and their
 * clicks are ignored; other subjects open a review page through the main window when clicked.
 */
using System;
using System.Globalization;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

public sealed partial class CompletedTestCard : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// The default value is null, and the callback runs only when the stored value changes, so
    /// assigning the same record again does not refresh the card.
    /// </summary>
    public static readonly DependencyProperty TestDataProperty =
        DependencyProperty.Register(
            nameof(TestData),
            typeof(CompletedTestData),
            typeof(CompletedTestCard),
            new PropertyMetadata(null, OnTestDataChanged));

    public CompletedTestData TestData
    {
        get => (CompletedTestData)GetValue(TestDataProperty);
        set => SetValue(TestDataProperty, value);
    }

    #endregion

    #region Bindable Properties

    // Text properties
    public string TestTitle { get; private set; } = string.Empty;
    public string DateTakenText { get; private set; } = string.Empty;
    public string OverallGradeText { get; private set; } = string.Empty;
    public string QuestionsAnsweredText { get; private set; } = string.Empty;
    public string QuestionsUnansweredText { get; private set; } = string.Empty;

    // Multi-difficulty bar properties
    public int TotalExpectedQuestions { get; private set; }
    public int EasyCorrect { get; private set; }
    public int EasyIncorrect { get; private set; }
    public int ModerateCorrect { get; private set; }
    public int ModerateIncorrect { get; private set; }
    public int HardCorrect { get; private set; }
    public int HardIncorrect { get; private set; }
    public int VeryHardCorrect { get; private set; }
    public int VeryHardIncorrect { get; private set; }
    public Visibility MultiDifficultyVisibility { get; private set; }

    // Single difficulty bar properties  
    public int TotalPossibleQuestions { get; private set; }
    public int TotalCorrectQuestions { get; private set; }
    public int TotalIncorrectQuestions { get; private set; }
    /// <summary>
    /// Before any data arrives, the multi-difficulty bar is visible, because Visible is the enum's
    /// default value, and the single bar is hidden; SetDefaults restores this same pairing.
    /// </summary>
    public Visibility SingleDifficultyVisibility { get; private set; } = Visibility.Collapsed;

    #endregion

    #region Constructor

    public CompletedTestCard()
    {
        InitializeComponent();
    }

    #endregion

    #region Property Changed Handlers

    private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CompletedTestCard card)
        {
            card.UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        // A cleared record blanks every text and zeroes every count, so the card does not keep the
        // previous test's values.
        if (TestData == null)
        {
            SetDefaults();
            this.Bindings.Update();
            return;
        }

        TestTitle = FormatCardTitle(TestData);
        DateTakenText = FormatDateTakenText(TestData.DateTaken);
        if (TestData.Subject == TestSubject.RCS)
        {
            // RCS reuses the three text lines for score, training mode and duration. The third
            // line is set here because the unanswered-question text below skips RCS.
            OverallGradeText = $"Locked ON Score: {TestData.AccuracyPercentage:0.0}%";
            QuestionsAnsweredText = $"Training Mode: {GetRcsTrainingModeLabel(TestData)}";
            QuestionsUnansweredText = $"Session Duration: {FormatDuration(TestData.TimeUsed)}";
        }
        else
        {
            OverallGradeText = $"Overall Grade: {TestData.AccuracyPercentage:0.0}%";
            QuestionsAnsweredText = $"Questions Answered: {TestData.QuestionsAnswered}";
        }

        // A QuestionCount of zero or less means the subject has no fixed length. In that case the
        // bar total falls back to the answered count and nothing counts as skipped. For example,
        // 40 expected and 35 answered gives 5 skipped, while 42 answered gives 0 because of the
        // Math.Max.
        int expectedQuestionCount = TestConfiguration.Get(TestData.Subject).QuestionCount;
        TotalExpectedQuestions = expectedQuestionCount > 0
            ? expectedQuestionCount
            : TestData.QuestionsAnswered;

        int skippedQuestions = expectedQuestionCount > 0
            ? Math.Max(0, expectedQuestionCount - TestData.QuestionsAnswered)
            : 0;

        if (TestData.Subject != TestSubject.RCS)
        {
            QuestionsUnansweredText = $"Unanswered Questions: {skippedQuestions}";
        }

        EasyCorrect = TestData.EasyQuestionsCorrect;
        EasyIncorrect = TestData.EasyQuestionsIncorrect;
        ModerateCorrect = TestData.ModerateQuestionsCorrect;
        ModerateIncorrect = TestData.ModerateQuestionsIncorrect;
        HardCorrect = TestData.HardQuestionsCorrect;
        HardIncorrect = TestData.HardQuestionsIncorrect;
        VeryHardCorrect = TestData.VeryHardQuestionsCorrect;
        VeryHardIncorrect = TestData.VeryHardQuestionsIncorrect;

        // These subjects show one combined correct/incorrect bar. The per-difficulty fields are
        // still assigned above, but only the multi-difficulty bar is left visible for other
        // subjects.
        bool useSingleDifficulty = TestData.Subject == TestSubject.MSC ||
                       TestData.Subject == TestSubject.GMC ||
                       TestData.Subject == TestSubject.READ ||
                       TestData.Subject == TestSubject.RBLC ||
                       TestData.Subject == TestSubject.RCS;
        MultiDifficultyVisibility = useSingleDifficulty ? Visibility.Collapsed : Visibility.Visible;
        SingleDifficultyVisibility = useSingleDifficulty ? Visibility.Visible : Visibility.Collapsed;

        if (useSingleDifficulty)
        {
            UpdateSingleDifficultyBar();
        }

        // Without this refresh, the bound elements keep showing the values from before this
        // update.
        this.Bindings.Update();
    }

    private void UpdateSingleDifficultyBar()
    {
        // This must run after UpdateDisplay has set TotalExpectedQuestions, which it copies as the
        // bar's capacity.
        TotalPossibleQuestions = TotalExpectedQuestions;
        int totalCorrect = Math.Max(0,
            TestData.EasyQuestionsCorrect +
            TestData.ModerateQuestionsCorrect +
            TestData.HardQuestionsCorrect +
            TestData.VeryHardQuestionsCorrect);
        int totalIncorrect = Math.Max(0,
            TestData.EasyQuestionsIncorrect +
            TestData.ModerateQuestionsIncorrect +
            TestData.HardQuestionsIncorrect +
            TestData.VeryHardQuestionsIncorrect);

        // Records with no per-difficulty breakdown fall back to the overall totals. For example,
        // 20 answered and 15 correct gives 15 correct and 5 incorrect; the incorrect count is
        // clamped at zero if the correct count exceeds the answered count.
        if (totalCorrect + totalIncorrect == 0 && TestData.QuestionsAnswered > 0)
        {
            totalCorrect = Math.Max(0, TestData.QuestionsCorrect);
            totalIncorrect = Math.Max(0, TestData.QuestionsAnswered - TestData.QuestionsCorrect);
        }

        TotalCorrectQuestions = totalCorrect;
        TotalIncorrectQuestions = totalIncorrect;
    }

    #endregion

    #region Formatting

    private static string FormatDateTakenText(DateTime dateTaken)
    {
        // An unset DateTime (its default value) shows as N/A instead of a formatted date.
        if (dateTaken == default)
            return "N/A";

        // The en-US culture is fixed so that the month abbreviation and the AM/PM marker do not
        // change with the user's locale.
        return dateTaken.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }

    private static string FormatCardTitle(CompletedTestData testData)
    {
        string title = testData.TestTitle?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(title))
        {
            return string.Empty;
        }

        // For standard question tests, the five characters of a trailing " Test" are cut off,
        // matched without regard to case. For example, "Reading Test" becomes "Reading".
        if (TestConfiguration.Get(testData.Subject).IsStandardQuestionTest &&
            title.EndsWith(" Test", StringComparison.OrdinalIgnoreCase))
        {
            return title[..^5];
        }

        return title;
    }

    private void SetDefaults()
    {
        TestTitle = string.Empty;
        DateTakenText = string.Empty;
        OverallGradeText = string.Empty;
        QuestionsAnsweredText = string.Empty;
        QuestionsUnansweredText = string.Empty;

        TotalExpectedQuestions = 0;
        EasyCorrect = 0;
        EasyIncorrect = 0;
        ModerateCorrect = 0;
        ModerateIncorrect = 0;
        HardCorrect = 0;
        HardIncorrect = 0;
        VeryHardCorrect = 0;
        VeryHardIncorrect = 0;
        MultiDifficultyVisibility = Visibility.Visible;

        SingleDifficultyVisibility = Visibility.Collapsed;
        TotalPossibleQuestions = 0;
        TotalCorrectQuestions = 0;
        TotalIncorrectQuestions = 0;
    }

    #endregion

    #region Event Handlers

    private void TestCard_Click(object sender, RoutedEventArgs e)
    {
        if (TestData == null)
            return;

        // RCS sessions have no review page, so the click does nothing.
        if (TestData.Subject == TestSubject.RCS)
        {
            return;
        }

        // Navigation happens only when the current window is the MainWindow; otherwise the click
        // is ignored.
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.NavigateToTestReviewFromUserProgress(TestData, TestData.TestTitle);
        }
    }

    private static string GetRcsTrainingModeLabel(CompletedTestData testData)
    {
        // The first SelectedSubjects token that starts with "Mode:" (in any case) supplies the
        // label, trimmed and upper-cased; for example, "mode: trk" gives "TRK". If no token
        // matches, the label is ATT.
        foreach (string token in testData.SelectedSubjects)
        {
            if (!token.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return token["Mode:".Length..].Trim().ToUpperInvariant();
        }

        return "ATT";
    }

    private static string FormatDuration(double totalSeconds)
    {
        // Negative durations clamp to zero, and halves round away from zero: 125.5 seconds becomes
        // 126, shown as "02:06". Minutes are not capped at 59, so 3700 seconds shows as "61:40".
        int seconds = (int)Math.Round(Math.Max(0, totalSeconds), MidpointRounding.AwayFromZero);
        int minutes = seconds / 60;
        int remaining = seconds % 60;
        return $"{minutes:00}:{remaining:00}";
    }

    #endregion
}
