using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views.Tests.TBAS;

/// <summary>The simulator whose section a full TBAS run would leave.</summary>
public enum TbasLeaveDialogSimulator
{
    Uav,
    Mts,
    Rcs,
}

/// <summary>Leave confirmation for a full TBAS run's leg. True when the examinee chooses to leave.</summary>
public static class TbasLeaveDialog
{
    public static async Task<bool> ShowAsync(
        XamlRoot xamlRoot,
        TbasLeaveDialogSimulator simulator,
        Action<ContentDialog>? onShown = null,
        Func<bool>? cancelled = null)
    {
        // Without a root, or once the caller has stopped, the answer is to stay.
        if (xamlRoot is null || (cancelled?.Invoke() ?? false))
            return false;
        var section = simulator switch
        {
            TbasLeaveDialogSimulator.Uav => "UAV",
            TbasLeaveDialogSimulator.Mts => "Multitasking",
            _ => "Cockpit Simulator",
        };
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Leave this run?",
            Content = new TextBlock
            {
                Text = $"The {section} section in progress will not be saved. Sections you have finished are kept, and you can continue the run later from User Progress.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Leave",
            CloseButtonText = "Keep Going",
            DefaultButton = ContentDialogButton.Close,
        };
        onShown?.Invoke(dialog);
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary && !(cancelled?.Invoke() ?? false);
    }
}
