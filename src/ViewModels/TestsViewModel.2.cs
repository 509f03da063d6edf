/*
 * Holds the navigation state of the Tests area: one CurrentRoute plus the selected primary index,
 * the subject and the finished-test data, with one method per transition. Forward methods set the
 * selection and then the route. Back methods decide where to go from SelectedPrimaryTestIndex,
 * since primaries 0, 1, 3 and 5 pass through the secondary selection screen and the others do not.
 * IsNavigationHiddenForCurrentRoute is computed from CurrentRoute, so every method that changes
 * the route raises its notification by hand; a new transition must do the same, or bound views
 * keep the old value.
 */
using AFOQTTBASPrep.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// ViewModel for the Tests route shell.
/// </summary>
public sealed partial class TestsViewModel : ObservableObject
{
    [ObservableProperty]
    private TestsRoute currentRoute;

    /// <summary>
    /// Null means no primary is chosen. It is cleared on every return to the top-level selection,
    /// so the index checks in the back methods never act on a stale choice.
    /// </summary>
    [ObservableProperty]
    private int? selectedPrimaryTestIndex;

    [ObservableProperty]
    private TestSubject? selectedSubject;

    /// <summary>
    /// Set by the result and review methods and cleared when leaving a result screen or resetting.
    /// Moving to and from the explanation screen leaves it untouched.
    /// </summary>
    [ObservableProperty]
    private CompletedTestData? completedTestData;

    /// <summary>
    /// Every listed route hides navigation. TestSelection, and any route not listed, falls to the
    /// default and shows it.
    /// </summary>
    public bool IsNavigationHiddenForCurrentRoute
        => CurrentRoute switch
        {
            TestsRoute.SecondaryTestSelection => true,
            TestsRoute.TestInstruction => true,
            TestsRoute.StandardTest => true,
            TestsRoute.SpecialTest => true,
            TestsRoute.TestReview => true,
            TestsRoute.TestExplanation => true,
            TestsRoute.BCMenu => true,
            TestsRoute.BCResult => true,
            TestsRoute.TRMenu => true,
            TestsRoute.TRResult => true,
            TestsRoute.ICMenu => true,
            TestsRoute.ICResult => true,
            TestsRoute.MTSMenu => true,
            TestsRoute.UAVMenu => true,
            TestsRoute.RCSMenu => true,
            _ => false,
        };

