/*
 * Shows one simulator test result as a card. Assigning MTSTestData triggers UpdateDisplay, which
 * formats the date, time limit and passing score. It then computes text, brush and visibility for
 * four subtest boxes into private fields, copies them to the bound public properties, and calls
 * Bindings.Update. Box placement is deferred: a dirty flag set by UpdateDisplay and SetDefaults
 * makes the next MeasureOverride rearrange each grid row so that a lone visible box spans the row
 * and centers. Red and green brushes are read from application resources, starting in the
 * constructor through SetDefaults.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSSimulatorCard : UserControl
{
    public MTSSimulatorCard()
    {
        InitializeComponent();
        // Runs after InitializeComponent so every bound property already holds an empty string, a
        // red brush or Collapsed before any data arrives.
        SetDefaults();
    }

    /// <summary>
    /// Default is null, and every change of value is routed to OnMTSTestDataChanged, which redraws
    /// the card.
    /// </summary>
    public static readonly DependencyProperty MTSTestDataProperty =
        DependencyProperty.Register(
            nameof(MTSTestData),
            typeof(Models.MTSTestData),
            typeof(MTSSimulatorCard),
            new PropertyMetadata(null, OnMTSTestDataChanged));

    public Models.MTSTestData? MTSTestData
    {
        get => (Models.MTSTestData?)GetValue(MTSTestDataProperty);
        set => SetValue(MTSTestDataProperty, value);
    }

    /// <summary>
    /// These have private setters and raise no change notification, so bound elements see new
    /// values only when Bindings.Update runs.
    /// </summary>
    public string  DateTakenText         { get; private set; } = string.Empty;
    public string  TimeLimitText         { get; private set; } = string.Empty;
    public string  PassingScoreText      { get; private set; } = string.Empty;
    public string  MemorizationText      { get; private set; } = string.Empty;
    public string  CalculationText       { get; private set; } = string.Empty;
    public string  GaugeText             { get; private set; } = string.Empty;
    public string  RadioText             { get; private set; } = string.Empty;
    public SolidColorBrush MemorizationBrush  { get; private set; } = new();
    public SolidColorBrush CalculationBrush   { get; private set; } = new();
    public SolidColorBrush GaugeBrush         { get; private set; } = new();
    public SolidColorBrush RadioBrush         { get; private set; } = new();
    public Visibility MemorizationVisibility  { get; private set; } = Visibility.Collapsed;
    public Visibility CalculationVisibility   { get; private set; } = Visibility.Collapsed;
    public Visibility GaugeVisibility         { get; private set; } = Visibility.Collapsed;
    public Visibility RadioVisibility         { get; private set; } = Visibility.Collapsed;

    // layout redistribution: defer the row-centering until the UserControl is measured
    private bool _scoreBoxLayoutDirty = true;

    /// <summary>
    /// Working copies that ApplySubtest fills through ref parameters, since properties cannot be
    /// passed by ref. SyncPublicProperties copies them out.
    /// </summary>
    private string _memorizationText = string.Empty;
    private string _calculationText  = string.Empty;
    private string _gaugeText        = string.Empty;
    private string _radioText        = string.Empty;
    private SolidColorBrush _memorizationBrush = new();
    private SolidColorBrush _calculationBrush  = new();
    private SolidColorBrush _gaugeBrush        = new();
    private SolidColorBrush _radioBrush        = new();
    private Visibility _memorizationVisibility = Visibility.Collapsed;
    private Visibility _calculationVisibility  = Visibility.Collapsed;
    private Visibility _gaugeVisibility        = Visibility.Collapsed;
    private Visibility _radioVisibility        = Visibility.Collapsed;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // Measure can run many times. The flag limits the row rearrangement to once per data
        // change or reset.
        if (_scoreBoxLayoutDirty)
        {
            // Runs before the base measure so the changed column, span and alignment are used when
            // children are measured in this same pass.
            AdjustScoreBoxLayout();
            _scoreBoxLayoutDirty = false;
        }
        return base.MeasureOverride(availableSize);
    }

    private static void OnMTSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MTSSimulatorCard card) card.UpdateDisplay();
    }

    // change notification handler must call Bindings.Update()
    private void UpdateDisplay()
    {
        // A null value clears the card back to defaults and refreshes bindings without computing
        // any subtest.
        if (MTSTestData == null)
        {
            SetDefaults();
            Bindings.Update();
            return;
        }

        DateTakenText    = FormatDateTaken(this.MTSTestData.DateTaken);
        var timeLimitSecs = this.MTSTestData.TotalSimulatorTime;
        // Only exactly 180 gives "03:00". Any other value, such as 360 or 0, gives "06:00".
        var timeLimit = timeLimitSecs == 180 ? "03:00" : "06:00";
        TimeLimitText    = $"Time Limit: {timeLimit}";
        PassingScoreText = $"Passing Score: {this.MTSTestData.PassingScore}";
        // One threshold is shared by all four subtests to choose red or green.
        int minimumScore = this.MTSTestData.MinimumScore;

        ApplySubtest(ref _memorizationText, ref _memorizationBrush, ref _memorizationVisibility,
            "Memorization\nWindow Score:", this.MTSTestData.MemorizationScore, minimumScore, this.MTSTestData.MemorizationSelected);
        ApplySubtest(ref _calculationText, ref _calculationBrush, ref _calculationVisibility,
            "Calculation\nWindow Score:", this.MTSTestData.CalculationScore, minimumScore, this.MTSTestData.CalculationSelected);
        ApplySubtest(ref _gaugeText, ref _gaugeBrush, ref _gaugeVisibility,
            "Gauge\nWindow Score:", this.MTSTestData.GaugeScore, minimumScore, this.MTSTestData.GaugeSelected);
        ApplySubtest(ref _radioText, ref _radioBrush, ref _radioVisibility,
            "Radio\nWindow Score:", this.MTSTestData.RadioScore, minimumScore, this.MTSTestData.RadioSelected);

        // sync parallel fields -> public properties before Bindings.Update()
        SyncPublicProperties();

        // Order matters here: values are synced first, then bindings refresh, then the flag and
        // InvalidateMeasure make the next measure pass place the boxes using the new visibilities.
        Bindings.Update();
        _scoreBoxLayoutDirty = true;
        InvalidateMeasure();
    }

    // Computes text, brush, and visibility for one subtest row, writing results
    // into caller-supplied ref fields (the SyncPublicProperties pattern).
    private static void ApplySubtest(
        ref string          textField,
        ref SolidColorBrush brushField,
        ref Visibility      visibilityField,
        string              label,
        int                 score,
        int                 minimumScore,
        bool                isSelected)
    {
        // An unselected subtest returns early. Its text and brush fields keep whatever they held
        // before, and only its visibility changes.
        if (!isSelected) { visibilityField = Visibility.Collapsed; return; }
        visibilityField = Visibility.Visible;
        // Meeting the minimum counts as passing. With a minimum of 70, a score of 70 is green and
        // 69 is red.
        brushField      = score >= minimumScore ? GreenBrush() : RedBrush();
        // The label already holds a line break, so the result shows on three lines, for example
        // "Gauge", "Window Score:", "85".
        textField       = $"{label}\n{score}";
    }

    #region Helper methods

    // Recentering helper — called from MeasureOverride.
    private void AdjustScoreBoxLayout()
    {
        // Reads the private fields, which match the public properties once SyncPublicProperties
        // has run.
        AdjustRow(MemorizationBorder, _memorizationVisibility, defaultColA: 0, CalculationBorder, _calculationVisibility, defaultColB: 2);
        AdjustRow(GaugeBorder, _gaugeVisibility, defaultColA: 0, RadioBorder, _radioVisibility, defaultColB: 2);
    }

    // Sets column placement and horizontal alignment for one row's two boxes.
    // When both are visible each box occupies its default column and expands to fill it.
    // When only one is visible it spans all three columns and centers itself.
    private static void AdjustRow(Border borderA, Visibility visA, int defaultColA,
                                  Border borderB, Visibility visB, int defaultColB)
    {
        bool aVisible = visA == Visibility.Visible;
        bool bVisible = visB == Visibility.Visible;

        // Both visible: A goes to its default column 0 and B to column 2, each with span 1.
        // Resetting the span undoes an earlier single-box layout.
        if (aVisible && bVisible)
        {
            Grid.SetColumn(borderA, defaultColA);
            Grid.SetColumnSpan(borderA, 1);
            borderA.HorizontalAlignment = HorizontalAlignment.Stretch;

            Grid.SetColumn(borderB, defaultColB);
            Grid.SetColumnSpan(borderB, 1);
            borderB.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        else if (aVisible)
        {
            // Only A visible: it is moved to column 0 with span 3, so centering happens across the
            // full row width.
            Grid.SetColumn(borderA, 0);
            Grid.SetColumnSpan(borderA, 3);
            borderA.HorizontalAlignment = HorizontalAlignment.Center;
        }
        else if (bVisible)
        {
            // Only B visible: the same treatment as A. If neither is visible, nothing changes,
            // because both boxes are collapsed.
            Grid.SetColumn(borderB, 0);
            Grid.SetColumnSpan(borderB, 3);
            borderB.HorizontalAlignment = HorizontalAlignment.Center;
        }
    }

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // Only UTC values are shifted to local time. Local and Unspecified values are formatted as
        // they are.
        if (dateTaken.Kind == DateTimeKind.Utc) dateTaken = dateTaken.ToLocalTime();
        // The fixed en-US culture keeps month abbreviations and AM/PM the same whatever the user's
        // culture is. The day and the 12-hour hour have no leading zero.
        return dateTaken.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }

    /// <summary>
    /// Must run after the ApplySubtest calls and before Bindings.Update, or the bindings would show
    /// the previous values.
    /// </summary>
    private void SyncPublicProperties()
    {
        MemorizationText = _memorizationText;
        CalculationText  = _calculationText;
        GaugeText        = _gaugeText;
        RadioText        = _radioText;
        MemorizationBrush = _memorizationBrush;
        CalculationBrush  = _calculationBrush;
        GaugeBrush        = _gaugeBrush;
        RadioBrush        = _radioBrush;
        MemorizationVisibility = _memorizationVisibility;
        CalculationVisibility  = _calculationVisibility;
        GaugeVisibility        = _gaugeVisibility;
        RadioVisibility        = _radioVisibility;
    }

    /// <summary>
    /// Unselected subtests start red and collapsed. Marking the layout dirty makes the next measure
    /// rearrange the rows again.
    /// </summary>
    private void SetDefaults()
    {
        DateTakenText    = string.Empty;
        TimeLimitText    = string.Empty;
        PassingScoreText = string.Empty;
        _memorizationText       = string.Empty;
        _calculationText        = string.Empty;
        _gaugeText              = string.Empty;
        _radioText              = string.Empty;
        _memorizationBrush      = RedBrush();
        _calculationBrush       = RedBrush();
        _gaugeBrush             = RedBrush();
        _radioBrush             = RedBrush();
        _memorizationVisibility = Visibility.Collapsed;
        _calculationVisibility  = Visibility.Collapsed;
        _gaugeVisibility        = Visibility.Collapsed;
        _radioVisibility        = Visibility.Collapsed;
        _scoreBoxLayoutDirty    = true;
        SyncPublicProperties();
    }

    /// <summary>
    /// The cast requires the resource under this key to be a SolidColorBrush. RedBrush below has
    /// the same requirement.
    /// </summary>
    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];

    #endregion
}
