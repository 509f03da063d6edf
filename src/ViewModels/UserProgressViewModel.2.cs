/*
 * Builds the state for a user progress screen: syllabus tracks with an overall lesson percentage
 * from the shared syllabus service, plus lists of completed tests from four data services.
 * RefreshAsync reads the syllabus data first and then calls LoadTestDataAsync, which replaces the
 * standard test list and the UAV, MTS and cockpit collections before it reapplies the current
 * filter. The selected category and the two subcategory properties drive ApplyCurrentTestFilter
 * through the generated change hooks, so any change of selection rebuilds CurrentTestCards and its
 * empty-state message. Navigation state can be saved before a test review opens and restored once
 * afterwards.
 */
using System.Collections.ObjectModel;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// View model for user progress and syllabus tracking, including all completed test types.
/// </summary>
public sealed partial class UserProgressViewModel : ObservableObject
{
    /// <summary>
    /// Each view model instance creates its own services. Standard test results feed
    /// allCompletedTests, and the other three services each feed their own observable collection.
    /// </summary>
    private readonly StandardTestDataService standardTestDataService = new();
    private readonly UAVDataService uavDataService = new();
    private readonly MTSDataService mtsDataService = new();
    private readonly RCSDataService rcsDataService = new();
    /// <summary>
    /// Holds the deduplicated standard results, newest first. ApplyCurrentTestFilter reads only
    /// this list, so it has to be reloaded before the filter runs for new results to appear.
    /// </summary>
    private List<CompletedTestData> allCompletedTests = [];
    /// <summary>
    /// A restore succeeds only when this value and the pending flag below are both set, and
    /// RestoreSavedNavigationState clears both.
    /// </summary>
    private UserProgressNavigationState? savedNavigationState;
    private bool hasPendingNavigationRestore;

    /// <summary>
    /// This flag is set only after the first refresh has finished. If RefreshAsync throws, the flag
    /// stays false and a later InitializeAsync call tries the refresh again.
    /// </summary>
    [ObservableProperty]
    private bool isInitialized;

    [ObservableProperty]
    private ObservableCollection<SyllabusTrack> syllabusTracks = [];

    [ObservableProperty]
    private string overallProgressText = "0/0 lessons completed";

    [ObservableProperty]
    private string syllabusSnapshotText = "0 tracks";

    /// <summary>
    /// Setting this property or either subcategory property through the generated setter calls the
    /// matching On...Changed hook at the end of the class, which rebuilds the card list.
    /// </summary>
    [ObservableProperty]
    private UserProgressCategory currentCategory;

    [ObservableProperty]
    private PartialTestScoresSubCategory currentPartialTestScoresSubCategory;

    [ObservableProperty]
    private SimulatorTestScoresSubCategory currentSimulatorTestScoresSubCategory;

    [ObservableProperty]
    private ObservableCollection<CompletedTestData> currentTestCards = [];

    /// <summary>
    /// Starts as true so the empty state shows before the first load has finished.
    /// </summary>
    [ObservableProperty]
    private bool isCurrentTestCollectionEmpty = true;

    [ObservableProperty]
    private string noTestDataMessage = "Once you complete an AFOQT test, you can review the test data here.";

    [ObservableProperty]
    private ObservableCollection<UAVTestData> uavTests = [];

    [ObservableProperty]
    private bool isUAVTestsEmpty = true;

    public string UAVNoDataMessage => "Once you complete a UAV Simulator test, you can review the test data here.";

    [ObservableProperty]
    private ObservableCollection<MTSTestData> mtsTests = [];

    [ObservableProperty]
    private bool isMtsTestsEmpty = true;

    public string MTSNoDataMessage => "Once you complete a MTS Simulator test, you can review the test data here.";

    [ObservableProperty]
    private ObservableCollection<RCSGameData> rcsTests = [];

    [ObservableProperty]
    private bool isRcsTestsEmpty = true;
    
    public string RCSNoDataMessage => "Once you complete a Cockpit Simulator test, you can review the test data here.";

