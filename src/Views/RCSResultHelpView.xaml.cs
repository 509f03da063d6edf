/*
 * Displays help for the RCS results screen and signals when the user wants to leave it. Passing
 * true to the constructor swaps the minimum-score and target-bias sections for the full-mode
 * results section.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSResultHelpView : UserControl
{
    public RCSResultHelpView(bool isFixedFull = false) {
        InitializeComponent();
        ApplyFullModeResultsHelp(isFixedFull);
    }

    public event EventHandler? BackRequested;

    private void ApplyFullModeResultsHelp(bool isFixedFull) {
        // With false nothing changes, so the sections keep the visibility set by
        // InitializeComponent.
        if (!isFixedFull)
        return;

        MinimumScoresSection.Visibility = Visibility.Collapsed;
        TargetBiasSection.Visibility = Visibility.Collapsed;
        FullModeResultsSection.Visibility = Visibility.Visible;
    }

    private void OnBackClick(object sender, RoutedEventArgs e) {
        AudioService.Instance.PlayToggle();
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
