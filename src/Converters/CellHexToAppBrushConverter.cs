/*
 * Turns a hex color string into a brush. The RGB digits are looked up in a fixed table of shared
 * resource names, and a matching SolidColorBrush from the application resources is returned as is.
 * Otherwise the string itself is parsed as 8-digit ARGB or 6-digit RGB, and a new brush is built
 * from it. Null, blank, unparsable or other-length strings give a new opaque gray brush.
 * ConvertBack is not supported.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AFOQTTBASPrep.Converters;

/// <summary>
/// Converts the legacy CellBackground hex values (ARGB strings) into WinUI SolidColorBrush objects.
/// Tries to find an existing brush resource with a matching name, otherwise builds one.
/// </summary>
public class CellHexToAppBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not string hex || string.IsNullOrWhiteSpace(hex))
        {
            return new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));
        }

        string normalized = hex.Trim().TrimStart('#').ToUpperInvariant();
        // Trimming removes whitespace and '#' and upper-cases the rest. An 8-digit value then
        // loses its first two digits, so every alpha maps to the same key; e.g. "#ff4da6ff"
        // becomes "4DA6FF" and selects CellBlueBrush.
        if (normalized.Length == 8) normalized = normalized.Substring(2); // strip ARGB -> RGB

        var resources = Application.Current.Resources;

        string key = normalized switch
        {
            "E5E5E5" or "D7D7D7" => "CellGrayBrush",
            "4DA6FF" or "87AEFF" => "CellBlueBrush",
            "FFCC00" or "F6E58C" => "CellYellowBrush",
            "449DD1" => "FlashcardMathBrush",
            "192BC2" => "FlashcardReadingBrush",
            "150578" => "FlashcardPhysicalScienceBrush",
            "0E0E52" => "FlashcardAviationBrush",
            _ => null
        };

        // If the table gives a name but the resource is missing or is not a SolidColorBrush, the
        // code falls through to direct parsing, which keeps the string's own alpha.
        if (key != null && resources.TryGetValue(key, out var brushObj) && brushObj is SolidColorBrush existingBrush)
        {
            return existingBrush;
        }

        // Fallback: parse directly
        try
        {
            string raw = hex.Trim().TrimStart('#');
            // Parsing works on the trimmed string, not the normalized key, and hex parsing accepts
            // either letter case. A pair that is not valid hex throws, and the empty catch absorbs
            // it.
            if (raw.Length == 8)
            {
                byte a = byte.Parse(raw.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                byte r = byte.Parse(raw.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                byte g = byte.Parse(raw.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                byte b = byte.Parse(raw.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                return new SolidColorBrush(Color.FromArgb(a, r, g, b));
            }
            if (raw.Length == 6)
            {
                byte r = byte.Parse(raw.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                byte g = byte.Parse(raw.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                byte b = byte.Parse(raw.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                return new SolidColorBrush(Color.FromArgb(255, r, g, b));
            }
        }
        catch { }

        // Reached after a parse failure, or when the string has neither 6 nor 8 digits.
        return new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
