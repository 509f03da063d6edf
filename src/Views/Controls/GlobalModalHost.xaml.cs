/*
 * Shows one of two overlay layers over the app: an onboarding layer with a drifting cloud
 * backdrop, and a titled modal layer with an optional close button. Each Show method swaps the
 * presenter content, toggles the two layers so only one is visible, and sizes the container from
 * the content's type and the host's current size. RootGrid_SizeChanged reapplies that sizing when
 * the host resizes. Both the close button and Escape raise DismissRequested, but only while the
 * shared _isDismissEnabled flag is set; ClearModal empties both presenters, stops the cloud timer
 * and sets the flag back on. The clouds are rebuilt from the fixed seed table whenever the canvas
 * size changes noticeably, then moved down by a timer that wraps each one back to its start.
 */
using AFOQTTBASPrep.Views.Account;
using AFOQTTBASPrep.Views.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.System;
using Windows.UI;

namespace AFOQTTBASPrep.Views.Controls;

public sealed partial class GlobalModalHost : UserControl
{
    /// <summary>
    /// Floor for the onboarding container width, so a very narrow host still gets a 320 px wide
    /// container.
    /// </summary>
    private const double OnboardingContainerMinWidth = 320;
    /// <summary>
    /// Subtracted from the host width to leave side space around the onboarding container;
    /// ApplyAgreementContainerHeight subtracts the same amount from the host height.
    /// </summary>
    private const double OnboardingContainerHorizontalMarginAllowance = 48;
    private const double OnboardingContainerDefaultMaxWidth = 720;
    private const double OnboardingContainerWelcomeMaxWidth = 900;
    private const double OnboardingContainerFeatureTourMaxWidth = 980;
    private const double OnboardingContainerTooltipMaxWidth = 820;
    private const double OnboardingContainerAuthPromptMaxWidth = 840;
    private const double OnboardingContainerUpgradeMaxWidth = 980;
    /// <summary>
    /// Each entry becomes one cloud element. Position and size factors are fractions of the canvas
    /// width or height, so the same table fits any canvas size.
    /// </summary>
    private static readonly CloudSeed[] Seeds =
    [
    // Revamped, sparser, smoother storm cloud (Story)
    new() { CloudKind = CloudSeed.Kind.Story, XFactor = 0.25, SizeFactor = 0.78, Layer = 2, StartYFactor = 0.15, EndYFactor = 1.40, Duration = 65.0, Opacity = 0.42 },
    new() { CloudKind = CloudSeed.Kind.Story, XFactor = 0.80, SizeFactor = 0.70, Layer = 1, StartYFactor = 0.60, EndYFactor = 1.68, Duration = 58.0, Opacity = 0.38 },
    // Crisp Cumulus elements
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.15, SizeFactor = 0.30, Layer = 2, StartYFactor = 0.25, EndYFactor = 1.43, Duration = 42.0, Opacity = 0.70 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.55, SizeFactor = 0.22, Layer = 1, StartYFactor = 0.50, EndYFactor = 1.66, Duration = 36.0, Opacity = 0.62 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.85, SizeFactor = 0.26, Layer = 0, StartYFactor = 0.10, EndYFactor = 1.32, Duration = 40.0, Opacity = 0.60 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.35, SizeFactor = 0.18, Layer = 0, StartYFactor = 0.75, EndYFactor = 1.89, Duration = 30.0, Opacity = 0.55 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.68, SizeFactor = 0.20, Layer = 2, StartYFactor = 0.40, EndYFactor = 1.64, Duration = 33.0, Opacity = 0.58 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.05, SizeFactor = 0.24, Layer = 1, StartYFactor = 0.85, EndYFactor = 1.97, Duration = 38.0, Opacity = 0.52 },
    new() { CloudKind = CloudSeed.Kind.Cumulus, XFactor = 0.92, SizeFactor = 0.16, Layer = 1, StartYFactor = 0.30, EndYFactor = 1.45, Duration = 34.0, Opacity = 0.45 },
    // Whispy Cirrus elements
    new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.22, SizeFactor = 0.70, Layer = 0, StartYFactor = 0.20, EndYFactor = 1.25, Duration = 75.0, Opacity = 0.55 },
    new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.78, SizeFactor = 0.62, Layer = 0, StartYFactor = 0.55, EndYFactor = 1.65, Duration = 80.0, Opacity = 0.45 },
    new() { CloudKind = CloudSeed.Kind.Cirrus, XFactor = 0.55, SizeFactor = 0.58, Layer = 0, StartYFactor = 0.70, EndYFactor = 1.72, Duration = 86.0, Opacity = 0.40 }
];

    /// <summary>
    /// Raised only while _isDismissEnabled is true. The host only asks to be dismissed, so the
    /// subscriber decides whether to call ClearModal.
    /// </summary>
    public event Action DismissRequested;

    private DispatcherTimer _cloudTimer;
    private double _lastSetupWidth;
    private double _lastSetupHeight;
    private bool _isDismissEnabled = true;
    /// <summary>
    /// Holds one entry per cloud, in the same order as CloudCanvas.Children. BuildCloudCanvas
    /// clears and refills both together, so the timer never moves a transform that has been
    /// removed.
    /// </summary>
    private readonly List<(TranslateTransform Transform, double Height, double PerSec)> _cloudAnimState = [];

    public GlobalModalHost()
    {
        InitializeComponent();
    }

    public void ShowOnboarding(UIElement content, bool isDismissEnabled)
    {
        OnboardingContentPresenter.Content = content;

        if (content is FrameworkElement feContent)
        {
            // Stretching makes the content fill the width that ApplyOnboardingContainerLayout sets
            // on the container.
            feContent.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        ApplyOnboardingContainerLayout(content);

        ModalLayer.Visibility = Visibility.Collapsed;
        OnboardingLayer.Visibility = Visibility.Visible;

        _isDismissEnabled = isDismissEnabled;
        // Returns early if the canvas has not been laid out yet. In that case
        // CloudCanvas_SizeChanged builds the clouds once a real size arrives.
        TrySetupClouds();

        // Focus on RootGrid lets RootGrid_KeyDown receive Escape.
        RootGrid.Focus(FocusState.Programmatic);
    }

    private void ApplyOnboardingContainerLayout(UIElement content)
    {
        if (OnboardingContainerGrid == null)
        {
            return;
        }

        // Default: vertically centered for most onboarding views.
        OnboardingContainerGrid.VerticalAlignment = VerticalAlignment.Center;
        // These defaults are written on every call, so a later view type does not keep the top
        // alignment or small top margin set for UpgradeMessageView.
        OnboardingContainerGrid.Margin = new Thickness(24, 32, 24, 32);

        var targetMaxWidth = OnboardingContainerDefaultMaxWidth;

        if (content is OnboardingAccountPromptView)
        {
            targetMaxWidth = OnboardingContainerAuthPromptMaxWidth;
        }
        else if (content is OnboardingFeatureTourView)
        {
            targetMaxWidth = OnboardingContainerFeatureTourMaxWidth;
        }
        else if (content is OnboardingWelcomeView)
        {
            targetMaxWidth = OnboardingContainerWelcomeMaxWidth;
        }
        else if (content is OnboardingMenuTooltipView)
        {
            targetMaxWidth = OnboardingContainerTooltipMaxWidth;
        }
        else if (content is UpgradeMessageView)
        {
            targetMaxWidth = OnboardingContainerFeatureTourMaxWidth;
            // Start near the top so taller sections below are not obscured by bottom cards/chevron.
            OnboardingContainerGrid.VerticalAlignment = VerticalAlignment.Top;
            OnboardingContainerGrid.Margin = new Thickness(24, 2, 24, 32);
        }

        // Width example with a welcome view (cap 900): a host of 800 gives max(320, 752) = 752,
        // then min(900, 752) = 752. A host of 300 gives max(320, 252) = 320. A host of 2000 stays
        // at the 900 cap.
        var hostWidth = RootGrid?.ActualWidth ?? 0;

        // When hostWidth is unavailable (0), fall back to the original default cap.
        var availableWidth = hostWidth > 0
            ? Math.Max(OnboardingContainerMinWidth, hostWidth - OnboardingContainerHorizontalMarginAllowance)
            : targetMaxWidth;

        var resolvedWidth = Math.Min(targetMaxWidth, availableWidth);
        // Width and MaxWidth are both set to the same value, so the container takes exactly this
        // width rather than sizing to its content.
        OnboardingContainerGrid.Width = resolvedWidth;
        OnboardingContainerGrid.MaxWidth = resolvedWidth;
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Onboarding width depends on RootGrid.ActualWidth, so it is recomputed on every host
        // resize while that layer is shown.
        if (OnboardingLayer.Visibility == Visibility.Visible)
        {
            if (OnboardingContentPresenter.Content is UIElement onboardingContent)
            {
                ApplyOnboardingContainerLayout(onboardingContent);
            }

            return;
        }

        if (ModalLayer.Visibility == Visibility.Visible &&
            ModalContentPresenter.Content is OnboardingUserAgreementView)
        {
            // Only the agreement modal has a fixed height tied to the host. Other modals use auto
            // height and need no update.
            ApplyAgreementContainerHeight(e.NewSize.Height);
        }
    }

    public void ShowModal(UIElement content, string title, bool isDismissEnabled)
    {
        ModalContentPresenter.Content = content;

        var hasTitle = !string.IsNullOrWhiteSpace(title);
        ModalTitleTextBlock.Text = hasTitle ? title.Trim() : string.Empty;

        // Show the header when we either have a title or a visible close control.
        ModalHeaderGrid.Visibility = hasTitle || isDismissEnabled ? Visibility.Visible : Visibility.Collapsed;
        ModalHeaderDivider.Visibility = ModalHeaderGrid.Visibility;
        ModalContentHostBorder.Margin = ModalHeaderGrid.Visibility == Visibility.Visible
            ? new Thickness(0, 16, 0, 0)
            : new Thickness(0);

        OnboardingLayer.Visibility = Visibility.Collapsed;
        ModalLayer.Visibility = Visibility.Visible;

        // The flag is set here and also drives the close button's visibility. The onboarding path
        // sets only the flag.
        _isDismissEnabled = isDismissEnabled;
        CloseButton.Visibility = isDismissEnabled ? Visibility.Visible : Visibility.Collapsed;

        ApplyModalContainerLayout(content);

        // The cloud backdrop belongs to the onboarding layer, which is now collapsed, so its timer
        // is stopped.
        StopCloudAnimation();
        RootGrid.Focus(FocusState.Programmatic);
    }

    private void ApplyModalContainerLayout(UIElement content)
    {
        if (content is OnboardingUserAgreementView)
        {
            ModalContainer.MaxWidth = 680;
            ModalContainer.MaxHeight = 900;
            ModalContainer.Padding = new Thickness(0);
            ModalContentHostBorder.Padding = new Thickness(0);

            var hostHeight = RootGrid?.ActualHeight ?? 0;
            if (hostHeight > 0)
            {
                // When the host has no height yet, this is skipped and RootGrid_SizeChanged sets
                // the height once a size is known.
                ApplyAgreementContainerHeight(hostHeight); 
            }

            return;
        }

        ModalContainer.MaxWidth = 620;
        ModalContainer.MaxHeight = 780;
        ModalContainer.Padding = new Thickness(22);
        ModalContentHostBorder.Padding = new Thickness(2);
        // NaN restores auto height. This clears any fixed height left over from an earlier
        // agreement modal.
        ModalContainer.Height = double.NaN;
    }

    private void ApplyAgreementContainerHeight(double hostHeight)
    {
        // Agreement modal should fit the visible host area and keep inner scrolling contained.
        var available = hostHeight - OnboardingContainerHorizontalMarginAllowance;
        // The height is clamped to the range 300 to 860. A 1000 px host gives min(860, 952) = 860.
        // A 300 px host gives 252, which is raised to 300.
        ModalContainer.Height = Math.Max(300, Math.Min(860, available));
    }

    public void ClearModal()
    {
        OnboardingContentPresenter.Content = null;
        ModalContentPresenter.Content = null;
        OnboardingLayer.Visibility = Visibility.Collapsed;
        ModalLayer.Visibility = Visibility.Collapsed;

        StopCloudAnimation();
        // The flag is set back on so Escape works again once the next host content is shown.
        _isDismissEnabled = true;
    }

    // 
    // Cloud decoration
    // 

    private void CloudCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The deltas are measured against the size at the last successful build. Before any build
        // both stored sizes are 0, so the first real size over 20 px triggers setup.
        var deltaW = Math.Abs(e.NewSize.Width - _lastSetupWidth);
        var deltaH = Math.Abs(e.NewSize.Height - _lastSetupHeight);

        // Changes of 20 px or less keep the current clouds, so small resizes do not restart the
        // animation from the start positions.
        if (deltaW > 20 || deltaH > 20)
        {
            TrySetupClouds();
        }
    }

    private void TrySetupClouds()
    {
        // Canvas may not have size on first IsVisible change; use SizeChanged if needed.
        if (CloudCanvas == null)
        {
            return;
        }

        var w = CloudCanvas.ActualWidth;
        var h = CloudCanvas.ActualHeight;

        // A canvas that is nearly zero-sized would produce tiny clouds. The stored sizes stay
        // unchanged, so a later SizeChanged still retries.
        if (w < 10 || h < 10)
        {
            return;
        }

        _lastSetupWidth = w;
        _lastSetupHeight = h;

        BuildCloudCanvas(w, h);
        StartCloudAnimation();
    }

    private void BuildCloudCanvas(double canvasWidth, double canvasHeight)
    {
        CloudCanvas.Children.Clear();
        _cloudAnimState.Clear();

        foreach (var seed in Seeds)
        {
            var size = canvasWidth * seed.SizeFactor;
            var startY = canvasHeight * seed.StartYFactor;
            var endY = canvasHeight * seed.EndYFactor;
            // Travel is at least 1 px and duration at least 1 second, so a seed whose end is not
            // below its start cannot cause a zero or negative speed.
            var travelHeight = Math.Max(1, endY - startY);
            // Pixels per second. For a 1000 px tall canvas, the first Story seed travels 1400 -
            // 150 = 1250 px over 65 s, about 19.2 px/s.
            var perSec = travelHeight / Math.Max(1, seed.Duration);

            var element = BuildCloudShape(seed, size);
            var translate = new TranslateTransform();

            element.RenderTransform = translate;
            // The cloud is centred on its XFactor point. On a 1000 px wide canvas that seed is 780
            // px wide, so its left edge is 250 - 390 = -140, partly off-canvas.
            Canvas.SetLeft(element, canvasWidth * seed.XFactor - (size * 0.5));
            Canvas.SetTop(element, startY);

            CloudCanvas.Children.Add(element);
            _cloudAnimState.Add((translate, travelHeight, perSec));
        }
    }

    private static FrameworkElement BuildCloudShape(CloudSeed seed, double size)
    {
        // Cirrus groups are flatter (0.30 of their width tall) than the other kinds (0.38). Group
        // opacity multiplies with each lobe's own alpha.
        var group = new Grid
        {
            Width = size,
            Height = size * (seed.CloudKind == CloudSeed.Kind.Cirrus ? 0.30 : 0.38),
            Opacity = seed.Opacity,
            IsHitTestVisible = false
        };

        switch (seed.CloudKind)
        {
            case CloudSeed.Kind.Story:
                group.Children.Add(CreateLobe(0.52, 0.32, 0.06, 0.10, 0.90));
                group.Children.Add(CreateLobe(0.50, 0.34, 0.26, 0.02, 0.86));
                group.Children.Add(CreateLobe(0.46, 0.28, 0.50, 0.12, 0.82));
                // Layer 0 draws three lobes, Layer 1 draws four and Layer 2 draws five. The same
                // rule applies in the default branch.
                if (seed.Layer > 0)
                {
                    group.Children.Add(CreateLobe(0.36, 0.22, 0.20, 0.18, 0.72));
                }

                if (seed.Layer > 1)
                {
                    group.Children.Add(CreateLobe(0.32, 0.18, 0.58, 0.18, 0.65));
                }
                break;
            case CloudSeed.Kind.Cirrus:
                group.Children.Add(CreateLobe(0.80, 0.18, 0.10, 0.05, 0.45));
                group.Children.Add(CreateLobe(0.58, 0.16, 0.28, 0.10, 0.35));
                break;
            // Cumulus, and any other kind value, use this lobe set.
            default:
                group.Children.Add(CreateLobe(0.48, 0.28, 0.02, 0.08, 0.88));
                group.Children.Add(CreateLobe(0.40, 0.25, 0.22, 0, 0.84));
                group.Children.Add(CreateLobe(0.34, 0.20, 0.48, 0.10, 0.80));
                if (seed.Layer > 0)
                {
                    group.Children.Add(CreateLobe(0.22, 0.14, 0.14, 0.16, 0.70));
                }

                if (seed.Layer > 1)
                {
                    group.Children.Add(CreateLobe(0.18, 0.11, 0.56, 0.18, 0.60));
                }
                break;
        }

        return group;

        // Each lobe is a pill-shaped Border whose size and top-left offset are fractions of the
        // cloud width. Its white fill alpha is round(255 × opacity), so 0.90 gives 230.
        FrameworkElement CreateLobe(double widthFactor, double heightFactor, double xOffset, double yOffset, double opacity)
        {
            var resW = size * widthFactor;
            var resH = size * heightFactor;
            return new Border
            {
                Width = resW,
                Height = resH,
                CornerRadius = new CornerRadius(resH / 2),
                Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity), 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(size * xOffset, size * yOffset, 0, 0)
            };
        }
    }

    private void StartCloudAnimation()
    {
        // Stopping first guarantees a single timer. Two timers ticking would double the cloud
        // speed.
        StopCloudAnimation();

        _cloudTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };

        _cloudTimer.Tick += CloudTimer_Tick;
        _cloudTimer.Start();
    }

    /// <summary>
    /// Returns early when there is no timer, so ShowModal, ClearModal and StartCloudAnimation can
    /// all call it freely.
    /// </summary>
    private void StopCloudAnimation()
    {
        if (_cloudTimer == null)
        {
            return;
        }

        _cloudTimer.Stop();
        _cloudTimer.Tick -= CloudTimer_Tick;
        _cloudTimer = null;
    }

    private void CloudTimer_Tick(object sender, object e)
    {
        for (var i = 0; i < _cloudAnimState.Count; i++)
        {
            var state = _cloudAnimState[i];
            var translate = state.Transform;
            var height = state.Height;
            var speedPerSec = state.PerSec;

            // Each tick adds a fixed 1/30 s of motion, whatever time really passed. Slower ticks
            // therefore slow the clouds instead of making them skip ahead. In the 19.2 px/s
            // example each tick moves about 0.64 px.
            var y = translate.Y + speedPerSec * (1.0 / 30.0);
            if (y >= height)
            {
                // Resetting to 0 jumps the cloud back to its Canvas.Top start, which loops the
                // drift.
                y = 0;
            }

            translate.Y = y;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // CloseButton visibility is only updated in ShowModal, so the flag is checked again here.
        if (!_isDismissEnabled)
        {
            return;
        }

        DismissRequested?.Invoke();
    }

    private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape with dismissal allowed raises DismissRequested and is marked handled. Keys other
        // than Escape are left unhandled.
        if (e.Key == VirtualKey.Escape && _isDismissEnabled)
        {
            DismissRequested?.Invoke();
            e.Handled = true;
            return;
        }

        // When dismiss is disabled, eat the key so nothing in the app
        // handles it either; this enforces the required-action semantics.
        if (e.Key == VirtualKey.Escape && !_isDismissEnabled)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// One cloud's recipe. EndYFactor values above 1 let clouds travel past the bottom of the
    /// canvas before wrapping. Duration is the seconds one pass takes at 30 ticks per second, and
    /// Layer adds extra lobes.
    /// </summary>
    private struct CloudSeed
    {
        public enum Kind
        {
            Cumulus,
            Story,
            Cirrus
        }

        public Kind CloudKind;
        public double XFactor;
        public double SizeFactor;
        public int Layer;
        public double StartYFactor;
        public double EndYFactor;
        public double Duration;
        public double Opacity;
    }
}
