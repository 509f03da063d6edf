/*
 * Exercises the Tests tab through its view models and services: route changes in TestsViewModel,
 * question selection against saved history, saving and reloading completed results, the three
 * generated test types, User Progress listing and progress sync. Most tests save CompletedTestData
 * through one StandardTestDataService and read it back through another service or view model, so
 * they rely on all of them sharing one local store. The sync test starts a stub backend through
 * TestStub, signs in through the shared AuthService, and then inspects both the stub's
 * progress.json file and the local SQLite table directly. Questions builds throwaway question
 * pools, and EventuallyAsync polls until background work has landed.
 */
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Stubs;
using AFOQTTBASPrep.ViewModels;
using Microsoft.AspNetCore.Builder;
using SQLite;

// The sync test signs in through the process-wide AuthService and FirebaseInitializer, which keep
// the first stub address they see; test classes must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AFOQTTBASPrep.Tests;

/// <summary>
/// Tests tab: test grid and routes, question selection, result save, Block Counting, Table
/// Reading and Instrument Comprehension generation, User Progress and progress sync.
/// </summary>
public class TestsTabTests
{
    // --- Test grid, picker, routes ----------------------------------------------------------

    [Fact]
    public void PrimaryAndSecondaryPicksOpenTheirScreensAndBackReturnsToTheGrid()
    {
        var tests = new TestsViewModel();

        // Primary picks are grid positions: 4 goes straight to the Block Counting menu, while 2
        // selects Physical Science and shows its instructions.
        tests.SelectPrimaryTest(4);
        Assert.Equal(TestsRoute.BCMenu, tests.CurrentRoute);

        tests.SelectPrimaryTest(2);
        Assert.Equal(TestsRoute.TestInstruction, tests.CurrentRoute);
        Assert.Equal(TestSubject.PhysicalScience, tests.SelectedSubject);
        // Going back from the instructions of a primary pick returns to the grid and clears
        // SelectedSubject.
        tests.NavigateBackFromInstruction();
        Assert.Equal(TestsRoute.TestSelection, tests.CurrentRoute);
        Assert.Null(tests.SelectedSubject);

        // Pick 1 leads on to a secondary choice, so going back from its instructions returns to
        // the secondary picker rather than the grid.
        tests.SelectPrimaryTest(1);
        tests.SelectSecondaryTest(TestSubject.TableReading);
        // Table Reading has its own menu instead of the instruction screen that Word Knowledge
        // gets.
        Assert.Equal(TestsRoute.TRMenu, tests.CurrentRoute);
        tests.SelectSecondaryTest(TestSubject.WordKnowledge);
        Assert.Equal(TestsRoute.TestInstruction, tests.CurrentRoute);
        tests.NavigateBackFromInstruction();
        Assert.Equal(TestsRoute.SecondaryTestSelection, tests.CurrentRoute);
    }

    [Fact]
    public void EveryAcademicSubjectIsAStandardTestWithQuestionsAndATimeLimit()
    {
        var academic = new[]
        {
            TestSubject.MathKnowledge, TestSubject.ArithmeticReasoning, TestSubject.WordKnowledge,
            TestSubject.VerbalAnalogies, TestSubject.ReadingComprehension, TestSubject.PhysicalScience,
            TestSubject.AviationInformation
        };

        // Each academic subject needs a positive question count and time limit, and Block Counting
        // is the counter-case that is not a standard question test.
        Assert.All(academic, subject =>
        {
            var config = TestConfiguration.Get(subject);
            Assert.True(config.IsStandardQuestionTest);
            Assert.True(config.QuestionCount > 0 && config.TimeLimitMinutes > 0);
        });
        Assert.False(TestConfiguration.Get(TestSubject.BlockCounting).IsStandardQuestionTest);
        // The MSC icon must be a packaged app resource, which is what the ms-appx scheme
        // addresses.
        Assert.StartsWith("ms-appx:///", TestConfiguration.GetSelectionCellIconVisual(TestSubject.MSC).ImageUri);
    }

    // --- Question selection -----------------------------------------------------------------

