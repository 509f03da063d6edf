/*
 * Shows one MTS test result as a card with a title, date, time limit, passing line and up to four
 * subtest score boxes. Setting MTSTestData triggers OnMTSTestDataChanged, which calls
 * UpdateDisplay. UpdateDisplay fills the private backing fields through ApplySubtest, copies them
 * to the public properties with SyncPublicProperties, refreshes compiled bindings with
 * Bindings.Update and marks the score-box layout dirty. The next measure pass then runs
 * AdjustScoreBoxLayout once, placing each pair of boxes according to which of them are visible.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSSimulatorCard : UserControl
{
    private const string PracticeTitle = "MTS Test";

    /// <summary>
    /// The default is null, and the change callback runs on every new value, including a reset to
    /// null, which returns the card to its defaults.
    /// </summary>
    public static readonly DependencyProperty MTSTestDataProperty =
        DependencyProperty.Register(nameof(MTSTestData), typeof(MTSTestData), typeof(MTSSimulatorCard),
            new PropertyMetadata(null, OnMTSTestDataChanged));

    public MTSTestData? MTSTestData
    {
        get => (MTSTestData?)GetValue(MTSTestDataProperty);
        set => SetValue(MTSTestDataProperty, value);
    }

    /// <summary>
    /// These are plain properties with no change notification, so bound views pick up new values
    /// only when Bindings.Update runs after they are set.
    /// </summary>
    public string TestTitleText { get; private set; } = PracticeTitle;
    public string DateTakenText { get; private set; } = string.Empty;
    public string TimeLimitText { get; private set; } = string.Empty;
    public string PassingScoreText { get; private set; } = string.Empty;

    public string MemorizationText { get; private set; } = string.Empty;
    public string CalculationText { get; private set; } = string.Empty;
    public string GaugeText { get; private set; } = string.Empty;
    public string RadioText { get; private set; } = string.Empty;

    public SolidColorBrush MemorizationBrush { get; private set; } = new();
    public SolidColorBrush CalculationBrush { get; private set; } = new();
    public SolidColorBrush GaugeBrush { get; private set; } = new();
    public SolidColorBrush RadioBrush { get; private set; } = new();

    public Visibility MemorizationVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility CalculationVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility GaugeVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility RadioVisibility { get; private set; } = Visibility.Collapsed;

    /// <summary>
    /// Starts true so the first measure pass places the score boxes; SetDefaults and UpdateDisplay
    /// set it again.
    /// </summary>
    private bool _scoreBoxLayoutDirty = true;
    /// <summary>
    /// Backing fields exist because properties cannot be passed by ref to ApplySubtest;
    /// SyncPublicProperties copies them to the public properties.
    /// </summary>
    private string _memorizationText = string.Empty;
    private string _calculationText = string.Empty;
    private string _gaugeText = string.Empty;
    private string _radioText = string.Empty;
    private SolidColorBrush _memorizationBrush = new();
    private SolidColorBrush _calculationBrush = new();
    private SolidColorBrush _gaugeBrush = new();
    private SolidColorBrush _radioBrush = new();
    private Visibility _memorizationVisibility = Visibility.Collapsed;
    private Visibility _calculationVisibility = Visibility.Collapsed;
    private Visibility _gaugeVisibility = Visibility.Collapsed;
    private Visibility _radioVisibility = Visibility.Collapsed;

    public MTSSimulatorCard()
    {
        InitializeComponent();
        // Gives red brushes and collapsed score boxes before any data is set.
        SetDefaults();
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // Borders are repositioned before the base measure so the grid measures them in their new
        // columns; clearing the flag makes later measure passes skip this until the data changes.
        if (_scoreBoxLayoutDirty)
        {
            AdjustScoreBoxLayout();
            _scoreBoxLayoutDirty = false;
        }

        return base.MeasureOverride(availableSize);
    }

    private static void OnMTSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MTSSimulatorCard card)
            card.UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        if (MTSTestData is null)
        {
            SetDefaults();
            Bindings.Update();
            return;
        }

        TestTitleText = MTSTestData.IsFullRun ? $"{PracticeTitle} - FULL" : PracticeTitle;
        DateTakenText = FormatDateTaken(MTSTestData.DateTaken);
        // Only exactly 180 keeps 180; any other value, such as 0 or 200, becomes 360, so the text
        // reads "Time Limit: 03:00" or "Time Limit: 06:00".
        int timeLimit = MTSTestData.TotalSimulatorTime == 180 ? 180 : 360;
        TimeLimitText = $"Time Limit: {timeLimit / 60:D2}:{timeLimit % 60:D2}";
        var reading = MTSTestData.Reading;
        // Older readings show the raw line value; other readings take their text from
        // MTSBuiltInSettings.PassingLine.
        PassingScoreText = reading.Older
            ? $"Passing Score: {reading.Line}"
            : MTSBuiltInSettings.PassingLine(reading.Line);

        (string Shown, bool Passed)? WindowFor(string key)
            => reading.Windows.TryGetValue(key, out var window) ? window : null;

        // WindowFor yields null for a missing key, which collapses that box just as an unselected
        // subtest would.
        ApplySubtest(ref _memorizationText, ref _memorizationBrush, ref _memorizationVisibility,
            "Memorization\nWindow Score:", WindowFor("memorization"), MTSTestData.MemorizationSelected);

        ApplySubtest(ref _calculationText, ref _calculationBrush, ref _calculationVisibility,
            "Calculation\nWindow Score:", WindowFor("calculation"), MTSTestData.CalculationSelected);

        ApplySubtest(ref _gaugeText, ref _gaugeBrush, ref _gaugeVisibility,
            "Gauge\nWindow Score:", WindowFor("gauge"), MTSTestData.GaugeSelected);

        ApplySubtest(ref _radioText, ref _radioBrush, ref _radioVisibility,
            "Radio\nWindow Score:", WindowFor("radio"), MTSTestData.RadioSelected);

        // Fields are copied before Bindings.Update so the view sees the new values, then the
        // measure is invalidated so MeasureOverride re-places the boxes for the new visibilities.
        SyncPublicProperties();
        Bindings.Update();
        _scoreBoxLayoutDirty = true;
        InvalidateMeasure();
    }

    private static void ApplySubtest(
        ref string textField,
        ref SolidColorBrush brushField,
        ref Visibility visibilityField,
        string label,
        (string Shown, bool Passed)? window,
        bool isSelected)
    {
        // A hidden box keeps its previous text and brush; only its visibility changes.
        if (!isSelected || window is null)
        {
            visibilityField = Visibility.Collapsed;
            return;
        }

        visibilityField = Visibility.Visible;
        brushField = window.Value.Passed ? GreenBrush() : RedBrush();
        // For example, the memorization label plus a shown value of "85" gives three lines:
        // "Memorization", "Window Score:" and "85".
        textField = $"{label}\n{window.Value.Shown}";
    }

    private void AdjustScoreBoxLayout()
    {
        // Memorization pairs with Calculation in one row, and Gauge pairs with Radio in the other;
        // columns 0 and 2 are their side-by-side positions.
        AdjustRow(MemorizationBorder, _memorizationVisibility, 0, CalculationBorder, _calculationVisibility, 2);
        AdjustRow(GaugeBorder, _gaugeVisibility, 0, RadioBorder, _radioVisibility, 2);
    }

    private static void AdjustRow(
        Border borderA, Visibility visA, int defaultColA,
        Border borderB, Visibility visB, int defaultColB)
    {
        bool aVisible = visA == Visibility.Visible;
        bool bVisible = visB == Visibility.Visible;

        // With both boxes visible, each takes its own column with a span of 1 and is centered.
        if (aVisible && bVisible)
        {
            Grid.SetColumn(borderA, defaultColA);
            Grid.SetColumnSpan(borderA, 1);
            borderA.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(borderB, defaultColB);
            Grid.SetColumnSpan(borderB, 1);
            borderB.HorizontalAlignment = HorizontalAlignment.Center;
            return;
        }

        // A box that is alone in its row spans columns 0 to 2 and is left-aligned. When neither
        // box is visible, nothing is changed, because both are collapsed.
        if (aVisible)
        {
            Grid.SetColumn(borderA, 0);
            Grid.SetColumnSpan(borderA, 3);
            borderA.HorizontalAlignment = HorizontalAlignment.Left;
            return;
        }

        if (bVisible)
        {
            Grid.SetColumn(borderB, 0);
            Grid.SetColumnSpan(borderB, 3);
            borderB.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // Only Utc values are converted to local time; Local and Unspecified values are formatted
        // as they are.
        var local = dateTaken.Kind == DateTimeKind.Utc ? dateTaken.ToLocalTime() : dateTaken;
        // The fixed en-US culture keeps month abbreviations and AM/PM text the same whatever the
        // user's locale.
        return local.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }

    private void SyncPublicProperties()
    {
        MemorizationText = _memorizationText;
        CalculationText = _calculationText;
        GaugeText = _gaugeText;
        RadioText = _radioText;
        MemorizationBrush = _memorizationBrush;
        CalculationBrush = _calculationBrush;
        GaugeBrush = _gaugeBrush;
        RadioBrush = _radioBrush;
        MemorizationVisibility = _memorizationVisibility;
        CalculationVisibility = _calculationVisibility;
        GaugeVisibility = _gaugeVisibility;
        RadioVisibility = _radioVisibility;
    }

    /// <summary>
    /// Clears every text except the title, collapses all boxes and marks the layout dirty, then
    /// pushes the fields to the public properties; callers still need Bindings.Update for the view
    /// to see them.
    /// </summary>
    private void SetDefaults()
    {
        TestTitleText = PracticeTitle;
        DateTakenText = string.Empty;
        TimeLimitText = string.Empty;
        PassingScoreText = string.Empty;
        _memorizationText = string.Empty;
        _calculationText = string.Empty;
        _gaugeText = string.Empty;
        _radioText = string.Empty;
        _memorizationBrush = RedBrush();
        _calculationBrush = RedBrush();
        _gaugeBrush = RedBrush();
        _radioBrush = RedBrush();
        _memorizationVisibility = Visibility.Collapsed;
        _calculationVisibility = Visibility.Collapsed;
        _gaugeVisibility = Visibility.Collapsed;
        _radioVisibility = Visibility.Collapsed;
        _scoreBoxLayoutDirty = true;
        SyncPublicProperties();
    }

    /// <summary>
    /// Looks up the application resource on each call; the hard cast fails if the resource is not a
    /// SolidColorBrush.
    /// </summary>
    private static SolidColorBrush GreenBrush()
        => (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush()
        => (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
}
