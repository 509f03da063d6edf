/*
 * Maps downloaded lesson JSON onto plain classes for System.Text.Json. A collection holds
 * documents by id, and each document can carry lesson data covering content, review questions,
 * metadata and quality metrics. Lists and nested objects start non-null, so a missing key still
 * leaves an empty value, while a few dictionaries and dates stay nullable. Version fields go
 * through FlexibleStringConverter, so a JSON number and a JSON string both arrive as text.
 */
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// DocumentCount is read as given and is not checked against Documents.Count here.
/// </summary>
public sealed class CloudLessonCollection
{
    [JsonPropertyName("collectionPath")]
    public string CollectionPath { get; set; } = string.Empty;

    [JsonPropertyName("documentCount")]
    public int DocumentCount { get; set; }

    [JsonPropertyName("downloadedAt")]
    public DateTimeOffset? DownloadedAt { get; set; }

    [JsonPropertyName("documents")]
    public List<CloudLessonCollectionDocument> Documents { get; set; } = new();
}

public sealed class CloudLessonCollectionDocument
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Null when the entry has no data object, so readers must test it before use.
    /// </summary>
    [JsonPropertyName("data")]
    public CloudLessonDocument? Data { get; set; }
}

public sealed class CloudLessonDocument
{
    [JsonPropertyName("lessonId")]
    public string LessonId { get; set; } = string.Empty;

    /// <summary>
    /// Accepts "version": 3 as well as "version": "3"; both come out as the text "3".
    /// </summary>
    [JsonPropertyName("version")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version { get; set; }

    [JsonPropertyName("uploadedAt")]
    public DateTimeOffset? UploadedAt { get; set; }

    [JsonPropertyName("content")]
    public CloudLessonContent Content { get; set; } = new();

    [JsonPropertyName("reviewQuestions")]
    public List<CloudReviewQuestion> ReviewQuestions { get; set; } = new();

    [JsonPropertyName("metadata")]
    public CloudLessonMetadata Metadata { get; set; } = new();

    [JsonPropertyName("qualityMetrics")]
    public CloudLessonQualityMetrics QualityMetrics { get; set; } = new();
}

public sealed class CloudLessonContent
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("difficulty")]
    public string Difficulty { get; set; } = string.Empty;

    [JsonPropertyName("prerequisites")]
    public List<string> Prerequisites { get; set; } = new();

    [JsonPropertyName("lessonTitle")]
    public string LessonTitle { get; set; } = string.Empty;

    [JsonPropertyName("lessonText")]
    public string LessonText { get; set; } = string.Empty;

    /// <summary>
    /// Both spellings of the abbreviated-title key are read, each into its own property, so a
    /// document that uses only one spelling leaves the other property empty.
    /// </summary>
    [JsonPropertyName("abreviatedLessonTitle")]
    public string AbreviatedLessonTitle { get; set; } = string.Empty;

    [JsonPropertyName("abbreviatedLessonTitle")]
    public string AbbreviatedLessonTitle { get; set; } = string.Empty;

    [JsonPropertyName("estimatedDuration")]
    public int? EstimatedDuration { get; set; }

    [JsonPropertyName("learningObjectives")]
    public List<string> LearningObjectives { get; set; } = new();

    [JsonPropertyName("keyTerms")]
    public List<string> KeyTerms { get; set; } = new();

    [JsonPropertyName("specialTags")]
    public List<string> SpecialTags { get; set; } = new();

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("targetProducts")]
    public List<string> TargetProducts { get; set; } = new();

    /// <summary>
    /// Null when the key is missing, unlike the list properties, which default to empty.
    /// </summary>
    [JsonPropertyName("contentVariants")]
    public Dictionary<string, CloudLessonContentVariant>? ContentVariants { get; set; }

    [JsonPropertyName("platformSupport")]
    public CloudLessonPlatformSupport PlatformSupport { get; set; } = new();
}

public sealed class CloudLessonContentVariant
{
    [JsonPropertyName("lessonTextOverride")]
    public string LessonTextOverride { get; set; } = string.Empty;

    [JsonPropertyName("specialTagsOverride")]
    public List<string>? SpecialTagsOverride { get; set; }

    [JsonPropertyName("imageReplacements")]
    public Dictionary<string, string>? ImageReplacements { get; set; }
}

public sealed class CloudLessonPlatformSupport
{
    [JsonPropertyName("supportedPlatforms")]
    public List<string> SupportedPlatforms { get; set; } = new();

    [JsonPropertyName("primaryPlatform")]
    public string PrimaryPlatform { get; set; } = string.Empty;

