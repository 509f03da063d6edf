/*
 * Immutable test tile whose constructor wraps the given color in a new brush. Its lock and
 * full-access flags default to false and cannot change after construction.
 */
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Models;

public sealed class TestCellOption
{
    public TestCellOption(string title, Windows.UI.Color backgroundColor, string iconImagePath, bool isLocked = false, bool requiresFullAccess = false)
    {
        Title = title;
        BackgroundColor = new SolidColorBrush(backgroundColor);
        IconImagePath = iconImagePath;
        RequiresFullAccess = requiresFullAccess;
        IsLocked = isLocked;
    }

    public string Title { get; }
    public SolidColorBrush BackgroundColor { get; }
    public string IconImagePath { get; }
    public bool RequiresFullAccess { get; }
    public bool IsLocked { get; }
}
