/*
 * Shows a question and its explanation as large rich text, plus the answer options when the
 * question comes from a completed practice test. It also offers back navigation, a report button
 * and a custom vertical text-size slider. Callers create the view (directly or through
 * CreateExplanationViewWithContext), then call SetExplanationData or
 * SetTestQuestionExplanationData. Those calls store the raw text, take the text size from
 * TextSizeSliderSyncService, render through MarkupParser and queue a deferred pass that fits
 * matrices to the available width. Size changes come from the slider drag or from the shared
 * service, and both end in ApplyTextSizeToExplanationContent. isTestQuestionExplanation picks the
 * report target, and whichever setup or data call ran last decides its value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using System;
using System.Linq;
using Windows.Foundation;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Review Explanation View
    /// Shows question and explanation in large text with back button
    /// </summary>
    public sealed partial class LessonReviewExplanationView : UserControl
    {
        private const string ViewName = "LessonReviewExplanationView";
        /// <summary>
        /// Answer options use a smaller base size than the 21-point base used for the question and
        /// explanation blocks.
        /// </summary>
        private const double AnswerOptionBaseFontSize = 18;
        private Action? onBack;
        /// <summary>
        /// Collapses the slider panel after 10 seconds without slider interaction; restarted on
        /// every change while the panel is visible.
        /// </summary>
        private readonly DispatcherTimer textSizeAutoHideTimer = new DispatcherTimer();
        private bool isTestQuestionExplanation;
        /// <summary>
        /// Collapses several fit requests made in the same turn into a single dispatcher callback.
        /// </summary>
        private bool matrixFitPending;

        // Text size properties
        private bool isTextSizeSyncSubscribed;
        /// <summary>
        /// Kept in step with currentTextScaleFactor, e.g. 125 here means a factor of 1.25.
        /// </summary>
        private double currentTextSizePercentage = 100;
        private double currentTextScaleFactor = 1.0;

        // Slider thumb drag state
        private bool isDraggingThumb;
        /// <summary>
        /// Pointer Y and thumb bottom margin captured at press; each move computes the new position
        /// as an offset from these, not from the previous move.
        /// </summary>
        private double initialPointerY;
        private double initialThumbBottom;

        // Store current content for rescaling
        private string? currentQuestionText = string.Empty;
        private string? currentExplanationText = string.Empty;

        // Report: set per-question when showing lesson review content.
        private ReviewQuestion? currentReviewQuestion;
        private string reportLessonId = string.Empty;
        private string reportLessonTitle = string.Empty;
        private int reportQuestionNumber;
        private int reportQuestionTotal;

        // Report: set per-question when showing test question explanations.
        public CompletedQuestionResult? currentTestQuestion { get; private set; }
        private TestSubject? reportTestSubject;
        private int reportTestQuestionNumber;
        private int reportTestQuestionTotal;

        public LessonReviewExplanationView()
        {
            // Subscribing here lets size changes from other views reach this instance as soon as
            // it exists, before it is loaded.
            this.InitializeComponent();

            // Initialize auto-hide timer
            textSizeAutoHideTimer.Interval = TimeSpan.FromSeconds(10);
            textSizeAutoHideTimer.Tick += OnTextSizeAutoHideTimerTick;

            SubscribeToTextSizeSync();
            this.SizeChanged += OnViewSizeChanged;
        }

        /// <summary>
        /// Resubscribes (needed after an Unloaded), reloads the shared size, syncs the slider
        /// visuals, hides the panel and rescales the content already shown.
        /// </summary>
        private void OnExplanationViewLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToTextSizeSync();
            SeedTextSizeFromSyncService();

            if (TextSizeSlider != null)
            {
                // The handler is detached so this assignment does not run
                // OnTextSizeSliderValueChanged, which would rebroadcast the same size to the sync
                // service.
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = currentTextSizePercentage;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            }

            UpdateSliderThumbPosition();
            UpdateProgressBar();

            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }

            textSizeAutoHideTimer.Stop();
            ApplyTextSizeToExplanationContent();
        }

        private void OnExplanationViewUnloaded(object sender, RoutedEventArgs e)
        {
            textSizeAutoHideTimer.Stop();
            TextSizeSliderSyncService.Instance.TextSizeChanged -= OnLessonTextSizeChanged;
            isTextSizeSyncSubscribed = false;

            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The sync service passes the originating view as sender; this view broadcasts with itself
        /// as sender (see UpdateTextSize below), so its own changes are skipped here.
        /// </summary>
        private void OnLessonTextSizeChanged(object? sender, double newSize)
        {
            if (ReferenceEquals(sender, this))
            {
                return;
            }

            currentTextSizePercentage = newSize;
            // Unlike GetSavedTextScaleFactor, the incoming size is not clamped here.
            currentTextScaleFactor = currentTextSizePercentage / 100.0;

            if (TextSizeSlider != null)
            {
                TextSizeSlider.ValueChanged -= OnTextSizeSliderValueChanged;
                TextSizeSlider.Value = currentTextSizePercentage;
                TextSizeSlider.ValueChanged += OnTextSizeSliderValueChanged;
            }

            UpdateSliderThumbPosition();
            UpdateProgressBar();
            ApplyTextSizeToExplanationContent();
        }

        private void SubscribeToTextSizeSync()
        {
            if (isTextSizeSyncSubscribed)
            {
                return;
            }

            TextSizeSliderSyncService.Instance.TextSizeChanged += OnLessonTextSizeChanged;
            isTextSizeSyncSubscribed = true;
        }

        /// <summary>
        /// Sets up the back button navigation direction
        /// </summary>
        public void SetupNavigation(Action onBack)
        {
            this.onBack = onBack;
        }

        /// <summary>
        /// Sets up back navigation and enables the report button for review explanation contexts.
        /// contextType decides which report target the report button operates on.
        /// </summary>
        public void SetupExplanationContext(string contextType, Action? onBack)
        {
            this.onBack = onBack;

            // Decide whether the report button is shown based on the caller context.
            // currentReviewQuestion/currentTestQuestion are populated by the corresponding
            // Set...ExplanationData method, which may run before or after this setup call.
            string normalized = contextType ?? string.Empty;
            isTestQuestionExplanation =
                normalized.Equals("TestReviewView", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("TestQuestionExplanation", StringComparison.OrdinalIgnoreCase);
            bool isReviewQuestionExplanation =
                normalized.Equals("LessonReviewView", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("LessonReviewExplanation", StringComparison.OrdinalIgnoreCase);

            if (isTestQuestionExplanation)
            {
                ReportButton.Visibility = Visibility.Visible;
            }
            else if (isReviewQuestionExplanation)
            {
                ReportButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Creates an explanation view for Review contexts with proper context setup
        /// </summary>
        public static LessonReviewExplanationView CreateExplanationViewWithContext(string contextType, Action? onBack)
        {
            var view = new LessonReviewExplanationView();
            view.SetupExplanationContext(contextType, onBack);
            return view;
        }

        /// <summary>
        /// Sets the question and explanation to display, captures review report context
        /// and applies the current lesson text size to both the question and explanation RichTextBlocks.
        /// </summary>
        public void SetExplanationData(ReviewQuestion question, string lessonId, string lessonTitle, int questionNumber, int questionTotal)
        {
            // Clears any test state so the report button targets the review question.
            currentTestQuestion = null;
            isTestQuestionExplanation = false;

            currentReviewQuestion = question;
            reportLessonId = lessonId ?? string.Empty;
            reportLessonTitle = lessonTitle ?? string.Empty;
            reportQuestionNumber = questionNumber;
            reportQuestionTotal = questionTotal;

            // Seeded before rendering so the new text appears at the size shared by the other
            // views.
            SeedTextSizeFromSyncService();

            // A null question leaves currentReviewQuestion null, so the report button then does
            // nothing.
            if (question == null)
            {
                currentQuestionText = string.Empty;
                currentExplanationText = "No explanation available.";
                UpdateRichTextBlock(QuestionRichTextBlock, currentQuestionText, currentTextScaleFactor);
                UpdateRichTextBlock(ExplanationRichTextBlock, currentExplanationText, currentTextScaleFactor);
                AnswerOptionsSection.Visibility = Visibility.Collapsed;
                return;
            }

            currentQuestionText = question.QuestionText;
            currentExplanationText = string.IsNullOrWhiteSpace(question.Explanation)
                ? "No explanation available."
                : question.Explanation;

            UpdateRichTextBlock(QuestionRichTextBlock, currentQuestionText, currentTextScaleFactor);
            UpdateRichTextBlock(ExplanationRichTextBlock, currentExplanationText, currentTextScaleFactor);

            // Review questions never show answer options; only the test path fills that section.
            AnswerOptionsSection.Visibility = Visibility.Collapsed;
            FitMatricesDeferred();
        }

        /// <summary>
        /// Sets the question and explanation to display for practice-test review context,
        /// loads the answer options, captures report context and applies the current text size.
        /// </summary>
        public void SetTestQuestionExplanationData(CompletedQuestionResult questionResult, TestSubject? testSubject, int questionNumber, int questionTotal)
        {
            // Cleared first so a null result leaves no earlier test question for reporting or
            // rescaling. currentReviewQuestion is not cleared, but the flag set next routes
            // reports to the test branch.
            currentTestQuestion = null;
            isTestQuestionExplanation = true;

            reportTestSubject = testSubject;
            reportTestQuestionNumber = questionNumber;
            reportTestQuestionTotal = questionTotal;

            SeedTextSizeFromSyncService();

            if (questionResult == null)
            {
                currentTestQuestion = null;
                currentQuestionText = string.Empty;
                currentExplanationText = "No explanation available.";
                UpdateRichTextBlock(QuestionRichTextBlock, currentQuestionText, currentTextScaleFactor);
                UpdateRichTextBlock(ExplanationRichTextBlock, currentExplanationText, currentTextScaleFactor);
                AnswerOptionsSection.Visibility = Visibility.Collapsed;
                return;
            }

            currentTestQuestion = questionResult;
            currentQuestionText = questionResult.QuestionText;
            currentExplanationText = string.IsNullOrWhiteSpace(questionResult.Explanation)
                ? "No explanation available."
                : questionResult.Explanation;

            UpdateRichTextBlock(QuestionRichTextBlock, currentQuestionText, currentTextScaleFactor);
            UpdateRichTextBlock(ExplanationRichTextBlock, currentExplanationText, currentTextScaleFactor);

            LoadAnswerOptions(questionResult, currentTextScaleFactor);
            FitMatricesDeferred();
        }

        /// <summary>
        /// Builds one Grid holding a single RichTextBlock for each answer; the rescaling and
        /// fitting code depends on this shape, reading the Grid's first child. Null or empty
        /// answers are skipped, so the section can be visible yet empty.
        /// </summary>
        private void LoadAnswerOptions(CompletedQuestionResult questionResult, double textScaleFactor)
        {
            if (questionResult == null || questionResult.Answers == null || questionResult.Answers.Count == 0)
            {
                AnswerOptionsSection.Visibility = Visibility.Collapsed;
                return;
            }

            AnswerOptionsSection.Visibility = Visibility.Visible;
            // Cleared before adding so a rebuild after a failed rescale does not duplicate the
            // options.
            AnswerOptionsList.Children.Clear();

            for (int i = 0; i < questionResult.Answers.Count; i++)
            {
                var answerText = questionResult.Answers[i];
                if (string.IsNullOrEmpty(answerText))
                {
                    continue;
                }

                // Each answer option uses Times New Roman with a black foreground.
                var container = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 4, 0, 4)
                };

                var rtb = new RichTextBlock
                {
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = AnswerOptionBaseFontSize,
                    Foreground = new SolidColorBrush(Colors.Black),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // Renders at the 18-point answer base with the current factor, replacing the
                // unscaled base FontSize set above.
                UpdateRichTextBlock(rtb, answerText, textScaleFactor, AnswerOptionBaseFontSize);
                container.Children.Add(rtb);

                AnswerOptionsList.Children.Add(container);
            }

            // Coalesces with the fit request made by the calling data method through
            // matrixFitPending.
            FitMatricesDeferred();
        }

        /// <summary>
        /// Parses text with markup and loads into RichTextBlock.
        /// </summary>
        private static void UpdateRichTextBlock(RichTextBlock richTextBlock, string text, double textScaleFactor, double baseFontSize = 21.0)
        {
            // If markup parsing throws, the block is refilled with the raw text as one plain run.
            // That run has no scale factor applied and takes the block's own font settings.
            try
            {
                MarkupParser.PopulateRichTextBlock(
                    richTextBlock,
                    text ?? string.Empty,
                    baseFontSize,
                    "Times New Roman",
                    textScaleFactor
                );
            }
            catch (Exception)
            {
                richTextBlock.Blocks.Clear();
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run { Text = text ?? string.Empty });
                richTextBlock.Blocks.Add(paragraph);
            }
        }

        /// <summary>
        /// Overwrites any local size with the shared one; the percentage is derived from the
        /// clamped factor, so it stays between 50 and 150.
        /// </summary>
        private void SeedTextSizeFromSyncService()
        {
            currentTextScaleFactor = GetSavedTextScaleFactor();
            currentTextSizePercentage = currentTextScaleFactor * 100.0;
        }

        private double GetSavedTextScaleFactor()
        {
            // Out-of-range values are pinned to the slider range: 200 becomes 150 (factor 1.5) and
            // 30 becomes 50 (factor 0.5).
            var connectedTextSize = Math.Clamp(
                TextSizeSliderSyncService.Instance.ConnectedTextSize,
                50.0,
                150.0);
            return connectedTextSize / 100.0;
        }

        /// <summary>
        /// Applies current text size scale to question, explanation, and (when visible) answer option RichTextBlocks.
        /// Prefers RescaleRichTextBlockInPlace; falls back to full rebuild only if in-place rescale throws.
        /// </summary>
        private void ApplyTextSizeToExplanationContent()
        {
            // Recomputed from the percentage so the factor matches it, whichever path changed the
            // percentage.
            currentTextScaleFactor = currentTextSizePercentage / 100.0;

            RescaleRichTextBlockOrRebuild(QuestionRichTextBlock, currentQuestionText);
            RescaleRichTextBlockOrRebuild(ExplanationRichTextBlock, currentExplanationText);

            // Answer blocks are touched only while a test question is shown and its options are
            // visible.
            if (currentTestQuestion != null && AnswerOptionsSection.Visibility == Visibility.Visible)
            {
                foreach (var child in AnswerOptionsList.Children)
                {
                    if (child is Grid container)
                    {
                        var block = container.Children.FirstOrDefault() as RichTextBlock;
                        if (block != null)
                        {
                            try
                            {
                                MarkupParser.RescaleRichTextBlockInPlace(block, currentTextScaleFactor, AnswerOptionBaseFontSize);
                            }
                            catch (Exception)
                            {
                                // Fall back to full rebuild from the stored CompletedQuestionResult if in-place rescale fails.
                                LoadAnswerOptions(currentTestQuestion, currentTextScaleFactor);
                                return;
                            }
                        }
                    }
                }
            }

            FitMatricesDeferred();
        }

        /// <summary>
        /// Re-fits embedded matrix content once the actual layout width is known or has changed.
        /// </summary>
        private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only react once actual layout width is known, and only when it actually changed.
            if (e.NewSize.Width > 0 && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 0.5)
            {
                FitMatricesDeferred();
            }
        }

        /// <summary>
        /// Defers fitting to a later dispatcher turn so layout can update ActualWidth after new
        /// content or a size change. The flag is reset at the start of the callback so later
        /// requests queue a new pass.
        /// </summary>
        private void FitMatricesDeferred()
        {
            if (matrixFitPending)
            {
                return;
            }

            matrixFitPending = true;
            this.DispatcherQueue.TryEnqueue(() =>
            {
                matrixFitPending = false;

                // Question and explanation fit to the content stack width, while answer matrices
                // fit to the answer list's own width below.
                double availableWidth = this.ContentStack?.ActualWidth ?? 0;

                FitMatricesInBlock(QuestionRichTextBlock, availableWidth);
                FitMatricesInBlock(ExplanationRichTextBlock, availableWidth);

                if (AnswerOptionsList != null)
                {
                    var renderedAnswerBlocks = AnswerOptionsList.Children
                        .OfType<Grid>()
                        .Select(container => container.Children.FirstOrDefault())
                        .OfType<RichTextBlock>()
                        .ToList();

                    double answerAvailableWidth = AnswerOptionsList.ActualWidth;
                    var answerMatrixControls = renderedAnswerBlocks
                        .SelectMany(block => MarkupParser.FindMatrixControlsInRichTextBlock(block))
                        .ToList();

                    // Matrices inside answer options are sized directly with ApplySurfaceFit
                    // rather than through AdjustInlineContentToFitAvailableWidth.
                    if (answerAvailableWidth > 0 && answerMatrixControls.Count > 0)
                    {
                        foreach (var matrix in answerMatrixControls)
                        {
                            matrix.ApplySurfaceFit(answerAvailableWidth);
                        }
                    }
                }
            });
        }

        private static void FitMatricesInBlock(RichTextBlock target, double availableWidth)
        {
            // An unmeasured width (0) would give no usable fit, so the block is left as it is.
            if (target == null || availableWidth <= 0)
            {
                return;
            }

            MarkupParser.AdjustInlineContentToFitAvailableWidth(target, availableWidth);
        }

        /// <summary>
        /// Rescales a RichTextBlock's content in place, rebuilding it from the stored text if that fails.
        /// </summary>
        private void RescaleRichTextBlockOrRebuild(RichTextBlock? richTextBlock, string? fallbackText)
        {
            if (richTextBlock == null)
            {
                return;
            }

            try
            {
                // 21.0 matches the default base of UpdateRichTextBlock, so a rebuild and an
                // in-place rescale give the same sizes.
                MarkupParser.RescaleRichTextBlockInPlace(richTextBlock, currentTextScaleFactor, 21.0);
            }
            catch (Exception)
            {
                // Fall back to full rebuild from stored text if in-place rescale fails.
                UpdateRichTextBlock(richTextBlock, fallbackText ?? string.Empty, currentTextScaleFactor);
            }
        }

        /// <summary>
        /// Toggles the slider panel. Opening resyncs slider, thumb and bar to the current size and
        /// starts the auto-hide timer; closing stops the timer so a pending tick does nothing
        /// stale.
        /// </summary>
        private void OnTextSizeButtonClick(object sender, RoutedEventArgs e)
        {
            if (TextSizeSliderContainer == null)
            {
                return;
            }

            bool isShowing = TextSizeSliderContainer.Visibility != Visibility.Visible;
            TextSizeSliderContainer.Visibility = isShowing
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!isShowing)
            {
                textSizeAutoHideTimer.Stop();
                return;
            }

            if (TextSizeSlider != null)
            {
                TextSizeSlider.Value = currentTextSizePercentage;
            }
            UpdateSliderThumbPosition();
            UpdateProgressBar();
            StartTextSizeAutoHideTimer();
        }

        private void OnTextSizeSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (sender is not Slider slider)
            {
                return;
            }

            // Thumb and bar follow every raw value, including fractional values during a drag.
            UpdateSliderThumbPosition();
            UpdateProgressBar();

            // Content is reapplied and broadcast only when the whole-number percentage changes:
            // dragging from 112.3 to 112.4 rounds to 112 both times and does nothing more.
            var roundedValue = Math.Round(slider.Value);
            if (Math.Abs(currentTextSizePercentage - roundedValue) > 0)
            {
                currentTextSizePercentage = roundedValue;
                currentTextScaleFactor = currentTextSizePercentage / 100.0;

                ApplyTextSizeToExplanationContent();
                // Passes this view as sender so its own OnLessonTextSizeChanged ignores the echo.
                TextSizeSliderSyncService.Instance.UpdateTextSize(currentTextSizePercentage, this);
            }

            // Each change restarts the countdown, so the panel stays up while the user keeps
            // adjusting.
            if (TextSizeSliderContainer.Visibility == Visibility.Visible)
            {
                StartTextSizeAutoHideTimer();
            }
        }

        private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid thumbGrid || SliderThumbContainer == null || SliderThumb == null)
            {
                return;
            }

            // Capturing the pointer keeps move and release events coming even when the pointer
            // leaves the thumb during a drag.
            thumbGrid.CapturePointer(e.Pointer);
            isDraggingThumb = true;

            // Positions are taken relative to the thumb's parent, which does not move, so the
            // thumb's own movement does not skew the delta.
            var point = e.GetCurrentPoint(thumbGrid.Parent as UIElement);
            initialPointerY = point.Position.Y;
            initialThumbBottom = SliderThumbContainer.Margin.Bottom;

            SliderThumb.Opacity = 0.9;
            e.Handled = true;
        }

        private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb || sender is not Grid thumbGrid || TextSizeSlider == null)
            {
                return;
            }

            var point = e.GetCurrentPoint(thumbGrid.Parent as UIElement);
            double currentPointerY = point.Position.Y;
            double deltaY = currentPointerY - initialPointerY;

            // Screen Y grows downward, so moving up (negative delta) raises the bottom margin.
            // From 55 (value 100), moving up 30 gives 85, normalized (85+20)/150 = 0.7, value
            // 50+70 = 120.
            double newThumbBottom = initialThumbBottom - deltaY;
            newThumbBottom = Math.Clamp(newThumbBottom, -20, 130);

            double normalizedPosition = (newThumbBottom + 20) / 150;
            double newValue = 50 + (normalizedPosition * 100);
            newValue = Math.Clamp(newValue, 50, 150);

            // Setting Value fires OnTextSizeSliderValueChanged, which repositions the thumb from
            // the value and applies the size.
            TextSizeSlider.Value = newValue;
            e.Handled = true;
        }

        private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb)
            {
                return;
            }

            isDraggingThumb = false;

            if (sender is UIElement element)
            {
                element.ReleasePointerCapture(e.Pointer);
            }

            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Handles capture lost without a release, such as capture taken elsewhere, so the drag
        /// state and thumb opacity do not stay stuck.
        /// </summary>
        private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (!isDraggingThumb)
            {
                return;
            }

            isDraggingThumb = false;

            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Updates the position of the slider thumb based on the current slider value.
        /// </summary>
        private void UpdateSliderThumbPosition()
        {
            if (TextSizeSlider == null || SliderThumbContainer == null)
            {
                return;
            }

            // Maps 50–150 onto the margin range -20 to 130: value 100 gives 0.5, so the margin is
            // -20 + 75 = 55. This is the inverse of the mapping in SliderThumb_PointerMoved.
            double normalizedValue = (TextSizeSlider.Value - 50) / 100.0;

            // Range is from -20 (bottom) to 130 (top)
            // Total range is 150
            double bottomMargin = -20 + (normalizedValue * 150);

            SliderThumbContainer.Margin = new Thickness(0, 0, 0, bottomMargin);
        }

        /// <summary>
        /// Updates the visual height of the progress bar based on the slider value.
        /// </summary>
        private void UpdateProgressBar()
        {
            if (TextSizeSlider == null || ProgressBar == null)
            {
                return;
            }

            // Value 125 gives 0.75, so the height is 112.5 and the top is 150 - 112.5 = 37.5. The
            // bar grows upward from the bottom of a 150-unit track.
            double normalizedValue = (TextSizeSlider.Value - 50) / 100.0;

            // Height is from 0 (at 50%) to 150 (at 150%)
            double height = normalizedValue * 150;

            ProgressBar.Height = height;
            Canvas.SetTop(ProgressBar, 150 - height);
        }

        private void StartTextSizeAutoHideTimer()
        {
            // Stopping first restarts the full 10-second interval instead of keeping the earlier
            // countdown.
            textSizeAutoHideTimer.Stop();
            textSizeAutoHideTimer.Start();
        }

        private void OnTextSizeAutoHideTimerTick(object? sender, object e)
        {
            textSizeAutoHideTimer.Stop();
            if (TextSizeSliderContainer != null)
            {
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Does nothing if no callback has been set.
            onBack?.Invoke();
        }

        /// <summary>
        /// Opens the report sheet bound to the currently-displayed review question or
        /// test question explanation.
        /// </summary>
        private async void OnReportButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isTestQuestionExplanation)
                {
                    if (currentTestQuestion == null)
                    {
                        return;
                    }

                    // XamlRoot ties the report sheet to the window hosting this view.
                    await AFOQTTBASPrep.Views.Feedback.ReportSheetPresenter.ShowTestQuestionAsync(
                        currentTestQuestion,
                        reportTestQuestionNumber,
                        reportTestQuestionTotal,
                        reportTestSubject,
                        this.XamlRoot
                    );
                }
                else
                {
                    if (currentReviewQuestion == null)
                    {
                        return;
                    }

                    await AFOQTTBASPrep.Views.Feedback.ReportSheetPresenter.ShowReviewQuestionAsync(
                        reportLessonId,
                        reportLessonTitle,
                        currentReviewQuestion,
                        reportQuestionNumber,
                        reportQuestionTotal,
                        this.XamlRoot,
                        fromExplanation: true
                    );
                }
            }
            catch (Exception)
            {
                // Silent on failure - report flow must never affect review/explanation flow.
            }
        }
    }
}
