/*
 * Runs one timed multiple-choice test inside a user control. StartTestAsync loads the questions
 * for a subject, picks a subset and resets the per-question dictionaries, then starts a one-second
 * countdown. Tapping an answer cell records its index against the current question position. The
 * Next button either moves to the next question or finishes the test, and finishing builds a
 * CompletedTestData result and raises NavigateToTestReviewRequested. Text size is kept in step
 * with a shared sync service and a custom-drawn vertical slider. Answer-matrix fitting is deferred
 * to the dispatcher and merged so that many layout triggers cause one fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI.Text;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class StandardTestView : UserControl
    {
        private readonly QuestionLoaderService questionLoaderService = new QuestionLoaderService();
        /// <summary>
        /// Built in the constructor from the data service passed to it. It chooses which loaded
        /// questions make up this test.
        /// </summary>
        private readonly QuestionSelectionService questionSelectionService;
        /// <summary>
        /// Ticks once per second on the UI thread. Each tick subtracts one second from
        /// remainingTime and finishes the test when it reaches zero.
        /// </summary>
        private readonly DispatcherTimer countdownTimer = new DispatcherTimer();
        private readonly List<TestQuestion> currentQuestions = new List<TestQuestion>();
        /// <summary>
        /// Maps a position in currentQuestions to the answer cell index the user chose (the cell's
        /// Tag). A missing key means the question is unanswered, and BuildCompletedTestData then
        /// reports it as -1.
        /// </summary>
        private readonly Dictionary<int, int> selectedAnswersByQuestionIndex = new Dictionary<int, int>();
        /// <summary>
        /// Seconds spent per question position. A value is written only when the user leaves that
        /// question with Next or when time runs out on it.
        /// </summary>
        private readonly Dictionary<int, double> elapsedSecondsByQuestionIndex = new Dictionary<int, double>();
        /// <summary>
        /// Holds the answer cells in the same order as the question's answer options, so list index
        /// i matches cell Tag i.
        /// </summary>
        private List<AnswerCellControl> currentAnswerCells = new List<AnswerCellControl>();

        private TestSubject activeSubject;
        private int currentQuestionIndex;
        private DateTime testStartUtc;
        private DateTime currentQuestionStartUtc;
        private TimeSpan remainingTime;
        /// <summary>
        /// Gates the answer, Next and tick handlers. Only StartTestAsync sets it true, and
        /// StopCurrentTest clears it.
        /// </summary>
        private bool testRunning;

        /// <summary>
        /// A factor of 1.0 corresponds to slider value 100, so the slider range 50 to 150 maps to
        /// 0.5 to 1.5.
        /// </summary>
        private double currentTextScaleFactor = 1.0;
        /// <summary>
        /// isThumbDragging, initialPointerY and initialThumbBottom are captured on pointer press
        /// and read on each pointer move of the slider thumb.
        /// </summary>
        private bool isThumbDragging;
        private double initialPointerY;
        private double initialThumbBottom;
        /// <summary>
        /// A one-shot timer that collapses the slider popup. It is replaced each time it is reset,
        /// so at most one is live.
        /// </summary>
        private DispatcherQueueTimer sliderAutoHideTimer;
        private readonly LandscapeLayoutPreferences layoutPreferences = LandscapeLayoutPreferences.Instance;
        private readonly SplitLayoutController splitLayout;
        /// <summary>
        /// Set while a matrix fit is queued on the dispatcher. Further requests before it runs are
        /// dropped, so many requests lead to one fit.
        /// </summary>
        private bool matrixFitPending;

        public event EventHandler NavigateBackRequested;
        public event EventHandler<CompletedTestData> NavigateToTestReviewRequested;

        /// <summary>
        /// Plain auto-properties raise no change notification, so the bound UI picks up new values
        /// only when Bindings.Update() runs.
        /// </summary>
        public string TestTitle { get; private set; } = string.Empty;

        public string QuestionText { get; private set; } = string.Empty;

        public string ProgressText { get; private set; } = string.Empty;

        public string RemainingTimeText { get; private set; } = "00:00";

        /// <summary>
        /// InitializeComponent must run before SplitLayoutController is built, because the named
        /// elements passed to it are unset until then.
        /// </summary>
        public StandardTestView(StandardTestDataService dataService)
        {
            questionSelectionService = new QuestionSelectionService(dataService);

            InitializeComponent();
            splitLayout = new SplitLayoutController(
                ContentHostGrid,
                QuestionScrollViewer,
                AnswersHostGrid,
                HorizontalDivider,
                VerticalDividerGrip,
                QuestionRichTextBlock,
                DispatcherQueue);

            // A one-second interval matches the fixed one-second decrement in
            // OnCountdownTimerTick.
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += OnCountdownTimerTick;

            // Each Loaded subscribes to the text size sync service, and the matching Unloaded
            // unsubscribes. This keeps the singleton from holding handlers while the view is out
            // of the tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {

            // Reads the shared percentage into currentTextScaleFactor before the slider is
            // positioned from it.
            RefreshTextSizeFromSyncService();


            if (TextSizeSlider != null)
            {
                // The handler is detached while the value is set, so loading does not re-broadcast
                // the same size to the sync service or re-render the content.
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = currentTextScaleFactor * 100.0;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
                UpdateSliderVisualElements(currentTextScaleFactor * 100.0);
            }

    
            // Paired with the removal in OnUnloaded. Lets size changes made elsewhere flow into
            // this view.
            TextSizeSliderSyncService.Instance.TextSizeChanged += OnLessonTextSizeChanged;

            if (RootGrid != null)
            {
                UpdateNavigationButtonWidthsFromAnswersPane();
            }

            // The answers pane may only now have real sizes, so a matrix fit is queued.
            ScheduleMatrixAnswerFit();
        }

        /// <summary>
        /// ConnectedTextSize is a percentage. For example, 120 becomes a scale factor of 1.2.
        /// </summary>
        private void RefreshTextSizeFromSyncService()
        {
            double liveSize = TextSizeSliderSyncService.Instance.ConnectedTextSize;
            currentTextScaleFactor = liveSize / 100.0;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {

            // Without this, the singleton would keep calling into this view after it leaves the
            // tree.
            TextSizeSliderSyncService.Instance.TextSizeChanged -= OnLessonTextSizeChanged;


            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }


            // Stops a pending auto-hide so its tick does not fire after the view is unloaded.
            CancelSliderAutoHideTimer();
        }

        /// <summary>
        /// Applies a size change broadcast by another view: it moves the slider and rescales the
        /// question and answers in place.
        /// </summary>
        private void OnLessonTextSizeChanged(object sender, double newSize)
        {

            // OnTextSizeSliderValueChanged passes this view as the sender, so this check drops the
            // echo of its own broadcast.
            if (ReferenceEquals(sender, this))
                return;

            currentTextScaleFactor = newSize / 100.0;

            if (TextSizeSlider != null)
            {
                // The handler is detached so that moving the slider here does not broadcast the
                // size back to the sync service.
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = newSize;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            }

            UpdateSliderVisualElements(newSize);
            UpdateTestContentTextSizes();
        }

        /// <summary>
        /// Subtracts 48 px of padding and clamps the result to 120–280. For example, 300 gives 252,
        /// 150 gives 102 which is raised to 120, and 600 gives 552 which is lowered to 280. Zero or
        /// negative widths, such as those of an unmeasured pane, are ignored.
        /// </summary>
        private void UpdateNavigationButtonWidths(double containerWidth)
        {
            if (containerWidth <= 0 || NextQuestionButton == null)
                return;

            double availableWidth = containerWidth - 48;
            double buttonWidth = Math.Min(280, Math.Max(120, availableWidth));
            NextQuestionButton.Width = buttonWidth;
        }

        private void UpdateNavigationButtonWidthsFromAnswersPane()
        {
            // Falls back to the whole root width when the answers pane is unavailable.
            if (AnswersHostGrid == null)
            {
                UpdateNavigationButtonWidths(RootGrid?.ActualWidth ?? 0);
                return;
            }

            UpdateNavigationButtonWidths(AnswersHostGrid.ActualWidth);
        }

        /// <summary>
        /// Starts a test in this order: stop any running test, clear the screen, load and select
        /// questions, reset the timing state, then show the first question and start the countdown.
        /// If no questions come back, the view shows an empty state and testRunning stays false.
        /// </summary>
        public async System.Threading.Tasks.Task StartTestAsync(TestSubject subject)
        {
            // Stops the previous countdown first, so an old tick cannot act on state that is being
            // reset during the awaits below.
            StopCurrentTest();
            ClearUIImmediately();


            // Reapplies the layout mode before new content is placed.
            splitLayout.RefreshLayout();

            activeSubject = subject;
            TestConfigurationInfo config = TestConfiguration.Get(subject);
            TestTitle = config.Title;

            // All per-question state is keyed by position, so it must be cleared together with the
            // question list.
            currentQuestions.Clear();
            selectedAnswersByQuestionIndex.Clear();
            elapsedSecondsByQuestionIndex.Clear();


            ShowLoadingState();

            // testRunning is false while this await runs, so taps and timer ticks that arrive
            // meanwhile are ignored.
            List<TestQuestion> allAvailableQuestions = await questionLoaderService.LoadQuestionsAsync(subject);

            if (allAvailableQuestions.Count > 0)
            {
                // Math.Max(1, …) requests at least one question even if the configured count is
                // zero or negative.
                List<TestQuestion> selectedQuestions = await questionSelectionService.SelectQuestionsAsync(
                    allAvailableQuestions,
                    subject,
                    Math.Max(1, config.QuestionCount));
                currentQuestions.AddRange(selectedQuestions);
            }


            HideLoadingState();

            // Nothing usable was loaded. testRunning stays false, so Next and the answer cells do
            // nothing, and Bindings.Update pushes the "0/0" and "00:00" labels.
            if (currentQuestions.Count == 0)
            {



                DisplayNoQuestionsState();
                testRunning = false;
                Bindings.Update();
                return;
            }

            currentQuestionIndex = 0;
            // For example, a 15-minute limit gives 900 one-second ticks before the test completes
            // automatically.
            remainingTime = TimeSpan.FromMinutes(config.TimeLimitMinutes);
            testStartUtc = DateTime.UtcNow;
            // The first question's timer starts at the same moment as the whole test.
            currentQuestionStartUtc = testStartUtc;
            testRunning = true;

            // Called without await, so reporting does not delay the start of the test.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "test_started",
                new Dictionary<string, object>
                {
                    ["test_type"] = AnalyticsTestTypeKey(subject),
                    ["question_count"] = currentQuestions.Count,
                });

            UpdateRemainingTimeLabel();


            // Read again because the shared size may have changed while questions were loading.
            RefreshTextSizeFromSyncService();

            // The first question is rendered before the countdown starts, so the first tick never
            // runs against an empty screen.
            LoadCurrentQuestion();
            countdownTimer.Start();
        }

        /// <summary>
        /// Removes the previous test's question, answer cells and navigation buttons right away, so
        /// stale content is not visible during loading. Failures are swallowed so that starting a
        /// test is never blocked.
        /// </summary>
        private void ClearUIImmediately()
        {
            try
            {
                if (QuestionRichTextBlock != null)
                {
                    QuestionRichTextBlock.Blocks.Clear();
                }

                if (AnswersGrid != null)
                {
                    AnswersGrid.Children.Clear();
                    AnswersGrid.RowDefinitions.Clear();
                    AnswersGrid.ColumnDefinitions.Clear();
                }

                currentAnswerCells.Clear();


                if (NextQuestionButton != null)
                {
                    NextQuestionButton.Visibility = Visibility.Collapsed;
                    NextQuestionButton.IsEnabled = false;
                }

                if (NavigationButtonsPanel != null)
                {
                    NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                }


            }
            catch
            {

            }
        }

        /// <summary>
        /// Replaces the question text with a gray italic placeholder and empties the answers grid
        /// while loading runs.
        /// </summary>
        private void ShowLoadingState()
        {
            try
            {
                if (QuestionRichTextBlock != null)
                {
                    QuestionRichTextBlock.Blocks.Clear();
                    var loadingParagraph = new Paragraph();
                    var loadingRun = new Run { Text = "Loading test questions..." };
                    loadingRun.FontStyle = FontStyle.Italic;
                    loadingRun.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Gray);
                    loadingParagraph.Inlines.Add(loadingRun);
                    QuestionRichTextBlock.Blocks.Add(loadingParagraph);
                }


                if (AnswersGrid != null)
                {
                    AnswersGrid.Children.Clear();
                }
            }
            catch
            {

            }
        }

        private void HideLoadingState()
        {

        }

        /// <summary>
        /// Shows the empty-state message and zeroed labels. The caller runs Bindings.Update
        /// afterwards.
        /// </summary>
        private void DisplayNoQuestionsState()
        {

            if (QuestionRichTextBlock != null)
            {
                QuestionRichTextBlock.Blocks.Clear();
                var paragraph = new Paragraph();
                var run = new Run { Text = "No questions are available for this test yet." };
                paragraph.Inlines.Add(run);
                QuestionRichTextBlock.Blocks.Add(paragraph);
            }

            ProgressText = "0/0";
            RemainingTimeText = "00:00";


            if (AnswersGrid != null)
            {
                AnswersGrid.Children.Clear();
            }


            if (NextQuestionButton != null)
            {
                NextQuestionButton.IsEnabled = false;
                NextQuestionButton.Content = "Next Question";
            }
        }

        /// <summary>
        /// Only halts the countdown and clears the flag. The answers and timings stay in place,
        /// which lets CompleteTest call this first and still build its result from them.
        /// </summary>
        public void StopCurrentTest()
        {
            testRunning = false;
            countdownTimer.Stop();
        }

        /// <summary>
        /// When a test is running, the user must confirm before leaving. Otherwise the view
        /// navigates back at once.
        /// </summary>
        private async void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (testRunning)
            {
                await ShowExitConfirmationDialog();
            }
            else
            {

                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Builds a confirmation dialog in code. Cancel is the primary and default button, so
        /// pressing Enter keeps the test. Only the secondary Exit button abandons the test, and
        /// closing the dialog any other way leaves it running.
        /// </summary>
        private async System.Threading.Tasks.Task ShowExitConfirmationDialog()
        {
            try
            {
                // Without a XamlRoot a ContentDialog cannot be shown, so the view exits directly.
                if (XamlRoot == null)
                {

                    StopCurrentTest();
                    NavigateBackRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                StackPanel iconTextPanel = new StackPanel
                {
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var ctaDlgIcon = new Microsoft.UI.Xaml.Controls.Image
                {
                    Width = 48,
                    Height = 48,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                ctaDlgIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Wings.png"));

                TextBlock titleText = new TextBlock
                {
                    Text = "Exit Test?",
                    FontSize = 18,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    FontFamily = new FontFamily("Times New Roman"),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                iconTextPanel.Children.Add(ctaDlgIcon);
                iconTextPanel.Children.Add(titleText);

                TextBlock messageText = new TextBlock
                {
                    Text = "Are you sure you want to exit the test?",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 15
                };

                TextBlock warningText = new TextBlock
                {
                    Text = "All progress will be lost.",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 13,
                    Opacity = 0.7
                };

                StackPanel mainPanel = new StackPanel
                {
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                mainPanel.Children.Add(iconTextPanel);
                mainPanel.Children.Add(messageText);
                mainPanel.Children.Add(warningText);

                ContentDialog exitDialog = new ContentDialog
                {
                    Title = string.Empty,
                    Content = mainPanel,
                    PrimaryButtonText = "Cancel",
                    SecondaryButtonText = "Exit",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot,
                    RequestedTheme = ElementTheme.Light,
                    Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SubtleContentDialogStyle"]
                };

                ContentDialogResult result = await exitDialog.ShowAsync();

                if (result == ContentDialogResult.Secondary)
                {
                    // progress_pct uses integer division. For example, 7 answered out of 20 gives
                    // 700 / 20 = 35.
                    UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "test_abandoned",
                        new Dictionary<string, object>
                        {
                            ["test_type"] = AnalyticsTestTypeKey(activeSubject),
                            ["progress_pct"] = currentQuestions.Count > 0
                                ? Math.Clamp(selectedAnswersByQuestionIndex.Count * 100 / currentQuestions.Count, 0, 100)
                                : 0,
                        });
                    StopCurrentTest();
                    NavigateBackRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {

                // If building or showing the dialog throws, the view still exits instead of
                // leaving the user stuck.
                StopCurrentTest();
                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Records the time spent on the current question, then either finishes (on the last
        /// position) or advances and restarts the per-question clock. The button appears only after
        /// an answer is chosen, so it normally fires for an answered question.
        /// </summary>
        private void OnNextClick(object sender, RoutedEventArgs e)
        {
            if (!testRunning || currentQuestions.Count == 0)
            {
                return;
            }

            RecordElapsedForCurrentQuestion();

            // For example, with 20 questions, index 19 is the last one and leads to CompleteTest
            // instead of advancing.
            if (currentQuestionIndex >= currentQuestions.Count - 1)
            {
                CompleteTest();
                return;
            }

            currentQuestionIndex++;
            currentQuestionStartUtc = DateTime.UtcNow;
            LoadCurrentQuestion();
        }

        /// <summary>
        /// Stores the tapped cell's index as this question's answer, overwriting any earlier
        /// choice. It then marks that cell Selected and every other cell Deselected, and reveals
        /// the Next button.
        /// </summary>
        private void OnAnswerCellTapped(object sender, EventArgs e)
        {
            if (!testRunning)
                return;

            if (sender is not AnswerCellControl cell)
                return;

            // The Tag is the option index assigned in CreateAnswerCell. A cell without an int Tag
            // is ignored.
            if (cell.Tag is not int selectedIndex)
                return;

            selectedAnswersByQuestionIndex[currentQuestionIndex] = selectedIndex;

            for (int i = 0; i < currentAnswerCells.Count; i++)
            {
                currentAnswerCells[i].State = i == selectedIndex
                    ? AnswerUIVisualState.Selected
                    : AnswerUIVisualState.Deselected;
            }

            NextQuestionButton.Visibility = Visibility.Visible;
            NextQuestionButton.IsEnabled = true;

            if (NavigationButtonsPanel != null)
            {
                NavigationButtonsPanel.Visibility = Visibility.Visible;
            }

            // Sizes the button against the answers pane now that the button is visible.
            UpdateNavigationButtonWidthsFromAnswersPane();
        }

        /// <summary>
        /// Counts down one second per tick. At zero it clamps the label to 00:00, records time for
        /// the question on screen, and completes the test.
        /// </summary>
        private void OnCountdownTimerTick(object sender, object e)
        {
            if (!testRunning)
            {
                return;
            }

            remainingTime -= TimeSpan.FromSeconds(1);
            if (remainingTime <= TimeSpan.Zero)
            {
                remainingTime = TimeSpan.Zero;
                UpdateRemainingTimeLabel();
                RecordElapsedForCurrentQuestion();
                CompleteTest();
                return;
            }

            UpdateRemainingTimeLabel();
        }

        /// <summary>
        /// Renders the question at currentQuestionIndex and rebuilds its answer cells. It sets the
        /// progress label (for example "3/20") and labels the button "Finish Test" on the last
        /// position. It also re-marks and reveals any answer already stored for this index, and
        /// returns without change for an out-of-range index.
        /// </summary>
        private void LoadCurrentQuestion()
        {
            if (currentQuestionIndex < 0 || currentQuestionIndex >= currentQuestions.Count)
            {
                return;
            }

            TestQuestion currentQuestion = currentQuestions[currentQuestionIndex];

            DisplayQuestionText(currentQuestion.QuestionText);
            LoadAnswerOptionsWithDynamicLayout(currentQuestion);

            ProgressText = $"{currentQuestionIndex + 1}/{currentQuestions.Count}";

            NextQuestionButton.Content = currentQuestionIndex == currentQuestions.Count - 1 ? "Finish Test" : "Next Question";

            if (selectedAnswersByQuestionIndex.TryGetValue(currentQuestionIndex, out int selectedAnswer))
            {
                NextQuestionButton.Visibility = Visibility.Visible;
                NextQuestionButton.IsEnabled = true;
                if (NavigationButtonsPanel != null)
                {
                    NavigationButtonsPanel.Visibility = Visibility.Visible;
                }

                if (selectedAnswer >= 0 && selectedAnswer < currentAnswerCells.Count)
                {
                    currentAnswerCells[selectedAnswer].State = AnswerUIVisualState.Selected;
                }

                UpdateNavigationButtonWidthsFromAnswersPane();
            }
            else
            {
                NextQuestionButton.Visibility = Visibility.Collapsed;
                NextQuestionButton.IsEnabled = false;
                if (NavigationButtonsPanel != null)
                {
                    NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                }
            }

            // Resets the answers scroll to the top so each new question starts unscrolled.
            AnswersScrollViewer?.ChangeView(null, 0, null, disableAnimation: true);

            // Pushes ProgressText and the other plain properties to the bound UI.
            Bindings.Update();
        }

        /// <summary>
        /// Renders the question markup at a base size of 21 scaled by the current factor. The
        /// measured content width is passed so the parser can size content to it; 0 (not yet
        /// measured) becomes null. Failures are swallowed, leaving whatever was shown before.
        /// </summary>
        private void DisplayQuestionText(string questionText)
        {
            try
            {
                if (QuestionRichTextBlock == null || string.IsNullOrEmpty(questionText))
                    return;

                double availableWidth = splitLayout.GetQuestionContentWidth();

                MarkupParser.PopulateRichTextBlock(
                    QuestionRichTextBlock,
                    questionText,
                    21,
                    "Times New Roman",
                    currentTextScaleFactor,
                    availableWidth > 0 ? availableWidth : null);

                if (QuestionScrollViewer != null)
                {
                    QuestionScrollViewer.ChangeView(null, 0, null, disableAnimation: true);
                }

                // Image rescaling is deferred by the layout controller until the new content has
                // been laid out.
                splitLayout.RescaleImagesDeferred();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Rebuilds the answers grid from scratch. Split layout uses one column with one row per
        /// answer. Otherwise it uses two columns and (n + 1) / 2 rows, filled left to right. For
        /// example, 5 answers give 3 rows: index 3 goes to row 1, column 1, and index 4 goes to row
        /// 2, column 0.
        /// </summary>
        private void LoadAnswerOptionsWithDynamicLayout(TestQuestion question)
        {
            try
            {
                AnswersGrid.Children.Clear();
                AnswersGrid.RowDefinitions.Clear();
                AnswersGrid.ColumnDefinitions.Clear();
                // The old cells are dropped here, so any selection state has to be re-applied by
                // the caller.
                currentAnswerCells.Clear();

                List<TestAnswerOption> answers = question?.AnswerOptions;
                if (answers == null || answers.Count == 0)
                    return;

                bool isSplitLayout = layoutPreferences.IsSplitLayout;

                AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (!isSplitLayout)
                {
                    AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                int rowCount = isSplitLayout ? answers.Count : (answers.Count + 1) / 2;
                for (int i = 0; i < rowCount; i++)
                {
                    AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                for (int i = 0; i < answers.Count; i++)
                {
                    AnswerCellControl cell = CreateAnswerCell(answers[i], i);

                    Grid.SetRow(cell, isSplitLayout ? i : i / 2);
                    Grid.SetColumn(cell, isSplitLayout ? 0 : i % 2);

                    AnswersGrid.Children.Add(cell);
                    currentAnswerCells.Add(cell);
                }

                // The new cells have no measured size yet, so fitting waits for a dispatcher pass.
                ScheduleMatrixAnswerFit();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates one answer cell, sets its Tag to the option's position, wires tap and
        /// layout-invalidation handlers, and applies the current text scale.
        /// </summary>
        private AnswerCellControl CreateAnswerCell(TestAnswerOption answer, int answerIndex)
        {
            var cell = new AnswerCellControl
            {
                AnswerText = answer.Text,
                AnswerId = answer.Id,
                Margin = new Thickness(5),
                Tag = answerIndex,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            cell.CellTapped += OnAnswerCellTapped;
            cell.MatrixLayoutInvalidated += OnAnswerMatrixLayoutInvalidated;
            UpdateAnswerCellTextSize(cell);

            return cell;
        }

        private void UpdateAnswerCellTextSize(AnswerCellControl cell)
        {
            try
            {
                cell.UpdateTextSize(currentTextScaleFactor);
            }
            catch
            {
            }
        }

        private void OnAnswerMatrixLayoutInvalidated(object sender, EventArgs args)
        {
            ScheduleMatrixAnswerFit();
        }

        /// <summary>
        /// Queues one AnswerCellControl.FitMatrixAnswers pass over the current cells. The flag is
        /// cleared at the start of the callback, so a request made during the fit queues another
        /// pass. UpdateLayout forces measurement first, so the fit sees real sizes.
        /// </summary>
        private void ScheduleMatrixAnswerFit()
        {
            if (matrixFitPending)
            {
                return;
            }

            matrixFitPending = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                matrixFitPending = false;
                AnswersGrid?.UpdateLayout();
                AnswerCellControl.FitMatrixAnswers(currentAnswerCells);
            });
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T in visual-tree order. The
        /// parent itself is not tested, and null is returned when nothing matches.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                    return typedChild;

                T descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }

        /// <summary>
        /// Formats the Minutes and Seconds components as two digits each. For example, 9 minutes 5
        /// seconds shows "09:05".
        /// </summary>
        private void UpdateRemainingTimeLabel()
        {
            RemainingTimeText = $"{remainingTime.Minutes:00}:{remainingTime.Seconds:00}";
            Bindings.Update();
        }

        /// <summary>
        /// Overwrites any earlier value for this index and clamps a negative interval to 0.
        /// </summary>
        private void RecordElapsedForCurrentQuestion()
        {
            double elapsed = (DateTime.UtcNow - currentQuestionStartUtc).TotalSeconds;
            elapsedSecondsByQuestionIndex[currentQuestionIndex] = Math.Max(0, elapsed);
        }

        /// <summary>
        /// The testRunning guard makes this run once even if a tick and a Next click both reach it.
        /// Stopping first prevents further ticks while the result is built and reported.
        /// </summary>
        private void CompleteTest()
        {
            if (!testRunning)
            {
                return;
            }

            StopCurrentTest();

            CompletedTestData completedData = BuildCompletedTestData();

            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "test_completed",
                new Dictionary<string, object>
                {
                    ["test_type"] = AnalyticsTestTypeKey(activeSubject),
                    ["score_pct"] = completedData.QuestionsAnswered > 0
                        ? Math.Clamp((completedData.QuestionsCorrect * 100) / completedData.QuestionsAnswered, 0, 100)
                        : 0,
                    ["duration_sec"] = Math.Max(0, (int)completedData.TimeUsed),
                    ["question_count"] = completedData.QuestionsAnswered,
                });

            NavigateToTestReviewRequested?.Invoke(this, completedData);
        }

        /// <summary>
        /// Lowercases only the first character of the enum name. For example, WordProblems becomes
        /// "wordProblems". An empty name gives "unknown".
        /// </summary>
        private static string AnalyticsTestTypeKey(TestSubject subject)
        {
            string name = subject.ToString();
            return string.IsNullOrEmpty(name)
                ? "unknown"
                : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// Builds the review payload. One endUtc is used for both TimeUsed and the average, so they
        /// agree: 600 s over 20 questions averages 30 s. Each question is recorded with its
        /// selected index (-1 if unanswered), and its time and hash are filed as correct or
        /// incorrect along with the difficulty tallies.
        /// </summary>
        private CompletedTestData BuildCompletedTestData()
        {
            DateTime endUtc = DateTime.UtcNow;

            var completed = new CompletedTestData
            {
                Subject = activeSubject,
                DateTaken = endUtc.ToLocalTime(),
                QuestionsAnswered = currentQuestions.Count,
                TimeUsed = Math.Max(0, (endUtc - testStartUtc).TotalSeconds),
                AverageTimeToAnswerQuestions = currentQuestions.Count == 0
                    ? 0
                    : Math.Max(0, (endUtc - testStartUtc).TotalSeconds) / currentQuestions.Count,
                IsMathTest = activeSubject is TestSubject.Arithmetic or TestSubject.WordProblems,
                IsReadingTest = activeSubject is TestSubject.WordKnowledge or TestSubject.ReadingComprehension or TestSubject.ReadingTable,
                IsPhysicalScienceTest = activeSubject == TestSubject.PhysicalScience,
                IsAviationTest = activeSubject == TestSubject.AviationInformation,
                IsBlockCountingTest = activeSubject == TestSubject.BlockCounting,
                IsFullAFOQT = false,
                SelectedSubjects = new List<string> { activeSubject.ToString() }
            };

            int correctCount = 0;

            for (int i = 0; i < currentQuestions.Count; i++)
            {
                TestQuestion question = currentQuestions[i];
                int selected = selectedAnswersByQuestionIndex.TryGetValue(i, out int selectedValue)
                    ? selectedValue
                    : -1;

                // The correct index comes from the question itself. The result object then decides
                // IsCorrect by comparing it with the selected index.
                int correctIndex = question.GetCorrectAnswerIndex();

                var questionResult = new CompletedQuestionResult
                {
                    QuestionId = question.TestQuestionID,
                    QuestionText = question.QuestionText,
                    Answers = question.Answers,
                    CorrectAnswerIndex = correctIndex,
                    SelectedAnswerIndex = selected,
                    Explanation = question.Explanation,
                    Difficulty = question.Difficulty
                };

                completed.QuestionResults.Add(questionResult);

                double elapsed = elapsedSecondsByQuestionIndex.TryGetValue(i, out double elapsedValue) ? elapsedValue : 0;
                // TestQuestionID is used as the key when present. Otherwise the Id formatted with
                // "N" is used. Two questions with the same key share one entry in
                // QuestionAnswerTimes, and the later one wins.
                string questionHash = string.IsNullOrWhiteSpace(question.TestQuestionID)
                    ? question.Id.ToString("N")
                    : question.TestQuestionID;

                completed.QuestionAnswerTimes[questionHash] = elapsed;

                // Any result not marked correct, including an unanswered one, is counted as
                // incorrect.
                if (questionResult.IsCorrect)
                {
                    correctCount++;
                    completed.CorrectlyAnsweredQuestionHashes.Add(questionHash);
                    ApplyDifficultyCount(completed, questionResult.Difficulty, true);
                }
                else
                {
                    completed.IncorrectlyAnsweredQuestionHashes.Add(questionHash);
                    ApplyDifficultyCount(completed, questionResult.Difficulty, false);
                }
            }

            completed.QuestionsCorrect = correctCount;

            return completed;
        }

        /// <summary>
        /// Increments the correct or incorrect counter for one of four difficulty levels. Any other
        /// difficulty value changes no counter.
        /// </summary>
        private static void ApplyDifficultyCount(CompletedTestData completed, QuestionDifficulty difficulty, bool isCorrect)
        {
            if (isCorrect)
            {
                switch (difficulty)
                {
                    case QuestionDifficulty.Easy:
                        completed.EasyQuestionsCorrect++;
                        break;
                    case QuestionDifficulty.Moderate:
                        completed.ModerateQuestionsCorrect++;
                        break;
                    case QuestionDifficulty.Hard:
                        completed.HardQuestionsCorrect++;
                        break;
                    case QuestionDifficulty.VeryHard:
                        completed.VeryHardQuestionsCorrect++;
                        break;
                }
            }
            else
            {
                switch (difficulty)
                {
                    case QuestionDifficulty.Easy:
                        completed.EasyQuestionsIncorrect++;
                        break;
                    case QuestionDifficulty.Moderate:
                        completed.ModerateQuestionsIncorrect++;
                        break;
                    case QuestionDifficulty.Hard:
                        completed.HardQuestionsIncorrect++;
                        break;
                    case QuestionDifficulty.VeryHard:
                        completed.VeryHardQuestionsIncorrect++;
                        break;
                }
            }
        }

        /// <summary>
        /// Toggles the slider popup. Opening it starts the 10-second auto-hide, and closing it
        /// cancels that timer.
        /// </summary>
        private void OnTextSizeButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TextSizeSliderContainer.Visibility == Visibility.Visible)
                {
                    TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    CancelSliderAutoHideTimer();
                }
                else
                {
                    TextSizeSliderContainer.Visibility = Visibility.Visible;
                    StartOrResetSliderAutoHideTimer();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Rounds the raw value for the scale factor and the broadcast. For example, 117.6 becomes
        /// 118 and a factor of 1.18. The unrounded value drives the visuals, so the thumb follows
        /// the pointer smoothly. Passing this view as the sender lets OnLessonTextSizeChanged skip
        /// the echo.
        /// </summary>
        private void OnTextSizeSliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            try
            {
                double roundedValue = Math.Round(e.NewValue);
                currentTextScaleFactor = roundedValue / 100.0;
                UpdateTestContentTextSizes();
                UpdateSliderVisualElements(e.NewValue);
                TextSizeSliderSyncService.Instance.UpdateTextSize(roundedValue, this);


                // Any adjustment while the popup is open restarts its 10-second countdown.
                if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
                {
                    StartOrResetSliderAutoHideTimer();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Rescales the question first and then the answers. A failure in either step is swallowed
        /// so that slider handling continues.
        /// </summary>
        private void UpdateTestContentTextSizes()
        {
            try
            {
                UpdateQuestionTextSizes();
                UpdateAnswerTextSizes();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Tries an in-place font rescale at base size 21. If that throws, the whole current
        /// question is re-rendered at the new factor instead.
        /// </summary>
        private void UpdateQuestionTextSizes()
        {
            if (QuestionRichTextBlock == null) return;

            try
            {
                MarkupParser.RescaleRichTextBlockInPlace(
                    QuestionRichTextBlock,
                    currentTextScaleFactor,
                    baseFontSize: 21);

                splitLayout.RescaleImagesDeferred();
            }
            catch (Exception)
            {

                if (currentQuestions.Count > 0 && currentQuestionIndex >= 0 && currentQuestionIndex < currentQuestions.Count)
                {
                    DisplayQuestionText(currentQuestions[currentQuestionIndex].QuestionText);
                }
            }
        }

        /// <summary>
        /// Applies the new factor to every live cell, then queues a refit because the cell sizes
        /// change.
        /// </summary>
        private void UpdateAnswerTextSizes()
        {
            try
            {
                if (currentAnswerCells == null || currentAnswerCells.Count == 0)
                    return;

                foreach (AnswerCellControl cell in currentAnswerCells)
                {
                    UpdateAnswerCellTextSize(cell);
                }

                ScheduleMatrixAnswerFit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps slider values 50–150 onto a 150 px track, clamping values outside that range. For
        /// example, 100 normalizes to 0.5, giving a fill height of 75, a fill top of 75 and a thumb
        /// bottom margin of 75 − 20 = 55. Value 50 gives margin −20 and value 150 gives 130.
        /// </summary>
        private void UpdateSliderVisualElements(double sliderValue)
        {
            try
            {
                double normalizedValue = (sliderValue - 50.0) / 100.0;
                normalizedValue = Math.Max(0, Math.Min(1, normalizedValue));

                double fillHeight = normalizedValue * 150.0;
                if (ProgressBar != null)
                {
                    ProgressBar.Height = fillHeight;
                    Canvas.SetTop(ProgressBar, 150.0 - fillHeight);
                }

                double thumbBottomMargin = normalizedValue * 150.0 - 20.0;
                if (SliderThumbContainer != null)
                {
                    SliderThumbContainer.Margin = new Thickness(0, 0, 0, thumbBottomMargin);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Captures the pointer so move events keep arriving when it leaves the thumb. The start Y
        /// (relative to the thumb's parent) and start margin are stored as the drag origin, and the
        /// thumb shrinks to 90% as press feedback.
        /// </summary>
        private void OnSliderThumbPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                if (sender is Microsoft.UI.Xaml.Controls.Grid thumbContainer)
                {
                    thumbContainer.CapturePointer(e.Pointer);
                    isThumbDragging = true;
                    initialPointerY = e.GetCurrentPoint(thumbContainer.Parent as Microsoft.UI.Xaml.UIElement).Position.Y;
                    initialThumbBottom = SliderThumbContainer?.Margin.Bottom ?? 0;

                    if (ThumbScale != null)
                    {
                        ThumbScale.ScaleX = 0.9;
                        ThumbScale.ScaleY = 0.9;
                    }
                }
                e.Handled = true;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Inverts the mapping used by UpdateSliderVisualElements. Upward movement (negative delta)
        /// raises the margin, which is clamped to −20..130 and turned back into a value from 50 to
        /// 150. For example, from margin 55, dragging up 30 px gives 85, then (85 + 20) / 150 =
        /// 0.7, which is value 120.
        /// </summary>
        private void OnSliderThumbPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                if (isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
                {
                    if (sender is Microsoft.UI.Xaml.Controls.Grid thumbContainer)
                    {
                        double deltaY = e.GetCurrentPoint(thumbContainer.Parent as Microsoft.UI.Xaml.UIElement).Position.Y - initialPointerY;
                        double newBottomMargin = initialThumbBottom - deltaY;
                        newBottomMargin = Math.Max(-20, Math.Min(130, newBottomMargin));

                        double normalizedValue = (newBottomMargin + 20) / 150.0;
                        double newSliderValue = 50 + (normalizedValue * 100.0);
                        newSliderValue = Math.Max(50, Math.Min(150, newSliderValue));

                        // Setting Value raises ValueChanged, which updates the visuals, scale
                        // factor and broadcast.
                        TextSizeSlider.Value = newSliderValue;
                    }
                }
                e.Handled = true;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Ends the drag and restores the thumb's scale.
        /// </summary>
        private void OnSliderThumbPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                if (sender is Microsoft.UI.Xaml.Controls.Grid thumbContainer)
                {
                    thumbContainer.ReleasePointerCapture(e.Pointer);
                }
                isThumbDragging = false;

                if (ThumbScale != null)
                {
                    ThumbScale.ScaleX = 1.0;
                    ThumbScale.ScaleY = 1.0;
                }
                e.Handled = true;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Resets the drag state when capture is taken away without a release, so later moves do
        /// not keep dragging.
        /// </summary>
        private void OnSliderThumbPointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                isThumbDragging = false;


                if (ThumbScale != null)
                {
                    ThumbScale.ScaleX = 1.0;
                    ThumbScale.ScaleY = 1.0;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates a new one-shot 10-second timer, after cancelling the old one, whose tick
        /// collapses the slider popup.
        /// </summary>
        private void StartOrResetSliderAutoHideTimer()
        {
            try
            {

                CancelSliderAutoHideTimer();


                sliderAutoHideTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
                sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
                sliderAutoHideTimer.IsRepeating = false;
                sliderAutoHideTimer.Tick += (sender, e) =>
                {
                    if (TextSizeSliderContainer != null)
                    {
                        TextSizeSliderContainer.Visibility = Visibility.Collapsed;
                    }
                };
                sliderAutoHideTimer.Start();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Stops the timer and drops the reference, so calling this again is harmless.
        /// </summary>
        private void CancelSliderAutoHideTimer()
        {
            try
            {
                if (sliderAutoHideTimer != null)
                {
                    sliderAutoHideTimer.Stop();
                    sliderAutoHideTimer = null;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// After the layout mode changes, the answer grid is rebuilt, because its column count
        /// depends on layoutPreferences.IsSplitLayout. The stored selection is then re-applied to
        /// the new cells.
        /// </summary>
        private void OnSwapPanelsClick(object sender, RoutedEventArgs e)
        {
            splitLayout.CycleLayoutMode();
            UpdateNavigationButtonWidthsFromAnswersPane();

            if (currentQuestions.Count > 0 &&
                currentQuestionIndex >= 0 &&
                currentQuestionIndex < currentQuestions.Count)
            {
                LoadAnswerOptionsWithDynamicLayout(currentQuestions[currentQuestionIndex]);
                RestoreSelectedAnswerState();
            }
        }

        /// <summary>
        /// Marks the stored answer's cell as Selected after a rebuild. Indexes outside the current
        /// cell list are ignored.
        /// </summary>
        private void RestoreSelectedAnswerState()
        {
            if (!selectedAnswersByQuestionIndex.TryGetValue(currentQuestionIndex, out int selectedValue))
            {
                return;
            }

            if (selectedValue >= 0 && selectedValue < currentAnswerCells.Count)
            {
                currentAnswerCells[selectedValue].State = AnswerUIVisualState.Selected;
            }
        }

        /// <summary>
        /// Ignores unmeasured sizes and width changes under half a pixel, which avoids repeated
        /// refits for tiny changes.
        /// </summary>
        private void OnAnswersHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width <= 0 || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
                return;

            UpdateNavigationButtonWidths(e.NewSize.Width);
            ScheduleMatrixAnswerFit();
        }

        /// <summary>
        /// MarkdownBoldRx matches **text** lazily, across newlines. MarkdownItalicRx matches single
        /// *text* or _text_ on one line, using lookarounds so that doubled markers are not taken as
        /// italics.
        /// </summary>
        private static readonly Regex MarkdownBoldRx = new Regex(@"\*\*(.+?)\*\*", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex MarkdownItalicRx = new Regex(@"(?<!\*)\*([^*\n]+)\*(?!\*)|(?<!_)_([^_\n]+)_(?!_)", RegexOptions.Compiled);
        private static readonly Regex AnyHtmlTagRx = new Regex(@"<[^>]+>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex MultiBlankLineRx = new Regex(@"\n{3,}", RegexOptions.Compiled);

        /// <summary>
        /// Strips markdown bold and italic markers and HTML tags, collapses three or more newlines
        /// to two, and trims the result. For example, "**Hi** &lt;b&gt;x&lt;/b&gt;" followed by
        /// four newlines and "y" becomes "Hi x", a blank line, then "y". The italic replacement
        /// joins both groups, because only one side of the alternation matches at a time.
        /// </summary>
        private static string CleanMarkupText(string value)
        {
            string result = MarkdownBoldRx.Replace(value, "$1");
            result = MarkdownItalicRx.Replace(result, "$1$2");

            result = AnyHtmlTagRx.Replace(result, string.Empty);
            result = MultiBlankLineRx.Replace(result, "\n\n");

            return result.Trim();
        }
    }
}
