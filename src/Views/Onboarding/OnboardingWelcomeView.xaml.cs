/*
 * Welcome screen whose button advances onboarding through the shared manager and whose content
 * scales with the window size.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using Windows.Storage;
using Windows.Storage.Pickers;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Onboarding
{
    public sealed partial class OnboardingWelcomeView : UserControl
    {
        public OnboardingWelcomeView()
        {
            this.InitializeComponent();
        }

        private void GetStartedButton_Click(object sender, RoutedEventArgs e)
        {
            OnboardingManager.Instance.AdvanceToNextState();
        }

        // Scale welcome content coherently on window resize.
        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double widthScale = e.NewSize.Width / 980d;
            double heightScale = e.NewSize.Height / 760d;
            // The smaller of the two ratios is clamped to 0.8–1.15 so the content fits both
            // dimensions, and the same value goes to X and Y so proportions hold; e.g. 1470×1140
            // gives 1.5 and 1.5, clamped to 1.15, while 1960×608 gives 2.0 and 0.8, so 0.8.
            double scale = Math.Max(0.8, Math.Min(1.15, Math.Min(widthScale, heightScale)));
            WelcomeScaleTransform.ScaleX = scale;
            WelcomeScaleTransform.ScaleY = scale;
        }

    }
}
