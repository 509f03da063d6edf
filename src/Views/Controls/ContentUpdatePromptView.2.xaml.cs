/*
 * Shows a modal prompt that offers a cloud content update and runs the download inside the same
 * view. The constructor fills the details panel from the update check result and subscribes to the
 * shared download progress tracker. The download button switches to a progress panel and starts
 * RunDownloadAsync, which reports analytics, calls the content manager and writes the outcome into
 * the tracker. Tracker changes are queued onto the UI dispatcher, where the first Completed,
 * Failed or Cancelled status swaps in a success or error panel, and the error panel can restart
 * the flow. Skipping saves the skipped version to user settings, and every exit goes through one
 * fade-out that raises DismissRequested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class ContentUpdatePromptView : UserControl
    {
        /// <summary>
        /// Update check result that supplies the labels, the analytics fields and the argument
        /// passed to the content manager.
        /// </summary>
        private readonly CloudUpdateCheckResult updateInfo;
        /// <summary>
        /// Optional work awaited after a successful install, always run on the view's dispatcher
        /// thread.
        /// </summary>
        private readonly Func<Task>? contentInstalledCallback;
        /// <summary>
        /// Shared tracker singleton; the panels follow its session status rather than the download
        /// result directly.
        /// </summary>
        private readonly DownloadProgressTracker progressTracker;
        /// <summary>
        /// A new source is created for each start or retry, and the old one is disposed first; it
        /// is also disposed on unload.
        /// </summary>
        private CancellationTokenSource? downloadCancellation;
        /// <summary>
        /// Keeps the entrance animation to one run even if Loaded fires again.
        /// </summary>
        private bool isAnimating;
        /// <summary>
        /// True from the switch to the progress panel until the error panel appears; it selects the
        /// smaller popup sizing and lets tracker changes through.
        /// </summary>
        private bool isDownloading;
        /// <summary>
        /// Set when the first terminal status is handled, so repeated PropertyChanged notifications
        /// cannot start a second transition; cleared on every new attempt.
        /// </summary>
        private bool terminalTransitionStarted;
        /// <summary>
        /// Makes AnimateExitAndDismissAsync one-shot, so several dismiss paths raise
        /// DismissRequested only once.
        /// </summary>
        private bool dismissStarted;
        /// <summary>
        /// Filled in by RunDownloadAsync before the session is completed, so the success panel can
        /// read it.
        /// </summary>
        private string? successMessage;

        /// <summary>
        /// Raised once, 300 ms after the exit animation begins.
        /// </summary>
        public event EventHandler? DismissRequested;

        /// <summary>
        /// Set as soon as the content manager reports success, before the installed callback runs.
        /// </summary>
        public bool DidInstallContentSuccessfully { get; private set; }

        /// <summary>
        /// Set before the skipped version is written to settings.
        /// </summary>
        public bool WasSkipped { get; private set; }

        public ContentUpdatePromptView(CloudUpdateCheckResult updateInfo, Func<Task>? contentInstalledCallback = null)
        {
            this.updateInfo = updateInfo;
            this.contentInstalledCallback = contentInstalledCallback;
            // Must run before UpdateUI, which writes to the named elements it creates.
            this.InitializeComponent();

            progressTracker = DownloadProgressTracker.Instance;
            // Detached again in OnUnloaded, because the tracker outlives this view.
            progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;

            this.SizeChanged += OnSizeChanged;
            this.Unloaded += OnUnloaded;

            // Starts in the details state with the action buttons shown.
            UpdateUI();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The flag is never cleared, so later Loaded events do nothing.
            if (isAnimating)
                return;

            isAnimating = true;
            // Sizes the popup from the current actual size before animating, in case no
            // SizeChanged has reached it yet.
            RefreshPopupDimensions();

            // The overlay stops at 0.85 opacity rather than 1, so the page below stays dimly
            // visible.
            var overlayFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 0.85,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Content fade and both scale animations start 50 ms after the overlay and run 400 ms.
            var contentFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var contentScaleX = new DoubleAnimation
            {
                From = 0.95,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var contentScaleY = new DoubleAnimation
            {
                From = 0.95,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(400),
                BeginTime = TimeSpan.FromMilliseconds(50),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // All four animations run together on one storyboard.
            var storyboard = new Storyboard();
            Storyboard.SetTarget(overlayFadeIn, DarkOverlay);
            Storyboard.SetTargetProperty(overlayFadeIn, "Opacity");

            Storyboard.SetTarget(contentFadeIn, ContentContainer);
            Storyboard.SetTargetProperty(contentFadeIn, "Opacity");

            Storyboard.SetTarget(contentScaleX, ContentScale);
            Storyboard.SetTargetProperty(contentScaleX, "ScaleX");

            Storyboard.SetTarget(contentScaleY, ContentScale);
            Storyboard.SetTargetProperty(contentScaleY, "ScaleY");

            storyboard.Children.Add(overlayFadeIn);
            storyboard.Children.Add(contentFadeIn);
            storyboard.Children.Add(contentScaleX);
            storyboard.Children.Add(contentScaleY);
            storyboard.Begin();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePopupDimensions(e.NewSize);
        }

        private void UpdatePopupDimensions(Windows.Foundation.Size availableSize)
        {
            try
            {
                // Zero or negative sizes are ignored, leaving the previous layout in place.
                if (availableSize.Width <= 0 || availableSize.Height <= 0)
                    return;

                // Example: a 500-wide host while idle gives min(600, 460) = 460; a 1000-wide host
                // gives 600, or 560 while downloading.
                double popupWidth = Math.Min(isDownloading ? 560 : 600, availableSize.Width * 0.92);
                ContentContainer.Width = popupWidth;

                // Example: a 400-high host gives min(440, 328) = 328 while idle and min(260, 328)
                // = 260 during a download.
                double minHeight = Math.Min(isDownloading ? 260 : 440, availableSize.Height * 0.82);
                ContentContainer.MinHeight = minHeight;

                // Caps the scroll area at 90% of the host height so tall content scrolls instead
                // of overflowing.
                if (ContentContainer.Child is ScrollViewer scrollViewer)
                    scrollViewer.MaxHeight = availableSize.Height * 0.90;

                // Hosts narrower than 600 get margins of 12, 8, 12, 24; wider ones get 40, 20, 40,
                // 64.
                int horizontalMargin = availableSize.Width < 600 ? 12 : 40;
                int verticalMargin = availableSize.Width < 600 ? 8 : 20;
                int bottomMargin = availableSize.Width < 600 ? 24 : 64;
                ContentContainer.Margin = new Microsoft.UI.Xaml.Thickness(horizontalMargin, verticalMargin, horizontalMargin, bottomMargin);
            }
            catch (Exception)
            {
            }
        }

        private void RefreshPopupDimensions()
        {
            // Before the first layout ActualWidth and ActualHeight are 0, so nothing is resized.
            if (this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                UpdatePopupDimensions(new Windows.Foundation.Size(this.ActualWidth, this.ActualHeight));
            }
        }

        private void UpdateUI()
        {
            // Resets every panel to the initial details state.
            HeaderSection.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            UpdateDetailsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ActionButtonsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            DownloadProgressContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadSuccessContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

            TitleTextBlock.Text = "Content Update Available";
            DescriptionTextBlock.Text = "New AFOQT study materials are available. Download the latest syllabus lessons, test questions, and related images.";
            
            // FormatVersion shows "Bundled" when a version is missing or blank.
            CurrentVersionTextBlock.Text = FormatVersion(updateInfo.CurrentVersion);
            AvailableVersionTextBlock.Text = FormatVersion(updateInfo.LatestVersion);
            VersionTextBlock.Text = BuildVersionLabel(updateInfo);
            
            // A testing database overrides the production title and text and shows its lesson,
            // question, image and profile counts.
            if (updateInfo.IsTestingVersion)
            {
                TitleTextBlock.Text = "Testing Database Available";
                DescriptionTextBlock.Text = "A testing content database is staged for developer verification. Downloading it replaces your local content until production mode is restored.";
                TestingModeBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                TestingStatisticsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                TestingLessonsText.Text = updateInfo.LessonCount.ToString();
                TestingQuestionsText.Text = updateInfo.QuestionCount.ToString();
                TestingImagesText.Text = updateInfo.ImageCount.ToString();
                TestingProfilesText.Text = updateInfo.ProfileCount.ToString();
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            StartDownloadFlow();
        }

        private void StartDownloadFlow()
        {
            // A click is ignored only while both this view and the tracker report a download in
            // progress; after the error panel clears isDownloading, a retry passes.
            if (isDownloading && progressTracker.IsDownloadActive)
                return;

            // Cleared so status changes from the new attempt can trigger a transition again.
            terminalTransitionStarted = false;
            successMessage = null;

            downloadCancellation?.Dispose();
            downloadCancellation = new CancellationTokenSource();

            TransitionToDownloadView();
            // Not awaited; RunDownloadAsync catches its own exceptions and reports them through
            // the tracker.
            _ = RunDownloadAsync(downloadCancellation.Token);
        }

        private void TransitionToDownloadView()
        {
            isDownloading = true;
            // Buttons are disabled before their container is collapsed, so a second click cannot
            // start another attempt.
            DownloadButton.IsEnabled = false;
            SkipButton.IsEnabled = false;

            UpdateDetailsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ActionButtonsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadSuccessContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadProgressContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // Runs after isDownloading is set, so the smaller download sizing applies.
            RefreshPopupDimensions();

            // The progress panel's dismiss uses the same exit animation as every other path.
            DownloadProgress.Initialize(dismissCallback: () => _ = AnimateExitAndDismissAsync());
        }

        private async Task RunDownloadAsync(CancellationToken cancellationToken)
        {
            // Start time for the duration_sec field reported on success.
            var analyticsDownloadStartedUtc = DateTime.UtcNow;
            // The analytics call is not awaited, so reporting never delays the download.
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "content_download_started",
                new Dictionary<string, object>
                {
                    ["version"] = updateInfo.LatestVersion ?? "unknown",
                    ["trigger"] = "manual"
                });

            try
            {
                // Progress reports are discarded; the panels follow the shared tracker instead.
                var progress = new Progress<CloudContentDownloadProgress>(_ => { });
                // The download takes the token created in StartDownloadFlow.
                var result = await CloudContentManager.Instance.DownloadLatestContentAsync(updateInfo, progress, cancellationToken);

                if (result.IsSuccess)
                {
                    // The duration is truncated to whole seconds and clamped at 0; for example,
                    // 12.7 s is reported as 12.
                    DidInstallContentSuccessfully = true;
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "content_download_succeeded",
                        new Dictionary<string, object>
                        {
                            ["version"] = updateInfo.LatestVersion ?? "unknown",
                            ["duration_sec"] = Math.Max(0, (int)(DateTime.UtcNow - analyticsDownloadStartedUtc).TotalSeconds),
                            ["lessons_count"] = updateInfo.LessonCount,
                            ["questions_count"] = updateInfo.QuestionCount,
                            ["images_requested"] = result.DownloadedImageCount + result.FailedImageCount,
                            ["images_failed"] = result.FailedImageCount
                        });
                    // The installed callback finishes before the session is completed, so the
                    // success panel appears only after it returns or fails.
                    await RunContentInstalledCallbackAsync();
                    // The message is set before CompleteSession, because completing the session is
                    // what leads to the success panel reading it.
                    successMessage = result.FailedImageCount > 0
                        ? $"The latest AFOQT content is installed. {result.FailedImageCount} related images could not be downloaded and will fall back to bundled assets when available."
                        : "Your AFOQT syllabus, test questions, and related images are now up to date.";

                    // Completes the session only if it is not already Completed.
                    if (progressTracker.CurrentSession?.Status != DownloadSessionStatus.Completed)
                        progressTracker.CompleteSession();
                }
                else if (progressTracker.CurrentSession?.Status
                    is not DownloadSessionStatus.Failed
                    and not DownloadSessionStatus.Cancelled)
                {
                    // A failure is recorded only when the tracker has not already failed or been
                    // cancelled, so an earlier error message is kept.
                    progressTracker.FailSession(result.ErrorMessage ?? "The content update could not be downloaded.");
                }
            }
            catch (OperationCanceledException)
            {
                // A Cancelled status also leads to the error panel, through the same tracker
                // handler.
                progressTracker.CancelSession();
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed session carrying its message.
                progressTracker.FailSession(ex.Message);
            }
        }

        private async Task RunContentInstalledCallbackAsync()
        {
            if (contentInstalledCallback == null)
                return;

            try
            {
                // With no dispatcher, or when already on its thread, the callback is awaited
                // directly.
                if (DispatcherQueue == null || DispatcherQueue.HasThreadAccess)
                {
                    await contentInstalledCallback();
                    return;
                }

                // Otherwise the callback is queued on the dispatcher, and the completion source
                // passes its result or exception back to this awaiting thread.
                var completionSource = new TaskCompletionSource<bool>();
                DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        await contentInstalledCallback();
                        completionSource.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        completionSource.SetException(ex);
                    }
                });

                // A callback exception is rethrown here and then caught below, so it never reaches
                // RunDownloadAsync.
                await completionSource.Task;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Async void, as an event handler; the settings save finishes before the exit animation
        /// starts.
        /// </summary>
        private async void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            WasSkipped = true;

            var settingsService = UserSettingsService.Instance;
            // Records the skipped version together with the time of this prompt.
            settingsService.SkippedContentVersion = updateInfo.LatestVersion;
            settingsService.LastContentUpdatePromptUtc = DateTimeOffset.UtcNow;
            await settingsService.SaveAsync();

            await AnimateExitAndDismissAsync();
        }

        private void OnProgressTrackerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Every change is queued onto this view's dispatcher, so the panels are only touched
            // on its thread whatever thread raised the event.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Changes are ignored when no download is running or a terminal transition has
                // already begun.
                if (!isDownloading || terminalTransitionStarted)
                    return;

                var session = progressTracker.CurrentSession;
                if (session == null)
                    return;

                // The flag is set before the asynchronous transition starts, so notifications that
                // follow are ignored.
                if (session.Status == DownloadSessionStatus.Completed)
                {
                    terminalTransitionStarted = true;
                    _ = TransitionToSuccessViewAsync();
                }
                else if (session.Status is DownloadSessionStatus.Failed or DownloadSessionStatus.Cancelled)
                {
                    terminalTransitionStarted = true;
                    TransitionToErrorView(session.ErrorMessage ?? "The content update could not be downloaded.");
                }
            });
        }

        private async Task TransitionToSuccessViewAsync()
        {
            // Waits one second before replacing the progress panel.
            await Task.Delay(1000);

            DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgressContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                DownloadErrorContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                DownloadSuccessContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

                // The success panel receives the latest version, the message chosen in
                // RunDownloadAsync and the shared dismiss path.
                DownloadSuccess.Initialize(
                    updateInfo.LatestVersion,
                    successMessage,
                    dismissCallback: () => _ = AnimateExitAndDismissAsync());
            });
        }

        private void TransitionToErrorView(string errorMessage)
        {
            // Clearing the flag lets a retry pass the guard in StartDownloadFlow and restores the
            // larger popup sizing.
            isDownloading = false;
            DownloadProgressContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadSuccessContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            UpdateDetailsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ActionButtonsContainer.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            DownloadErrorContainer.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            RefreshPopupDimensions();

            // Shows a friendly message together with the raw error text; retry runs the whole
            // start flow again with a fresh cancellation source.
            DownloadError.Initialize(
                DownloadErrorView.GetFriendlyErrorMessage(errorMessage),
                errorMessage,
                retryCallback: StartDownloadFlow,
                dismissCallback: () => _ = AnimateExitAndDismissAsync());
        }

        private async Task AnimateExitAndDismissAsync()
        {
            // Only the first dismiss call animates and raises the event.
            if (dismissStarted)
                return;

            dismissStarted = true;

            // Each animation starts from the current value, so an exit during the entrance
            // animation does not jump.
            var overlayFadeOut = new DoubleAnimation
            {
                From = DarkOverlay.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var contentFadeOut = new DoubleAnimation
            {
                From = ContentContainer.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var contentScaleX = new DoubleAnimation
            {
                From = ContentScale.ScaleX,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var contentScaleY = new DoubleAnimation
            {
                From = ContentScale.ScaleY,
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(overlayFadeOut, DarkOverlay);
            Storyboard.SetTargetProperty(overlayFadeOut, "Opacity");

            Storyboard.SetTarget(contentFadeOut, ContentContainer);
            Storyboard.SetTargetProperty(contentFadeOut, "Opacity");

            Storyboard.SetTarget(contentScaleX, ContentScale);
            Storyboard.SetTargetProperty(contentScaleX, "ScaleX");

            Storyboard.SetTarget(contentScaleY, ContentScale);
            Storyboard.SetTargetProperty(contentScaleY, "ScaleY");

            storyboard.Children.Add(overlayFadeOut);
            storyboard.Children.Add(contentFadeOut);
            storyboard.Children.Add(contentScaleX);
            storyboard.Children.Add(contentScaleY);
            storyboard.Begin();

            // Waits 300 ms, slightly longer than the 250 ms animations, before raising the event.
            await Task.Delay(300);
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches from the singleton tracker so it stops calling into this view.
            progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
            downloadCancellation?.Dispose();
        }

        private static string BuildVersionLabel(CloudUpdateCheckResult updateInfo)
        {
            var latestVersion = FormatVersion(updateInfo.LatestVersion);
            return $"Version {latestVersion}";
        }

        /// <summary>
        /// Missing or blank versions show as "Bundled"; otherwise underscores and hyphens become
        /// dots, so "3_1-2" becomes "3.1.2".
        /// </summary>
        private static string FormatVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return "Bundled";

            return version.Replace('_', '.').Replace('-', '.');
        }
    }
}
