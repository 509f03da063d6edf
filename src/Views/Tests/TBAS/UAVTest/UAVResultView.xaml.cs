/*
 * Shows the score screen for a finished UAV round from its list of targets. The constructor colors
 * the ratio and reaction-time cards, hands a summary to the view model and plays a sound. It then
 * starts the entrance storyboard and, without awaiting them, saves the result and runs the review
 * check. Keys arrive through a preview handler once the control takes focus on load, and
 * isHelpPageVisible decides whether they drive the help overlay or the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using SkiaSharp;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest
{
    public sealed partial class UAVResultView : UserControl
    {
        #region Fields

        /// <summary>
        /// Receives this view's play-again and back handlers; its second and third callbacks both
        /// lead back.
        /// </summary>
        private readonly UAVResultViewModel viewModel;
        private readonly List<TargetData> targetData;
        private readonly Action onNavigateBack;
        private readonly Action onPlayAgain;
        /// <summary>
        /// Mirrors HelpOverlay's visibility; every path that shows or hides the overlay sets both.
        /// </summary>
        private bool isHelpPageVisible = false;

        /// <summary>
        /// Green marks a passing card and red a failing one; each brush is shared by every element
        /// it colors.
        /// </summary>
        private readonly SolidColorBrush successBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private readonly SolidColorBrush failureBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 201, 22, 0));

        #endregion

        #region Constructor

        public UAVResultView(List<TargetData> testData, Action navigateBack, Action playAgain)
        {
            // Must run first, since every named element used below is created by it.
            this.InitializeComponent();
            this.targetData = testData;
            this.onNavigateBack = navigateBack;
            this.onPlayAgain = playAgain;

            viewModel = new UAVResultViewModel(
                HandlePlayAgain,
                HandleNavigateBack,
                HandleNavigateBack
            );

            // Set scale transforms
            RatioBorder.RenderTransform = new ScaleTransform { CenterX = 0.5, CenterY = 0.5 };
            // An origin of 0.5,0.5 is relative to the element, so any scaling of the border grows
            // from its middle.
            RatioBorder.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

            ReactionTimeBorder.RenderTransform = new ScaleTransform { CenterX = 0.5, CenterY = 0.5 };
            ReactionTimeBorder.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

            // ProcessResults fills the cards before the storyboard shows them. The two async calls
            // are not awaited, so the constructor returns while they run; each catches its own
            // exceptions.
            ProcessResults();
            StartEntranceAnimation();
            SaveResultsToDatabase();
            CheckForAppReview();

            // A focusable control that takes focus once loaded lets OnPreviewKeyDown receive
            // Enter, Space and H without a click.
            this.IsTabStop = true;
            this.Loaded += OnLoaded;
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        #endregion

        #region Event Handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Focus(FocusState.Programmatic);
        }

        #endregion

        #region Processing

        private void ProcessResults()
        {
            // With no targets the cards keep their XAML defaults, the view model gets nothing and
            // no sound plays.
            if (targetData == null || targetData.Count == 0)
                return;

            int total = targetData.Count;
            int correct = targetData.Count(t => t.IsCorrect);
            double accuracy = total > 0 ? correct * 100.0 / total : 0;

            var correctTargets = targetData.Where(t => t.IsCorrect).ToList();
            // Rounded to two places before the 2.5 test below, so 2.496 becomes 2.50 and shows
            // red, while 2.494 becomes 2.49 and shows green.
            double avgReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targetData), 2, MidpointRounding.AwayFromZero);

            // The ratio turns green from 80% on: 39 of 48 (81.25%) is green, 38 of 48 (79.2%) is
            // red.
            RatioValue.Text = $"{correct}/{total}";

            // Update ratio colors based on 80% threshold
            if (accuracy >= 80.0)
            {
                RatioBorder.BorderBrush = successBrush;
                RatioTitle1.Foreground = successBrush;
                RatioTitle2.Foreground = successBrush;
                RatioTitle3.Foreground = successBrush;
                RatioValue.Foreground = successBrush;
            }
            else
            {
                RatioBorder.BorderBrush = failureBrush;
                RatioTitle1.Foreground = failureBrush;
                RatioTitle2.Foreground = failureBrush;
                RatioTitle3.Foreground = failureBrush;
                RatioValue.Foreground = failureBrush;
            }

            // With no correct targets there is no average to show, so the card reads NA and is
            // red.
            if (correctTargets.Count == 0)
            {
                ReactionTimeValue.Text = "NA";
                ReactionTimeBorder.BorderBrush = failureBrush;
                ReactionTitle1.Foreground = failureBrush;
                ReactionTitle2.Foreground = failureBrush;
                ReactionTitle3.Foreground = failureBrush;
                ReactionTimeValue.Foreground = failureBrush;
            }
            else
            {
                ReactionTimeValue.Text = avgReactionTime.ToString("F2");
                
                // At or above 2.5 seconds the reaction time fails.
                if (avgReactionTime >= 2.5)
                {
                    ReactionTimeBorder.BorderBrush = failureBrush;
                    ReactionTitle1.Foreground = failureBrush;
                    ReactionTitle2.Foreground = failureBrush;
                    ReactionTitle3.Foreground = failureBrush;
                    ReactionTimeValue.Foreground = failureBrush;
                }
                else
                {
                    ReactionTimeBorder.BorderBrush = successBrush;
                    ReactionTitle1.Foreground = successBrush;
                    ReactionTitle2.Foreground = successBrush;
                    ReactionTitle3.Foreground = successBrush;
                    ReactionTimeValue.Foreground = successBrush;
                }
            }

            // Hard mode is read from the first target alone; rapid fire is reported off.
            var results = new UAVGameResults
            {
                TestData = targetData,
                TotalQuestions = total,
                CorrectAnswers = correct,
                AccuracyPercent = accuracy,
                WasHardMode = targetData.FirstOrDefault()?.DifficultyIsHard ?? false,
                WasRapidFireMode = false
            };

            viewModel.DisplayResults(results);
            // Uses the unrounded accuracy, so the sound shares the 80% cut with the ratio card.
            PlayResultSound(accuracy);
        }

        private async Task SaveResultsToDatabase()
        {
            try 
            {
                // Convert to UAVTestResult model
                var testResult = Models.UAVTestResult.CreateFromTargetData(targetData);
                // A new data service is made per save; any exception is dropped, so a failed save
                // leaves the screen as it is.
                var dataService = new Services.UAVDataService();
                await dataService.SaveTestResultAsync(testResult, targetData);
            }
            catch (Exception) { }
        }

        private async Task CheckForAppReview()
        {
            try 
            {
                // Repeats the accuracy math of ProcessResults on the same list; an empty or null
                // list ends here.
                if (targetData == null || targetData.Count == 0) return;

                int correct = targetData.Count(t => t.IsCorrect);
                int total = targetData.Count;
                double accuracy = total > 0 ? correct * 100.0 / total : 0;

                if (accuracy >= 80.0)
                {
                    await Task.Delay(1500);
                }
            }
            catch (Exception) { }
        }

        private void PlayResultSound(double accuracyPercent)
        {
            var soundManager = Services.SoundManager.Instance;
            // Three bands: 80% and up plays the correct sound, 60% to under 80% the toggle sound
            // (e.g. 70%), and anything lower the incorrect sound.
            if (accuracyPercent >= 80) soundManager?.PlayCorrect();
            else if (accuracyPercent >= 60) soundManager?.PlayLSKToggle();
            else soundManager?.PlayIncorrect();
        }

        #endregion

        #region Animation

        private void StartEntranceAnimation()
        {
            // Does nothing when the resource is missing or not a Storyboard.
            var storyboard = Resources["EntranceAnimation"] as Storyboard;
            storyboard?.Begin();
        }

        #endregion

        #region Button Handlers

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            // Same exit as Enter and Space, but with the toggle sound first.
            HandleNavigateBack();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            isHelpPageVisible = true;
            HelpOverlay.Visibility = Visibility.Visible;
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            isHelpPageVisible = false;
            HelpOverlay.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Keyboard

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // While help is open only Escape acts, closing the overlay without the toggle sound;
            // other keys stay unhandled and continue their routing.
            if (isHelpPageVisible)
            {
                if (e.Key == VirtualKey.Escape)
                {
                    isHelpPageVisible = false;
                    HelpOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
                return;
            }

            switch (e.Key)
            {
                // Enter and Space leave the screen as Done does, without its sound.
                case VirtualKey.Enter:
                case VirtualKey.Space:
                    HandleNavigateBack();
                    e.Handled = true;
                    break;
                case VirtualKey.H:
                    // Null arguments are fine here, since the click handler reads neither.
                    OnHelpButtonClick(null, null);
                    e.Handled = true;
                    break;
            }
        }

        #endregion

        #region Navigation

        private void HandleNavigateBack()
        {
            // A null callback makes leaving a no-op.
            onNavigateBack?.Invoke();
        }

        private void HandlePlayAgain()
        {
            onPlayAgain?.Invoke();
        }

        #endregion
    }
}
