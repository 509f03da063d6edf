/*
 * Code-behind for a user progress screen that shows score cards in several sections (syllabus,
 * generic test cards, MTS, UAV, RCS and full tests) and lets the user switch between categories
 * and sub-categories. Navigation clicks and visibility changes set the category on the view model
 * and ask it to load test data, then refresh the x:Bind bindings and rebuild the card grids. Each
 * section is an items control whose panel is a Grid, and a matching Update…Layout method gives
 * that Grid one or two columns based on its width and places every item container in a cell. The
 * layouts run again when a container loads or resizes, when the view model reports a replaced
 * collection, and after any data reload. Paused full-test cards route their Continue events
 * through an entitlement gate before the main window resumes the run.
 */
using AFOQTTBASPrep.Models;
using TbasRunGateResult = AFOQTTBASPrep.Services.TBASRun.TbasRunHost.GateResult;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace AFOQTTBASPrep.Views;

public sealed partial class UserProgressView : UserControl
{
    /// <summary>
    /// Set once, on the first Loaded event, before the view model is initialized. Until it is set,
    /// data-change notifications from the app are ignored.
    /// </summary>
    private bool viewLoaded;
    /// <summary>
    /// Re-entry guards, one per card section. Each is true only while its Update…Layout method is
    /// assigning Grid rows and columns, so a nested call to that same method during the assignment
    /// returns at once.
    /// </summary>
    private bool _syllabusLayoutUpdating;
    private bool _testCardsLayoutUpdating;
    private bool _mtsLayoutUpdating;
    private bool _uavLayoutUpdating;
    private bool _rcsLayoutUpdating;
    private bool _fullTestsLayoutUpdating;
    
    /// <summary>
    /// Created with the control and also set as its DataContext. The layout, visibility and
    /// navigation methods below all read or change its category state.
    /// </summary>
    public UserProgressViewModel ViewModel { get; } = new UserProgressViewModel();
    /// <summary>
    /// Initializes a new instance of the UserProgressView class.
    /// </summary>
    public UserProgressView()
    {
        // The DataContext is set after InitializeComponent. A Visibility callback is registered
        // because the view loads data each time it becomes visible, not only on Loaded. The view
        // also subscribes to the app-wide data-changed event.
        InitializeComponent();
        DataContext = ViewModel;
        RegisterPropertyChangedCallback(VisibilityProperty, OnVisibilityPropertyChanged);
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        App.UserProgressDataChanged += OnUserProgressDataChanged;
    }

    /// <summary>
    /// Reloads the current category after the app reports changed progress data. It does nothing
    /// before the first Loaded event, while the view is hidden, or when no category is selected,
    /// because no card list is on screen to refresh in those cases.
    /// </summary>
    private async void OnUserProgressDataChanged()
    {
        if (!viewLoaded || Visibility != Visibility.Visible || ViewModel.CurrentCategory == UserProgressCategory.None)
        {
            return;
        }

        try
        {
            // showLoading is false, so the reload happens without the view model's loading state.
            // The bindings are then re-evaluated, and the grids are rebuilt for the new item
            // counts.
            await ViewModel.LoadTestDataAsync(showLoading: false);
            Bindings.Update();
            UpdateAllLayouts();
        }
        catch (Exception ex)
        {
            // A failed reload is only logged. Because this is an async void handler, an escaping
            // exception would not return to the code that raised the event.
            System.Diagnostics.Debug.WriteLine($"Failed to refresh UserProgressView after import: {ex}");
        }
    }

