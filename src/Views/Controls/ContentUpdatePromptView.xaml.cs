/*
 * Shows a modal prompt that offers a content update, downloads it, and then shows a success or
 * error panel before dismissing itself. The constructor fills the details panel and subscribes to
 * the shared DownloadProgressTracker. The Download button calls StartDownloadFlow, which switches
 * to the progress panel and starts RunDownloadAsync without awaiting it. RunDownloadAsync calls
 * CloudContentManager, sends analytics and pushes a final state into the tracker. The tracker's
 * PropertyChanged handler then picks the success or error panel, so the tracker drives the view
 * switch, not the download task. The skip, continue, dismiss and cancel actions all end in
 * AnimateExitAndDismissAsync, which raises DismissRequested once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;

namespace AFOQTTBASPrep.Views.Controls;

public sealed partial class ContentUpdatePromptView : UserControl
{
    /// <summary>
    /// Supplies the versions, level, testing flag and counts shown in the prompt, and is passed
    /// as-is to DownloadLatestContentAsync.
    /// </summary>
    private readonly CloudUpdateCheckResult updateInfo;
    /// <summary>
    /// Optional work to run after a successful install; RunContentInstalledCallbackAsync awaits it
    /// on the UI thread when it can.
    /// </summary>
    private readonly Func<Task>? contentInstalledCallback;
    /// <summary>
    /// Process-wide singleton, so its PropertyChanged subscription holds a reference to this view
    /// until OnUnloaded removes it.
    /// </summary>
    private readonly DownloadProgressTracker progressTracker;

    /// <summary>
    /// A new source is created for each download attempt, including retries, and its token goes to
    /// DownloadLatestContentAsync.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    private bool isAnimating;
    /// <summary>
    /// True from TransitionToDownloadView until the error view; it selects the smaller panel sizes
    /// and decides whether tracker changes are acted on.
    /// </summary>
    private bool isDownloading;
    /// <summary>
    /// Latches the first Completed, Failed or Cancelled status, so each attempt switches panels
    /// only once; StartDownloadFlow clears it before a retry.
    /// </summary>
    private bool terminalTransitionStarted;
    /// <summary>
    /// Makes the exit animation and DismissRequested one-shot, even if several buttons or callbacks
    /// ask to dismiss.
    /// </summary>
    private bool dismissStarted;
    /// <summary>
    /// Set after a successful install and read when the success panel is built, one second after
    /// the Completed status is seen.
    /// </summary>
    private string? successMessage;

    /// <summary>
    /// Raised once, about 300 ms after the exit animation starts.
    /// </summary>
    public event EventHandler? DismissRequested;

    /// <summary>
    /// Becomes true when the download reports success, even if some images failed to download.
    /// </summary>
    public bool DidInstallContentSuccessfully { get; private set; }
    public bool WasSkipped { get; private set; }

    /// <summary>
    /// UpdateUI must run after InitializeComponent, because it writes to named XAML elements that
    /// only exist after that call.
    /// </summary>
    public ContentUpdatePromptView(CloudUpdateCheckResult updateInfo, Func<Task>? contentInstalledCallback = null)
    {
        this.updateInfo = updateInfo;
        this.contentInstalledCallback = contentInstalledCallback;

        InitializeComponent();
        this.progressTracker = DownloadProgressTracker.Instance;
        this.progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
        this.SizeChanged += OnSizeChanged;
        this.Unloaded += OnUnloaded;

        UpdateUI();
    }

    /// <summary>
    /// Sizes the panel from the current actual size and then plays the entrance animation.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Guard against multiple Loaded events for the same control instance.
        // This prevents the animation from replaying when the UI tree is restructured.
        if (this.isAnimating)
        {
            return;
        }

        this.isAnimating = true;
        // SizeChanged may have fired before any sizes were set, so the dimensions are applied here
        // again from ActualWidth and ActualHeight.
        this.RefreshPopupDimensions();

        // Animate the popup appearance with fade + scale
        var overlayFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 0.85,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        // The content fade and both scale animations start 50 ms after the overlay, so the overlay
        // is at 0.85 by 300 ms and the panel settles at 450 ms.
        var contentFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(50),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleXAnim = new DoubleAnimation
        {
            From = 0.95,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(50),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleYAnim = new DoubleAnimation
        {
            From = 0.95,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(50),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        // The targets are the DarkOverlay, ContentContainer and ContentScale elements from the
        // XAML; each property name is given as a string.
        Storyboard.SetTarget(overlayFadeIn, this.DarkOverlay);
        Storyboard.SetTargetProperty(overlayFadeIn, "Opacity");

        Storyboard.SetTarget(contentFadeIn, this.ContentContainer);
        Storyboard.SetTargetProperty(contentFadeIn, "Opacity");

        Storyboard.SetTarget(scaleXAnim, this.ContentScale);
        Storyboard.SetTargetProperty(scaleXAnim, "ScaleX");

        Storyboard.SetTarget(scaleYAnim, this.ContentScale);
        Storyboard.SetTargetProperty(scaleYAnim, "ScaleY");

        var storyboard = new Storyboard();
        storyboard.Children.Add(overlayFadeIn);
        storyboard.Children.Add(contentFadeIn);
        storyboard.Children.Add(scaleXAnim);
        storyboard.Children.Add(scaleYAnim);
        storyboard.Begin();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Each resize recalculates the panel width, minimum height, scroll limit and margins from
        // the new size.
        UpdatePopupDimensions(e.NewSize);
    }

    /// <summary>
    /// Example: a 500×800 window that is not downloading gives a width of min(600, 460)=460, a
    /// MinHeight of min(440, 656)=440, a scroll MaxHeight of 720, and margins of 12/8/24 because
    /// 500&lt;600. While downloading at 1280×720, it gives width 560, MinHeight 260, MaxHeight 648
    /// and margins 40/20/64.
    /// </summary>
    private void UpdatePopupDimensions(Size availableSize)
    {
        try
        {
            // Before layout the size can be zero; in that case the previous values are kept
            // instead of setting a zero width.
            if (availableSize.Width <= 0 || availableSize.Height <= 0)
            {
                return;
            }

            // The progress panel uses a narrower and shorter frame than the details panel.
            var maximumPanelWidth = this.isDownloading ? 560 : 600;
            var panelWidth = Math.Min(maximumPanelWidth, availableSize.Width * 0.92);
            this.ContentContainer.Width = panelWidth;

            var minimumHeight = this.isDownloading ? 260 : 440;
            // The minimum height is capped at 82% of the available height, so a short window is
            // not forced to exceed its own height.
            var preferredMinimumHeight = Math.Min(minimumHeight, availableSize.Height * 0.82);
            this.ContentContainer.MinHeight = preferredMinimumHeight;

            // Update MaxHeight on the ScrollViewer hosting the content
            if (this.ContentContainer.Child is ScrollViewer scrollViewer)
            {
                scrollViewer.MaxHeight = availableSize.Height * 0.9;
            }

            // Windows narrower than 600 use the tighter margins.
            var horizontalMargin = availableSize.Width < 600 ? 12 : 40;
            var topMargin = availableSize.Width < 600 ? 8 : 20;
            var bottomMargin = availableSize.Width < 600 ? 24 : 64;
            this.ContentContainer.Margin = new Thickness(horizontalMargin, topMargin, horizontalMargin, bottomMargin);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Used after isDownloading changes, because the sizing depends on that flag and no SizeChanged
    /// event follows.
    /// </summary>
    private void RefreshPopupDimensions()
    {
        if (this.ActualWidth > 0 && this.ActualHeight > 0)
        {
            UpdatePopupDimensions(new Size(this.ActualWidth, this.ActualHeight));
        }
    }

    /// <summary>
    /// Resets the control to the details-and-buttons state, then overrides the title and
    /// description and shows the statistics when the update is a testing build.
    /// </summary>
    private void UpdateUI()
    {
        // Show update details and action buttons, hide download container
        this.HeaderSection.Visibility = Visibility.Visible;
        this.UpdateDetailsContainer.Visibility = Visibility.Visible;
        this.ActionButtonsContainer.Visibility = Visibility.Visible;
        this.DownloadProgressContainer.Visibility = Visibility.Collapsed;
        this.DownloadSuccessContainer.Visibility = Visibility.Collapsed;
        this.DownloadErrorContainer.Visibility = Visibility.Collapsed;

        this.TitleTextBlock.Text = "Content Update Available";
        this.DescriptionTextBlock.Text = "New AFOQT study materials are available. Download the latest syllabus lessons, test questions, and related images.";
        // A missing version is shown as "Bundled"; underscores and hyphens are shown as dots.
        this.CurrentVersionTextBlock.Text = FormatVersion(this.updateInfo.CurrentVersion);
        this.AvailableVersionTextBlock.Text = FormatVersion(this.updateInfo.LatestVersion);
        this.VersionTextBlock.Text = BuildVersionLabel(this.updateInfo);

        if (this.updateInfo.IsTestingVersion)
        {
            this.TitleTextBlock.Text = "Testing Database Available";
            this.DescriptionTextBlock.Text = "A testing content database is staged for developer verification. Downloading it replaces your local content until production mode is restored.";
            this.TestingModeBadge.Visibility = Visibility.Visible;
            this.TestingStatisticsContainer.Visibility = Visibility.Visible;
            this.TestingLessonsText.Text = this.updateInfo.LessonCount.ToString();
            this.TestingQuestionsText.Text = this.updateInfo.QuestionCount.ToString();
            this.TestingImagesText.Text = this.updateInfo.ImageCount.ToString();
            this.TestingProfilesText.Text = this.updateInfo.ProfileCount.ToString();
        }
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        this.StartDownloadFlow();
    }

    /// <summary>
    /// The guard needs both this view's flag and an active tracker session. After an error,
    /// isDownloading is false, so a retry from the error view always gets past it.
    /// </summary>
    private void StartDownloadFlow()
    {
        if (this.isDownloading && this.progressTracker.IsDownloadActive)
        {
            return;
        }

        // Clearing the latch lets the retry's final status switch the panels again.
        this.terminalTransitionStarted = false;
        this.successMessage = null;
        // Only the previous source is disposed; the previous run keeps the token it already
        // received.
        this.downloadCancellation?.Dispose();
        this.downloadCancellation = new CancellationTokenSource();

        // Transition UI to show download progress view
        TransitionToDownloadView();

        // Not awaited; RunDownloadAsync catches its own exceptions and reports the outcome through
        // the tracker.
        _ = this.RunDownloadAsync(this.downloadCancellation.Token);
    }

    /// <summary>
    /// Sets isDownloading before RefreshPopupDimensions, so the smaller download sizes are used.
    /// </summary>
    private void TransitionToDownloadView()
    {
        this.isDownloading = true;
        this.DownloadButton.IsEnabled = false;
        this.SkipButton.IsEnabled = false;

        // Hide the details container while downloading to maintain clean layout
        this.UpdateDetailsContainer.Visibility = Visibility.Collapsed;
        this.ActionButtonsContainer.Visibility = Visibility.Collapsed;

        // Show download progress container only
        this.DownloadSuccessContainer.Visibility = Visibility.Collapsed;
        this.DownloadErrorContainer.Visibility = Visibility.Collapsed;
        this.DownloadProgressContainer.Visibility = Visibility.Visible;
        this.RefreshPopupDimensions();

        // Initialize the embedded progress view.
        this.DownloadProgress.Initialize(
            cancelRequested: null,
            continueRequested: () => _ = this.AnimateExitAndDismissAsync());
    }

    /// <summary>
    /// Marks the start time, sends analytics, runs the download, and turns every outcome into a
    /// tracker state. The tracker state change then drives OnProgressTrackerPropertyChanged.
    /// </summary>
    private async Task RunDownloadAsync(CancellationToken cancellationToken)
    {
        var analyticsDownloadStartedUtc = DateTime.UtcNow;
        // Computed once and added to both the started and succeeded events.
        var levelFields = ContentLevels.TelemetryFields(this.updateInfo.Level, this.updateInfo.IsTestingVersion);

        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
            "content_download_started",
            ContentLevels.WithTelemetryFields(
                new Dictionary<string, object>
                {
                    ["version"] = this.updateInfo.LatestVersion ?? "unknown",
                    ["trigger"] = "manual"
                },
                levelFields));

        try
        {
            // The callback does nothing; progress reaches the UI through the shared
            // DownloadProgressTracker.
            var progress = new Progress<CloudContentDownloadProgress>(_ =>
            {
                // Progress is surfaced through the shared DownloadProgressTracker
            });

            var result = await CloudContentManager.Instance.DownloadLatestContentAsync(
                this.updateInfo,
                progress,
                cancellationToken);

            if (result.IsSuccess)
            {
                this.DidInstallContentSuccessfully = true;

                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "content_download_succeeded",
                    ContentLevels.WithTelemetryFields(
                        new Dictionary<string, object>
                        {
                            ["version"] = this.updateInfo.LatestVersion ?? "unknown",
                            ["duration_sec"] = Math.Max(0, (int)(DateTime.UtcNow - analyticsDownloadStartedUtc).TotalSeconds),
                            ["lessons_count"] = this.updateInfo.LessonCount,
                            ["questions_count"] = this.updateInfo.QuestionCount,
                            ["images_requested"] = result.DownloadedImageCount + result.FailedImageCount,
                            ["images_failed"] = result.FailedImageCount
                        },
                        levelFields));

                // The callback and the message run before CompleteSession, so when this method is
                // the one completing the session, both are done before the view sees Completed.
                await this.RunContentInstalledCallbackAsync();
                this.successMessage = result.FailedImageCount > 0
                    ? $"The latest AFOQT content is installed. {result.FailedImageCount} related images could not be downloaded and will fall back to bundled assets when available."
                    : "Your AFOQT syllabus, test questions, and related images are now up to date.";
                // Completes the session only if the download did not already do so, which avoids a
                // second completion notification.
                if (this.progressTracker.CurrentSession?.Status != DownloadSessionStatus.Completed)
                {
                    this.progressTracker.CompleteSession();
                }
            }
            else
            {
                // A session already marked Failed or Cancelled keeps its own message instead of
                // being overwritten by this generic one.
                if (this.progressTracker.CurrentSession?.Status is not (DownloadSessionStatus.Failed or DownloadSessionStatus.Cancelled))
                {
                    this.progressTracker.FailSession(result.ErrorMessage ?? "The content update could not be downloaded.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled session is shown the same way as a failure: the tracker handler opens
            // the error panel.
            this.progressTracker.CancelSession();
        }
        catch (Exception ex)
        {
            this.progressTracker.FailSession(ex.Message);
        }
    }

    /// <summary>
    /// Runs the install callback on the UI thread. If no dispatcher exists or this thread already
    /// has access, it runs inline; otherwise it is queued and awaited. Any exception from the
    /// callback is swallowed, so a failing callback never turns a successful download into an
    /// error.
    /// </summary>
    private async Task RunContentInstalledCallbackAsync()
    {
        if (this.contentInstalledCallback is null)
        {
            return;
        }

        try
        {
            if (this.DispatcherQueue is null || this.DispatcherQueue.HasThreadAccess)
            {
                await this.contentInstalledCallback();
                return;
            }

            // TryEnqueue returns at once, so this task source carries the queued callback's
            // completion or exception back to the await below.
            var completionSource = new TaskCompletionSource<bool>();
            this.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    await this.contentInstalledCallback();
                    completionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            });

            await completionSource.Task;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// This is an async void event handler. It records the skip, persists the settings, and only
    /// then animates away.
    /// </summary>
    private async void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        this.WasSkipped = true;
        // The level download is ended with "skip" only when the update has a level, and that call
        // is not awaited.
        if (this.updateInfo.Level is not null)
        {
            _ = CloudContentManager.Instance.EndContentLevelDownloadAsync("skip");
        }

        // Store that user skipped this version to avoid spamming with prompts
        var settings = UserSettingsService.Instance;
        // Records which version was declined and when the prompt was last shown.
        settings.SkippedContentVersion = this.updateInfo.LatestVersion;
        settings.LastContentUpdatePromptUtc = DateTimeOffset.UtcNow;
        await settings.SaveAsync();

        await this.AnimateExitAndDismissAsync();
    }

    /// <summary>
    /// The tracker may raise changes from any thread, so all handling is queued onto this control's
    /// dispatcher before reading the session.
    /// </summary>
    private void OnProgressTrackerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        this.DispatcherQueue.TryEnqueue(() =>
        {
            if (!this.isDownloading || this.terminalTransitionStarted)
            {
                return;
            }

            var session = this.progressTracker.CurrentSession;
            if (session is null)
            {
                return;
            }

            // Completed leads to the delayed success panel; Failed and Cancelled lead straight to
            // the error panel, using the session's message if it has one.
            if (session.Status == DownloadSessionStatus.Completed)
            {
                this.terminalTransitionStarted = true;
                _ = this.TransitionToSuccessViewAsync();
            }
            else if (session.Status is DownloadSessionStatus.Failed or DownloadSessionStatus.Cancelled)
            {
                this.terminalTransitionStarted = true;
                this.TransitionToErrorView(session.ErrorMessage ?? "The content update could not be downloaded.");
            }
        });
    }

    /// <summary>
    /// Keeps the progress panel visible for one second after completion, then queues the switch to
    /// the success panel onto the UI thread.
    /// </summary>
    private async Task TransitionToSuccessViewAsync()
    {
        await Task.Delay(1000);

        this.DispatcherQueue.TryEnqueue(() =>
        {
            // Show success container
            this.DownloadProgressContainer.Visibility = Visibility.Collapsed;
            this.DownloadErrorContainer.Visibility = Visibility.Collapsed;
            this.DownloadSuccessContainer.Visibility = Visibility.Visible;
            // Uses successMessage as set by RunDownloadAsync; dismissing from the success panel
            // goes through the one-shot exit.
            this.DownloadSuccess.Initialize(
                this.updateInfo.LatestVersion,
                this.successMessage,
                onDismiss: () => _ = this.AnimateExitAndDismissAsync());
        });
    }

    /// <summary>
    /// Clearing isDownloading restores the larger panel sizes and makes tracker changes ignored
    /// until a retry calls StartDownloadFlow.
    /// </summary>
    private void TransitionToErrorView(string errorMessage)
    {
        this.isDownloading = false;

        // Hide progress and success containers
        this.DownloadProgressContainer.Visibility = Visibility.Collapsed;
        this.DownloadSuccessContainer.Visibility = Visibility.Collapsed;

        // Show error container and keep the update details hidden
        this.UpdateDetailsContainer.Visibility = Visibility.Collapsed;
        this.ActionButtonsContainer.Visibility = Visibility.Collapsed;
        this.DownloadErrorContainer.Visibility = Visibility.Visible;
        this.RefreshPopupDimensions();

        // Initialize the embedded error view with friendly message and retry option
        this.DownloadError.Initialize(
            DownloadErrorView.GetFriendlyErrorMessage(errorMessage),
            errorMessage,
            retryRequested: this.StartDownloadFlow,
            cancelRequested: () =>
            {
                // Cancelling from the error panel ends the level download with "cancel" when a
                // level is set, then dismisses.
                if (this.updateInfo.Level is not null)
                {
                    _ = CloudContentManager.Instance.EndContentLevelDownloadAsync("cancel");
                }

                _ = this.AnimateExitAndDismissAsync();
            });
    }

    /// <summary>
    /// The exit animations start from the current opacity and scale, so a dismissal during the
    /// entrance animation does not jump. The 300 ms wait outlasts the 250 ms animations, so
    /// DismissRequested fires after they finish.
    /// </summary>
    private async Task AnimateExitAndDismissAsync()
    {
        if (this.dismissStarted)
        {
            return;
        }

        this.dismissStarted = true;

        // Animate popup exit with fade out + scale down
        var overlayFadeOut = new DoubleAnimation
        {
            From = this.DarkOverlay.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        var contentFadeOut = new DoubleAnimation
        {
            From = this.ContentContainer.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        var scaleDownX = new DoubleAnimation
        {
            From = this.ContentScale.ScaleX,
            To = 0.95,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        var scaleDownY = new DoubleAnimation
        {
            From = this.ContentScale.ScaleY,
            To = 0.95,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        Storyboard.SetTarget(overlayFadeOut, this.DarkOverlay);
        Storyboard.SetTargetProperty(overlayFadeOut, "Opacity");

        Storyboard.SetTarget(contentFadeOut, this.ContentContainer);
        Storyboard.SetTargetProperty(contentFadeOut, "Opacity");

        Storyboard.SetTarget(scaleDownX, this.ContentScale);
        Storyboard.SetTargetProperty(scaleDownX, "ScaleX");

        Storyboard.SetTarget(scaleDownY, this.ContentScale);
        Storyboard.SetTargetProperty(scaleDownY, "ScaleY");

        var storyboard = new Storyboard();
        storyboard.Children.Add(overlayFadeOut);
        storyboard.Children.Add(contentFadeOut);
        storyboard.Children.Add(scaleDownX);
        storyboard.Children.Add(scaleDownY);
        storyboard.Begin();

        await Task.Delay(300);
        this.DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the subscription to the singleton tracker and disposes the current token source; the
    /// prompt is not expected to be used after this.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.progressTracker.PropertyChanged -= this.OnProgressTrackerPropertyChanged;
        this.downloadCancellation?.Dispose();
    }

    /// <summary>
    /// For example, a LatestVersion of "3_1-2" gives "Version 3.1.2", and a missing version gives
    /// "Version Bundled".
    /// </summary>
    private static string BuildVersionLabel(CloudUpdateCheckResult updateInfo)
    {
        var latestVersion = FormatVersion(updateInfo.LatestVersion);
        return $"Version {latestVersion}";
    }

    /// <summary>
    /// Returns "Bundled" for a null, empty or whitespace version; otherwise replaces each
    /// underscore and hyphen with a dot, so "3_1-2" becomes "3.1.2".
    /// </summary>
    private static string FormatVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "Bundled";
        }

        return version.Replace('_', '.').Replace('-', '.');
    }
}