    [Fact]
    public async Task SelectionAvoidsTheQuestionsOfTheLastTestsOfTheSubject()
    {
        var data = new StandardTestDataService();
        var pool = Questions(10, QuestionDifficulty.Moderate);
        // Six of the ten questions become the history: three are recorded as correct and three as
        // incorrect, and both count as seen.
        var seen = pool.Take(6).Select(q => q.TestQuestionID).ToList();
        await data.SaveTestResultAsync(new CompletedTestData
        {
            Subject = TestSubject.VerbalAnalogies,
            CorrectlyAnsweredQuestionHashes = seen.Take(3).ToList(),
            IncorrectlyAnsweredQuestionHashes = seen.Skip(3).ToList()
        });

        var selection = new QuestionSelectionService(data);
        // With four unseen questions, a request for 4 is filled from unseen questions alone, while
        // a request for 7 must reach back into the seen ones.
        var unseenOnly = await selection.SelectQuestionsAsync(pool, TestSubject.VerbalAnalogies, 4);
        var toppedUp = await selection.SelectQuestionsAsync(pool, TestSubject.VerbalAnalogies, 7);

        Assert.Equal(4, unseenOnly.Count);
        Assert.DoesNotContain(unseenOnly, q => seen.Contains(q.TestQuestionID));
        Assert.Equal(7, toppedUp.Count);
        // All four unseen questions, topped up with three recently seen ones.
        Assert.Equal(3, toppedUp.Count(q => seen.Contains(q.TestQuestionID)));
    }

    [Fact]
    public async Task MathQuestionsAreSplitEvenlyOverTheFourDifficultiesWithTheRemainderLast()
    {
        // The pool holds 40 questions, ten at each difficulty, so no level runs short.
        var pool = new[] { QuestionDifficulty.Easy, QuestionDifficulty.Moderate, QuestionDifficulty.Hard, QuestionDifficulty.VeryHard }
            .SelectMany(level => Questions(10, level)).ToList();

        var selected = await new QuestionSelectionService(new StandardTestDataService())
            .SelectQuestionsAsync(pool, TestSubject.MathKnowledge, 10);

        // 10 split four ways gives 2 per level, and the remainder of 2 goes to VeryHard, which
        // makes 2, 2, 2, 4.
        Assert.Equal(new[] { 2, 2, 2, 4 }, new[] { QuestionDifficulty.Easy, QuestionDifficulty.Moderate, QuestionDifficulty.Hard, QuestionDifficulty.VeryHard }
            .Select(level => selected.Count(q => q.Difficulty == level)));
    }

    [Fact]
    public async Task ReadingComprehensionTakesWholePassages()
    {
        // Three passages of four questions; a passage is the text before the first blank line.
        var pool = Enumerable.Range(0, 3).SelectMany(passage => Questions(4, QuestionDifficulty.Easy, q =>
            q.QuestionText = $"Passage {passage} about flight.\n\nQuestion {q.TestQuestionID}?")).ToList();

        // Eight questions means exactly two whole passages of four, counted by the distinct text
        // before the first blank line.
        var selected = await new QuestionSelectionService(new StandardTestDataService())
            .SelectQuestionsAsync(pool, TestSubject.ReadingComprehension, 8);

        Assert.Equal(8, selected.Count);
        Assert.Equal(2, selected.Select(q => q.QuestionText.Split("\n\n")[0]).Distinct().Count());
    }

    // --- Result save and review --------------------------------------------------------------

    [Fact]
    public async Task ASavedResultIsReadBackWithItsQuestionsAndAnswers()
    {
        var data = new StandardTestDataService();
        // The first question result is answered correctly and carries an explanation; the second
        // picks index 0 when the correct index is 1.
        var result = new CompletedTestData
        {
            Subject = TestSubject.WordKnowledge,
            QuestionsAnswered = 2,
            QuestionsCorrect = 1,
            QuestionResults =
            {
                new CompletedQuestionResult { QuestionId = "wk-1", Answers = { "a", "b" }, CorrectAnswerIndex = 0, SelectedAnswerIndex = 0, Explanation = "because" },
                new CompletedQuestionResult { QuestionId = "wk-2", Answers = { "a", "b" }, CorrectAnswerIndex = 1, SelectedAnswerIndex = 0 }
            }
        };

        await data.SaveTestResultAsync(result);
        // The result is read back by its TestUUID, the same key the User Progress and sync tests
        // use.
        var loaded = await data.LoadCompletedTestByUuidAsync(result.TestUUID);

        Assert.NotNull(loaded);
        // The title comes from the subject; it is not set on the saved result.
        Assert.Equal("Word Knowledge", loaded!.TestTitle);
        // IsCorrect compares the selected index with the correct index: 0 against 0 gives true,
        // and 0 against 1 gives false.
        Assert.Equal(new[] { true, false }, loaded.QuestionResults.Select(q => q.IsCorrect));
        Assert.Equal("because", loaded.QuestionResults[0].Explanation);
        // An unknown UUID yields null rather than an exception.
        Assert.Null(await data.LoadCompletedTestByUuidAsync(Guid.NewGuid()));
    }

    // --- Block Counting, Table Reading, Instrument Comprehension ------------------------------

    [Fact]
    public void BlockCountingDrawsDistinctQuestionsAndNeverMoreThanTheBank()
    {
        var service = new BlockCountingQuestionService();

        // Thirty questions must all differ, and every answer must be a block count from 1 to 9.
        var thirty = service.GenerateQuestions(30);
        Assert.Equal(30, thirty.Distinct().Count());
        Assert.All(thirty, q => Assert.InRange(q.CorrectAnswer, 1, 9));
        // A request for 200 is capped at the 95 questions the bank holds.
        Assert.Equal(95, service.GenerateQuestions(200).Count);
    }

