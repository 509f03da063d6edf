/*
 * Shows a fixed-size results screen for a three-section run: an overview with one card per section
 * (score, time, pass/fail badge), the total time and an overall verdict, plus a single detail
 * panel that is refilled for whichever section tab is picked. When the control loads, it first
 * waits for one button image to load and builds decorative, non-clickable button rows along the
 * top, left and right edges. It then sets fixed margins, fills the overview, selects the Overall
 * tab and takes keyboard focus. Help is shown inside a grid handed in by the caller, and this
 * control's own content stays hidden until the help view asks to go back. The Done button and the
 * Enter, Space and Escape keys only raise DoneRequested; the subscriber decides what happens next.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Full RCS result view displayed as overlay scene.
    /// Shows summary of all 3 modes (HTT, ATT, Combo) and allows switching between them.
    /// Optimized for 1600x1000 fixed resolution.
    /// </summary>
    public sealed partial class RCSFullResultView : UserControl
    {
        /// <summary>
        /// Event raised when user clicks Done or control is closed
        /// </summary>
        public event EventHandler? DoneRequested;

        // Colors for visual feedback
        private static readonly SolidColorBrush GreenBrush = new(Windows.UI.Color.FromArgb(255, 75, 241, 0));  // #4BF100
        private static readonly SolidColorBrush RedBrush = new(Windows.UI.Color.FromArgb(255, 201, 22, 0));     // #C91600
        /// <summary>
        /// Both tab brushes use the same green and differ only in alpha: 51/255 is about 20%
        /// opacity, and 0 gives a fully transparent but still assigned background.
        /// </summary>
        private static readonly SolidColorBrush TabSelectedBackgroundBrush = new(Windows.UI.Color.FromArgb(51, 75, 241, 0)); // Green at 20% opacity
        private static readonly SolidColorBrush TabUnselectedBackgroundBrush = new(Windows.UI.Color.FromArgb(0, 75, 241, 0)); // Transparent

        // Fixed resolution: 1600x1000
        private const double FixedWidth = 1600.0;
        private const double FixedHeight = 1000.0;

        // Button size constants
        private const double BaseButtonSize = 55.0;

        // Line offset distances for button positioning

        private const double BorderOffsetDistance = 10.0;

        // Button spacing constant
        private const double ButtonSpacing = 65.0;
        /// <summary>
        /// SetupFixedLayout uses these sizes: the header row starts below the 50-unit top border
        /// and is 100 high, so the divider sits at 50 + 100 = 150 and is inset 47 from each side.
        /// </summary>
        private const double TopBorderHeight = 50.0;
        private const double HeaderDividerTop = 150.0;
        private const double LeftBorderWidth = 47.0;
        private const double RightBorderWidth = 47.0;

        // Data
        private readonly RCSFullModeData fullModeData;
        /// <summary>
        /// Grid owned by the caller and shared with it; help clears its children and toggles its
        /// visibility, and a visible overlay is read as "help already open".
        /// </summary>
        private readonly Grid overlayContainer;

        // Selected tab
        private FullResultsTab selectedTab = FullResultsTab.Overall;
        /// <summary>
        /// Kept so the BackRequested subscription can be removed when help closes.
        /// </summary>
        private RCSResultHelpView? helpView;

        /// <summary>
        /// Constructor with test results
        /// </summary>
        public RCSFullResultView(RCSFullModeData fullModeData, Grid overlayContainer)
        {
            // Must run before any named element from the markup is used.
            InitializeComponent();

            this.fullModeData = fullModeData;
            this.overlayContainer = overlayContainer;

            // Event handlers
            Loaded += async (_, _) =>
            {
                // Everything after this waits for the image load, so the layout, results and focus
                // are applied only once the button image is ready.
                await SetupBorderButtonsAsync();
                SetupFixedLayout();
                PopulateOverviewResults();
                // Applies the tab border styles and shows the overview panel with the section
                // panel collapsed.
                SelectTab(FullResultsTab.Overall);
                // Focus lets this control receive the Enter, Space and Escape keys handled in
                // OnKeyDown.
                Focus(FocusState.Programmatic);
            };
        }

        /// <summary>
        /// The three cards share one helper; the overall verdict comes straight from OverallPassed
        /// and is not derived from the three section badges.
        /// </summary>
        private void PopulateOverviewResults()
        {
            // HTT card - simple targeted score/time with pass/fail
            PopulateOverviewSectionCard(
                fullModeData.HttSection,
                RCTrainingMode.HTT,
                HttCardBorder,
                HttScoreText,
                HttTimeText,
                HttBadgeText);

            // ATT card - simple targeted score/time with pass/fail
            PopulateOverviewSectionCard(
                fullModeData.AttSection,
                RCTrainingMode.ATT,
                AttCardBorder,
                AttScoreText,
                AttTimeText,
                AttBadgeText);

            // COMBO card - simple targeted score/time with pass/fail
            PopulateOverviewSectionCard(
                fullModeData.ComboSection,
                RCTrainingMode.Combo,
                ComboCardBorder,
                ComboScoreText,
                ComboTimeText,
                ComboBadgeText);

            // Total time
            TotalTimeText.Text = $"Total Time: {FormatTime(fullModeData.TotalTimeUsed)}";

            // Overall result
            OverviewOverallResultText.Text = fullModeData.OverallPassed ? "Overall: PASSED" : "Overall: FAILED";
            OverviewOverallResultText.Foreground = fullModeData.OverallPassed ? GreenBrush : RedBrush;
        }

        private static void PopulateOverviewSectionCard(
            RCSFullModeSectionResult sectionResult,
            RCTrainingMode expectedMode,
            Border sectionCardBorder,
            TextBlock scoreText,
            TextBlock timeText,
            TextBlock badgeText)
        {
            // The score colour and the badge are worked out separately: the score compares the
            // integer percentage with the mode's threshold, while the badge uses the section's
            // Passed flag. With a threshold of 70 and a score of 65, the score shows red even if
            // Passed is true.
            int scorePercentage = sectionResult.TimeOnTGTPercentageInteger;
            int timeUsed = sectionResult.TimeUsed;
            bool sectionPassed = sectionResult.Passed;

            int threshold = RCSScoreManager.GetPassingThreshold(expectedMode);
            
            // Individual score can be red
            SolidColorBrush scoreFb = scorePercentage >= threshold ? GreenBrush : RedBrush;
            // Badge reflects overall section pass/fail
            SolidColorBrush badgeFb = sectionPassed ? GreenBrush : RedBrush;

            scoreText.Text = $"{scorePercentage}%";
            scoreText.Foreground = scoreFb;

            timeText.Text = $"{FormatTime(timeUsed)}";
            // Time text and card border are green whatever the result.
            timeText.Foreground = GreenBrush;

            badgeText.Text = sectionPassed ? "PASSED" : "FAILED";
            badgeText.Foreground = badgeFb;

            sectionCardBorder.BorderBrush = GreenBrush;
        }

        /// <summary>
        /// Every tab other than Overall reuses the single SectionPanel, so it is filled again on
        /// each switch and no state from the previous section remains.
        /// </summary>
        private void SelectTab(FullResultsTab tab)
        {
            selectedTab = tab;
            UpdateTabVisuals();

            switch (tab)
            {
                case FullResultsTab.Overall:
                    OverviewPanel.Visibility = Visibility.Visible;
                    SectionPanel.Visibility = Visibility.Collapsed;
                    break;

                default:
                    OverviewPanel.Visibility = Visibility.Collapsed;
                    SectionPanel.Visibility = Visibility.Visible;
                    PopulateSectionTab(tab);
                    break;
            }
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
            // A selected tab gets a 3-unit border and the 20% green fill; an unselected one gets
            // 1.5 and the transparent fill.
            border.BorderThickness = new Thickness(selected ? 3 : 1.5);
            border.Background = selected ? TabSelectedBackgroundBrush : TabUnselectedBackgroundBrush;
        }

        private void PopulateSectionTab(FullResultsTab tab)
        {
            // Overall never reaches here because SelectTab handles it separately; the default arm
            // maps Combo and any other value to the Combo section.
            var (trainingMode, sectionResult) = tab switch
            {
                FullResultsTab.HTT => (RCTrainingMode.HTT, fullModeData.HttSection),
                FullResultsTab.ATT => (RCTrainingMode.ATT, fullModeData.AttSection),
                _ => (RCTrainingMode.Combo, fullModeData.ComboSection),
            };

            int scorePercentage = sectionResult.TimeOnTGTPercentageInteger;
            int timeUsed = sectionResult.TimeUsed;
            int threshold = RCSScoreManager.GetPassingThreshold(trainingMode);
            SolidColorBrush scoreFb = scorePercentage >= threshold ? GreenBrush : RedBrush;
            string modeLabel = GetModeLabel(trainingMode);

            // For example, a score of 82 on HTT shows three lines: "Locked On", "82% of", "(HTT)".
            SectionLockedOnText.Text = $"Locked On\n{scorePercentage}% of\n({modeLabel})";
            SectionLockedOnText.Foreground = scoreFb;
            SectionLockedOnBorder.BorderBrush = scoreFb;

            // FormatTime turns 125 seconds into "02:05".
            SectionElapsedTimeText.Text = $"ELAPSED\nTIME\n{FormatTime(timeUsed)}";
            SectionElapsedTimeText.Foreground = GreenBrush;
            SectionElapsedTimeBorder.BorderBrush = GreenBrush;

            // Both calls reset panel-wide state that would otherwise carry over from the tab shown
            // before.
            PopulateSectionTargetBias(sectionResult, trainingMode);
            AdjustSectionLayout(trainingMode);
        }

        private void PopulateSectionTargetBias(RCSFullModeSectionResult section, RCTrainingMode mode)
        {
            // The bias block is shown only for Combo with all three values present; otherwise it
            // is collapsed, so moving from Combo to another tab hides the old values.
            if (mode != RCTrainingMode.Combo ||
                !section.TargetBiasRudder.HasValue ||
                !section.TargetBiasMain.HasValue ||
                !section.TargetBiasDifference.HasValue)
            {
                SectionBiasPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Determine pass/fail for coloring
            bool passed = RCSScoreManager.TargetBiasDidPass(
                section.TargetBiasDifference,
                section.TargetBiasMain,
                section.TargetBiasRudder);

            // TargetBiasDidPass gets the difference, main and rudder values. The difference is
            // used only for that decision and is not displayed, and the single resulting colour is
            // applied to the titles, values, lines and panel border.
            SolidColorBrush accentBrush = passed ? GreenBrush : RedBrush;

            // Update colors for all visual elements
            SectionBiasTitle.Foreground = accentBrush;
            SectionRudderTitleLabel.Foreground = accentBrush;
            SectionMainTitleLabel.Foreground = accentBrush;

            // Display values
            SectionRudderLabel.Text = $"{section.TargetBiasRudder.Value}%";
            SectionRudderLabel.Foreground = accentBrush;

            SectionMainLabel.Text = $"{section.TargetBiasMain.Value}%";
            SectionMainLabel.Foreground = accentBrush;

            // Update border colors
            SectionBiasHorizontalLine.Stroke = accentBrush;
            SectionBiasVerticalLine.Stroke = accentBrush;
            SectionBiasPanel.BorderBrush = accentBrush;

            SectionBiasPanel.Visibility = Visibility.Visible;
        }

        private void AdjustSectionLayout(RCTrainingMode trainingMode)
        {
            // Both branches set spacing and margin, so switching tabs always restores the values
            // for the mode now shown: 80 with a 24-unit bottom margin for Combo, 120 with no
            // margin otherwise.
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

        /// <summary>
        /// The count is the number of 55-unit buttons with 65-unit gaps that fit in the length: n =
        /// floor((L + 65) / 120). The top is (1486 + 65) / 120 = 12.9, which gives 12, and each
        /// side is (930 + 65) / 120 = 8.3, which gives 8. Math.Max keeps at least one button.
        /// </summary>
        private async System.Threading.Tasks.Task SetupBorderButtonsAsync()
        {
            // Loaded can fire again when the control is put back into the visual tree, so the rows
            // are emptied first to avoid duplicate buttons.
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();

            // One image instance is loaded once and assigned to every button.
            var buttonClick = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

            // Top Edge - rotated -90 degrees
            double topLength = 1486.0;
            var topCount = Math.Max(1, (int)((topLength + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
            for (int i = 0; i < topCount; i++)
            {
                // Only the gaps between buttons get spacing; the last button has no trailing
                // margin.
                double margin = i < topCount - 1 ? ButtonSpacing : 0;
                // Buttons ignore pointer input. Rotation is about (27.5, 27.5), the centre of a
                // 55-unit button.
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Margin = new Thickness(0, 0, margin, 0),
                    IsHitTestVisible = false,
                    RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                    {
                        Angle = -90,
                        CenterX = BaseButtonSize / 2,
                        CenterY = BaseButtonSize / 2
                    }
                };
                SetButtonImageSource(button, buttonClick);
                TopLSKButtons.Items.Add(button);
            }

            // Left Edge - 180 degrees
            double sideLength = 930.0;
            var sideCount = Math.Max(1, (int)((sideLength + ButtonSpacing) / (BaseButtonSize + ButtonSpacing)));
            for (int i = 0; i < sideCount; i++)
            {
                // Side rows stack vertically, so spacing goes in the bottom margin instead of the
                // right.
                double margin = i < sideCount - 1 ? ButtonSpacing : 0;
                {
                    var button = new Button
                    {
                        Style = (Style)Resources["MFDLSKButtonStyle"],
                        Margin = new Thickness(0, 0, 0, margin),
                        IsHitTestVisible = false,
                        RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform
                        {
                            Angle = 180,
                            CenterX = BaseButtonSize / 2,
                            CenterY = BaseButtonSize / 2
                        }
                    };
                    SetButtonImageSource(button, buttonClick);
                    LeftLSKButtons.Items.Add(button);
                }
            }

            // Right Edge - not rotated
            for (int i = 0; i < sideCount; i++)
            {
                // The right row reuses the left count, so both sides hold the same number of
                // buttons.
                double margin = i < sideCount - 1 ? ButtonSpacing : 0;

                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Margin = new Thickness(0, 0, 0, margin),
                    IsHitTestVisible = false
                };
                SetButtonImageSource(button, buttonClick);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Returns quietly on a null button or image. ApplyTemplate builds the template's children
        /// before the button is in the tree; without it the search would find no Image and the
        /// source would stay unset.
        /// </summary>
        private static void SetButtonImageSource(Button button, Microsoft.UI.Xaml.Media.ImageSource imageSource)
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
        /// Depth-first search in child order that returns the first element of type T, or null if
        /// there is none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is T t)
                    return t;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void SetupFixedLayout()
        {
            // Fixed offsets: the negative values move the top row up and the left row left beyond
            // the control's edge.
            TopLSKButtons.Margin = new Thickness(57, -15, 0, 0);

            // Left hand buttons: X=-18, Y=60
            double leftX = -18;
            double leftY = 60;
            LeftLSKButtons.Margin = new Thickness(leftX, leftY, 0, 0);

            // Right hand buttons: X=1563, Y=60
            double rightX = 1563;
            double rightY = 60;
            RightLSKButtons.Margin = new Thickness(rightX, rightY, 0, 0);

            var headerHeight = 100;

            HeaderActionRow.Margin = new Thickness(0, TopBorderHeight, 0, 0);
            HeaderActionRow.Height = headerHeight;

            HeaderDivider.Margin = new Thickness(LeftBorderWidth, HeaderDividerTop, RightBorderWidth, 0);
        }

        #region Event Handlers

        /// <summary>
        /// Only signals; removing or hiding this view is up to the subscriber.
        /// </summary>
        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            DoneRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // A visible overlay means help is already open, so a second click does nothing.
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            DoneButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            ContentGrid.Visibility = Visibility.Collapsed;

            helpView = new RCSResultHelpView();
            helpView.BackRequested += OnHelpBackRequested;
            // Clearing first removes anything else the shared overlay held before the help view is
            // added.
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(helpView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Undoes OnHelpClick step for step: unsubscribes, empties and hides the overlay, shows
        /// this control's content again and refocuses it so the keys work again.
        /// </summary>
        private void OnHelpBackRequested(object? sender, EventArgs e)
        {
            if (helpView != null)
            {
                helpView.BackRequested -= OnHelpBackRequested;
            }

            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            DoneButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            ContentGrid.Visibility = Visibility.Visible;
            Focus(FocusState.Programmatic);
        }
        private void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // These three keys act like Done; the event is not marked handled.
            if (e.Key == Windows.System.VirtualKey.Enter ||
                e.Key == Windows.System.VirtualKey.Space ||
                e.Key == Windows.System.VirtualKey.Escape)
            {
                DoneRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each tab handler just forwards its tab to SelectTab.
        /// </summary>
        private void OnOverallTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Overall);
        }

        private void OnHttTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.HTT);
        }

        private void OnAttTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.ATT);
        }

        private void OnComboTabClick(object sender, RoutedEventArgs e)
        {
            SelectTab(FullResultsTab.Combo);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Anything other than ATT or HTT is labelled COMBO.
        /// </summary>
        private static string GetModeLabel(RCTrainingMode mode)
        {
            return mode switch
            {
                RCTrainingMode.ATT => "ATT",
                RCTrainingMode.HTT => "HTT",
                _ => "COMBO"
            };
        }

        private static string FormatTime(int seconds)
        {
            // Negative input shows as "00:00"; minutes are not capped, so 3725 seconds gives
            // "62:05".
            int clampedSeconds = Math.Max(0, seconds);
            int minutes = clampedSeconds / 60;
            int secs = clampedSeconds % 60;
            return $"{minutes:00}:{secs:00}";
        }

        #endregion

        #region Tab Enum

        private enum FullResultsTab
        {
            /// <summary>
            /// First value, and also the field's initial selection.
            /// </summary>
            Overall,
            HTT,
            ATT,
            Combo
        }

        #endregion
    }
}
