/*
 * Shows the score of a finished test. LoadResult reads CompletedTestData and fills two panels: the
 * ratio of correct to answered questions, and the average answer time rounded to two decimals. It
 * gives each panel the success or failure brush according to a fixed threshold. The done button
 * raises DoneRequested for the host, and the help buttons swap between the result content and a
 * help overlay.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views;

public sealed partial class BCResultView : UserControl
{
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush SuccessBrush =
        new(Windows.UI.Color.FromArgb(255, 75, 241, 0));

    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FailureBrush =
        new(Windows.UI.Color.FromArgb(255, 255, 59, 48));

    public event EventHandler DoneRequested;

    public BCResultView()
    {
        InitializeComponent();
    }

    public void LoadResult(CompletedTestData data)
    {
        int correct = data.QuestionsCorrect;
        int total = data.QuestionsAnswered;
        // Rounded before both display and the threshold test, so a raw 9.004 becomes 9.0 and
        // passes.
        double reactionTimeSeconds = Math.Round(data.AverageTimeToAnswerQuestions, 2);

        // PRIMARY: questions correct ratio
        RatioValue.Text = $"{correct}/{total}";

        // The cast avoids integer division, and the threshold is inclusive: 9/10 gives 0.9 and
        // succeeds, 8/10 fails. A total of 0 fails without dividing at all.
        var ratioColor = (total > 0 && (double)correct / total >= 0.9)
            ? SuccessBrush
            : FailureBrush;

        RatioTitle1.Foreground = ratioColor;
        RatioTitle2.Foreground = ratioColor;
        RatioTitle3.Foreground = ratioColor;
        RatioValue.Foreground = ratioColor;
        RatioBorder.BorderBrush = ratioColor;

        // SECONDARY: average reaction time
        if (correct == 0)
        {
            // With no correct answers the time is not shown; the panel reads NA and takes the
            // failure brush whatever the average is.
            ReactionTimeValue.Text = "NA";
            ReactionTitle1.Foreground = FailureBrush;
            ReactionTitle2.Foreground = FailureBrush;
            ReactionTitle3.Foreground = FailureBrush;
            ReactionTimeValue.Foreground = FailureBrush;
            ReactionTimeBorder.BorderBrush = FailureBrush;
        }
        else
        {
            ReactionTimeValue.Text = $"{reactionTimeSeconds}";

            // Inclusive limit: 9.0 seconds passes, while 9.01 fails.
            var reactionColor = reactionTimeSeconds <= 9.0
                ? SuccessBrush
                : FailureBrush;

            ReactionTitle1.Foreground = reactionColor;
            ReactionTitle2.Foreground = reactionColor;
            ReactionTitle3.Foreground = reactionColor;
            ReactionTimeValue.Foreground = reactionColor;
            ReactionTimeBorder.BorderBrush = reactionColor;
        }
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // The overlay replaces the result content instead of layering over it; OnHelpBackClick
        // reverses both settings.
        ResultContent.Visibility = Visibility.Collapsed;
        HelpOverlay.Visibility   = Visibility.Visible;
    }

    private void OnHelpBackClick(object sender, RoutedEventArgs e)
    {
        HelpOverlay.Visibility   = Visibility.Collapsed;
        ResultContent.Visibility = Visibility.Visible;
    }
}
