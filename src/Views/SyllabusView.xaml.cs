using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Views.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views;

public sealed partial class SyllabusView : UserControl
{
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(
            nameof(ViewModel),
            typeof(MainViewModel),
            typeof(SyllabusView),
            new PropertyMetadata(null));

    /// <summary>
    /// Gets the MainViewModel (shared across the app)
    /// </summary>
    public MainViewModel ViewModel
    {
        get => (MainViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Gets the instance of the SyllabusViewModel
    /// </summary>
    public SyllabusViewModel SyllabusViewModel { get; } = new();

    private bool syllabusInitialized;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyllabusView"/> class.
    /// </summary>
    public SyllabusView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Handles the Loaded event for the page
    /// </summary>
    private async void OnSyllabusViewLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again each time the view is re-added to the tree, so the flag keeps the
        // load and the update prompts to one run per instance. It is set before the first await so
        // that a re-entrant Loaded cannot start a second run.
        if (this.syllabusInitialized)
        {
            return;
        }

        this.syllabusInitialized = true;

        // Initialize the syllabus (loads content only, test discovery is lazy)
        try
        {
            await this.SyllabusViewModel.InitializeAsync();

            // Check for content updates FIRST (content popup takes priority)
            bool contentUpdateShown = await this.ShowContentUpdatePromptIfNeededAsync();

            // Only check for app updates if we didn't show a content update popup
            // This prevents overlapping popups
            if (!contentUpdateShown)
            {
                // This call runs only when no content prompt was shown. When the content popup
                // does appear, the What's New check is started from its DismissRequested handler
                // instead, so the two popups never overlap.
                await CheckForAppUpdateNotificationAsync(delayMs: 1000);
            }
        }
        catch (Exception)
        {
            // Silently fail - user can still use the app with bundled content
        }
    }

    /// <summary>
    /// Shows the content update prompt if there's a newer content version available.
    /// </summary>
    /// <returns>True if a prompt was shown, false otherwise.</returns>
    private async Task<bool> ShowContentUpdatePromptIfNeededAsync()
    {
        // Skip automatic content prompts while iterating on UI styling in debug builds.
        if (App.ShouldSuppressContentUpdatePromptForDebug)
        {
            return false;
        }

        var updateInfo = await CloudContentManager.Instance.CheckForUpdatesAsync(default);

        if (!updateInfo.IsUpdateAvailable)
        {
            return false;
        }

        var settings = UserSettingsService.Instance;
        // Testing mode together with force-show ignores the skip, so the prompt comes back for a
        // version the user already skipped.
        bool bypassSkippedVersion = CloudSyncSettings.EnableTestingMode && CloudSyncSettings.ForceShowUpdatePrompt;

        // Check if user has already skipped this specific version
        if (!bypassSkippedVersion &&
            string.Equals(settings.SkippedContentVersion, updateInfo.LatestVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var mainWindow = App.CurrentWindow as MainWindow;
        if (mainWindow == null)
        {
            return false;
        }

        // Record that we showed the update prompt
        settings.LastContentUpdatePromptUtc = DateTimeOffset.UtcNow;
        // The timestamp is saved only when a prompt is about to be shown. Any return above leaves
        // it unchanged.
        await settings.SaveAsync();

        // Create and show the popup
        var updatePromptPopup = new ContentUpdatePromptView(updateInfo, this.SyllabusViewModel.ReloadAsync);
        // The popup gets ReloadAsync so that installed content is reflected in the track list. Its
        // dismiss handler hides the popup and starts What's New without awaiting it.
        updatePromptPopup.DismissRequested += (_, _) =>
        {
            // Hide popup
            mainWindow.HideGlobalPopup();

            // Show What's New notification after content update prompt closes (if applicable)
            // Use longer delay if content was installed successfully (user just saw changes)
            int whatsNewDelay = updatePromptPopup.DidInstallContentSuccessfully ? 5000 : 1000;
            _ = mainWindow.CheckAndShowAppUpdateNotificationAsync(delayMs: whatsNewDelay);
        };

        mainWindow.ShowGlobalPopup(updatePromptPopup);
        return true;
    }

    /// <summary>
    /// This does nothing when the current window is not a MainWindow.
    /// </summary>
    private static async Task CheckForAppUpdateNotificationAsync(int delayMs)
    {
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            await mainWindow.CheckAndShowAppUpdateNotificationAsync(delayMs);
        }
    }

    #region Window Size Change Handling

    /// <summary>
    /// Handles root grid size changed events to ensure proper layout responsiveness
    /// </summary>
    private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutForSize(e.NewSize);
    }

    /// <summary>
    /// Handles scroll viewer size changed events for responsive layout updates
    /// </summary>
    private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutForSize(e.NewSize);
    }

