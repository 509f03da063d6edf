using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Chrome (surface, shadow, outline) shared by simulator result cards.
/// </summary>
public static class UserProgressSimulatorCardChrome
{
    /// <summary>
    /// Gray surfaces keep the practice-card shadow; white surfaces use the result soft shadow instead.
    /// </summary>
    public static Visibility PracticeDropShadowVisibility(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The soft result shadow is shown only on white surfaces.
    /// </summary>
    public static Visibility ResultSoftShadowVisibility(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Negative margin so the blur sits close to the outer edge of white cards.
    /// </summary>
    public static Thickness ResultSoftShadowMargin(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? new Thickness(-2, -1, -2, 2) : new Thickness(0);

    /// <summary>
    /// Zero on gray cards, matching the collapsed soft shadow; 0.14 keeps the white-card shadow
    /// faint.
    /// </summary>
    public static double ResultSoftShadowOpacity(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? 0.14 : 0;

    /// <summary>Subtle hairline on white result cards; transparent on gray cards.</summary>
    public static Brush OutlineBrush(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? ResultReviewOutlineBrush : TransparentOutlineBrush;

    /// <summary>
    /// A 1-pixel hairline on white cards; zero width on gray, so the transparent brush draws
    /// nothing.
    /// </summary>
    public static Thickness OutlineThickness(bool useWhiteResultSurface) =>
        useWhiteResultSurface ? new Thickness(1) : new Thickness(0);

    /// <summary>
    /// Static, so every card shares these brush instances; the hairline is black at alpha 26 of
    /// 255, about 10%.
    /// </summary>
    private static readonly SolidColorBrush TransparentOutlineBrush = new(Colors.Transparent);

    /// <summary>Neutral hairline on white cards.</summary>
    private static readonly SolidColorBrush ResultReviewOutlineBrush =
        new(Windows.UI.Color.FromArgb(26, 0, 0, 0));
}
