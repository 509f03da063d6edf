namespace AFOQTTBASPrep.Extensions.Math;

/// <summary>
/// Width-fit rules for a rendered v1 matrix: how far full-size glyphs must shrink to fit, and the
/// small residual correction left after the font has reached its legal floor.
/// </summary>
public static class MatrixV1LayoutPolicy
{
    /// <summary>
    /// The smallest residual content scale; anything tighter is left to the Viewbox cap.
    /// </summary>
    public const double MinimumResidualContentScale = 0.85;

    /// <summary>
    /// Scale at which full-size glyphs fit: 1 when the matrix already fits, a non-positive width
    /// or size is measured, or no font size is known; otherwise available / intrinsic (e.g. 300
    /// of 400 gives 0.75).
    /// </summary>
    public static double RequiredTextScale(double intrinsicWidth, double availableWidth, double fullFontSize)
    {
        if (intrinsicWidth <= 0 || availableWidth <= 0 || fullFontSize <= 0 || double.IsInfinity(availableWidth))
            return 1.0;

        return intrinsicWidth <= availableWidth ? 1.0 : availableWidth / intrinsicWidth;
    }

    /// <summary>
    /// Scale still needed once the font is fitted, bounded below by
    /// <see cref="MinimumResidualContentScale"/>; 1 when nothing is left over.
    /// </summary>
    public static double ResidualContentScale(double fittedWidth, double availableWidth)
    {
        if (fittedWidth <= 0 || availableWidth <= 0 || double.IsInfinity(availableWidth) || fittedWidth <= availableWidth)
            return 1.0;

        return System.Math.Max(MinimumResidualContentScale, availableWidth / fittedWidth);
    }
}