    // Cached HashSets for O(1) subject lookups
    private static readonly HashSet<TestSubject> MathSkillsSubjects = [TestSubject.MathKnowledge, TestSubject.ArithmeticReasoning];
    /// <summary>
    /// This group holds four subjects, so a test of any of them, TableReading included, is listed
    /// under the ReadingComprehension subcategory.
    /// </summary>
    private static readonly HashSet<TestSubject> ReadingComprehensionSubjects = [TestSubject.WordKnowledge, TestSubject.VerbalAnalogies, TestSubject.ReadingComprehension, TestSubject.TableReading];
    private static readonly HashSet<TestSubject> PhysicalScienceSubjects = [TestSubject.PhysicalScience];
    private static readonly HashSet<TestSubject> AviationSubjects = [TestSubject.AviationInformation, TestSubject.InstrumentComprehension];
    private static readonly HashSet<TestSubject> BlockCountingSubjects = [TestSubject.BlockCounting];

    public async Task InitializeAsync()
    {
        if (IsInitialized)
        {
            return;
        }

        await RefreshAsync();
        IsInitialized = true;
    }

    public async Task RefreshAsync()
    {
        // The shared singleton is initialized and its progress refreshed before the tracks are
        // read, so the counts summed below come from the refreshed progress.
        await SyllabusDataService.Instance.InitializeAsync();
        await SyllabusDataService.Instance.RefreshProgressAsync();

        var tracks = SyllabusDataService.Instance
            .GetAllTracks()
            .OrderBy(track => track.SortOrder)
            .ToList();

        // A new collection is assigned instead of clearing and refilling the old one, so the bound
        // view gets one property-change notification.
        SyllabusTracks = new ObservableCollection<SyllabusTrack>(tracks);

        var totalLessons = tracks.Sum(track => track.TotalLessons);
        var completedLessons = tracks.Sum(track => track.CompletedLessons);
        // The guard prevents division by zero when there are no lessons, and then the percentage
        // is 0. For example, 7 of 20 lessons gives 35.0.
        var percentage = totalLessons > 0 ? (completedLessons / (double)totalLessons) * 100.0 : 0.0;

        // Math.Round uses banker's rounding by default, so 1 of 8 lessons (12.5) shows as "1/8
        // lessons completed (12%)", while 1 of 3 (33.33) shows 33%.
        OverallProgressText = $"{completedLessons}/{totalLessons} lessons completed ({Math.Round(percentage):0}%)";
        SyllabusSnapshotText = $"{tracks.Count} tracks";

        // Load test data
        await LoadTestDataAsync(forceReload: true);
    }

    public async Task LoadTestDataAsync(bool forceReload = false)
    {
        var standardTests = await standardTestDataService.LoadCompletedTestsAsync();
        // Keeps the first record for each TestUUID, in the order the service returned them, and
        // then sorts newest first. This load has no try/catch, so a failure here reaches the
        // caller, unlike the three simulator loads below.
        allCompletedTests = standardTests
            .GroupBy(test => test.TestUUID)
            .Select(group => group.First())
            .OrderByDescending(test => test.DateTaken)
            .ToList();

        // Load UAV tests
        await LoadUAVTestsAsync();

        // Load MTS tests
        await LoadMtsTestsAsync();

        // Load cockpit tests
        await LoadRcsTestsAsync();

        // The filter has to run again here because replacing the data does not fire the selection
        // change hooks.
        ApplyCurrentTestFilter();
    }

    private async Task LoadRcsTestsAsync()
    {
        try
        {
            // RCS results are used as they are and only sorted newest first. Any exception leaves
            // an empty collection with the empty flag set, so the refresh still finishes.
            var results = await rcsDataService.LoadResultsAsync();
            var sortedResults = results.OrderByDescending(r => r.DateTaken).ToList();
            RcsTests = new ObservableCollection<RCSGameData>(sortedResults);
            IsRcsTestsEmpty = RcsTests.Count == 0;
        }
        catch (Exception)
        {
            // Initialize to empty collection if loading fails
            RcsTests = [];
            IsRcsTestsEmpty = true;
        }
    }

    public void SaveNavigationStateForTestReview()
    {
        // Records the three selection values and marks a restore as pending. Calling this before
        // opening a test review lets the screen return to the same tab afterwards.
        savedNavigationState = new UserProgressNavigationState(
            CurrentCategory,
            CurrentPartialTestScoresSubCategory,
            CurrentSimulatorTestScoresSubCategory);
        hasPendingNavigationRestore = true;
    }

