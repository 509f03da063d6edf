using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Stubs;

namespace AFOQTTBASPrep.Tests;

/// <summary>
/// Content: downloaded lessons and questions as the syllabus and the tests read them. The files are
/// written where the downloader writes them (CloudSchemaData, stored encrypted).
/// </summary>
public class ContentTests
{
    private const string Lessons = """
        {"collectionPath":"lessons","documentCount":6,"documents":[
          {"id":"m2","data":{"lessonId":"lesson_b","content":{"subject":"math","lessonTitle":"B","lessonText":"b text"},
            "reviewQuestions":[
              {"questionId":"rq_ok","questionText":"1 + 1?","answers":["1",{"text":"2"}],"correctAnswer":"answerB","explanation":{"text":"because"}},
              {"questionId":"rq_out_of_range","questionText":"Pick","answers":["x","y"],"correctAnswer":"answerC"},
              {"questionId":"rq_bad_matrix","questionText":"Pick","answers":[{"matrix":{"rows":[{"cells":["1"]}]},"text":"x"},"y"],"correctAnswer":"answerA"}]}},
          {"id":"m1","data":{"lessonId":"lesson_a","content":{"subject":"math","lessonTitle":"A","abbreviatedLessonTitle":"A short","lessonText":"a text","estimatedDuration":7}}},
          {"id":"m3","data":{"lessonId":"lesson_c","content":{"subject":"math","lessonTitle":"C"}}},
          {"id":"r1","data":{"lessonId":"lesson_r","content":{"subject":"reading","lessonTitle":"R"}}},
          {"id":"dup","data":{"lessonId":"lesson_a","content":{"subject":"math","lessonTitle":"A again"}}},
          {"id":"nodata"}]}
        """;

    private const string MathOrdering = """{"subject":"math","lessonIds":["lesson_a","lesson_b"],"count":2}""";

    private const string MathQuestions = """
        {"documents":[
          {"id":"mk_ok","data":{"content":{"questionText":"2 x 3?","answers":[{"id":"a","text":"5"},{"id":"b","text":"6"},{"id":"c","text":"7"}],
            "correctAnswer":"b","difficulty":"hard","subject":["mathKnowledge"],"explanation":{"text":"2 x 3 = 6"}}}},
          {"id":"mk_ids_out_of_order","data":{"content":{"questionText":"Pick","answers":[{"id":"b","text":"1"},{"id":"a","text":"2"}],"correctAnswer":"a"}}},
          {"id":"mk_answer_past_end","data":{"content":{"questionText":"Pick","answers":[{"id":"a","text":"1"},{"id":"b","text":"2"}],"correctAnswer":"d"}}}]}
        """;

