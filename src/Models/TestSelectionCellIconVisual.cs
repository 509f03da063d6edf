namespace AFOQTTBASPrep.Models;

/// <summary>
/// The icon of a test selection cell and the plate it sits on. ImageUri is an absolute ms-appx URI;
/// PlateColorHex is "#AARRGGBB" and PlateColorArgb the same colour when the plate has one.
/// </summary>
public sealed record TestSelectionCellIconVisual(string PlateColorHex, uint? PlateColorArgb, string ImageUri);
