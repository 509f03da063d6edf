/*
 * Shows the results of a full run made of three sections (HTT, ATT and Combo) on a fixed 1600-wide
 * screen with four tabs. When the control loads, it builds the non-clickable border buttons,
 * applies fixed margins, fills the overview cards and selects the Overall tab. The Overall tab
 * shows a card for each section, the total time and the overall pass/fail. Each section tab reuses
 * one shared panel, refilled on every selection; only Combo adds the target-bias panel. Help swaps
 * this content for a help view placed in a caller-owned overlay grid, and Done or
 * Enter/Escape/Space raises DoneRequested for the host to handle.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.System;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSFullResultView : UserControl
{
    /// <summary>
    /// Design-space sizes in pixels; FixedWidth, BaseButtonSize and ButtonSpacing set how many
    /// border buttons fit, and the border and header values place the header row and divider.
    /// </summary>
    private const double FixedWidth = 1600;
    private const double FixedHeight = 1000;
    private const double BaseButtonSize = 55.0;
    private const double BorderOffsetDistance = 10.0;
    private const double ButtonSpacing = 65.0;
    private const double TopBorderHeight = 50.0;
    private const double HeaderDividerTop = 150.0;
    private const double LeftBorderWidth = 47.0;
    private const double RightBorderWidth = 47.0;

    private readonly RCSFullModeData fullModeData;
    /// <summary>
    /// Grid owned by the caller and shared with it; this control clears and refills its children
    /// when help opens or closes.
    /// </summary>
    private readonly Grid overlayContainer;
    /// <summary>
    /// True when SchemaVersion is 2 or higher; a null version counts as 0, so it is false. It
    /// controls the title's visibility and is passed to the help view.
    /// </summary>
    private readonly bool isFixedFull;

    public event EventHandler? DoneRequested;
    private FullResultsTab selectedTab = FullResultsTab.Overall;
    private RCSResultHelpView? helpView;

    private enum FullResultsTab
    {
        Overall,
        HTT,
        ATT,
        Combo
    }

    /// <summary>
    /// Static brushes shared by every instance; the two tab backgrounds use the same green, with
    /// alpha 51 when selected and 0 (fully transparent) when not.
    /// </summary>
    private static readonly SolidColorBrush GreenBrush = new(ColorHelper.FromArgb(255, 75, 241, 0));
    private static readonly SolidColorBrush RedBrush = new(ColorHelper.FromArgb(255, 201, 22, 0));
    private static readonly SolidColorBrush TabSelectedBackgroundBrush = new(ColorHelper.FromArgb(51, 75, 241, 0));
    private static readonly SolidColorBrush TabUnselectedBackgroundBrush = new(ColorHelper.FromArgb(0, 75, 241, 0));

    public RCSFullResultView(RCSFullModeData fullModeData, Grid overlayContainer)
    {
        InitializeComponent();

        this.fullModeData = fullModeData;
        this.overlayContainer = overlayContainer;
        // Example: SchemaVersion null gives 0 and false; 2 or 3 gives true.
        isFixedFull = (fullModeData.SchemaVersion ?? 0) >= 2;

        ApplyFullModeTitle();

        // The steps run on Loaded, and the image load is awaited first, so the layout, results and
        // focus are applied only after the buttons exist. If Loaded fires again, the button lists
        // are cleared and rebuilt rather than duplicated.
        Loaded += async (_, _) =>
        {
            await SetupBorderButtonsAsync();
            SetupFixedLayout();
            PopulateOverviewResults();
            SelectTab(FullResultsTab.Overall);
            // Focus is taken so that keyboard input reaches OnKeyDown without the user clicking
            // first.
            Focus(FocusState.Programmatic);
        };
    }

    private void ApplyFullModeTitle()
    {
        FullModeTitle.Visibility = isFixedFull
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void PopulateOverviewResults()
    {
        PopulateOverviewSectionCard(
            fullModeData.HttSection,
            RCTrainingMode.HTT,
            HttCardBorder,
            HttScoreText,
            HttTimeText,
            HttBadgeText);

        PopulateOverviewSectionCard(
            fullModeData.AttSection,
            RCTrainingMode.ATT,
            AttCardBorder,
            AttScoreText,
            AttTimeText,
            AttBadgeText);

        PopulateOverviewSectionCard(
            fullModeData.ComboSection,
            RCTrainingMode.Combo,
            ComboCardBorder,
            ComboScoreText,
            ComboTimeText,
            ComboBadgeText);

        TotalTimeText.Text = $"Total Time: {FormatTime(fullModeData.TotalTimeUsed)}";
        OverviewOverallResultText.Text = fullModeData.OverallPassed ? "Overall: PASSED" : "Overall: FAILED";
        OverviewOverallResultText.Foreground = fullModeData.OverallPassed ? GreenBrush : RedBrush;
    }

    /// <summary>
    /// The score colour and the badge are decided separately: the score turns green when the
    /// percentage reaches the mode's threshold, while the badge follows sectionResult.Passed. For
    /// example, with a threshold of 70, a score of 68% shows red even if Passed is true.
    /// </summary>
    private static void PopulateOverviewSectionCard(
        RCSFullModeSectionResult sectionResult,
        RCTrainingMode expectedMode,
        Border sectionCardBorder,
        TextBlock scoreText,
        TextBlock timeText,
        TextBlock badgeText)
    {
        int percentage = sectionResult.TimeOnTGTPercentageInteger;
        int timeUsed = sectionResult.TimeUsed;
        bool passed = sectionResult.Passed;
        int threshold = RCSScoreManager.GetPassingThreshold(expectedMode);
        SolidColorBrush scoreColor = percentage >= threshold ? GreenBrush : RedBrush;
        SolidColorBrush badgeColor = passed ? GreenBrush : RedBrush;

        scoreText.Text = $"{percentage}%";
        scoreText.Foreground = scoreColor;
        timeText.Text = FormatTime(timeUsed);
        timeText.Foreground = GreenBrush;
        badgeText.Text = passed ? "PASSED" : "FAILED";
        badgeText.Foreground = badgeColor;

        // The card outline is green whether the section passed or failed.
        sectionCardBorder.BorderBrush = GreenBrush;
    }

    /// <summary>
    /// Overall shows only the overview. The other tabs repopulate the one shared SectionPanel, so
    /// every value it shows is rewritten on each switch.
    /// </summary>
    private void SelectTab(FullResultsTab tab)
    {
        selectedTab = tab;
        UpdateTabVisuals();

        if (tab == FullResultsTab.Overall)
        {
            OverviewPanel.Visibility = Visibility.Visible;
            SectionPanel.Visibility = Visibility.Collapsed;
            return;
        }

        OverviewPanel.Visibility = Visibility.Collapsed;
        SectionPanel.Visibility = Visibility.Visible;
        PopulateSectionTab(tab);
    }

    private void UpdateTabVisuals()
    {
        ApplyTabVisual(OverallTabBorder, selectedTab == FullResultsTab.Overall);
        ApplyTabVisual(HttTabBorder, selectedTab == FullResultsTab.HTT);
        ApplyTabVisual(AttTabBorder, selectedTab == FullResultsTab.ATT);
        ApplyTabVisual(ComboTabBorder, selectedTab == FullResultsTab.Combo);
    }

    private static void ApplyTabVisual(Border border, bool selected)
    {
        border.BorderThickness = new Thickness(selected ? 3 : 1.5);
        border.Background = selected ? TabSelectedBackgroundBrush : TabUnselectedBackgroundBrush;
    }

    private void PopulateSectionTab(FullResultsTab tab)
    {
        // Anything other than HTT or ATT maps to Combo; SelectTab never passes Overall here
        // because it returns before reaching this call.
        var (trainingMode, section) = tab switch
        {
            FullResultsTab.HTT => (RCTrainingMode.HTT, fullModeData.HttSection),
            FullResultsTab.ATT => (RCTrainingMode.ATT, fullModeData.AttSection),
            _ => (RCTrainingMode.Combo, fullModeData.ComboSection)
        };

        int percentage = section.TimeOnTGTPercentageInteger;
        int timeUsed = section.TimeUsed;
        int threshold = RCSScoreManager.GetPassingThreshold(trainingMode);
        SolidColorBrush scoreColor = percentage >= threshold ? GreenBrush : RedBrush;
        string labelPrefix = GetModeLabel(trainingMode);

        // Example: 85% in Combo gives "Locked On", "85% of" and "(COMBO)" on three lines, coloured
        // by the threshold check.
        SectionLockedOnText.Text = $"Locked On\n{percentage}% of\n({labelPrefix})";
        SectionLockedOnText.Foreground = scoreColor;
        SectionLockedOnBorder.BorderBrush = scoreColor;

        SectionElapsedTimeText.Text = $"ELAPSED\nTIME\n{FormatTime(timeUsed)}";
        SectionElapsedTimeText.Foreground = GreenBrush;
        SectionElapsedTimeBorder.BorderBrush = GreenBrush;

        PopulateSectionTargetBias(section, trainingMode);

        AdjustSectionLayout(trainingMode);
    }

    private void PopulateSectionTargetBias(RCSFullModeSectionResult section, RCTrainingMode mode)
    {
        // The panel is hidden unless the mode is Combo and all three bias values are present, so
        // values from the Combo tab never linger on the HTT or ATT tab.
        if (mode != RCTrainingMode.Combo
            || !section.TargetBiasRudder.HasValue
            || !section.TargetBiasMain.HasValue
            || !section.TargetBiasDifference.HasValue)
        {
            SectionBiasPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // RCSScoreManager decides pass or fail from the three values, and one colour is then
        // applied to every label, line and border of the panel.
        bool passed = RCSScoreManager.TargetBiasDidPass(
            section.TargetBiasDifference,
            section.TargetBiasMain,
            section.TargetBiasRudder);
        SolidColorBrush color = passed ? GreenBrush : RedBrush;

        SectionBiasTitle.Foreground = color;
        SectionRudderTitleLabel.Foreground = color;
        SectionMainTitleLabel.Foreground = color;
        SectionRudderLabel.Text = $"{section.TargetBiasRudder.Value}%";
        SectionRudderLabel.Foreground = color;
        SectionMainLabel.Text = $"{section.TargetBiasMain.Value}%";
        SectionMainLabel.Foreground = color;

        SectionBiasHorizontalLine.Stroke = color;
        SectionBiasVerticalLine.Stroke = color;
        SectionBiasPanel.BorderBrush = color;
        SectionBiasPanel.Visibility = Visibility.Visible;
    }

    private void AdjustSectionLayout(RCTrainingMode trainingMode)
    {
        // Combo uses 80 column spacing and a 24 bottom margin; HTT and ATT use 120 spacing and no
        // margin. Every call sets both values, so nothing carries over between tabs.
        if (trainingMode == RCTrainingMode.Combo)
        {
            SectionTopRow.ColumnSpacing = 80;
            SectionTopRow.Margin = new Thickness(0, 0, 0, 24);
        }
        else
        {
            SectionTopRow.ColumnSpacing = 120;
            SectionTopRow.Margin = new Thickness(0);
        }
    }

    private async Task SetupBorderButtonsAsync()
    {
        // Clearing first keeps a repeated Loaded from stacking extra buttons.
        TopLSKButtons.Items.Clear();
        LeftLSKButtons.Items.Clear();
        RightLSKButtons.Items.Clear();

        var lskButtonImageSource = await SpecialAssetLoader.LoadPackagedImageAsync(
            "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

        const double horizontalEdge = FixedWidth - 114.0;
        // n buttons and n-1 gaps must fit: n*55 + (n-1)*65 <= edge, so n <= (edge+65)/120. Here
        // (1486+65)/120 = 12.9, which truncates to 12. Math.Max guarantees at least one button.
        int topButtonCount = Math.Max(1, (int)((horizontalEdge + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
        for (int i = 0; i < topButtonCount; i++)
        {
            // The last button gets no trailing gap, so the row ends flush with its final button.
            double marginRight = i < topButtonCount - 1 ? ButtonSpacing : 0;
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, marginRight, 0),
                IsHitTestVisible = false
            };

            // 27.5 is half the 55-pixel button, so the image turns about its own centre; top
            // buttons are turned -90 degrees.
            const double rotateValue = 27.5;
            button.RenderTransform = new RotateTransform
            {
                Angle = -90,
                CenterX = rotateValue,
                CenterY = rotateValue
            };

            SetButtonImageSource(button, lskButtonImageSource);
            TopLSKButtons.Items.Add(button);
        }

        const double verticalEdge = 990.0 - 60.0;
        // The same fit formula with a 930 edge: (930+65)/120 = 8.29, so 8 buttons on each side.
        int sideButtonCount = Math.Max(1, (int)((verticalEdge + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));

        for (int i = 0; i < sideButtonCount; i++)
        {
            double marginBottom = i < sideButtonCount - 1 ? ButtonSpacing : 0;
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, 0, marginBottom),
                IsHitTestVisible = false
            };

            const double rotateValue = 27.5;
            // Left buttons are turned 180 degrees about their centre; the right-side loop below
            // leaves its buttons unrotated.
            button.RenderTransform = new RotateTransform
            {
                Angle = 180,
                CenterX = rotateValue,
                CenterY = rotateValue
            };

            SetButtonImageSource(button, lskButtonImageSource);
            LeftLSKButtons.Items.Add(button);
        }

        for (int i = 0; i < sideButtonCount; i++)
        {
            double marginBottom = i < sideButtonCount - 1 ? ButtonSpacing : 0;
            var button = new Button
            {
                Style = (Style)Resources["MFDLSKButtonStyle"],
                Margin = new Thickness(0, 0, 0, marginBottom),
                IsHitTestVisible = false
            };

            SetButtonImageSource(button, lskButtonImageSource);
            RightLSKButtons.Items.Add(button);
        }
    }

    /// <summary>
    /// ApplyTemplate creates the template's visual tree before the button is displayed, so the
    /// Image inside can be found and given its source. If the image or button is null, or the
    /// template holds no Image, the button is left without an image.
    /// </summary>
    private static void SetButtonImageSource(Button? button, Microsoft.UI.Xaml.Media.ImageSource? imageSource)
    {
        if (button == null || imageSource == null)
            return;

        button.ApplyTemplate();
        var image = FindVisualChild<Microsoft.UI.Xaml.Controls.Image>(button);
        if (image != null)
        {
            image.Source = imageSource;
        }
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, checking each child before
    /// its descendants, or null if none is found.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is T typedChild)
                return typedChild;

            var result = FindVisualChild<T>(child);
            if (result != null)
                return result;
        }

        return null;
    }

    private void SetupFixedLayout()
    {
        // Fixed offsets for the 1600x1000 layout; the right column's left margin of 1563 places it
        // near the right edge.
        TopLSKButtons.Margin = new Thickness(57, -15, 0, 0);

        const double sideButtonShift = -18;
        const double sideButtonTopOffset = 60;

        LeftLSKButtons.Margin = new Thickness(sideButtonShift, sideButtonTopOffset, 0, 0);
        RightLSKButtons.Margin = new Thickness(1563, sideButtonTopOffset, 0, 0);

        const double headerRowHeight = 100;

        // The header row starts below the 50-pixel top border and is 100 tall, ending at 150,
        // which is HeaderDividerTop, so the divider sits directly under it, inset by the
        // side-border widths.
        HeaderActionRow.Margin = new Thickness(0, TopBorderHeight, 0, 0);
        HeaderActionRow.Height = headerRowHeight;
        HeaderDivider.Margin = new Thickness(LeftBorderWidth, HeaderDividerTop, RightBorderWidth, 0);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Returns when the overlay is already showing, so repeated clicks can't stack help views.
        if (overlayContainer.Visibility == Visibility.Visible)
        {
            return;
        }

        DoneButton.Visibility = Visibility.Collapsed;
        HelpButton.Visibility = Visibility.Collapsed;
        ContentGrid.Visibility = Visibility.Collapsed;

        helpView = new RCSResultHelpView(isFixedFull);
        helpView.BackRequested += OnHelpBackRequested;

        // Any existing children of the shared overlay are removed so only this help view is shown.
        overlayContainer.Children.Clear();
        overlayContainer.Children.Add(helpView);
        overlayContainer.Visibility = Visibility.Visible;
    }

    private void OnHelpBackRequested(object? sender, EventArgs e)
    {
        // Unsubscribing detaches this control's handler from the closed help view.
        if (helpView != null)
        {
            helpView.BackRequested -= OnHelpBackRequested;
        }

        overlayContainer.Visibility = Visibility.Collapsed;
        overlayContainer.Children.Clear();
        DoneButton.Visibility = Visibility.Visible;
        HelpButton.Visibility = Visibility.Visible;
        ContentGrid.Visibility = Visibility.Visible;
        // Focus is taken back because the hidden content lost it, so the Enter, Escape and Space
        // keys work again.
        Focus(FocusState.Programmatic);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var key = e.Key;
        bool handled = false;
        // Enter, Escape and Space all act like the Done button; other keys do nothing here.
        if (key == VirtualKey.Enter || key == VirtualKey.Escape || key == VirtualKey.Space)
        {
            handled = true;
        }

        if (handled)
        {
            DoneRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each tab button maps to one enum value; SelectTab handles both the visuals and which panel
    /// is shown.
    /// </summary>
    private void OnOverallTabClick(object sender, RoutedEventArgs e) => SelectTab(FullResultsTab.Overall);
    private void OnHttTabClick(object sender, RoutedEventArgs e) => SelectTab(FullResultsTab.HTT);
    private void OnAttTabClick(object sender, RoutedEventArgs e) => SelectTab(FullResultsTab.ATT);
    private void OnComboTabClick(object sender, RoutedEventArgs e) => SelectTab(FullResultsTab.Combo);

    /// <summary>
    /// Any mode other than ATT or HTT is labelled COMBO.
    /// </summary>
    private static string GetModeLabel(RCTrainingMode mode) => mode switch
    {
        RCTrainingMode.ATT => "ATT",
        RCTrainingMode.HTT => "HTT",
        _ => "COMBO"
    };

    private static string FormatTime(int seconds)
    {
        // Negative input is shown as 00:00. Minutes are not folded into hours: 125 gives 02:05 and
        // 3600 gives 60:00.
        int safe = Math.Max(0, seconds);
        int mins = safe / 60;
        int secs = safe % 60;
        return $"{mins:00}:{secs:00}";
    }
}
