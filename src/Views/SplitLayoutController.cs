/*
 * Arranges the question pane and answers pane inside contentHost in one of two modes. In stacked
 * mode they sit in rows with a horizontal divider. In split mode they sit in two star columns
 * sized by a guideline fraction, with a draggable grip between them. Layout mode, guideline and
 * side come from the shared LandscapeLayoutPreferences instance. Grip drags change the guideline
 * without saving and persist it when the drag completes. Every layout change, drag and resize ends
 * by requesting a deferred image rescale. That request is merged into one dispatcher callback,
 * which measures the question content width and shrinks images in the question text to fit.
 */
using System;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Landscape split / stacked layout for the question and answers panes.
/// </summary>
public sealed class SplitLayoutController
{
    /// <summary>
    /// Passed to MarkupParser as the horizontal padding to subtract when computing the question's
    /// usable content width.
    /// </summary>
    private const double QuestionPaneHorizontalPadding = 30;
    /// <summary>
    /// Fallback for centering the grip before it has been measured and its ActualWidth is still 0.
    /// </summary>
    private const double DefaultGripWidth = 32;

    private readonly Grid contentHost;
    private readonly ScrollViewer questionPane;
    private readonly Grid answersPane;
    private readonly Rectangle horizontalDivider;
    private readonly SplitDividerGrip dividerGrip;
    private readonly RichTextBlock questionRichTextBlock;
    private readonly DispatcherQueue dispatcherQueue;

    /// <summary>
    /// Set while a rescale callback is queued, so a burst of drag or resize events yields one
    /// rescale per dispatcher pass.
    /// </summary>
    private bool rescalePending;
    private readonly LandscapeLayoutPreferences preferences = LandscapeLayoutPreferences.Instance;

    public SplitLayoutController(
        Grid contentHost,
        ScrollViewer questionPane,
        Grid answersPane,
        Rectangle horizontalDivider,
        SplitDividerGrip dividerGrip,
        RichTextBlock questionRichTextBlock,
        DispatcherQueue dispatcherQueue)
    {
        this.contentHost = contentHost;
        this.questionPane = questionPane;
        this.answersPane = answersPane;
        this.horizontalDivider = horizontalDivider;
        this.dividerGrip = dividerGrip;
        this.questionRichTextBlock = questionRichTextBlock;
        this.dispatcherQueue = dispatcherQueue;

        dividerGrip.DragPositionChanged += OnDividerDragPositionChanged;
        dividerGrip.DragCompleted += OnDividerDragCompleted;
        contentHost.SizeChanged += OnContentHostSizeChanged;

        // Loaded before the first BuildLayout so the initial arrangement uses the saved mode, side
        // and guideline.
        preferences.Load();
        BuildLayout();
    }

    public LandscapeLayoutPreferences Preferences => preferences;

    public void CycleLayoutMode()
    {
        preferences.CycleLayoutMode();
        BuildLayout();
        RescaleImagesDeferred();
    }

    public void RefreshLayout()
    {
        preferences.Load();
        // Rebuild runs on the dispatcher queue rather than inline, after work already queued.
        dispatcherQueue.TryEnqueue(() =>
        {
            BuildLayout();
            RescaleImagesDeferred();
        });
    }

    public double GetQuestionContentWidth() =>
        MarkupParser.GetQuestionContentWidthForLayout(
            preferences.IsSplitLayout,
            contentHost.ActualWidth,
            preferences.GuidelinePercent,
            preferences.IsQuestionOnLeft,
            questionPane.ActualWidth,
            QuestionPaneHorizontalPadding);

    public void RescaleImagesDeferred()
    {
        if (rescalePending)
        {
            return;
        }

        rescalePending = true;
        // The flag is cleared at the start of the callback, so a request made during the rescale
        // queues a fresh pass.
        dispatcherQueue.TryEnqueue(() =>
        {
            rescalePending = false;
            // Forces a measure and arrange so ActualWidth reflects the new rows or columns before
            // the width is read.
            contentHost.UpdateLayout();
            questionPane.UpdateLayout();
            RescaleImagesNow();
        });
    }

    private void RescaleImagesNow()
    {
        var availableWidth = GetQuestionContentWidth();
        // Width is 0 or less before the first layout pass; rescaling then would shrink images to
        // nothing.
        if (availableWidth <= 0)
        {
            return;
        }

        MarkupParser.AdjustImagesToFitAvailableWidth(questionRichTextBlock, availableWidth);
    }

    private void BuildLayout()
    {
        // Attached positions from the previous mode persist, such as row 2 or column 1. Resetting
        // first lets each branch set only what it needs.
        ResetChildPositions();
        contentHost.RowDefinitions.Clear();
        contentHost.ColumnDefinitions.Clear();

        if (!preferences.IsSplitLayout)
        {
            // Stacked: the question gets 2/5 and the answers 3/5 of the height left after the
            // divider's auto row.
            contentHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            contentHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });

