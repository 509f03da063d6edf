/*
 * Runs a timed block-counting session in which the user answers each generated question by picking
 * a count from a 1–9 numpad. StartTest resets all per-run state, generates the questions and
 * starts a one-second countdown timer. Each numpad click records the answer and the time spent,
 * shows correct or incorrect sprites (and optionally the correct-answer image), waits, then
 * advances. The run ends after the last question is answered or when the countdown reaches zero.
 * FinishTest then builds a CompletedTestData from the answered questions only and raises
 * TestCompleted, while runVersion stops late async continuations from an older run from acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace AFOQTTBASPrep.Views;

public sealed partial class BlockCountingTestView : UserControl
{
    /// <summary>
    /// Pause after feedback before advancing; the longer delay applies whenever showing the correct
    /// answer is enabled, even when the tapped answer was right.
    /// </summary>
    private const int FeedbackDelayShowCorrectMs = 2200;
    private const int FeedbackDelayNoShowCorrectMs = 1000;
    /// <summary>
    /// Sprite files under this folder are named bc_numpad_{state}_{number}.png.
    /// </summary>
    private const string NumpadBasePath = "ms-appx:///Assets/SpecialTestImages/BC/Numpad/";

    private readonly BlockCountingQuestionService questionService = new();
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// Keyed by question index and holds the zero-based selected answer; only answered questions
    /// get an entry, so its count is the number answered.
    /// </summary>
    private readonly Dictionary<int, int> selectedAnswersByIndex = new();
    private readonly Dictionary<int, double> elapsedSecondsByIndex = new();
    /// <summary>
    /// Listed in order 1 to 9, so index n - 1 belongs to number n; numpadImages below follows the
    /// same order.
    /// </summary>
    private readonly List<Button> numberButtons;
    private readonly List<Image> numpadImages;

    private List<BlockCountingQuestion> questions = new();
    private int questionIndex;
    /// <summary>
    /// Overwritten by StartTest; this default only matches the initial "04:00" timer text.
    /// </summary>
    private TimeSpan remaining = TimeSpan.FromMinutes(4);
    private DateTime testStartUtc;
    private DateTime questionStartUtc;
    private bool _showCorrectAnswer = true;
    /// <summary>
    /// True from a click until the next question loads, so further clicks during feedback are
    /// ignored.
    /// </summary>
    private bool processingAnswer;
    /// <summary>
    /// Incremented by every StopTest; a click handler captures it before awaiting and abandons its
    /// work if it has changed.
    /// </summary>
    private int runVersion;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<CompletedTestData>? TestCompleted;

    public string PromptText { get; private set; } = string.Empty;
    public string QuestionProgressText { get; private set; } = "Question 0 of 0";
    public string TimerText { get; private set; } = "04:00";

    public BlockCountingTestView()
    {
        InitializeComponent();
        numberButtons = new List<Button>
        {
            Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
        };
        numpadImages = new List<Image>
        {
            NumpadImg1, NumpadImg2, NumpadImg3, NumpadImg4, NumpadImg5, NumpadImg6, NumpadImg7, NumpadImg8, NumpadImg9
        };
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += OnTimerTick;
        Loaded += OnViewLoaded;
        SizeChanged += OnViewSizeChanged;
    }

    /// <summary>
    /// With the default 270 seconds the timer starts at "04:30".
    /// </summary>
    public void StartTest(int questionCount = 30, int timeLimitSeconds = 270, bool showCorrectAnswer = true)
    {
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("simulator_started", new Dictionary<string, object?>
        {
            ["sim_type"] = "block_counting",
            ["input_method"] = "keyboard"
        });
        // Stopping first invalidates any click handler still awaiting from a previous run and
        // re-enables the buttons.
        StopTest();
        _showCorrectAnswer = showCorrectAnswer;
        questions = questionService.GenerateQuestions(questionCount);
        selectedAnswersByIndex.Clear();
        elapsedSecondsByIndex.Clear();
        questionIndex = 0;
        processingAnswer = false;
        testStartUtc = DateTime.UtcNow;
        questionStartUtc = testStartUtc;
        remaining = TimeSpan.FromSeconds(timeLimitSeconds);
        UpdateTimerText();
        LoadCurrentQuestion();
        timer.Start();
    }

    public void StopTest()
    {
        timer.Stop();
        runVersion++;
        processingAnswer = false;
        SetButtonsEnabled(true);
        _ = ResetNumpadSpritesAsync();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        StopTest();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void OnNumberClick(object sender, RoutedEventArgs e)
    {
        if (processingAnswer)
        {
            return;
        }

        // The button Tag carries its digit as a string, for example "7"; a missing or non-numeric
        // tag is ignored.
        if (sender is not Button button || button.Tag is not string tagValue || !int.TryParse(tagValue, out var tappedNumber))
        {
            return;
        }

        if (questionIndex < 0 || questionIndex >= questions.Count)
        {
            return;
        }

        processingAnswer = true;
        var version = runVersion;
        RecordElapsed();
        // Stored zero-based so it lines up with the "1".."9" answer list built later; tapping 7
        // stores 6.
        selectedAnswersByIndex[questionIndex] = tappedNumber - 1;
        var question = questions[questionIndex];
        // CorrectAnswer is the one-based number itself, so it is compared with the tapped digit
        // directly.
        var correct = tappedNumber == question.CorrectAnswer;

        SetButtonsEnabled(false);
        if (correct)
        {
            AudioService.Instance.PlayCorrect();
            await SetNumpadSpriteAsync(tappedNumber, "correct");
        }
        else
        {
            AudioService.Instance.PlayIncorrect();
            await SetNumpadSpriteAsync(tappedNumber, "incorrect");
            // Only when the question has an answer image: the correct key is lit, then the block
            // picture is swapped for that image.
            if (_showCorrectAnswer && question.CorrectAnswerImageName != null)
            {
                await SetNumpadSpriteAsync(question.CorrectAnswer, "correct");
                await ShowCorrectAnswerOverlayAsync(question.CorrectAnswerImageName);
            }
        }

        // The delay starts only after all sprite and overlay awaits have finished, so total
        // feedback time is longer than this constant.
        await Task.Delay(_showCorrectAnswer ? FeedbackDelayShowCorrectMs : FeedbackDelayNoShowCorrectMs);
        // If the test was stopped or restarted during the awaits, returning here leaves the new
        // run's state alone; StopTest has already cleared processingAnswer.
        if (version != runVersion)
        {
            return;
        }
        // On the last question, FinishTest calls StopTest, which clears processingAnswer.
        if (questionIndex >= questions.Count - 1)
        {
            FinishTest();
            return;
        }

        AudioService.Instance.PlayBeep();
        questionIndex++;
        questionStartUtc = DateTime.UtcNow;
        LoadCurrentQuestion();
        // Cleared only after the next question is loaded, so clicks during the delay never count
        // toward the wrong question.
        processingAnswer = false;
    }

    private void OnTimerTick(object? sender, object e)
    {
        // Time is counted by ticks, one second each, not by the wall clock.
        remaining -= TimeSpan.FromSeconds(1);
        if (remaining <= TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
            UpdateTimerText();
            UpdateTimerColor();
            // Keyed by the current index; BuildCompletedTest reports times only for indices that
            // also have a selected answer.
            RecordElapsed();
            FinishTest();
            return;
        }

        UpdateTimerText();
        UpdateTimerColor();
    }

    private void LoadCurrentQuestion()
    {
        if (questions.Count == 0 || questionIndex < 0 || questionIndex >= questions.Count)
        {
            return;
        }

        var question = questions[questionIndex];
        PromptText = question.Prompt;
        QuestionProgressText = $"Question {questionIndex + 1} of {questions.Count}";
        _ = SetBlockImageAsync(question.BlockImageName);
        // Restores full visibility in case an earlier correct-answer fade was left partway when
        // the run was stopped.
        BlockImage.Opacity = 1d;
        _ = ResetNumpadSpritesAsync();
        SetButtonsEnabled(true);
        // Bindings.Update pushes the changed text properties to the x:Bind bindings, since the
        // properties raise no change notification themselves.
        Bindings?.Update();
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        AdjustLayoutForScreenSize(ActualWidth, ActualHeight);
    }

    private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        AdjustLayoutForScreenSize(e.NewSize.Width, e.NewSize.Height);
    }

    private void AdjustLayoutForScreenSize(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Small if either side is under 1150x700, large only if both reach 1500x900, otherwise
        // medium; for example 1200x800 is medium, giving a 380 px panel and fonts 26, 34 and 34.
        var isSmall = width < 1150 || height < 700;
        var isLarge = width >= 1500 && height >= 900;

        var rightPanelWidth = isSmall ? 320 : isLarge ? 420 : 380;
        RightPanelColumn.Width = new GridLength(rightPanelWidth);
        RightPanelGrid.Margin = isSmall
            ? new Thickness(0, 16, 16, 16)
            : isLarge
                ? new Thickness(0, 24, 24, 24)
                : new Thickness(0, 20, 20, 20);

        PromptBorder.Padding = isSmall
            ? new Thickness(12, 8, 12, 8)
            : isLarge
                ? new Thickness(18, 12, 18, 12)
                : new Thickness(16, 10, 16, 10);

        PromptBorder.Margin = isSmall
            ? new Thickness(0, 8, 16, 6)
            : isLarge
                ? new Thickness(0, 14, 24, 10)
                : new Thickness(0, 12, 20, 8);

        var progressFontSize = isSmall ? 20 : isLarge ? 30 : 26;
        var timerFontSize = isSmall ? 26 : isLarge ? 40 : 34;
        var promptFontSize = isSmall ? 26 : isLarge ? 40 : 34;

        QuestionProgressLabel.FontSize = progressFontSize;
        TimerLabel.FontSize = timerFontSize;
        // The prompt size is applied only when the border's child is a TextBlock.
        if (PromptBorder.Child is TextBlock promptTextBlock)
        {
            promptTextBlock.FontSize = promptFontSize;
        }
    }

    private async Task SetNumpadSpriteAsync(int number, string state)
    {
        // Out-of-range numbers are silently ignored.
        if (number is < 1 or > 9)
        {
            return;
        }

        var image = numpadImages[number - 1];
        // For example, number 3 in state "correct" loads bc_numpad_correct_3.png.
        var path = $"{NumpadBasePath}bc_numpad_{state}_{number}.png";
        image.Source = await SpecialAssetLoader.LoadPackagedImageAsync(path);
    }

    /// <summary>
    /// Starts all nine loads at once; the returned task completes when every sprite is set.
    /// </summary>
    private Task ResetNumpadSpritesAsync()
    {
        var tasks = new Task[9];
        for (var i = 1; i <= 9; i++)
        {
            tasks[i - 1] = SetNumpadSpriteAsync(i, "unselected");
        }

        return Task.WhenAll(tasks);
    }

    private async Task ShowCorrectAnswerOverlayAsync(string imageName)
    {
        // Fades to 16% over 90 ms, swaps the image while dim, then fades back over 170 ms.
        await AnimateOpacityAsync(BlockImage, 0.16, 90);
        await SetBlockImageAsync(imageName);
        await AnimateOpacityAsync(BlockImage, 1, 170);
    }

    private async Task SetBlockImageAsync(string baseName)
    {
        var path = "ms-appx:///Assets/SpecialTestImages/BC/" + baseName + ".webp";
        BlockImage.Source = await SpecialAssetLoader.LoadPackagedImageWithWebpFallbackAsync(path);
    }

    private void UpdateTimerText()
    {
        // The cast truncates, so 270 seconds gives 4 minutes and Seconds gives 30, shown as
        // "04:30".
        var totalMinutes = (int)remaining.TotalMinutes;
        TimerText = $"{totalMinutes:00}:{remaining.Seconds:00}";
        Bindings?.Update();
    }

    private void UpdateTimerColor()
    {
        var totalSeconds = (int)remaining.TotalSeconds;
        // Orange from 59 down to 31 seconds and red at 30 or fewer; at 60 or more the colour is
        // left unchanged.
        if (totalSeconds < 60 && totalSeconds > 30)
        {
            TimerLabel.Foreground = (SolidColorBrush)Resources["BcTimerOrangeBrush"];
        }
        else if (totalSeconds <= 30)
        {
            TimerLabel.Foreground = (SolidColorBrush)Resources["BcTimerRedBrush"];
        }
    }

    private void RecordElapsed()
    {
        var elapsed = (DateTime.UtcNow - questionStartUtc).TotalSeconds;
        // Clamped to zero in case the system clock moved backwards.
        elapsedSecondsByIndex[questionIndex] = Math.Max(0, elapsed);
    }

    private void FinishTest()
    {
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("simulator_completed", new Dictionary<string, object?>
        {
            ["sim_type"] = "block_counting"
        });
        StopTest();
        TestCompleted?.Invoke(this, BuildCompletedTest());
    }

    private CompletedTestData BuildCompletedTest()
    {
        var completedAt = DateTime.UtcNow;
        // Measured by the wall clock from StartTest, not from the timer's tick count.
        var elapsed = completedAt - testStartUtc;
        var timeUsedSeconds = elapsed.TotalSeconds;

        // Sorted so the question results are listed in question order regardless of dictionary
        // order.
        var sortedAnswerIndices = selectedAnswersByIndex.Keys.OrderBy(index => index).ToList();
        var questionsAnswered = sortedAnswerIndices.Count;

        var result = new CompletedTestData
        {
            Subject = TestSubject.BlockCounting,
            QuestionsAnswered = questionsAnswered,
            SelectedSubjects = [TestSubject.BlockCounting.ToString()],
            DateTaken = completedAt.ToLocalTime(),
            TimeUsed = Math.Max(0, timeUsedSeconds),
            AverageTimeToAnswerQuestions = questionsAnswered == 0 ? 0 : Math.Max(0, timeUsedSeconds) / questionsAnswered,
            IsBlockCountingTest = true
        };

        var correctCount = 0;
        foreach (var questionIndexKey in sortedAnswerIndices)
        {
            var question = questions[questionIndexKey];
            var selectedIndex = selectedAnswersByIndex[questionIndexKey];
            // Converted to zero-based to match selectedIndex and the Answers list.
            var correctIndex = question.CorrectAnswer - 1;
            var options = Enumerable.Range(1, 9).Select(value => value.ToString()).ToList();
            // Index 2 becomes "BC-03"; D2 pads to two digits.
            var hash = $"BC-{questionIndexKey + 1:D2}";

            var qr = new CompletedQuestionResult
            {
                QuestionId = hash,
                QuestionText = question.Prompt,
                Answers = options,
                CorrectAnswerIndex = correctIndex,
                SelectedAnswerIndex = selectedIndex,
                Difficulty = QuestionDifficulty.Moderate
            };
            result.QuestionResults.Add(qr);
            // Correct and incorrect tallies follow qr.IsCorrect, and every question is counted as
            // moderate difficulty.
            if (qr.IsCorrect)
            {
                correctCount++;
                result.CorrectlyAnsweredQuestionHashes.Add(hash);
                result.ModerateQuestionsCorrect++;
            }
            else
            {
                result.IncorrectlyAnsweredQuestionHashes.Add(hash);
                result.ModerateQuestionsIncorrect++;
            }

            // Falls back to 0 when no time was recorded for this index.
            result.QuestionAnswerTimes[hash] = elapsedSecondsByIndex.TryGetValue(questionIndexKey, out var seconds) ? seconds : 0;
        }

        result.QuestionsCorrect = correctCount;
        return result;
    }

    private void SetButtonsEnabled(bool enabled)
    {
        foreach (var button in numberButtons)
        {
            button.IsEnabled = enabled;
        }
    }

    private static async Task AnimateOpacityAsync(UIElement element, double toOpacity, int durationMs)
    {
        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            To = toOpacity,
            Duration = TimeSpan.FromMilliseconds(durationMs)
        };
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        storyboard.Begin();
        // Waits the same duration rather than the storyboard's Completed event, so the method
        // returns about when the animation ends.
        await Task.Delay(durationMs);
    }
}
