/*
 * Shows the menu tooltip step of onboarding. Its button tells the shared OnboardingManager that
 * the tooltip is done, and a size handler scales the view uniformly.
 */
using System;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views.Onboarding;

public sealed partial class OnboardingMenuTooltipView : UserControl
{
    public OnboardingMenuTooltipView()
    {
        InitializeComponent();
    }

    private void GotItButton_Click(object sender, RoutedEventArgs e)
    {
        OnboardingManager.Instance.CompleteMenuTooltip();
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        const double targetWidth = 900.0;
        const double targetHeight = 700.0;

        var widthScale = e.NewSize.Width / targetWidth;
        var heightScale = e.NewSize.Height / targetHeight;
        // Same fit as the feature tour, against a 900x700 target with a 0.82 floor: a 450x700 area
        // gives 0.5, which is raised to 0.82.
        var scale = Math.Max(0.82, Math.Min(1.12, Math.Min(widthScale, heightScale)));

        MenuTooltipScaleTransform.ScaleX = scale;
        MenuTooltipScaleTransform.ScaleY = scale;
    }
}
