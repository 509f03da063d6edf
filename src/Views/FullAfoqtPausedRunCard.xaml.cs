/*
 * Shows a paused full-test run as a card with a title, a start time, a progress summary and a
 * segmented progress bar. Assigning RunState calls OnRunStateChanged, which runs UpdateDisplay.
 * UpdateDisplay fills the text properties and rebuilds the bar's cells in ProgressPanel. These
 * text properties raise no change notification, so the view only picks them up when
 * Bindings.Update() runs at the end. The Continue button raises ContinueRequested for the host to
 * handle.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace AFOQTTBASPrep.Views;

public sealed partial class FullAfoqtPausedRunCard : UserControl
{
    /// <summary>
    /// Every assignment to RunState, null included, rebuilds the whole card through
    /// OnRunStateChanged.
    /// </summary>
    public static readonly DependencyProperty RunStateProperty =
        DependencyProperty.Register(
            nameof(RunState),
            typeof(FullAfoqtPausedRunCardData),
            typeof(FullAfoqtPausedRunCard),
            new PropertyMetadata(null, OnRunStateChanged));

    public FullAfoqtPausedRunCardData? RunState
    {
        get => (FullAfoqtPausedRunCardData?)GetValue(RunStateProperty);
        set => SetValue(RunStateProperty, value);
    }

    public string TitleText { get; private set; } = "Full AFOQT Test";
    public string DateTakenText { get; private set; } = string.Empty;
    public string ProgressSubtitleText { get; private set; } = string.Empty;

    /// <summary>
    /// Static brushes shared by every card; done and next segments use one brush for both bar and
    /// label, while pending labels get a separate brush from pending bars.
    /// </summary>
    private static readonly SolidColorBrush DoneBrush = new(Windows.UI.Color.FromArgb(255, 0, 122, 255));
    private static readonly SolidColorBrush NextBrush = new(Windows.UI.Color.FromArgb(255, 236, 140, 11));
    private static readonly SolidColorBrush PendingBrush = new(Windows.UI.Color.FromArgb(255, 210, 209, 215));
    private static readonly SolidColorBrush PendingLabelBrush = new(Windows.UI.Color.FromArgb(255, 142, 142, 147));

    public event EventHandler? ContinueRequested;

    public FullAfoqtPausedRunCard()
    {
        InitializeComponent();
    }

    private static void OnRunStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FullAfoqtPausedRunCard card)
        {
            card.UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        // A null state clears the date, subtitle and bar cells but leaves TitleText as it was.
        if (RunState == null)
        {
            DateTakenText = string.Empty;
            ProgressSubtitleText = string.Empty;
            ProgressPanel.Children.Clear();
            Bindings.Update();
            return;
        }

        TitleText = FullAfoqtUserProgressCardTitle.Format(RunState.PresetKey);
        DateTakenText = FormatStartedAt(RunState.StartedAt);

        // Both counts are clamped to the range 0 to TotalComponents, so 7 completed of 5 shows as
        // 5.
        var completed = Math.Clamp(RunState.CompletedComponentCount, 0, RunState.TotalComponents);
        var nextIndex = Math.Clamp(RunState.NextComponentIndex, 0, RunState.TotalComponents);

        // With TotalComponents 5, a next index of 5 or more gives "5 of 5 done" with no Next part.
        ProgressSubtitleText = nextIndex >= RunState.TotalComponents
            ? $"{completed} of {RunState.TotalComponents} done"
            : $"{completed} of {RunState.TotalComponents} done · Next: {NextLineComponentName(RunState.NextComponentTitle)}";

        BuildProgressBar(nextIndex);
        Bindings.Update();
    }

    private void BuildProgressBar(int nextIndex)
    {
        ProgressPanel.Children.Clear();
        ProgressPanel.ColumnDefinitions.Clear();

        // The bar is driven by PlanCodes and SavedComponentIndices, not by the clamped completed
        // count. No plan codes means an empty bar.
        var planCodes = RunState?.PlanCodes ?? [];
        if (planCodes.Count == 0)
        {
            return;
        }

        var savedIndices = new HashSet<int>(RunState?.SavedComponentIndices ?? []);

        for (var i = 0; i < planCodes.Count; i++)
        {
            // Equal star widths give each component the same share of the row.
            ProgressPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < planCodes.Count; i++)
        {
            var done = savedIndices.Contains(i);
            // With 4 codes, saved {0, 2} and next 1, cells 0 and 2 are done, 1 is next and 3 is
            // pending. A saved index never shows as next.
            var isNext = !done && i == nextIndex && nextIndex < planCodes.Count;
            var barBrush = done ? DoneBrush : isNext ? NextBrush : PendingBrush;
            var labelBrush = done ? DoneBrush : isNext ? NextBrush : PendingLabelBrush;

            var cell = new StackPanel { Spacing = 4 };
            cell.Children.Add(new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = barBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            cell.Children.Add(new TextBlock
            {
                Text = planCodes[i],
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 11,
                Foreground = labelBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            Grid.SetColumn(cell, i);
            ProgressPanel.Children.Add(cell);
        }
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Verbal Test" becomes "Verbal" while "Verbal
    /// test" stays whole.
    /// </summary>
    private static string NextLineComponentName(string componentTitle)
    {
        const string Suffix = " Test";
        return componentTitle.EndsWith(Suffix, StringComparison.Ordinal)
            ? componentTitle[..^Suffix.Length]
            : componentTitle;
    }

    private static string FormatStartedAt(DateTime startedAt)
    {
        // Only UTC values are converted; Local and Unspecified times are shown as given. The en-US
        // culture keeps month names and AM/PM fixed whatever the user's locale.
        var displayTime = startedAt.Kind == DateTimeKind.Utc ? startedAt.ToLocalTime() : startedAt;
        return displayTime.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }
}
