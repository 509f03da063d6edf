/*
 * Shows the help text for the four MTS windows, the two play modes and scoring, and leaves
 * navigation to its host. The constructor fills each section after InitializeComponent has created
 * the named section controls. The only output is BackRequested, which the host handles to leave
 * the help screen.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// How the four MTS windows are played, opened from the menu's help button.
/// </summary>
public sealed partial class MTSHelpView : UserControl
{
    /// <summary>
    /// Raised with no payload when BACK is clicked; nothing happens if the host has not subscribed.
    /// </summary>
    public event EventHandler? BackRequested;

    public MTSHelpView()
    {
        // Must run first, because the section controls assigned below exist only after the XAML is
        // loaded.
        InitializeComponent();

        OverviewSection.SectionContent =
            "Up to four windows run at once: memorization, calculation, gauge and radio. Turn windows on or off in the menu, " +
            "pick the time limit, then tap to start. Your callsign is shown above the windows; only calls to it are yours.";
        MemorizationSection.SectionContent =
            "A set of letters is shown, then hidden. Letters are then asked one at a time: press ✓ if the letter was in the set " +
            "and ✗ if it was not. Answer before the timer runs out.";
        CalculationSection.SectionContent =
            "An addition or subtraction appears. Enter the four-digit answer on the number pad, one slot at a time, and press > " +
            "to submit it before the timer runs out.";
        GaugeSection.SectionContent =
            "The needle drifts away from the middle. Click the gauge when the needle is in the red zone to reset it. " +
            "A needle left in the red counts as missed again at every interval.";
        RadioSection.SectionContent =
            "Calls come in for several pilots. When a call names your callsign, switch to the channel it names (1 to 4). " +
            "Ignore calls to other callsigns, even ones that sound like yours.";
        // Practice and Full match the "practice" and "full" session modes that the MTS menu passes
        // to its host.
        ModesSection.SectionContent =
            "Practice plays one round with the windows and time you chose. Full plays a fixed run: one round for each window on " +
            "its own, then rounds with all four windows, with a short break between rounds.";
        // Only describes scoring to the player; no score is computed here.
        ScoringSection.SectionContent =
            "Each window is scored as the percent of prompts you got right. Wrong answers, missed prompts and clicks when "
            + "nothing needs a response count against you. You pass a window when it reaches the pass line your results show.";
    }

    /// <summary>
    /// This view only raises the event. The host decides where BACK leads.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
