/*
 * Displays one cockpit simulator test result, supplied through the RCSTestData dependency
 * property, as a WinUI card. Each change of that property runs UpdateDisplay, which copies values
 * from the result into private-set texts, brushes and visibilities and then calls Bindings.Update
 * so compiled bindings read them, because these properties raise no change notifications. Runs
 * that carry full-mode data get three section tiles (HTT, ATT, COMBO) in place of the single score
 * row. Other runs get the single score plus an optional target bias block. In full mode a tile
 * click toggles one detail panel, tracked in _expandedFullSection, and re-runs UpdateDisplay.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSSimulatorCard : UserControl
{
    /// <summary>
    /// Null by default; replacing the value runs OnRCSTestDataChanged, which rebuilds every display
    /// property from the new result.
    /// </summary>
    public static readonly DependencyProperty RCSTestDataProperty = DependencyProperty.Register(
        nameof(RCSTestData),
        typeof(RCSGameData),
        typeof(RCSSimulatorCard),
        new PropertyMetadata(
            null,
            OnRCSTestDataChanged));

    /// <summary>
    /// Which full-mode tile has its detail panel open; null means none. SetFullModeData clears any
    /// value other than HTT, ATT or Combo.
    /// </summary>
    private RCTrainingMode? _expandedFullSection;

    public RCSSimulatorCard()
    {
        InitializeComponent();
        // Replaces placeholder initializer values, such as the empty brushes, with the resource
        // brushes before any data arrives.
        SetDefaults();
    }

    public RCSGameData? RCSTestData
    {
        get => (RCSGameData?)GetValue(RCSTestDataProperty);
        set => SetValue(RCSTestDataProperty, value);
    }

    /// <summary>
    /// Initializer values here are placeholders; SetDefaults and the Set*Data methods overwrite
    /// them.
    /// </summary>
    public string TestTitleText { get; private set; } = "Cockpit Simulator Test";

    public string DateTakenText { get; private set; } = string.Empty;

    public string TrainingModeText { get; private set; } = string.Empty;

    public Visibility TrainingModeVisibility { get; private set; } = Visibility.Visible;

    public string TimeOnTargetText { get; private set; } = string.Empty;

    public string TimeUsedText { get; private set; } = string.Empty;

    public SolidColorBrush LockedOnBrush { get; private set; } = new();

    public SolidColorBrush ElapsedTimeBrush { get; private set; } = new();

    public Visibility MainPerformanceRowVisibility { get; private set; } = Visibility.Visible;

    public Visibility FullModeSectionScoresVisibility { get; private set; } = Visibility.Collapsed;

    /// <summary>
    /// The newline puts the label and the percentage on separate lines of the tile.
    /// </summary>
    public string FullModeHttScoreText { get; private set; } = "HTT\n0%";

    public SolidColorBrush FullModeHttScoreBrush { get; private set; } = new();

    public string FullModeAttScoreText { get; private set; } = "ATT\n0%";

    public SolidColorBrush FullModeAttScoreBrush { get; private set; } = new();

    public string FullModeComboScoreText { get; private set; } = "COMBO\n0%";

    public SolidColorBrush FullModeComboScoreBrush { get; private set; } = new();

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

    /// <summary>
    /// Dependency property callbacks are static, so the instance is recovered from d before
    /// refreshing.
    /// </summary>
    private static void OnRCSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RCSSimulatorCard card) card.UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // No result resets the whole card, including any open detail panel, and still pushes the
        // reset values to the bindings.
        if (RCSTestData == null)
        {
            SetDefaults();
            Bindings.Update();
            return;
        }

        var data = RCSTestData;
        DateTakenText = FormatDateTaken(data.DateTaken);
        TrainingModeText = FormatTrainingMode(data.TrainingMode);
        // Uses the integer percentage, so a value of 87 shows as "87%".
        TimeOnTargetText = $"{data.TimeOnTGTPercentageInteger}%";
        TimeUsedText = data.GetFormattedTimeUsed();

        // Clearing here means an open section does not carry over through a result without
        // full-mode data: ATT open, then such a result, then a full-mode result shows no panel.
        if (data.FullModeData == null) _expandedFullSection = null;

        // Both checks must hold; a full-mode run whose FullModeData is null falls back to the
        // standard layout.
        if (data.IsFullModeRun && data.FullModeData != null)
            SetFullModeData(data);
        else
            SetStandardModeData(data);

        // One refresh after every property is set, so the bindings never see a half-updated card.
        Bindings.Update();
    }

    private void SetStandardModeData(RCSGameData data)
    {
        TestTitleText = "Cockpit Simulator Test";
        TrainingModeVisibility = Visibility.Visible;
        MainPerformanceRowVisibility = Visibility.Visible;
        // Only the locked-on value is colored by IsPassing; elapsed time is always green.
        LockedOnBrush = data.IsPassing() ? GreenBrush() : RedBrush();
        ElapsedTimeBrush = GreenBrush();
        FullModeSectionScoresVisibility = Visibility.Collapsed;
        // Hides any detail rows left from a previous full-mode display without touching
        // _expandedFullSection.
        ResetExpandedFullModeDetailRows();

        // Target bias is shown only for Combo runs that have both the rudder and main values;
        // otherwise its texts are cleared and the block hidden.
        if (data.TrainingMode == RCTrainingMode.Combo && data.TargetBiasRudder != null && data.TargetBiasMain != null)
        {
            TargetBiasSectionVisibility = Visibility.Visible;
            TargetBiasRudderText = $"{data.TargetBiasRudder.Value}%";
            TargetBiasMainText = $"{data.TargetBiasMain.Value}%";
            TargetBiasBrush = data.IsTargetBiasAcceptable() ? GreenBrush() : RedBrush();
            return;
        }

        TargetBiasSectionVisibility = Visibility.Collapsed;
        TargetBiasRudderText = string.Empty;
        TargetBiasMainText = string.Empty;
        TargetBiasBrush = RedBrush();
    }

    private void SetFullModeData(RCSGameData data)
    {
        // The null-forgiving operator relies on UpdateDisplay calling this only when FullModeData
        // is not null.
        var fullModeData = data.FullModeData!;
        var httSection = fullModeData.HttSection;
        var attSection = fullModeData.AttSection;
        var comboSection = fullModeData.ComboSection;

        TestTitleText = "Cockpit Simulator - FULL";
        TrainingModeVisibility = Visibility.Collapsed;
        MainPerformanceRowVisibility = Visibility.Collapsed;

        FullModeHttScoreText = $"HTT\n{httSection.TimeOnTGTPercentageInteger}%";
        FullModeHttScoreBrush = httSection.Passed ? GreenBrush() : RedBrush();
        FullModeAttScoreText = $"ATT\n{attSection.TimeOnTGTPercentageInteger}%";
        FullModeAttScoreBrush = attSection.Passed ? GreenBrush() : RedBrush();
        FullModeComboScoreText = $"COMBO\n{comboSection.TimeOnTGTPercentageInteger}%";
        FullModeComboScoreBrush = comboSection.Passed ? GreenBrush() : RedBrush();
        FullModeSectionScoresVisibility = Visibility.Visible;
        // In full mode target bias appears only inside the expanded Combo panel, so the standard
        // bias block is hidden.
        TargetBiasSectionVisibility = Visibility.Collapsed;
        TargetBiasRudderText = string.Empty;
        TargetBiasMainText = string.Empty;
        TargetBiasBrush = RedBrush();

        // Any other value, such as Full, has no matching tile, so it is cleared to show no panel.
        if (_expandedFullSection != RCTrainingMode.HTT &&
            _expandedFullSection != RCTrainingMode.ATT &&
            _expandedFullSection != RCTrainingMode.Combo)
        {
            _expandedFullSection = null;
        }

        // Runs after the check above so the chevrons and panel follow the checked value.
        UpdateExpandedFullModeDetailRows(httSection, attSection, comboSection);
    }

    private void UpdateExpandedFullModeDetailRows(
        RCSFullModeSectionResult httSection,
        RCSFullModeSectionResult attSection,
        RCSFullModeSectionResult comboSection)
    {
        // The up chevron marks the open tile; the other two show down, so at most one tile points
        // up.
        FullModeHttChevronText = _expandedFullSection == RCTrainingMode.HTT ? "\u2303" : "\u2304";
        FullModeAttChevronText = _expandedFullSection == RCTrainingMode.ATT ? "\u2303" : "\u2304";
        FullModeComboChevronText = _expandedFullSection == RCTrainingMode.Combo ? "\u2303" : "\u2304";

        if (_expandedFullSection == null)
        {
            ResetExpandedFullModeDetailRows();
            return;
        }

        var mode = _expandedFullSection.Value;
        // The default arm sends HTT, and any other value, to the HTT section.
        var section = mode switch
        {
            RCTrainingMode.ATT => attSection,
            RCTrainingMode.Combo => comboSection,
            _ => httSection
        };
        var label = GetModeLabel(mode);
        var brush = section.Passed ? GreenBrush() : RedBrush();

        FullModeExpandedDetailsVisibility = Visibility.Visible;
        FullModeExpandedDetailsTitleText = $"{label} Details";
        // For 72 on ATT this reads "Locked On", "72% of", "(ATT)" on three lines.
        FullModeExpandedLockedOnText = $"Locked On\n{section.TimeOnTGTPercentageInteger}% of\n({label})";
        FullModeExpandedLockedOnBrush = brush;
        // Section time is in seconds; FormatTime turns it into mm:ss.
        FullModeExpandedElapsedTimeText = FormatTime(section.TimeUsed);

        // The bias rows need all three values; the pass decision comes from
        // RCSScoreManager.TargetBiasDidPass rather than from a flag on the section.
        if (mode == RCTrainingMode.Combo &&
            section.TargetBiasRudder != null &&
            section.TargetBiasMain != null &&
            section.TargetBiasDifference != null)
        {
            var didPass = RCSScoreManager.TargetBiasDidPass(section.TargetBiasDifference, section.TargetBiasMain, section.TargetBiasRudder);
            FullModeExpandedTargetBiasVisibility = Visibility.Visible;
            FullModeExpandedTargetBiasBrush = didPass ? GreenBrush() : RedBrush();
            FullModeExpandedRudderPercentageText = $"{section.TargetBiasRudder.Value}%";
            FullModeExpandedMainPercentageText = $"{section.TargetBiasMain.Value}%";
            return;
        }

        FullModeExpandedTargetBiasVisibility = Visibility.Collapsed;
        FullModeExpandedTargetBiasBrush = GreenBrush();
        FullModeExpandedRudderPercentageText = string.Empty;
        FullModeExpandedMainPercentageText = string.Empty;
    }

    /// <summary>
    /// Closes the detail panel and sets all three chevrons to the down state; called when no
    /// section is open and from the standard and default paths.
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
        // Clicks are ignored unless UpdateDisplay would take the full-mode branch, which uses the
        // same two conditions.
        if (RCSTestData == null || !RCSTestData.IsFullModeRun || RCSTestData.FullModeData == null)
            return;

        // Clicking the open tile closes it; clicking another switches to it. With HTT open, ATT
        // opens ATT, and a second ATT click leaves none open.
        _expandedFullSection = _expandedFullSection == mode ? null : mode;
        // RCSTestData itself is unchanged, so its callback will not fire; UpdateDisplay is called
        // directly to rebuild and push the bindings.
        UpdateDisplay();
    }

    private void SetDefaults()
    {
        TestTitleText = "Cockpit Simulator Test";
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
        // Cleared before the reset below so a later result does not reopen an old panel.
        _expandedFullSection = null;
        ResetExpandedFullModeDetailRows();
        TargetBiasSectionVisibility = Visibility.Collapsed;
        TargetBiasRudderText = string.Empty;
        TargetBiasMainText = string.Empty;
        TargetBiasBrush = RedBrush();
    }

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // UTC values are shown in local time; Local and Unspecified values are formatted as
        // stored.
        var localTime = dateTaken.Kind == DateTimeKind.Utc ? dateTaken.ToLocalTime() : dateTaken;
        // A fixed en-US culture keeps month names and the AM/PM marker the same on every system
        // locale.
        return localTime.ToString("MMM d, yyyy 'at' h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    }

    private static string FormatTrainingMode(RCTrainingMode trainingMode)
    {
        // Values without an arm fall back to the enum name after the same prefix.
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
        // Any mode other than ATT or Combo is labeled HTT, matching the section chosen in
        // UpdateExpandedFullModeDetailRows.
        return mode switch
        {
            RCTrainingMode.ATT => "ATT",
            RCTrainingMode.Combo => "COMBO",
            _ => "HTT"
        };
    }

    private static string FormatTime(int seconds)
    {
        // Negative input is clamped to zero. 125 seconds gives "02:05"; minutes past 99 just grow,
        // so 6000 gives "100:00".
        var safeSeconds = Math.Max(0, seconds);
        return $"{safeSeconds / 60:00}:{safeSeconds % 60:00}";
    }

    private static SolidColorBrush GreenBrush()
    {
        // Looked up on every call from application resources, so the key must exist there and hold
        // a SolidColorBrush.
        return (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];
    }

    private static SolidColorBrush RedBrush()
    {
        return (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
    }
}
