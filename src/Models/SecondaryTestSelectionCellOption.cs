/*
 * Describes one selectable test tile: a title, text and background brushes made from the given
 * colors, a background image name, a black-overlay flag, and the test subject. Its lock and
 * full-access flags default to false.
 */
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Models;

public sealed class SecondaryTestSelectionCellOption
{
    public SecondaryTestSelectionCellOption(
        string title,
        Windows.UI.Color textColor,
        Windows.UI.Color backgroundColor,
        string backgroundImageName,
        bool blackAlphaBackgroundShown,
        TestSubject subject,
        bool isLocked = false,
        bool requiresFullAccess = false)
    {
        Title = title;
        // Each option gets its own new SolidColorBrush objects built from the passed colors, so
        // changing one tile's brush leaves other tiles alone.
        TextColor = new SolidColorBrush(textColor);
        BackgroundColor = new SolidColorBrush(backgroundColor);
        BackgroundImageName = backgroundImageName;
        BlackAlphaBackgroundShown = blackAlphaBackgroundShown;
        Subject = subject;
        RequiresFullAccess = requiresFullAccess;
        IsLocked = isLocked;
    }

    public string Title { get; set; }
    public SolidColorBrush TextColor { get; set; }
    public SolidColorBrush BackgroundColor { get; set; }
    public string BackgroundImageName { get; set; }
    public bool BlackAlphaBackgroundShown { get; set; }
    public bool RequiresFullAccess { get; set; }
    public bool IsLocked { get; set; }
    public TestSubject Subject { get; set; }
}
