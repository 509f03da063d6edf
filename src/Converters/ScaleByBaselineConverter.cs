/*
 * Scales a size given in the converter parameter by how far a bound width exceeds a baseline
 * width, never shrinking it.
 */
using System;
using Microsoft.UI.Xaml.Data;

namespace AFOQTTBASPrep.Converters;

public sealed class ScaleByBaselineConverter : IValueConverter
{
    /// <summary>
    /// parameter = "baselineWidth,scaledValue" → 返回 scaledValue × (width / baselineWidth)，缩放系数最小 1.0
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        try
        {
            if (value is double width && parameter is string p)
            {
                var parts = p.Split(',');
                // Extra comma-separated parts are ignored; a zero or negative baseline falls back
                // to returning the input width unchanged.
                if (parts.Length >= 2 &&
                    double.TryParse(parts[0], out var baseline) &&
                    double.TryParse(parts[1], out var scaledValue) &&
                    baseline > 0)
                {
                    // Example: "800,16" with width 1200 gives 1.5 × 16 = 24; width 600 gives 0.75,
                    // raised to 1.0, so 16.
                    var scale = width / baseline;
                    if (scale < 1.0) scale = 1.0;
                    return scaledValue * scale;
                }
            }
        }
        catch
        {
            // ignored
        }

        // 回退
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