    [Fact]
    public void TableReadingAsksForTheCellAtTheCoordinatesAmongFourDistinctValues()
    {
        // The arguments are 20 questions, 12 columns and 3 rows, which are normalised as the next
        // comment describes.
        var questions = new TableReadingQuestionService().GenerateQuestions(20, 12, 3);

        Assert.All(questions, q =>
        {
            // 12 columns become 11 (odd), 3 rows are raised to the minimum of 5.
            Assert.Equal(11, q.GridData.Length);
            Assert.All(q.GridData, column => Assert.Equal(5, column.Length));
            // The 11 by 5 grid holds each value from 1 to 55 exactly once.
            Assert.Equal(Enumerable.Range(1, 55), q.GridData.SelectMany(c => c).Order());
            // Coordinates are centred. X is offset by 5, the middle of 11 columns, and Y is
            // flipped around row 2, the middle of 5 rows, so (0,0) is the centre cell and X = -5,
            // Y = 2 maps to column 0, row 0.
            Assert.Equal(q.GridData[q.CoordinateX + 5][2 - q.CoordinateY], q.AnswerOptions[q.CorrectAnswerIndex]);
            Assert.Equal(4, q.AnswerOptions.Distinct().Count());
        });
    }

    [Fact]
    public void InstrumentComprehensionHasExactlyOneOptionMatchingTheInstruments()
    {
        var questions = new InstrumentComprehensionQuestionService().GenerateQuestions(50);

        Assert.Equal(50, questions.Count);
        Assert.All(questions, q =>
        {
            // The four options must show four different aircraft images.
            Assert.Equal(4, q.Options.Select(o => o.F35ImageBaseName).Distinct().Count());
            // Exactly one option agrees with the instruments on direction, bank and pitch, and it
            // must be the option at CorrectOptionIndex.
            var matching = q.Options.Where(o => o.Direction == q.Direction && o.AngleOfBank == q.AngleOfBank && o.Pitch == q.Pitch).ToList();
            Assert.Same(q.Options[q.CorrectOptionIndex], Assert.Single(matching));
        });
    }

    // --- User Progress -----------------------------------------------------------------------

    [Fact]
    public async Task PartialTestsListStandaloneResultsButNotFullRunLegsAndTheTabIsRestoredAfterAReview()
    {
        var data = new StandardTestDataService();
        var standalone = new CompletedTestData { Subject = TestSubject.ArithmeticReasoning, QuestionsAnswered = 3 };
        // A result with a FullRunId is one leg of a full run, not a standalone test.
        var runLeg = new CompletedTestData { Subject = TestSubject.ArithmeticReasoning, FullRunId = Guid.NewGuid().ToString() };
        await data.SaveTestResultAsync(standalone);
        await data.SaveTestResultAsync(runLeg);

        // Partial Test Scores with the Math Skills subcategory is the view expected to list
        // Arithmetic Reasoning results.
        var progress = new UserProgressViewModel
        {
            CurrentCategory = UserProgressCategory.PartialTestScores,
            CurrentPartialTestScoresSubCategory = PartialTestScoresSubCategory.MathSkills
        };
        await progress.LoadTestDataAsync(showLoading: false);

        Assert.Contains(progress.CurrentTestCards, t => t.TestUUID == standalone.TestUUID);
        Assert.DoesNotContain(progress.CurrentTestCards, t => t.TestUUID == runLeg.TestUUID);

        // The saved tab state is consumed by the first restore, so the second restore reports
        // false.
        progress.SaveNavigationStateForTestReview();
        progress.CurrentCategory = UserProgressCategory.Syllabus;
        Assert.True(progress.RestoreSavedNavigationState());
        Assert.Equal(UserProgressCategory.PartialTestScores, progress.CurrentCategory);
        Assert.False(progress.RestoreSavedNavigationState());
    }

    // --- Progress sync -----------------------------------------------------------------------

