/*
 * Maps false to Visible and true to Collapsed, and converts Visible back to false and any other
 * Visibility back to true.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace AFOQTTBASPrep.Converters;

/// <summary>
/// Converts a boolean to Visibility inverted (Visible when false).
/// </summary>
public class InvertedBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool b)
        {
            return b ? Visibility.Collapsed : Visibility.Visible;
        }
        // Non-bool input such as null is hidden, and input that is not a Visibility converts back
        // to false, so an unset binding never shows the element.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility v)
        {
            return v == Visibility.Visible ? false : true;
        }
        return false;
    }
}
