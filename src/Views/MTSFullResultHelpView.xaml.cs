/*
 * Shows fixed help text explaining how MTS Full-mode round grids and run results are read, and
 * raises BackRequested when its back button is clicked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Plain-language explanation of the MTS Full-mode round grid and run-score rules.
/// </summary>
public sealed partial class MTSFullResultHelpView : UserControl
{
    public event EventHandler? BackRequested;

    public MTSFullResultHelpView()
    {
        InitializeComponent();

        // The help text is set in code as one string, and the doubled newlines leave a blank line
        // between the bullets.
        FullModeResultsSection.SectionContent =
            "• Each scored round shows your percent in each window. Wrong answers, misses and extra taps lower it; a prompt still open when the round ends is left out.\n\n" +
            "• Green reaches the pass line; red is under it. A round passes when all four windows reach the line, and the run passes when every scored round does.\n\n" +
            "• Rounds with one window are shown to compare. A red one does not fail the run.\n\n" +
            "• Each run keeps the pass line it was graded with.\n\n" +
            "• A dash (—) means no score was available: nothing in that window was graded. It counts as not passed.";
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
