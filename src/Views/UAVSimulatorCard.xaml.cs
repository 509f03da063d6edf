/*
 * Shows one UAV simulator run as a card by turning a bound UAVTestData value into display strings
 * and pass/fail brushes, while a second bool property switches the card between a gray surface and
 * a white surface with a soft shadow and hairline outline. Both property-change callbacks
 * recompute plain properties that raise no change notification, then call Bindings.Update so the
 * compiled x:Bind bindings read the new values. The constructor applies gray chrome and default
 * values before any data arrives, and setting the data back to null restores those defaults.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Globalization;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// User control for displaying UAV simulator test results with pass/fail color coding.
/// </summary>
public sealed partial class UAVSimulatorCard : UserControl
{
    /// <summary>
    /// The callback runs only when the effective value changes, so assigning the same instance
    /// again does not refresh the card.
    /// </summary>
    public static readonly DependencyProperty UAVTestDataProperty =
     DependencyProperty.Register(
         nameof(UAVTestData),
         typeof(UAVTestData),
         typeof(UAVSimulatorCard),
         new PropertyMetadata(null, OnUAVTestDataChanged));

    public static readonly DependencyProperty UseWhiteResultSurfaceProperty =
        DependencyProperty.Register(
            nameof(UseWhiteResultSurface),
            typeof(bool),
            typeof(UAVSimulatorCard),
            new PropertyMetadata(false, OnSurfaceStyleChanged));

    public UAVTestData? UAVTestData
    {
        get => (UAVTestData?)GetValue(UAVTestDataProperty);
        set => SetValue(UAVTestDataProperty, value);
    }

    public bool UseWhiteResultSurface
    {
        get => (bool)GetValue(UseWhiteResultSurfaceProperty);
        set => SetValue(UseWhiteResultSurfaceProperty, value);
    }

    /// <summary>
    /// These card properties have private setters and no notification, so the UI only sees new
    /// values after a Bindings.Update call.
    /// </summary>
    public Visibility CardPracticeDropShadowVisibility { get; private set; }

    public Thickness CardResultShadowMargin { get; private set; }

    public double CardResultShadowOpacity { get; private set; }

    public Thickness CardOutlineThickness { get; private set; }

    /// <summary>
    /// Read from application resources during construction, so this key must already be defined
    /// when the control is created.
    /// </summary>
    public Brush CardSurfaceBrush { get; private set; } =
        (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];

    public Visibility CardResultShadowVisibility { get; private set; } = Visibility.Collapsed;

    public Brush CardOutlineBrush { get; private set; } =
        UserProgressSimulatorCardChrome.OutlineBrush(false);

    public string TestTitle { get; private set; } = string.Empty;

    public string DateTakenText { get; private set; } = string.Empty;

    public string CorrectTargetsText { get; private set; } = "0";

    public string TotalTargetsText { get; private set; } = "0";

    public string FormattedAverageTime { get; private set; } = "NA";

    public SolidColorBrush CorrectRatioBorderBrush { get; private set; } =
        new SolidColorBrush();

    public SolidColorBrush ReactionTimeBorderBrush { get; private set; } =
        new SolidColorBrush();

    /// <summary>
    /// Compared directly with AccuracyPercentage, so 0.8 turns the ratio border green and 0.79
    /// leaves it red.
    /// </summary>
    private const double AccuracyGreenThreshold = 0.8;
    /// <summary>
    /// An average of 2.5 seconds or more per correct target is red, and 2.49 is green.
    /// </summary>
    private const double ReactionTimeRedThreshold = 2.5;
    private const string PracticeTitle = "UAV Simulator";

    /// <summary>
    /// Initializes a new instance of the UAVSimulatorCard class.
    /// </summary>
    public UAVSimulatorCard()
    {
        this.InitializeComponent();
        // The dependency property still holds its default false here, so this always applies the
        // gray chrome.
        ApplyResultSurfaceChrome(UseWhiteResultSurface);
        SetDefaults();
    }

    private static void OnSurfaceStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UAVSimulatorCard c)
        {
            c.ApplyResultSurfaceChrome((bool)e.NewValue);
            // Required because the chrome properties just set do not notify the bindings
            // themselves.
            c.Bindings.Update();
        }
    }

    /// <summary>
    /// Applies chrome for white result-style surfaces (shadow + neutral outline).
    /// </summary>
    private void ApplyResultSurfaceChrome(bool useWhite)
    {
        CardSurfaceBrush = useWhite
            ? new SolidColorBrush(Colors.White)
            : (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];

        CardPracticeDropShadowVisibility = UserProgressSimulatorCardChrome.PracticeDropShadowVisibility(useWhite);
        CardResultShadowVisibility = UserProgressSimulatorCardChrome.ResultSoftShadowVisibility(useWhite);
        CardResultShadowMargin = UserProgressSimulatorCardChrome.ResultSoftShadowMargin(useWhite);
        CardResultShadowOpacity = UserProgressSimulatorCardChrome.ResultSoftShadowOpacity(useWhite);
        CardOutlineBrush = UserProgressSimulatorCardChrome.OutlineBrush(useWhite);
        CardOutlineThickness = UserProgressSimulatorCardChrome.OutlineThickness(useWhite);
    }

    /// <summary>
    /// Handles changes to UAVTestData property.
    /// </summary>
    private static void OnUAVTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UAVSimulatorCard card)
        {
            card.UpdateDisplay();
        }
    }

    /// <summary>
    /// Updates UI based on current test data.
    /// </summary>
    private void UpdateDisplay()
    {
        if (UAVTestData == null)
        {
            SetDefaults();
            Bindings.Update();
            return;
        }

        TestTitle = UAVFullModeData.ProgressTitleFor(UAVTestData.IsFullRun);
        // A fixed en-US culture keeps month names and the AM/PM marker the same whatever the
        // user's locale is.
        DateTakenText = UAVTestData.DateTaken.ToString(
            "MMM d, yyyy 'at' h:mm tt",
            CultureInfo.GetCultureInfo("en-US"));

        CorrectTargetsText = UAVTestData.CorrectTargets.ToString();
        TotalTargetsText = UAVTestData.TotalTargets.ToString();

        bool correctRatioPassed = UAVTestData.AccuracyPercentage >= AccuracyGreenThreshold;
        CorrectRatioBorderBrush = correctRatioPassed ? GreenBrush() : RedBrush();

        // With zero correct targets the average is not treated as meaningful, so the reaction
        // border is red and the text is NA whatever AverageTimePerCorrectTarget holds.
        bool hasCorrectTargets = UAVTestData.CorrectTargets > 0;
        double averageReactionTimeSeconds = UAVTestData.AverageTimePerCorrectTarget;

        if (!hasCorrectTargets || averageReactionTimeSeconds >= ReactionTimeRedThreshold)
        {
            ReactionTimeBorderBrush = RedBrush();
        }
        else
        {
            ReactionTimeBorderBrush = GreenBrush();
        }

        // For example, 3 correct targets averaging 1.234 seconds show "1.23" with a green border.
        // This formatting uses the current culture, unlike the date above.
        FormattedAverageTime = hasCorrectTargets
            ? averageReactionTimeSeconds.ToString("F2")
            : "NA";

        Bindings.Update();
    }

    /// <summary>
    /// Sets default values.
    /// </summary>
    private void SetDefaults()
    {
        // SetDefaults does not refresh the bindings itself. UpdateDisplay calls Bindings.Update
        // after it, and the constructor runs it before any data is set.
        TestTitle = PracticeTitle;
        DateTakenText = string.Empty;
        CorrectTargetsText = "0";
        TotalTargetsText = "0";
        FormattedAverageTime = "NA";
        CorrectRatioBorderBrush = RedBrush();
        ReactionTimeBorderBrush = RedBrush();
    }

    /// <summary>
    /// Both brush helpers cast the resource, so these keys must hold SolidColorBrush values.
    /// </summary>
    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
}
