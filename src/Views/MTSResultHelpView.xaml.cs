using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Explains the MTS result screen: how each window is scored and what its color means.
/// </summary>
public sealed partial class MTSResultHelpView : UserControl
{
    public event EventHandler? BackRequested;

    public MTSResultHelpView()
    {
        InitializeComponent();

        // The pass line comes with the profile a round ran on, so the text names no number; the
        // results screen shows the line at its top.
        ScoringSection.SectionContent =
            "Each window is scored as the percent of prompts you got right. Wrong answers, missed prompts and clicks when "
            + "nothing needs a response count against you. A dash (—) means nothing in that window was graded.\n\n"
            + "Windows that were turned off for the round are not scored.";
        ColorsSection.SectionContent =
            "A green window reached the pass line shown at the top of your results; a red window is below it.";
    }

    /// <summary>
    /// This view only raises the event. The host decides where BACK leads.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
