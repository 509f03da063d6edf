/*
 * Collects user reports about subjects, lessons, review questions, test questions, test results
 * and simulators, and sends each one to a backend gateway as a dictionary payload. Each public
 * Submit method builds a content id and an optional content snapshot for its kind of content, then
 * hands them to BuildSubmission. BuildSubmission trims the user fields, fills defaults, and stamps
 * an id, a UTC time and device details. SubmitUnifiedFeedbackAsync then ensures an anonymous
 * sign-in, attaches the local content version, builds the payload and calls the gateway. It logs
 * an analytics event only after the gateway reports success, and the shared instance keeps no
 * per-call state.
 */
using AFOQTTBASPrep.Services.Analytics;
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Services;

public sealed class FeedbackManager
{
    // MARK: - Types

    public enum FeedbackType
    {
        /// <summary>
        /// Each member is sent under two spellings: camelCase in the gateway payload from
        /// GetFeedbackTypeValue, and snake_case in the analytics event from
        /// AnalyticsFeedbackTypeKey. General is not chosen by any Submit method shown.
        /// </summary>
        TestQuestion,
        TestReview,
        Lesson,
        Subject,
        ReviewQuestion,
        Simulator,
        General
    }

    /// <summary>
    /// Each category maps to a readable label and a severity from 1 to 3; a value without a case
    /// falls to "Other" and severity 1.
    /// </summary>
    public enum IssueCategory
    {
        IncorrectAnswer,
        ExplanationMismatch,
        ContentError,
        ImageIssue,
        Typo,
        Suggestion,
        Other
    }

    /// <summary>
    /// The enum name becomes the content id of simulator feedback, and GetSimulatorDisplay supplies
    /// the readable name placed in the snapshot.
    /// </summary>
    public enum SimulatorType
    {
        UAV,
        MTS,
        RCS,
        BlockCounting,
        TableReading,
        InstrumentComprehension
    }

    /// <summary>
    /// In-memory record for one report; BuildSubmission sets every field, and
    /// SubmitUnifiedFeedbackAsync then overwrites ContentVersion just before sending.
    /// </summary>
    private sealed class FeedbackSubmission
    {
        public string Id { get; set; } = string.Empty;
        public FeedbackType Type { get; set; }
        public IssueCategory Category { get; set; }
        public string ContentId { get; set; } = string.Empty;
        public string ContentVersion { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Computed from the trimmed email; an empty or malformed address does not stop the
        /// submission, it only sets this flag to false.
        /// </summary>
        public bool IsEmailValid { get; set; }
        public DateTime TimestampUtc { get; set; }
        public DeviceInfo? DeviceInfo { get; set; }
        public ContentSnapshot? ContentSnapshot { get; set; }
    }

