/*
 * Immutable highlight card with a title, subtitle and icon glyph; its accent brush is created once
 * from the given color.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AFOQTTBASPrep.Models;

public sealed class SharedFeatureModel
{
    public SharedFeatureModel(string title, string subtitle, string iconGlyph, Color accentColor)
    {
        Title = title;
        Subtitle = subtitle;
        IconGlyph = iconGlyph;
        AccentBrush = new SolidColorBrush(accentColor);
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string IconGlyph { get; }
    public SolidColorBrush AccentBrush { get; }
}
