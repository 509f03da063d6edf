/*
 * Shows one completed full test run as a card with its date and three leg outcomes, each with a
 * label and a border color. Setting RunData triggers the dependency property callback, which
 * recomputes the plain display properties and then refreshes the compiled bindings, because those
 * properties raise no change notifications. Clicking the card passes the run's leg ids and parsed
 * session id to the main window for navigation.
 */
using System;
using System.Globalization;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullTbasTestCard : UserControl
{
    public static readonly DependencyProperty RunDataProperty =
        DependencyProperty.Register(
            nameof(RunData),
            typeof(FullTbasRunCardData),
            typeof(FullTbasTestCard),
            new PropertyMetadata(null, OnRunDataChanged));

    public FullTbasRunCardData RunData
    {
        get => (FullTbasRunCardData)GetValue(RunDataProperty);
        set => SetValue(RunDataProperty, value);
    }

    public string DateTakenText { get; private set; } = string.Empty;
    public string UavOutcomeText { get; private set; } = string.Empty;
    public string MtsOutcomeText { get; private set; } = string.Empty;
    public string CockpitOutcomeText { get; private set; } = string.Empty;
    /// <summary>
    /// These initializers read application resources when each card is constructed, so both brush
    /// keys must already exist in the app resources by then.
    /// </summary>
    public Brush UavBorderBrush { get; private set; } = RedBrush();
    public Brush MtsBorderBrush { get; private set; } = RedBrush();
    public Brush CockpitBorderBrush { get; private set; } = RedBrush();

    public FullTbasTestCard()
    {
        InitializeComponent();
    }

    private static void OnRunDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FullTbasTestCard card)
        {
            card.UpdateDisplay();
        }
    }

    private void UpdateDisplay()
    {
        // A null RunData leaves the previously computed texts and brushes on screen unchanged.
        if (RunData == null)
        {
            return;
        }

        DateTakenText = FormatDateTaken(RunData.CompletedAt);
        // A missing outcomes value becomes its default struct instead of throwing.
        var outcomes = RunData.Outcomes.GetValueOrDefault();
        UavOutcomeText = OutcomeLabel(outcomes.Uav);
        MtsOutcomeText = OutcomeLabel(outcomes.Mts);
        CockpitOutcomeText = OutcomeLabel(outcomes.Cockpit);
        UavBorderBrush = OutcomeBrush(outcomes.Uav);
        MtsBorderBrush = OutcomeBrush(outcomes.Mts);
        CockpitBorderBrush = OutcomeBrush(outcomes.Cockpit);
        // Compiled bindings only pick up the new values when refreshed here, after all properties
        // are set.
        Bindings.Update();
    }

    private void OnCardClick(object sender, RoutedEventArgs e)
    {
        if (RunData == null)
        {
            return;
        }

        if (App.CurrentWindow is MainWindow mainWindow)
        {
            // A session id that is not a valid GUID is passed on as Guid.Empty.
            var runGuid = Guid.TryParse(RunData.RunSessionId, out var parsed)
                ? parsed
                : Guid.Empty;

            mainWindow.NavigateToFullTbasResultFromUserProgress(
                RunData.LegIds,
                runGuid);
        }
    }

    private static string OutcomeLabel(FullTbasLegOutcome outcome) =>
        FullTbasRunPassEvaluator.Label(outcome);

    private static Brush OutcomeBrush(FullTbasLegOutcome outcome) =>
        outcome switch
        {
            FullTbasLegOutcome.Pass => GreenBrush(),
            FullTbasLegOutcome.Fail => RedBrush(),
            _ => GrayBrush(),
        };

    private static SolidColorBrush GrayBrush() =>
        new(Microsoft.UI.ColorHelper.FromArgb(255, 142, 142, 147));

    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // Only UTC values are converted; Local and Unspecified kinds are formatted as stored.
        var localTime = dateTaken.Kind == DateTimeKind.Utc
            ? dateTaken.ToLocalTime()
            : dateTaken;

        // The fixed en-US culture keeps month names and AM/PM in English whatever the user's
        // culture.
        return localTime.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }
}