    [Fact]
    public async Task ASavedTestIsPushedAndAfterALocalLossSignInMergesItBackWithoutItsQuestions()
    {
        // Each run gets a fresh stub store directory so that earlier accounts and progress cannot
        // leak in.
        var store = Path.Combine(Path.GetTempPath(), "stub-store-" + Guid.NewGuid().ToString("N"));
        var app = await TestStub.StartAsync(store);
        var auth = AuthService.Instance;
        // A unique email keeps the sign-up from colliding with accounts left in the stub from
        // earlier runs.
        var email = $"sync-{Guid.NewGuid():N}@example.com";
        Assert.True((await auth.SignUpWithEmailPasswordAsync(email, "correct-horse")).IsSuccess);
        // The uid from the sign-up keys this account's data in the stub's progress.json.
        var uid = auth.CurrentUid;

        var data = new StandardTestDataService();
        var result = new CompletedTestData
        {
            Subject = TestSubject.VerbalAnalogies,
            QuestionsAnswered = 2,
            QuestionsCorrect = 2,
            QuestionResults = { new CompletedQuestionResult { QuestionId = "va-1", Answers = { "a" } } }
        };
        await data.SaveTestResultAsync(result);
        // Telling the sync manager that an academic test was saved is what triggers the push.
        await ProgressSyncManager.Instance.RecordAcademicTestSavedAsync();

        // Pushed: the stub holds an academic document for this test under the account.
        Assert.True(await EventuallyAsync(() =>
        {
            // The stub file is keyed by uid and then academicTests, and the UUID is matched
            // without regard to case because its text form may differ in case.
            var progress = File.Exists(Path.Combine(store, "progress.json"))
                ? JsonNode.Parse(File.ReadAllText(Path.Combine(store, "progress.json")))?[uid!]?["academicTests"]?.ToJsonString()
                : null;
            return Task.FromResult(progress?.Contains(result.TestUUID.ToString(), StringComparison.OrdinalIgnoreCase) == true);
        }));

        await auth.SignOutAsync();
        // A separate connection to the app's database path deletes the row, standing in for local
        // data loss, and is closed before the app reads again.
        var db = new SQLiteAsyncConnection(DatabaseService.Instance.DatabasePath);
        await db.ExecuteAsync("DELETE FROM CompletedStandardTests WHERE TestUuid = ?", result.TestUUID.ToString());
        await db.CloseAsync();
        Assert.Null(await data.LoadCompletedTestByUuidAsync(result.TestUUID));

        // Pulled and merged on the next sign-in: the row is back, scores kept, questions not.
        Assert.True((await auth.SignInWithEmailPasswordAsync(email, "correct-horse")).IsSuccess);
        // The pull runs in the background after sign-in, so the test polls until the row
        // reappears.
        Assert.True(await EventuallyAsync(async () => await data.LoadCompletedTestByUuidAsync(result.TestUUID) != null));
        var merged = await data.LoadCompletedTestByUuidAsync(result.TestUUID);
        Assert.Equal(TestSubject.VerbalAnalogies, merged!.Subject);
        Assert.Equal(2, merged.QuestionsCorrect);
        // Only scores come back from the backend; the per-question results are not restored.
        Assert.Empty(merged.QuestionResults);

        // With the stub gone the sign-out finds no anonymous fallback, so no user is left signed in.
        await app.DisposeAsync();
        await auth.SignOutAsync();
    }

    // --- Helpers ----------------------------------------------------------------------------

    private static List<TestQuestion> Questions(int count, QuestionDifficulty difficulty, Action<TestQuestion>? shape = null)
    {
        // Every question gets a fresh GUID as its id, so separate pools never share questions, and
        // shape runs after the defaults so it can override them.
        return Enumerable.Range(0, count).Select(_ =>
        {
            var question = new TestQuestion
            {
                TestQuestionID = Guid.NewGuid().ToString("N"),
                QuestionText = "Which word fits?",
                Answers = { "a", "b", "c", "d" },
                Difficulty = difficulty
            };
            shape?.Invoke(question);
            return question;
        }).ToList();
    }

    /// <summary>
    /// Tries up to 100 times, 200 ms apart, so it gives up after about 20 seconds and returns
    /// false.
    /// </summary>
    private static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            if (await condition()) return true;
            await Task.Delay(200);
        }

        return false;
    }
}

/// <summary>
/// Starts the stub backend for a test that signs in through AuthService.
/// </summary>
internal static class TestStub
{
    /// <summary>
    /// FirebaseInitializer keeps the first address it resolves, so a later stub binds to it.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string store)
    {
        // Once FirebaseInitializer holds an address, a new stub must listen on that same address,
        // because the address will not be re-read.
        if (FirebaseInitializer.IsInitialized && FirebaseInitializer.AuthBaseUrl is { } baseUrl)
        {
            var app = StubServer.Build(baseUrl, store);
            await app.StartAsync();
            return app;
        }

        // On first use the stub picks its own address, and the environment variables must be set
        // before Initialize so that it reads them.
        var (started, url) = await StubServer.StartAsync(store);
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_BASE_URL", url);
        Environment.SetEnvironmentVariable("FIREBASE_FUNCTIONS_BASE_URL", url);
        Environment.SetEnvironmentVariable("FIREBASE_WEB_API_KEY", "stub-key");
        FirebaseInitializer.Initialize();
        return started;
    }
}
