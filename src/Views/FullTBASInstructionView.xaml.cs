/*
 * Wraps the Full TBAS instruction page and passes its back and start clicks to the host as events.
 * ResetPresentation must be called before each showing, because it is the only place that
 * re-enables the start button.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullTBASInstructionView : UserControl
{
    public event EventHandler? NavigateBackRequested;
    public event EventHandler? StartTestRequested;

    public FullTBASInstructionView()
    {
        InitializeComponent();
    }

    /// <summary>Sets whether the start button is available and scrolls back to the top.</summary>
    public void ResetPresentation(bool canStartRun)
    {
        StartTestButton.IsEnabled = canStartRun;
        StartTestButton.Visibility = canStartRun ? Visibility.Visible : Visibility.Collapsed;
        MainScrollViewer?.ScrollToVerticalOffset(0);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the event is raised, so a quick second click cannot start
        // a run twice. It stays disabled until ResetPresentation is called again.
        if (!StartTestButton.IsEnabled) return;
        StartTestButton.IsEnabled = false;
        StartTestRequested?.Invoke(this, EventArgs.Empty);
    }
}