    /// <summary>
    /// The gateway keeps the first functions address it resolves (the loopback address the test
    /// module sets), so the stub is started there.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Builder.WebApplication> StartStubAsync()
    {
        FirebaseInitializer.Initialize();
        var app = StubServer.Build(FirebaseInitializer.FunctionsBaseUrl,
            Path.Combine(Path.GetTempPath(), "content-stub-" + Guid.NewGuid().ToString("N")));
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task OfferedContentIsDownloadedThenServedToTheSyllabusAndTheTests()
    {
        await using var app = await StartStubAsync();
        var manager = CloudContentManager.Instance;

        var update = await manager.CheckForUpdatesAsync(CancellationToken.None);
        Assert.True(update.IsUpdateAvailable, update.ErrorMessage);
        var result = await manager.DownloadLatestContentAsync(update, null, CancellationToken.None);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(update.LatestVersion, await manager.GetCurrentLocalVersionAsync());
        Assert.False((await manager.CheckForUpdatesAsync(CancellationToken.None)).IsUpdateAvailable);
        var math = (await LessonLoaderService.Instance.LoadLessonsForTrackAsync("math")).ToList();
        Assert.Equal(new[] { "lesson_math_tests_overview_001", "lesson_math_types_of_numbers_002" }, math.Select(lesson => lesson.LessonId));
        Assert.All(math, lesson => Assert.NotEmpty(lesson.ReviewQuestions));
        foreach (var subject in new[] { TestSubject.MathKnowledge, TestSubject.ReadingComprehension, TestSubject.AviationInformation })
            Assert.Equal(5, (await new QuestionLoaderService().LoadQuestionsAsync(subject)).Count);
    }

    [Fact]
    public async Task FailedDownloadFailsTheSessionAndKeepsTheInstalledContent()
    {
        await using var app = await StartStubAsync();
        var manager = CloudContentManager.Instance;
        var installed = await manager.GetCurrentLocalVersionAsync();

        Environment.SetEnvironmentVariable("STUB_CONTENT_FAIL", "1");
        try
        {
            var result = await manager.DownloadLatestContentAsync(
                new CloudUpdateCheckResult { IsUpdateAvailable = true, LatestVersion = "v2099_01_01_001" },
                null,
                CancellationToken.None);

            Assert.False(result.IsSuccess);
            Assert.Equal(DownloadSessionStatus.Failed, DownloadProgressTracker.Instance.CurrentSession!.Status);
            Assert.Equal(installed, await manager.GetCurrentLocalVersionAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_CONTENT_FAIL", null);
        }
    }

    [Fact]
    public void TheTestingDatabaseIsOfferedOnlyWhenNewerThanTheInstalledOne()
    {
        var testing = TestingDatabaseService.Instance;
        Assert.True(testing.IsTestingVersionDifferent("testing2026_08_01_001", "testing2026_07_22_001"));
        Assert.False(testing.IsTestingVersionDifferent("testing2026_08_01_001", "testing2026_08_01_001"));
    }

    private static async Task WriteDownloadedAsync(string path, string json)
    {
        await SecureContentManager.EncryptJsonAsync(path, json);
    }

    private static async Task<List<SyllabusLesson>> LoadMathLessonsAsync()
    {
        await WriteDownloadedAsync(CloudSyncPaths.GetDownloadedLessonsPath(), Lessons);
        await WriteDownloadedAsync(CloudSyncPaths.GetDownloadedOrderingPath("math"), MathOrdering);
        CloudLessonLoaderService.Instance.ClearCache();
        return (await LessonLoaderService.Instance.LoadLessonsForTrackAsync("math")).ToList();
    }

    [Fact]
    public async Task TrackLessonsFollowTheOrderingDocumentAndUnlistedLessonsComeLast()
    {
        var lessons = await LoadMathLessonsAsync();

        Assert.Equal(new[] { "lesson_a", "lesson_b", "lesson_c" }, lessons.Select(lesson => lesson.LessonId));
        Assert.Equal(new[] { 0, 1, 2 }, lessons.Select(lesson => lesson.SortOrder));
        Assert.Equal("A", lessons[0].Title);
        Assert.Equal("A short", lessons[0].DisplayTitle);
        Assert.Equal(7, lessons[0].EstimatedMinutes);
    }

    [Fact]
    public async Task UnanswerableReviewQuestionsAreDroppedAndTheRestConverted()
    {
        var lesson = (await LoadMathLessonsAsync()).Single(item => item.LessonId == "lesson_b");

        var review = Assert.Single(lesson.ReviewQuestions);
        Assert.Equal("rq_ok", review.QuestionId);
        Assert.Equal(0, review.RawSourceIndex);
        Assert.Equal(new[] { "1", "2" }, review.AnswerTexts);
        Assert.Equal("answerB", review.CorrectAnswer);
        Assert.Equal("because", review.Explanation);
    }

    [Fact]
    public async Task MalformedQuestionsAreRejectedAndValidOnesConverted()
    {
        var path = CloudSyncPaths.GetDownloadedQuestionsPath(QuestionLoaderService.GetSubjectFolder(TestSubject.MathKnowledge));
        await WriteDownloadedAsync(path, MathQuestions);

        var questions = await new QuestionLoaderService().LoadQuestionsAsync(TestSubject.MathKnowledge);

        var question = Assert.Single(questions);
        Assert.Equal("mk_ok", question.TestQuestionID);
        Assert.Equal(1, question.GetCorrectAnswerIndex());
        Assert.Equal(new[] { "a", "b", "c" }, question.AnswerOptions.Select(option => option.Id));
        Assert.Equal(QuestionDifficulty.Hard, question.Difficulty);
        Assert.Equal("2 x 3 = 6", question.Explanation);
    }
}
