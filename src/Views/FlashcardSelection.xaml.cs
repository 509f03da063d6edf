/*
 * A user control that shows flashcard subjects as a grid of clickable cells and resizes that grid
 * to fit the space it has. The cell list lives in a dependency property. It is reloaded from the
 * shared options when a view model is attached and whenever the entitlement service reports a
 * change. A click is handed to the view model if one is set; otherwise it goes through a lock
 * check and then navigates. Load and size events all lead into one routine that picks one or two
 * columns and a cell width.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// The visual content for the "Select Subjects" experience.
    /// </summary>
    public sealed partial class FlashcardSelection : UserControl
    {
        /// <summary>
        /// Stays null until SetViewModel or an entitlement change first runs RefreshFlashcardLocks.
        /// </summary>
        public static readonly DependencyProperty FlashcardCellOptionsProperty =
            DependencyProperty.Register(nameof(FlashcardCellOptions), typeof(IReadOnlyList<FlashcardCellOption>), typeof(FlashcardSelection), new PropertyMetadata(null));

        public FlashcardSelectionViewModel? ViewModel { get; private set; }

        public IReadOnlyList<FlashcardCellOption> FlashcardCellOptions
        {
            get => (IReadOnlyList<FlashcardCellOption>)GetValue(FlashcardCellOptionsProperty);
            set => SetValue(FlashcardCellOptionsProperty, value);
        }

        public FlashcardSelection()
        {
            InitializeComponent();

            // The singleton's event keeps a reference to this control until the Unloaded handler
            // removes it.
            EntitlementService.Instance.EntitlementChanged += OnEntitlementChanged;
            Unloaded += OnUnloaded;
        }

        public void SetViewModel(FlashcardSelectionViewModel viewModel)
        {
            ViewModel = viewModel;
            RefreshFlashcardLocks();
            // Cell grid sizing runs from OnFlashcardOptionsContainerLoaded /
            // layout updates — do not schedule a second Dispatcher pass here (duplicate
            // reflows before layout settles cause visible bounce).
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            EntitlementService.Instance.EntitlementChanged -= OnEntitlementChanged;
        }

        private void OnEntitlementChanged()
        {
            // SetValue on a dependency property must run on the UI thread, so the refresh is
            // queued on this control's dispatcher when one exists.
            if (DispatcherQueue != null)
            {
                DispatcherQueue.TryEnqueue(RefreshFlashcardLocks);
            }
            else
            {
                RefreshFlashcardLocks();
            }
        }

        /// <summary>
        /// Lock state is taken from each option's IsLocked, so re-reading the shared list picks up
        /// the current entitlement.
        /// </summary>
        private void RefreshFlashcardLocks() =>
            FlashcardCellOptions = SharedModels.FlashcardOptions;

        private void OnFlashcardCellClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is FlashcardCellOption cell)
            {
                // With a view model attached, it makes every decision; the lock check and
                // navigation below run only without one.
                if (ViewModel != null)
                {
                    ViewModel.SelectSubject(cell);
                    return;
                }

                // Either the cell's own flag or the service-wide flashcard lock blocks opening.
                if (cell.IsLocked || EntitlementService.Instance.IsFlashcardLocked())
                {
                    EntitlementService.Instance.RouteLockedContentAttempt();
                    return;
                }

                // If the current window is not a MainWindow, the click does nothing.
                if (App.CurrentWindow is MainWindow mainWindow)
                {
                    mainWindow.NavigateToFlashcardView(cell.SubjectIndex);
                }
            }
        }
        
        #region Responsive Grid Layout
        
        private void OnRootGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLayoutForSize(e.NewSize);
        }
        
        private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLayoutForSize(e.NewSize);
        }
        
        private void UpdateLayoutForSize(Windows.Foundation.Size newSize)
        {
            UpdateGridLayout(newSize);
        }
        
        /// <summary>
        /// First sizing pass, using the container's measured size once it is loaded.
        /// </summary>
        private void OnFlashcardOptionsContainerLoaded(object sender, RoutedEventArgs e)
        {
            var size = new Windows.Foundation.Size(
                FlashcardOptionsContainer.ActualWidth, 
                FlashcardOptionsContainer.ActualHeight);
            UpdateGridLayout(size);
        }

        private void UpdateGridLayout(Windows.Foundation.Size containerSize)
        {
            // With no wrap grid found, nothing changes until a later load or size event.
            if (WrapGridPanel.FindIn(FlashcardOptionsContainer) is not { } wrapGrid)
                return;
            
            // The container's own width wins; the event's size is used only while ActualWidth is
            // still zero.
            var availableWidth = Math.Max(0, FlashcardOptionsContainer.ActualWidth);
            if (availableWidth <= 0)
            {
                availableWidth = containerSize.Width;
            }
            
            const int horizontalPadding = 40;
            const int gap = 16;
            var usableWidth = Math.Max(0, availableWidth - horizontalPadding);
            const double minCellWidth = 200;
            
            // Example: width 500 gives usable 460, which is at least 416, so two columns of
            // (460-16)/2 = 222. Width 400 gives usable 360, so one column of 344. Width 200 gives
            // 144, which is raised to the 200 minimum.
            if (usableWidth >= minCellWidth * 2 + gap)
            {
                wrapGrid.MaximumRowsOrColumns = 2;
                var cellWidth = (usableWidth - gap) / 2;
                wrapGrid.ItemWidth = Math.Max(minCellWidth, cellWidth);
            }
            else
            {
                wrapGrid.MaximumRowsOrColumns = 1;
                var singleColumnWidth = usableWidth - gap;
                wrapGrid.ItemWidth = Math.Max(minCellWidth, Math.Min(singleColumnWidth, 600));
            }
            
            // NaN lets each cell's height follow its content.
            wrapGrid.ItemHeight = double.NaN;
            // Forces an immediate re-measure so the new widths take effect in this pass.
            wrapGrid.InvalidateMeasure();
            wrapGrid.UpdateLayout();
        }
        
        private void OnFlashcardOptionsContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGridLayout(e.NewSize);
        }
        
        #endregion
    }
}
