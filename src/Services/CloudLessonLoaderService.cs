using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Reads the downloaded lesson collection and ordering documents from CloudSchemaData, admits the
/// lessons and review questions that can be shown, and keeps the result until ClearCache.
/// </summary>
public sealed class CloudLessonLoaderService
{
    public static CloudLessonLoaderService Instance => Singleton.Value;

    /// <summary>
    /// Review answers carry only [JsonPropertyName], so the list converter is registered here.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new ReviewQuestionAnswerListConverter() }
    };

    private readonly SemaphoreSlim loadLock = new(1, 1);
    private readonly Dictionary<string, CloudLessonOrdering?> orderingCache = new(StringComparer.OrdinalIgnoreCase);
    private LessonCollectionAdmissionResult? admittedLessons;

    private CloudLessonLoaderService()
    {
    }

    /// <summary>
    /// The admitted lessons of the downloaded collection; empty when nothing was downloaded.
    /// </summary>
    internal async Task<LessonCollectionAdmissionResult> GetAdmittedLessonsAsync(CancellationToken cancellationToken = default)
    {
        await loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (admittedLessons is not null)
                return admittedLessons;

            var json = await ReadDownloadedTextAsync(CloudSyncPaths.GetDownloadedLessonsPath(), cancellationToken).ConfigureAwait(false);
            admittedLessons = json is null
                ? new LessonCollectionAdmissionResult(new List<CloudLessonDocument>(), 0, 0, 0)
                : AdmitCollection(json);
            return admittedLessons;
        }
        finally
        {
            loadLock.Release();
        }
    }

    /// <summary>
    /// The ordering document of one cloud subject, or null when none was downloaded.
    /// </summary>
    internal async Task<CloudLessonOrdering?> GetOrderingAsync(string documentName, CancellationToken cancellationToken = default)
    {
        await loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (orderingCache.TryGetValue(documentName, out var cached))
                return cached;

            CloudLessonOrdering? ordering = null;
            var json = await ReadDownloadedTextAsync(CloudSyncPaths.GetDownloadedOrderingPath(documentName), cancellationToken).ConfigureAwait(false);
            if (json is not null)
            {
                try
                {
                    ordering = JsonSerializer.Deserialize<CloudLessonOrdering>(json, JsonOptions);
                }
                catch (JsonException)
                {
                    // An unreadable ordering leaves the lessons in collection order.
                }
            }

            orderingCache[documentName] = ordering;
            return ordering;
        }
        finally
        {
            loadLock.Release();
        }
    }

    /// <summary>
    /// Drops the cached collection and orderings so the next load reads the files again.
    /// </summary>
    public void ClearCache()
    {
        loadLock.Wait();
        try
        {
            admittedLessons = null;
            orderingCache.Clear();
        }
        finally
        {
            loadLock.Release();
        }
    }

    /// <summary>
    /// Each document is read on its own, and each review question apart from its lesson, so one
    /// malformed entry costs only that lesson or that question. A lesson is rejected when it has no
    /// data, no id (its lessonId, else the document id) or repeats an earlier id; a review question
    /// when it cannot be read or could not be answered (see IsAdmissibleReview).
    /// </summary>
    internal static LessonCollectionAdmissionResult AdmitCollection(string json)
    {
        var lessons = new List<CloudLessonDocument>();
        var sourceLessonCount = 0;
        var rejectedLessonCount = 0;
        var rejectedReviewCount = 0;
        var seenLessonIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var documents = JsonNode.Parse(json)?["documents"] as JsonArray ?? new JsonArray();
        foreach (var documentNode in documents)
        {
            sourceLessonCount++;
            if (documentNode?["data"] is not JsonObject dataNode)
            {
                rejectedLessonCount++;
                continue;
            }

            var reviewNodes = dataNode["reviewQuestions"] as JsonArray;
            var lessonNode = (JsonObject)dataNode.DeepClone();
            lessonNode.Remove("reviewQuestions");

            CloudLessonDocument? lesson;
            try
            {
                lesson = lessonNode.Deserialize<CloudLessonDocument>(JsonOptions);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                lesson = null;
            }

            if (lesson is not null && string.IsNullOrWhiteSpace(lesson.LessonId)
                && documentNode["id"] is JsonValue idValue && idValue.TryGetValue<string>(out var documentId))
            {
                lesson.LessonId = documentId;
            }

            if (lesson is null || string.IsNullOrWhiteSpace(lesson.LessonId) || !seenLessonIds.Add(lesson.LessonId))
            {
                rejectedLessonCount++;
                continue;
            }

            var sourceIndex = 0;
            foreach (var reviewNode in reviewNodes ?? new JsonArray())
            {
                var rawSourceIndex = sourceIndex++;
                CloudReviewQuestion? review;
                try
                {
                    review = reviewNode?.Deserialize<CloudReviewQuestion>(JsonOptions);
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
                {
                    review = null;
                }

                if (review is null || !IsAdmissibleReview(review))
                {
                    rejectedReviewCount++;
                    continue;
                }

                review.RawSourceIndex = rawSourceIndex;
                lesson.ReviewQuestions.Add(review);
            }

            lessons.Add(lesson);
        }

        return new LessonCollectionAdmissionResult(lessons, sourceLessonCount, rejectedLessonCount, rejectedReviewCount);
    }

    /// <summary>
    /// The review view finishes a question only on "answerA".."answerE" pointing at one of its
    /// answers, so anything else could never be completed. It also needs question text, two to
    /// five answers and markup the matrix contract accepts.
    /// </summary>
    private static bool IsAdmissibleReview(CloudReviewQuestion review)
    {
        if (string.IsNullOrWhiteSpace(review.QuestionText))
            return false;

        var answers = review.Answers ?? new List<ReviewQuestionAnswer>();
        if (answers.Count < 2 || answers.Count > 5)
            return false;

        foreach (var answer in answers)
        {
            if (answer is null || (!answer.IsMatrix && !answer.IsText))
                return false;
            if (answer.IsText && MatrixV1Contract.ValidateMarkupText(answer.Text, null, out _) is not null)
                return false;
        }

        var correctAnswerIndex = (review.CorrectAnswer ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "answera" => 0,
            "answerb" => 1,
            "answerc" => 2,
            "answerd" => 3,
            "answere" => 4,
            _ => -1
        };
        if (correctAnswerIndex < 0 || correctAnswerIndex >= answers.Count)
            return false;

        return MatrixV1Contract.ValidateMarkupText(review.QuestionText, null, out _) is null
            && MatrixV1Contract.ValidateMarkupText(ReadExplanationText(review.Explanation), null, out _) is null;
    }

    /// <summary>
    /// The explanation may be a string or an object with "text"; any other shape reads as none.
    /// </summary>
    internal static string? ReadExplanationText(JsonElement explanation)
    {
        if (explanation.ValueKind == JsonValueKind.String)
            return explanation.GetString();

        if (explanation.ValueKind == JsonValueKind.Object
            && explanation.TryGetProperty("text", out var text)
            && text.ValueKind == JsonValueKind.String)
            return text.GetString();

        return null;
    }

    /// <summary>
    /// Downloaded files are stored encrypted; a plain file (an older copy) is read and encrypted in
    /// place. Null when neither exists.
    /// </summary>
    internal static async Task<string?> ReadDownloadedTextAsync(string path, CancellationToken cancellationToken)
    {
        var bytes = await SecureContentManager.DecryptBytesWithMigrationAsync(path, cancellationToken).ConfigureAwait(false);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    private static readonly Lazy<CloudLessonLoaderService> Singleton = new(() => new CloudLessonLoaderService());
}
