/*
 * Shows a finished test's score as a correct/answered ratio and colours it green or red depending
 * on whether at least 90 percent of answers were correct. The host calls LoadResult after
 * construction, listens to DoneRequested, and the Help buttons swap the result content for a help
 * overlay and back.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Helpers;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class ICResultView : UserControl
    {
        public event EventHandler? DoneRequested;

        /// <summary>
        /// The brushes are static, so every instance shares them.
        /// </summary>
        private static readonly SolidColorBrush SuccessBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private static readonly SolidColorBrush FailureBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48));

        public ICResultView()
        {
            this.InitializeComponent();
        }

        public void LoadResult(CompletedTestData data)
        {
            // Format 45/50
            int correct = data.QuestionsCorrect;
            int total = data.QuestionsAnswered;
            RatioValue.Text = $"{correct}/{total}";

            // 90% Success Rate color
            bool passed = (total > 0 && ((double)correct / total) >= 0.90);
            // Because total is checked first, zero answers shows "0/0" in red without dividing by
            // zero; 45/50 gives 0.90 and passes, while 44/50 gives 0.88 and fails.
            var resultBrush = passed ? SuccessBrush : FailureBrush;
            RatioTitle1.Foreground = resultBrush;
            RatioTitle2.Foreground = resultBrush;
            RatioTitle3.Foreground = resultBrush;
            RatioValue.Foreground = resultBrush;
            RatioBorder.BorderBrush = resultBrush;
        }

        /// <summary>
        /// The click does nothing if no handler is subscribed.
        /// </summary>
        private void OnDoneClick(object sender, RoutedEventArgs e) =>
            DoneRequested?.Invoke(this, EventArgs.Empty);
        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            ResultContent.Visibility = Visibility.Collapsed;
            HelpOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reverses OnHelpClick so that only one panel is visible at a time.
        /// </summary>
        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            HelpOverlay.Visibility = Visibility.Collapsed;
            ResultContent.Visibility = Visibility.Visible;
        }
    }
}
