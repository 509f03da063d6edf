/*
 * Shows a header and a set of secondary test options as a WinUI user control, and reports a back
 * request or a chosen subject through events. Assigning Options, directly or through SetOptions,
 * recomputes IsTBASSection and refreshes bindings. Outside the TBAS case it also queues a grid
 * layout pass on the dispatcher. That layout pass also runs on the options container's Loaded and
 * SizeChanged events and places each item container into a one- or two-column grid.
 * _layoutUpdating blocks re-entry while Grid.Row and Grid.Column are being written.
 */
namespace AFOQTTBASPrep.Views;

using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial class SecondaryTestSelectionView : UserControl
{
    public event EventHandler? NavigateBackRequested;
    /// <summary>
    /// Raised only after the full-access check in OnOptionClick passes, and it carries only the
    /// option's Subject.
    /// </summary>
    public event EventHandler<TestSubject>? OptionSelected;

    /// <summary>
    /// The default is an empty array, so Options reads as an empty list rather than null until
    /// something is assigned, and every change goes through OnOptionsChanged.
    /// </summary>
    public static readonly Microsoft.UI.Xaml.DependencyProperty OptionsProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(nameof(Options), typeof(IReadOnlyList<SecondaryTestSelectionCellOption>), typeof(SecondaryTestSelectionView), new Microsoft.UI.Xaml.PropertyMetadata(Array.Empty<SecondaryTestSelectionCellOption>(), OnOptionsChanged));

    public IReadOnlyList<SecondaryTestSelectionCellOption> Options
    {
        get => (IReadOnlyList<SecondaryTestSelectionCellOption>)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }
    
    public static readonly Microsoft.UI.Xaml.DependencyProperty HeaderTitleProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(nameof(HeaderTitle), typeof(string), typeof(SecondaryTestSelectionView), new Microsoft.UI.Xaml.PropertyMetadata("Select Test"));

    public string HeaderTitle
    {
        get => (string)GetValue(HeaderTitleProperty);
        set => SetValue(HeaderTitleProperty, value);
    }

    public static readonly Microsoft.UI.Xaml.DependencyProperty IsTBASSectionProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(nameof(IsTBASSection), typeof(bool), typeof(SecondaryTestSelectionView), new Microsoft.UI.Xaml.PropertyMetadata(false));

    public bool IsTBASSection
    {
        get => (bool)GetValue(IsTBASSectionProperty);
        // The setter is private because the value is always derived from Options in
        // UpdateIsTBASSection.
        private set => SetValue(IsTBASSectionProperty, value);
    }

    /// <summary>
    /// True only while UpdateOptionsLayout writes attached row and column values, so any layout
    /// call arriving meanwhile returns at once.
    /// </summary>
    private bool _layoutUpdating;

    public SecondaryTestSelectionView()
    {
        this.InitializeComponent();
    }

    private static void OnOptionsChanged(Microsoft.UI.Xaml.DependencyObject d, Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
    {
        // Assigning null fails the type pattern, so nothing is recomputed and no layout pass is
        // queued.
        if (d is SecondaryTestSelectionView view && e.NewValue is IReadOnlyList<SecondaryTestSelectionCellOption> newOptions)
        {
            view.UpdateIsTBASSection(newOptions);
            // IsTBASSection is set before bindings refresh, so bound elements see the flag that
            // matches the new options.
            view.Bindings?.Update();
            
            if (!view.IsTBASSection)
            {
                // Defer initial layout to ensure ActualWidth is valid
                view.DispatcherQueue.TryEnqueue(() =>
                {
                    view.UpdateOptionsLayout(new Windows.Foundation.Size(
                        view.SecondaryOptionsContainer.ActualWidth,
                        view.SecondaryOptionsContainer.ActualHeight));
                });
            }
        }
    }
    
    private void UpdateIsTBASSection(IReadOnlyList<SecondaryTestSelectionCellOption> options)
    {
        // True if at least one option is MTS, UAV or RCS; an empty list gives false.
        IsTBASSection = options.Any(opt => 
            opt.Subject == TestSubject.MTS || 
            opt.Subject == TestSubject.UAV || 
            opt.Subject == TestSubject.RCS);
    }

    public void SetOptions(string headerTitle, IReadOnlyList<SecondaryTestSelectionCellOption> options)
    {
        // The header is assigned first, so it is already current when the Options change callback
        // refreshes bindings.
        HeaderTitle = headerTitle;
        Options = options;
    }

    private void OnBackClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnOptionClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SecondaryTestSelectionCellOption option)
            return;

        // Locked options never raise OptionSelected. While entitlement is still unresolved the
        // click is dropped silently; once resolved, the attempt is routed to
        // RouteLockedContentAttempt instead.
        if (option.RequiresFullAccess && !EntitlementService.Instance.HasFullAccess)
        {
            if (!EntitlementService.Instance.IsEntitlementResolved)
                return;

            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        OptionSelected?.Invoke(this, option.Subject);
    }

    private void OnOptionsLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (!IsTBASSection)
        {
            UpdateOptionsLayout(new Windows.Foundation.Size(
                SecondaryOptionsContainer.ActualWidth,
                SecondaryOptionsContainer.ActualHeight));
        }
    }

    private void OnOptionsSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        if (!IsTBASSection)
        {
            UpdateOptionsLayout(e.NewSize);
        }
    }

    private void UpdateOptionsLayout(Windows.Foundation.Size containerSize)
    {
        if (_layoutUpdating)
            return;

        // Returns without changes until the items panel exists and is a Grid.
        if (SecondaryOptionsContainer.ItemsPanelRoot is not Grid grid) return;

        // Use the ItemsControl's actual width for consistent layout across different content
        double actualWidth = Math.Max(0, SecondaryOptionsContainer.ActualWidth);
        // Falls back to the size passed by the caller. If both widths are zero, no layout is done.
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0) return;

        int itemCount = SecondaryOptionsContainer.Items.Count;
        if (itemCount == 0) return;

        // Threshold: minimum width for 2 columns
        // Below this, use 1 column layout
        bool useTwoColumns = actualWidth >= 1032;
        int columns = useTwoColumns ? 2 : 1;
        
        // If only one item and we're using 2 columns, still use 1 column
        if (itemCount == 1)
        {
            columns = 1;
        }

        // Rows come from ceiling division. For example, 5 items at width 1100 give 2 columns and 3
        // rows, while at width 800 they give 1 column and 5 rows.
        int rows = (int)Math.Ceiling((double)itemCount / columns);

        // Clear and rebuild grid
        grid.RowDefinitions.Clear();
        for (int i = 0; i < rows; i++)
        {
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition
            {
                Height = Microsoft.UI.Xaml.GridLength.Auto
            });
        }

        grid.ColumnDefinitions.Clear();
        if (columns == 2)
        {
            // Each column gets half the measured width, so a width of 1100 yields two columns of
            // 550.
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else
        {
            // For 1 column, center it with a max width to maintain reasonable card size
            double desiredWidth = itemCount == 1 
                ? Math.Min(actualWidth, 516) // Single item: max width but centered
                : actualWidth; // Multiple items in single column: full width
            
            // A lone item at width 800 gets a 516-wide column. At width 400 it gets 400, because
            // the width is capped at the available space.
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(desiredWidth) });
        }

        // Center the grid horizontally
        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;

        // Update Grid.Row and Grid.Column for each container
        _layoutUpdating = true;
                // The finally block clears the flag even if setting a position throws, so later
                // layout passes are not blocked.
                try
                {
                    for (int i = 0; i < SecondaryOptionsContainer.Items.Count; i++)
                    {
                        // Items without a FrameworkElement container are skipped.
                        if (SecondaryOptionsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement container)
                        {
                            // With 2 columns, index 3 goes to row 1 (3 / 2) and column 1 (3 % 2).
                            Microsoft.UI.Xaml.Controls.Grid.SetRow(container, i / columns);
                            Microsoft.UI.Xaml.Controls.Grid.SetColumn(container, i % columns);
                        }
                    }
                }
                finally
                {
                    _layoutUpdating = false;
                }
    }
}
