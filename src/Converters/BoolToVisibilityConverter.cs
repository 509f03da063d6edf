/*
 * Maps a bool to Visible or Collapsed for XAML bindings and back, and a case-insensitive "inverse"
 * parameter flips the mapping in both directions.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace AFOQTTBASPrep.Converters;

/// <summary>
/// Converts boolean to Visibility.
/// ConverterParameter "inverse" inverts the result.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool condition)
        {
            // The parameter is compared by its ToString text with case ignored, so "Inverse" or
            // "INVERSE" also flip the value. Null or any other parameter leaves the condition
            // unchanged.
            if (string.Equals(parameter?.ToString(), "inverse", StringComparison.OrdinalIgnoreCase))
                condition = !condition;
            return condition ? Visibility.Visible : Visibility.Collapsed;
        }
        // Input that is not a bool, including null, is always hidden, even when "inverse" is
        // given.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility vis)
        {
            bool isVisible = vis == Visibility.Visible;
            if (string.Equals(parameter?.ToString(), "inverse", StringComparison.OrdinalIgnoreCase))
                return !isVisible;
            return isVisible;
        }
        // Input that is not a Visibility converts back to false, whatever the parameter is.
        return false;
    }
}
