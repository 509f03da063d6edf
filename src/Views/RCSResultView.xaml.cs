/*
 * Presents the outcome of an RCS run on a fixed 1600 by 1000 layout framed by rows of
 * non-clickable cockpit-style buttons. LoadResult colors the locked-on card green or red from the
 * RCSScoreManager pass check and fills in the elapsed time. In Combo mode it also shows and colors
 * the target-bias panel, then repositions the cards. On load the control builds the border
 * buttons, places their rows and takes keyboard focus, so Enter, Escape or Space raise
 * DoneRequested. The help button hides the results and hosts an RCSResultHelpView in the caller's
 * overlay grid until that view asks to go back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSResultView : UserControl
{
    /// <summary>
    /// Design size of the layout; only FixedWidth is used in code, to place the right button
    /// column.
    /// </summary>
    private const double FixedWidth = 1600.0;
    private const double FixedHeight = 1000.0;
    private const double BaseButtonSize = 55.0;
    private const double BorderOffsetDistance = 10.0;
    private const double ButtonSpacing = 65.0;

    private const double TopBorderHeight = 50.0;
    private const double LeftBorderWidth = 47.0;
    private const double RightBorderWidth = 47.0;

    /// <summary>
    /// Grid supplied by the caller that hosts the help view; its Visibility also serves as the flag
    /// that help is already open.
    /// </summary>
    private readonly Grid overlayContainer;

    /// <summary>
    /// Kept so CloseHelpView can unsubscribe from the view it opened.
    /// </summary>
    private RCSResultHelpView? helpView;

    private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 75, 241, 0));
    private static readonly SolidColorBrush RedBrush = new SolidColorBrush(Color.FromArgb(255, 201, 22, 0));

    /// <summary>
    /// Mirror the buttons added to each panel's Items; both are cleared and refilled on every
    /// setup.
    /// </summary>
    private readonly List<Button> topLSKButtonsList = new List<Button>();
    private readonly List<Button> leftLSKButtonsList = new List<Button>();
    private readonly List<Button> rightLSKButtonsList = new List<Button>();

    public RCSResultView(Grid overlayContainer) {
        InitializeComponent();
        this.overlayContainer = overlayContainer;
        // Runs on every Loaded event. Setup clears earlier buttons, so a repeated load does not
        // duplicate them. Focus is taken last so OnKeyDown receives keys.
        Loaded += async (_, _) =>
        {
            await SetupBorderButtonsAsync();
            SetupFixedLayout();
            Focus(FocusState.Programmatic);
        };
    }

    public event EventHandler? DoneRequested;

    public void LoadResult(RCSGameData result) {
        // The pass check uses the integer percentage, the same value shown in the label.
        SolidColorBrush resultBrush = RCSScoreManager.DidPass(result.TrainingMode, result.TimeOnTGTPercentageInteger) ? GreenBrush : RedBrush;
        LockedOnBorder.BorderBrush = resultBrush;
        LockedOnLabel.Foreground = resultBrush;
        LockedOnLabel.Text = $"Locked ON\n{result.TimeOnTGTPercentageInteger}% of\nthe time\n({result.TrainingMode.ToString().ToUpperInvariant()})";

        ElapsedTimeLabel.Text = "ELAPSED\nTIME\n" + FormatTime(result.TimeUsed);

        // Only Combo shows the bias panel; in other modes its brushes and text are left untouched.
        BiasPanel.Visibility = result.TrainingMode == RCTrainingMode.Combo
        ? Visibility.Visible
        : Visibility.Collapsed;

        if (result.TrainingMode == RCTrainingMode.Combo) {
            SolidColorBrush biasBrush = RCSScoreManager.TargetBiasDidPass(result.TargetBiasDifference, result.TargetBiasMain, result.TargetBiasRudder) ? GreenBrush : RedBrush;
            BiasPanel.BorderBrush = biasBrush;
            BiasTitleLabel.Foreground = biasBrush;
            BiasHorizontalLine.Stroke = biasBrush;
            BiasVerticalLine.Stroke = biasBrush;
            BiasRudderTitleLabel.Foreground = biasBrush;
            BiasRudderLabel.Foreground = biasBrush;
            BiasMainTitleLabel.Foreground = biasBrush;
            BiasMainLabel.Foreground = biasBrush;
            // A missing bias value is shown as 0%.
            BiasRudderLabel.Text = $"{result.TargetBiasRudder ?? 0}%";
            BiasMainLabel.Text = $"{result.TargetBiasMain ?? 0}%";
        }

        AdjustCardPositions(result.TrainingMode);
    }

    /// <summary>
    /// Combo places three cards at fixed lefts. Other modes centre two cards: normalSpacing = (1400
    /// - 650) / 3 = 250, so LockedOn sits at 250 and ElapsedTime at 250 + 350 + 250 = 850.
    /// </summary>
    private void AdjustCardPositions(RCTrainingMode trainingMode) {
        if (trainingMode == RCTrainingMode.Combo) {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(LockedOnBorder, 0.0);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(BiasPanel, 530.0);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ElapsedTimeBorder, 1100.0);
            return;
        }

        const double normalWidth = 650.0;
        var normalSpacing = (1400.0 - normalWidth) / 3.0;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(LockedOnBorder, normalSpacing);
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(ElapsedTimeBorder, normalSpacing + 350.0 + normalSpacing);
    }

    /// <summary>
    /// Both the panel Items and the tracking lists are cleared first. The image is loaded once and
    /// shared by every button.
    /// </summary>
    private async Task SetupBorderButtonsAsync() {
        TopLSKButtons.Items.Clear();
        LeftLSKButtons.Items.Clear();
        RightLSKButtons.Items.Clear();
        topLSKButtonsList.Clear();
        leftLSKButtonsList.Clear();
        rightLSKButtonsList.Clear();

        ImageSource? buttonImageSource = await SpecialAssetLoader.LoadPackagedImageAsync(
            "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

        const double topLength = 1486.0;
        // Fits buttons where each but the last is followed by a gap: (1486 + 65) / (55 + 65)
        // truncates to 12, spanning 12*55 + 11*65 = 1375. Math.Max keeps at least one button.
        int topCount = Math.Max(1, (int)((topLength + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
        for (int i = 0; i < topCount; i++) {
            // The last button gets no trailing gap, which is why the count formula adds one
            // spacing to the length.
            double rightMargin = i < topCount - 1 ? ButtonSpacing : 0;
            Button topButton = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, rightMargin, 0),
                IsHitTestVisible = false,
                RenderTransform = new RotateTransform { Angle = -90, CenterX = BaseButtonSize / 2.0, CenterY = BaseButtonSize / 2.0 }
            };
            SetButtonImageSource(topButton, buttonImageSource);
            topLSKButtonsList.Add(topButton);
            TopLSKButtons.Items.Add(topButton);
        }

        const double sideLength = 930.0;
        // (930 + 65) / 120 truncates to 8 buttons per side column.
        int sideCount = Math.Max(1, (int)((sideLength + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));

        for (int i = 0; i < sideCount; i++) {
            double leftBottomMargin = i < sideCount - 1 ? ButtonSpacing : 0;
            Button leftButton = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, 0, leftBottomMargin),
                IsHitTestVisible = false,
                RenderTransform = new RotateTransform { Angle = 180, CenterX = BaseButtonSize / 2.0, CenterY = BaseButtonSize / 2.0 }
            };
            SetButtonImageSource(leftButton, buttonImageSource);
            leftLSKButtonsList.Add(leftButton);
            LeftLSKButtons.Items.Add(leftButton);
        }

        for (int i = 0; i < sideCount; i++) {
            double rightBottomMargin = i < sideCount - 1 ? ButtonSpacing : 0;
            Button rightButton = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, 0, rightBottomMargin),
                IsHitTestVisible = false
            };
            SetButtonImageSource(rightButton, buttonImageSource);
            rightLSKButtonsList.Add(rightButton);
            RightLSKButtons.Items.Add(rightButton);
        }
    }

    /// <summary>
    /// If either argument is null the button keeps its template image. ApplyTemplate runs first so
    /// the template's Image exists before the tree is searched.
    /// </summary>
    private static void SetButtonImageSource(Button? button, ImageSource? imageSource) {
        if (button == null || imageSource == null)
            return;

        button.ApplyTemplate();
        var image = FindVisualChild<Image>(button);
        if (image != null)
            image.Source = imageSource;
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it and returns the first
    /// match, or null when none is found or the parent is null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject {
        if (parent == null)
            return null;

        int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++) {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T found)
                return found;

            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    private void SetupFixedLayout() {
        TopLSKButtons.Margin = new Thickness(57.0, -15.0, 0, 0);

        double sideTop = 60.0;
        LeftLSKButtons.Margin = new Thickness(-18.0, sideTop, 0, 0);
        // Places the right column at 1600 - 47 + 10 = 1563 from the left edge.
        RightLSKButtons.Margin = new Thickness(FixedWidth - RightBorderWidth + BorderOffsetDistance, sideTop, 0, 0);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e) {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e) {
        // Stops a second help view from being opened while the overlay is already showing.
        if (overlayContainer.Visibility == Visibility.Visible)
            return;

        HideResultElements();

        helpView = new RCSResultHelpView();
        helpView.BackRequested += OnHelpBackRequested;

        // The overlay is cleared first so the help view is its only child.
        overlayContainer.Children.Clear();
        overlayContainer.Children.Add(helpView);
        overlayContainer.Visibility = Visibility.Visible;
    }

    private void OnHelpBackRequested(object? sender, EventArgs e) {
        CloseHelpView();
    }

    private void HideResultElements() {
        DoneButton.Visibility = Visibility.Collapsed;
        HelpButton.Visibility = Visibility.Collapsed;
        ResultsContent.Visibility = Visibility.Collapsed;
    }

    private void ShowResultElements() {
        DoneButton.Visibility = Visibility.Visible;
        HelpButton.Visibility = Visibility.Visible;
        ResultsContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unsubscribes before clearing so the removed view no longer calls back. Focus is restored so
    /// the key shortcuts work again. helpView is not reset to null.
    /// </summary>
    private void CloseHelpView() {
        if (helpView != null)
        helpView.BackRequested -= OnHelpBackRequested;

        overlayContainer.Visibility = Visibility.Collapsed;
        overlayContainer.Children.Clear();

        ShowResultElements();

        Focus(FocusState.Programmatic);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e) {
        // All three keys act like the Done button.
        if (e.Key is Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Escape or Windows.System.VirtualKey.Space)
            DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Negative input is clamped to zero, and minutes are not capped: 125 gives "02:05" and 3600
    /// gives "60:00".
    /// </summary>
    private static string FormatTime(int seconds) {
        int safeSeconds = Math.Max(0, seconds);
        return $"{safeSeconds / 60:00}:{safeSeconds % 60:00}";
    }
}
