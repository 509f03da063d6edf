/*
 * Immutable menu entry that pairs a title and glyph with the index the shell uses to pick a
 * section.
 */
namespace AFOQTTBASPrep.Models;

public sealed class NavigationOption
{
    public NavigationOption(string title, int index, string iconGlyph)
    {
        Title = title;
        Index = index;
        IconGlyph = iconGlyph;
    }

    public string Title { get; }
    public int Index { get; }
    public string IconGlyph { get; }
}
