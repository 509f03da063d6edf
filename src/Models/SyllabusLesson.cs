/*
 * Describes one syllabus lesson read from JSON: its ids, titles, sort order, duration, text and
 * review questions. It also carries per-user completion, lock and view state, and derives the
 * title and badge visibility shown in the lesson list.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

public sealed class SyllabusLesson
{
    [JsonPropertyName("lessonId")]
    public string LessonId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("shortTitle")]
    public string ShortTitle { get; set; } = string.Empty;

    /// <summary>
    /// Both spellings of this key write into ShortTitle, so either one in the JSON fills the short
    /// title. A null value becomes empty, and if both keys appear, the one read last wins.
    /// </summary>
    [JsonPropertyName("abbreviatedLessonTitle")]
    public string AbbreviatedLessonTitle
    {
        get => ShortTitle;
        set => ShortTitle = value ?? string.Empty;
    }

    [JsonPropertyName("abreviatedLessonTitle")]
    public string AbreviatedLessonTitle
    {
        get => ShortTitle;
        set => ShortTitle = value ?? string.Empty;
    }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("estimatedMinutes")]
    public int EstimatedMinutes { get; set; }

    /// <summary>
    /// Shows whole minutes only: 15 becomes "15 min", and an unset value gives "0 min".
    /// </summary>
    public string DurationText => $"{EstimatedMinutes} min";

    [JsonIgnore]
    public string DisplayTitle => !string.IsNullOrWhiteSpace(ShortTitle) ? ShortTitle : Title;

    [JsonPropertyName("lessonText")]
    public string LessonText { get; set; } = string.Empty;

    [JsonPropertyName("reviewQuestions")]
    public List<ReviewQuestion> ReviewQuestions { get; set; } = new();

    [JsonIgnore]
    public bool HasReviewQuestions => ReviewQuestions.Count > 0;

    public bool IsCompleted { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? CompletedDate { get; set; }
    public DateTime? LastViewedDate { get; set; }

    public Visibility CompletedIconVisibility => IsCompleted ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public bool ShowCompletionBadge => !IsLocked && IsCompleted;

    [JsonIgnore]
    public bool ShowLockBadge => IsLocked;
}