    public void SelectPrimaryTest(int index)
    {
        // For a primary with sub-tests, only the index and route change here; SelectedSubject
        // keeps its old value until SelectSecondaryTest sets it.
        SelectedPrimaryTestIndex = index;

        // If this primary test has secondary subtypes, navigate to secondary selection.
        bool hasSecondaryOptions = index is 0 or 1 or 3 or 5;
        if (hasSecondaryOptions)
        {
            CurrentRoute = TestsRoute.SecondaryTestSelection;
            OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
            return;
        }

        // Otherwise map primary index to an explicit subject.
        SelectedSubject = index switch
        {
            2 => TestSubject.PhysicalScience,
            4 => TestSubject.BlockCounting,
            _ => null,
        };

        // Example: index 4 gives BlockCounting and so BCMenu, and index 2 gives PhysicalScience
        // and TestInstruction. An unknown index such as 7 gives a null subject yet still routes to
        // TestInstruction.
        CurrentRoute = SelectedSubject == TestSubject.BlockCounting
            ? TestsRoute.BCMenu
            : TestsRoute.TestInstruction;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void SelectSecondaryTest(TestSubject subject)
    {
        SelectedSubject = subject;
        // Sub-tests that have their own menu screen go to that menu. Every other subject, such as
        // MathKnowledge, goes to the shared instruction screen.
        CurrentRoute = subject switch
        {
            TestSubject.TableReading => TestsRoute.TRMenu,
            TestSubject.InstrumentComprehension => TestsRoute.ICMenu,
            TestSubject.UAV => TestsRoute.UAVMenu,
            TestSubject.MTS => TestsRoute.MTSMenu,
            TestSubject.RCS => TestsRoute.RCSMenu,
            _ => TestsRoute.TestInstruction
        };
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// The three simulator menus return to the secondary list and keep the selected index and
    /// subject.
    /// </summary>
    public void NavigateBackFromMTSMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromUAVMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromRCSMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Leaves SelectedPrimaryTestIndex and SelectedSubject set; the next SelectPrimaryTest call
    /// overwrites them.
    /// </summary>
    public void NavigateBackFromSecondary()
    {
        CurrentRoute = TestsRoute.TestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromInstruction()
    {
        // If the selected primary had secondary options, back should return to secondary selection
        bool hadSecondary = SelectedPrimaryTestIndex is 0 or 1 or 3 or 5;
        // A null index fails the pattern above, so it takes the reset branch.
        if (hadSecondary)
        {
            CurrentRoute = TestsRoute.SecondaryTestSelection;
        }
        else
        {
            CurrentRoute = TestsRoute.TestSelection;
            SelectedSubject = null;
            SelectedPrimaryTestIndex = null;
        }

        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToStandardTest()
    {
        CurrentRoute = TestsRoute.StandardTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigate from BC Menu into the actual block counting test (special route).
    /// </summary>
    public void NavigateFromBCMenuToGame()
    {
        // Shares the SpecialTest route with the table reading and instrument comprehension games,
        // and leaves SelectedSubject as it was set.
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromBCMenu()
    {
        // Pop back to test selection
        CurrentRoute = TestsRoute.TestSelection;
        // Block Counting is reached straight from primary index 4, so going back clears the
        // selection instead of returning to a secondary list.
        SelectedSubject = null;
        SelectedPrimaryTestIndex = null;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToSpecialTest()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromSpecialTest()
    {
        // Return to the secondary selection when the special test was launched from secondary,
        // otherwise return to top-level test selection.
        bool hadSecondary = SelectedPrimaryTestIndex is 0 or 1 or 3 or 5;
        // Games launched from index 1 or 3, such as table reading, come back to the secondary list
        // here rather than to their menus; the game-to-menu methods below return to the menu
        // instead.
        if (hadSecondary)
        {
            CurrentRoute = TestsRoute.SecondaryTestSelection;
        }
        else
        {
            CurrentRoute = TestsRoute.TestSelection;
            SelectedSubject = null;
            SelectedPrimaryTestIndex = null;
        }

        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromBCGameToBCMenu()
    {
        CurrentRoute = TestsRoute.BCMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToBCResult(CompletedTestData completedData)
    {
        // Keeps the finished test data for the result route; NavigateBackFromBCResultToBCMenu
        // clears it again.
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.BCResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromBCResultToBCMenu()
    {
        CompletedTestData = null;
        CurrentRoute = TestsRoute.BCMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateFromTRMenuToGame()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromTRMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Returns to the menu without clearing CompletedTestData, unlike the result-to-menu method
    /// below.
    /// </summary>
    public void NavigateBackFromTRGameToTRMenu()
    {
        CurrentRoute = TestsRoute.TRMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToTRResult(CompletedTestData completedData)
    {
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.TRResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromTRResultToTRMenu()
    {
        // Dropped on leaving the result, so the data is held only while a result route is showing.
        CompletedTestData = null;
        CurrentRoute = TestsRoute.TRMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateFromICMenuToGame()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromICMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromICGameToICMenu()
    {
        CurrentRoute = TestsRoute.ICMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToICResult(CompletedTestData completedData)
    {
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.ICResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromICResultToICMenu()
    {
        CompletedTestData = null;
        CurrentRoute = TestsRoute.ICMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Mirrors NavigateBackFromInstruction: sub-test primaries return to the secondary list, while
    /// the others reset both the index and the subject.
    /// </summary>
    public void NavigateBackFromStandard()
    {
        // If the selected primary had secondary options, back should return to secondary selection
        bool hadSecondary = SelectedPrimaryTestIndex is 0 or 1 or 3 or 5;
        if (hadSecondary)
        {
            CurrentRoute = TestsRoute.SecondaryTestSelection;
        }
        else
        {
            CurrentRoute = TestsRoute.TestSelection;
            SelectedSubject = null;
            SelectedPrimaryTestIndex = null;
        }

        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateToReview(CompletedTestData completedData)
    {
        // Unlike the per-test results, review is left through ResetToSelection, which drops this
        // data together with the whole selection.
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.TestReview;

        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromReviewToSelection()
    {
        ResetToSelection();
    }

    public void NavigateToTestExplanation()
    {
        CurrentRoute = TestsRoute.TestExplanation;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void NavigateBackFromTestExplanation()
    {
        // Returns to review without touching CompletedTestData, so the finished test is still held
        // for the review route.
        CurrentRoute = TestsRoute.TestReview;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    public void ResetToSelection()
    {
        // Full reset to the top level: route, primary index, subject and finished-test data are
        // all cleared. Each generated setter raises its own notification when its value changes,
        // and the derived property is raised last.
        CurrentRoute = TestsRoute.TestSelection;
        SelectedPrimaryTestIndex = null;
        SelectedSubject = null;
        CompletedTestData = null;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }
}
