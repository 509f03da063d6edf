/*
 * Backs a help and support panel: it shows the current app version, checks in the background for
 * an update and reveals a download link when one exists, and opens a mail draft or the website
 * through the system launcher. When a launch fails and a XamlRoot exists, a dialog names the
 * fallback instead.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace AFOQTTBASPrep.Views.Account;

public sealed partial class HelpSupportView : UserControl
{
    private const string SupportEmailAddress = "support@prep-site.example";
    private const string DefaultDownloadUrl = "https://prep-site.example/windows-download-afoqt";

    /// <summary>
    /// Starts at the default download page and is replaced only when an update check reports an
    /// available update with a non-blank URL.
    /// </summary>
    private string _updateDownloadUrl = DefaultDownloadUrl;

    public HelpSupportView()
    {
        InitializeComponent();
        AppVersionTextBlock.Text = ResolveCurrentAppVersion();
        // The constructor does not wait for the check, so the update link appears later, if at
        // all.
        _ = RefreshUpdateAvailabilityAsync();
    }

    private async Task RefreshUpdateAvailabilityAsync()
    {
        // Any failure of the update check is swallowed, leaving the panel without an update link.
        try
        {
            var result = await AFOQTTBASPrep.Services.AppUpdateManager.Instance.CheckForUpdateIfNeededAsync();
            // A null result or one without an available update leaves the link hidden.
            if (result is not { IsUpdateAvailable: true }) return;
            if (!string.IsNullOrWhiteSpace(result.DownloadUrl)) _updateDownloadUrl = result.DownloadUrl!;
            UpdateAvailableLink.Content = $"Version {result.LatestVersion} is available - download the update";
            UpdateAvailableLink.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
        }
    }

    private async void UpdateAvailableLink_Click(object sender, RoutedEventArgs e)
    {
        // A URL that is not absolute is skipped silently, with no launch.
        if (Uri.TryCreate(_updateDownloadUrl, UriKind.Absolute, out var uri))
            await Launcher.LaunchUriAsync(uri);
    }

    private async void EmailDeveloperButton_Click(object sender, RoutedEventArgs e)
    {
        var version = ResolveCurrentAppVersion();
        // The subject is percent-escaped so that spaces, the ampersand and the colon survive
        // inside the mailto query.
        var subject = Uri.EscapeDataString($"AFOQT/TBAS Prep Help & Support Request - Version: {version}");
        var mailtoUri = new Uri($"mailto:{SupportEmailAddress}?subject={subject}");

        var didOpenMailApp = await Launcher.LaunchUriAsync(mailtoUri);
        // Without a XamlRoot the dialog cannot be shown, so a failed launch then does nothing
        // visible.
        if (!didOpenMailApp && XamlRoot is not null)
        {
            var fallbackDialog = new ContentDialog
            {
                Title = "Unable to Open Mail",
                Content = $"No email app was available. Please email {SupportEmailAddress}.",
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            await fallbackDialog.ShowAsync();
        }
    }

    private async void VisitWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        await LaunchWebsiteAsync();
    }

    private async void WebsiteLinkButton_Click(object sender, RoutedEventArgs e)
    {
        await LaunchWebsiteAsync();
    }

    private static readonly Uri WebsiteUri = new("https://prep-site.example/");

    private async Task LaunchWebsiteAsync()
    {
        var didOpenBrowser = await Launcher.LaunchUriAsync(WebsiteUri);
        if (!didOpenBrowser && XamlRoot is not null)
        {
            var fallbackDialog = new ContentDialog
            {
                Title = "Unable to Open Website",
                Content = "We couldn't open prep-site.example. Please try again from your default browser.",
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            await fallbackDialog.ShowAsync();
        }
    }

    private static string ResolveCurrentAppVersion()
    {
        return AFOQTTBASPrep.Services.AppVersionService.Instance.GetCurrentAppVersion();
    }
}