            Grid.SetRow(questionPane, 0);
            Grid.SetRow(answersPane, 2);
            Grid.SetRow(horizontalDivider, 1);

            horizontalDivider.Visibility = Visibility.Visible;
            dividerGrip.Visibility = Visibility.Collapsed;
            return;
        }

        // Star weights keep the ratio: a guideline of 0.4 gives 0.4* and 0.6*, so the left column
        // takes 40% of the width.
        var guideline = preferences.GuidelinePercent;
        contentHost.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(guideline, GridUnitType.Star) });
        contentHost.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1 - guideline, GridUnitType.Star) });

        if (preferences.IsQuestionOnLeft)
        {
            Grid.SetColumn(questionPane, 0);
            Grid.SetColumn(answersPane, 1);
        }
        else
        {
            Grid.SetColumn(answersPane, 0);
            Grid.SetColumn(questionPane, 1);
        }

        horizontalDivider.Visibility = Visibility.Collapsed;
        dividerGrip.Visibility = Visibility.Visible;
        UpdateDividerPosition();
    }

    private void ResetChildPositions()
    {
        Grid.SetRow(questionPane, 0);
        Grid.SetColumn(questionPane, 0);
        Grid.SetRowSpan(questionPane, 1);
        Grid.SetColumnSpan(questionPane, 1);

        Grid.SetRow(answersPane, 0);
        Grid.SetColumn(answersPane, 0);
        Grid.SetRowSpan(answersPane, 1);
        Grid.SetColumnSpan(answersPane, 1);

        Grid.SetRow(horizontalDivider, 0);
        Grid.SetColumn(horizontalDivider, 0);
        Grid.SetRowSpan(horizontalDivider, 1);
        Grid.SetColumnSpan(horizontalDivider, 1);

        Grid.SetRow(dividerGrip, 0);
        Grid.SetColumn(dividerGrip, 0);
        Grid.SetRowSpan(dividerGrip, 1);
        // The grip spans both columns so that its left margin alone can place it anywhere across
        // the full width.
        Grid.SetColumnSpan(dividerGrip, 2);
    }

    private void ApplyGuidelineWidths()
    {
        // Only resizes the two existing split columns. It does nothing in stacked mode or before
        // BuildLayout has created them.
        if (!preferences.IsSplitLayout || contentHost.ColumnDefinitions.Count != 2)
        {
            return;
        }

        var guideline = preferences.GuidelinePercent;
        contentHost.ColumnDefinitions[0].Width = new GridLength(guideline, GridUnitType.Star);
        contentHost.ColumnDefinitions[1].Width = new GridLength(1 - guideline, GridUnitType.Star);
        UpdateDividerPosition();
    }

    private void UpdateDividerPosition()
    {
        var totalWidth = contentHost.ActualWidth;
        if (totalWidth <= 0)
        {
            return;
        }

        var gripWidth = dividerGrip.ActualWidth > 0 ? dividerGrip.ActualWidth : DefaultGripWidth;
        var guideline = preferences.GuidelinePercent;
        // Centers the grip on the boundary: width 1000, guideline 0.4, grip 32 gives 400 − 16 =
        // 384. The clamp keeps it within 0..968, so guideline 0 gives 0, not −16.
        var left = guideline * totalWidth - gripWidth / 2;
        left = Math.Clamp(left, 0, Math.Max(0, totalWidth - gripWidth));
        dividerGrip.Margin = new Thickness(left, 0, 0, 0);
    }

    private void OnDividerDragPositionChanged(object? sender, double pointerX)
    {
        var totalWidth = contentHost.ActualWidth;
        if (totalWidth <= 0)
        {
            return;
        }

        // X comes from the grip's parent, so 300 over a 1000-wide host gives a guideline of 0.3.
        // It is applied without being saved.
        preferences.UpdateGuidelineTransient(pointerX / totalWidth);
        ApplyGuidelineWidths();
        RescaleImagesDeferred();
    }

    private void OnDividerDragCompleted(object? sender, EventArgs e)
    {
        // Saved once at the end of a drag rather than on every move.
        preferences.SaveGuidelinePercent(preferences.GuidelinePercent);
        RescaleImagesDeferred();
    }

    private void OnContentHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero-sized host has no width to lay out against or fit images to, so the event is
        // skipped.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
        {
            return;
        }

        // Content width depends on the host width, so any cached width is stale after a resize.
        MarkupParser.InvalidateContentWidthCache();

        // In split mode this resizes the columns and repositions the grip. In any other case only
        // the grip position is recomputed.
        if (preferences.IsSplitLayout && contentHost.ColumnDefinitions.Count == 2)
        {
            ApplyGuidelineWidths();
        }
        else
        {
            UpdateDividerPosition();
        }

        RescaleImagesDeferred();
    }
}
