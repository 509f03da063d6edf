/*
 * A card that shows the state of the shared download session. It mirrors the singleton
 * DownloadProgressTracker: each tracker property change is queued onto the UI thread and triggers
 * a full UpdateUI pass. UpdateUI picks one per-status method to set the icon, texts, brushes and
 * button visibility, then refreshes the percentage, bar width, file count and time badge. Widths
 * animate from the last target width stored in currentWidth. Host code passes cancel and continue
 * callbacks through Initialize, and the buttons invoke them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.ComponentModel;
using Windows.UI;
using Windows.UI.ViewManagement;
using AFOQTTBASPrep.Services;
using Colors = Microsoft.UI.Colors;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class DownloadProgressView : UserControl
    {
        /// <summary>
        /// Process-wide tracker from DownloadProgressTracker.Instance; the event subscription on it
        /// keeps this control referenced until OnUnloaded removes the handler.
        /// </summary>
        private readonly DownloadProgressTracker progressTracker;
        /// <summary>
        /// Queue of the thread that constructed the control, used to marshal tracker notifications
        /// back to it.
        /// </summary>
        private readonly DispatcherQueue dispatcherQueue;
        /// <summary>
        /// Invoked by the Cancel button; when null at Initialize, the Cancel button is hidden.
        /// </summary>
        private Action onCancelRequested;
        /// <summary>
        /// Invoked by both the Continue and the failed/cancelled Close buttons.
        /// </summary>
        private Action onContinueRequested;
        
        /// <summary>
        /// Last target width given to the fill and glow borders, not the width being rendered
        /// mid-animation; it is the From value of the next animation.
        /// </summary>
        private double currentWidth = 0;
        
        public DownloadProgressView()
        {
            // Named elements must exist before the handler subscription and UpdateUI below touch
            // them.
            InitializeComponent();
            progressTracker = DownloadProgressTracker.Instance;
            dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            
            // Subscribe to progress updates
            progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            // Unloaded drops the subscription; OnLoaded restores it if the control is shown again.
            Unloaded += OnUnloaded;
            
            // Set initial UI state
            UpdateUI();
        }
        
        /// <summary>
        /// Either callback may be omitted; a null callback makes its button do nothing when
        /// clicked.
        /// </summary>
        public void Initialize(Action cancelRequested = null, Action continueRequested = null)
        {
            onCancelRequested = cancelRequested;
            onContinueRequested = continueRequested;
            
            // Show/hide buttons based on context
            CancelButton.Visibility = cancelRequested != null ? Visibility.Visible : Visibility.Collapsed;
            // Continue and FailedClose start collapsed here, but the UpdateUI call below shows
            // them again if the session has already completed, failed or been cancelled.
            ContinueButton.Visibility = Visibility.Collapsed; // Hidden until completion
            FailedCloseButton.Visibility = Visibility.Collapsed; // Hidden until failure
            
            UpdateUI();
        }
        
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribe again after an unload; removing first avoids a double subscription
            progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
            progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
            
            // Start animations
            PulseAnimation?.Begin();
            GlowAnimation?.Begin();
            // Resyncs with any tracker changes that happened while the control was unsubscribed.
            UpdateUI();
        }
        
        /// <summary>
        /// Rebuilds the whole view from the tracker on every call, so it can run in any order or
        /// repeatedly. Status methods run first, and the shared fields below then overwrite their
        /// values, such as the percentage text.
        /// </summary>
        private void UpdateUI()
        {
            try
            {
                // No session means nothing has started, so the neutral placeholder state is shown
                // and the counters are skipped.
                var session = progressTracker.CurrentSession;
                if (session == null)
                {
                    SetupInitialState();
                    return;
                }
                
                // Update based on session status
                switch (session.Status)
                {
                    case DownloadSessionStatus.Preparing:
                        UpdateStatusForPreparing();
                        break;
                    case DownloadSessionStatus.Downloading:
                        UpdateStatusForDownloading();
                        break;
                    case DownloadSessionStatus.Validating:
                        UpdateStatusForValidating();
                        break;
                    case DownloadSessionStatus.Completed:
                        UpdateStatusForCompleted();
                        break;
                    case DownloadSessionStatus.Failed:
                        UpdateStatusForFailed();
                        break;
                    case DownloadSessionStatus.Cancelled:
                        UpdateStatusForCancelled();
                        break;
                    default:
                        SetupInitialState();
                        break;
                }
                
                // Update progress percentage
                var overallProgress = progressTracker.OverallProgress;
                // F0 rounds to a whole number: an OverallProgress of 0.456 gives 45.6, shown as
                // "46%".
                ProgressPercentageTextBlock.Text = $"{overallProgress * 100:F0}%";
                
                // Update progress bar (only for downloading phase)
                if (session.Status == DownloadSessionStatus.Downloading || 
                    session.Status == DownloadSessionStatus.Completed)
                {
                    // In other states the bar keeps the width it last had, so a failed or
                    // cancelled download freezes at its last fill.
                    UpdateProgressBar(overallProgress);
                }
                
                // Update file count
                FileCountTextBlock.Text = $"{progressTracker.CompletedFiles} of {progressTracker.TotalFiles} files";
                
                // Update time remaining
                if (progressTracker.EstimatedTimeRemaining > 0 && 
                    progressTracker.CompletedFiles > 0 &&
                    session.Status != DownloadSessionStatus.Failed &&
                    session.Status != DownloadSessionStatus.Cancelled)
                {
                    // The badge needs a positive estimate and at least one finished file, because
                    // an estimate before any file completes has nothing to base it on; with 0
                    // completed files it stays hidden.
                    TimeRemainingTextBlock.Text = $"Time Left: {progressTracker.FormattedTimeRemaining}";
                    TimeRemainingBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    TimeRemainingBadge.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Any exception is written to debug output and swallowed, so the view can be left
                // partly updated instead of crashing the page.
                System.Diagnostics.Debug.WriteLine($"Error updating DownloadProgressView UI: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Resets every visual to zero and hidden without touching the buttons; used when there is
        /// no session or the status matches no case.
        /// </summary>
        private void SetupInitialState()
        {
            StatusIcon.Glyph = "\uE896"; // Cloud Download
            StatusIcon.Foreground = new SolidColorBrush(Colors.Gray);
            HeaderTextBlock.Text = "Preparing Download";
            StatusSubtext.Text = "Waiting to start...";
            ProgressPercentageTextBlock.Text = "0%";
            ProgressFillBorder.Width = 0;
            ProgressFillBorder.Visibility = Visibility.Visible;
            ProgressGlowBorder.Width = 0;
            ProgressGlowBorder.Visibility = Visibility.Collapsed;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            FileCountTextBlock.Text = "0 of 0 files";
            TimeRemainingBadge.Visibility = Visibility.Collapsed;
            AircraftLeaderIcon.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Hides the determinate bar and shows the spinning indeterminate bar, since there is no
        /// progress fraction yet.
        /// </summary>
        private void UpdateStatusForPreparing()
        {
            StatusIcon.Glyph = "\uE9F5"; // Processing/Sync
            StatusIcon.Foreground = new SolidColorBrush(Colors.Orange);
            HeaderTextBlock.Text = "Preparing Download";
            StatusSubtext.Text = "Initializing download process...";
            
            // Show indeterminate progress for preparing
            ProgressFillBorder.Visibility = Visibility.Collapsed;
            ProgressGlowBorder.Visibility = Visibility.Collapsed;
            IndeterminateProgressBar.Visibility = Visibility.Visible;
            // IsIndeterminate is set back to false in the determinate states, so the hidden bar
            // does not keep animating.
            IndeterminateProgressBar.IsIndeterminate = true;
            AircraftLeaderIcon.Visibility = Visibility.Collapsed;
        }
        
        private void UpdateStatusForDownloading()
        {
            StatusIcon.Glyph = "\uE896"; // Cloud Download
            // Uses the app's accent brush so the downloading icon follows the system theme color.
            StatusIcon.Foreground = GetAccentBrush();
            HeaderTextBlock.Text = "Downloading Content";
            StatusSubtext.Text = "Updating your study materials";
            
            // Show determinate progress
            ProgressFillBorder.Visibility = Visibility.Visible;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            IndeterminateProgressBar.IsIndeterminate = false;
            ProgressGlowBorder.Visibility = Visibility.Visible;
            // Both stops share one RGB color; the start has alpha 204 (80% opacity) and the end is
            // opaque, giving a left-to-right fade-in.
            ProgressFillBorder.Background = BuildGradient(Color.FromArgb(204, 0, 122, 255), Color.FromArgb(255, 0, 122, 255));
        }
        
        private void UpdateStatusForValidating()
        {
            StatusIcon.Glyph = "\uE73E"; // Checkmark
            StatusIcon.Foreground = new SolidColorBrush(Colors.Green);
            HeaderTextBlock.Text = "Validating Downloads";
            StatusSubtext.Text = "Verifying file integrity";
            
            // Show determinate progress for validation
            ProgressFillBorder.Visibility = Visibility.Visible;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            IndeterminateProgressBar.IsIndeterminate = false;
            ProgressGlowBorder.Visibility = Visibility.Visible;
            ProgressFillBorder.Background = BuildGradient(Color.FromArgb(204, 52, 199, 89), Color.FromArgb(255, 52, 199, 89));
        }
        
        /// <summary>
        /// The "100%" set here is overwritten by UpdateUI's percentage line right after this method
        /// returns.
        /// </summary>
        private void UpdateStatusForCompleted()
        {
            StatusIcon.Glyph = "\uE73E"; // Checkmark
            StatusIcon.Foreground = new SolidColorBrush(Colors.Green);
            HeaderTextBlock.Text = "Download Complete";
            StatusSubtext.Text = "All files downloaded successfully";
            
            // Show completion state
            ProgressPercentageTextBlock.Text = "100%";
            ProgressFillBorder.Visibility = Visibility.Visible;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            ProgressGlowBorder.Visibility = Visibility.Visible;
            ContinueButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            FailedCloseButton.Visibility = Visibility.Collapsed;
            ProgressFillBorder.Background = BuildGradient(Color.FromArgb(204, 52, 199, 89), Color.FromArgb(255, 52, 199, 89));
            // Fills the bar at once, whatever the tracker's fraction is.
            UpdateProgressBar(1.0);
        }
        
        /// <summary>
        /// Close replaces Cancel and Continue so the user can dismiss the card; Close calls the
        /// continue callback.
        /// </summary>
        private void UpdateStatusForFailed()
        {
            StatusIcon.Glyph = "\uE7BA"; // Warning
            StatusIcon.Foreground = new SolidColorBrush(Colors.Red);
            HeaderTextBlock.Text = "Download Failed";
            StatusSubtext.Text = "Some files failed to download";
            
            // Show failure state
            ProgressFillBorder.Visibility = Visibility.Visible;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            ProgressGlowBorder.Visibility = Visibility.Collapsed;
            TimeRemainingBadge.Visibility = Visibility.Collapsed;
            FailedCloseButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            ContinueButton.Visibility = Visibility.Collapsed;
            ProgressFillBorder.Background = BuildGradient(Color.FromArgb(204, 255, 59, 48), Color.FromArgb(255, 255, 59, 48));
        }
        
        /// <summary>
        /// Leaves the fill brush unchanged, so the bar keeps the color of the state before
        /// cancellation.
        /// </summary>
        private void UpdateStatusForCancelled()
        {
            StatusIcon.Glyph = "\uE711"; // Cancel
            StatusIcon.Foreground = new SolidColorBrush(Colors.Gray);
            HeaderTextBlock.Text = "Download Cancelled";
            StatusSubtext.Text = "Download was cancelled";
            
            // Show cancelled state
            ProgressFillBorder.Visibility = Visibility.Visible;
            IndeterminateProgressBar.Visibility = Visibility.Collapsed;
            ProgressGlowBorder.Visibility = Visibility.Collapsed;
            TimeRemainingBadge.Visibility = Visibility.Collapsed;
            FailedCloseButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            ContinueButton.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// progress is a fraction where 0.0 is empty and 1.0 is full. Before layout ActualWidth is
        /// 0, so the call returns and currentWidth is not changed; the bar is sized on a later
        /// update.
        /// </summary>
        private void UpdateProgressBar(double progress)
        {
            // Get the container width for calculations
            if (ProgressBarContainer.ActualWidth <= 0) return;
            
            // Clamp keeps out-of-range fractions inside the track: with a 400 px container, 0.5
            // gives 200 and 1.2 gives 400.
            var targetWidth = Math.Clamp(ProgressBarContainer.ActualWidth * progress, 0, ProgressBarContainer.ActualWidth);
            
            // Animate the progress bar width
            if (Math.Abs(targetWidth - currentWidth) < 1) // Less than 1 pixel difference
            {
                // No significant change, update immediately
                ProgressFillBorder.Width = targetWidth;
                // Changes under one pixel are set directly, which avoids starting a storyboard for
                // a change too small to see.
                ProgressGlowBorder.Width = targetWidth;
                currentWidth = targetWidth;
                UpdateAircraftLeaderPosition(progress, targetWidth);
                return;
            }
            
            // Width is a layout property, so WinUI runs the animation only with
            // EnableDependentAnimation set. From is currentWidth, so a new animation starts from
            // the last target, not from a value partway through an earlier animation.
            var progressAnimation = new DoubleAnimation
            {
                EnableDependentAnimation = true,
                From = currentWidth,
                To = targetWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            // A separate animation object is needed for the glow border because each animation in
            // a storyboard has a single target.
            var glowAnimation = new DoubleAnimation
            {
                EnableDependentAnimation = true,
                From = currentWidth,
                To = targetWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            var storyboard = new Storyboard();
            Storyboard.SetTarget(progressAnimation, ProgressFillBorder);
            Storyboard.SetTargetProperty(progressAnimation, "Width");
            Storyboard.SetTarget(glowAnimation, ProgressGlowBorder);
            Storyboard.SetTargetProperty(glowAnimation, "Width");
            
            storyboard.Children.Add(progressAnimation);
            storyboard.Children.Add(glowAnimation);
            storyboard.Begin();
            
            // Updated as soon as the animation starts, not when it finishes: from 0 to 200 px,
            // currentWidth is 200 during the whole 300 ms.
            currentWidth = targetWidth;
            
            // Update aircraft leader position
            UpdateAircraftLeaderPosition(progress, targetWidth);
        }
        
        /// <summary>
        /// Moves the leader icon to the edge of the fill over the same 300 ms as the bar, so the
        /// two move together.
        /// </summary>
        private void UpdateAircraftLeaderPosition(double progress, double targetWidth)
        {
            // Hide aircraft near the start of progress
            if (progress <= 0.05)
            {
                // At 5% or less the fill is too short to carry the icon; with a 400 px bar that is
                // 20 px or less.
                AircraftLeaderIcon.Visibility = Visibility.Collapsed;
                return;
            }
            
            AircraftLeaderIcon.Visibility = Visibility.Visible;
            
            // Position aircraft at the tip of the filled area
            var aircraftX = Math.Clamp(targetWidth - 13, 0, ProgressBarContainer.ActualWidth - 13);
            
            // With no From, the move starts from the transform's current offset, so repeated
            // updates do not make the icon jump.
            var moveAnimation = new DoubleAnimation
            {
                To = aircraftX,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            var storyboard = new Storyboard();
            Storyboard.SetTarget(moveAnimation, AircraftTransform);
            Storyboard.SetTargetProperty(moveAnimation, "TranslateX");
            
            storyboard.Children.Add(moveAnimation);
            storyboard.Begin();
        }
        
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            onContinueRequested?.Invoke();
        }
        
        private void FailedCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Failed and cancelled sessions are closed through the continue callback, so the host
            // handles both the same way as a completed session.
            onContinueRequested?.Invoke();
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Disable button
            CancelButton.IsEnabled = false;
            // Disabled and dimmed so the cancel callback runs only once; nothing in this control
            // enables the button again.
            CancelButton.Opacity = 0.5;
            
            onCancelRequested?.Invoke();
        }
        
        private void OnProgressTrackerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update UI on main thread using DispatcherQueue
            dispatcherQueue.TryEnqueue(() => UpdateUI());
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PulseAnimation?.Stop();
            GlowAnimation?.Stop();
            // Without this the tracker would keep the control alive and keep queuing updates for a
            // view no longer shown.
            progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
        }

        private static SolidColorBrush GetAccentBrush()
        {
            // Falls back to DodgerBlue when the theme resource is not a SolidColorBrush.
            return Application.Current.Resources["AccentFillColorDefaultBrush"] as SolidColorBrush
                ?? new SolidColorBrush(Colors.DodgerBlue);
        }
        
        private static LinearGradientBrush BuildGradient(Color start, Color end)
        {
            // Start and end points sit at mid-height on the left and right edges, so the gradient
            // runs horizontally across the bar.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0.5),
                EndPoint = new Windows.Foundation.Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop { Color = start, Offset = 0.0 });
            brush.GradientStops.Add(new GradientStop { Color = end, Offset = 1.0 });
            return brush;
        }
    }
}
