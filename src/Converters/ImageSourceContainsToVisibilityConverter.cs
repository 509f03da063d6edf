using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using System;

namespace AFOQTTBASPrep.Converters;

/// <summary>
/// Converts an image source (BitmapImage or string path) and a substring to Visible/Collapsed.
/// Use parameter to specify the substring to search for (case-insensitive).
/// </summary>
public class ImageSourceContainsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A missing or blank parameter always gives Collapsed, whatever the source.
        string contains = parameter as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(contains))
            return Visibility.Collapsed;

        // For a BitmapImage without UriSource, the type name from ToString is matched instead of a
        // path.
        string path = value switch
        {
            BitmapImage bmp when bmp.UriSource != null => bmp.UriSource.ToString(),
            Uri uri => uri.ToString(),
            string s => s,
            _ => value?.ToString() ?? string.Empty
        };

        // The match is case-insensitive and can hit anywhere in the path, including folder names.
        return path.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
