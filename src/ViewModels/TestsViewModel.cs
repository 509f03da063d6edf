using System;
using AFOQTTBASPrep.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// The Tests tab starts on two selection routes:
/// 1. TestSelection — the first card page shown when the user has not yet started a test
/// 2. SecondaryTestSelection — the detailed drill-down page for the individual subjects
///
/// CurrentRoute determines which route is rendered by TestsView.
/// </summary>
public sealed partial class TestsViewModel : ObservableObject
{
    /// <summary>
    /// Which of the Tests-tab routes the user is currently on.
    /// Observable so TestsView can switch its visible route.
    /// </summary>
    [ObservableProperty]
    private TestsRoute currentRoute;

    /// <summary>
    /// Index of the card tapped on the TestSelection route.
    /// Used when routing back from instruction, standard and special test screens.
    /// </summary>
    [ObservableProperty]
    private int? selectedPrimaryTestIndex;

    /// <summary>
    /// The sub-test the user tapped on the SecondaryTestSelection route.
    /// Null until the user picks one.
    /// </summary>
    [ObservableProperty]
    private TestSubject? selectedSubject;

    // -- Observable state --

    /// <summary>
    /// Result data from a completed test session. Set when the test screen completes normally,
    /// so the Test Results screen can display it. Null until a test finishes.
    /// </summary>
    [ObservableProperty]
    private CompletedTestData? completedTestData;

    /// <summary>
    /// Records which score-review route the explanation screen should return to.
    /// </summary>
    public TestsRoute ExplanationReturnRoute { get; private set; } = TestsRoute.TestReview;

    /// <summary>
    /// Raised when the learner chooses the full-length AFOQT card.
    /// </summary>
    public event EventHandler? FullAfoqtScopeRequested;

    // -- Computed --

    /// <summary>
    /// True while a test or menu route is visible, so the shell can hide the
    /// Back/Next buttons for these routes.
    /// </summary>
    public bool IsNavigationHiddenForCurrentRoute => CurrentRoute is
        TestsRoute.TestInstruction or
        TestsRoute.TestInstructionAFOQT or
        TestsRoute.StandardTest or
        TestsRoute.SpecialTest or
        TestsRoute.TestReview or
        TestsRoute.TestExplanation or
        TestsRoute.BCMenu or
        TestsRoute.BCResult or
        TestsRoute.TRMenu or
        TestsRoute.TRResult or
        TestsRoute.ICMenu or
        TestsRoute.ICResult or
        TestsRoute.UAVMenu or
        TestsRoute.MTSMenu or
        TestsRoute.RCSMenu or
        TestsRoute.FullTBASInstruction or
        TestsRoute.FullAFOQTInstruction or
        TestsRoute.FullAFOQTTransition or
        TestsRoute.FullAFOQTResult or
        TestsRoute.FullTBASTransition or
        TestsRoute.FullTBASResult;

    // -- Navigation methods --

    /// <summary>
    /// Navigates from the first menu to the detailed picker, the full AFOQT test,
    /// or directly to an instruction or game menu.
    /// </summary>
    /// <param name="index">The card index: 0, 1, 3 and 5 open the detailed picker, 6 requests the full AFOQT test, 2 opens Physical Science and 4 opens Block Counting.</param>
    public void SelectPrimaryTest(int index)
    {
        // Recorded before branching, card 6 included, so the back-navigation switches can tell
        // which page the user came from.
        SelectedPrimaryTestIndex = index;
        if (index is 0 or 1 or 3 or 5)
        {
            CurrentRoute = TestsRoute.SecondaryTestSelection;
            // IsNavigationHiddenForCurrentRoute is computed from CurrentRoute and has no backing
            // field, so the generated CurrentRoute setter never announces it. Every route change
            // in this class raises it by hand, and a route method that skips this call leaves the
            // shell's Back/Next visibility out of date.
            OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
        }
        else if (index == 6)
        {
            // The full AFOQT card changes no route here, so no property change is raised. The
            // index is still recorded as 6, which the back-navigation switches treat like any
            // unlisted index, sending the user to TestSelection.
            FullAfoqtScopeRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            SelectedSubject = index switch
            {
                2 => TestSubject.PhysicalScience,
                4 => TestSubject.BlockCounting,
                _ => null
            };
            // This reads SelectedSubject, so it must stay after the assignment above. Index 2
            // gives PhysicalScience and TestInstruction, and index 4 gives BCMenu. Any other index
            // reaching this branch, for example 7 or -1, leaves SelectedSubject null and still
            // opens TestInstruction.
            CurrentRoute = SelectedSubject == TestSubject.BlockCounting
                ? TestsRoute.BCMenu
                : TestsRoute.TestInstruction;
            OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
        }
    }