    public bool RestoreSavedNavigationState()
    {
        if (!hasPendingNavigationRestore || savedNavigationState is null)
        {
            return false;
        }

        var navigationState = savedNavigationState.Value;

        // Each assignment fires its change hook, so the filter can run up to three times. Only the
        // last run sees all three restored values.
        CurrentCategory = navigationState.CurrentCategory;
        CurrentPartialTestScoresSubCategory = navigationState.CurrentPartialTestScoresSubCategory;
        CurrentSimulatorTestScoresSubCategory = navigationState.CurrentSimulatorTestScoresSubCategory;

        // Clearing both fields makes the restore happen once. A second call returns false until
        // SaveNavigationStateForTestReview is called again.
        hasPendingNavigationRestore = false;
        savedNavigationState = null;
        return true;
    }

    private async Task LoadUAVTestsAsync()
    {
        try
        {
            var uavResults = await uavDataService.GetAllTestResultsAsync();

            // Maps each stored entity to the display model: CompletedAt becomes DateTaken, correct
            // answers and total questions become targets, and the average reaction time becomes
            // the average time per correct target.
            var uavData = uavResults.Select(entity => new UAVTestData
            {
                TestSessionId = entity.TestSessionId,
                DateTaken = entity.CompletedAt,
                CorrectTargets = entity.CorrectAnswers,
                TotalTargets = entity.TotalQuestions,
                AverageTimePerCorrectTarget = entity.AverageReactionTime
            })
            .OrderByDescending(t => t.DateTaken)
            .ToList();

            UavTests = new ObservableCollection<UAVTestData>(uavData);
            IsUAVTestsEmpty = UavTests.Count == 0;
        }
        catch (Exception)
        {
            // Initialize to empty collection if loading fails
            UavTests = [];
            IsUAVTestsEmpty = true;
        }
    }

    private async Task LoadMtsTestsAsync()
    {
        try
        {
            // The Guid-style TestUuid is turned into a string for TestSessionId, and the four
            // flags copy which subtests were selected for that session.
            var mtsData = (await mtsDataService.LoadResultsAsync())
                .Select(result => new MTSTestData
                {
                    TestSessionId = result.TestUuid.ToString(),
                    DateTaken = result.DateTaken,
                    TotalSimulatorTime = result.TotalSimulatorTime,
                    MemorizationScore = result.MemorizationScore,
                    CalculationScore = result.CalculationScore,
                    GaugeScore = result.GaugeScore,
                    RadioScore = result.RadioScore,
                    MemorizationSelected = result.SelectedSubtests.Memorization,
                    CalculationSelected = result.SelectedSubtests.Calculation,
                    GaugeSelected = result.SelectedSubtests.Gauge,
                    RadioSelected = result.SelectedSubtests.Radio
                })
                .OrderByDescending(t => t.DateTaken)
                .ToList();

            MtsTests = new ObservableCollection<MTSTestData>(mtsData);
            IsMtsTestsEmpty = MtsTests.Count == 0;
        }
        catch (Exception)
        {
            // Initialize to empty collection if loading fails
            MtsTests = [];
            IsMtsTestsEmpty = true;
        }
    }

    /// <summary>
    /// Decides which standard test cards to show. Four early branches return an empty list, and the
    /// rest filter allCompletedTests.
    /// </summary>
    private void ApplyCurrentTestFilter()
    {
        // No category selected - show empty state
        if (CurrentCategory == UserProgressCategory.None)
        {
            CurrentTestCards = [];
            IsCurrentTestCollectionEmpty = true;
            // Only this branch resets the message. The simulator early returns below leave
            // NoTestDataMessage unchanged.
            NoTestDataMessage = "Once you complete an AFOQT test, you can review the test data here.";
            return;
        }

        // Check if Simulator is selected but no subcategory is selected - show empty state
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.None)
        {
            CurrentTestCards = [];
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // UAV tests are shown from their own collection
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.UAVScores)
        {
            // In this branch and the cockpit branch, IsCurrentTestCollectionEmpty describes only
            // CurrentTestCards, so it is true even when UavTests or RcsTests has entries.
            CurrentTestCards = [];
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Cockpit tests are shown from their own collection
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.CockpitScores)
        {
            CurrentTestCards = [];
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Any category other than PartialTestScores goes to the simulator filter. With MTSScores
        // selected, that picks standard results whose subject is MTS.
        var filteredTests = CurrentCategory == UserProgressCategory.PartialTestScores
            ? FilterPartialTestScoresSubCategory(allCompletedTests)
            : FilterSimulatorTestScoresSubCategory(allCompletedTests);

        CurrentTestCards = new ObservableCollection<CompletedTestData>(filteredTests);
        IsCurrentTestCollectionEmpty = CurrentTestCards.Count == 0;
        NoTestDataMessage = GetNoDataMessage();
    }

