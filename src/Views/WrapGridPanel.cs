using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Stands in for ItemsWrapGrid, which Uno does not implement: lays items out left to right in
/// equal ItemWidth x ItemHeight cells (NaN takes the largest item's size), wrapping after
/// MaximumRowsOrColumns items (-1: as many as fit).
/// </summary>
public sealed partial class WrapGridPanel : Panel
{
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(WrapGridPanel),
            new PropertyMetadata(double.NaN, OnLayoutPropertyChanged));

    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(WrapGridPanel),
            new PropertyMetadata(double.NaN, OnLayoutPropertyChanged));

    public static readonly DependencyProperty MaximumRowsOrColumnsProperty =
        DependencyProperty.Register(nameof(MaximumRowsOrColumns), typeof(int), typeof(WrapGridPanel),
            new PropertyMetadata(-1, OnLayoutPropertyChanged));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    public int MaximumRowsOrColumns
    {
        get => (int)GetValue(MaximumRowsOrColumnsProperty);
        set => SetValue(MaximumRowsOrColumnsProperty, value);
    }

    /// <summary>Only horizontal wrapping is laid out.</summary>
    public Orientation Orientation { get; set; } = Orientation.Horizontal;

    /// <summary>
    /// The items panel of <paramref name="owner"/>. Uno leaves ItemsControl.ItemsPanelRoot unset,
    /// so the visual tree is searched when it is null.
    /// </summary>
    public static WrapGridPanel? FindIn(ItemsControl owner)
    {
        return owner.ItemsPanelRoot as WrapGridPanel ?? FindDescendant(owner);
    }

    private static WrapGridPanel? FindDescendant(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if ((child as WrapGridPanel ?? FindDescendant(child)) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    private Size cellSize;
    private int columns = 1;
    private bool watchingViewer;

    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((WrapGridPanel)d).InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Like ItemsWrapGrid, wrap at the enclosing ScrollViewer's viewport when the width given is
        // unbounded (a ScrollViewer whose horizontal bar is not Disabled measures with infinity).
        if (double.IsInfinity(availableSize.Width) && FindScrollViewer(this) is { } viewer)
        {
            if (!watchingViewer)
            {
                // The viewport is known only after the viewer's first layout.
                viewer.SizeChanged += (_, _) => InvalidateMeasure();
                watchingViewer = true;
            }

            if (viewer.ViewportWidth > 0)
            {
                availableSize = new Size(viewer.ViewportWidth, availableSize.Height);
            }
        }

        var childConstraint = new Size(
            double.IsNaN(ItemWidth) ? availableSize.Width : ItemWidth,
            double.IsNaN(ItemHeight) ? double.PositiveInfinity : ItemHeight);

        double largestWidth = 0, largestHeight = 0;
        foreach (var child in Children)
        {
            child.Measure(childConstraint);
            largestWidth = Math.Max(largestWidth, child.DesiredSize.Width);
            largestHeight = Math.Max(largestHeight, child.DesiredSize.Height);
        }

        cellSize = new Size(
            double.IsNaN(ItemWidth) ? largestWidth : ItemWidth,
            double.IsNaN(ItemHeight) ? largestHeight : ItemHeight);

        columns = cellSize.Width > 0 && !double.IsInfinity(availableSize.Width)
            ? Math.Max(1, (int)Math.Floor(availableSize.Width / cellSize.Width))
            : Math.Max(1, Children.Count);
        if (MaximumRowsOrColumns > 0)
        {
            columns = Math.Min(columns, MaximumRowsOrColumns);
        }

        var rows = (Children.Count + columns - 1) / columns;
        var width = double.IsInfinity(availableSize.Width)
            ? cellSize.Width * Math.Min(columns, Math.Max(1, Children.Count))
            : availableSize.Width;
        return new Size(width, cellSize.Height * rows);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject element)
    {
        var parent = VisualTreeHelper.GetParent(element);
        return parent as ScrollViewer ?? (parent is null ? null : FindScrollViewer(parent));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (var i = 0; i < Children.Count; i++)
        {
            var column = i % columns;
            var row = i / columns;
            Children[i].Arrange(new Rect(column * cellSize.Width, row * cellSize.Height, cellSize.Width, cellSize.Height));
        }

        return finalSize;
    }
}