    /// <summary>
    /// Updates layout configuration based on current container size to maintain responsive design
    /// </summary>
    private void UpdateLayoutForSize(Size newSize)
    {
        UpdateGridLayout(newSize);
    }

    /// <summary>
    /// Handles container size changes within the syllabus tracks grid for responsive layout
    /// </summary>
    private void OnSyllabusOptionsContainerSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        UpdateGridLayout(e.NewSize);
    }

    private void OnSyllabusOptionsContainerLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var initialSize = new Windows.Foundation.Size(
            this.SyllabusOptionsContainer.ActualWidth,
            this.SyllabusOptionsContainer.ActualHeight);

        this.UpdateGridLayout(initialSize);
    }

    #endregion

    #region Card Navigation

    private void OnTrackCardClick(object sender, RoutedEventArgs e)
    {
        // The card's Tag is bound to its SyllabusTrack. Clicks from any other sender or Tag are
        // ignored.
        if (sender is Button button && button.Tag is Models.SyllabusTrack selectedTrack)
        {
            var mainWindow = App.CurrentWindow as MainWindow;
            mainWindow?.NavigateToLessonSelection(selectedTrack);
        }
    }

    #endregion

    #region Layout Management

    /// <summary>
    /// Recalculates grid layout settings based on container dimensions to optimize visual presentation
    /// </summary>
    private void UpdateGridLayout(Windows.Foundation.Size containerSize)
    {
        // ItemsPanelRoot is null until the panel has been created, so early size events are
        // ignored. The container's Loaded handler runs the layout again once the panel exists.
        if (WrapGridPanel.FindIn(this.SyllabusOptionsContainer) is not { } grid)
        {
            return;
        }

        // Get the actual width available to the grid - don't subtract more padding
        double actualWidth = Math.Max(0, this.SyllabusOptionsContainer.ActualWidth);
        // ActualWidth is zero before the first layout pass, so the width from the event is used
        // instead.
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }

        // The actualWidth already has padding deducted, so just use it directly
        double availableWidth = Math.Max(0, actualWidth);

        const double interItemSpacing = 16; // matches Margin="0,0,16,16"
        const double minItemWidth = 320;
        const double minItemWidthSingleColumn = 240;

        // Two columns need room for two minimum-width cards plus two gaps, because every card
        // carries a 16 px right margin: 320*2 + 16*2 = 672. At 672 px each card is 672/2 - 16 =
        // 320 wide; below that the grid falls back to one column.
        if (availableWidth >= (minItemWidth * 2) + (interItemSpacing * 2))
        {
            grid.MaximumRowsOrColumns = 2;
            // Each column gives up one gap for the card's right margin, e.g. 900 px wide gives
            // (900/2) - 16 = 434 per card. Max() only bites at the threshold boundary, where the
            // result is exactly 320.
            double calculated = (availableWidth / 2) - interItemSpacing;
            grid.ItemWidth = Math.Max(minItemWidth, calculated);
        }
        else
        {
            grid.MaximumRowsOrColumns = 1;
            // In one column the width is the space minus the card's right margin. Below 256 px the
            // 240 floor wins and the card is wider than the space, so the ScrollViewer scrolls it
            // horizontally.
            double calculated = availableWidth - interItemSpacing;
            grid.ItemWidth = Math.Max(minItemWidthSingleColumn, calculated);
        }

        // The card template binds its Width and Height to the panel's ItemWidth and ItemHeight, so
        // this value sets the card height. It repeats the ItemHeight declared in the XAML panel,
        // and the two must agree.
        grid.ItemHeight = 214;
        grid.InvalidateMeasure();
    }

    #endregion
}
