using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views.Tests.TBAS;

/// <summary>Locks a simulator menu's Practice/Full mode row while a full TBAS run drives the menu.</summary>
public static class TbasMenuModeRowLock
{
    private const double LockedOpacity = 0.5;

    public static void Apply(ResourceDictionary resources, Button modeButton, bool locked, params UIElement[] dim)
    {
        modeButton.IsEnabled = !locked;
        modeButton.IsHitTestVisible = !locked;
        foreach (var element in dim)
            if (element is not null)
                element.Opacity = locked ? LockedOpacity : 1.0;
    }
}
