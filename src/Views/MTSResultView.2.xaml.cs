/*
 * Shows the scores of one finished session and lets the user open a help screen or finish.
 * LoadResult derives a passing threshold from the session length, then runs ApplyScore once per
 * subtest to show or hide its panel and colour it green or red. The help screen is placed in a
 * Grid supplied by the owner, and ResultContent is hidden while it shows. HideOverlay undoes this
 * on Back and on unload, so the shared Grid is left empty and collapsed.
 */
using System;
using Windows.UI;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class MTSResultView : UserControl
    {
        /// <summary>
        /// Static brushes are shared by every instance; ApplyScore uses PassBrush or FailBrush for
        /// a subtest's title, score and border.
        /// </summary>
        private static readonly SolidColorBrush PassBrush = new(
            Color.FromArgb(255, 71, 255, 62));

        private static readonly SolidColorBrush FailBrush = new(
            Color.FromArgb(255, 201, 22, 0));

        private static readonly SolidColorBrush DisabledBrush = new(
            Color.FromArgb(255, 120, 120, 120));

        /// <summary>
        /// Non-null only while the help screen is shown, so HideOverlay can unsubscribe from it and
        /// drop it.
        /// </summary>
        private MTSResultHelpView? helpView;
        /// <summary>
        /// Owned by the caller and possibly shared with other views; this view clears its children
        /// whenever it shows or hides help.
        /// </summary>
        private readonly Grid overlayContainer;


        public event EventHandler? DoneRequested;

        public MTSResultView(Grid overlayContainer)
        {
            this.InitializeComponent();
            this.overlayContainer = overlayContainer;
            this.Unloaded += this.OnUnloaded;
        }

        /// <summary>
        /// Hides help on unload so neither the help view nor a visible overlay is left in the
        /// caller's Grid once this view is gone.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            HideOverlay();
        }

        public void LoadResult(MTSSessionResult result)
        {
            // Only a 180-second session uses the lower threshold: 180 gives 35 and "03:00", while
            // any other length, such as 360, gives 70 and "06:00".
            var minimumPassingScore = result.TotalSimulatorTime == 180 ? 35 : 70;
            var minutesText = result.TotalSimulatorTime == 180 ? "03:00" : "06:00";

            this.MinimumScoreLabel.Text =
                $"Minimum Passing Score ({minutesText}):  {minimumPassingScore}";

            // Each subtest is passed the same threshold; its flag from SelectedSubtests decides
            // whether its panel appears at all.
            ApplyScore(
                this.MemorizationBorder,
                this.MemorizationTitleLabel,
                this.MemorizationResultLabel,
                "Memorization",
                result.MemorizationScore,
                minimumPassingScore,
                result.SelectedSubtests.Memorization);

            ApplyScore(
                this.CalculationBorder,
                this.CalculationTitleLabel,
                this.CalculationResultLabel,
                "Calculation",
                result.CalculationScore,
                minimumPassingScore,
                result.SelectedSubtests.Calculation);

            ApplyScore(
                this.GaugeBorder,
                this.GaugeTitleLabel,
                this.GaugeResultLabel,
                "Gauge",
                result.GaugeScore,
                minimumPassingScore,
                result.SelectedSubtests.Gauge);

            ApplyScore(
                this.RadioBorder,
                this.RadioTitleLabel,
                this.RadioResultLabel,
                "Radio",
                result.RadioScore,
                minimumPassingScore,
                result.SelectedSubtests.Radio);
        }

        private static void ApplyScore(
            Border border,
            TextBlock titleLabel,
            TextBlock scoreLabel,
            string title,
            int score,
            int minimumScore,
            bool isEnabled)
        {
            // A subtest that was not selected has its border and labels collapsed, so no score
            // shows for it.
            if (!isEnabled)
            {
                titleLabel.Visibility = Visibility.Collapsed;
                scoreLabel.Visibility = Visibility.Collapsed;
                border.Visibility = Visibility.Collapsed;
                return;
            }

            // Set Visible explicitly, because panels collapsed by an earlier LoadResult on this
            // instance would otherwise stay hidden.
            titleLabel.Visibility = Visibility.Visible;
            scoreLabel.Visibility = Visibility.Visible;
            border.Visibility = Visibility.Visible;

            // The comparison is inclusive: with a threshold of 70, a score of 70 passes and 69
            // fails.
            var statusBrush = score >= minimumScore ? PassBrush : FailBrush;

            // The known titles get a fixed line break; any other title falls back to "title", a
            // new line, and "Score:".
            titleLabel.Text = title switch
            {
                "Memorization" => "Memorization\nWindow Score:",
                "Gauge" => "Gauge Window\nScore:",
                "Calculation" => "Calculation\nWindow Score:",
                "Radio" => "Radio Window\nScore:",
                _ => $"{title}\nScore:"
            };

            titleLabel.Foreground = statusBrush;
            scoreLabel.Text = score.ToString();
            scoreLabel.Foreground = statusBrush;
            border.BorderBrush = statusBrush;
        }

        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            this.DoneRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // Ignores the click while the overlay is already showing, so a second help view is not
            // stacked.
            if (this.overlayContainer.Visibility == Visibility.Visible)
                return;

            ShowHelpOverlay();
        }

        /// <summary>
        /// Also checks visibility itself, so it is safe to call from anywhere besides OnHelpClick.
        /// </summary>
        private void ShowHelpOverlay()
        {
            if (this.overlayContainer.Visibility == Visibility.Visible)
                return;

            this.helpView = new MTSResultHelpView
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            this.helpView.BackRequested += this.OnHelpBackRequested;

            // ResultContent is hidden behind the help screen; Clear before Add means the Grid then
            // holds only this help view.
            this.ResultContent.Visibility = Visibility.Collapsed;
            this.overlayContainer.Children.Clear();
            this.overlayContainer.Children.Add(this.helpView);
            this.overlayContainer.Visibility = Visibility.Visible;
        }

        private void OnHelpBackRequested(object? sender, EventArgs e)
        {
            HideOverlay();
        }

        private void HideOverlay()
        {
            // Unsubscribes before dropping the reference, so a stale help view cannot call back
            // into this view.
            if (this.helpView is not null)
            {
                this.helpView.BackRequested -= this.OnHelpBackRequested;
                this.helpView = null;
            }

            // Runs even when no help view exists, for example on unload, and clears whatever the
            // shared Grid holds.
            this.overlayContainer.Visibility = Visibility.Collapsed;
            this.overlayContainer.Children.Clear();
            this.ResultContent.Visibility = Visibility.Visible;
        }
    }
}
