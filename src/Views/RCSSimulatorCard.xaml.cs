/*
 * Displays one simulator test result as a card by recomputing a flat set of text, visibility and
 * brush properties whenever RCSTestData or UseWhiteResultSurface changes. UpdateDisplay chooses
 * between a single-mode layout and a three-section full-mode layout. The full-mode layout adds
 * per-section score buttons, and these open one detail panel at a time through the shared
 * _expandedFullSection field. The properties raise no change notifications, so after construction
 * each change path ends with Bindings.Update to push the new values to the view.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UiColors = Microsoft.UI.Colors;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSSimulatorCard : UserControl
{
    /// <summary>
    /// Defaults to null. Each change, including back to null, runs OnRCSTestDataChanged, which
    /// rebuilds the whole card through UpdateDisplay.
    /// </summary>
    public static readonly DependencyProperty RCSTestDataProperty =
        DependencyProperty.Register(
            nameof(RCSTestData),
            typeof(RCSGameData),
            typeof(RCSSimulatorCard),
            new PropertyMetadata(null, OnRCSTestDataChanged));

    /// <summary>
    /// Defaults to false, the gray surface. A change restyles only the card chrome and leaves the
    /// result text untouched.
    /// </summary>
    public static readonly DependencyProperty UseWhiteResultSurfaceProperty =
        DependencyProperty.Register(
            nameof(UseWhiteResultSurface),
            typeof(bool),
            typeof(RCSSimulatorCard),
            new PropertyMetadata(false, OnSurfaceStyleChanged));

    private const string PracticeTitle = "Cockpit Simulator Test";
    /// <summary>
    /// Holds which full-mode section's detail panel is open, or null for none. Only HTT, ATT and
    /// Combo are kept. The value is cleared when the data has no FullModeData and when the card is
    /// reset to defaults.
    /// </summary>
    private RCTrainingMode? _expandedFullSection;

    public RCSSimulatorCard()
    {
        InitializeComponent();
        // At this point the property still holds its default false, so any later value is applied
        // through OnSurfaceStyleChanged.
        ApplyResultSurfaceChrome(UseWhiteResultSurface);
        SetDefaults();
    }

    public RCSGameData? RCSTestData
    {
        get => (RCSGameData?)GetValue(RCSTestDataProperty);
        set => SetValue(RCSTestDataProperty, value);
    }

    public bool UseWhiteResultSurface
    {
        get => (bool)GetValue(UseWhiteResultSurfaceProperty);
        set => SetValue(UseWhiteResultSurfaceProperty, value);
    }

    /// <summary>
    /// These initializers read the application's resource dictionary, so the keys must exist before
    /// the card is constructed; the constructor then overwrites the values.
    /// </summary>
    public Brush CardSurfaceBrush { get; private set; } =
        (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];

    public Visibility CardPracticeDropShadowVisibility { get; private set; }
    public Visibility CardResultShadowVisibility { get; private set; } = Visibility.Collapsed;
    public Thickness CardResultShadowMargin { get; private set; }
    public double CardResultShadowOpacity { get; private set; }
    public Brush CardOutlineBrush { get; private set; } = UserProgressSimulatorCardChrome.OutlineBrush(false);
    public Thickness CardOutlineThickness { get; private set; }

    public string TestTitleText { get; private set; } = PracticeTitle;
    public string DateTakenText { get; private set; } = string.Empty;
    public Visibility TrainingModeVisibility { get; private set; }
    public string TrainingModeText { get; private set; } = string.Empty;
    public string TimeOnTargetText { get; private set; } = string.Empty;
    public string TimeUsedText { get; private set; } = string.Empty;
    public Visibility MainPerformanceRowVisibility { get; private set; }
    /// <summary>
    /// Empty placeholder brushes, which SetDefaults replaces with theme brushes during
    /// construction.
    /// </summary>
    public SolidColorBrush LockedOnBrush { get; private set; } = new();
    public SolidColorBrush ElapsedTimeBrush { get; private set; } = new();

    public Visibility FullModeSectionScoresVisibility { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// The newline stacks the label above the percentage, for example "HTT\n87%".
    /// </summary>
    public string FullModeHttScoreText { get; private set; } = "HTT\n0%";
    public SolidColorBrush FullModeHttScoreBrush { get; private set; } = new();
    public string FullModeAttScoreText { get; private set; } = "ATT\n0%";
    public SolidColorBrush FullModeAttScoreBrush { get; private set; } = new();
    public string FullModeComboScoreText { get; private set; } = "COMBO\n0%";
    public SolidColorBrush FullModeComboScoreBrush { get; private set; } = new();
    /// <summary>
    /// Each chevron points down while its section is collapsed and up while its details are open.
    /// </summary>
    public string FullModeHttChevronText { get; private set; } = "⌄";
    public string FullModeAttChevronText { get; private set; } = "⌄";
    public string FullModeComboChevronText { get; private set; } = "⌄";
    public Visibility FullModeExpandedDetailsVisibility { get; private set; } = Visibility.Collapsed;
    public string FullModeExpandedDetailsTitleText { get; private set; } = string.Empty;
    public string FullModeExpandedLockedOnText { get; private set; } = string.Empty;
    public SolidColorBrush FullModeExpandedLockedOnBrush { get; private set; } = new();
    public string FullModeExpandedElapsedTimeText { get; private set; } = "00:00";
    public Visibility FullModeExpandedTargetBiasVisibility { get; private set; } = Visibility.Collapsed;
    public SolidColorBrush FullModeExpandedTargetBiasBrush { get; private set; } = new();
    public string FullModeExpandedRudderPercentageText { get; private set; } = string.Empty;
    public string FullModeExpandedMainPercentageText { get; private set; } = string.Empty;

    public Visibility TargetBiasSectionVisibility { get; private set; } = Visibility.Collapsed;
    public string TargetBiasRudderText { get; private set; } = string.Empty;
    public string TargetBiasMainText { get; private set; } = string.Empty;
    public SolidColorBrush TargetBiasBrush { get; private set; } = new();

    private static void OnSurfaceStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RCSSimulatorCard card)
        {
            return;
        }

        // The chrome values are plain properties, so the view only re-reads them after this
        // refresh.
        card.ApplyResultSurfaceChrome((bool)e.NewValue);
        card.Bindings.Update();
    }

    private void ApplyResultSurfaceChrome(bool useWhite)
    {
        CardSurfaceBrush = useWhite
            ? new SolidColorBrush(UiColors.White)
            : (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];
        CardPracticeDropShadowVisibility = UserProgressSimulatorCardChrome.PracticeDropShadowVisibility(useWhite);
        CardResultShadowVisibility = UserProgressSimulatorCardChrome.ResultSoftShadowVisibility(useWhite);
        CardResultShadowMargin = UserProgressSimulatorCardChrome.ResultSoftShadowMargin(useWhite);
        CardResultShadowOpacity = UserProgressSimulatorCardChrome.ResultSoftShadowOpacity(useWhite);
        CardOutlineBrush = UserProgressSimulatorCardChrome.OutlineBrush(useWhite);
        CardOutlineThickness = UserProgressSimulatorCardChrome.OutlineThickness(useWhite);
    }

    private static void OnRCSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RCSSimulatorCard card)
        {
            card.UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        // Null data restores the empty-card defaults, which also closes any expanded section.
        if (RCSTestData is not { } data)
        {
            SetDefaults();
            Bindings.Update();
            return;
        }

        // Date, mode and overall time are filled for both layouts, although the full layout hides
        // the training-mode row and the main performance row.
        DateTakenText = FormatDateTaken(data.DateTaken);
        TrainingModeText = FormatTrainingMode(data.TrainingMode);
        TimeOnTargetText = $"{data.TimeOnTGTPercentageInteger}%";
        TimeUsedText = data.GetFormattedTimeUsed();

        // Dropping the expanded choice here stops a stale section from reopening when later data
        // does carry section results.
        if (data.FullModeData is null)
        {
            _expandedFullSection = null;
        }

        // Section scores need FullModeData. For example, IsFullModeRun true with FullModeData null
        // falls to the standard layout, and only the title marks it as a three-section run.
        if (data.IsFullModeRun && data.FullModeData is not null)
        {
            SetFullModeData(data);
        }
        else
        {
            SetStandardModeData(data);
            if (data.IsFullModeRun)
            {
                TestTitleText = "Cockpit Simulator Test - 3 SECTIONS";
            }
        }

        Bindings.Update();
    }

    private void SetStandardModeData(RCSGameData data)
    {
        // The title is reset because an earlier full-mode render may have replaced it.
        TestTitleText = PracticeTitle;
        TrainingModeVisibility = Visibility.Visible;
        MainPerformanceRowVisibility = Visibility.Visible;
        LockedOnBrush = data.IsPassing() ? GreenBrush() : RedBrush();
        ElapsedTimeBrush = GreenBrush();
        FullModeSectionScoresVisibility = Visibility.Collapsed;
        // Hides any full-mode detail rows left over from an earlier render; _expandedFullSection
        // itself is left as it is.
        ResetExpandedFullModeDetailRows();

        // The bias row appears only for Combo runs where both rudder and main values exist. A
        // Combo run missing either value hides the row, the same as every other mode.
        if (data.TrainingMode == RCTrainingMode.Combo &&
            data.TargetBiasRudder is { } rudder &&
            data.TargetBiasMain is { } main)
        {
            TargetBiasSectionVisibility = Visibility.Visible;
            TargetBiasRudderText = $"{rudder}%";
            TargetBiasMainText = $"{main}%";
            TargetBiasBrush = data.IsTargetBiasAcceptable() ? GreenBrush() : RedBrush();
        }
        else
        {
            TargetBiasSectionVisibility = Visibility.Collapsed;
            TargetBiasRudderText = string.Empty;
            TargetBiasMainText = string.Empty;
            TargetBiasBrush = RedBrush();
        }
    }

    private void SetFullModeData(RCSGameData data)
    {
        // The null-forgiving operator relies on UpdateDisplay calling this method only when
        // FullModeData is present.
        var fullMode = data.FullModeData!;
        var htt = fullMode.HttSection;
        var att = fullMode.AttSection;
        var combo = fullMode.ComboSection;

        // The title is derived from the schema version instead of the fixed practice title.
        TestTitleText = RCSFullModeData.ProgressTitleFor(fullMode.SchemaVersion);
        TrainingModeVisibility = Visibility.Collapsed;
        MainPerformanceRowVisibility = Visibility.Collapsed;

        FullModeHttScoreText = $"HTT\n{htt.TimeOnTGTPercentageInteger}%";
        FullModeHttScoreBrush = htt.Passed ? GreenBrush() : RedBrush();
        FullModeAttScoreText = $"ATT\n{att.TimeOnTGTPercentageInteger}%";
        FullModeAttScoreBrush = att.Passed ? GreenBrush() : RedBrush();
        FullModeComboScoreText = $"COMBO\n{combo.TimeOnTGTPercentageInteger}%";
        FullModeComboScoreBrush = combo.Passed ? GreenBrush() : RedBrush();
        FullModeSectionScoresVisibility = Visibility.Visible;

        // The single-mode bias row is cleared, because in this layout bias appears only inside the
        // expanded Combo details.
        TargetBiasSectionVisibility = Visibility.Collapsed;
        TargetBiasRudderText = string.Empty;
        TargetBiasMainText = string.Empty;
        TargetBiasBrush = RedBrush();

        // Any stored value outside the three sections, such as Full, is treated as nothing
        // expanded.
        if (_expandedFullSection is not RCTrainingMode.HTT and not RCTrainingMode.ATT and not RCTrainingMode.Combo)
        {
            _expandedFullSection = null;
        }

        UpdateExpandedFullModeDetailRows(htt, att, combo);
    }

    private void UpdateExpandedFullModeDetailRows(
        RCSFullModeSectionResult httSection,
        RCSFullModeSectionResult attSection,
        RCSFullModeSectionResult comboSection)
    {
        // Only the chevron that matches the expanded section turns up; with nothing expanded, all
        // three stay down.
        FullModeHttChevronText = _expandedFullSection == RCTrainingMode.HTT ? "⌃" : "⌄";
        FullModeAttChevronText = _expandedFullSection == RCTrainingMode.ATT ? "⌃" : "⌄";
        FullModeComboChevronText = _expandedFullSection == RCTrainingMode.Combo ? "⌃" : "⌄";

        if (_expandedFullSection is not { } expandedSection)
        {
            ResetExpandedFullModeDetailRows();
            return;
        }

        // The default arm maps HTT to the HTT result. SetFullModeData has already limited the
        // value to the three sections.
        var sectionResult = expandedSection switch
        {
            RCTrainingMode.ATT => attSection,
            RCTrainingMode.Combo => comboSection,
            _ => httSection
        };
        var modeLabel = GetModeLabel(expandedSection);
        var sectionBrush = sectionResult.Passed ? GreenBrush() : RedBrush();

        FullModeExpandedDetailsVisibility = Visibility.Visible;
        FullModeExpandedDetailsTitleText = $"{modeLabel} Details";
        FullModeExpandedLockedOnText = $"Locked On\n{sectionResult.TimeOnTGTPercentageInteger}% of\n({modeLabel})";
        FullModeExpandedLockedOnBrush = sectionBrush;
        // Section time is in seconds; FormatTime turns 95 into "01:35".
        FullModeExpandedElapsedTimeText = FormatTime(sectionResult.TimeUsed);

        // Bias details need a Combo section with rudder, main and difference all present. Pass or
        // fail is recomputed from these values through RCSScoreManager.TargetBiasDidPass, not read
        // from the section's stored TargetBiasDidPass flag.
        if (expandedSection == RCTrainingMode.Combo &&
            sectionResult.TargetBiasRudder is { } rudder &&
            sectionResult.TargetBiasMain is { } main &&
            sectionResult.TargetBiasDifference is { } targetBiasDifference)
        {
            var passed = RCSScoreManager.TargetBiasDidPass(
                targetBiasDifference,
                mainBias: main,
                rudderBias: rudder);
            FullModeExpandedTargetBiasVisibility = Visibility.Visible;
            FullModeExpandedTargetBiasBrush = passed ? GreenBrush() : RedBrush();
            FullModeExpandedRudderPercentageText = $"{rudder}%";
            FullModeExpandedMainPercentageText = $"{main}%";
        }
        else
        {
            FullModeExpandedTargetBiasVisibility = Visibility.Collapsed;
            FullModeExpandedTargetBiasBrush = GreenBrush();
            FullModeExpandedRudderPercentageText = string.Empty;
            FullModeExpandedMainPercentageText = string.Empty;
        }
    }

    /// <summary>
    /// Baseline for the expanded panel: hidden, all chevrons down and texts zeroed. Both layouts
    /// and SetDefaults use it.
    /// </summary>
    private void ResetExpandedFullModeDetailRows()
    {
        FullModeHttChevronText = "⌄";
        FullModeAttChevronText = "⌄";
        FullModeComboChevronText = "⌄";
        FullModeExpandedDetailsVisibility = Visibility.Collapsed;
        FullModeExpandedDetailsTitleText = string.Empty;
        FullModeExpandedLockedOnText = string.Empty;
        FullModeExpandedLockedOnBrush = RedBrush();
        FullModeExpandedElapsedTimeText = "00:00";
        FullModeExpandedTargetBiasVisibility = Visibility.Collapsed;
        FullModeExpandedTargetBiasBrush = GreenBrush();
        FullModeExpandedRudderPercentageText = string.Empty;
        FullModeExpandedMainPercentageText = string.Empty;
    }

    /// <summary>
    /// Each section button toggles only its own panel through ToggleExpandedFullModeSection.
    /// </summary>
    private void FullModeHttButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleExpandedFullModeSection(RCTrainingMode.HTT);
    }

    private void FullModeAttButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleExpandedFullModeSection(RCTrainingMode.ATT);
    }

    private void FullModeComboButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleExpandedFullModeSection(RCTrainingMode.Combo);
    }

    private void ToggleExpandedFullModeSection(RCTrainingMode mode)
    {
        // Clicks are ignored unless the current data uses the full-mode layout, which is the same
        // condition UpdateDisplay uses to pick that layout.
        if (RCSTestData is not { IsFullModeRun: true, FullModeData: not null })
        {
            return;
        }

        // Clicking the open section closes it, and clicking another section switches to it, so at
        // most one panel is open. For example, with ATT open, a click on Combo opens Combo and
        // closes ATT.
        _expandedFullSection = _expandedFullSection == mode ? null : mode;
        // Rebuilds the entire card rather than only the detail rows, which also refreshes the
        // bindings.
        UpdateDisplay();
    }

    private void SetDefaults()
    {
        TestTitleText = PracticeTitle;
        DateTakenText = string.Empty;
        TrainingModeText = string.Empty;
        TrainingModeVisibility = Visibility.Visible;
        TimeOnTargetText = "0%";
        TimeUsedText = "00:00";
        LockedOnBrush = RedBrush();
        ElapsedTimeBrush = GreenBrush();
        MainPerformanceRowVisibility = Visibility.Visible;
        FullModeSectionScoresVisibility = Visibility.Collapsed;
        FullModeHttScoreText = "HTT\n0%";
        FullModeHttScoreBrush = RedBrush();
        FullModeAttScoreText = "ATT\n0%";
        FullModeAttScoreBrush = RedBrush();
        FullModeComboScoreText = "COMBO\n0%";
        FullModeComboScoreBrush = RedBrush();
        // Because the expanded section is cleared here, construction and null data always start
        // with every panel closed.
        _expandedFullSection = null;
        ResetExpandedFullModeDetailRows();
        TargetBiasSectionVisibility = Visibility.Collapsed;
        TargetBiasRudderText = string.Empty;
        TargetBiasMainText = string.Empty;
        TargetBiasBrush = RedBrush();
    }

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // UTC values are converted to local time; Local and Unspecified values are shown
        // unchanged.
        var local = dateTaken.Kind == DateTimeKind.Utc
            ? dateTaken.ToLocalTime()
            : dateTaken;
        // The fixed en-US culture keeps month abbreviations and the AM/PM marker the same whatever
        // the user's locale.
        return local.ToString("MMM d, yyyy 'at' h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    }

    private static string FormatTrainingMode(RCTrainingMode trainingMode)
    {
        // Values outside the four named modes fall back to their enum name.
        return trainingMode switch
        {
            RCTrainingMode.ATT => "Training Mode: ATT",
            RCTrainingMode.HTT => "Training Mode: HTT",
            RCTrainingMode.Combo => "Training Mode: Combo",
            RCTrainingMode.Full => "Training Mode: Full",
            _ => $"Training Mode: {trainingMode}"
        };
    }

    private static string GetModeLabel(RCTrainingMode mode)
    {
        // Anything other than ATT or Combo, including Full, is labelled HTT.
        return mode switch
        {
            RCTrainingMode.ATT => "ATT",
            RCTrainingMode.Combo => "COMBO",
            _ => "HTT"
        };
    }

    private static string FormatTime(int seconds)
    {
        // Negative input is clamped to zero. Minutes are not capped at 59, so 3725 seconds gives
        // "62:05".
        var safeSeconds = Math.Max(0, seconds);
        return $"{safeSeconds / 60:00}:{safeSeconds % 60:00}";
    }

    /// <summary>
    /// Brushes are looked up on every call, and the cast requires these resource keys to hold
    /// SolidColorBrush values.
    /// </summary>
    private static SolidColorBrush GreenBrush() => (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];
    private static SolidColorBrush RedBrush() => (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
}
