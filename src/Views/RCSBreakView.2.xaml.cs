/*
 * Shows a break screen between sections: which of three sections just finished, the next training
 * mode, and a stopwatch that counts up once per second. When Continue is clicked, the stopwatch is
 * replaced by a 3-2-1 countdown, and then the supplied callback runs. On load, the top and right
 * borders are filled with decorative MFD-style buttons whose counts are worked out from the fixed
 * 1600 by 1000 layout. Two DispatcherTimers drive the view: the stopwatch stops when the countdown
 * begins, and both are stopped and detached on unload.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSBreakView : UserControl
    {
        private const double FixedWidth = 1600.0;
        private const double FixedHeight = 1000.0;
        private const double BaseButtonSize = 55.0;
        private const double BorderOffsetDistance = 10.0;
        /// <summary>
        /// Each button also carries a trailing margin of ButtonSpacing, so the step from one button
        /// to the next is 55 + 65 = 120.
        /// </summary>
        private const double ButtonSpacing = BaseButtonSize + BorderOffsetDistance;
        
        private const double TopBorderHeight = 50.0; 
        private const double RightBorderWidth = 47.0; 

        private readonly Action onBreakComplete;
        private readonly DispatcherTimer stopwatchTimer;
        private readonly DispatcherTimer finalCountdownTimer;
        private const int FinalCountdownStart = 3;
        private int elapsedBreakSeconds;
        private int finalCountdownValue = FinalCountdownStart;
        /// <summary>
        /// Guards the countdown so repeated Continue clicks cannot restart it or reset the value
        /// mid-count.
        /// </summary>
        private bool hasStartedFinalCountdown;

        public RCSBreakView(int completedSectionNumber, RCTrainingMode nextMode, Action onBreakComplete)
        {
            InitializeComponent();
            this.onBreakComplete = onBreakComplete;

            stopwatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            stopwatchTimer.Tick += OnStopwatchTick;

            finalCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            finalCountdownTimer.Tick += OnFinalCountdownTimerTick;

            // Setup clears both item lists first, so a repeated Loaded event rebuilds the buttons
            // instead of adding duplicates.
            this.Loaded += async (_, _) => await SetupBorderButtonsAsync();

            // Out-of-range numbers are pinned to the label's range, for example 0 shows "SECTION 1
            // OF 3" and 5 shows "SECTION 3 OF 3".
            var clampedSection = Math.Clamp(completedSectionNumber, 1, 3);
            CompletedSectionText.Text = $"SECTION {clampedSection} OF 3 COMPLETE";
            UpNextText.Text = $"UP NEXT: {GetTrainingModeLabel(nextMode)}";
            UpdateStopwatchText();
            stopwatchTimer.Start();
        }

        private void OnContinueButtonClick(object sender, RoutedEventArgs e)
        {
            StartFinalCountdown();
        }

        private async Task SetupBorderButtonsAsync()
        {
            TopLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();

            // The image is loaded once and the same source is given to every button on both
            // borders.
            var mfdLSKImg = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

            // Top Row
            TopBorder.Height = TopBorderHeight;
            // The right margin of 46 ends the top border one unit inside the 47-wide right border.
            TopBorder.Margin = new Thickness(0, 0, RightBorderWidth - 1, 0);
            RightBorder.Width = RightBorderWidth;
            RightBorderInner.Margin = new Thickness(0, RightBorderWidth, 0, 0);
            
            double topBorderAvailableWidth = FixedWidth - RightBorderWidth - (BorderOffsetDistance * 2);
            double topStartX = BorderOffsetDistance;
            // A negative top margin shifts the top row up by 15.
            double topStartY = -15;
            TopLSKButtons.Margin = new Thickness(topStartX, topStartY, 0, 0);
            
            // The count is the number of 120-wide steps that fit, allowing the last button to drop
            // its trailing spacing: (1533 + 65) / 120 = 13.3, giving 13 buttons, with at least 1
            // in every case.
            int topButtonCount = Math.Max(1, (int)((topBorderAvailableWidth + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
            for (var i = 0; i < topButtonCount; i++)
            {
                TopLSKButtons.Items.Add(CreateLSKButton(mfdLSKImg, isTopRow: true));
            }

            // Right Row
            double rightBorderAvailableHeight = FixedHeight - TopBorderHeight - (BorderOffsetDistance * 2);
            double rightStartX = FixedWidth - RightBorderWidth + BorderOffsetDistance;
            double rightStartY = TopBorderHeight + BorderOffsetDistance;
            RightLSKButtons.Margin = new Thickness(rightStartX, rightStartY, 0, 0);
            
            // Here the available height is 1000 - 50 - 20 = 930, so (930 + 65) / 120 = 8.3, giving
            // 8 buttons.
            int rightButtonCount = Math.Max(1, (int)((rightBorderAvailableHeight + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
            for (var i = 0; i < rightButtonCount; i++)
            {
                RightLSKButtons.Items.Add(CreateLSKButton(mfdLSKImg, isTopRow: false));
            }
        }

        private Button CreateLSKButton(ImageSource imageSource, bool isTopRow)
        {
            // The buttons are decorative only: they ignore pointer input and are skipped by
            // keyboard focus.
            var lsk = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Width = BaseButtonSize,
                Height = BaseButtonSize,
                IsHitTestVisible = false,
                IsTabStop = false,
                Margin = isTopRow 
                            ? new Thickness(0, 0, ButtonSpacing, 0) 
                            : new Thickness(0, 0, 0, ButtonSpacing)
            };

            // Top-row buttons are turned a quarter turn counterclockwise about their centre, which
            // keeps them inside their 55 by 55 box.
            if (isTopRow)
            {
                double c = BaseButtonSize / 2.0;
                lsk.RenderTransform = new RotateTransform { Angle = -90, CenterX = c, CenterY = c };
            }

            // Applying the template first builds the button's visual tree, so the Image inside its
            // style can be found and given its source.
            lsk.ApplyTemplate();
            var icon = FindVisualChild<Image>(lsk);
            if (icon != null)
                icon.Source = imageSource;

            return lsk;
        }

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // This is a depth-first search that fully explores each child's subtree before moving
            // on to the next sibling. It returns the first match, or null if there is none.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;
                var nested = FindVisualChild<T>(child);
                if (nested != null) return nested;
            }
            return default;
        }

        private void OnStopwatchTick(object? sender, object e)
        {
            elapsedBreakSeconds++;
            UpdateStopwatchText();
        }

        private void OnFinalCountdownTimerTick(object? sender, object e)
        {
            // Starting from 3, the first tick shows 2 and the second shows 1. The third tick
            // reaches 0, which stops the timer and fires the callback, about three seconds after
            // Continue.
            finalCountdownValue--;
            if (finalCountdownValue > 0)
            {
                FinalCountdownText.Text = finalCountdownValue.ToString();
                return;
            }

            finalCountdownTimer.Stop();
            onBreakComplete?.Invoke();
        }

        private void StartFinalCountdown()
        {
            // Only the first call has any effect; it freezes the stopwatch and swaps the Continue
            // button and stopwatch text for the countdown.
            if (hasStartedFinalCountdown) return;

            hasStartedFinalCountdown = true;
            stopwatchTimer.Stop();
            ContinueButton.IsEnabled = false;
            ContinueButton.Visibility = Visibility.Collapsed;
            BreakStopwatchText.Visibility = Visibility.Collapsed;
            finalCountdownValue = FinalCountdownStart;
            FinalCountdownText.Text = finalCountdownValue.ToString();
            FinalCountdownText.Visibility = Visibility.Visible;
            finalCountdownTimer.Start();
        }

        private void UpdateStopwatchText()
        {
            // For example, 125 elapsed seconds shows "BREAK: 02:05". Minutes are not capped at 59.
            int minutes = elapsedBreakSeconds / 60;
            int seconds = elapsedBreakSeconds % 60;
            BreakStopwatchText.Text = $"BREAK: {minutes:00}:{seconds:00}";
        }

        private static string GetTrainingModeLabel(RCTrainingMode mode)
        {
            // Any value not listed falls back to the COMBO label.
            return mode switch
            {
                RCTrainingMode.HTT => "HTT",
                RCTrainingMode.ATT => "ATT",
                RCTrainingMode.Combo => "COMBO",
                RCTrainingMode.Full => "FULL",
                _ => "COMBO",
            };
        }

        /// <summary>
        /// Stops both timers and removes their handlers, so no tick updates this view after it
        /// leaves the visual tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            stopwatchTimer.Stop();
            finalCountdownTimer.Stop();
            stopwatchTimer.Tick -= OnStopwatchTick;
            finalCountdownTimer.Tick -= OnFinalCountdownTimerTick;
        }
    }
}
