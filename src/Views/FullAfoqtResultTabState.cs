using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

/// <summary>Selected/unselected look of the results screen's tab buttons, as the test review draws its tabs.</summary>
internal static class FullAfoqtResultTabState
{
    private static readonly SolidColorBrush SelectedTabBrush = new(Colors.Black);
    private static readonly SolidColorBrush UnselectedTabBrush = new(Colors.Gray);

    public static void ApplyTabState(this Button button, bool selected)
    {
        button.Foreground = selected ? SelectedTabBrush : UnselectedTabBrush;
        button.FontWeight = selected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
    }
}
