/*
 * Shows a finished test's score as two panels, a correct/answered ratio and an average answer time
 * rounded to two places, each colored green or red against a fixed threshold. LoadResult must be
 * called to fill and color the panels. The help button hides the results behind an overlay, and
 * its back button swaps them again by toggling visibility. The Done button raises DoneRequested so
 * the host can close the view.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Windows.UI;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TRResultView: UserControl
    {
        public event EventHandler? DoneRequested;
        public TRResultView()
        {
            InitializeComponent();
        }
        public void LoadResult(CompletedTestData data)
        {
            var correct = data.QuestionsCorrect;
            var answered = data.QuestionsAnswered;
            var rounded = Math.Round(data.AverageTimeToAnswerQuestions, 2);
            RatioValue.Text = $"{correct}/{answered}";
            // Green needs at least 90% correct. Checking answered first avoids dividing by zero,
            // so 0/0 stays red. For example, 9/10 = 0.9 is green, while 8/9 ≈ 0.889 is red.
            SolidColorBrush ratioColor = (answered > 0 && (double)correct / answered >= 0.9) ? SuccessBrush : FailureBrush;
            RatioTitle1.Foreground = ratioColor;
            RatioTitle2.Foreground = ratioColor;
            RatioTitle3.Foreground = ratioColor;
            RatioValue.Foreground = ratioColor;
            RatioBorder.BorderBrush = ratioColor;
            // With no correct answers, the time reads "NA" in red whatever the average is.
            if (correct == 0)
            {
                ReactionTimeValue.Text = "NA";
                ReactionTitle1.Foreground = FailureBrush;
                ReactionTitle2.Foreground = FailureBrush;
                ReactionTitle3.Foreground = FailureBrush;
                ReactionTimeValue.Foreground = FailureBrush;
                ReactionTimeBorder.BorderBrush = FailureBrush;
            }
            else
            {
                ReactionTimeValue.Text = $"{rounded}";
                // The test uses the rounded value, so 10.004 rounds to 10 and is green, while
                // 10.01 is red.
                SolidColorBrush reactionColor = (rounded <= 10) ? SuccessBrush : FailureBrush;
                ReactionTitle1.Foreground = reactionColor;
                ReactionTitle2.Foreground = reactionColor;
                ReactionTitle3.Foreground = reactionColor;
                ReactionTimeValue.Foreground = reactionColor;
                ReactionTimeBorder.BorderBrush = reactionColor;
            }
        }
        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the click does nothing.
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
        private static readonly SolidColorBrush SuccessBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private static readonly SolidColorBrush FailureBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48));
    }
}
