/*
 * Code-behind for a progress screen that shows five card lists (syllabus, test cards, MTS, UAV and
 * RCS) and switches between categories and sub-categories through tag-numbered buttons. Navigation
 * clicks, visibility changes and the Loaded event write the selection into the view model, load or
 * refresh its data, and then re-run the card layouts. Each card list has its own layout method
 * that rebuilds the rows and columns of the list's Grid items panel for the current width and
 * places every realized item container in a cell. Layouts are triggered by container Loaded and
 * SizeChanged events, by view-model collection changes (queued on the dispatcher) and by
 * UpdateAllLayouts after data loads. The public Get* methods turn the current category and
 * sub-category into brushes and Visibility values for the markup.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Views.Controls;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views;

public sealed partial class UserProgressView : UserControl
{
    /// <summary>
    /// Created once with the view and also set as the DataContext, so markup and code-behind read
    /// the same instance.
    /// </summary>
    public UserProgressViewModel ViewModel { get; } = new UserProgressViewModel();

    /// <summary>
    /// Set on the first Loaded event so InitializeAsync runs from that handler only once, even if
    /// Loaded fires again when the control re-enters the visual tree.
    /// </summary>
    private bool viewLoaded;
    /// <summary>
    /// Each of these five flags is true only while its matching layout method is placing item
    /// containers. A call that arrives during that loop returns at once instead of clearing and
    /// rebuilding the grid definitions in the middle of the loop.
    /// </summary>
    private bool _syllabusLayoutUpdating;
    private bool _testCardsLayoutUpdating;
    private bool _mtsLayoutUpdating;
    private bool _uavLayoutUpdating;
    private bool _rcsLayoutUpdating;

    public UserProgressView()
    {
        InitializeComponent();
        DataContext = ViewModel;
        RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnVisibilityPropertyChanged);
        // The subscription is never removed, so it lives as long as the view model, which this
        // view owns.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A replaced collection has to be laid out again, but its item containers may not exist
        // yet at this moment. Queuing the call on the view's DispatcherQueue runs it later on the
        // UI thread; if TryEnqueue returns false the layout is skipped and waits for the next size
        // or load event.
        switch (e.PropertyName)
        {
            case nameof(UserProgressViewModel.SyllabusTracks):
                DispatcherQueue.TryEnqueue(() => UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight)));
                break;
            case nameof(UserProgressViewModel.CurrentTestCards):
                DispatcherQueue.TryEnqueue(() => UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight)));
                break;
            case nameof(UserProgressViewModel.MtsTests):
                DispatcherQueue.TryEnqueue(() => UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight)));
                break;
            case nameof(UserProgressViewModel.UavTests):
                DispatcherQueue.TryEnqueue(() => UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight)));
                break;
            case nameof(UserProgressViewModel.RcsTests):
                DispatcherQueue.TryEnqueue(() => UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight)));
                break;
        }
    }

    public async Task RefreshAsync()
    {
        // Picks the first-time setup or a plain refresh from the view model's own IsInitialized
        // flag, then lays out all five lists against whatever items are loaded.
        if (!ViewModel.IsInitialized)
        {
            await ViewModel.InitializeAsync();
        }
        else
        {
            await ViewModel.RefreshAsync();
        }

        UpdateAllLayouts();
    }

    public async Task RestoreSavedNavigationStateAsync()
    {
        // Test data is loaded only when a saved navigation state was actually restored.
        // Bindings.Update then re-evaluates the compiled x:Bind bindings, so the restored category
        // and sub-category reach the visibility and brush functions before the lists are laid out.
        if (ViewModel.RestoreSavedNavigationState())
        {
            await ViewModel.LoadTestDataAsync();
        }

        Bindings.Update();
        UpdateAllLayouts();
    }

    /// <summary>
    /// This async void callback runs on every Visibility change. Because of the check below, only a
    /// change to Visible does any work.
    /// </summary>
    private async void OnVisibilityPropertyChanged(DependencyObject sender, DependencyProperty dp)
    {
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        // A restored state always reloads. Without a restore, the Syllabus category skips
        // LoadTestDataAsync and the other categories load. In both cases the bindings and layouts
        // are refreshed afterwards.
        if (ViewModel.RestoreSavedNavigationState())
        {
            await ViewModel.LoadTestDataAsync();
        }
        else if (ViewModel.CurrentCategory != UserProgressCategory.Syllabus)
        {
            await ViewModel.LoadTestDataAsync();
        }

        Bindings.Update();
        UpdateAllLayouts();
    }

    private async void OnUserProgressViewLoaded(object sender, RoutedEventArgs e)
    {
        if (!viewLoaded)
        {
            viewLoaded = true;
            // The flag is set before the await, so a second Loaded event during initialization
            // does not start InitializeAsync again.
            await ViewModel.InitializeAsync();
        }

        // Runs on every Loaded event, including the first one after initialization has finished.
        UpdateAllLayouts();
    }

    public SolidColorBrush GetNavigationForeground(UserProgressCategory currentCategory, int buttonIndex)
    {
        // The button index is cast to the enum and compared with the current category. For
        // example, button index 0 gets the selected brush only when the current category's numeric
        // value is 0. The `as` cast yields null if the resource is not a SolidColorBrush.
        return currentCategory == (UserProgressCategory)buttonIndex
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    public SolidColorBrush GetPartialTestScoresSubNavigationForeground(PartialTestScoresSubCategory currentSubCategory, int buttonIndex)
    {
        // Works the same way as GetNavigationForeground, but for the partial-test-scores
        // sub-category buttons.
        return currentSubCategory == (PartialTestScoresSubCategory)buttonIndex
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    public SolidColorBrush GetSimulatorTestScoresSubNavigationForeground(SimulatorTestScoresSubCategory currentSubCategory, int buttonIndex)
    {
        // Works the same way as GetNavigationForeground, but for the simulator-test-scores
        // sub-category buttons.
        return currentSubCategory == (SimulatorTestScoresSubCategory)buttonIndex
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    public Visibility GetCategoryVisibility(UserProgressCategory currentCategory, int categoryIndex)
    {
        // Shows only the panel whose index equals the current category's numeric value and
        // collapses every other panel.
        return currentCategory == (UserProgressCategory)categoryIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility GetSecondaryNavigationVisibility(UserProgressCategory currentCategory)
    {
        // The second row of navigation is shown only for the two score categories that have
        // sub-categories.
        return currentCategory == UserProgressCategory.SimulatorTestScores || currentCategory == UserProgressCategory.PartialTestScores
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public Visibility GetGenericTestCardsVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        // The result depends only on the category: the generic test cards are shown for
        // PartialTestScores, whatever the simulator sub-category is.
        return category != UserProgressCategory.PartialTestScores ? Visibility.Collapsed : Visibility.Visible;
    }

    public Visibility GetMTSSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        // This and the next two methods show a section only when the category is
        // SimulatorTestScores and the sub-category matches: MTSScores here, UAVScores for UAV and
        // CockpitScores for RCS.
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.MTSScores
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public Visibility GetUAVSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.UAVScores
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public Visibility GetRCSSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.CockpitScores
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ResetMainContentScroll()
    {
        // Scrolls to the top with animation disabled, so each new category opens at its start. The
        // null-conditional skips the call if the ScrollViewer is not available.
        MainContentScrollViewer?.ChangeView(null, 0, null, true);
    }

    private void OnNavigationButtonClick(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string holding an integer is acted on; other senders are
        // ignored. The number is cast straight to the enum, so each tag must equal the numeric
        // value of a category.
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        if (!int.TryParse(tag, out var newIndex))
        {
            return;
        }

        ViewModel.CurrentCategory = (UserProgressCategory)newIndex;
        ResetMainContentScroll();

        // Syllabus goes through RefreshAsync, which initializes or refreshes the view model and
        // lays out all lists. The call is not awaited, so the handler returns at once.
        if (ViewModel.CurrentCategory == UserProgressCategory.Syllabus)
        {
            _ = RefreshAsync();
            return;
        }

        // The data load is started without awaiting, so the layout below uses the items that are
        // present now. A later replacement of CurrentTestCards is laid out again through
        // OnViewModelPropertyChanged.
        _ = ViewModel.LoadTestDataAsync();
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
    }

    private void OnPartialTestScoresSecondaryNavigationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        if (!int.TryParse(tag, out var newIndex))
        {
            return;
        }

        // The category is set together with the sub-category, so a sub-button click also selects
        // its parent category. This path does not reload data and only lays out the shared
        // test-cards list.
        ViewModel.CurrentCategory = UserProgressCategory.PartialTestScores;
        ViewModel.CurrentPartialTestScoresSubCategory = (PartialTestScoresSubCategory)newIndex;
        ResetMainContentScroll();
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
    }

    private void OnSimulatorTestScoresSecondaryNavigationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        if (!int.TryParse(tag, out var newIndex))
        {
            return;
        }

        ViewModel.CurrentCategory = UserProgressCategory.SimulatorTestScores;
        ViewModel.CurrentSimulatorTestScoresSubCategory = (SimulatorTestScoresSubCategory)newIndex;
        ResetMainContentScroll();

        // Only the list for the selected section is laid out. The call is queued, so it runs after
        // this handler returns. A section that was collapsed until now reports zero width and the
        // layout returns unchanged; the section's SizeChanged handler then lays it out once it has
        // a real size.
        if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.UAVScores)
        {
            DispatcherQueue.TryEnqueue(() => UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight)));
        }
        else if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.MTSScores)
        {
            DispatcherQueue.TryEnqueue(() => UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight)));
        }
        else if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.CockpitScores)
        {
            DispatcherQueue.TryEnqueue(() => UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight)));
        }
        else
        {
            DispatcherQueue.TryEnqueue(() => UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight)));
        }
    }

    /// <summary>
    /// Each list has a Loaded and SizeChanged pair. Loaded handles the first layout once the items
    /// panel exists, and SizeChanged repeats the layout with the new size whenever the width
    /// crosses or moves within the column breakpoint.
    /// </summary>
    private void OnSyllabusCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight));
    }

    private void OnSyllabusCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // NewSize is used only as a fallback; the layout method prefers the container's
        // ActualWidth.
        UpdateSyllabusCardsLayout(e.NewSize);
    }

    private void OnTestCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        // Handlers for the shared test-cards list, which the partial-score panel and the
        // non-section simulator sub-categories use.
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
    }

    private void OnTestCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTestCardsLayout(e.NewSize);
    }

    private void OnMTSCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        // Handlers for the MTS, UAV and RCS lists follow the same Loaded and SizeChanged pattern.
        UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight));
    }

    private void OnMTSCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMtsCardsLayout(e.NewSize);
    }

    private void OnUAVCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight));
    }

    private void OnUAVCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateUAVCardsLayout(e.NewSize);
    }

    private void OnRCSCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight));
    }

    private void OnRCSCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRcsCardsLayout(e.NewSize);
    }

    private void UpdateSyllabusCardsLayout(Windows.Foundation.Size containerSize)
    {
        // Returns if a layout of this list is already placing containers. The flag is set only
        // later, around the placement loop.
        if (_syllabusLayoutUpdating)
            return;

        // Does nothing until the items panel exists and is a Grid, for example before the list's
        // template has been applied.
        if (SyllabusCardsContainer.ItemsPanelRoot is not Grid grid)
            return;

        // ActualWidth is preferred. The passed size is used only when ActualWidth is zero, and a
        // width that is still zero (for example a collapsed list) ends the layout with no change.
        var actualWidth = Math.Max(0, SyllabusCardsContainer.ActualWidth);
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0)
            return;

        var count = SyllabusCardsContainer.Items.Count;
        if (count == 0)
            return;

        // With 892 or more pixels there are two columns, otherwise one. A single card always gets
        // one column. Example: width 1000 and 5 cards gives 2 columns and Ceiling(5 / 2.0) = 3
        // auto-height rows.
        var columnCount = actualWidth >= 892 ? 2 : 1;
        if (count == 1) columnCount = 1;

        var rowCount = (int)Math.Ceiling(count / (double)columnCount);

        // The row and column definitions are rebuilt from scratch on every call, so the row count
        // always follows the current item count.
        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        grid.ColumnDefinitions.Clear();
        // Two columns split the width evenly: 1000 gives 500 and 500.
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
        }
        else if (count == 1)
        {
            // A lone card is capped at 446 pixels: width 1000 gives a 446-pixel column, and width
            // 300 gives 300.
            var cardWidth = Math.Min(actualWidth, 446);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });
        }

        // Centering matters most for the capped single column, which can be narrower than the
        // container.
        grid.HorizontalAlignment = HorizontalAlignment.Center;

        _syllabusLayoutUpdating = true;
        try
        {
            // Items fill the grid row by row. With 2 columns, index 4 goes to row 4 / 2 = 2 and
            // column 4 % 2 = 0. ContainerFromIndex returns null for items without a generated
            // container; those are skipped and keep their previous cell.
            for (var i = 0; i < SyllabusCardsContainer.Items.Count; i++)
            {
                if (SyllabusCardsContainer.ContainerFromIndex(i) is not FrameworkElement container)
                    continue;

                var targetRow = i / columnCount;
                var targetColumn = i % columnCount;
                Grid.SetRow(container, targetRow);
                Grid.SetColumn(container, targetColumn);
            }
        }
        finally
        {
            // Resetting the flag in finally matters: if it stayed true after an exception, every
            // later call would return at the first check and the list would never be laid out
            // again.
            _syllabusLayoutUpdating = false;
        }
    }

    private void UpdateTestCardsLayout(Windows.Foundation.Size containerSize)
    {
        // Same algorithm as the syllabus layout (892-pixel two-column breakpoint, 446-pixel cap
        // for one card, row-major placement), applied to the shared test-cards list and its own
        // guard flag.
        if (_testCardsLayoutUpdating)
            return;

        if (TestCardsContainer.ItemsPanelRoot is not Grid grid)
            return;

        var actualWidth = Math.Max(0, TestCardsContainer.ActualWidth);
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0)
            return;

        // An empty list returns before the definitions are cleared, so the previous rows and
        // columns remain in the Grid.
        var count = TestCardsContainer.Items.Count;
        if (count == 0)
            return;

        var columnCount = actualWidth >= 892 ? 2 : 1;
        if (count == 1) columnCount = 1;

        var rowCount = (int)Math.Ceiling(count / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
        }
        else if (count == 1)
        {
            var cardWidth = Math.Min(actualWidth, 446);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = HorizontalAlignment.Center;

        _testCardsLayoutUpdating = true;
        try
        {
            // The loop re-reads Items.Count, matching the count used for the row definitions
            // unless the items change during the loop.
            for (var i = 0; i < TestCardsContainer.Items.Count; i++)
            {
                if (TestCardsContainer.ContainerFromIndex(i) is not FrameworkElement container)
                    continue;

                var targetRow = i / columnCount;
                var targetColumn = i % columnCount;
                Grid.SetRow(container, targetRow);
                Grid.SetColumn(container, targetColumn);
            }
        }
        finally
        {
            _testCardsLayoutUpdating = false;
        }
    }

    private void UpdateMtsCardsLayout(Windows.Foundation.Size containerSize)
    {
        // Same algorithm again for the MTS list, with its own guard flag, so laying out one list
        // never blocks another.
        if (_mtsLayoutUpdating)
            return;

        if (MTSCardsContainer.ItemsPanelRoot is not Grid grid)
            return;

        var actualWidth = Math.Max(0, MTSCardsContainer.ActualWidth);
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0)
            return;

        var count = MTSCardsContainer.Items.Count;
        if (count == 0)
            return;

        // Example: a 900-pixel MTS list with 3 cards gets 2 columns of 450 pixels and 2 rows, and
        // the third card lands at row 1, column 0.
        var columnCount = actualWidth >= 892 ? 2 : 1;
        if (count == 1) columnCount = 1;

        var rowCount = (int)Math.Ceiling(count / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
        }
        else if (count == 1)
        {
            var cardWidth = Math.Min(actualWidth, 446);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = HorizontalAlignment.Center;

        _mtsLayoutUpdating = true;
        try
        {
            for (var i = 0; i < MTSCardsContainer.Items.Count; i++)
            {
                if (MTSCardsContainer.ContainerFromIndex(i) is not FrameworkElement container)
                    continue;

                var targetRow = i / columnCount;
                var targetColumn = i % columnCount;
                Grid.SetRow(container, targetRow);
                Grid.SetColumn(container, targetColumn);
            }
        }
        finally
        {
            _mtsLayoutUpdating = false;
        }
    }

    private void UpdateUAVCardsLayout(Windows.Foundation.Size containerSize)
    {
        // Same algorithm for the UAV list and its guard flag.
        if (_uavLayoutUpdating)
            return;

        if (UAVCardsContainer.ItemsPanelRoot is not Grid grid)
            return;

        var actualWidth = Math.Max(0, UAVCardsContainer.ActualWidth);
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0)
            return;

        var count = UAVCardsContainer.Items.Count;
        if (count == 0)
            return;

        // Example: a 700-pixel UAV list with 4 cards stays at one 700-pixel column with 4 rows,
        // because 700 is below 892.
        var columnCount = actualWidth >= 892 ? 2 : 1;
        if (count == 1) columnCount = 1;

        var rowCount = (int)Math.Ceiling(count / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
        }
        else if (count == 1)
        {
            var cardWidth = Math.Min(actualWidth, 446);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = HorizontalAlignment.Center;

        _uavLayoutUpdating = true;
        try
        {
            for (var i = 0; i < UAVCardsContainer.Items.Count; i++)
            {
                if (UAVCardsContainer.ContainerFromIndex(i) is not FrameworkElement container)
                    continue;

                var targetRow = i / columnCount;
                var targetColumn = i % columnCount;
                Grid.SetRow(container, targetRow);
                Grid.SetColumn(container, targetColumn);
            }
        }
        finally
        {
            _uavLayoutUpdating = false;
        }
    }

    private void UpdateRcsCardsLayout(Windows.Foundation.Size containerSize)
    {
        // Same algorithm for the RCS list and its guard flag.
        if (_rcsLayoutUpdating)
            return;

        if (RCSCardsContainer.ItemsPanelRoot is not Grid grid)
            return;

        var actualWidth = Math.Max(0, RCSCardsContainer.ActualWidth);
        if (actualWidth <= 0)
        {
            actualWidth = containerSize.Width;
        }
        if (actualWidth <= 0)
            return;

        var count = RCSCardsContainer.Items.Count;
        if (count == 0)
            return;

        // Example: an RCS list with one card at 1200 pixels is forced to one column capped at 446
        // pixels, centered in the container.
        var columnCount = actualWidth >= 892 ? 2 : 1;
        if (count == 1) columnCount = 1;

        var rowCount = (int)Math.Ceiling(count / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (var i = 0; i < rowCount; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth / 2) });
        }
        else if (count == 1)
        {
            var cardWidth = Math.Min(actualWidth, 446);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = HorizontalAlignment.Center;

        _rcsLayoutUpdating = true;
        try
        {
            for (var i = 0; i < RCSCardsContainer.Items.Count; i++)
            {
                if (RCSCardsContainer.ContainerFromIndex(i) is not FrameworkElement container)
                    continue;

                var targetRow = i / columnCount;
                var targetColumn = i % columnCount;
                Grid.SetRow(container, targetRow);
                Grid.SetColumn(container, targetColumn);
            }
        }
        finally
        {
            _rcsLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Lays out all five lists, including hidden ones. A hidden list usually reports zero width, so
    /// its layout returns early, and its SizeChanged handler lays it out once it becomes visible.
    /// </summary>
    private void UpdateAllLayouts()
    {
        UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight));
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
        UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight));
        UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight));
        UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight));
    }
}