    /// <summary>
    /// Each card collection is bound to one items control. When the view model replaces a
    /// collection, the matching section is laid out again for its new item count, and property
    /// names not listed here are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(UserProgressViewModel.CurrentTestCards):
                // The layout is queued on the dispatcher so it runs on a later turn of the UI
                // thread, not inside the change notification. That gives the items control time to
                // create containers for the new items before ContainerFromIndex is called.
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
                });
                break;
            case nameof(UserProgressViewModel.UavTests):
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight));
                });
                break;
            case nameof(UserProgressViewModel.MtsTests):
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight));
                });
                break;
            case nameof(UserProgressViewModel.RcsTests):
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight));
                });
                break;
            case nameof(UserProgressViewModel.SyllabusTracks):
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight));
                });
                break;
            case nameof(UserProgressViewModel.FullTestsGridItems):
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateFullTestsCardsLayout(new Windows.Foundation.Size(FullTestsCardsContainer.ActualWidth, FullTestsCardsContainer.ActualHeight));
                });
                break;
        }
    }

    /// <summary>
    /// Continue handler for a paused full AFOQT card. The run id comes from the card that raised
    /// the event, and the view model resolves it to its own paused-run entry. If either is missing,
    /// nothing happens.
    /// </summary>
    private void OnPausedFullAfoqtRunContinue(object? sender, EventArgs e)
    {
        var runId = (sender as FullAfoqtPausedRunCard)?.RunState?.RunId;
        if (runId == null) return;
        var card = ViewModel.PausedFullAfoqtRunFor(runId);
        if (card == null) return;
        // Resuming is allowed only when the TBAS run gate returns Allowed. Any other result goes
        // to the entitlement service's locked-content route instead.
        if (Services.TBASRun.TbasRunHost.CheckAtTap() != TbasRunGateResult.Allowed)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }
        ((App.CurrentWindow as MainWindow))?.ResumeFullAfoqtRunFromUserProgress(card);
    }

    /// <summary>
    /// Continue handler for a paused full TBAS run. It checks three things in order: the run exists
    /// in the view model, the gate allows it, and TbasRunHost reports no incompatibility reason for
    /// the saved run. Only then does the main window resume the run.
    /// </summary>
    private async void OnPausedFullTbasRunContinue(object? sender, EventArgs e)
    {
        var runId = (sender as FullTbasPausedRunCard)?.RunState?.RunId;
        if (runId == null) return;
        var run = ViewModel.PausedRunFor(runId);
        if (run == null) return;

        if (Services.TBASRun.TbasRunHost.CheckAtTap() != TbasRunGateResult.Allowed)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }
        // A non-null reason means this saved run cannot be continued by the running app. The user
        // sees a dialog, and the run is not resumed.
        if (Services.TBASRun.TbasRunHost.IncompatibilityReason(run) != null)
        {
            await ShowFullTbasContinueRefusedAsync("Update the app to continue this test.");
            return;
        }

        (App.CurrentWindow as MainWindow)?.ResumeFullTbasRunFromUserProgress(run);
    }

    /// <summary>
    /// Shows a one-button dialog with the given message. XamlRoot ties the ContentDialog to this
    /// view's window, which WinUI requires before ShowAsync can display it.
    /// </summary>
    private async System.Threading.Tasks.Task ShowFullTbasContinueRefusedAsync(string message)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Continue",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // A failure to show the dialog, for example while another ContentDialog is already
            // open, is only logged, so the refusal never throws into the Continue handler.
            System.Diagnostics.Debug.WriteLine($"Failed to show FullTBAS continue refusal: {ex}");
        }
    }


    /// <summary>
    /// Public refresh entry point. The first call initializes the view model and later calls
    /// refresh it. The layouts are rebuilt afterwards in both cases, because the item counts may
    /// have changed.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!ViewModel.IsInitialized)
            await ViewModel.InitializeAsync();
        else
            await ViewModel.RefreshAsync();
        UpdateAllLayouts();
    }

    /// <summary>
    /// Reloads data only when the view model actually restored saved navigation state. Bindings and
    /// layouts are refreshed either way, so the view matches whatever state the view model now
    /// holds.
    /// </summary>
    public async Task RestoreSavedNavigationStateAsync()
    {
        if (ViewModel.RestoreSavedNavigationState())
        {
            await ViewModel.LoadTestDataAsync(showLoading: false);
        }

        Bindings.Update();
        UpdateAllLayouts();
    }
    
    /// <summary>
    /// Called on every change of Visibility, and the hidden case returns at once. Restored
    /// navigation state takes priority. Without it, the current non-None category is reloaded so
    /// that cards shown again are not stale.
    /// </summary>
    private async void OnVisibilityPropertyChanged(DependencyObject sender, DependencyProperty dp)
    {
        if (Visibility != Visibility.Visible)
            return;

        if (ViewModel.RestoreSavedNavigationState())
        {
            await ViewModel.LoadTestDataAsync(showLoading: false);
        }
        else if (ViewModel.CurrentCategory != UserProgressCategory.None)
        {
            await ViewModel.LoadTestDataAsync(showLoading: false);
        }

        Bindings.Update();
        UpdateAllLayouts();
    }
    
    /// <summary>
    /// Loaded can be raised more than once for the same control. The viewLoaded flag is set before
    /// the await, so the view model is initialized only on the first event, while the layouts are
    /// rebuilt each time.
    /// </summary>
    private async void OnUserProgressViewLoaded(object sender, RoutedEventArgs e)
    {
        if (!viewLoaded)
        {
            viewLoaded = true;
            await ViewModel.InitializeAsync();
        }
        UpdateAllLayouts();
    }
    
    /// <summary>
    /// Compares the current category with the index of a navigation button, which is cast to the
    /// enum. The selected and unselected brushes come from application resources, and a resource
    /// that is not a SolidColorBrush gives null.
    /// </summary>
    public SolidColorBrush GetNavigationForeground(UserProgressCategory currentCategory, int buttonIndex)
    {
        return currentCategory == (UserProgressCategory)buttonIndex 
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush 
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    /// <summary>
    /// Same selected/unselected brush choice as GetNavigationForeground, applied to the
    /// partial-test-scores sub-navigation buttons.
    /// </summary>
    public SolidColorBrush GetPartialTestScoresSubNavigationForeground(PartialTestScoresSubCategory currentSubCategory, int buttonIndex)
    {
        return currentSubCategory == (PartialTestScoresSubCategory)buttonIndex
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    /// <summary>
    /// Same brush choice again, for the simulator-test-scores sub-navigation buttons.
    /// </summary>
    public SolidColorBrush GetSimulatorTestScoresSubNavigationForeground(SimulatorTestScoresSubCategory currentSubCategory, int buttonIndex)
    {
        return currentSubCategory == (SimulatorTestScoresSubCategory)buttonIndex
            ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
            : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
    }

    /// <summary>
    /// Shows the content panel whose index matches the current category and collapses every other
    /// panel.
    /// </summary>
    public Visibility GetCategoryVisibility(UserProgressCategory currentCategory, int categoryIndex)
    {
        return currentCategory == (UserProgressCategory)categoryIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The second navigation row is visible only for the two categories that have sub-categories:
    /// partial test scores and simulator test scores.
    /// </summary>
    public Visibility GetSecondaryNavigationVisibility(UserProgressCategory currentCategory)
    {
        return currentCategory == UserProgressCategory.PartialTestScores
            || currentCategory == UserProgressCategory.SimulatorTestScores
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// The generic test-card list is shown only under partial test scores. The simulator
    /// sub-category passed in does not change the result.
    /// </summary>
    public Visibility GetGenericTestCardsVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.PartialTestScores ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The MTS, UAV and RCS sections each need the simulator category together with their own
    /// sub-category, so at most one of the three is visible at a time.
    /// </summary>
    public Visibility GetMTSSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.MTSScores ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility GetUAVSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.UAVScores ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility GetRCSSectionVisibility(UserProgressCategory category, SimulatorTestScoresSubCategory simulatorSub)
    {
        return category == UserProgressCategory.SimulatorTestScores && simulatorSub == SimulatorTestScoresSubCategory.CockpitScores ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Jumps the main scroll viewer to the top without animation, keeping the horizontal offset and
    /// zoom. The null check covers the case where the viewer has not been created yet.
    /// </summary>
    private void ResetMainContentScroll()
    {
        MainContentScrollViewer?.ChangeView(null, 0, null, disableAnimation: true);
    }
    
    /// <summary>
    /// The button's Tag holds the category index as text. A click whose sender is not a Button, or
    /// whose Tag is not a parsable integer, is ignored.
    /// </summary>
    private void OnNavigationButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string tag && int.TryParse(tag, out int categoryIndex))
        {
            ViewModel.CurrentCategory = (UserProgressCategory)categoryIndex;
            ResetMainContentScroll();
            
            if (ViewModel.CurrentCategory == UserProgressCategory.None)
            {
                // The None category goes through RefreshAsync, which initializes or refreshes the
                // view model and then rebuilds every layout.
                RefreshAsync();
            }
            else
            {
                // This call is not awaited, so the layouts below use the items already present. If
                // the load replaces a bound collection, OnViewModelPropertyChanged lays that
                // section out again.
                ViewModel.LoadTestDataAsync(showLoading: false);
                
                if (ViewModel.CurrentCategory == UserProgressCategory.FullTests)
                {
                    // The full-tests grid is laid out on a later dispatcher turn, while the
                    // generic test-card grid is laid out right away.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        UpdateFullTestsCardsLayout(new Windows.Foundation.Size(FullTestsCardsContainer.ActualWidth, FullTestsCardsContainer.ActualHeight));
                    });
                }
                else
                {
                    UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
                }
            }
        }
    }

    /// <summary>
    /// Also sets the main category, so a sub-navigation click always lands on partial test scores.
    /// The sub-category comes from the button's numeric Tag, and the generic card grid is then laid
    /// out.
    /// </summary>
    private void OnPartialTestScoresSecondaryNavigationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag || !int.TryParse(tag, out var subCategoryIndex))
            return;

        ViewModel.CurrentCategory = UserProgressCategory.PartialTestScores;
        ViewModel.CurrentPartialTestScoresSubCategory = (PartialTestScoresSubCategory)subCategoryIndex;
        ResetMainContentScroll();
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
    }

    /// <summary>
    /// Also sets the main category, so a sub-navigation click always lands on simulator test
    /// scores. Only the grid of the chosen section is laid out, on a later dispatcher turn.
    /// </summary>
    private void OnSimulatorTestScoresSecondaryNavigationClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag || !int.TryParse(tag, out var subCategoryIndex))
            return;

        ViewModel.CurrentCategory = UserProgressCategory.SimulatorTestScores;
        ViewModel.CurrentSimulatorTestScoresSubCategory = (SimulatorTestScoresSubCategory)subCategoryIndex;
        ResetMainContentScroll();

        if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.UAVScores)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight));
            });
        }
        else if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.MTSScores)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight));
            });
        }
        else if (ViewModel.CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.CockpitScores)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight));
            });
        }
        else
        {
            // A sub-category value outside MTS, UAV and Cockpit falls back to laying out the
            // generic test-card grid.
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
            });
        }
    }

    /// <summary>
    /// Loaded passes the container's current size. SizeChanged passes the new size, but the update
    /// method still prefers ActualWidth and uses the passed width only when ActualWidth is zero.
    /// </summary>
    private void OnSyllabusCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight));
    }
    
    private void OnSyllabusCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSyllabusCardsLayout(e.NewSize);
    }
    
    private void OnTestCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
    }
    
    private void OnTestCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTestCardsLayout(e.NewSize);
    }
    
    private void OnMTSCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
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

    /// <summary>
    /// Lays the syllabus cards out in a Grid of one or two columns. Worked example: width 1000 with
    /// 5 items gives 2 columns of 500 and ceil(5/2)=3 rows, so item 4 goes to row 2, column 0.
    /// Width 600 with 3 items gives one 600-wide column and 3 rows.
    /// </summary>
    private void UpdateSyllabusCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_syllabusLayoutUpdating) return;
        // Returns when the items panel has not been created yet or is not a Grid. Row and column
        // assignment only has meaning on a Grid.
        if (SyllabusCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, SyllabusCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        // A zero width from both ActualWidth and the passed size usually means the container has
        // not been measured or is collapsed. Nothing is laid out until a later Loaded or
        // SizeChanged event supplies a width.
        if (actualWidth <= 0) return;

        var itemCount = SyllabusCardsContainer.Items.Count;
        if (itemCount == 0) return;

        // Two columns need at least 884 pixels. A single item always uses one column, whatever the
        // width.
        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;

        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        // The row and column definitions are rebuilt from scratch each time, so a shrinking item
        // count or a change between one and two columns leaves no stale definitions behind.
        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            // A lone card is capped at 442 pixels, half of the 884 threshold, so it matches the
            // width of one column in the two-column layout. Width 600 gives 442, and width 300
            // gives 300.
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        // Left alignment keeps a narrower single card at the left edge instead of centring it in
        // the container.
        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

        _syllabusLayoutUpdating = true;
        try
        {
            for (int i = 0; i < SyllabusCardsContainer.Items.Count; i++)
            {
                // ContainerFromIndex can return null for an item whose container has not been
                // generated yet. Such items are skipped and get their cell on a later layout pass.
                if (SyllabusCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    // Items fill the grid row by row: index i goes to row i / columnCount and
                    // column i % columnCount, so with two columns, item 3 lands in row 1, column
                    // 1.
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _syllabusLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Same layout rules as the syllabus grid, applied to the generic test-card container: at least
    /// 884 pixels for two equal columns, a 442 cap for a lone card, and row-major placement.
    /// </summary>
    private void UpdateTestCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_testCardsLayoutUpdating) return;
        if (TestCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, TestCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        // Returns when no usable width is known. The Loaded and SizeChanged handlers call this
        // again once the container has been measured.
        if (actualWidth <= 0) return;

        var itemCount = TestCardsContainer.Items.Count;
        if (itemCount == 0) return;

        // Example: 884 pixels with 2 items gives two columns of 442, while 883 pixels with 2 items
        // gives one 883-wide column and two rows.
        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;
        
        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        
        // The guard covers only the cell assignment, which is the step that changes attached
        // properties on the live item containers.
        _testCardsLayoutUpdating = true;
        try
        {
            for (int i = 0; i < TestCardsContainer.Items.Count; i++)
            {
                if (TestCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _testCardsLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Same grid layout for the MTS score cards. It is called from the MTS container's Loaded and
    /// SizeChanged events, after a replaced MtsTests collection, and when the MTS sub-tab is
    /// chosen.
    /// </summary>
    private void UpdateMtsCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_mtsLayoutUpdating) return;
        if (MTSCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, MTSCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        if (actualWidth <= 0) return;

        var itemCount = MTSCardsContainer.Items.Count;
        if (itemCount == 0) return;

        // Same 884-pixel threshold and single-item rule as the other card grids, so every section
        // changes between one and two columns at the same width.
        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;

        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

        // The MTS guard is separate from the other sections' guards, so laying out one section
        // never blocks another.
        _mtsLayoutUpdating = true;
        try
        {
            for (int i = 0; i < MTSCardsContainer.Items.Count; i++)
            {
                if (MTSCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _mtsLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Same grid layout for the UAV score cards. It is called from the UAV container's Loaded and
    /// SizeChanged events, after a replaced UavTests collection, and when the UAV sub-tab is
    /// chosen.
    /// </summary>
    private void UpdateUAVCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_uavLayoutUpdating) return;
        if (UAVCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, UAVCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        if (actualWidth <= 0) return;

        var itemCount = UAVCardsContainer.Items.Count;
        if (itemCount == 0) return;

        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;

        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            // A lone UAV card is capped at 442 pixels, as in every other section.
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

        // The UAV guard is set only around the cell assignment loop below.
        _uavLayoutUpdating = true;
        try
        {
            for (int i = 0; i < UAVCardsContainer.Items.Count; i++)
            {
                if (UAVCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _uavLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Same grid layout for the RCS cards. This is the section shown under the Cockpit simulator
    /// sub-category.
    /// </summary>
    private void UpdateRcsCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_rcsLayoutUpdating) return;
        if (RCSCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, RCSCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        if (actualWidth <= 0) return;

        var itemCount = RCSCardsContainer.Items.Count;
        if (itemCount == 0) return;

        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;

        // Example: 7 items at width 900 give two columns and ceil(7/2)=4 rows, and the last row
        // holds only item 6, in column 0.
        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

        // The RCS guard is set only around the cell assignment loop below.
        _rcsLayoutUpdating = true;
        try
        {
            for (int i = 0; i < RCSCardsContainer.Items.Count; i++)
            {
                if (RCSCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _rcsLayoutUpdating = false;
        }
    }

    /// <summary>
    /// The full-tests container's Loaded and SizeChanged handlers follow the same pattern as the
    /// other sections: Loaded passes the current size, and SizeChanged passes the new size as a
    /// fallback width.
    /// </summary>
    private void OnFullTestsCardsContainerLoaded(object sender, RoutedEventArgs e)
    {
        UpdateFullTestsCardsLayout(new Windows.Foundation.Size(FullTestsCardsContainer.ActualWidth, FullTestsCardsContainer.ActualHeight));
    }

    private void OnFullTestsCardsContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateFullTestsCardsLayout(e.NewSize);
    }

    /// <summary>
    /// Same grid layout for the full-test cards, which are bound to FullTestsGridItems. Navigating
    /// to the full-tests category queues a call to this method on the dispatcher.
    /// </summary>
    private void UpdateFullTestsCardsLayout(Windows.Foundation.Size containerSize)
    {
        if (_fullTestsLayoutUpdating) return;
        if (FullTestsCardsContainer.ItemsPanelRoot is not Microsoft.UI.Xaml.Controls.Grid grid) return;

        double actualWidth = Math.Max(0, FullTestsCardsContainer.ActualWidth);
        if (actualWidth <= 0)
            actualWidth = containerSize.Width;
        if (actualWidth <= 0) return;

        var itemCount = FullTestsCardsContainer.Items.Count;
        if (itemCount == 0) return;

        // Two columns from 884 pixels, and always one column when there is a single item.
        int columnCount = actualWidth >= 884 ? 2 : 1;
        if (itemCount == 1)
            columnCount = 1;

        int rowCount = (int)Math.Ceiling(itemCount / (double)columnCount);

        grid.RowDefinitions.Clear();
        for (int i = 0; i < rowCount; i++)
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        grid.ColumnDefinitions.Clear();
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth / 2) });
        }
        else if (itemCount == 1)
        {
            double singleColumnWidth = Math.Min(actualWidth, 442);
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(singleColumnWidth) });
        }
        else
        {
            grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(actualWidth) });
        }

        grid.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

        // The full-tests guard is set only around the cell assignment loop below.
        _fullTestsLayoutUpdating = true;
        try
        {
            for (int i = 0; i < FullTestsCardsContainer.Items.Count; i++)
            {
                if (FullTestsCardsContainer.ContainerFromIndex(i) is Microsoft.UI.Xaml.FrameworkElement element)
                {
                    Microsoft.UI.Xaml.Controls.Grid.SetRow(element, i / columnCount);
                    Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, i % columnCount);
                }
            }
        }
        finally
        {
            _fullTestsLayoutUpdating = false;
        }
    }

    /// <summary>
    /// Rebuilds every section's grid after loads, refreshes and visibility changes. Each size is
    /// taken from the container's own ActualWidth and ActualHeight, so a section whose container
    /// reports zero width, such as a collapsed one, returns early without changes.
    /// </summary>
    private void UpdateAllLayouts()
    {
        UpdateSyllabusCardsLayout(new Windows.Foundation.Size(SyllabusCardsContainer.ActualWidth, SyllabusCardsContainer.ActualHeight));
        UpdateTestCardsLayout(new Windows.Foundation.Size(TestCardsContainer.ActualWidth, TestCardsContainer.ActualHeight));
        UpdateMtsCardsLayout(new Windows.Foundation.Size(MTSCardsContainer.ActualWidth, MTSCardsContainer.ActualHeight));
        UpdateUAVCardsLayout(new Windows.Foundation.Size(UAVCardsContainer.ActualWidth, UAVCardsContainer.ActualHeight));
        UpdateRcsCardsLayout(new Windows.Foundation.Size(RCSCardsContainer.ActualWidth, RCSCardsContainer.ActualHeight));
        UpdateFullTestsCardsLayout(new Windows.Foundation.Size(FullTestsCardsContainer.ActualWidth, FullTestsCardsContainer.ActualHeight));
    }
}
