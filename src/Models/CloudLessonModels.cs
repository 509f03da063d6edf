/*
 * JSON shapes for lesson content downloaded from the cloud, bound by System.Text.Json through
 * explicit camelCase property names. A collection wraps downloaded documents. Each lesson document
 * nests content, review questions, authoring metadata and quality metrics, and the content in turn
 * nests keyed variants and platform requirements. Lists and strings start empty, so a missing key
 * leaves a usable default, while optional maps and timestamps stay null. FlexibleStringConverter
 * lets the lesson version arrive as either a JSON string or a number.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models
{
    /// <summary>
    /// Top level of a downloaded collection; DocumentCount is taken as given and is not checked
    /// against Documents.Count.
    /// </summary>
    public sealed class CloudLessonCollection
    {
        [JsonPropertyName("collectionPath")]
        public string CollectionPath { get; set; } = string.Empty;

        [JsonPropertyName("documentCount")]
        public int DocumentCount { get; set; }

        [JsonPropertyName("downloadedAt")]
        public System.DateTimeOffset? DownloadedAt { get; set; }

        [JsonPropertyName("documents")]
        public List<CloudLessonCollectionDocument> Documents { get; set; } =
            new List<CloudLessonCollectionDocument>();
    }

    /// <summary>
    /// One lesson. When a key is absent from the JSON, the initializer's empty object or list stays
    /// in place, but an explicit JSON null replaces it with null.
    /// </summary>
    public sealed class CloudLessonDocument
    {
        [JsonPropertyName("lessonId")]
        public string LessonId { get; set; } = string.Empty;

        [JsonPropertyName("content")]
        public CloudLessonContent Content { get; set; } = new CloudLessonContent();

        [JsonPropertyName("reviewQuestions")]
        public List<CloudReviewQuestion> ReviewQuestions { get; set; } = new List<CloudReviewQuestion>();

        [JsonPropertyName("metadata")]
        public CloudLessonMetadata Metadata { get; set; } = new CloudLessonMetadata();

        [JsonPropertyName("qualityMetrics")]
        public CloudLessonQualityMetrics QualityMetrics { get; set; } = new CloudLessonQualityMetrics();

        /// <summary>
        /// Accepts "3" or 3 alike through the converter below, so callers always see text or null.
        /// </summary>
        [JsonPropertyName("version")]
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? Version { get; set; }

        [JsonPropertyName("uploadedAt")]
        public System.DateTimeOffset? UploadedAt { get; set; }
    }

    public sealed class CloudLessonContent
    {
        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [JsonPropertyName("difficulty")]
        public string Difficulty { get; set; } = string.Empty;

        [JsonPropertyName("estimatedDuration")]
        public int? EstimatedDuration { get; set; }

        [JsonPropertyName("prerequisites")]
        public List<string> Prerequisites { get; set; } = new List<string>();

        [JsonPropertyName("lessonTitle")]
        public string LessonTitle { get; set; } = string.Empty;

        [JsonPropertyName("lessonText")]
        public string LessonText { get; set; } = string.Empty;

        /// <summary>
        /// These are two distinct JSON keys, spelled differently, each bound to its own property. A
        /// document may fill either, both or neither, and one is never copied into the other.
        /// </summary>
        [JsonPropertyName("abreviatedLessonTitle")]
        public string AbreviatedLessonTitle { get; set; } = string.Empty;

        [JsonPropertyName("abbreviatedLessonTitle")]
        public string AbbreviatedLessonTitle { get; set; } = string.Empty;

        [JsonPropertyName("learningObjectives")]
        public List<string> LearningObjectives { get; set; } = new List<string>();

        [JsonPropertyName("keyTerms")]
        public List<string> KeyTerms { get; set; } = new List<string>();

        [JsonPropertyName("specialTags")]
        public List<string> SpecialTags { get; set; } = new List<string>();

        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("targetProducts")]
        public List<string> TargetProducts { get; set; } = new List<string>();

        /// <summary>
        /// Keyed variants of this content; null, not empty, when the key is missing.
        /// </summary>
        [JsonPropertyName("contentVariants")]
        public Dictionary<string, CloudLessonContentVariant>? ContentVariants { get; set; }

        [JsonPropertyName("platformSupport")]
        public CloudLessonPlatformSupport PlatformSupport { get; set; } = new CloudLessonPlatformSupport();
    }

    /// <summary>
    /// Per-variant overrides. SpecialTagsOverride and ImageReplacements stay null when absent,
    /// which tells "no override" apart from an empty list or map.
    /// </summary>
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
        public List<string> SupportedPlatforms { get; set; } = new List<string>();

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
        public List<string> RequiredFeatures { get; set; } = new List<string>();

        [JsonPropertyName("performanceLevel")]
        public string PerformanceLevel { get; set; } = string.Empty;
    }

    /// <summary>
    /// A review question as stored in the cloud; CorrectAnswer is text, not an index into Answers.
    /// </summary>
    public sealed class CloudReviewQuestion
    {
        [JsonPropertyName("questionId")]
        public string QuestionId { get; set; } = string.Empty;

        [JsonPropertyName("questionText")]
        public string QuestionText { get; set; } = string.Empty;

        [JsonPropertyName("answers")]
        public List<ReviewQuestionAnswer> Answers { get; set; } = new List<ReviewQuestionAnswer>();

        [JsonPropertyName("correctAnswer")]
        public string CorrectAnswer { get; set; } = string.Empty;

        /// <summary>
        /// Kept as a raw JsonElement so any JSON shape is accepted. When the key is absent its
        /// ValueKind is Undefined, so check the kind before reading it.
        /// </summary>
        [JsonPropertyName("explanation")]
        public System.Text.Json.JsonElement Explanation { get; set; }

        [JsonPropertyName("performanceMetrics")]
        public CloudLessonQuestionPerformanceMetrics PerformanceMetrics { get; set; } =
            new CloudLessonQuestionPerformanceMetrics();

        /// <summary>
        /// Never read from or written to JSON; it stays -1 until other code sets the question's
        /// position in its source.
        /// </summary>
        [JsonIgnore]
        public int RawSourceIndex { get; set; } = -1;
    }

    public sealed class CloudLessonMetadata
    {
        [JsonPropertyName("createdAt")]
        public System.DateTimeOffset? CreatedAt { get; set; }

        [JsonPropertyName("createdBy")]
        public string CreatedBy { get; set; } = string.Empty;

        [JsonPropertyName("lastModifiedAt")]
        public System.DateTimeOffset? LastModifiedAt { get; set; }

        [JsonPropertyName("lastModifiedBy")]
        public string LastModifiedBy { get; set; } = string.Empty;

        [JsonPropertyName("approvalStatus")]
        public string ApprovalStatus { get; set; } = string.Empty;

        [JsonPropertyName("approvedBy")]
        public string ApprovedBy { get; set; } = string.Empty;

        [JsonPropertyName("changeHistory")]
        public List<CloudLessonChangeHistory> ChangeHistory { get; set; } =
            new List<CloudLessonChangeHistory>();
    }

    /// <summary>
    /// Aggregate scores, each defaulting to zero when its key is missing.
    /// </summary>
    public sealed class CloudLessonQualityMetrics
    {
        [JsonPropertyName("averageRating")]
        public double AverageRating { get; set; }

        [JsonPropertyName("completionRate")]
        public double CompletionRate { get; set; }

        [JsonPropertyName("performanceScore")]
        public double PerformanceScore { get; set; }

        [JsonPropertyName("flagCount")]
        public int FlagCount { get; set; }
    }

    /// <summary>
    /// Reads a string, number or null token as a nullable string and writes the value back as a
    /// JSON string.
    /// </summary>
    public sealed class FlexibleStringConverter : JsonConverter<string?>
    {
        public override string? Read(
            ref Utf8JsonReader reader,
            System.Type typeToConvert,
            JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString();
                case JsonTokenType.Number:
                    // Number tokens are tried as double first, so 3 becomes "3" and 2.50 becomes
                    // "2.5". Invariant culture keeps the decimal point a period on any machine
                    // locale.
                    if (reader.TryGetDouble(out var numberValue))
                    {
                        return numberValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    if (reader.TryGetInt64(out var integerValue))
                    {
                        return integerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    break;
                case JsonTokenType.Null:
                    return null;
            }

            // Booleans, objects, arrays and any other token reach this throw, which fails
            // deserialization of the whole document.
            throw new JsonException($"Unexpected token {reader.TokenType} for flexible string conversion.");
        }

        /// <summary>
        /// Always emits a string, so a version read as the number 3 is written back as "3".
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            string? value,
            JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStringValue(value);
        }
    }
}
