/*
 * Draws a bar as two borders from the XAML: a full-width track and a progress border whose width
 * is the control's width times Value clamped to 0..1. Changes to Value, either colour, the corner
 * radius or the size all call UpdateBar, which copies the colours and corner radius onto both
 * borders and resizes the progress border.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views.Controls;

/// <summary>
/// A flat progress bar: a track filled from the left by Value (0..1, clamped).
/// </summary>
public sealed partial class LinearProgressBar : UserControl
{
    /// <summary>
    /// Default 0 draws an empty bar; the value is not coerced here, so clamping happens only when
    /// drawing.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(LinearProgressBar),
            new PropertyMetadata(0.0, OnAppearanceChanged));

    /// <summary>
    /// Default colours are a light grey track and a blue fill.
    /// </summary>
    public static readonly DependencyProperty TrackColorProperty =
        DependencyProperty.Register(nameof(TrackColor), typeof(Brush), typeof(LinearProgressBar),
            new PropertyMetadata(new SolidColorBrush(Windows.UI.Color.FromArgb(255, 210, 209, 215)), OnAppearanceChanged));

    public static readonly DependencyProperty ProgressColorProperty =
        DependencyProperty.Register(nameof(ProgressColor), typeof(Brush), typeof(LinearProgressBar),
            new PropertyMetadata(new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 122, 255)), OnAppearanceChanged));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush TrackColor
    {
        get => (Brush)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }

    public Brush ProgressColor
    {
        get => (Brush)GetValue(ProgressColorProperty);
        set => SetValue(ProgressColorProperty, value);
    }

    public LinearProgressBar()
    {
        InitializeComponent();
        // Radius 4 is set before the callback below is registered, so the explicit UpdateBar call
        // after it applies this first radius.
        CornerRadius = new CornerRadius(4);
        // CornerRadius is an inherited Control property with no metadata callback here, so its
        // changes are watched separately.
        RegisterPropertyChangedCallback(CornerRadiusProperty, (_, _) => UpdateBar());
        UpdateBar();
    }

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LinearProgressBar)d).UpdateBar();
    }

    /// <summary>
    /// The progress width is a fixed width computed from ActualWidth, so it must be recomputed
    /// whenever the control is resized.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBar();
    }

    private void UpdateBar()
    {
        // Skips drawing while the named borders are still null, for example when a property
        // changes before InitializeComponent has set them.
        if (TrackBorder == null || ProgressBorder == null)
        {
            return;
        }

        TrackBorder.Background = TrackColor;
        TrackBorder.CornerRadius = CornerRadius;
        ProgressBorder.Background = ProgressColor;
        ProgressBorder.CornerRadius = CornerRadius;
        // Example: ActualWidth 200 and Value 0.25 → width 50; Value 1.7 → 200; a negative value or
        // NaN → 0.
        ProgressBorder.Width = ActualWidth * Math.Clamp(double.IsNaN(Value) ? 0 : Value, 0, 1);
    }
}
