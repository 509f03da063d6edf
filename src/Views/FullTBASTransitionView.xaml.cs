/*
 * Fills the checkpoint screen for the three-leg Full TBAS run: Directional Orientation,
 * Multi-Tasking, and Stick and Rudder. Configure sets the title and the "n of 3" subtitle, shows
 * the next-leg card and continue text while legs remain, rebuilds the three progress bars and
 * scrolls to the top. The host listens for ContinueRequested to go to the next leg or to the
 * results.
 */
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullTBASTransitionView : UserControl
{
    public event EventHandler? ContinueRequested;

    /// <summary>
    /// Sets the order and labels of the progress bars. The count of 3 in the subtitle text assumes
    /// it has three entries.
    /// </summary>
    private static readonly string[] ProgressCodes = { "UAV", "MTS", "RC" };

    public FullTBASTransitionView()
    {
        InitializeComponent();
    }

    public void Configure(FullTbasCheckpointState state)
    {
        int completed = state.CompletedCount;
        bool runComplete = state.Kind == FullTbasCheckpointKind.RunComplete;

        TitleText.Text = runComplete ? "Full TBAS Complete" : "Component saved";
        // Mid-run this reads, for example, "2 of 3 · Multi-Tasking done" after the second leg is
        // saved.
        ProgressSubtitleText.Text = runComplete
            ? $"{completed} of 3 components saved"
            : $"{completed} of 3 · {LegDisplayName(state.FinishedLeg)} done";

        NextCardHost.Visibility = runComplete ? Visibility.Collapsed : Visibility.Visible;

        // Without a next leg, NextLegTitleText is left as it was. Only the button text changes to
        // the results wording.
        if (!runComplete && state.NextLeg is FullTbasLeg next)
        {
            NextLegTitleText.Text = LegMenuTitle(next);
            ContinueButtonText.Text = $"Continue to {LegMenuTitle(next)}";
        }
        else
        {
            ContinueButtonText.Text = "See your results";
        }

        BuildProgressBars(completed);
        MainScrollViewer?.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// Any leg not listed returns an empty string, which leaves a blank name in the subtitle.
    /// </summary>
    private static string LegDisplayName(FullTbasLeg leg) => leg switch
    {
        FullTbasLeg.Uav => "Directional Orientation",
        FullTbasLeg.Mts => "Multi-Tasking",
        FullTbasLeg.Rcs => "Stick and Rudder",
        _ => string.Empty
    };

    private static string LegMenuTitle(FullTbasLeg leg) => leg switch
    {
        FullTbasLeg.Uav => "Directional Orientation",
        FullTbasLeg.Mts => "Multi-Tasking",
        FullTbasLeg.Rcs => "Stick and Rudder",
        _ => string.Empty
    };

    private void BuildProgressBars(int completedCount)
    {
        ProgressLabelsPanel.Children.Clear();
        var blue = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x7A, 0xFF));
        var grey = new SolidColorBrush(Color.FromArgb(0xFF, 0xD3, 0xD3, 0xD3));
        var labelForeground = new SolidColorBrush(Color.FromArgb(0xFF, 0x66, 0x66, 0x66));

        // Bars are filled from the left by count alone, not by which leg finished. A
        // completedCount of 3 or more fills all three bars.
        for (int i = 0; i < ProgressCodes.Length; i++)
        {
            var column = new StackPanel { Spacing = 6, Width = 168 };
            var fill = new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = i < completedCount ? blue : grey
            };
            var label = new TextBlock
            {
                Text = ProgressCodes[i],
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = labelForeground,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            column.Children.Add(fill);
            column.Children.Add(label);
            ProgressLabelsPanel.Children.Add(column);
        }
    }

    private void OnContinueClick(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke(this, EventArgs.Empty);
}
