/*
 * Runs a timed block-counting test inside a WinUI user control. StartTest generates the questions,
 * clears per-run state and starts a one-second countdown. Each numpad click records the answer and
 * the time spent, shows correct or incorrect sprites (and optionally the correct-answer image),
 * waits a feedback delay, then moves on or finishes. The test ends on the last answer or when the
 * countdown reaches zero. FinishTest builds a CompletedTestData from the attempted questions,
 * completes the analytics run and raises TestCompleted. StopTest is the shared teardown for
 * restart, back navigation and finishing.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class BlockCountingTestView : UserControl
    {
        public event EventHandler NavigateBackRequested;
        /// <summary>
        /// Raised only from FinishTest; when nothing is subscribed, the results are not built and
        /// the analytics run is not completed.
        /// </summary>
        public event EventHandler<CompletedTestData> TestCompleted;
        /// <summary>
        /// A new run is created on each StartTest. FinishTest detaches it before calling StopTest,
        /// so StopTest's Cancel does not hit the run that is about to be completed.
        /// </summary>
        private SimulatorAnalyticsRun analyticsRun;

        private readonly BlockCountingQuestionService questionService = new();
        private readonly DispatcherTimer timer = new();
        /// <summary>
        /// Maps question index to a zero-based answer index, so button 5 is stored as 4. Only the
        /// keys present here count as attempted questions in the results.
        /// </summary>
        private readonly Dictionary<int, int> selectedAnswersByIndex = [];
        /// <summary>
        /// Seconds spent per question index, written by RecordElapsed. A question that was still
        /// open when time ran out gets an entry here but is left out of the results, because it has
        /// no answer key.
        /// </summary>
        private readonly Dictionary<int, double> elapsedSecondsByIndex = [];

        private List<BlockCountingQuestion> questions = [];
        private int questionIndex;
        /// <summary>
        /// Only meaningful before the first StartTest, which overwrites it with timeLimitSeconds.
        /// </summary>
        private TimeSpan remaining = TimeSpan.FromMinutes(4);
        private DateTime testStartUtc;
        private DateTime questionStartUtc;
        /// <summary>
        /// Set before the first await in OnNumberClick, so clicks made during feedback are ignored.
        /// </summary>
        private bool processingAnswer;
        /// <summary>
        /// Cleared by StopTest. It is checked after the feedback delay so a stopped session does
        /// not advance, and in FinishTest so that finishing runs at most once.
        /// </summary>
        private bool _sessionActive;
        private bool _showCorrectAnswer = true;
        private const int FeedbackDelayShowCorrectMs = 2200;
        private const int FeedbackDelayNoShowCorrectMs = 1000;
        /// <summary>
        /// Lets StopTest or a newer answer cancel a pending feedback delay.
        /// </summary>
        private CancellationTokenSource _answerDelayCts;

        public string PromptText { get; private set; } = string.Empty;
        public string QuestionProgressText { get; private set; } = "Question 0 of 0";
        public string TimerText { get; private set; } = "04:00";

        private const string NumpadBasePath = "ms-appx:///Assets/SpecialTestImages/BC/Numpad/";
        /// <summary>
        /// Index i holds the control for digit i + 1; SetNumpadSpriteAsync and the button Tags rely
        /// on this ordering.
        /// </summary>
        private readonly List<Button> numberButtons;
        private readonly List<Image> numpadImages;

        public BlockCountingTestView()
        {
            InitializeComponent();

            // List order must match the digits 1 to 9, because sprites are looked up by number -
            // 1.
            numberButtons = [Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9];
            numpadImages = [NumpadImg1, NumpadImg2, NumpadImg3, NumpadImg4, NumpadImg5, NumpadImg6, NumpadImg7, NumpadImg8, NumpadImg9];

            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += OnTimerTick;
            
            // Handle responsive layout on load and window resize
            Loaded += OnViewLoaded;
            SizeChanged += OnViewSizeChanged;
        }

        /// <summary>
        /// The default of 270 seconds shows as 04:30. StopTest runs first, so restarting mid-test
        /// cancels any pending delay and any old analytics run before state is cleared.
        /// </summary>
        public void StartTest(int questionCount = 30, int timeLimitSeconds = 270, bool showCorrectAnswer = true)
        {
            StopTest();
            _sessionActive = true;
            _showCorrectAnswer = showCorrectAnswer;
            questions = questionService.GenerateQuestions(questionCount);
            selectedAnswersByIndex.Clear();
            elapsedSecondsByIndex.Clear();

            questionIndex = 0;
            processingAnswer = false;
            testStartUtc = DateTime.UtcNow;
            questionStartUtc = testStartUtc;
            // The analytics run is created per session and reports its schema events through the
            // shared session reporter.
            analyticsRun = new SimulatorAnalyticsRun(
                "block_counting",
                null,
                (name, values) => AFOQTTBASPrep.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(name, values));
            remaining = TimeSpan.FromSeconds(timeLimitSeconds);

            UpdateTimerText();
            LoadCurrentQuestion();
            // The timer starts only after the first question is loaded, so the first tick comes
            // one second into the test.
            timer.Start();
        }

        public void StopTest()
        {
            _sessionActive = false;
            // Cancelling makes the awaiting OnNumberClick land in its catch block and return
            // without advancing.
            _answerDelayCts?.Cancel();
            _answerDelayCts = null;
            analyticsRun?.Cancel();
            timer.Stop();
            processingAnswer = false;
            // Buttons are re-enabled and sprites reset without awaiting the image loads.
            SetButtonsEnabled(true);
            _ = ResetNumpadSpritesAsync();
        }

        private async void OnBackClick(object sender, RoutedEventArgs e)
        {
            // The confirmation appears only during an active session; if the user declines, the
            // test keeps running.
            if (_sessionActive && !await FullAfoqtSpecialTestLeave.ShouldExitSubtestAsync(XamlRoot))
                return;
            StopTest();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void OnNumberClick(object sender, RoutedEventArgs e)
        {
            // Each button's Tag must hold its digit as a string; clicks without a parsable Tag are
            // ignored.
            if (processingAnswer || sender is not Button button || button.Tag is not string number || !int.TryParse(number, out var selectedNumber))
            {
                return;
            }

            if (questionIndex < 0 || questionIndex >= questions.Count)
            {
                return;
            }

            processingAnswer = true;
            // Time is measured from questionStartUtc up to the click, before any feedback delay is
            // added.
            RecordElapsed();
            selectedAnswersByIndex[questionIndex] = selectedNumber - 1;

            var question = questions[questionIndex];
            var isCorrect = selectedNumber == question.CorrectAnswer;

            SetButtonsEnabled(false);
            if (isCorrect)
            {
                AudioService.Instance.PlayCorrect();
                await SetNumpadSpriteAsync(selectedNumber, state: "correct");
            }
            else
            {
                AudioService.Instance.PlayIncorrect();
                await SetNumpadSpriteAsync(selectedNumber, state: "incorrect");
                if (_showCorrectAnswer)
                {
                    // An incorrect answer with no CorrectAnswerImageName shows only the red
                    // sprite, without highlighting the correct digit.
                    if (question.CorrectAnswerImageName != null)
                    {
                        await SetNumpadSpriteAsync(question.CorrectAnswer, state: "correct");
                        await ShowCorrectAnswerOverlayAsync(question.CorrectAnswerImageName);
                    }
                }
            }

            // Any earlier pending delay is cancelled so that only the latest answer drives
            // advancement.
            _answerDelayCts?.Cancel();
            _answerDelayCts = new CancellationTokenSource();
            var token = _answerDelayCts.Token;

            // 2200 ms when the correct answer may be shown, otherwise 1000 ms; the choice follows
            // the setting, not whether this answer was wrong.
            var delayMs = _showCorrectAnswer ? FeedbackDelayShowCorrectMs : FeedbackDelayNoShowCorrectMs;
            try
            {
                await Task.Delay(delayMs, token);
            }
            catch (TaskCanceledException)
            {
                processingAnswer = false;
                return;
            }

            // The timer or back navigation may have ended the session during the delay; in that
            // case this click must not load a new question.
            if (!_sessionActive)
            {
                processingAnswer = false;
                return;
            }

            // After the last question the test finishes straight away, with no beep or reload.
            if (questionIndex >= questions.Count - 1)
            {
                FinishTest();
                return;
            }

            // Play beep transition before showing next question
            AudioService.Instance.PlayBeep();

            questionIndex++;
            questionStartUtc = DateTime.UtcNow;
            LoadCurrentQuestion();
            // Cleared only after LoadCurrentQuestion has reset the sprites and re-enabled the
            // buttons.
            processingAnswer = false;
        }

        private void OnTimerTick(object sender, object e)
        {
            // The remaining time counts ticks, one second each, rather than reading the clock.
            remaining -= TimeSpan.FromSeconds(1);
            if (remaining <= TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
                UpdateTimerText();
                UpdateTimerColor();
                // The open question's time is recorded before finishing. It appears in results
                // only if that question was answered.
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
            // Restores full opacity in case the correct-answer overlay left the image dimmed.
            BlockImage.Opacity = 1;

            _ = ResetNumpadSpritesAsync();
            SetButtonsEnabled(true);
            // Refreshes the compiled bindings, because PromptText and QuestionProgressText raise
            // no change notifications.
            Bindings.Update();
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
            // This skips calls made before the control has been measured.
            if (width <= 0 || height <= 0)
                return;

            // Classify screen size
            bool isSmallScreen = width < 1150 || height < 700;
            // Example: 1200x800 is neither small (under 1150 wide or under 700 high) nor large (at
            // least 1500x900), so it gets the middle values such as a 380 px panel.
            bool isLargeScreen = width >= 1500 && height >= 900;
            
            // Adjust right panel width
            int rightPanelWidth = isSmallScreen ? 320 : (isLargeScreen ? 420 : 380);
            RightPanelColumn.Width = new GridLength(rightPanelWidth);

            // Adjust panel margins
            RightPanelGrid.Margin = isSmallScreen 
                ? new Thickness(0, 16, 16, 16) 
                : (isLargeScreen ? new Thickness(0, 24, 24, 24) : new Thickness(0, 20, 20, 20));

            // Adjust prompt border padding
            PromptBorder.Padding = isSmallScreen 
                ? new Thickness(12, 8, 12, 8) 
                : (isLargeScreen ? new Thickness(18, 12, 18, 12) : new Thickness(16, 10, 16, 10));

            // Adjust prompt border margins
            PromptBorder.Margin = isSmallScreen 
                ? new Thickness(0, 8, 16, 6) 
                : (isLargeScreen ? new Thickness(0, 14, 24, 10) : new Thickness(0, 12, 20, 8));

            // Adjust font sizes
            int progressFontSize = isSmallScreen ? 20 : (isLargeScreen ? 30 : 26);
            int timerFontSize = isSmallScreen ? 26 : (isLargeScreen ? 40 : 34);
            int promptFontSize = isSmallScreen ? 26 : (isLargeScreen ? 40 : 34);

            QuestionProgressLabel.FontSize = progressFontSize;
            TimerLabel.FontSize = timerFontSize;
            
            // Find and adjust prompt text
            if (PromptBorder.Child is TextBlock promptTextBlock)
            {
                promptTextBlock.FontSize = promptFontSize;
            }
        }

        private async Task SetNumpadSpriteAsync(int number, string state)
        {
            // Numbers outside 1 to 9 are ignored, so an out-of-range CorrectAnswer shows no
            // sprite.
            if (number < 1 || number > 9)
            {
                return;
            }

            var image = numpadImages[number - 1];
            // Example: number 3 with state "correct" gives bc_numpad_correct_3.png.
            var imagePath = $"{NumpadBasePath}bc_numpad_{state}_{number}.png";
            image.Source = await SpecialAssetLoader.LoadPackagedImageAsync(imagePath);
        }

        private Task ResetNumpadSpritesAsync()
        {
            // All nine sprite loads start at once, and the returned task completes when every one
            // has finished.
            var tasks = new Task[9];
            for (var i = 1; i <= 9; i++)
            {
                tasks[i - 1] = SetNumpadSpriteAsync(i, "unselected");
            }
            return Task.WhenAll(tasks);
        }

        private async Task ShowCorrectAnswerOverlayAsync(string imageName)
        {
            // Dims the image for 90 ms, swaps in the answer image, then fades it back over 170 ms,
            // about 260 ms in total.
            await AnimateOpacityAsync(BlockImage, 0.16, durationMs: 90);
            await SetBlockImageAsync(imageName);
            await AnimateOpacityAsync(BlockImage, 1.0, durationMs: 170);
        }

        private async Task SetBlockImageAsync(string baseName)
        {
            var imagePath = $"ms-appx:///Assets/SpecialTestImages/BC/{baseName}.webp";
            BlockImage.Source = await SpecialAssetLoader.LoadPackagedImageWithWebpFallbackAsync(imagePath);
        }

        private void UpdateTimerText()
        {
            // The cast truncates: 270 seconds gives 4 minutes plus Seconds = 30, shown as "04:30".
            var minutes = (int)remaining.TotalMinutes;
            TimerText = $"{minutes:00}:{remaining.Seconds:00}";
            Bindings.Update();
        }

        private void UpdateTimerColor()
        {
            // From 59 to 31 seconds the timer is orange, and at 30 or fewer it is red; above 59
            // the brush is left unchanged.
            var secondsRemaining = (int)remaining.TotalSeconds;
            
            // Last minute (< 60 seconds, > 30 seconds) - Orange
            if (secondsRemaining < 60 && secondsRemaining > 30)
            {
                TimerLabel.Foreground = (SolidColorBrush)Resources["BcTimerOrangeBrush"];
            }
            // Last 30 seconds - Red
            else if (secondsRemaining <= 30)
            {
                TimerLabel.Foreground = (SolidColorBrush)Resources["BcTimerRedBrush"];
            }
            // Else remains the default color
        }

        private void RecordElapsed()
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - questionStartUtc).TotalSeconds;
            // Clamped so that a backward clock adjustment cannot record a negative time.
            elapsedSecondsByIndex[questionIndex] = Math.Max(0, elapsed);
        }

        private void FinishTest()
        {
            if (!_sessionActive)
                return;

            // The run is taken and the field cleared before StopTest, so StopTest's
            // analyticsRun?.Cancel() sees null.
            var run = analyticsRun;
            analyticsRun = null;
            StopTest();
            if (TestCompleted != null)
            {
                var completed = BuildCompletedTest();
                run?.Complete(completed.TimeUsed, SimulatorAnalyticsRun.QuestionScore(
                    completed.QuestionsCorrect, completed.QuestionsAnswered));
                TestCompleted.Invoke(this, completed);
            }
        }

        private CompletedTestData BuildCompletedTest()
        {
            var now = DateTime.UtcNow;
            // TimeUsed is the whole test duration. The average divides it by the attempted count
            // rather than summing per-question times: for example, 120 s with 30 answers gives 4
            // s.
            var elapsedSeconds = (now - testStartUtc).TotalSeconds;

            // Only record questions that were actually attempted
            var attemptedIndices = selectedAnswersByIndex.Keys.OrderBy(index => index).ToList();
            var attemptedCount = attemptedIndices.Count;

            var completedData = new CompletedTestData
            {
                Subject = TestSubject.BlockCounting,
                QuestionsAnswered = attemptedCount,
                DateTaken = now.ToLocalTime(),
                TimeUsed = Math.Max(0, elapsedSeconds),
                AverageTimeToAnswerQuestions = attemptedCount == 0
                    ? 0
                    : Math.Max(0, elapsedSeconds) / attemptedCount,
                IsBlockCountingTest = true,
                SelectedSubjects = [nameof(TestSubject.BlockCounting)]
            };

            var correctCount = 0;
            foreach (var questionIndex in attemptedIndices)
            {
                var question = questions[questionIndex];
                var selectedAnswerIndex = selectedAnswersByIndex[questionIndex];
                // CorrectAnswer is 1-based, so it is shifted to match the zero-based stored
                // selection.
                var correctAnswerIndex = question.CorrectAnswer - 1;
                var answers = Enumerable.Range(1, 9).Select(v => v.ToString()).ToList();
                // The ID is built from position, not content: index 0 becomes "BC-01" and index 9
                // becomes "BC-10".
                var questionHash = $"BC-{questionIndex + 1:D2}";

                var questionResult = new CompletedQuestionResult
                {
                    QuestionId = questionHash,
                    QuestionText = question.Prompt,
                    Answers = answers,
                    CorrectAnswerIndex = correctAnswerIndex,
                    SelectedAnswerIndex = selectedAnswerIndex,
                    Difficulty = QuestionDifficulty.Moderate
                };

                completedData.QuestionResults.Add(questionResult);

                // Correctness is taken from the result object's IsCorrect, and every question
                // counts toward the Moderate totals.
                if (questionResult.IsCorrect)
                {
                    correctCount++;
                    completedData.CorrectlyAnsweredQuestionHashes.Add(questionHash);
                    completedData.ModerateQuestionsCorrect++;
                }
                else
                {
                    completedData.IncorrectlyAnsweredQuestionHashes.Add(questionHash);
                    completedData.ModerateQuestionsIncorrect++;
                }

                // Falls back to 0 when no elapsed time was recorded for this index.
                completedData.QuestionAnswerTimes[questionHash] = elapsedSecondsByIndex.TryGetValue(questionIndex, out var elapsed) ? elapsed : 0;
            }

            completedData.QuestionsCorrect = correctCount;
            return completedData;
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
            // Awaits a delay of the same length instead of the storyboard's Completed event, so it
            // returns roughly when the animation ends.
            await Task.Delay(durationMs);
        }
    }
}
