/*
 * Runs one timed multiple-choice practice test inside a WinUI user control: StartTestAsync loads
 * and selects questions, shows them one at a time with their answer cells, and a one-second
 * countdown ends the test when time runs out. Answers and per-question times are kept in
 * dictionaries keyed by question index; CompleteTest turns them into a CompletedTestData and
 * raises NavigateToTestReviewRequested. A start token plus an optional full-AFOQT run generation
 * let a newer start or a stale full run cancel an in-flight load or completion. A custom vertical
 * text-size slider rescales question and answer text and stays in step with other views through
 * TextSizeSliderSyncService. SplitLayoutController decides whether answers show in one column or
 * two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

namespace AFOQTTBASPrep.Views;

public sealed partial class StandardTestView : UserControl
{
    /// <summary>
    /// Raised when the user leaves, either from the exit dialog or directly when no test is
    /// running.
    /// </summary>
    public event EventHandler NavigateBackRequested;
    /// <summary>
    /// Raised by CompleteTest with the graded results, after the countdown has been stopped.
    /// </summary>
    public event EventHandler<CompletedTestData> NavigateToTestReviewRequested;

    private readonly QuestionLoaderService questionLoaderService = new();
    private readonly QuestionSelectionService questionSelectionService;
    private readonly DispatcherTimer countdownTimer = new();
    private readonly List<TestQuestion> currentQuestions = new();
    /// <summary>
    /// Maps a question's position in currentQuestions to the index of the chosen answer cell; a
    /// question with no entry counts as unanswered and is graded with index -1.
    /// </summary>
    private readonly Dictionary<int, int> selectedAnswersByQuestionIndex = new();
    /// <summary>
    /// Seconds spent on each question, keyed like the answers map; a later visit overwrites the
    /// earlier value rather than adding to it.
    /// </summary>
    private readonly Dictionary<int, double> elapsedSecondsByQuestionIndex = new();
    /// <summary>
    /// Cells for the question on screen, in answer order, so a cell's position here equals its Tag
    /// and the stored answer index.
    /// </summary>
    private List<AnswerCellControl> currentAnswerCells = new();

    private TestSubject activeSubject;
    private int currentQuestionIndex;
    private DateTime testStartUtc;
    private DateTime currentQuestionStartUtc;
    private TimeSpan remainingTime;
    private bool testRunning;
    /// <summary>
    /// Full-AFOQT run generation this test belongs to; -1 means a standalone test that no run can
    /// invalidate.
    /// </summary>
    private int boundRunGeneration = -1;
    /// <summary>
    /// Bumped by StopCurrentTest; StartTestAsync captures it before awaiting and abandons its work
    /// if it has changed.
    /// </summary>
    private int startToken;
    private double currentTextScaleFactor = 1.0;
    private bool isThumbDragging = false;
    /// <summary>
    /// True while a matrix-fit callback is queued, so bursts of requests collapse into one fit.
    /// </summary>
    private bool matrixFitPending;
    /// <summary>
    /// Drag origin of the slider thumb, captured on press and used to turn pointer movement into a
    /// slider value.
    /// </summary>
    private double initialPointerY = 0;
    private double initialThumbBottom = 0;

    private DispatcherQueueTimer sliderAutoHideTimer;
    private readonly SplitLayoutController splitLayout;
    private readonly LandscapeLayoutPreferences layoutPreferences = LandscapeLayoutPreferences.Instance;

    /// <summary>
    /// These properties raise no change notifications, so each change is followed somewhere by
    /// Bindings.Update() to refresh the bound UI.
    /// </summary>
    public string TestTitle { get; private set; } = string.Empty;
    public string QuestionText { get; private set; } = string.Empty;
    public string ProgressText { get; private set; } = string.Empty;
    public string RemainingTimeText { get; private set; } = "00:00";

    // ── Cached compiled regexes (avoid per-call recompilation) ────────────────
    private static readonly System.Text.RegularExpressions.Regex MarkdownBoldRx =
        new System.Text.RegularExpressions.Regex(@"\*\*(.+?)\*\*",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.Singleline);
    private static readonly System.Text.RegularExpressions.Regex MarkdownItalicRx =
        new System.Text.RegularExpressions.Regex(@"(?<!\*)\*([^*\n]+)\*(?!\*)|(?<!_)_([^_\n]+)_(?!_)",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex AnyHtmlTagRx =
        new System.Text.RegularExpressions.Regex(@"<[^>]+>",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    private static readonly System.Text.RegularExpressions.Regex MultiBlankLineRx =
        new System.Text.RegularExpressions.Regex(@"\n{3,}",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public StandardTestView(StandardTestDataService dataService)
    {
        // InitializeComponent must run before SplitLayoutController is built, because that
        // controller takes named elements that only exist once the XAML is loaded.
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
        // A one-second tick; OnCountdownTimerTick subtracts exactly one second per tick, so the
        // countdown follows tick count, not wall-clock time.
        countdownTimer.Interval = TimeSpan.FromSeconds(1);
        countdownTimer.Tick += OnCountdownTimerTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Reads the shared size first so the slider and any text built later use the size other
        // views last chose.
        RefreshTextSizeFromSyncService();
        
        if (TextSizeSlider != null)
        {
            // Detaching before setting Value keeps this programmatic change from running
            // OnTextSizeSliderValueChanged, which would rescale content and push the value back to
            // the sync service.
            TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
            // Slider works in percent: a scale factor of 1.2 becomes 120.
            TextSizeSlider.Value = currentTextScaleFactor * 100.0;
            TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            
            UpdateSliderVisualElements(currentTextScaleFactor * 100.0);
        }
        
        // Paired with the removal in OnUnloaded; otherwise the singleton service would keep a
        // reference to this view and call into it after it leaves the tree.
        TextSizeSliderSyncService.Instance.TextSizeChanged += OnLessonTextSizeChanged;
        if (RootGrid != null)
        {
            UpdateNavigationButtonWidthsFromAnswersPane();
        }
        // Queued rather than run now, so answer cells created before the view loaded get fitted
        // once layout has sizes.
        ScheduleMatrixAnswerFit();
    }

    private void RefreshTextSizeFromSyncService()
    {
        var syncedSize = TextSizeSliderSyncService.Instance.ConnectedTextSize;
        // Converts percent to a factor, e.g. a synced size of 120 gives 1.2.
        currentTextScaleFactor = syncedSize / 100.0;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        TextSizeSliderSyncService.Instance.TextSizeChanged -= OnLessonTextSizeChanged;

        if (TextSizeSliderContainer != null)
        {
            // Hides the slider so it is not already open when the view is shown again.
            TextSizeSliderContainer.Visibility = Visibility.Collapsed;
        }

        CancelSliderAutoHideTimer();
    }

    private void OnLessonTextSizeChanged(object sender, double newSize)
    {
        // This view passes itself as sender when it reports a change in
        // OnTextSizeSliderValueChanged, so this check skips its own change coming back.
        if (ReferenceEquals(sender, this))
        {
            return;
        }

        currentTextScaleFactor = newSize / 100.0;

        if (TextSizeSlider != null)
        {
            // Same detach-set-reattach pattern as in OnLoaded, so applying another view's size
            // does not re-broadcast it.
            TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
            TextSizeSlider.Value = newSize;
            TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
        }
        
        UpdateSliderVisualElements(newSize);
        UpdateTestContentTextSizes();
    }

    private void UpdateNavigationButtonWidths(double containerWidth)
    {
        if (containerWidth <= 0 || NextQuestionButton == null)
        {
            return;
        }

        // Leaves 48 px of horizontal padding and clamps the button to 120–280 px: a 400 px pane
        // gives 352, capped to 280; a 150 px pane gives 102, raised to 120.
        var innerWidth = containerWidth - 48.0;
        var buttonWidth = Math.Min(280.0, Math.Max(120.0, innerWidth));
        NextQuestionButton.Width = buttonWidth;
    }

    private void UpdateNavigationButtonWidthsFromAnswersPane()
    {
        if (AnswersHostGrid == null)
        {
            // Falls back to the whole root width when the answers pane is not available.
            UpdateNavigationButtonWidths(RootGrid?.ActualWidth ?? 0);
            return;
        }

        UpdateNavigationButtonWidths(AnswersHostGrid.ActualWidth);
    }

    public async Task StartTestAsync(TestSubject subject, int fullAfoqtRunGeneration = -1)
    {
        // Stopping first bumps startToken, so any earlier StartTestAsync still awaiting a load
        // sees the change and gives up instead of filling the view.
        StopCurrentTest();
        var token = startToken;
        boundRunGeneration = fullAfoqtRunGeneration;
        // Clears the previous question and hides Next at once so old content is not seen while new
        // questions load.
        ClearUIImmediately();
        splitLayout.RefreshLayout();
        activeSubject = subject;

        var config = TestConfiguration.Get(subject);
        var questionCountForRun = ResolveQuestionCountForSession(subject, config.QuestionCount);
        TestTitle = config.Title;

        currentQuestions.Clear();
        selectedAnswersByQuestionIndex.Clear();
        elapsedSecondsByQuestionIndex.Clear();

        ShowLoadingState();

        var allQuestions = await questionLoaderService.LoadQuestionsAsync(subject);
        // Checked after each await because the user may have left or restarted, or the full run
        // moved on, while loading.
        if (IsStartCancelled(token, fullAfoqtRunGeneration))
        {
            AbandonStart();
            return;
        }

        if (allQuestions.Count > 0)
        {
            var selected = await questionSelectionService.SelectQuestionsAsync(
                allQuestions,
                subject,
                Math.Max(1, questionCountForRun));
            currentQuestions.AddRange(selected);
        }

        if (IsStartCancelled(token, fullAfoqtRunGeneration))
        {
            AbandonStart();
            return;
        }

        HideLoadingState();
        // No questions loaded or none selected: show a message and leave testRunning false so Back
        // navigates without a confirmation dialog.
        if (currentQuestions.Count == 0)
        {
            DisplayNoQuestionsState();
            testRunning = false;
            Bindings.Update();
            return;
        }

        currentQuestionIndex = 0;
        remainingTime = TimeSpan.FromMinutes(config.TimeLimitMinutes);
        // Start times are in UTC so elapsed-time arithmetic is not affected by local clock
        // changes.
        testStartUtc = DateTime.UtcNow;
        currentQuestionStartUtc = testStartUtc;
        testRunning = true;

        // Fire-and-forget: the discard means a slow or failing analytics call never delays the
        // start.
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("test_started", new Dictionary<string, object>
        {
            ["test_type"] = AnalyticsTestTypeKey(subject),
            ["question_count"] = currentQuestions.Count
        });

        UpdateRemainingTimeLabel();
        // Re-read in case another view changed the text size while this one was hidden.
        RefreshTextSizeFromSyncService();
        LoadCurrentQuestion();
        // The timer starts only after the first question is shown and testRunning is true, since
        // the tick handler does nothing otherwise.
        countdownTimer.Start();
    }

    private bool IsStartCancelled(int token, int runGeneration)
    {
        if (token != startToken)
        {
            return true;
        }

        // A standalone test (-1) is only cancelled by the token; a bound test is also cancelled
        // when its run generation is no longer current.
        if (runGeneration != -1 && !FullAfoqtRunContext.IsGenerationCurrent(runGeneration))
        {
            return true;
        }

        return false;
    }

    private void AbandonStart()
    {
        // Stops the countdown and refreshes bindings; content already cleared by StartTestAsync
        // stays cleared.
        testRunning = false;
        countdownTimer.Stop();
        HideLoadingState();
        Bindings.Update();
    }

    private static int ResolveQuestionCountForSession(TestSubject subject, int practiceQuestionCount)
    {
        // In a full run the run plan fixes the count; otherwise standard-question tests let
        // FullAfoqtModeQaOverrides adjust the practice count and other tests use it unchanged.
        if (FullAfoqtRunContext.IsActive)
        {
            return FullAfoqtRunPlan.QuestionCountInRun(subject);
        }

        var config = TestConfiguration.Get(subject);
        return config.IsStandardQuestionTest
            ? FullAfoqtModeQaOverrides.QuestionCountInRun(practiceQuestionCount)
            : practiceQuestionCount;
    }

    private void ClearUIImmediately()
    {
        // Each control is null-checked and failures are swallowed, so clearing can never stop a
        // test from starting.
        try
        {
            // Clear question text
            if (QuestionRichTextBlock != null)
            {
                QuestionRichTextBlock.Blocks.Clear();
            }

            // Clear answer cells
            if (AnswersGrid != null)
            {
                AnswersGrid.Children.Clear();
                AnswersGrid.RowDefinitions.Clear();
                AnswersGrid.ColumnDefinitions.Clear();
            }
            currentAnswerCells.Clear();

            // Hide Next button
            if (NextQuestionButton != null)
            {
                NextQuestionButton.Visibility = Visibility.Collapsed;
                NextQuestionButton.IsEnabled = false;
            }

            // Hide navigation container
            if (NavigationButtonsPanel != null)
            {
                NavigationButtonsPanel.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // ignored
        }
    }

    private void ShowLoadingState()
    {
        try
        {
            // Add a simple "Loading test..." placeholder to the question area
            if (QuestionRichTextBlock != null)
            {
                QuestionRichTextBlock.Blocks.Clear();
                var p = new Paragraph();
                var run = new Run { Text = "Loading test questions...", FontStyle = FontStyle.Italic, Foreground = new SolidColorBrush(Colors.Gray) };
                p.Inlines.Add(run);
                QuestionRichTextBlock.Blocks.Add(p);
            }

            // Ensure answers area is empty
            if (AnswersGrid != null)
            {
                // Only children are removed; row and column definitions are rebuilt when the first
                // question loads.
                AnswersGrid.Children.Clear();
            }
        }
        catch
        {
            // ignored
        }
    }

    private void HideLoadingState()
    {
        // Loading placeholder is replaced by DisplayQuestionText / LoadCurrentQuestion
    }

    private void DisplayNoQuestionsState()
    {
        if (QuestionRichTextBlock != null)
        {
            QuestionRichTextBlock.Blocks.Clear();
            var p = new Paragraph();
            var run = new Run { Text = "No questions are available for this test yet." };
            p.Inlines.Add(run);
            QuestionRichTextBlock.Blocks.Add(p);
        }

        // These labels only reach the screen through the Bindings.Update() call made by
        // StartTestAsync after this method.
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

    public void StopCurrentTest()
    {
        // Bumping the token also invalidates any StartTestAsync in progress, not just the running
        // test.
        startToken++;
        testRunning = false;
        countdownTimer.Stop();
    }

    private async void OnBackClick(object sender, RoutedEventArgs e)
    {
        // An async void event handler: while a test runs, leaving goes through a confirmation;
        // otherwise it navigates back at once.
        if (testRunning)
        {
            await ShowExitConfirmationDialog();
        }
        else
        {
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ShowExitConfirmationDialog()
    {
        try
        {
            // Without a XamlRoot the dialog cannot be shown, so the test is stopped and the view
            // leaves without asking.
            if (XamlRoot == null)
            {
                StopCurrentTest();
                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // During a full AFOQT run the run's own leave dialog is used, listing saved components
            // and the current one; the plain dialog below is only for standalone tests or when no
            // current subject is set.
            if (FullAfoqtRunContext.IsActive)
            {
                var sub = FullAfoqtRunContext.CurrentSubject;
                if (sub != null)
                {
                    var message = Models.FullAfoqtExitCopy.InProgressLeaveMessage(
                        FullAfoqtRunContext.SavedComponentTitles(),
                        FullAfoqtRunContext.CurrentComponentTitle());
                    var leave = await FullAfoqtLeaveDialog.ConfirmLeaveAsync(XamlRoot, message);
                    if (leave)
                    {
                        StopCurrentTest();
                        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
                    }

                    // Returns whether or not the user chose to leave, so the standalone dialog is
                    // never shown as well.
                    return;
                }
            }

            var stackPanel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };

            var warningIcon = new Image
            {
                Width = 48,
                Height = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = new BitmapImage(new Uri("ms-appx:///Assets/Wings.png"))
            };

            var titleText = new TextBlock
            {
                Text = "Exit Test?",
                FontSize = 18,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontFamily = new FontFamily("Times New Roman"),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            stackPanel.Children.Add(warningIcon);
            stackPanel.Children.Add(titleText);

            var messageText = new TextBlock
            {
                Text = "Are you sure you want to exit the test?",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 15
            };

            var messageText2 = new TextBlock
            {
                Text = "All progress will be lost.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 13,
                Opacity = 0.7
            };

            var contentPanel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            contentPanel.Children.Add(stackPanel);
            contentPanel.Children.Add(messageText);
            contentPanel.Children.Add(messageText2);

            var dialog = new ContentDialog
            {
                Title = string.Empty,
                Content = contentPanel,
                PrimaryButtonText = "Cancel",
                SecondaryButtonText = "Exit",
                DefaultButton = ContentDialogButton.None,
                XamlRoot = XamlRoot,
                RequestedTheme = ElementTheme.Light,
                Style = (Style)Application.Current.Resources["SubtleContentDialogStyle"]
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Secondary)
            {
                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("test_abandoned", new Dictionary<string, object>
                {
                    ["test_type"] = AnalyticsTestTypeKey(activeSubject),
                    ["progress_pct"] = currentQuestions.Count > 0
                        ? Math.Clamp(selectedAnswersByQuestionIndex.Count * 100 / currentQuestions.Count, 0, 100)
                        : 0
                });
                StopCurrentTest();
                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception)
        {
            // Any failure while showing the dialog, such as a missing style resource, is treated
            // as a request to leave.
            StopCurrentTest();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (!testRunning || currentQuestions.Count == 0) return;

        // Time is recorded before moving on, so the answer-time map includes the question being
        // left, the last one included.
        RecordElapsedForCurrentQuestion();

        // Next on the last question finishes the test; LoadCurrentQuestion labels that button
        // "Finish Test".
        if (currentQuestionIndex >= currentQuestions.Count - 1)
        {
            CompleteTest();
            return;
        }

        currentQuestionIndex++;
        // Restarts the per-question clock for the new question.
        currentQuestionStartUtc = DateTime.UtcNow;
        LoadCurrentQuestion();
    }

    private void OnAnswerCellTapped(object sender, EventArgs e)
    {
        if (!testRunning)return;

        // The cell's Tag holds its answer index, set in CreateAnswerCell; taps from anything else
        // are ignored.
        if (sender is not AnswerCellControl cell || cell.Tag is not int tappedIndex)
        return;

        // Tapping again replaces the earlier choice; only the last tap per question counts.
        selectedAnswersByQuestionIndex[currentQuestionIndex] = tappedIndex;

        // Exactly one cell is Selected and all others go back to Normal.
        for (int i = 0; i < currentAnswerCells.Count; i++)
        {
            currentAnswerCells[i].State =
                i == tappedIndex
                    ? AnswerUIVisualState.Selected
                    : AnswerUIVisualState.Normal;
        }

        NextQuestionButton.Visibility = Visibility.Visible;
        NextQuestionButton.IsEnabled = true;

        if (NavigationButtonsPanel != null)
        {
            NavigationButtonsPanel.Visibility = Visibility.Visible;
        }

        UpdateNavigationButtonWidthsFromAnswersPane();
    }

    private void OnCountdownTimerTick(object sender, object e)
    {
        if (!testRunning) return;

        remainingTime -= TimeSpan.FromSeconds(1);
        // At zero the current question's time is still recorded before grading, so the time map
        // covers it as if Next had been pressed.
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

    private void LoadCurrentQuestion()
    {
        // Ignores an out-of-range index, e.g. after the questions list has been cleared.
        if (currentQuestionIndex < 0 || currentQuestionIndex >= currentQuestions.Count) return;

        var question = currentQuestions[currentQuestionIndex];

        // Question text first, then answers, then progress and button state; answer cells must
        // exist before a stored selection can be applied to them.
        DisplayQuestionText(question.QuestionText);

        LoadAnswerOptionsWithDynamicLayout(question);

        // One-based for display: the first of 20 questions shows "1/20".
        ProgressText = $"{currentQuestionIndex + 1}/{currentQuestions.Count}";
        NextQuestionButton.Content = currentQuestionIndex == currentQuestions.Count - 1 ? "Finish Test" : "Next Question";

        // A question answered before (or still answered after a layout rebuild) shows its
        // selection and the Next button; an unanswered one hides Next until a cell is tapped.
        if (selectedAnswersByQuestionIndex.TryGetValue(currentQuestionIndex, out var selected))
        {
            NextQuestionButton.Visibility = Visibility.Visible;
            NextQuestionButton.IsEnabled = true;

            if (NavigationButtonsPanel != null)
            {
                NavigationButtonsPanel.Visibility = Visibility.Visible;
            }

            if (selected >= 0 && selected < currentAnswerCells.Count)
            {
                currentAnswerCells[selected].State = AnswerUIVisualState.Selected;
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

        // Scrolls answers back to the top without animation, so a new question never opens
        // part-way down.
        AnswersScrollViewer?.ChangeView(null, 0, null, true);

        // Pushes the new ProgressText to the bound UI.
        Bindings.Update();
    }

    private void DisplayQuestionText(string questionText)
    {
        try
        {
            // An empty question text leaves the previous content in place rather than clearing it.
            if (QuestionRichTextBlock == null || string.IsNullOrEmpty(questionText))
                return;

            var contentWidth = splitLayout.GetQuestionContentWidth();
            // Text is laid out at 21 pt times the current scale factor; a width of 0 or less is
            // passed as null so the parser is not given an unknown width for images.
            MarkupParser.PopulateRichTextBlock(
                QuestionRichTextBlock,
                questionText,
                baseFontSize: 21,
                fontFamily: "Times New Roman",
                textScaleFactor: currentTextScaleFactor,
                availableImageWidth: contentWidth > 0 ? contentWidth : null);

            if (QuestionScrollViewer != null)
            {
                QuestionScrollViewer.ChangeView(null, 0, null, true);
            }

            // Rescale images once the layout has settled.
            splitLayout.RescaleImagesDeferred();
        }
        catch
        {
            // Silently handle any issues displaying question text
        }
    }

    private void LoadAnswerOptionsWithDynamicLayout(TestQuestion question)
    {
        try
        {
            AnswersGrid.Children.Clear();
            AnswersGrid.RowDefinitions.Clear();
            AnswersGrid.ColumnDefinitions.Clear();
            currentAnswerCells.Clear();

            var answers = question?.AnswerOptions;
            if (answers == null || answers.Count == 0) return;

            // The column count follows the split-layout preference at the moment the answers are
            // built; OnSwapPanelsClick rebuilds them when that changes.
            var isSplit = layoutPreferences.IsSplitLayout;

            // Split layout uses a single column; otherwise answers fill two columns.
            AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (!isSplit)
            {
                AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // Split layout uses one row per answer; otherwise rows are rounded up, e.g. 5 answers
            // give (5 + 1) / 2 = 3 rows.
            var rows = isSplit ? answers.Count : (answers.Count + 1) / 2;
            for (int row = 0; row < rows; row++)
            {
                AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (int answerIndex = 0; answerIndex < answers.Count; answerIndex++)
            {
                var answerCell = CreateAnswerCell(answers[answerIndex], answerIndex);
                if (isSplit)
                {
                    Grid.SetRow(answerCell, answerIndex);
                    Grid.SetColumn(answerCell, 0);
                }
                else
                {
                    // Two-column placement fills left to right: answer 4 goes to row 2, column 0.
                    Grid.SetRow(answerCell, answerIndex / 2);
                    Grid.SetColumn(answerCell, answerIndex % 2);
                }

                AnswersGrid.Children.Add(answerCell);
                currentAnswerCells.Add(answerCell);
            }

            // The fit needs the new cells measured, so it is queued instead of run here.
            ScheduleMatrixAnswerFit();
        }
        catch
        {
            // Silently handle any issues with dynamic layout
        }
    }

    private AnswerCellControl CreateAnswerCell(TestAnswerOption answer, int answerIndex)
    {
        var answerCell = new AnswerCellControl
        {
            AnswerText = answer.Text,
            AnswerId = answer.Id,
            Margin = new Thickness(5),
            Tag = answerIndex,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        answerCell.CellTapped += OnAnswerCellTapped;
        answerCell.MatrixLayoutInvalidated += OnAnswerMatrixLayoutInvalidated;
        // New cells start at the current scale factor, so text built after a size change matches
        // text already on screen.
        UpdateAnswerCellTextSize(answerCell);
        return answerCell;
    }

    private void UpdateAnswerCellTextSize(AnswerCellControl cell)
    {
        try
        {
            cell.UpdateTextSize(currentTextScaleFactor);
        }
        catch
        {
            // Silently handle any issues updating answer text size
        }
    }

    private void OnAnswerMatrixLayoutInvalidated(object sender, EventArgs args)
    {
        ScheduleMatrixAnswerFit();
    }

    private void ScheduleMatrixAnswerFit()
    {
        if (matrixFitPending)
        {
            return;
        }

        matrixFitPending = true;
        // The flag is cleared at the start of the callback so a request made during the fit queues
        // a new one instead of being lost; UpdateLayout forces a measure so the cells have sizes
        // to fit against.
        DispatcherQueue.TryEnqueue(() =>
        {
            matrixFitPending = false;
            AnswersGrid?.UpdateLayout();
            AnswerCellControl.FitMatrixAnswers(currentAnswerCells);
        });
    }

    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild)
                return typedChild;

            var childOfChild = FindVisualChild<T>(child);
            if (childOfChild != null)
                return childOfChild;
        }

        return null;
    }

    private void UpdateRemainingTimeLabel()
    {
        // Shows minutes and seconds of the remaining time, two digits each: 125 seconds left shows
        // "02:05".
        RemainingTimeText = $"{remainingTime.Minutes:00}:{remainingTime.Seconds:00}";
        Bindings.Update();
    }

    private void RecordElapsedForCurrentQuestion()
    {
        var elapsed = (DateTime.UtcNow - currentQuestionStartUtc).TotalSeconds;
        // Clamped at zero so a clock moving backwards never stores a negative time.
        elapsedSecondsByQuestionIndex[currentQuestionIndex] = Math.Max(0, elapsed);
    }

    private void CompleteTest()
    {
        // Prevents a second completion, e.g. a timer tick arriving after Finish was clicked, since
        // StopCurrentTest below clears testRunning.
        if (!testRunning)
        {
            return;
        }

        // A test bound to a full run that is no longer current is stopped silently: no results, no
        // analytics, no navigation.
        if (boundRunGeneration != -1 && !FullAfoqtRunContext.IsGenerationCurrent(boundRunGeneration))
        {
            StopCurrentTest();
            return;
        }

        // Stopped before grading so the timer cannot fire again while results are built.
        StopCurrentTest();
        var completedTestData = BuildCompletedTestData();

        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("test_completed", new Dictionary<string, object>
        {
            ["test_type"] = AnalyticsTestTypeKey(activeSubject),
            ["score_pct"] = completedTestData.QuestionsAnswered > 0
                ? Math.Clamp(completedTestData.QuestionsCorrect * 100 / completedTestData.QuestionsAnswered, 0, 100)
                : 0,
            ["duration_sec"] = Math.Max(0, (int)completedTestData.TimeUsed),
            ["question_count"] = completedTestData.QuestionsAnswered
        });

        NavigateToTestReviewRequested?.Invoke(this, completedTestData);
    }

    private static string AnalyticsTestTypeKey(TestSubject value)
    {
        // Enum name with its first letter lowercased, e.g. ArithmeticReasoning becomes
        // "arithmeticReasoning".
        var raw = value.ToString();
        if (string.IsNullOrEmpty(raw))
            return "unknown";

        return char.ToLowerInvariant(raw[0]) + raw[1..];
    }

    private CompletedTestData BuildCompletedTestData()
    {
        var now = DateTime.UtcNow;
        // Total time is wall-clock time since the start, not the sum of per-question times, and
        // the average divides it evenly over all questions: 300 seconds over 10 questions gives
        // 30.
        var elapsedSeconds = (now - testStartUtc).TotalSeconds;

        var completedTestData = new CompletedTestData
        {
            Subject = activeSubject,
            DateTaken = now.ToLocalTime(),
            QuestionsAnswered = currentQuestions.Count,
            TimeUsed = Math.Max(0, elapsedSeconds),
            AverageTimeToAnswerQuestions = currentQuestions.Count == 0
                ? 0
                : Math.Max(0, elapsedSeconds) / currentQuestions.Count,
            IsMathTest = activeSubject is TestSubject.ArithmeticReasoning or TestSubject.TableReading,
            IsReadingTest = activeSubject is TestSubject.WordKnowledge or TestSubject.VerbalAnalogies or TestSubject.ReadingComprehension,
            IsPhysicalScienceTest = activeSubject == TestSubject.PhysicalScience,
            IsAviationTest = activeSubject == TestSubject.AviationInformation,
            IsBlockCountingTest = activeSubject == TestSubject.BlockCounting,
            IsFullAFOQT = false,
            SelectedSubjects = new List<string> { activeSubject.ToString() }
        };

        var correctCount = 0;
        for (int index = 0; index < currentQuestions.Count; index++)
        {
            var question = currentQuestions[index];
            // Unanswered questions are graded with -1 as the selected index.
            var selectedAnswerIndex = selectedAnswersByQuestionIndex.TryGetValue(index, out var selected)
                ? selected
                : -1;

            var correctAnswerIndex = question.GetCorrectAnswerIndex();
            var questionResult = new CompletedQuestionResult
            {
                QuestionId = question.TestQuestionID,
                QuestionText = question.QuestionText,
                Answers = question.Answers,
                CorrectAnswerIndex = correctAnswerIndex,
                SelectedAnswerIndex = selectedAnswerIndex,
                Explanation = question.Explanation,
                Difficulty = question.Difficulty
            };

            completedTestData.QuestionResults.Add(questionResult);

            var elapsedForQuestion = elapsedSecondsByQuestionIndex.TryGetValue(index, out var elapsed)
                ? elapsed
                : 0;
            // Questions with a blank TestQuestionID are keyed by Id formatted with "N" instead;
            // two questions with the same key would overwrite each other's entry in
            // QuestionAnswerTimes.
            var questionIdentifier = string.IsNullOrWhiteSpace(question.TestQuestionID)
                ? question.Id.ToString("N")
                : question.TestQuestionID;
            completedTestData.QuestionAnswerTimes[questionIdentifier] = elapsedForQuestion;

            // Each question goes into exactly one of the two hash lists and one difficulty
            // counter, chosen by IsCorrect.
            if (questionResult.IsCorrect)
            {
                correctCount++;
                completedTestData.CorrectlyAnsweredQuestionHashes.Add(questionIdentifier);
                ApplyDifficultyCount(completedTestData, questionResult.Difficulty, true);
            }
            else
            {
                completedTestData.IncorrectlyAnsweredQuestionHashes.Add(questionIdentifier);
                ApplyDifficultyCount(completedTestData, questionResult.Difficulty, false);
            }
        }

        completedTestData.QuestionsCorrect = correctCount;
        return completedTestData;
    }

    private static string CleanMarkupText(string value)
    {
        var cleaned = MarkdownBoldRx.Replace(value, "$1");
        cleaned = MarkdownItalicRx.Replace(cleaned, "$1$2");
        cleaned = AnyHtmlTagRx.Replace(cleaned, string.Empty);
        cleaned = MultiBlankLineRx.Replace(cleaned, "\n\n");
        return cleaned.Trim();
    }

    private static void ApplyDifficultyCount(
        CompletedTestData completed,
        QuestionDifficulty difficulty,
        bool isCorrect)
    {
        // A difficulty outside these four values changes no counter, though the question still
        // counts in QuestionsCorrect or the incorrect list.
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

    private void OnTextSizeButtonClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Toggles the slider; showing it starts the auto-hide countdown and hiding it cancels
            // that countdown.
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
            // Silently handle any issues
        }
    }

    private void OnTextSizeSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        try
        {
            // Rounded to a whole percent so the scale factor and the value shared with other views
            // agree, e.g. 117.6 becomes 117 → no, 118 and a factor of 1.18.
            var rounded = Math.Round(e.NewValue);
            currentTextScaleFactor = rounded / 100.0;
            
            // Content is rescaled first, then the custom track and thumb are moved, then other
            // views are told about the new size.
            UpdateTestContentTextSizes();

            UpdateSliderVisualElements(e.NewValue);
            
            // Passing this view as sender lets OnLessonTextSizeChanged recognise and skip its own
            // change.
            TextSizeSliderSyncService.Instance.UpdateTextSize(rounded, this);
            
            // Any change while the slider is visible pushes the auto-hide back by a full 10
            // seconds.
            if (TextSizeSliderContainer?.Visibility == Visibility.Visible)
            {
                StartOrResetSliderAutoHideTimer();
            }
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void UpdateTestContentTextSizes()
    {
        try
        {
            UpdateQuestionTextSizes();
            UpdateAnswerTextSizes();
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void UpdateQuestionTextSizes()
    {
        if (QuestionRichTextBlock == null)
            return;

        try
        {
            // Resizes the existing text in place from a 21 pt base rather than parsing the
            // question again.
            MarkupParser.RescaleRichTextBlockInPlace(QuestionRichTextBlock, currentTextScaleFactor, 21);
            // Scale factor changed: resolved font sizes changed, so re-rasterise
            // deferred at the current layout width.
            splitLayout.RescaleImagesDeferred();
        }
        catch (Exception)
        {
            // If the in-place rescale fails, the current question is rendered again from its text
            // at the new scale.
            if (currentQuestions.Count > 0 && currentQuestionIndex >= 0 && currentQuestionIndex < currentQuestions.Count)
            {
                DisplayQuestionText(currentQuestions[currentQuestionIndex].QuestionText);
            }
        }
    }

    private void UpdateAnswerTextSizes()
    {
        try
        {
            if (currentAnswerCells == null || currentAnswerCells.Count == 0)
                return;

            foreach (var answerCell in currentAnswerCells)
            {
                UpdateAnswerCellTextSize(answerCell);
            }

            // Larger or smaller text changes cell sizes, so the matrix fit is queued again.
            ScheduleMatrixAnswerFit();
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void UpdateSliderVisualElements(double sliderValue)
    {
        try
        {
            // Maps slider values 50–150 onto 0–1 and clamps anything outside, e.g. 100 gives 0.5.
            var normalizedValue = (sliderValue - 50.0) / 100.0;
            normalizedValue = Math.Max(0, Math.Min(1, normalizedValue));

            // The track is 150 px tall; at 0.5 the fill is 75 px high, placed 75 px from the top
            // so it grows upward from the bottom.
            var progressHeight = normalizedValue * 150;
            if (ProgressBar != null)
            {
                ProgressBar.Height = progressHeight;
                Canvas.SetTop(ProgressBar, 150 - progressHeight);
            }

            // The thumb's bottom margin runs from -20 at the minimum to 130 at the maximum; 0.5
            // gives 55.
            var thumbBottomMargin = (normalizedValue * 150) - 20;
            if (SliderThumbContainer != null)
            {
                SliderThumbContainer.Margin = new Thickness(0, 0, 0, thumbBottomMargin);
            }
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void OnSliderThumbPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (sender is Grid thumb)
            {
                // Capturing the pointer keeps move events coming while the pointer is outside the
                // thumb during a drag.
                thumb.CapturePointer(e.Pointer);
                isThumbDragging = true;
                // The press position and the thumb's margin are measured against the thumb's
                // parent, the same frame later moves use.
                initialPointerY = e.GetCurrentPoint(thumb.Parent as UIElement).Position.Y;
                initialThumbBottom = SliderThumbContainer?.Margin.Bottom ?? 0;
                
                if (ThumbScale != null)
                {
                    // Shrinks the thumb slightly as pressed feedback; release or capture loss
                    // restores it.
                    ThumbScale.ScaleX = 0.9;
                    ThumbScale.ScaleY = 0.9;
                }
            }
            e.Handled = true;
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void OnSliderThumbPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (isThumbDragging && TextSizeSlider != null && SliderThumbContainer != null)
            {
                if (sender is Grid thumb)
                {
                    var currentPoint = e.GetCurrentPoint(thumb.Parent as UIElement);
                    var deltaY = currentPoint.Position.Y - initialPointerY;
                    // Upward movement (negative deltaY) raises the thumb, so the delta is
                    // subtracted from the starting margin.
                    var newThumbBottom = initialThumbBottom - deltaY;
                    
                    // Inverse of UpdateSliderVisualElements: a thumb at 55 dragged up 30 px
                    // reaches 85, giving (85 + 20) / 150 = 0.7 and a slider value of 120.
                    newThumbBottom = Math.Max(-20, Math.Min(130, newThumbBottom));
                    
                    var normalizedValue = (newThumbBottom + 20) / 150.0;
                    var newSliderValue = 50.0 + (normalizedValue * 100.0);
                    newSliderValue = Math.Max(50, Math.Min(150, newSliderValue));
                    
                    // Setting Value runs OnTextSizeSliderValueChanged, which rescales content,
                    // moves the thumb and shares the size.
                    TextSizeSlider.Value = newSliderValue;
                }
            }
            e.Handled = true;
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void OnSliderThumbPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (sender is Grid thumb)
            {
                thumb.ReleasePointerCapture(e.Pointer);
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
            // Silently handle any issues
        }
    }

    private void OnSliderThumbPointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            // Ends the drag if capture is taken away without a release, so later moves do not keep
            // changing the size.
            isThumbDragging = false;
            if (ThumbScale != null)
            {
                ThumbScale.ScaleX = 1.0;
                ThumbScale.ScaleY = 1.0;
            }
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void StartOrResetSliderAutoHideTimer()
    {
        try
        {
            // Any previous timer is stopped first, so only one auto-hide countdown can be live.
            CancelSliderAutoHideTimer();

            sliderAutoHideTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            sliderAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
            // Fires once, 10 seconds after the last reset, and only hides the slider.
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
            // Silently handle any issues
        }
    }

    private void CancelSliderAutoHideTimer()
    {
        try
        {
            if (sliderAutoHideTimer != null)
            {
                sliderAutoHideTimer.Stop();
                // Cleared so the next start always creates a fresh timer.
                sliderAutoHideTimer = null;
            }
        }
        catch
        {
            // Silently handle any issues
        }
    }

    private void OnSwapPanelsClick(object sender, RoutedEventArgs e)
    {
        // The layout mode changes how wide the answers pane is and whether answers use one column
        // or two, so button widths and cells are rebuilt.
        splitLayout.CycleLayoutMode();

        UpdateNavigationButtonWidthsFromAnswersPane();

        if (currentQuestions.Count > 0 && currentQuestionIndex >= 0 && currentQuestionIndex < currentQuestions.Count)
        {
            LoadAnswerOptionsWithDynamicLayout(currentQuestions[currentQuestionIndex]);

            // Rebuilding the cells resets them all to Normal, so the stored choice for this
            // question is applied again.
            RestoreSelectedAnswerState();
        }
    }

    private void RestoreSelectedAnswerState()
    {
        if (!selectedAnswersByQuestionIndex.TryGetValue(currentQuestionIndex, out var selected))
            return;

        if (selected >= 0 && selected < currentAnswerCells.Count)
        {
            currentAnswerCells[selected].State = AnswerUIVisualState.Selected;
        }
    }

    private void OnAnswersHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Ignores zero widths and changes under half a pixel, so small layout jitter does not
        // trigger another resize and fit.
        if (e.NewSize.Width <= 0 || Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
        {
            return;
        }

        UpdateNavigationButtonWidths(e.NewSize.Width);
        ScheduleMatrixAnswerFit();
    }

}
