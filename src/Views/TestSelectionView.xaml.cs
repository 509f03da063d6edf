using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TestSelectionView : UserControl
    {
        public static readonly DependencyProperty TestCellOptionsProperty = DependencyProperty.Register(
            nameof(TestCellOptions),
            typeof(IReadOnlyList<TestCellOption>),
            typeof(TestSelectionView),
            new PropertyMetadata(null, OnTestCellOptionsChanged));

        public IReadOnlyList<TestCellOption>? TestCellOptions
        {
            get => (IReadOnlyList<TestCellOption>?)GetValue(TestCellOptionsProperty);
            set => SetValue(TestCellOptionsProperty, value);
        }

        public event EventHandler<int>? TestCellClicked;

        public TestSelectionView()
        {
            InitializeComponent();
        }

        private static void OnTestCellOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestSelectionView view)
            {
                // x:Bind with Mode=OneWay is only refreshed here, so the ItemsControl picks up a
                // newly assigned list.
                view.Bindings?.Update();
            }
        }

        // MARK: - Event Handlers

        private void OnTestCellClick(object sender, RoutedEventArgs e)
        {
            // Tag holds the bound TestCellOption itself (Tag="{x:Bind}"), so the cell can be
            // matched by reference without a separate index.
            if (sender is Button button && button.Tag is TestCellOption testCell)
            {
                // Check if user has access to this content
                if (testCell.RequiresFullAccess && !EntitlementService.Instance.HasFullAccess)
                {
                    // Check if entitlement status is resolved
                    if (!EntitlementService.Instance.IsEntitlementResolved)
                    {
                        // Entitlement unresolved - do nothing
                        return;
                    }

                    // Entitlement resolved but user doesn't have full access - route to purchase required view
                    EntitlementService.Instance.RouteLockedContentAttempt();
                    // Locked content never raises TestCellClicked; while entitlement is unresolved
                    // the tap is ignored entirely.
                    return;
                }

                var options = TestCellOptions;
                if (options != null)
                {
                    var idx = -1;
                    for (int i = 0; i < options.Count; i++)
                    {
                        // Matching is by reference, so a cell equal to another but not the same
                        // instance is not found and no event is raised.
                        if (ReferenceEquals(options[i], testCell)) { idx = i; break; }
                    }
                    if (idx >= 0)
                    {
                        // The event reports the cell's position in TestCellOptions, not the cell
                        // itself; listeners index into the same list.
                        TestCellClicked?.Invoke(this, idx);
                    }
                }
            }
        }

        private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update layout based on available width
            UpdateLayoutForSize(e.NewSize);
        }

        private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update layout based on available width
            UpdateLayoutForSize(e.NewSize);
        }

        private void UpdateLayoutForSize(Windows.Foundation.Size newSize)
        {
            UpdateGridLayout(newSize);
        }

        /// <summary>
        /// Handles when the ItemsControl is loaded and ready to calculate layout
        /// </summary>
        private void OnTestOptionsContainerLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded covers the first layout when no SizeChanged reaches the container with a
            // usable panel yet.
            var containerSize = new Windows.Foundation.Size(
                TestOptionsContainer.ActualWidth,
                TestOptionsContainer.ActualHeight
            );
            UpdateGridLayout(containerSize);
        }

        /// <summary>
        /// Updates the grid layout based on available container size.
        /// Uses 2 columns if there's sufficient width, otherwise uses 1 column.
        /// </summary>
        private void UpdateGridLayout(Windows.Foundation.Size containerSize)
        {
            // Before the items panel is realized there is no WrapGridPanel to size, so early calls
            // are no-ops.
            if (WrapGridPanel.FindIn(TestOptionsContainer) is not { } itemsGrid)
                return;

            // Calculate available width - use ActualWidth if available, otherwise use provided size
            var availableWidth = Math.Max(0, TestOptionsContainer.ActualWidth);
            // ActualWidth is zero before the first layout pass; the size passed by the caller is
            // used instead.
            if (availableWidth <= 0)
            {
                availableWidth = containerSize.Width;
            }

            // Account for padding
            const int horizontalPadding = 40; // 20px on each side
            const int minimumItemWidth = 200; // Minimum width for each item
            const int columnSpacing = 16; // Horizontal spacing between items
            // Clamped at zero so a very narrow width cannot yield a negative usable width.
            var usableWidth = Math.Max(0, availableWidth - horizontalPadding);

            // Check if we have enough space for 2 columns (2 items + spacing)
            var twoColumnWidth = (minimumItemWidth * 2) + columnSpacing;
            // Two columns need 200 + 16 + 200 = 416 usable pixels, i.e. a width of at least 456
            // with padding.
            if (usableWidth >= twoColumnWidth)
            {
                // Use 2 columns layout
                itemsGrid.MaximumRowsOrColumns = 2;
                
                // Calculate optimal item width for 2 columns
                var calculatedItemWidth = (usableWidth - columnSpacing) / 2;
                // Example: width 800 gives usable 760, so each item is (760 - 16) / 2 = 372 wide.
                itemsGrid.ItemWidth = Math.Max(minimumItemWidth, calculatedItemWidth);
            }
            else
            {
                // Use 1 column layout for smaller screens
                itemsGrid.MaximumRowsOrColumns = 1;
                
                // Use full available width for single column
                var singleColumnWidth = usableWidth - columnSpacing; // Account for some padding
                // One column is capped at 600 and floored at 200; example: width 300 gives usable
                // 260, 260 - 16 = 244 wide.
                itemsGrid.ItemWidth = Math.Max(minimumItemWidth, Math.Min(singleColumnWidth, 600));
            }

            // Ensure proper aspect ratio - height is auto-calculated by the items
            itemsGrid.ItemHeight = double.NaN; // Let WrapGridPanel calculate height automatically
            
            // Force layout refresh
            itemsGrid.InvalidateMeasure();
            // UpdateLayout forces a synchronous pass, and every size handler calls this method, so
            // one resize can run it more than once.
            itemsGrid.UpdateLayout();
        }

        /// <summary>
        /// Handles when the ItemsControl container size changes.
        /// This is the most reliable place to get the actual container dimensions.
        /// </summary>
        private void OnTestOptionsContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGridLayout(e.NewSize);
        }

        
    }
}
