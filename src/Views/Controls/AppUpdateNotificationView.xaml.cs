using System;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;

namespace AFOQTTBASPrep.Views.Controls;

public sealed partial class AppUpdateNotificationView : UserControl
{
    /// <summary>
    /// Null until Show accepts a result; OpenBrowserDownload and the telemetry tolerate that.
    /// </summary>
    private AppVersionCheckResult? updateInfo;

    // True when an in-app migration was attempted and failed, so the next
    // tap downloads the installer with the browser rather than retrying the
    // migration path.
    private bool migrationAttemptFailed;

    public event EventHandler<string>? DownloadRequested;
    public event EventHandler? Dismissed;
    public event EventHandler? RemindLaterRequested;

    public AppUpdateNotificationView()
    {
        InitializeComponent();

        // OnLoaded re-runs the entrance animation if the control comes back
        // into the visual tree while it is visible.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Returns false, changing nothing, for null input or when no update is available; callers can
    /// use the result to decide whether the prompt appeared.
    /// </summary>
    public bool Show(AppVersionCheckResult updateInfo)
    {
        if (updateInfo == null || !updateInfo.IsUpdateAvailable)
        {
            return false;
        }

        this.updateInfo = updateInfo;
        // Each new prompt clears the failure flag, so a later update offers in-place migration
        // again even after an earlier attempt fell back.
        this.migrationAttemptFailed = false;

        // One-prompt App Installer migration wording: confirmation is handled
        // by the Windows App Installer dialog, so the app closes afterwards.
        if (InstallProvenanceService.Current == InstallProvenance.BareMsix)
        {
            DownloadButton.Content = "Update Now";
            FooterText.Text =
                "Windows will ask you to confirm, then the app closes to finish - just reopen it. " +
                "Installs in place; your data is preserved.";
        }

        // The BareMsix wording set above is never reset here, so once set it stays for later Show
        // calls.
        VersionText.Text = $"Version {updateInfo.LatestVersion}";

        if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes))
        {
            ReleaseNotesText.Text = updateInfo.ReleaseNotes;
            ReleaseNotesText.Visibility = Visibility.Visible;
        }
        else
        {
            ReleaseNotesText.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseDate))
        {
            ReleaseDateText.Text = $"Released: {updateInfo.ReleaseDate}";
            ReleaseDateText.Visibility = Visibility.Visible;
        }
        else
        {
            ReleaseDateText.Visibility = Visibility.Collapsed;
        }

        Visibility = Visibility.Visible;
        FadeInStoryboard.Begin();
        return true;
    }

    /// <summary>
    /// Visibility changes only in the fade-out Completed handler, so the control still takes space
    /// during the 0.2 second fade.
    /// </summary>
    public void Hide()
    {
        FadeOutStoryboard.Begin();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Visibility == Visibility.Visible)
        {
            FadeInStoryboard.Begin();
        }
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // Users who installed the standalone .msix adopt in place via the
        // App Installer URL with one Windows confirmation; everything else
        // downloads in the browser.
        if (AppInstallerMigrationService.ShouldOfferInAppMigration(
            InstallProvenanceService.Current, migrationAttemptFailed))
        {
            ReportUpdateFunnelEvent("update_prompt_choice", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["choice"] = "migrate",
            });
            await RunInAppMigrationAsync();
            return;
        }

        OpenBrowserDownload();
    }

    /// <summary>
    /// Update-funnel telemetry. Fire-and-forget, so nothing here blocks the
    /// update flow.
    /// </summary>
    private void ReportUpdateFunnelEvent(string eventType, System.Collections.Generic.Dictionary<string, object?> parameters)
    {
        // The target version is added to every event here, so callers pass only their own keys; a
        // missing update gives "unknown".
        parameters["target_version"] = updateInfo?.LatestVersion ?? "unknown";
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(eventType, parameters);
    }

    private async System.Threading.Tasks.Task RunInAppMigrationAsync()
    {
        // Migration is refused while study content is downloading; the buttons stay enabled so the
        // user can tap again once it finishes.
        if (DownloadProgressTracker.Instance.IsDownloadActive)
        {
            MigrationProgressPanel.Visibility = Visibility.Collapsed;
            FooterText.Text = "Study content is still downloading. Let it finish, then update.";
            return;
        }

        // Both buttons stay disabled until a fallback or the end of the method re-enables them, so
        // a second tap cannot start another migration.
        DownloadButton.IsEnabled = false;
        RemindLaterButton.IsEnabled = false;
        MigrationProgressPanel.Visibility = Visibility.Visible;
        MigrationProgressBar.Value = 0;
        MigrationProgressBar.IsIndeterminate = true;
        MigrationStatusText.Text = "Confirm the install when Windows asks...";

        var sawProgress = false;
        // System.Progress raises its callback on the context captured here, the UI thread, so the
        // handler may set control properties directly.
        var progress = new System.Progress<double>(percent =>
        {
            sawProgress = true;
            MigrationProgressBar.IsIndeterminate = false;
            MigrationProgressBar.Value = percent;
            MigrationStatusText.Text = percent >= 100
                ? "Installing..."
                : $"Downloading update... {percent:0}%";
        });

        // The task is started before the timeout race so the Windows consent dialog can appear
        // while the 45 second clock runs.
        var migrationTask = AppInstallerMigrationService.MigrateAsync(progress);

        // If the user dismisses the Windows dialog without choosing, the
        // migration task can wait indefinitely. With no visible progress
        // after 45 seconds, hand the update to the browser download path
        // instead; the migration task itself is not cancelled.
        var timeout = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(45));
        // A timeout that wins is ignored once any progress has been reported, and then the method
        // awaits the migration task with no further time limit.
        if (await System.Threading.Tasks.Task.WhenAny(migrationTask, timeout) != migrationTask
            && !sawProgress)
        {
            ReportUpdateFunnelEvent("update_migration_result", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["outcome"] = "consent_timeout",
            });
            FallBackToBrowserDownloadPath("Windows did not confirm the install.");
            return;
        }

        var result = await migrationTask;
        if (AppInstallerMigrationService.ShouldFallBackToBrowser(result))
        {
            ReportUpdateFunnelEvent("update_migration_result", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["outcome"] = "fallback_browser",
            });
            FallBackToBrowserDownloadPath("Automatic install was not available.");
            return;
        }

        ReportUpdateFunnelEvent("update_migration_result", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["outcome"] = "success",
        });

        MigrationProgressBar.IsIndeterminate = false;
        MigrationProgressBar.Value = 100;
        MigrationStatusText.Text = "Update installed. Close and reopen the app to finish.";
        FooterText.Text = "Automatic updates are now enabled for this install.";
        // Close is enabled again, but Download and Remind Later stay disabled after a successful
        // install.
        CloseButton.IsEnabled = true;
    }

    /// <summary>
    /// The no-consent / failure exit. Re-enables the buttons and sends the
    /// user to the browser download path with clear copy, so nothing claims
    /// an update is in progress after the UI gives up.
    /// </summary>
    private void FallBackToBrowserDownloadPath(string reason)
    {
        // Setting this flag makes the next tap go to the browser download instead of another
        // migration attempt.
        this.migrationAttemptFailed = true;
        MigrationProgressPanel.Visibility = Visibility.Collapsed;
        MigrationProgressBar.IsIndeterminate = false;
        MigrationStatusText.Text = string.Empty;
        DownloadButton.Content = "Download Update";
        DownloadButton.IsEnabled = true;
        RemindLaterButton.IsEnabled = true;
        CloseButton.IsEnabled = true;
        FooterText.Text = $"{reason} You will be directed to the download page in your browser.";
    }

    private void OpenBrowserDownload()
    {
        var downloadUrl = updateInfo?.DownloadUrl;

        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            downloadUrl = "https://downloads.example/windows-download-afoqt";
        }

        try
        {
            // The launch task is discarded, so only synchronous errors such as a malformed URI
            // reach the catch, and then the prompt stays open without raising DownloadRequested.
            _ = Launcher.LaunchUriAsync(new Uri(downloadUrl));
            DownloadRequested?.Invoke(this, downloadUrl);
            Hide();
        }
        catch (Exception)
        {
        }
    }

    private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
    {
        RemindLaterRequested?.Invoke(this, EventArgs.Empty);
        Hide();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Dismissed?.Invoke(this, EventArgs.Empty);
        Hide();
    }

    private void FadeOutStoryboard_Completed(object? sender, object e)
    {
        Visibility = Visibility.Collapsed;
    }
}
