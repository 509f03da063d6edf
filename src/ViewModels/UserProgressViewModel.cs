/*
 * Loads and filters a user's progress page: syllabus lesson progress, standalone AFOQT section
 * scores, per-simulator TBAS results, and full AFOQT and TBAS runs, both completed and paused.
 * RefreshAsync loads syllabus progress and then calls LoadTestDataAsync. That method fills a cache
 * of standalone tests and then runs one loader per source in turn, and each loader sets empty
 * collections and flags if it throws. Changes to the category and subcategory properties go
 * through generated change hooks into ApplyCurrentTestFilter. Assigning any full-run collection
 * rebuilds the combined grid and raises notifications for the computed visibility properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Collections.Generic;

namespace AFOQTTBASPrep.ViewModels;

public sealed partial class UserProgressViewModel : ObservableObject
{
    /// <summary>
    /// The data services are created once per view model and reused on every refresh.
    /// </summary>
    private readonly StandardTestDataService standardTestDataService = new();
    private readonly UAVDataService uavDataService = new();
    private readonly MTSDataService mtsDataService = new();
    private readonly RCSDataService rcsDataService = new();
    /// <summary>
    /// Cache of completed tests that are not part of a full run, one per TestUUID, newest first.
    /// ApplyCurrentTestFilter reads only this cache, so category switches reflect the last
    /// LoadTestDataAsync without reloading.
    /// </summary>
    private List<CompletedTestData> allCompletedTests = new();
    /// <summary>
    /// Set together with hasPendingNavigationRestore by SaveNavigationStateForTestReview;
    /// RestoreSavedNavigationState clears both, so a saved state is applied at most once.
    /// </summary>
    private UserProgressNavigationState? savedNavigationState;
    private bool hasPendingNavigationRestore;

    /// <summary>
    /// Replaced as a whole on each refresh rather than edited in place, so bindings see a new
    /// collection.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<SyllabusTrack> SyllabusTracks { get; set; } = new();

    /// <summary>
    /// Keeps this placeholder until RefreshAsync computes real totals.
    /// </summary>
    [ObservableProperty]
    public partial string OverallProgressText { get; set; } = "0/0 lessons completed";

    [ObservableProperty]
    public partial string SyllabusSnapshotText { get; set; } = "0 tracks";

    /// <summary>
    /// Set only after RefreshAsync completes; if the refresh throws it stays false, so the next
    /// InitializeAsync tries again.
    /// </summary>
    [ObservableProperty]
    public partial bool IsInitialized { get; set; }

    /// <summary>
    /// Every real change runs ApplyCurrentTestFilter through OnCurrentCategoryChanged.
    /// </summary>
    [ObservableProperty]
    public partial UserProgressCategory CurrentCategory { get; set; }

    [ObservableProperty]
    public partial PartialTestScoresSubCategory CurrentPartialTestScoresSubCategory { get; set; }

    [ObservableProperty]
    public partial SimulatorTestScoresSubCategory CurrentSimulatorTestScoresSubCategory { get; set; }

    /// <summary>
    /// Filled only for section-score categories and for simulator subcategories that reach the
    /// final branch of ApplyCurrentTestFilter. NONE, UAVScores and CockpitScores leave it empty
    /// because those pages bind to their own collections.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<CompletedTestData> CurrentTestCards { get; set; } = new();

    [ObservableProperty]
    public partial bool IsCurrentTestCollectionEmpty { get; set; } = true;

    /// <summary>
    /// Only the NONE branch and the final branch of ApplyCurrentTestFilter rewrite this. The other
    /// early returns leave the previous message in place.
    /// </summary>
    [ObservableProperty]
    public partial string NoTestDataMessage { get; set; } = "Once you complete an AFOQT test, you can review the test data here.";

    /// <summary>
    /// UAV results with full-TBAS run legs removed, newest first; IsUAVTestsEmpty is set alongside
    /// it.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<UAVTestData> UavTests { get; set; } = new();

    [ObservableProperty]
    public partial bool IsUAVTestsEmpty { get; set; } = true;

    [ObservableProperty]
    public partial ObservableCollection<MTSTestData> MtsTests { get; set; } = new();

    [ObservableProperty]
    public partial bool IsMtsTestsEmpty { get; set; } = true;

    [ObservableProperty]
    public partial ObservableCollection<Views.Tests.TBAS.RCSTest.Models.RCSGameData> RcsTests { get; set; } = new();

    [ObservableProperty]
    public partial bool IsRcsTestsEmpty { get; set; } = true;

    /// <summary>
    /// Assigning this rebuilds FullTestsGridItems through OnFullTbasRunsChanged.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<FullTbasRunCardData> FullTbasRuns { get; set; } = new();

    [ObservableProperty]
    public partial bool IsFullTbasRunsEmpty { get; set; } = true;

    [ObservableProperty]
    public partial ObservableCollection<FullAfoqtRunCardData> FullAfoqtRuns { get; set; } = new();

    [ObservableProperty]
    public partial bool IsFullAfoqtRunsEmpty { get; set; } = true;

    /// <summary>
    /// Assigning either paused collection raises IsFullTestsSectionEmpty and its visibility
    /// property, then rebuilds the grid.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<FullTbasPausedRunCardData> PausedFullTbasRuns { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<FullAfoqtPausedRunCardData> PausedFullAfoqtRuns { get; set; } = new();

    /// <summary>
    /// The combined Full Tests list built by RebuildFullTestsGrid; the view does not populate it
    /// directly.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<FullTestsGridItem> FullTestsGridItems { get; set; } = new();

    /// <summary>
    /// Lookup for PausedRunFor, replaced on every TBAS load. Keys are compared case-sensitively, so
    /// an id must match exactly.
    /// </summary>
    private Dictionary<string, TbasRunRecord> pausedRunsById = new(StringComparer.Ordinal);

    private Dictionary<string, FullAfoqtPausedRunCardData> pausedAfoqtRunsById = new(StringComparer.Ordinal);

    /// <summary>
    /// Run ids for which winner rows have already been requested. It lives as long as the view
    /// model and is never cleared, even when a load fails, so each pending run triggers
    /// RequestWinnerRows on at most one load.
    /// </summary>
    private readonly HashSet<string> rowsRequestedFor = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Computed rather than stored, so the change hooks below raise its notification by hand
    /// whenever an input changes.
    /// </summary>
    public bool IsFullTestsSectionEmpty =>
        PausedFullTbasRuns.Count == 0 &&
        PausedFullAfoqtRuns.Count == 0 &&
        IsFullTbasRunsEmpty &&
        IsFullAfoqtRunsEmpty;

    public bool IsFullTbasPausedRunVisible => PausedFullTbasRuns.Count > 0;

    public bool IsFullAfoqtPausedRunVisible => PausedFullAfoqtRuns.Count > 0;

    public string FullTestsNoDataMessage => "Once you complete a Full AFOQT or Full TBAS Test, you can review the results here.";

    public string UAVNoDataMessage => "Once you complete a UAV Simulator test, you can review the test data here.";

    public string MTSNoDataMessage => "Once you complete a MTS Simulator test, you can review the test data here.";

    public string RCSNoDataMessage => "Once you complete a Cockpit Simulator test, you can review the test data here.";

    // Full Tests grid: paused rows first, then completed rows, each sorted newest-first.
    private void RebuildFullTestsGrid()
    {
        // OrderByDescending is stable, so when an AFOQT and a TBAS paused row share a timestamp,
        // the AFOQT row stays first because it is concatenated first.
        var paused = PausedFullAfoqtRuns
            .Select(FullTestsGridItem.FromPausedAfoqt)
            .Concat(PausedFullTbasRuns.Select(FullTestsGridItem.FromPausedTbas))
            .OrderByDescending(item => item.SortTimestamp)
            .ToList();

        var completed = FullAfoqtRuns
            .Select(FullTestsGridItem.FromCompletedAfoqt)
            .Concat(FullTbasRuns.Select(FullTestsGridItem.FromCompletedTbas))
            .OrderByDescending(item => item.SortTimestamp)
            .ToList();

        // A single load assigns several full-run collections, so this runs once per assignment and
        // briefly combines new and old data until the last one is set. The assignment itself
        // raises IsFullTestsSectionEmpty through OnFullTestsGridItemsChanged.
        FullTestsGridItems = new ObservableCollection<FullTestsGridItem>(paused.Concat(completed));
    }

    /// <summary>
    /// Ensures the View Results data is loaded only on the first visit.
    /// Refresh still reloads on demand.
    /// </summary>
    public async Task InitializeAsync()
    {
        // This guard makes later visits skip loading; call RefreshAsync directly to force a
        // reload.
        if (IsInitialized)
        {
            return;
        }

        await RefreshAsync();
        IsInitialized = true;
    }

    public async Task RefreshAsync()
    {
        // The syllabus service is initialized before its progress is refreshed, and tracks are
        // read only after both finish, so the counts below are current.
        await SyllabusDataService.Instance.InitializeAsync();
        await SyllabusDataService.Instance.RefreshProgressAsync();

        var tracks = SyllabusDataService.Instance.GetAllTracks()
            .OrderBy(track => track.SortOrder)
            .ToList();

        SyllabusTracks = new ObservableCollection<SyllabusTrack>(tracks);

        // Totals are summed across all tracks, so one track with many lessons weighs more than a
        // small one.
        var totalLessons = tracks.Sum(track => track.TotalLessons);
        var completedLessons = tracks.Sum(track => track.CompletedLessons);
        // When there are no lessons the result is 0, which avoids a 0/0 division that would yield
        // NaN. Example: 12 of 40 lessons gives 12 / 40.0 * 100 = 30.
        var percentComplete = totalLessons > 0
            ? completedLessons / (double)totalLessons * 100d
            : 0;

        // Math.Round rounds midpoints to even, so 12.5 shows as 12. Example: 7 of 9 is 77.78,
        // which gives "7/9 lessons completed (78%)".
        OverallProgressText = $"{completedLessons}/{totalLessons} lessons completed ({Math.Round(percentComplete):0}%)";
        SyllabusSnapshotText = $"{tracks.Count} tracks";

        await LoadTestDataAsync(showLoading: true);
    }

    public async Task LoadTestDataAsync(bool showLoading = false)
    {
        // This call has no try/catch, so a failure here propagates and skips every loader below.
        // The per-source loaders each catch their own errors.
        var allTests = await standardTestDataService.LoadCompletedTestsAsync();

        // Tests with a non-blank FullRunId belong to a full run and are excluded. For duplicate
        // TestUUIDs the first record in service order is kept. Example: two entries with the same
        // UUID leave only the one returned first.
        allCompletedTests = allTests
            .Where(test => string.IsNullOrWhiteSpace(test.FullRunId))
            .GroupBy(test => test.TestUUID)
            .Select(group => group.First())
            .OrderByDescending(test => test.DateTaken)
            .ToList();

        // The loaders run one after another and each swallows its own exception, so one failing
        // source leaves the others populated.
        await LoadUAVTestsAsync();
        await LoadMtsTestsAsync();
        await LoadRcsTestsAsync();
        await LoadFullTbasRunsAsync();
        await LoadFullAfoqtRunsAsync();

        // Rebuild the filtered list for the current sub-page.
        ApplyCurrentTestFilter();
    }

    private async Task LoadFullTbasRunsAsync()
    {
        try
        {
            // LoadVisibleRuns is synchronous, so it is moved onto the thread pool. The property
            // assignments after the await resume on the captured context.
            var records = await Task.Run(() => TbasRunHost.LoadVisibleRuns());
            var completed = new List<FullTbasRunCardData>();
            var newlyWaiting = new List<string>();

            // Only the exact, case-sensitive state "completed" counts; every other state is listed
            // as paused below.
            foreach (var record in records.Where(r => r.State == "completed"))
            {
                // Each completed run derives its leg ids, loads a result snapshot for them, and
                // evaluates pass flags and per-leg outcomes from that snapshot.
                var legIds = FullTbasResultLegIds.From(record);
                var snapshot = await FullTbasResultLoader.LoadAsync(legIds, record);
                var passResults = FullTbasRunPassEvaluator.Evaluate(snapshot);
                var outcomes = FullTbasRunPassEvaluator.EvaluateOutcomes(snapshot);

                // The && short-circuits, so only pending runs are added. HashSet.Add returns false
                // for an id already seen on an earlier load, which keeps the same run from being
                // queued twice.
                if (outcomes.AnyPending && rowsRequestedFor.Add(record.RunId))
                {
                    newlyWaiting.Add(record.RunId);
                }

                completed.Add(new FullTbasRunCardData
                {
                    RunSessionId = record.RunId,
                    CompletedAt = FullTbasRunPassEvaluator.ResolveCompletedAt(
                        snapshot,
                        record.UpdatedAtUtc.ToLocalTime()),
                    LegIds = legIds,
                    UavPassed = passResults.UavPassed,
                    MtsPassed = passResults.MtsPassed,
                    CockpitPassed = passResults.CockpitPassed,
                    Outcomes = outcomes,
                });
            }

            // One request covers every run that became pending during this load.
            if (newlyWaiting.Count > 0)
            {
                TbasRunHost.RequestWinnerRows();
            }

            FullTbasRuns = new ObservableCollection<FullTbasRunCardData>(
                completed.OrderByDescending(c => c.CompletedAt));
            IsFullTbasRunsEmpty = FullTbasRuns.Count == 0;

            // Paused (non-completed) runs, per-run Continue.
            var pausedRecords = records
                .Where(r => r.State != "completed")
                .OrderByDescending(r => r.UpdatedAtUtc)
                .ToList();
            // ToDictionary throws on a duplicate RunId. That lands in the catch below and empties
            // both the completed and the paused TBAS lists.
            pausedRunsById = pausedRecords.ToDictionary(r => r.RunId, StringComparer.Ordinal);
            PausedFullTbasRuns = new ObservableCollection<FullTbasPausedRunCardData>(
                pausedRecords.Select(ToPausedCard));
        }
        catch (Exception)
        {
            // On failure all four TBAS outputs are reset together, so completed and paused data
            // never mix results from different loads.
            FullTbasRuns = new ObservableCollection<FullTbasRunCardData>();
            IsFullTbasRunsEmpty = true;
            pausedRunsById = new Dictionary<string, TbasRunRecord>(StringComparer.Ordinal);
            PausedFullTbasRuns = new ObservableCollection<FullTbasPausedRunCardData>();
        }
    }

    private async Task LoadFullAfoqtRunsAsync()
    {
        try
        {
            var runs = await FullAfoqtRunDataService.Instance.LoadVisibleRunsAsync();
            var completed = new List<FullAfoqtRunCardData>();

            // Status is matched exactly and case-sensitively.
            foreach (var run in runs.Where(r => string.Equals(
                r.Status,
                "completed",
                StringComparison.Ordinal)))
            {
                var snapshot = FullAfoqtRunDataService.Instance.LoadCompletedSnapshot(run);
                // A run with no CompletedAt is dated by its StartedAt.
                completed.Add(FullAfoqtRunCardBuilder.BuildCompleted(
                    snapshot,
                    run.CompletedAt ?? run.StartedAt));
            }

            FullAfoqtRuns = new ObservableCollection<FullAfoqtRunCardData>(
                completed.OrderByDescending(c => c.CompletedAt));
            IsFullAfoqtRunsEmpty = FullAfoqtRuns.Count == 0;

            // Only "in_progress" counts as paused. A run with any other non-completed status
            // appears in neither list.
            var pausedCards = runs
                .Where(r => string.Equals(
                    r.Status,
                    "in_progress",
                    StringComparison.Ordinal))
                .Select(FullAfoqtRunCardBuilder.BuildPaused)
                .ToList();

            // A duplicate RunId throws and falls into the catch, which clears all AFOQT run data.
            pausedAfoqtRunsById = pausedCards.ToDictionary(r => r.RunId, StringComparer.Ordinal);
            PausedFullAfoqtRuns = new ObservableCollection<FullAfoqtPausedRunCardData>(pausedCards);
        }
        catch (Exception)
        {
            FullAfoqtRuns = new ObservableCollection<FullAfoqtRunCardData>();
            IsFullAfoqtRunsEmpty = true;
            pausedAfoqtRunsById = new Dictionary<string, FullAfoqtPausedRunCardData>(StringComparer.Ordinal);
            PausedFullAfoqtRuns = new ObservableCollection<FullAfoqtPausedRunCardData>();
        }
    }

    /// <summary>
    /// Returns the type's default when the id is not among the paused runs from the latest load.
    /// </summary>
    public TbasRunRecord? PausedRunFor(string runId) =>
        pausedRunsById.GetValueOrDefault(runId);

    public FullAfoqtPausedRunCardData? PausedFullAfoqtRunFor(string runId) =>
        pausedAfoqtRunsById.GetValueOrDefault(runId);

    /// <summary>
    /// StartedAt is filled from the record's last update time. The leg flags read positions 0, 1
    /// and 2 as UAV, MTS and RCS, so the record must hold at least three legs.
    /// </summary>
    private static FullTbasPausedRunCardData ToPausedCard(TbasRunRecord record) => new()
    {
        RunId = record.RunId,
        StartedAt = record.UpdatedAtUtc.ToLocalTime(),
        CompletedLegCount = record.CompletedLegCount,
        NextLegIndex = record.NextIndex,
        NextLegTitle = NextLegTitle(record.NextIndex),
        IsUavLegSaved = record.Legs[0].IsCompleted,
        IsMtsLegSaved = record.Legs[1].IsCompleted,
        IsRcsLegSaved = record.Legs[2].IsCompleted,
    };

    /// <summary>
    /// Indexes 0 to 2 name the next leg; any other value, including 3 once all legs are done, shows
    /// "Results".
    /// </summary>
    private static string NextLegTitle(int index) => index switch
    {
        0 => "Directional Orientation",
        1 => "Multi-Tasking",
        2 => "Stick and Rudder",
        _ => "Results",
    };

    private async Task LoadRcsTestsAsync()
    {
        try
        {
            var results = await rcsDataService.LoadResultsAsync();

            // The predicate matches the hyphenated "D" GUID format, so each TestUuid is formatted
            // that way before the check.
            var isRunLeg = TbasRunLeakGuard.RunLegFilter();
            var filteredTests = results
                .Where(r => !isRunLeg(r.TestUuid.ToString("D")))
                .OrderByDescending(r => r.DateTaken)
                .ToList();

            RcsTests = new ObservableCollection<Views.Tests.TBAS.RCSTest.Models.RCSGameData>(filteredTests);
            IsRcsTestsEmpty = RcsTests.Count == 0;
        }
        catch (Exception)
        {
            RcsTests = new ObservableCollection<Views.Tests.TBAS.RCSTest.Models.RCSGameData>();
            IsRcsTestsEmpty = true;
        }
    }

    /// <summary>
    /// Captures the three navigation properties before leaving for a review page, so the same
    /// category and subcategory can be shown again on return.
    /// </summary>
    public void SaveNavigationStateForTestReview()
    {
        savedNavigationState = new UserProgressNavigationState(
            CurrentCategory,
            CurrentPartialTestScoresSubCategory,
            CurrentSimulatorTestScoresSubCategory);
        hasPendingNavigationRestore = true;
    }

    /// <summary>
    /// Returns false when nothing was saved or the state was already consumed, which lets the
    /// caller fall back to its own default navigation.
    /// </summary>
    public bool RestoreSavedNavigationState()
    {
        if (!hasPendingNavigationRestore || savedNavigationState == null)
        {
            return false;
        }

        var state = savedNavigationState.Value;
        // Each assignment runs ApplyCurrentTestFilter only if the value actually changes.
        // Restoring identical values therefore triggers no rebuild, and changed values can trigger
        // up to three.
        CurrentCategory = state.CurrentCategory;
        CurrentPartialTestScoresSubCategory = state.CurrentPartialTestScoresSubCategory;
        CurrentSimulatorTestScoresSubCategory = state.CurrentSimulatorTestScoresSubCategory;
        hasPendingNavigationRestore = false;
        savedNavigationState = null;
        return true;
    }

    private async Task LoadUAVTestsAsync()
    {
        try
        {
            var uavResults = await uavDataService.GetAllTestResultsAsync();

            var isRunLeg = TbasRunLeakGuard.RunLegFilter();
            var filteredTests = uavResults
                .Where(e =>
                {
                    // Strip run-leg TestSessionIds in any UUID format before they reach
                    // the progress list.
                    var normalized = Guid.TryParse(e.TestSessionId, out var g)
                        ? g.ToString("D") : (e.TestSessionId ?? string.Empty);
                    // Guid.TryParse also accepts braced or unhyphenated forms, which are rewritten
                    // to "D" before the check. A non-GUID id is checked as is, and a null id as an
                    // empty string.
                    return !isRunLeg(normalized);
                })
                .Select(e => new UAVTestData
                {
                    TestSessionId = e.TestSessionId,
                    DateTaken = e.CompletedAt,
                    CorrectTargets = e.CorrectAnswers,
                    TotalTargets = e.TotalQuestions,
                    AverageTimePerCorrectTarget = e.AverageReactionTime,
                    IsFullRun = UAVFullModeData.IsFullSession(e.FullModeDataJson)
                })
                .OrderByDescending(t => t.DateTaken)
                .ToList();

            UavTests = new ObservableCollection<UAVTestData>(filteredTests);
            IsUAVTestsEmpty = UavTests.Count == 0;
        }
        catch (Exception)
        {
            UavTests = new ObservableCollection<UAVTestData>();
            IsUAVTestsEmpty = true;
        }
    }

    private async Task LoadMtsTestsAsync()
    {
        try
        {
            var results = await mtsDataService.LoadResultsAsync();
            var isRunLeg = TbasRunLeakGuard.RunLegFilter();
            // MTS results are converted to display data only after run legs are removed, and then
            // sorted newest first.
            var filteredTests = results
                .Where(r => !isRunLeg(r.TestUuid.ToString("D")))
                .Select(MTSTestData.FromSessionResult)
                .OrderByDescending(t => t.DateTaken)
                .ToList();

            MtsTests = new ObservableCollection<MTSTestData>(filteredTests);
            IsMtsTestsEmpty = MtsTests.Count == 0;
        }
        catch (Exception)
        {
            MtsTests = new ObservableCollection<MTSTestData>();
            IsMtsTestsEmpty = true;
        }
    }

    private void ApplyCurrentTestFilter()
    {
        // NONE is the only early branch that also resets the message to the AFOQT default.
        if (CurrentCategory == UserProgressCategory.NONE)
        {
            CurrentTestCards = new ObservableCollection<CompletedTestData>();
            IsCurrentTestCollectionEmpty = true;
            NoTestDataMessage = "Once you complete an AFOQT test, you can review the test data here.";
            return;
        }

        // FullTests is rendered by a separate UI branch.
        if (CurrentCategory == UserProgressCategory.FullTests)
        {
            CurrentTestCards = new ObservableCollection<CompletedTestData>();
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Special case: Simulator Scores with subcategory NONE shows the picker.
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.NONE)
        {
            CurrentTestCards = new ObservableCollection<CompletedTestData>();
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Special case: UAV scores are rendered separately.
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.UAVScores)
        {
            CurrentTestCards = new ObservableCollection<CompletedTestData>();
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Special case: Cockpit (RCS) scores are rendered separately.
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores &&
            CurrentSimulatorTestScoresSubCategory == SimulatorTestScoresSubCategory.CockpitScores)
        {
            CurrentTestCards = new ObservableCollection<CompletedTestData>();
            IsCurrentTestCollectionEmpty = true;
            return;
        }

        // Any category other than PartialTestScores uses the simulator filter. After the early
        // returns above, only MTSScores or an unlisted subcategory reaches it.
        var filteredTests = CurrentCategory == UserProgressCategory.PartialTestScores
            ? FilterPartialTestScoresSubCategory(allCompletedTests)
            : FilterSimulatorTestScoresSubCategory(allCompletedTests);

        CurrentTestCards = new ObservableCollection<CompletedTestData>(filteredTests);
        IsCurrentTestCollectionEmpty = CurrentTestCards.Count == 0;
        NoTestDataMessage = GetNoDataMessage();
    }

    private IEnumerable<CompletedTestData> FilterPartialTestScoresSubCategory(IEnumerable<CompletedTestData> allTests)
    {
        // An unlisted subcategory falls back to Math Skills, so the page never shows every subject
        // at once.
        var filtered = CurrentPartialTestScoresSubCategory switch
        {
            PartialTestScoresSubCategory.MathSkills
                => allTests.Where(test => MathSkillsSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.ReadingComprehension
                => allTests.Where(test => ReadingComprehensionSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.PhysicalScience
                => allTests.Where(test => PhysicalScienceSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.Aviation
                => allTests.Where(test => AviationSubjects.Contains(test.Subject)),
            PartialTestScoresSubCategory.BlockCounting
                => allTests.Where(test => BlockCountingSubjects.Contains(test.Subject)),
            _
                => allTests.Where(test => MathSkillsSubjects.Contains(test.Subject))
        };

        // Order: Date Taken descending (most recent first)
        return filtered.OrderByDescending(test => test.DateTaken);
    }

    private IEnumerable<CompletedTestData> FilterSimulatorTestScoresSubCategory(IEnumerable<CompletedTestData> allTests)
    {
        // Tests are matched by Subject on the shared cache, not by the per-simulator collections.
        var filtered = CurrentSimulatorTestScoresSubCategory switch
        {
            SimulatorTestScoresSubCategory.MTSScores
                => allTests.Where(test => test.Subject == TestSubject.MTS),
            SimulatorTestScoresSubCategory.UAVScores
                => allTests.Where(test => test.Subject == TestSubject.UAV),
            SimulatorTestScoresSubCategory.CockpitScores
                => allTests.Where(test => test.Subject == TestSubject.RCS),
            _
                => Enumerable.Empty<CompletedTestData>()
        };

        // Order: Date Taken descending (most recent first)
        return filtered.OrderByDescending(test => test.DateTaken);
    }

    private string GetNoDataMessage()
    {
        // Within simulator scores, only MTSScores reaches this method through
        // ApplyCurrentTestFilter, so the other arms serve any other caller.
        if (CurrentCategory == UserProgressCategory.SimulatorTestScores)
        {
            return CurrentSimulatorTestScoresSubCategory switch
            {
                SimulatorTestScoresSubCategory.MTSScores
                    => "Once you complete a MTS test, you can review the test data here.",
                SimulatorTestScoresSubCategory.CockpitScores
                    => "Once you complete a Cockpit test, you can review the test data here.",
                _
                    => "Once you complete a Simulator test, you can review the test data here."
            };
        }

        // Reached for section-score categories; an unlisted subcategory gets the generic message.
        return CurrentPartialTestScoresSubCategory switch
        {
            PartialTestScoresSubCategory.MathSkills
                => "Once you complete a Math Skills test, you can review the test data here.",
            PartialTestScoresSubCategory.ReadingComprehension
                => "Once you complete a Reading Comprehension test, you can review the test data here.",
            PartialTestScoresSubCategory.PhysicalScience
                => "Once you complete a Physical Science test, you can review the test data here.",
            PartialTestScoresSubCategory.Aviation
                => "Once you complete an Aviation test, you can review the test data here.",
            PartialTestScoresSubCategory.BlockCounting
                => "Once you complete a Block Counting test, you can review the test data here.",
            _
                => "Once you complete a test, you can review the test data here."
        };
    }

    /// <summary>
    /// The generated setter calls this hook only when the value differs, so setting the same
    /// category does not rebuild the list.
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

    /// <summary>
    /// Completed and paused runs are assigned separately during a load, so each of these hooks
    /// rebuilds the grid on its own.
    /// </summary>
    partial void OnFullTbasRunsChanged(ObservableCollection<FullTbasRunCardData> value)
    {
        RebuildFullTestsGrid();
    }

    /// <summary>
    /// IsFullTestsSectionEmpty depends on this flag but is computed, so it needs an explicit
    /// notification.
    /// </summary>
    partial void OnIsFullTbasRunsEmptyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFullTestsSectionEmpty));
    }

    partial void OnFullAfoqtRunsChanged(ObservableCollection<FullAfoqtRunCardData> value)
    {
        RebuildFullTestsGrid();
    }

    partial void OnIsFullAfoqtRunsEmptyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFullTestsSectionEmpty));
    }

    /// <summary>
    /// The paused counts feed both IsFullTestsSectionEmpty and the visibility property, so both are
    /// raised before the grid is rebuilt.
    /// </summary>
    partial void OnPausedFullTbasRunsChanged(ObservableCollection<FullTbasPausedRunCardData> value)
    {
        OnPropertyChanged(nameof(IsFullTestsSectionEmpty));
        OnPropertyChanged(nameof(IsFullTbasPausedRunVisible));
        RebuildFullTestsGrid();
    }

    partial void OnPausedFullAfoqtRunsChanged(ObservableCollection<FullAfoqtPausedRunCardData> value)
    {
        OnPropertyChanged(nameof(IsFullTestsSectionEmpty));
        OnPropertyChanged(nameof(IsFullAfoqtPausedRunVisible));
        RebuildFullTestsGrid();
    }

    /// <summary>
    /// Raised again after every grid rebuild, so bindings re-read the empty state after each
    /// change.
    /// </summary>
    partial void OnFullTestsGridItemsChanged(ObservableCollection<FullTestsGridItem> value)
    {
        OnPropertyChanged(nameof(IsFullTestsSectionEmpty));
    }

    /// <summary>
    /// These sets decide which subjects each section-score page shows. A subject left out of every
    /// set never appears under section scores.
    /// </summary>
    private static readonly HashSet<TestSubject> MathSkillsSubjects = new()
    {
        TestSubject.MathKnowledge,
        TestSubject.ArithmeticReasoning
    };

    /// <summary>
    /// Word Knowledge, Verbal Analogies, Reading Comprehension and Table Reading all share the
    /// Reading Comprehension page.
    /// </summary>
    private static readonly HashSet<TestSubject> ReadingComprehensionSubjects = new()
    {
        TestSubject.WordKnowledge,
        TestSubject.VerbalAnalogies,
        TestSubject.ReadingComprehension,
        TestSubject.TableReading
    };

    private static readonly HashSet<TestSubject> PhysicalScienceSubjects = new()
    {
        TestSubject.PhysicalScience
    };

    private static readonly HashSet<TestSubject> AviationSubjects = new()
    {
        TestSubject.AviationInformation,
        TestSubject.InstrumentComprehension
    };

    private static readonly HashSet<TestSubject> BlockCountingSubjects = new()
    {
        TestSubject.BlockCounting
    };
}
