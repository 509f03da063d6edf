/*
 * Shows the result of a finished MTS session. LoadResult asks MTSGrader to read the record, sets
 * the minimum-score header, and styles the four window panels green for pass or red for fail,
 * hiding any panel whose subtest wasn't selected or has no score. Help opens in a Grid supplied by
 * the host, hiding the result content while it is open. HideOverlay restores the results both when
 * help goes back and when this view unloads.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSResultView : UserControl
{
    /// <summary>
    /// Static, so every instance shares these two brushes; ApplyWindow paints the title, score and
    /// border of a panel with the same one.
    /// </summary>
    private static readonly SolidColorBrush PassBrush = new(Color.FromArgb(255, 71, 255, 62));
    private static readonly SolidColorBrush FailBrush = new(Color.FromArgb(255, 201, 22, 0));

    private MTSResultHelpView? helpView;
    /// <summary>
    /// The host owns this grid; this view clears its children each time it shows or hides help.
    /// </summary>
    private readonly Grid overlayContainer;

    public event EventHandler? DoneRequested;

    public MTSResultView(Grid overlayContainer)
    {
        InitializeComponent();
        this.overlayContainer = overlayContainer;
        // Closing help on unload keeps the host's grid from still showing help after this view is
        // gone.
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        HideOverlay();
    }

    public void LoadResult(MTSSessionResult result)
    {
        var reading = MTSGrader.ReadRecord(result);

        if (reading.Older)
        {
            // Any TotalSimulatorTime other than 180 is labelled "06:00", so 180 gives "03:00"
            // while 360 or 200 both give "06:00".
            var totalLabel = result.TotalSimulatorTime == 180 ? "03:00" : "06:00";
            MinimumScoreLabel.Text = $"Minimum Passing Score ({totalLabel}):  {reading.Line}";
        }
        else
        {
            MinimumScoreLabel.Text = MTSBuiltInSettings.PassHeader(reading.Line);
        }

        // A missing key becomes null, which makes ApplyWindow collapse that panel instead of
        // showing an empty score.
        var memorizationWindow = reading.Windows.TryGetValue("memorization", out var memorizationResult) ? memorizationResult : (ValueTuple<string, bool>?)null;
        ApplyWindow(
            MemorizationBorder,
            MemorizationTitleLabel,
            MemorizationResultLabel,
            "Memorization",
            "Memorization\nWindow Score:",
            memorizationWindow,
            result.SelectedSubtests.Memorization);

        var calculationWindow = reading.Windows.TryGetValue("calculation", out var calculationResult) ? calculationResult : (ValueTuple<string, bool>?)null;
        ApplyWindow(
            CalculationBorder,
            CalculationTitleLabel,
            CalculationResultLabel,
            "Calculation",
            "Calculation\nWindow Score:",
            calculationWindow,
            result.SelectedSubtests.Calculation);

        var gaugeWindow = reading.Windows.TryGetValue("gauge", out var gaugeResult) ? gaugeResult : (ValueTuple<string, bool>?)null;
        ApplyWindow(
            GaugeBorder,
            GaugeTitleLabel,
            GaugeResultLabel,
            "Gauge",
            "Gauge Window\nScore:",
            gaugeWindow,
            result.SelectedSubtests.Gauge);

        var radioWindow = reading.Windows.TryGetValue("radio", out var radioResult) ? radioResult : (ValueTuple<string, bool>?)null;
        ApplyWindow(
            RadioBorder,
            RadioTitleLabel,
            RadioResultLabel,
            "Radio",
            "Radio Window\nScore:",
            radioWindow,
            result.SelectedSubtests.Radio);
    }

    /// <summary>
    /// Either hides the title, score and border together or shows all three, so a panel is never
    /// partly visible.
    /// </summary>
    private static void ApplyWindow(
        Border border,
        TextBlock titleLabel,
        TextBlock scoreLabel,
        string _title,
        string titleText,
        (string score, bool passed)? window,
        bool isEnabled)
    {
        if (!isEnabled || window is null)
        {
            titleLabel.Visibility = Visibility.Collapsed;
            scoreLabel.Visibility = Visibility.Collapsed;
            border.Visibility = Visibility.Collapsed;
            return;
        }

        titleLabel.Visibility = Visibility.Visible;
        scoreLabel.Visibility = Visibility.Visible;
        border.Visibility = Visibility.Visible;

        // Only the passed flag picks the colour; the score text is shown exactly as the grader
        // formatted it.
        var brush = window.Value.passed ? PassBrush : FailBrush;
        titleLabel.Text = titleText;
        titleLabel.Foreground = brush;
        scoreLabel.Text = window.Value.score;
        scoreLabel.Foreground = brush;
        border.BorderBrush = brush;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens here if no one has subscribed; the host decides what Done leads to.
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Don't open a second help overlay if one is already showing
        if (overlayContainer.Visibility == Visibility.Visible) return;
        ShowHelpOverlay();
    }

    private void ShowHelpOverlay()
    {
        // Don't open if overlay is already visible
        if (overlayContainer.Visibility == Visibility.Visible) return;

        helpView = new MTSResultHelpView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        helpView.BackRequested += OnHelpBackRequested;

        ResultContent.Visibility = Visibility.Collapsed;
        // Clearing first leaves the help view as the grid's only child.
        overlayContainer.Children.Clear();
        overlayContainer.Children.Add(helpView);
        overlayContainer.Visibility = Visibility.Visible;
    }

    private void OnHelpBackRequested(object? sender, EventArgs e)
    {
        HideOverlay();
    }

    private void HideOverlay()
    {
        if (helpView != null)
        {
            // Unsubscribing lets the dropped help view no longer call back into this view.
            helpView.BackRequested -= OnHelpBackRequested;
            helpView = null;
        }

        // These steps run even when no help is open, so calling this from Unloaded just collapses
        // the grid and shows the results.
        overlayContainer.Visibility = Visibility.Collapsed;
        overlayContainer.Children.Clear();
        ResultContent.Visibility = Visibility.Visible;
    }

}
