/*
 * Drives a lesson review screen: question text goes through MarkupParser into a RichTextBlock, and
 * answers become AnswerCellControl cells in a one- or two-column grid that the learner taps until
 * the correct one is found. Each CurrentQuestion change raised by LessonReviewViewModel rebuilds
 * the question and resets the per-question answer state. A correct tap reveals the Next/Finish
 * button and, when the question has one, an explanation button. Explanation and finished screens
 * are added as siblings in the parent Grid while this view is collapsed. A vertical 50–150%
 * text-size slider rescales question and answer text and is kept in step with other views through
 * TextSizeSliderSyncService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Feedback;
using AFOQTTBASPrep.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using DispatcherTimer = Microsoft.UI.Xaml.DispatcherTimer;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Lesson Review UserControl.
    /// - Navigates back to LessonListView when the review is finished
    /// - Single feedback button (reports current question)
    /// </summary>
    public sealed partial class LessonReviewView : UserControl
    {
        /// <summary>
        /// Upper bound for each navigation button's width; UpdateNavigationButtonWidths also
        /// applies a floor of 120.
        /// </summary>
        private const double MaxNavigationButtonWidth = 280;
        /// <summary>
        /// Fixed height given to both navigation buttons whenever their widths are recomputed.
        /// </summary>
        private const double NavigationButtonHeight = 50;
        /// <summary>
        /// Total horizontal space subtracted from the answers host width before the navigation
        /// button widths are computed.
        /// </summary>
        private const double NavigationButtonsHorizontalMargin = 48;

        /// <summary>
        /// Assigned by SetViewModel when LoadLessonReview runs; code that can run earlier checks it
        /// for null.
        /// </summary>
        public LessonReviewViewModel ViewModel { get; private set; } = null!;
        /// <summary>
        /// Stored in a field so the view model's back callback reads whichever action the latest
        /// LoadLessonReview call supplied.
        /// </summary>
        private Action? onBack;

        // Text size control
        private readonly DispatcherTimer textSizeAutoHideTimer = new DispatcherTimer();
        /// <summary>
        /// Drag state for the custom slider thumb, set on press and read while the pointer moves.
        /// </summary>
        private bool isDraggingThumb = false;
        /// <summary>
        /// Pointer Y at press time, measured relative to the thumb grid's parent; later moves are
        /// compared against it.
        /// </summary>
        private double initialPointerY = 0;
        /// <summary>
        /// Thumb container's bottom margin at press time, used as the base for the drag offset.
        /// </summary>
        private double initialThumbBottom = 0;

        // Answer state tracking
        private readonly List<AnswerCellControl> currentAnswerCells = new();
        /// <summary>
        /// Set once the correct cell is tapped; after that, further taps are ignored until the next
        /// question loads.
        /// </summary>
        private bool isAnswerRevealed = false;
        /// <summary>
        /// Coalesces fit requests so at most one answer-matrix fit is queued on the dispatcher at a
        /// time.
        /// </summary>
        private bool answerMatrixFitPending = false;
        /// <summary>
        /// Index of the most recently tapped cell, or -1; RestoreAnswerCellStates uses it to find
        /// the revealed correct cell again.
        /// </summary>
        private int selectedAnswerIndex = -1;
        /// <summary>
        /// Indices of wrong answers already tapped for the current question, so they stay disabled
        /// when the cells are rebuilt.
        /// </summary>
        private readonly HashSet<int> incorrectAnswerIndices = new();

        // Text size preference (percentage: 50–150, backing TextSizeSlider.Value)
        private double currentTextSizePercentage = 100;
        /// <summary>
        /// Always the percentage divided by 100, e.g. 120% gives 1.2; it is passed to MarkupParser
        /// and to each answer cell.
        /// </summary>
        private double currentTextScaleFactor = 1.0; // Used as delta for styled text segments

        /// <summary>
        /// Shared preferences object; its IsSplitLayout decides whether answers use one column or
        /// two.
        /// </summary>
        private readonly LandscapeLayoutPreferences layoutPreferences = LandscapeLayoutPreferences.Instance;
        /// <summary>
        /// Owns the question/answer split arrangement and is created from the named XAML elements.
        /// </summary>
        private readonly SplitLayoutController splitLayout;

        /// <summary>
        /// The controller needs the named elements, so it can only be built after
        /// InitializeComponent has run.
        /// </summary>
        public LessonReviewView()
        {
            InitializeComponent();
            // The question pane, answers host, divider, grip and question text block are all
            // passed in, along with the dispatcher queue for deferred work.
            splitLayout = new SplitLayoutController(
                ContentHostGrid,
                QuestionScrollViewer,
                AnswersHostGrid,
                HorizontalDivider,
                VerticalDividerGrip,
                QuestionRichTextBlock,
                DispatcherQueue);
            
            // Initialize text size auto-hide timer (10 seconds)
            textSizeAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
            // The tick handler collapses the slider panel.
            textSizeAutoHideTimer.Tick += OnTextSizeAutoHideTimerTick;
            // A width change of the answers area re-sizes the navigation buttons and re-fits the
            // answer matrix.
            AnswersHostGrid.SizeChanged += OnAnswersHostGridSizeChanged;
        }

        /// <summary>
        /// Pulls the shared text size each time the view enters the tree, so changes made elsewhere
        /// while it was away are picked up.
        /// </summary>
        private void OnLessonReviewViewLoaded(object sender, RoutedEventArgs e)
        {
            // Load current text size percentage
            currentTextSizePercentage = TextSizeSliderSyncService.Instance.ConnectedTextSize;
            // Example: a shared size of 80 gives a scale factor of 0.8.
            currentTextScaleFactor = currentTextSizePercentage / 100.0;
            
            if (TextSizeSlider != null)
            {
                // The handler is detached while Value is set, so this programmatic change is not
                // pushed back to the sync service as if the user had made it.
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = currentTextSizePercentage;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            }
            
            // Thumb margin and progress bar are both derived from the slider value just set.
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            // Reapply text size when view is reloaded
            ApplyTextSizeToReviewContent();
            // Paired with the unsubscribe in OnLessonReviewViewUnloaded, so the shared service
            // calls this view only while it is loaded.
            TextSizeSliderSyncService.Instance.TextSizeChanged += OnLessonTextSizeChanged;
        }

        private void OnLessonReviewViewUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops shared text-size updates from reaching this view after it leaves the tree.
            TextSizeSliderSyncService.Instance.TextSizeChanged -= OnLessonTextSizeChanged;
        }

        /// <summary>
        /// Receives text-size changes broadcast by the sync service and mirrors them into this
        /// view's slider and content.
        /// </summary>
        private void OnLessonTextSizeChanged(object? sender, double newSize)
        {
            // This view passes itself as the sender when it publishes a change, so its own
            // broadcasts are skipped here.
            if (sender == this)
            {
                return;
            }
            
            currentTextSizePercentage = newSize;
            currentTextScaleFactor = currentTextSizePercentage / 100.0;
            
            if (TextSizeSlider != null)
            {
                // Same detach/attach pattern as in the Loaded handler, so the incoming size is not
                // re-published.
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = currentTextSizePercentage;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            }
            
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            ApplyTextSizeToReviewContent();
        }

        /// <summary>
        /// Entry point for showing a lesson's review: it stores the back action, refreshes the
        /// split layout, creates a fresh view model and hands it the questions.
        /// </summary>
        public void LoadLessonReview(
            string trackId,
            string lessonId,
            string lessonTitle,
            List<ReviewQuestion> reviewQuestions,
            Action onBack)
        {
            // The view model below calls back through this field instead of capturing the
            // parameter.
            this.onBack = onBack;
            splitLayout.RefreshLayout();
            var vm = new LessonReviewViewModel(() =>
            {
                this.onBack?.Invoke();
            });
            // The view model is attached before SetLessonReview so that any CurrentQuestion change
            // it raises reaches OnViewModelPropertyChanged and loads the first question.
            SetViewModel(vm);
            vm.SetLessonReview(trackId, lessonId, lessonTitle, reviewQuestions);
            // With no questions, stale cells and text from a previous lesson are cleared and
            // replaced by a single message paragraph.
            if (!vm.HasReviewQuestions)
            {
                // Event handlers on the old cells are detached before the grid's children are
                // dropped.
                ClearAnswerCells();
                AnswersGrid?.Children.Clear();
                if (QuestionRichTextBlock != null)
                {
                    QuestionRichTextBlock.Blocks.Clear();
                    var emptyParagraph = new Paragraph();
                    var emptyRun = new Run { Text = "No review questions available for this lesson yet." };
                    emptyParagraph.Inlines.Add(emptyRun);
                    QuestionRichTextBlock.Blocks.Add(emptyParagraph);
                }
                if (NavigationButtonsPanel != null)
                {
                    // Navigation stays hidden because there is no question to answer.
                    NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        #region Overlay Cleanup

        /// <summary>
        /// Removes LessonReview explanation and Finished overlay views and hides the text size panel.
        /// </summary>
        public void CleanupOverlayViews()
        {
            // The auto-hide timer is stopped so it cannot fire on a panel that is already
            // collapsed.
            textSizeAutoHideTimer.Stop();
            TextSizeSliderContainer.Visibility = Visibility.Collapsed;

            // Overlays are only ever added to a parent Grid, so any other parent means there is
            // nothing to remove.
            if (this.Parent is not Grid parentGrid)
            {
                return;
            }

            RemoveExplanationViews(parentGrid);
            RemoveFinishedViews(parentGrid);
        }

        #endregion

        #region View Model Management

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so a
        /// replaced view model can no longer trigger question loads.
        /// </summary>
        private void SetViewModel(LessonReviewViewModel viewModel)
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
            ViewModel = viewModel;
            // Makes the view model the binding source for the XAML.
            DataContext = ViewModel;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        /// <summary>
        /// Only CurrentQuestion changes matter here; each one rebuilds the question text and answer
        /// grid.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LessonReviewViewModel.CurrentQuestion))
            {
                LoadCurrentQuestion();
            }
        }

        /// <summary>
        /// Resets per-question state, hides the post-answer buttons, renders the new question and
        /// answers, and scrolls both panes to the top.
        /// </summary>
        private void LoadCurrentQuestion()
        {
            try
            {
                if (ViewModel?.CurrentQuestion == null)
                {
                    return;
                }

                // Reset answer selection state
                selectedAnswerIndex = -1;
                // Clearing these three fields together means RestoreAnswerCellStates has nothing
                // to re-apply for a new question.
                isAnswerRevealed = false;
                incorrectAnswerIndices.Clear();

                // Hide navigation buttons until answer is correct
                if (NavigationButtonsPanel != null)
                {
                    NavigationButtonsPanel.Visibility = Visibility.Collapsed;
                }

                // Hide explanation button until answer is correct
                if (ShowExplanationButton != null)
                {
                    ShowExplanationButton.Visibility = Visibility.Collapsed;
                }

                // Load question text into the ScrollViewer TextBlock
                LoadQuestionText(ViewModel.CurrentQuestion.QuestionText);

                // Load answer options
                LoadAnswerOptions(ViewModel.CurrentQuestion.Answers);

                // Reset question ScrollViewer to top
                if (QuestionScrollViewer != null)
                {
                    // The final argument true turns off animation, so the jump back to the top is
                    // immediate.
                    QuestionScrollViewer.ChangeView(null, 0, null, true);
                }
                // The answers pane is also reset, in case the previous question had been scrolled.
                AnswersScrollViewer?.ChangeView(null, 0, null, true);
            }
            catch (Exception)
            { throw; }
        }

        /// <summary>
        /// Loads question text via MarkupParser into a RichTextBlock.
        /// Image widths pass the question content width to MarkupParser so images
        /// fit the question pane.
        /// </summary>
        private void LoadQuestionText(string? questionText)
        {
            // Any exception while rendering is swallowed, so a bad question leaves the text pane
            // as it was instead of stopping the review.
            try
            {
                if (QuestionRichTextBlock == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(questionText))
                {
                    // An empty question still clears the previous question's blocks.
                    QuestionRichTextBlock.Blocks.Clear();
                    return;
                }

                // A non-positive width from the controller is passed as null, so MarkupParser gets
                // no image width limit.
                var cw = splitLayout.GetQuestionContentWidth();
                // Base size 21 must match the value used by RescaleRichTextBlockInPlace in
                // ApplyTextSizeToReviewContent, so live rescaling keeps the same proportions.
                MarkupParser.PopulateRichTextBlock(
                    QuestionRichTextBlock,
                    questionText,
                    baseFontSize: 21,
                    fontFamily: "Times New Roman",
                    textScaleFactor: currentTextScaleFactor,
                    availableImageWidth: cw > 0 ? cw : (double?)null);

                if (QuestionScrollViewer != null)
                {
                    QuestionScrollViewer.ChangeView(null, 0, null, true);
                }

                // Images are rescaled on a later dispatcher pass through the split layout
                // controller.
                splitLayout.RescaleImagesDeferred();
            }
            catch (Exception)
            {
                // Silent failure - question text will not be displayed
            }
        }

        /// <summary>
        /// Loads answer options into the 2-column grid as AnswerCellControls.
        /// </summary>
        private void LoadAnswerOptions(List<ReviewQuestionAnswer>? answers)
        {
            // Rebuilds the answer grid from scratch: one Auto-height row per answer in split
            // layout, otherwise two star-width columns filled row by row.
            try
            {
                // Clear previous answer cells
                ClearAnswerCells();

                if (AnswersGrid == null)
                {
                    return;
                }

                // Rows and columns are cleared as well as children, because the column count
                // changes between split and non-split layouts.
                AnswersGrid.Children.Clear();
                AnswersGrid.RowDefinitions.Clear();
                AnswersGrid.ColumnDefinitions.Clear();

                // Null or empty answer lists leave an empty grid with no definitions.
                if (answers == null || answers.Count == 0)
                {
                    return;
                }

                var split = layoutPreferences.IsSplitLayout;
                AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (!split)
                {
                    AnswersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                // Example: five answers outside split layout give (5 + 1) / 2 = 3 rows; in split
                // layout they give five rows.
                int rowCount = split ? answers.Count : (answers.Count + 1) / 2;
                for (int i = 0; i < rowCount; i++)
                {
                    AnswersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                // Create AnswerCellControl for each answer
                for (int i = 0; i < answers.Count; i++)
                {
                    // The index is copied into a loop-local variable before it is stored on the
                    // cell.
                    int answerIndex = i;
                    // Tag keeps the index for HandleAnswerSelection; AnswerId is a letter, so
                    // index 0 is "a" and index 4 is "e".
                    var answerCell = new AnswerCellControl
                    {
                        Margin = new Thickness(4),
                        Tag = answerIndex,
                        IsCorrect = IsCorrectAnswerIndex(answerIndex),
                        AnswerData = answers[i],
                        AnswerId = ((char)('a' + i)).ToString(),
                        State = AnswerUIVisualState.Normal
                    };

                    // Subscribe to tap event
                    answerCell.CellTapped += OnAnswerCellTapped;
                    // A cell reports a change that needs the matrix re-fitted, which is routed to
                    // the coalesced fit.
                    answerCell.MatrixLayoutInvalidated += OnAnswerMatrixLayoutInvalidated;

                    // New cells start at the current text scale instead of the default size.
                    answerCell.UpdateTextSize(currentTextScaleFactor);

                    // Outside split layout, index 3 goes to row 1, column 1 and index 4 to row 2,
                    // column 0.
                    Grid.SetRow(answerCell, split ? answerIndex : answerIndex / 2);
                    Grid.SetColumn(answerCell, split ? 0 : answerIndex % 2);
                    AnswersGrid.Children.Add(answerCell);
                    // The list keeps the cells in answer order, so list position equals answer
                    // index; RestoreAnswerCellStates relies on this.
                    currentAnswerCells.Add(answerCell);
                }

                // Fitting is deferred because the cells have not been measured yet at this point.
                ScheduleAnswerMatrixFit();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Handles answer cell tap events.
        /// </summary>
        private void OnAnswerCellTapped(object? sender, EventArgs e)
        {
            // Ignores taps from anything other than an answer cell.
            if (sender is not AnswerCellControl selectedCell)
                return;

            HandleAnswerSelection(selectedCell);
        }

        /// <summary>
        /// Forwards a cell's layout change to the shared, coalesced fit.
        /// </summary>
        private void OnAnswerMatrixLayoutInvalidated(object? sender, EventArgs e)
        {
            ScheduleAnswerMatrixFit();
        }

        /// <summary>
        /// Queues one FitMatrixAnswers pass on the dispatcher; further calls before it runs are
        /// dropped because the pending flag is already set.
        /// </summary>
        private void ScheduleAnswerMatrixFit()
        {
            if (answerMatrixFitPending)
            {
                return;
            }

            // Set before queuing; if TryEnqueue does not accept the callback, the flag stays set
            // and later calls also return early.
            answerMatrixFitPending = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                // Cleared before fitting, so an invalidation raised during the fit can queue
                // another pass.
                answerMatrixFitPending = false;
                // Forces a layout pass so FitMatrixAnswers works from current sizes.
                AnswersGrid?.UpdateLayout();
                AnswerCellControl.FitMatrixAnswers(currentAnswerCells);
            });
        }

        /// <summary>
        /// Handles answer selection - checks if correct.
        /// </summary>
        private void HandleAnswerSelection(AnswerCellControl selectedCell)
        {
            // If already answered correctly, ignore selection
            if (isAnswerRevealed)
                return;

            // A cell whose Tag is not an int records -1, and RestoreAnswerCellStates then skips
            // it.
            selectedAnswerIndex = selectedCell.Tag is int i ? i : -1;

            // Correctness was set on the cell when it was created, from IsCorrectAnswerIndex.
            if (selectedCell.IsCorrect)
            {
                // Locks the question; the guard above ignores later taps.
                isAnswerRevealed = true;
                selectedCell.State = AnswerUIVisualState.Correct;

                // Only the other cells are disabled, so the correct one keeps its appearance.
                foreach (var cell in currentAnswerCells)
                {
                    if (cell != selectedCell)
                        cell.IsEnabled = false;
                }

                ShowNavigationButtons();
            }
            else
            {
                // A wrong cell is marked and disabled so it cannot be tapped again; the learner
                // keeps trying the remaining cells.
                selectedCell.State = AnswerUIVisualState.Incorrect;
                selectedCell.IsEnabled = false;
                // Recorded so the wrong mark survives a panel swap rebuild.
                incorrectAnswerIndices.Add(selectedAnswerIndex);
            }
        }

        /// <summary>
        /// Shows navigation buttons after correct answer.
        /// </summary>
        private void ShowNavigationButtons()
        {
            // The explanation button is shown only when the current question reports an
            // explanation.
            var hasExplanation = ViewModel?.CurrentQuestion?.HasExplanation ?? false;
            ShowExplanationButton.Visibility = hasExplanation ? Visibility.Visible : Visibility.Collapsed;
            // On the last question the same button reads "Finish Review"; OnNextQuestionClick
            // chooses the matching action.
            NextQuestionButton.Content = (ViewModel?.HasNextQuestion ?? false)
                ? "Next Question"
                : "Finish Review";
            NavigationButtonsPanel.Visibility = Visibility.Visible;
            // Widths depend on whether the explanation button is visible, so they are computed
            // after its visibility is set.
            UpdateNavigationButtonWidths();
        }

        /// <summary>
        /// Sizes and arranges the two navigation buttons: side by side when the layout is not split
        /// and an explanation is offered, otherwise stacked.
        /// </summary>
        private void UpdateNavigationButtonWidths()
        {
            if (AnswersHostGrid == null ||
                NextQuestionButton == null ||
                ShowExplanationButton == null ||
                NavigationButtonsPanel == null)
            {
                return;
            }

            var hostWidth = AnswersHostGrid.ActualWidth;
            // Skipped before the host has a real width; the SizeChanged handler and the deferred
            // update call this again later.
            if (hostWidth <= 0)
            {
                return;
            }

            // This local holds the negation of IsSplitLayout, so it is true only when the
            // preference is not split.
            var splitLayout = !layoutPreferences.IsSplitLayout;
            var explanationVisible = ShowExplanationButton.Visibility == Visibility.Visible;
            var useSideBySideLayout = splitLayout && explanationVisible;

            // Earlier explicit sizes are cleared before orientation changes, so old values do not
            // affect the new arrangement.
            NextQuestionButton.ClearValue(FrameworkElement.WidthProperty);
            ShowExplanationButton.ClearValue(FrameworkElement.WidthProperty);
            NextQuestionButton.ClearValue(FrameworkElement.HeightProperty);
            ShowExplanationButton.ClearValue(FrameworkElement.HeightProperty);
            NavigationButtonsPanel.Orientation = useSideBySideLayout ? Orientation.Horizontal : Orientation.Vertical;

            // Example: a host width of 500 leaves 452.
            var availableWidth = hostWidth - NavigationButtonsHorizontalMargin;
            double buttonWidth;

            if (useSideBySideLayout)
            {
                // Example: 452 available with a Spacing of 12 gives (452 - 12) / 2 = 220 per
                // button, which is within 120–280.
                var pairWidth = (availableWidth - NavigationButtonsPanel.Spacing) / 2;
                buttonWidth = Math.Min(MaxNavigationButtonWidth, Math.Max(120, pairWidth));
            }
            else
            {
                // Stacked buttons each get the full width, capped at 280 and floored at 120; 452
                // becomes 280 and 52 becomes 120.
                buttonWidth = Math.Min(MaxNavigationButtonWidth, Math.Max(120, availableWidth));
            }

            NextQuestionButton.Width = buttonWidth;
            ShowExplanationButton.Width = buttonWidth;
            NextQuestionButton.Height = NavigationButtonHeight;
            ShowExplanationButton.Height = NavigationButtonHeight;

            // Side by side, the pair is centred; stacked, each button stretches within its fixed
            // width.
            var pairAlignment = useSideBySideLayout
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Stretch;
            NextQuestionButton.HorizontalAlignment = pairAlignment;
            ShowExplanationButton.HorizontalAlignment = pairAlignment;
        }

        /// <summary>
        /// Reacts to width changes of the answers area only.
        /// </summary>
        private void OnAnswersHostGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Changes under half a pixel and zero widths are ignored to avoid repeated work for no
            // visible change.
            if (e.NewSize.Width <= 0 ||
                Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5)
            {
                return;
            }

            // Buttons are only re-measured while they are shown.
            if (NavigationButtonsPanel?.Visibility == Visibility.Visible)
            {
                UpdateNavigationButtonWidths();
            }

            // The answer matrix is re-fitted on every real width change.
            ScheduleAnswerMatrixFit();
        }

        /// <summary>
        /// Re-measures the navigation buttons once the grids have completed a layout pass.
        /// </summary>
        private void ScheduleNavigationButtonWidthUpdate()
        {
            // Deferred so both grids can be laid out in their new arrangement before the host
            // width is read.
            DispatcherQueue.TryEnqueue(() =>
            {
                ContentHostGrid?.UpdateLayout();
                AnswersHostGrid?.UpdateLayout();

                if (NavigationButtonsPanel?.Visibility == Visibility.Visible)
                {
                    UpdateNavigationButtonWidths();
                }
            });
        }

        /// <summary>
        /// Determines if the answer at given index is correct.
        /// Handles "answerA" through "answerE" correct answer strings.
        /// </summary>
        private bool IsCorrectAnswerIndex(int answerIndex)
        {
            // The comparison ignores case and surrounding spaces, so " AnswerC " matches index 2.
            var correctAnswer = ViewModel?.CurrentQuestion?.CorrectAnswer?.Trim().ToLowerInvariant();

            // A null or unrecognised value makes every index false, so no cell counts as correct.
            return correctAnswer switch
            {
                "answera" => answerIndex == 0,
                "answerb" => answerIndex == 1,
                "answerc" => answerIndex == 2,
                "answerd" => answerIndex == 3,
                "answere" => answerIndex == 4,
                _ => false
            };
        }

        /// <summary>
        /// Detaches both handlers before forgetting the cells, so old cells no longer drive
        /// selection or fitting.
        /// </summary>
        private void ClearAnswerCells()
        {
            foreach (var cell in currentAnswerCells)
            {
                cell.CellTapped -= OnAnswerCellTapped;
                cell.MatrixLayoutInvalidated -= OnAnswerMatrixLayoutInvalidated;
            }
            currentAnswerCells.Clear();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Back button handler.
        /// </summary>
        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // The view model's back command leads to the onBack action supplied by
            // LoadLessonReview.
            ViewModel?.BackCommand.Execute(null);
        }

        /// <summary>
        /// Report button handler - launches feedback for current question,
        /// or for the lesson when no question is shown.
        /// </summary>
        private async  void OnReportButtonClick(object sender, RoutedEventArgs e)
        {
            // Without a view model there is no lesson to report.
            if (ViewModel == null)
            {
                return;
            }
            try
            {
                // With a question on screen, the report is about that question; otherwise it is
                // about the lesson.
                var question = ViewModel.CurrentQuestion;
                if (question != null)
                {
                    // The position is shown one-based, so index 0 of 10 is question 1 of 10.
                    await ReportSheetPresenter.ShowReviewQuestionAsync(
                        ViewModel.LessonId,
                        ViewModel.LessonTitle,
                        question,
                        ViewModel.CurrentQuestionIndex + 1,
                        ViewModel.ReviewQuestions.Count,
                        XamlRoot,
                        false);
                }
                else
                {
                    // Lesson-level report used when no question is loaded, for example when the
                    // lesson has no review questions.
                    await ReportSheetPresenter.ShowLessonAsync(
                        ViewModel.LessonId,
                        ViewModel.LessonTitle,
                        XamlRoot);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Next/Finish button handler.
        /// If more questions remain, advance to next.
        /// If last question, call CompleteReviewAsync and show ReviewFinishedView.
        /// </summary>
        private async void OnNextQuestionClick(object sender, RoutedEventArgs e)
        {
            // Comparing to true also covers a null view model, which falls through to
            // FinishReviewAsync and returns there.
            if (ViewModel?.HasNextQuestion == true)
            {
                // More questions to review
                ViewModel.NextQuestionCommand.Execute(null);
            }
            else
            {
                // Last question - finish review
                await FinishReviewAsync();
            }
        }

        /// <summary>
        /// Explanation button handler.
        /// </summary>
        private void OnShowExplanationClick(object sender, RoutedEventArgs e)
        {
            // The button is shown only after a correct answer on a question that has an
            // explanation.
            ShowExplanationView();
        }

        /// <summary>
        /// Shows the embedded LessonReviewExplanationView overlay.
        /// </summary>
        private void ShowExplanationView()
        {
            // Requires a question to explain and a parent Grid to host the overlay.
            if (ViewModel?.CurrentQuestion == null)
                return;

            if (this.Parent is not Grid parentGrid)
                return;

            // Any earlier explanation overlay is removed first, so repeated clicks do not stack
            // views.
            RemoveExplanationViews(parentGrid);

            // HideExplanationView is passed as the callback for closing the overlay.
            var explanationView = LessonReviewExplanationView.CreateExplanationViewWithContext(
                "LessonReviewView",
                HideExplanationView);

            // Receives the same one-based position shown in reports.
            explanationView.SetExplanationData(
                ViewModel.CurrentQuestion,
                ViewModel.LessonId,
                ViewModel.LessonTitle,
                ViewModel.CurrentQuestionIndex + 1,
                ViewModel.ReviewQuestions.Count);

            parentGrid.Children.Add(explanationView);
            // This view is collapsed while the overlay covers the same parent grid.
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the explanation view overlay and returns to review.
        /// </summary>
        private void HideExplanationView()
        {
            // With no parent Grid there is no overlay to remove, and this view stays as it is.
            if (this.Parent is not Grid parentGrid)
                return;

            RemoveExplanationViews(parentGrid);
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Completes the review session and shows the ReviewFinishedView.
        /// </summary>
        private async Task FinishReviewAsync()
        {
            // Completion requires a view model; the finished screen appears only after it
            // succeeds.
            if (ViewModel == null)
                return;

            try
            {
                // If completion throws, the method returns and the learner stays on the last
                // question with Finish still available.
                await ViewModel.CompleteReviewAsync();
            }
            catch (Exception)
            {
                return;
            }
            ShowReviewFinishedView();
        }

        /// <summary>
        /// Shows the embedded LessonReviewFinishedView.
        /// </summary>
        private void ShowReviewFinishedView()
        {
            // The finished screen is a sibling overlay in the parent Grid, like the explanation
            // view.
            if (this.Parent is not Grid parentGrid)
                return;

            // Removes any earlier finished view so only one is present.
            RemoveFinishedViews(parentGrid);

            // NavigateBackFromFinished is passed as the callback for leaving the finished screen.
            var finishedView = LessonReviewFinishedView.CreateFinishedView(NavigateBackFromFinished);
            parentGrid.Children.Add(finishedView);
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Navigates back from the finished view.
        /// Removes the overlays, hides this view and returns to the lesson list.
        /// </summary>
        private void NavigateBackFromFinished()
        {
            // Both overlay types are removed so neither is left over in the parent when returning
            // to the list.
            if (this.Parent is Grid parentGrid)
            {
                RemoveFinishedViews(parentGrid);
                RemoveExplanationViews(parentGrid);
            }

            // This view stays collapsed; the main window shows the lesson list.
            this.Visibility = Visibility.Collapsed;
            
            // Switch to Syllabus tab and show lesson list
            if (App.CurrentWindow is MainWindow mainWindow)
            {
                // Runs only when the current window is a MainWindow.
                mainWindow.NavigateBackToLessonListFromReview();
            }
        }

        /// <summary>
        /// Removes every LessonReviewExplanationView in the parent grid, not just the most recent
        /// one.
        /// </summary>
        private static void RemoveExplanationViews(Grid parentGrid)
        {
            // Matches are copied to a list first, so children are removed only after enumeration
            // finishes.
            var viewsToRemove = parentGrid.Children
                .OfType<LessonReviewExplanationView>()
                .ToList();

            foreach (var view in viewsToRemove)
            {
                parentGrid.Children.Remove(view);
            }
        }

        /// <summary>
        /// Removes every LessonReviewFinishedView in the parent grid, using the same
        /// list-then-remove pattern.
        /// </summary>
        private static void RemoveFinishedViews(Grid parentGrid)
        {
            var viewsToRemove = parentGrid.Children
                .OfType<LessonReviewFinishedView>()
                .ToList();

            foreach (var view in viewsToRemove)
            {
                parentGrid.Children.Remove(view);
            }
        }

        #endregion

        #region Text Size Control Event Handlers

        /// <summary>
        /// TextSizeButton click handler — toggles slider visibility.
        /// </summary>
        private void OnTextSizeButtonClick(object sender, RoutedEventArgs e)
        {
            // Toggle slider visibility
            if (TextSizeSliderContainer == null) return;
            
            // Toggles the panel: hidden becomes visible and visible becomes hidden.
            var shouldShow = TextSizeSliderContainer.Visibility != Visibility.Visible;
            TextSizeSliderContainer.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
            
            if (shouldShow)
            {
                // Sync slider with current value
                if (TextSizeSlider != null)
                {
                    // Realigns the slider with the stored percentage before showing it.
                    TextSizeSlider.Value = currentTextSizePercentage;
                }
                UpdateSliderThumbPosition();
                UpdateProgressBar();
                // Start auto-hide timer
                StartTextSizeAutoHideTimer();
            }
            else
            {
                // Hide immediately, stop timer
                textSizeAutoHideTimer.Stop();
            }
        }

        /// <summary>
        /// Runs for both direct slider use and thumb drags, since the drag handler sets Value.
        /// </summary>
        private void OnTextSizeSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (sender is not Slider slider)
            {
                return;
            }

            // Visuals follow the raw value; only the rounded value changes the text size.
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            // Rounding means 119.6 applies as 120, and small moves within the same whole percent
            // change nothing.
            var newValue = Math.Round(slider.Value);
            
            // Always apply text size changes immediately for live updates
            if (Math.Abs(currentTextSizePercentage - newValue) > 0.0)
            {
                // Example: 120 gives a scale factor of 1.2.
                currentTextSizePercentage = newValue;
                currentTextScaleFactor = currentTextSizePercentage / 100.0;
                ApplyTextSizeToReviewContent();
                // Sync with other views
                TextSizeSliderSyncService.Instance.UpdateTextSize(currentTextSizePercentage, this);
            }
            
            // Reset auto-hide timer when slider interacted
            if (TextSizeSliderContainer.Visibility == Visibility.Visible)
            {
                // Each interaction restarts the 10-second countdown while the panel is open.
                StartTextSizeAutoHideTimer();
            }
        }

        /// <summary>
        /// Begins a custom thumb drag: pointer capture keeps move events coming even if the pointer
        /// leaves the thumb.
        /// </summary>
        private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid thumbGrid || SliderThumbContainer == null || SliderThumb == null) return;

            thumbGrid.CapturePointer(e.Pointer);
            isDraggingThumb = true;
            // Measured relative to the thumb grid's parent, the same reference used in the move
            // handler.
            initialPointerY = e.GetCurrentPoint(thumbGrid.Parent as UIElement).Position.Y;
            initialThumbBottom = SliderThumbContainer.Margin.Bottom;
            SliderThumb.Opacity = 0.9;
            // Marked handled so the press does not also reach elements underneath.
            e.Handled = true;
        }

        /// <summary>
        /// Turns vertical pointer movement into a slider value; moving up raises the bottom margin
        /// and the size.
        /// </summary>
        private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb || sender is not Grid thumbGrid || TextSizeSlider == null) return;

            var currentPointerY = e.GetCurrentPoint(thumbGrid.Parent as UIElement).Position.Y;
            var deltaY = currentPointerY - initialPointerY;
            
            // Screen Y grows downward, so the delta is subtracted; the margin is limited to the
            // -20 to 130 track.
            var newBottomMargin = Math.Clamp(initialThumbBottom - deltaY, -20, 130);
            // Example: starting at 55 (value 100) and moving up 30 gives margin 85, normalized (85
            // + 20) / 150 = 0.7, value 120.
            var normalized = (newBottomMargin + 20.0) / 150.0;
            var newValue = 50.0 + (normalized * 100);
            // Setting Value raises ValueChanged, which moves the thumb and applies the size.
            TextSizeSlider.Value = Math.Clamp(newValue, 50.0, 150.0);

            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag, releases capture and restores full thumb opacity.
        /// </summary>
        private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb) return;

            isDraggingThumb = false;
            (sender as UIElement)?.ReleasePointerCapture(e.Pointer);
            
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Also ends the drag if capture is lost without a release, so the drag flag and dimmed
        /// thumb do not linger.
        /// </summary>
        private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb) return;

            isDraggingThumb = false;
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Maps value 50–150 onto a bottom margin of -20 to 130; for example 100 gives 55 and 150
        /// gives 130.
        /// </summary>
        private void UpdateSliderThumbPosition()
        {
            if (TextSizeSlider == null || SliderThumbContainer == null) return;

            // Uses the same range as SliderThumb_PointerMoved, so a drag and a value update agree
            // on position.
            var normalized = (TextSizeSlider.Value - 50.0) / 100.0;
            var bottomMargin = -20 + (normalized * 150);
            SliderThumbContainer.Margin = new Thickness(0, 0, 0, bottomMargin);
        }

        /// <summary>
        /// Fills the 150-unit track from the bottom; for example value 120 gives height 105 and top
        /// 45.
        /// </summary>
        private void UpdateProgressBar()
        {
            if (TextSizeSlider == null || ProgressBar == null) return;

            var normalized = (TextSizeSlider.Value - 50.0) / 100.0;
            var progressHeight = normalized * 150.0;

            ProgressBar.Height = progressHeight;
            Canvas.SetTop(ProgressBar, 150.0 - progressHeight);
        }

        /// <summary>
        /// Applies the stored percentage to the question text and every answer cell.
        /// </summary>
        private void ApplyTextSizeToReviewContent()
        {
            currentTextScaleFactor = currentTextSizePercentage / 100.0;
            
            // Update question text - rescale existing Markup inlines for live slider changes
            if (QuestionRichTextBlock != null)
            {
                try
                {
                    // Rescales the existing inlines instead of re-parsing, so live slider changes
                    // keep the rendered question.
                    MarkupParser.RescaleRichTextBlockInPlace(
                        QuestionRichTextBlock,
                        currentTextScaleFactor,
                        21);
                }
                catch (Exception)
                {
                    // Fallback to reload if rescaling fails
                    if (ViewModel?.CurrentQuestion != null)
                    {
                        // If in-place rescaling throws, the question is parsed again at the new
                        // scale.
                        LoadQuestionText(ViewModel.CurrentQuestion.QuestionText);
                    }
                }
            }
            
            // Update answer text
            foreach (var cell in currentAnswerCells)
            {
                cell.UpdateTextSize(currentTextScaleFactor);
            }

            // Larger or smaller answer text changes cell sizes, so the matrix is re-fitted.
            ScheduleAnswerMatrixFit();
        }

        private void StartTextSizeAutoHideTimer()
        {
            // Stop then Start restarts the full 10-second interval instead of keeping the
            // remaining time.
            textSizeAutoHideTimer.Stop();
            textSizeAutoHideTimer.Start();
        }

        private void OnTextSizeAutoHideTimerTick(object sender, object e)
        {
            // The timer is one-shot: it stops on its first tick and restarts only on the next
            // interaction.
            textSizeAutoHideTimer.Stop();
            
            // Hide slider when timer completes
            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Panel swap (top pane ↔ read-along rail)

        /// <summary>
        /// Panel swap handler —
        /// delegates the layout cycle to the shared
        /// <see cref="SplitLayoutController"/>; this handler only re-emits
        /// the answers grid afterwards so the matrix arrangement updates
        /// against the new content host width.
        /// </summary>
        private void OnSwapPanelsClick(object sender, RoutedEventArgs e)
        {
            // The controller rearranges the panes and the split preference; the answer grid must
            // then be rebuilt to match.
            splitLayout.CycleLayoutMode();

            // Re-emit the answers grid so the 2-column matrix arrangement and
            // cell-fit logic adapt to the new content host arrangement.
            if (ViewModel?.CurrentQuestion?.Answers != null)
            {
                // Rebuilding recreates the cells in the new column layout but resets them to their
                // normal state.
                LoadAnswerOptions(ViewModel.CurrentQuestion.Answers);
                // Reapplies the wrong marks and any reveal, and shows the navigation buttons again
                // if the answer was revealed.
                RestoreAnswerCellStates();
            }

            // Deferred so button widths are measured against the grids after the new arrangement
            // has been laid out.
            ScheduleNavigationButtonWidthUpdate();
        }

        /// <summary>
        /// After <see cref="LoadAnswerOptions"/> rebuilds cells on panel swap, re-apply correct / incorrect
        /// state and interaction so the reveal state is preserved.
        /// </summary>
        private void RestoreAnswerCellStates()
        {
            // Bounds checks guard against indices that do not fit the rebuilt list.
            foreach (var incorrectIndex in incorrectAnswerIndices)
            {
                if (incorrectIndex >= 0 && incorrectIndex < currentAnswerCells.Count)
                {
                    var cell = currentAnswerCells[incorrectIndex];
                    cell.State = AnswerUIVisualState.Incorrect;
                    cell.IsEnabled = false;
                }
            }

            // Nothing more to restore unless the correct answer was already found and its index is
            // within range.
            if (!isAnswerRevealed || selectedAnswerIndex < 0 || selectedAnswerIndex >= currentAnswerCells.Count)
            {
                return;
            }

            // Same effect as a correct tap in HandleAnswerSelection: the correct cell is marked
            // and all others are disabled.
            var correctCell = currentAnswerCells[selectedAnswerIndex];
            correctCell.State = AnswerUIVisualState.Correct;
            foreach (var cell in currentAnswerCells)
            {
                if (cell != correctCell)
                {
                    cell.IsEnabled = false;
                }
            }

            // Also recomputes button widths for the new layout.
            ShowNavigationButtons();
        }

        #endregion
    }
}
