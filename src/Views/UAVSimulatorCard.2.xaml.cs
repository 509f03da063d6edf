/*
 * Shows one UAV simulator result as text plus two colored borders. Setting UAVTestData runs the
 * change callback, which calls UpdateDisplay to recompute the display properties from the data, or
 * reset them to defaults when it is null. These properties raise no change notifications, so each
 * recompute ends with Bindings.Update to refresh the view. Both border colors are looked up from
 * application resources.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views;

public sealed partial class UAVSimulatorCard : UserControl
{
    /// <summary>
    /// The comparison is &gt;=, so an accuracy of exactly 0.8 still gets the green border.
    /// </summary>
    private const double AccuracyGreenThreshold = 0.8;
    /// <summary>
    /// An average of 2.5 or more is red; for example, 2.49 is green.
    /// </summary>
    private const double ReactionTimeRedThreshold = 2.5;

    public static readonly DependencyProperty UAVTestDataProperty =
        DependencyProperty.Register(
            nameof(UAVTestData),
            typeof(UAVTestData),
            typeof(UAVSimulatorCard),
            new PropertyMetadata(null, OnUAVTestDataChanged));

    public UAVSimulatorCard()
    {
        this.InitializeComponent();
        // Gives the properties their placeholder text and red brushes before any data is assigned.
        this.SetDefaults();
    }

    public UAVTestData? UAVTestData
    {
        get => (UAVTestData?)this.GetValue(UAVTestDataProperty);
        set => this.SetValue(UAVTestDataProperty, value);
    }

    public string TestTitle { get; private set; } = string.Empty;

    public string DateTakenText { get; private set; } = string.Empty;

    public string CorrectTargetsText { get; private set; } = "0";

    public string TotalTargetsText { get; private set; } = "0";

    public string FormattedAverageTime { get; private set; } = "NA";

    public SolidColorBrush CorrectRatioBorderBrush { get; private set; } = new();

    public SolidColorBrush ReactionTimeBorderBrush { get; private set; } = new();

    private static void OnUAVTestDataChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is UAVSimulatorCard c)
        {
            c.UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        if (this.UAVTestData == null)
        {
            this.SetDefaults();
            // Even the reset path must refresh the bindings, or the view keeps showing the
            // previous result.
            this.Bindings.Update();
            return;
        }

        this.TestTitle = "UAV Simulator";
        // The fixed en-US culture keeps the month abbreviation and AM/PM marker the same on every
        // machine.
        this.DateTakenText = this.UAVTestData.DateTaken.ToString(
            "MMM d, yyyy 'at' h:mm tt",
            CultureInfo.GetCultureInfo("en-US"));
        this.CorrectTargetsText = this.UAVTestData.CorrectTargets.ToString();
        this.TotalTargetsText = this.UAVTestData.TotalTargets.ToString();

        this.CorrectRatioBorderBrush = this.UAVTestData.AccuracyPercentage >= AccuracyGreenThreshold
            ? GreenBrush()
            : RedBrush();

        // With no correct targets, the average has no meaning, so the border is red and the text
        // is "NA" whatever avg holds. For example, 3 correct with avg 1.234 gives green and
        // "1.23".
        bool hasCorrectTargets = this.UAVTestData.CorrectTargets > 0;
        double avg = this.UAVTestData.AverageTimePerCorrectTarget;
        if (!hasCorrectTargets || avg >= ReactionTimeRedThreshold)
        {
            this.ReactionTimeBorderBrush = RedBrush();
        }
        else
        {
            this.ReactionTimeBorderBrush = GreenBrush();
        }

        this.FormattedAverageTime = hasCorrectTargets
            ? avg.ToString("F2")
            : "NA";

        this.Bindings.Update();
    }

    private void SetDefaults()
    {
        this.TestTitle = "UAV Simulator";
        this.DateTakenText = string.Empty;
        this.CorrectTargetsText = "0";
        this.TotalTargetsText = "0";
        this.FormattedAverageTime = "NA";
        this.CorrectRatioBorderBrush = RedBrush();
        this.ReactionTimeBorderBrush = RedBrush();
    }

    /// <summary>
    /// Returns the shared brush from application resources instead of creating a new one for each
    /// card.
    /// </summary>
    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
}
