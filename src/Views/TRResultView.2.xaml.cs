/*
 * Fills in a test result panel from a completed test's counts and average answer time, coloring
 * each metric's titles, value and border with one shared success or failure brush. Call LoadResult
 * to populate the panel. The ratio section is always set, while the reaction section shows NA when
 * nothing was answered correctly. Done only raises DoneRequested for the host, and the Help
 * buttons swap visibility between the result content and a help overlay.
 */
using AFOQTTBASPrep.Models;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace AFOQTTBASPrep.Views;
public sealed partial class TRResultView : UserControl
{
    #region Members
    /// <summary>
    /// Static, so every instance reuses the same two brushes for both metric sections.
    /// </summary>
    static readonly SolidColorBrush SuccessBrush = new(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    static readonly SolidColorBrush FailureBrush = new(Windows.UI.Color.FromArgb(255, 255, 59, 48));
    public event EventHandler? DoneRequested;
    #endregion

    #region Initialization Functions
    public TRResultView()
    {
        InitializeComponent();
    }

    #endregion

    #region Load Functions
    public void LoadResult(CompletedTestData data)
    {
        int questionsCorrect = data.QuestionsCorrect;
        int questionsAnswered = data.QuestionsAnswered;
        // Rounded before the threshold test below, so 10.004 displays as 10 and passes.
        double averageQuestionReactionTime = Math.Round(data.AverageTimeToAnswerQuestions, 2);

        RatioValue.Text = $"{questionsCorrect}/{questionsAnswered}";
        // Passes at 90% or better: 9/10 gives 0.9 and succeeds, 8/10 fails, and 0/0 shows on the
        // failure brush.
        SolidColorBrush ratioColor = questionsAnswered > 0 && (double)questionsCorrect / questionsAnswered >= 0.9
            ? SuccessBrush
            : FailureBrush;
        RatioTitle1.Foreground = ratioColor;
        RatioTitle2.Foreground = ratioColor;
        RatioTitle3.Foreground = ratioColor;
        RatioValue.Foreground = ratioColor;
        RatioBorder.BorderBrush = ratioColor;

        // With no correct answers the time shows NA in failure colors, and the return skips the
        // numeric threshold below.
        if (questionsCorrect == 0)
        {
            ReactionTimeValue.Text = "NA";
            ReactionTitle1.Foreground = FailureBrush;
            ReactionTitle2.Foreground = FailureBrush;
            ReactionTitle3.Foreground = FailureBrush;
            ReactionTimeValue.Foreground = FailureBrush;
            ReactionTimeBorder.BorderBrush = FailureBrush;
            return;
        }

        ReactionTimeValue.Text = $"{averageQuestionReactionTime}";
        SolidColorBrush reactionColor = averageQuestionReactionTime <= 10
            ? SuccessBrush
            : FailureBrush;
        ReactionTitle1.Foreground = reactionColor;
        ReactionTitle2.Foreground = reactionColor;
        ReactionTitle3.Foreground = reactionColor;
        ReactionTimeValue.Foreground = reactionColor;
        ReactionTimeBorder.BorderBrush = reactionColor;
    }
    #endregion

    #region Button Handlers
    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        // Null-conditional, so nothing happens when no host has subscribed.
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        ResultContent.Visibility = Visibility.Collapsed;
        HelpOverlay.Visibility = Visibility.Visible;
    }

    private void OnHelpBackClick(object sender, RoutedEventArgs e)
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
        ResultContent.Visibility = Visibility.Visible;
    }
    #endregion
}
