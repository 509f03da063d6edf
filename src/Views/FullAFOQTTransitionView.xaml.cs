/*
 * Fills the checkpoint screen shown between Full AFOQT components, or at the end of the run, from
 * a FullAfoqtCheckpointState. Configure picks between the in-progress and run-complete wording,
 * fills the next-component card, rebuilds the progress bars and loads the aircraft picture. It
 * then scrolls to the top. The host calls Configure each time the screen is shown and listens for
 * ContinueRequested to move on.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullAFOQTTransitionView : UserControl
{
    public event EventHandler? ContinueRequested;

    public FullAFOQTTransitionView()
    {
        InitializeComponent();
    }

    public void Configure(FullAfoqtCheckpointState state)
    {
        bool runComplete = state.Kind == FullAfoqtCheckpointKind.RunComplete;
        int completed = state.CompletedCount;

        TitleText.Text = runComplete ? "Full AFOQT complete" : "Component Completed";
        ProgressSubtitleText.Text = runComplete
            ? FullAfoqtCheckpointCopy.RunCompleteProgressLine(state.TotalComponents)
            : FullAfoqtCheckpointCopy.ProgressLine(completed, state.TotalComponents);
        SavedOnDeviceText.Text = "Saved on this device.";

        NextCardHost.Visibility = runComplete ? Visibility.Collapsed : Visibility.Visible;

        // The else branch handles two cases: a finished run, and an unfinished run with no next
        // subject. Both end with the results button.
        if (!runComplete && state.NextSubject is TestSubject next)
        {
            NextComponentLabelText.Text = "Next Component:";
            NextComponentTitleText.Text = FullAfoqtCheckpointCopy.NextComponentHeadline(next);
            NextComponentDescriptionText.Text = FullAfoqtCheckpointCopy.NextComponentInstructions(next);
            NextComponentDescriptionText.Visibility = Visibility.Visible;
            ContinueButtonText.Text = "Continue to Next Component";
        }
        else
        {
            // Clearing the description stops text from an earlier Configure call from staying on
            // screen.
            NextComponentDescriptionText.Text = string.Empty;
            NextComponentDescriptionText.Visibility = Visibility.Collapsed;
            ContinueButtonText.Text = "See your results";
        }

        BuildProgressBars(completed, state.TotalComponents);
        ApplyAircraftIllustration();
        // Scrolls back to the top so a reused view does not open at the scroll offset left by the
        // previous checkpoint.
        MainScrollViewer?.ScrollToVerticalOffset(0);
    }

    private void ApplyAircraftIllustration()
    {
        // Any exception while picking the image or building the Uri, such as a malformed path,
        // hides the picture instead of failing Configure.
        try
        {
            string path = FullAfoqtTransitionAircraft.PickImageUri();
            AircraftIllustration.Source = new BitmapImage(new Uri(path));
            AircraftIllustration.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            AircraftIllustration.Visibility = Visibility.Collapsed;
        }
    }

    private void BuildProgressBars(int completedCount, int total)
    {
        // Clearing first keeps repeated Configure calls from adding a second row of bars.
        ProgressLabelsPanel.Children.Clear();
        var blue = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x7A, 0xFF));
        var grey = new SolidColorBrush(Color.FromArgb(0xFF, 0xD3, 0xD3, 0xD3));
        var labelForeground = new SolidColorBrush(Color.FromArgb(0xFF, 0x66, 0x66, 0x66));
        IReadOnlyList<string> codes = FullAfoqtRunPlan.PlanCodesForPreset(FullAfoqtRunContext.PresetKey);

        // One column per component. Bars are filled from the left, so with completedCount 2 and
        // total 5, bars 0 and 1 are blue and 2 to 4 are grey.
        for (int i = 0; i < total; i++)
        {
            var column = new StackPanel { Spacing = 4, Width = 44 };
            var fill = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = i < completedCount ? blue : grey
            };
            // Uses the plan's code for this slot if it has one, otherwise the 1-based position.
            // With 3 codes and a total of 5, the last two labels read "4" and "5".
            string code = i < codes.Count ? codes[i] : (i + 1).ToString();
            var label = new TextBlock
            {
                Text = code,
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = labelForeground,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            column.Children.Add(fill);
            column.Children.Add(label);
            ProgressLabelsPanel.Children.Add(column);
        }
    }

    private void OnContinueClick(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke(this, EventArgs.Empty);
}