    [JsonPropertyName("fallbackStrategy")]
    public string FallbackStrategy { get; set; } = string.Empty;

    [JsonPropertyName("platformRequirements")]
    public Dictionary<string, CloudLessonPlatformRequirement>? PlatformRequirements { get; set; }
}

public sealed class CloudLessonPlatformRequirement
{
    [JsonPropertyName("minimumVersion")]
    public string MinimumVersion { get; set; } = string.Empty;

    [JsonPropertyName("requiredFeatures")]
    public List<string> RequiredFeatures { get; set; } = new();

    [JsonPropertyName("performanceLevel")]
    public string PerformanceLevel { get; set; } = string.Empty;
}

public sealed class CloudReviewQuestion
{
    [JsonPropertyName("questionId")]
    public string QuestionId { get; set; } = string.Empty;

    [JsonPropertyName("questionText")]
    public string QuestionText { get; set; } = string.Empty;

    [JsonPropertyName("answers")]
    public List<ReviewQuestionAnswer> Answers { get; set; } = new();

    [JsonPropertyName("correctAnswer")]
    public string CorrectAnswer { get; set; } = string.Empty;

    /// <summary>
    /// Kept as a raw JsonElement so any JSON shape is accepted; when the key is missing it stays
    /// default with ValueKind Undefined, so check ValueKind before reading it.
    /// </summary>
    [JsonPropertyName("explanation")]
    public System.Text.Json.JsonElement Explanation { get; set; }

    [JsonPropertyName("performanceMetrics")]
    public CloudLessonQuestionPerformanceMetrics PerformanceMetrics { get; set; } = new();

    /// <summary>
    /// Not part of the JSON; -1 means no source position has been assigned.
    /// </summary>
    [JsonIgnore]
    public int RawSourceIndex { get; set; } = -1;
}

public sealed class CloudLessonQuestionPerformanceMetrics
{
    [JsonPropertyName("attemptCount")]
    public int AttemptCount { get; set; }

    [JsonPropertyName("averageTimeSeconds")]
    public double AverageTimeSeconds { get; set; }

    [JsonPropertyName("accuracy")]
    public double Accuracy { get; set; }
    [JsonPropertyName("lastCalculated")]
    public DateTimeOffset? LastCalculated { get; set; }
}

public sealed class CloudLessonMetadata
{
    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("lastModifiedAt")]
    public DateTimeOffset? LastModifiedAt { get; set; }

    [JsonPropertyName("approvalStatus")]
    public string ApprovalStatus { get; set; } = string.Empty;

    [JsonPropertyName("lastModifiedBy")]
    public string LastModifiedBy { get; set; } = string.Empty;

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = string.Empty;

    [JsonPropertyName("approvedBy")]
    public string ApprovedBy { get; set; } = string.Empty;

    [JsonPropertyName("changeHistory")]
    public List<CloudLessonChangeHistory> ChangeHistory { get; set; } = new();
}

public sealed class CloudLessonChangeHistory
{
    [JsonPropertyName("timestamp")]
    public DateTimeOffset? Timestamp { get; set; }

    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version { get; set; }

    [JsonPropertyName("changes")]
    public string Changes { get; set; } = string.Empty;
}

public sealed class CloudLessonQualityMetrics
{
    [JsonPropertyName("averageRating")]
    public double AverageRating { get; set; }

    [JsonPropertyName("performanceScore")]
    public double PerformanceScore { get; set; }

    [JsonPropertyName("completionRate")]
    public double CompletionRate { get; set; }

    [JsonPropertyName("flagCount")]
    public int FlagCount { get; set; }
}

/// <summary>
/// Reads null, string or number tokens into a string? and writes non-null values back as JSON
/// strings, so a version read in as a number is written out quoted.
/// </summary>
public sealed class FlexibleStringConverter : JsonConverter<string?>
{
    public override string? Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Any other token, such as true, an object or an array, falls through to the exception
        // below.
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.Null:
                return null;
            case System.Text.Json.JsonTokenType.String:
                return reader.GetString();
            case System.Text.Json.JsonTokenType.Number:
                // Double parsing runs first, so 2.10 comes back as "2.1" and 5 as "5" in invariant
                // format; the Int64 attempt runs only if double parsing fails, and if both fail
                // the break leads to the exception.
                if (reader.TryGetDouble(out var decimalValue))
                    return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (reader.TryGetInt64(out var integerValue))
                    return integerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
        }

        throw new System.Text.Json.JsonException(
            $"Unexpected token {reader.TokenType} for flexible string conversion.");
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        string? value,
        System.Text.Json.JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }
}