    /// <summary>
    /// Navigates to the instruction screen for a given secondary subject, or to a
    /// specialized game menu when that category has one.
    /// </summary>
    public void SelectSecondaryTest(TestSubject subject)
    {
        SelectedSubject = subject;
        // FullTBASTest leads to its instruction screen rather than to a game menu. Any subject not
        // listed, Block Counting included, falls to TestInstruction.
        CurrentRoute = subject switch
        {
            TestSubject.TableReading => TestsRoute.TRMenu,
            TestSubject.InstrumentComprehension => TestsRoute.ICMenu,
            TestSubject.UAV => TestsRoute.UAVMenu,
            TestSubject.MTS => TestsRoute.MTSMenu,
            TestSubject.RCS => TestsRoute.RCSMenu,
            TestSubject.FullTBASTest => TestsRoute.FullTBASInstruction,
            _ => TestsRoute.TestInstruction
        };
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates back from the MTS menu to the secondary test selection screen.
    /// </summary>
    public void NavigateBackFromMTSMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates back from the UAV menu to the secondary test selection screen.
    /// </summary>
    public void NavigateBackFromUAVMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates back from the RCS menu to the secondary test selection screen.
    /// </summary>
    public void NavigateBackFromRCSMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates back from the secondary test selection screen to the primary test selection screen.
    /// </summary>
    public void NavigateBackFromSecondary()
    {
        // Keeps SelectedPrimaryTestIndex and SelectedSubject. They are overwritten on the next
        // card or subject tap.
        CurrentRoute = TestsRoute.TestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the TBAS full-length transition.
    /// </summary>
    public void NavigateToFullTbasTransition()
    {
        CurrentRoute = TestsRoute.FullTBASTransition;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the AFOQT component instructions.
    /// </summary>
    public void NavigateToFullAfoqtInstruction()
    {
        CurrentRoute = TestsRoute.FullAFOQTInstruction;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the transition between AFOQT components.
    /// </summary>
    public void NavigateToFullAfoqtTransition()
    {
        CurrentRoute = TestsRoute.FullAFOQTTransition;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the full AFOQT result.
    /// </summary>
    public void NavigateToFullAfoqtResult()
    {
        CurrentRoute = TestsRoute.FullAFOQTResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Runs one AFOQT component of the full test. Components with a game menu
    /// route to it; all others open the instruction screen.
    /// </summary>
    public void NavigateToFullAfoqtComponent(TestSubject subject)
    {
        SelectedSubject = subject;
        // Unlike SelectSecondaryTest, Block Counting has a game menu here, while UAV, MTS and RCS
        // fall through to TestInstruction.
        CurrentRoute = subject switch
        {
            TestSubject.InstrumentComprehension => TestsRoute.ICMenu,
            TestSubject.TableReading => TestsRoute.TRMenu,
            TestSubject.BlockCounting => TestsRoute.BCMenu,
            _ => TestsRoute.TestInstruction
        };
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the shared full-test result.
    /// </summary>
    public void NavigateToFullTbasResult()
    {
        CurrentRoute = TestsRoute.FullTBASResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens a TBAS leg through its specialized game menu. Other subjects keep
    /// the current route.
    /// </summary>
    public void NavigateToFullTbasLeg(TestSubject leg)
    {
        SelectedSubject = leg;
        // Subjects other than UAV, MTS and RCS keep the current route but still replace
        // SelectedSubject.
        CurrentRoute = leg switch
        {
            TestSubject.UAV => TestsRoute.UAVMenu,
            TestSubject.MTS => TestsRoute.MTSMenu,
            TestSubject.RCS => TestsRoute.RCSMenu,
            _ => CurrentRoute
        };
        // Raised even when the route did not change.
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates back from the test instruction screen to the appropriate previous screen.
    /// Routes back to secondary selection for secondary tests, or primary selection for primary tests.
    /// If neither was selected, falls back to primary selection.
    /// </summary>
    public void NavigateBackFromInstruction()
    {
        // A null index (nothing picked, or cleared by a reset) falls into default like any index
        // outside 0, 1, 3 and 5.
        switch (SelectedPrimaryTestIndex)
        {
            // These cards open the detailed picker, so returning there keeps the subject and the
            // index.
            case 0 or 1 or 3 or 5:
                CurrentRoute = TestsRoute.SecondaryTestSelection;
                break;
            default:
                // Clearing both markers means a later entry carries over no subject or card from
                // this one.
                CurrentRoute = TestsRoute.TestSelection;
                SelectedSubject = null;
                SelectedPrimaryTestIndex = null;
                break;
        }
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from the "Beginning practice test" screen to the standard test view.
    /// </summary>
    public void NavigateToStandardTest()
    {
        CurrentRoute = TestsRoute.StandardTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from the first Block Counting screen directly to the game.
    /// </summary>
    public void NavigateFromBCMenuToGame()
    {
        // Same effect as NavigateToSpecialTest.
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from BC MenuPage back to the primary test selection page,
    /// clearing the BlockCounting selection so nothing else renders a Block
    /// Counting subtitle by accident. Called by the BC menu's Back button.
    /// </summary>
    public void NavigateBackFromBCMenu()
    {
        // Block Counting is opened from primary card 4, so Back returns to the first page and
        // clears the index too. The TR and IC menus return to the picker instead.
        CurrentRoute = TestsRoute.TestSelection;
        SelectedSubject = null;
        SelectedPrimaryTestIndex = null;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from BC MenuPage to the special (non-standard) test screen. Called
    /// by the BC menu's "Beginning Test" button.
    /// </summary>
    public void NavigateToSpecialTest()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from the special test screen back to the screen the user came from.
    /// Routes back to secondary selection if the test was selected from there, otherwise primary selection.
    /// </summary>
    public void NavigateBackFromSpecialTest()
    {
        // Same rule as NavigateBackFromInstruction: only cards 0, 1, 3 and 5 return to the picker,
        // and everything else, null included, resets to the first page.
        switch (SelectedPrimaryTestIndex)
        {
            case 0 or 1 or 3 or 5:
                CurrentRoute = TestsRoute.SecondaryTestSelection;
                break;
            default:
                CurrentRoute = TestsRoute.TestSelection;
                SelectedSubject = null;
                SelectedPrimaryTestIndex = null;
                break;
        }
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from BC's special test screen back to the BC menu page.
    /// </summary>
    public void NavigateBackFromBCGameToBCMenu()
    {
        CurrentRoute = TestsRoute.BCMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates to the BC Test Results screen, stashing the completed test data so the
    /// screen can display it. Called by the game page when a timed BC session completes normally.
    /// </summary>
    public void NavigateToBCResult(CompletedTestData completedData)
    {
        // The data is set before the route, so a view reacting to the route change already finds
        // it. The TR, IC and review methods keep the same order.
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.BCResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from BC Test Results back to the BC menu page, clearing the completed
    /// test data so it isn't stale if the results screen reappears later.
    /// </summary>
    public void NavigateBackFromBCResultToBCMenu()
    {
        // Cleared before the route changes, so a view reacting to BCMenu already sees null.
        CompletedTestData = null;
        CurrentRoute = TestsRoute.BCMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from the first Table Reading screen directly to the game.
    /// </summary>
    public void NavigateFromTRMenuToGame()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from TR MenuPage back to the secondary test selection screen.
    /// </summary>
    public void NavigateBackFromTRMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from TR's special test screen back to the TR menu page.
    /// </summary>
    public void NavigateBackFromTRGameToTRMenu()
    {
        CurrentRoute = TestsRoute.TRMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates to the TR Test Results screen, stashing completed test data,
    /// called by the game page when a timed TR session completes normally.
    /// </summary>
    public void NavigateToTRResult(CompletedTestData completedData)
    {
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.TRResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from TR Test Results back to the TR menu page, clearing the completed
    /// data so it isn't stale if the results screen reappears later.
    /// </summary>
    public void NavigateBackFromTRResultToTRMenu()
    {
        CompletedTestData = null;
        CurrentRoute = TestsRoute.TRMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from IC's first screen directly to the game.
    /// </summary>
    public void NavigateFromICMenuToGame()
    {
        CurrentRoute = TestsRoute.SpecialTest;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from IC MenuPage back to the secondary test selection screen.
    /// </summary>
    public void NavigateBackFromICMenu()
    {
        CurrentRoute = TestsRoute.SecondaryTestSelection;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from IC's special test screen back to the IC menu page.
    /// </summary>
    public void NavigateBackFromICGameToICMenu()
    {
        CurrentRoute = TestsRoute.ICMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates to the IC Test Results screen, stashing completed test data so the
    /// screen can display it. Called by the game page when a timed IC session completes normally.
    /// </summary>
    public void NavigateToICResult(CompletedTestData completedData)
    {
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.ICResult;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from IC Test Results back to the IC menu page, clearing the completed
    /// test data so it isn't stale if the results screen reappears later.
    /// </summary>
    public void NavigateBackFromICResultToICMenu()
    {
        CompletedTestData = null;
        CurrentRoute = TestsRoute.ICMenu;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Navigates from the standard test view back to the appropriate previous screen.
    /// Routes back to secondary selection for secondary tests, or primary selection for primary tests.
    /// </summary>
    public void NavigateBackFromStandard()
    {
        // Same rule as NavigateBackFromInstruction. Only the default branch clears SelectedSubject
        // and the index.
        switch (SelectedPrimaryTestIndex)
        {
            case 0 or 1 or 3 or 5:
                CurrentRoute = TestsRoute.SecondaryTestSelection;
                break;
            default:
                CurrentRoute = TestsRoute.TestSelection;
                SelectedSubject = null;
                SelectedPrimaryTestIndex = null;
                break;
        }
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Opens the post-test review for the given completed test data.
    /// </summary>
    public void NavigateToReview(CompletedTestData completedData)
    {
        CompletedTestData = completedData;
        CurrentRoute = TestsRoute.TestReview;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Returns from review to the Tests selection page, clearing selected
    /// subject markers.
    /// </summary>
    public void NavigateBackFromReviewToSelection()
    {
        // Goes through ResetToSelection, so the completed test data is cleared along with the
        // subject markers.
        ResetToSelection();
    }

    /// <summary>
    /// Opens the explanation route while remembering which score surface launched it.
    /// </summary>
    public void NavigateToTestExplanation(TestsRoute returnRoute)
    {
        // The return route is stored before the route switches so NavigateBackFromTestExplanation
        // can read it. If no explanation was ever opened, it stays TestReview.
        ExplanationReturnRoute = returnRoute;
        CurrentRoute = TestsRoute.TestExplanation;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Returns from the explanation page to the score review that opened it.
    /// </summary>
    public void NavigateBackFromTestExplanation()
    {
        // Uses the route saved by the last NavigateToTestExplanation call, or TestReview if there
        // was none.
        CurrentRoute = ExplanationReturnRoute;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }

    /// <summary>
    /// Resets the Tests tab back to the primary test selection route, clearing any
    /// in-progress selection and completed test data.
    /// </summary>
    public void ResetToSelection()
    {
        CurrentRoute = TestsRoute.TestSelection;
        SelectedPrimaryTestIndex = null;
        SelectedSubject = null;
        // Any results or review screen shown after this has no data until a new session supplies
        // it.
        CompletedTestData = null;
        OnPropertyChanged(nameof(IsNavigationHiddenForCurrentRoute));
    }
}
