/*
 * Immutable description of one subject tile: its index, title, colour, icon path and locked flag,
 * all fixed in the constructor.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AFOQTTBASPrep.Models;

public sealed class FlashcardCellOption
{
    public int SubjectIndex { get; }

    public string Title { get; }

    public SolidColorBrush BackgroundColor { get; }

    public string IconImagePath { get; }

    public bool IsLocked { get; }

    public FlashcardCellOption(
        int subjectIndex,
        string title,
        Color backgroundColor,
        string iconImagePath,
        bool isLocked = false)
    {
        SubjectIndex = subjectIndex;
        Title = title;
        // The Color is wrapped in a brush once here, so every read of BackgroundColor returns the
        // same brush instance.
        BackgroundColor = new SolidColorBrush(backgroundColor);
        IconImagePath = iconImagePath;
        IsLocked = isLocked;
    }
}