    private IEnumerable<CompletedTestData> FilterPartialTestScoresSubCategory(IEnumerable<CompletedTestData> allTests)
    {
        // A subcategory that no arm matches, such as None, falls back to the math subjects, so
        // cards can appear before a subcategory is chosen.
        var filtered = CurrentPartialTestScoresSubCategory switch
        {
            PartialTestScoresSubCategory.MathSkills => allTests.Where(test =>
                MathSkillsSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.ReadingComprehension => allTests.Where(test =>
                ReadingComprehensionSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.PhysicalScience => allTests.Where(test =>
                PhysicalScienceSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.Aviation => allTests.Where(test =>
                AviationSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.BlockCounting => allTests.Where(test =>
                BlockCountingSubjects.Contains(test.Subject)),
            _ => allTests.Where(test => MathSkillsSubjects.Contains(test.Subject))
        };

        // The result is lazy and is only evaluated when ApplyCurrentTestFilter builds the
        // ObservableCollection from it.
        return filtered.OrderByDescending(test => test.DateTaken);
    }

    private IEnumerable<CompletedTestData> FilterSimulatorTestScoresSubCategory(IEnumerable<CompletedTestData> allTests)
    {
        IEnumerable<CompletedTestData> filtered;

        switch (CurrentSimulatorTestScoresSubCategory)
        {
            case SimulatorTestScoresSubCategory.MTSScores:
                filtered = allTests.Where(test => test.Subject == TestSubject.MTS);
                break;
            case SimulatorTestScoresSubCategory.UAVScores:
                filtered = allTests.Where(test => test.Subject == TestSubject.UAV);
                break;
            case SimulatorTestScoresSubCategory.CockpitScores:
                filtered = allTests.Where(test => test.Subject == TestSubject.RCS);
                break;
            default:
                // A subcategory that no case matches gives an empty sequence instead of throwing.
                filtered = Enumerable.Empty<CompletedTestData>();
                break;
        }

        return filtered.OrderByDescending(test => test.DateTaken);
    }

    private string GetNoDataMessage()
    {
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores)
        {
            // UAVScores and None would reach the default arm, but ApplyCurrentTestFilter returns
            // before calling this method for them. In practice this switch serves MTSScores or
            // values not listed here.
            return CurrentSimulatorTestScoresSubCategory switch
            {
                SimulatorTestScoresSubCategory.MTSScores => "Once you complete a MTS test, you can review the test data here.",
                SimulatorTestScoresSubCategory.CockpitScores => "Once you complete a Cockpit test, you can review the test data here.",
                _ => "Once you complete a Simulator test, you can review the test data here."
            };
        }

        // Every category other than SimulatorTestScores uses the text for the partial subcategory.
        return CurrentPartialTestScoresSubCategory switch
        {
            PartialTestScoresSubCategory.MathSkills => "Once you complete a Math Skills test, you can review the test data here.",
            PartialTestScoresSubCategory.ReadingComprehension => "Once you complete a Reading Comprehension test, you can review the test data here.",
            PartialTestScoresSubCategory.PhysicalScience => "Once you complete a Physical Science test, you can review the test data here.",
            PartialTestScoresSubCategory.Aviation => "Once you complete an Aviation test, you can review the test data here.",
            PartialTestScoresSubCategory.BlockCounting => "Once you complete a Block Counting test, you can review the test data here.",
            _ => "Once you complete a test, you can review the test data here."
        };
    }

    /// <summary>
    /// The toolkit-generated setter calls this only when the new value differs from the old one,
    /// and only after storing it. The filter therefore reads the new selection, and assigning the
    /// same value again does not rebuild the cards.
    /// </summary>
    partial void OnCurrentCategoryChanged(UserProgressCategory value)
    {
        ApplyCurrentTestFilter();
    }

    partial void OnCurrentPartialTestScoresSubCategoryChanged(PartialTestScoresSubCategory value)
    {
        ApplyCurrentTestFilter();
    }

    partial void OnCurrentSimulatorTestScoresSubCategoryChanged(SimulatorTestScoresSubCategory value)
    {
        ApplyCurrentTestFilter();
    }
}
