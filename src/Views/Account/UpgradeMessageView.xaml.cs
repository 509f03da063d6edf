/*
 * Shows an upgrade message card: one button dismisses the auth gate, another opens the website and
 * ignores any launch error, and the card scales uniformly as its root grid resizes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace AFOQTTBASPrep.Views.Account;

public sealed partial class UpgradeMessageView : UserControl
{
    public UpgradeMessageView()
    {
        InitializeComponent();
    }

    private void GotItButton_Click(object sender, RoutedEventArgs e)
    {
        AFOQTTBASPrep.Services.AuthGateManager.Instance.Dismiss();
    }

    private async void VisitWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Launcher.LaunchUriAsync(new Uri("https://prep-site.example"));
        }
        catch
        {
        }
    }

    // Scales the card (980 x 760 design size) with the available space,
    // clamped between 0.72 and 1.1.
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        const double cardDesignWidth = 980.0;
        const double cardDesignHeight = 760.0;
        // The smaller ratio fits the whole card; for example, 1470 x 760 gives min(1.5, 1.0) =
        // 1.0, while 490 x 380 gives 0.5, which is raised to 0.72.
        var scale = Math.Min(e.NewSize.Width / cardDesignWidth, e.NewSize.Height / cardDesignHeight);
        var clamped = Math.Max(0.72, Math.Min(1.1, scale));
        UpgradeScaleTransform.ScaleX = clamped;
        UpgradeScaleTransform.ScaleY = clamped;
    }
}
