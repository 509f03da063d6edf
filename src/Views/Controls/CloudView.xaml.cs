/*
 * Draws a cloud shape as shapes placed in LayoutRoot, driven by three dependency properties. A
 * change to any of them, and the control's Loaded event, clears LayoutRoot and redraws it, so the
 * shapes always reflect the current values. Cirrus is drawn as two faint tilted streaks. Every
 * other type is drawn as overlapping ellipses, grey for Thunder and white otherwise, with more
 * ellipses for higher CloudLayer values.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views.Controls;

public sealed partial class CloudView : UserControl
{
    public enum CloudVisualType
    {
        Cumulus,
        Story,
        Cirrus,
        Thunder
    }

    public CloudView()
    {
        InitializeComponent();
        // Redraws once the control is in the tree. UpdateVisuals clears LayoutRoot first, so an
        // earlier redraw from a property change does not leave duplicate shapes.
        Loaded += (s, e) => UpdateVisuals();
    }

    public static readonly DependencyProperty CloudTypeProperty =
        DependencyProperty.Register(nameof(CloudType), typeof(CloudVisualType), typeof(CloudView),
            new PropertyMetadata(CloudVisualType.Cumulus, OnCloudPropertyChanged));

    /// <summary>
    /// Every shape dimension and offset is a multiple of this value. With the default of 100, the
    /// fluffy core ellipse is 100 by 60.
    /// </summary>
    public static readonly DependencyProperty CloudSizeProperty =
        DependencyProperty.Register(nameof(CloudSize), typeof(double), typeof(CloudView),
            new PropertyMetadata(100.0, OnCloudPropertyChanged));

    /// <summary>
    /// Only the fluffy rendering reads this. A value of 0 or less draws three ellipses, 1 adds a
    /// fourth, and 2 or more adds a fifth.
    /// </summary>
    public static readonly DependencyProperty CloudLayerProperty =
        DependencyProperty.Register(nameof(CloudLayer), typeof(int), typeof(CloudView),
            new PropertyMetadata(0, OnCloudPropertyChanged));

    public CloudVisualType CloudType
    {
        get => (CloudVisualType)GetValue(CloudTypeProperty);
        set => SetValue(CloudTypeProperty, value);
    }

    public double CloudSize
    {
        get => (double)GetValue(CloudSizeProperty);
        set => SetValue(CloudSizeProperty, value);
    }

    public int CloudLayer
    {
        get => (int)GetValue(CloudLayerProperty);
        set => SetValue(CloudLayerProperty, value);
    }

    private static void OnCloudPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CloudView control)
        {
            control.UpdateVisuals();
        }
    }

    private void UpdateVisuals()
    {
        // Each call replaces the drawing instead of adding to it.
        LayoutRoot.Children.Clear();

        // The switch has no default branch, so a value outside the enum leaves the control empty.
        switch (CloudType)
        {
            case CloudVisualType.Cirrus:
                RenderCirrusCloud();
                break;
            case CloudVisualType.Cumulus:
            case CloudVisualType.Story:
            case CloudVisualType.Thunder:
                RenderFluffyCloud();
                break;
        }
    }

    private void RenderCirrusCloud()
    {
        // Streaks
        var streak1 = new Rectangle
        {
            Width = CloudSize,
            Height = CloudSize * 0.1,
            Fill = new SolidColorBrush(Colors.White) { Opacity = 0.25 },
            RadiusX = CloudSize * 0.05,
            RadiusY = CloudSize * 0.05,
        };
        // Rotates about the rectangle's own centre. For a size of 100 that centre is (50, 5), so
        // the streak tilts in place.
        streak1.RenderTransform = new RotateTransform { Angle = -4, CenterX = CloudSize / 2, CenterY = CloudSize * 0.1 / 2 };

        var streak2 = new Rectangle
        {
            Width = CloudSize * 0.8,
            Height = CloudSize * 0.08,
            Fill = new SolidColorBrush(Colors.White) { Opacity = 0.2 },
            RadiusX = CloudSize * 0.04,
            RadiusY = CloudSize * 0.04,
        };
        // The rotation comes before the translation, so streak2 tilts about its own centre and
        // then shifts by 10% and 5% of the size, along axes that are not rotated.
        streak2.RenderTransform = new TransformGroup();
        var tg2 = (TransformGroup)streak2.RenderTransform;
        tg2.Children.Add(new RotateTransform { Angle = 5, CenterX = CloudSize * 0.8 / 2, CenterY = CloudSize * 0.08 / 2 });
        tg2.Children.Add(new TranslateTransform { X = CloudSize * 0.1, Y = CloudSize * 0.05 });

        LayoutRoot.Children.Add(streak1);
        LayoutRoot.Children.Add(streak2);
    }

    private void RenderFluffyCloud()
    {
        // Thunder uses an opaque mid grey. Every other fluffy type uses white.
        var cloudColor = CloudType == CloudVisualType.Thunder ? Windows.UI.Color.FromArgb(255, 115, 115, 115) : Colors.White;

        // Core
        AddEllipse(CloudSize, CloudSize * 0.6, 0, 0, cloudColor, 1.0);
        
        // Fluff 1
        AddEllipse(CloudSize * 0.7, CloudSize * 0.45, -CloudSize * 0.2, -CloudSize * 0.1, cloudColor, 0.85);
        
        // Fluff 2
        AddEllipse(CloudSize * 0.5, CloudSize * 0.3, CloudSize * 0.18, -CloudSize * 0.13, cloudColor, 0.8);

        if (CloudLayer > 0)
        {
            AddEllipse(CloudSize * 0.4, CloudSize * 0.22, -CloudSize * 0.25, CloudSize * 0.08, cloudColor, 0.7);
        }
        if (CloudLayer > 1)
        {
            AddEllipse(CloudSize * 0.3, CloudSize * 0.15, CloudSize * 0.22, CloudSize * 0.12, cloudColor, 0.6);
        }
    }

    private void AddEllipse(double width, double height, double offsetX, double offsetY, Windows.UI.Color color, double opacity)
    {
        var el = new Ellipse
        {
            Width = width,
            Height = height,
            Fill = new SolidColorBrush(color) { Opacity = opacity },
        };
        // The offset is a render transform, so it moves the drawn ellipse without changing its
        // layout size. Negative values move it left or up.
        el.RenderTransform = new TranslateTransform { X = offsetX, Y = offsetY };
        LayoutRoot.Children.Add(el);
    }
}