    /// <summary>
    /// Filled by CreateDeviceInfo; only if the whole object were absent would the payload fall back
    /// to "unknown" values and a "Windows" device type.
    /// </summary>
    private sealed class DeviceInfo
    {
        public string UserId { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string DeviceModel { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string AppBuildNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Optional copy of the reported content, where each Submit method fills only the fields it
    /// has, e.g. just LessonName for lesson feedback. The payload turns nulls into empty strings or
    /// an empty answer list.
    /// </summary>
    private sealed class ContentSnapshot
    {
        public string? QuestionText { get; set; }
        public List<string>? Answers { get; set; }
        public string? CorrectAnswer { get; set; }
        public string? Explanation { get; set; }
        public string? Difficulty { get; set; }
        public string? Subject { get; set; }
        public string? LessonContent { get; set; }
        public string? LessonName { get; set; }
        public string? ControllerData { get; set; }
    }

    // MARK: - Singleton

    private static readonly Lazy<FeedbackManager> Singleton = new(() => new FeedbackManager());
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode creates the single instance on first access,
    /// thread-safely, and the private constructor prevents any other instances.
    /// </summary>
    public static FeedbackManager Instance => Singleton.Value;

    private FeedbackManager()
    {
    }

    // MARK: - Public API

    public static string ResolveSubmitterEmail()
    {
        // Returns an empty string unless the user is signed in with email; a signed-in email is
        // trimmed, and a null email becomes empty.
        var auth = AuthService.Instance;
        if (!auth.IsSignedInWithEmail)
        {
            return string.Empty;
        }

        return (auth.CurrentEmail ?? string.Empty).Trim();
    }

    public static bool IsValidEmail(string? email)
    {
        // Null, empty or whitespace-only input is invalid without running the regex.
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        try
        {
            return Regex.IsMatch(
                email,
                @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$",
                RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(250));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// The subject string serves as the content id and no snapshot is passed, so the payload
    /// carries no contentSnapshot key.
    /// </summary>
    public Task<bool> SubmitSubjectFeedbackAsync(
        string subject,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        CancellationToken cancellationToken = default,
        string? feedbackId = null)
    {
        var submission = BuildSubmission(
            FeedbackType.Subject,
            category,
            subject,
            userEmail,
            userName,
            description,
            contentSnapshot: null,
            feedbackId);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitLessonFeedbackAsync(
        string lessonId,
        string lessonName,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        CancellationToken cancellationToken = default,
        string? feedbackId = null)
    {
        // Lesson reports carry only the lesson name in the snapshot, while the lesson id becomes
        // the content id.
        var snapshot = new ContentSnapshot
        {
            LessonName = lessonName
        };

        var submission = BuildSubmission(
            FeedbackType.Lesson,
            category,
            lessonId,
            userEmail,
            userName,
            description,
            snapshot,
            feedbackId);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitLessonReviewQuestionFeedbackAsync(
        string lessonId,
        string lessonName,
        Models.ReviewQuestion reviewQuestion,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        CancellationToken cancellationToken = default,
        string? feedbackId = null)
    {
        // A fresh GUID is appended on every call, so two reports on the same review question never
        // share a content id; lesson "L1" gives "L1_review_" followed by a new GUID.
        var contentId = $"{lessonId}_review_{Guid.NewGuid()}";

        // The null-conditional reads let a null review question through; its fields then stay null
        // and are sent as empty values.
        var snapshot = new ContentSnapshot
        {
            QuestionText = reviewQuestion?.QuestionText,
            Answers = reviewQuestion?.AnswerTexts,
            CorrectAnswer = reviewQuestion?.CorrectAnswer,
            Explanation = reviewQuestion?.Explanation,
            LessonName = lessonName
        };

        var submission = BuildSubmission(
            FeedbackType.ReviewQuestion,
            category,
            contentId,
            userEmail,
            userName,
            description,
            snapshot,
            feedbackId);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitTestQuestionFeedbackAsync(
        Models.CompletedQuestionResult question,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        CancellationToken cancellationToken = default,
        string? feedbackId = null)
    {
        // A null question yields an already-completed false result, and nothing is built or sent.
        if (question == null)
        {
            return Task.FromResult(false);
        }

        var snapshot = new ContentSnapshot
        {
            QuestionText = question.QuestionText,
            Answers = question.Answers,
            CorrectAnswer = question.CorrectAnswerText,
            Explanation = question.Explanation,
            Difficulty = question.Difficulty.ToString()
        };

        // A question with a blank id gets a random GUID instead, so the content id is never blank
        // here.
        var contentId = string.IsNullOrWhiteSpace(question.QuestionId)
            ? Guid.NewGuid().ToString()
            : question.QuestionId;

        var submission = BuildSubmission(
            FeedbackType.TestQuestion,
            category,
            contentId,
            userEmail,
            userName,
            description,
            snapshot,
            feedbackId);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitTestReviewFeedbackAsync(
        Models.CompletedTestData completedTest,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        CancellationToken cancellationToken = default,
        string? feedbackId = null)
    {
        if (completedTest == null)
        {
            return Task.FromResult(false);
        }

        // A blank test title becomes "Unknown Test", which is used both in the question text and
        // as the subject.
        var testType = string.IsNullOrWhiteSpace(completedTest.TestTitle) ? "Unknown Test" : completedTest.TestTitle;
        // The snapshot carries a test summary rather than a question. With 18 correct out of 20
        // answered, CorrectAnswer reads "18 / 20", and Explanation lists the counts, the times and
        // the test UUID on separate lines.
        var snapshot = new ContentSnapshot
        {
            QuestionText = "Test Type: " + testType,
            CorrectAnswer = $"{completedTest.QuestionsCorrect} / {completedTest.QuestionsAnswered}",
            Explanation = $"Questions Answered: {completedTest.QuestionsAnswered}\n" +
                          $"Questions Correct: {completedTest.QuestionsCorrect}\n" +
                          $"Time Used: {completedTest.TimeUsed} seconds\n" +
                          $"Average Time per Question: {completedTest.AverageTimeToAnswerQuestions} seconds\n" +
                          $"Test UUID: {completedTest.TestUUID}",
            Subject = testType
        };

        // An empty TestUUID is replaced by a random GUID for the content id only; the explanation
        // text above still shows the empty UUID.
        var contentId = completedTest.TestUUID == Guid.Empty
            ? Guid.NewGuid().ToString()
            : completedTest.TestUUID.ToString();

        var submission = BuildSubmission(
            FeedbackType.TestReview,
            category,
            contentId,
            userEmail,
            userName,
            description,
            snapshot,
            feedbackId);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    public Task<bool> SubmitSimulatorFeedbackAsync(
        SimulatorType simulatorType,
        IssueCategory category,
        string description,
        string userEmail,
        string userName,
        string? controllerData = null,
        CancellationToken cancellationToken = default)
    {
        // The readable simulator name goes into the question text, and any controller data is
        // passed along as given.
        var snapshot = new ContentSnapshot
        {
            QuestionText = "Simulator: " + GetSimulatorDisplay(simulatorType),
            Subject = "Simulator Feedback",
            ControllerData = controllerData
        };

        // The content id is the enum name, e.g. "MTS". This method takes no feedbackId, so every
        // call gets a new GUID.
        var submission = BuildSubmission(
            FeedbackType.Simulator,
            category,
            simulatorType.ToString(),
            userEmail,
            userName,
            description,
            snapshot,
            feedbackId: null);

        return SubmitUnifiedFeedbackAsync(submission, cancellationToken);
    }

    // MARK: - Internal

    private FeedbackSubmission BuildSubmission(
        FeedbackType type,
        IssueCategory category,
        string contentId,
        string userEmail,
        string userName,
        string description,
        ContentSnapshot? contentSnapshot,
        string? feedbackId)
    {
        // Null email or name becomes an empty string, and both are trimmed before the email check,
        // so surrounding spaces do not make a valid address fail.
        var trimmedEmail = userEmail?.Trim() ?? string.Empty;
        var trimmedName = userName?.Trim() ?? string.Empty;
        var normalizedDescription = NormalizeDescription(description);

        // A non-blank caller id is kept as given; otherwise a new GUID is used, and a blank
        // content id becomes "unknown". The timestamp records build time, not send time.
        var submission = new FeedbackSubmission
        {
            Id = string.IsNullOrWhiteSpace(feedbackId) ? Guid.NewGuid().ToString() : feedbackId,
            Type = type,
            Category = category,
            ContentId = string.IsNullOrWhiteSpace(contentId) ? "unknown" : contentId,
            ContentVersion = string.Empty,
            UserEmail = trimmedEmail,
            UserName = trimmedName,
            Description = normalizedDescription,
            IsEmailValid = IsValidEmail(trimmedEmail),
            TimestampUtc = DateTime.UtcNow,
            DeviceInfo = CreateDeviceInfo(),
            ContentSnapshot = contentSnapshot
        };

        return submission;
    }

    /// <summary>
    /// Returns true only when the gateway reports success. Any exception thrown inside,
    /// cancellation included, ends in false instead of propagating.
    /// </summary>
    private async Task<bool> SubmitUnifiedFeedbackAsync(FeedbackSubmission submission, CancellationToken cancellationToken)
    {
        try
        {
            // The anonymous sign-in is awaited before the content version is read and the gateway
            // is called.
            await AuthService.Instance.SignInAnonymouslyIfNeededAsync().ConfigureAwait(false);

            // Failing to read the content version, cancellation included, does not abort the
            // submission; the version is then sent as an empty string.
            try
            {
                submission.ContentVersion = await CloudContentManager.Instance.GetCurrentLocalVersionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                submission.ContentVersion = string.Empty;
            }

            var payload = BuildGatewayFeedbackPayload(submission);
            var gatewayResult = await WindowsFunctionsGatewayService.Instance.SubmitFeedbackAsync(payload, cancellationToken).ConfigureAwait(false);
            // A gateway failure returns before the analytics event, so only reports the gateway
            // accepted are counted.
            if (!gatewayResult.IsSuccess)
            {
                return false;
            }

            // The analytics call is not awaited, so its outcome does not change the returned
            // result.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "feedback_submitted",
                new Dictionary<string, object>
                {
                    ["feedback_type"] =
                        AnalyticsFeedbackTypeKey(submission.Type)
                });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Flattens the submission into string keys for the gateway, with nested dictionaries for the
    /// device info and, only when one exists, the content snapshot.
    /// </summary>
    private Dictionary<string, object> BuildGatewayFeedbackPayload(FeedbackSubmission submission)
    {
        // The timestamp uses the round-trip "O" format, and severity is sent as an integer from
        // GetIssueCategorySeverity alongside the category label.
        var payload = new Dictionary<string, object>
        {
            ["feedbackId"] = submission.Id,
            ["type"] = GetFeedbackTypeValue(submission.Type),
            ["category"] = GetIssueCategoryValue(submission.Category),
            ["severity"] = GetIssueCategorySeverity(submission.Category),
            ["contentId"] = submission.ContentId ?? string.Empty,
            ["contentVersion"] = submission.ContentVersion ?? string.Empty,
            ["userEmail"] = submission.UserEmail ?? string.Empty,
            ["userName"] = submission.UserName ?? string.Empty,
            ["description"] = submission.Description ?? string.Empty,
            ["isEmailValid"] = submission.IsEmailValid,
            ["timestampUtc"] = submission.TimestampUtc.ToString("O"),
            ["deviceInfo"] = new Dictionary<string, object>
            {
                ["userID"] = submission.DeviceInfo?.UserId ?? "unknown",
                ["deviceType"] = submission.DeviceInfo?.DeviceType ?? "Windows",
                ["deviceModel"] = submission.DeviceInfo?.DeviceModel ?? "unknown",
                ["osVersion"] = submission.DeviceInfo?.OsVersion ?? "unknown",
                ["appVersion"] = submission.DeviceInfo?.AppVersion ?? "unknown",
                ["appBuildNumber"] = submission.DeviceInfo?.AppBuildNumber ?? "unknown"
            }
        };

        // Without a snapshot, as in subject feedback, the contentSnapshot key is left out entirely
        // rather than sent with empty fields.
        if (submission.ContentSnapshot != null)
        {
            payload["contentSnapshot"] = new Dictionary<string, object>
            {
                ["questionText"] = submission.ContentSnapshot.QuestionText ?? string.Empty,
                ["answers"] = submission.ContentSnapshot.Answers ?? new List<string>(),
                ["correctAnswer"] = submission.ContentSnapshot.CorrectAnswer ?? string.Empty,
                ["explanation"] = submission.ContentSnapshot.Explanation ?? string.Empty,
                ["difficulty"] = submission.ContentSnapshot.Difficulty ?? string.Empty,
                ["subject"] = submission.ContentSnapshot.Subject ?? string.Empty,
                ["lessonContent"] = submission.ContentSnapshot.LessonContent ?? string.Empty,
                ["lessonName"] = submission.ContentSnapshot.LessonName ?? string.Empty,
                ["controllerData"] = submission.ContentSnapshot.ControllerData ?? string.Empty
            };
        }

        return payload;
    }

    private static string NormalizeDescription(string? description)
    {
        // A null or blank description becomes "No Description Provided"; any other is trimmed, so
        // "  typo in Q3 " becomes "typo in Q3".
        return string.IsNullOrWhiteSpace(description) ? "No Description Provided" : description.Trim();
    }

    /// <summary>
    /// snake_case keys for the analytics event; a value without a case reports as "general".
    /// </summary>
    private static string AnalyticsFeedbackTypeKey(FeedbackType type) =>
        type switch
        {
            FeedbackType.TestQuestion => "test_question",
            FeedbackType.TestReview => "test_review",
            FeedbackType.ReviewQuestion => "review_question",
            FeedbackType.Lesson => "lesson",
            FeedbackType.Subject => "subject",
            FeedbackType.Simulator => "simulator",
            _ => "general"
        };

    /// <summary>
    /// camelCase values for the payload's type field.
    /// </summary>
    private static string GetFeedbackTypeValue(FeedbackType type)
    {
        return type switch
        {
            FeedbackType.TestQuestion => "testQuestion",
            FeedbackType.TestReview => "testReview",
            FeedbackType.Lesson => "lesson",
            FeedbackType.Subject => "subject",
            FeedbackType.ReviewQuestion => "reviewQuestion",
            FeedbackType.Simulator => "simulator",
            FeedbackType.General => "general",
            _ => "general"
        };
    }

    /// <summary>
    /// Readable labels sent as the payload's category.
    /// </summary>
    private static string GetIssueCategoryValue(IssueCategory category)
    {
        return category switch
        {
            IssueCategory.IncorrectAnswer => "Answer Incorrect",
            IssueCategory.ExplanationMismatch => "Answer Explanation Mismatch",
            IssueCategory.ContentError => "Content Error",
            IssueCategory.ImageIssue => "Image Issue",
            IssueCategory.Typo => "Typo/Grammar",
            IssueCategory.Suggestion => "Suggestion",
            IssueCategory.Other => "Other",
            _ => "Other"
        };
    }

    /// <summary>
    /// Answer problems rank 3, content and image problems rank 2, and typos, suggestions and other
    /// reports rank 1.
    /// </summary>
    private static int GetIssueCategorySeverity(IssueCategory category)
    {
        return category switch
        {
            IssueCategory.IncorrectAnswer => 3,
            IssueCategory.ExplanationMismatch => 3,
            IssueCategory.ContentError => 2,
            IssueCategory.ImageIssue => 2,
            IssueCategory.Typo => 1,
            IssueCategory.Suggestion => 1,
            IssueCategory.Other => 1,
            _ => 1
        };
    }

    /// <summary>
    /// A value without a case falls back to its enum name.
    /// </summary>
    private static string GetSimulatorDisplay(SimulatorType simulatorType)
    {
        return simulatorType switch
        {
            SimulatorType.UAV => "UAV Simulator",
            SimulatorType.MTS => "Multi-Tasking Simulator",
            SimulatorType.RCS => "Rear Cockpit Simulator",
            SimulatorType.BlockCounting => "Block Counting",
            SimulatorType.TableReading => "Table Reading",
            SimulatorType.InstrumentComprehension => "Instrument Comprehension",
            _ => simulatorType.ToString()
        };
    }

    /// <summary>
    /// The user id is the current auth uid; without one, the install device id is used, and an
    /// exception or a blank result gives "unknown". Device type and model are fixed strings, and
    /// the OS version comes from Environment.OSVersion.
    /// </summary>
    private static DeviceInfo CreateDeviceInfo()
    {
        var appVersion = AppVersionService.Instance;
        var user = AuthService.Instance.CurrentUid;
        if (string.IsNullOrWhiteSpace(user))
        {
            try
            {
                user = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
            }
            catch
            {
                user = "unknown";
            }
        }

        return new DeviceInfo
        {
            UserId = string.IsNullOrWhiteSpace(user) ? "unknown" : user,
            DeviceType = "Windows",
            DeviceModel = "Windows Desktop",
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = appVersion.GetCurrentAppVersion(),
            AppBuildNumber = appVersion.GetCurrentAppBuildNumber()
        };
    }
}
