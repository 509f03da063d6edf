/*
 * Groups a syllabus track's lessons with its display data. It derives progress from the lesson
 * count and a clamped completed count, giving percentages, completion state, badge text and color,
 * and a SyllabusCellOption for the tile view.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace AFOQTTBASPrep.Models;

public sealed class SyllabusTrack
{
    private int completedLessons;

    public string TrackId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string IconPath { get; set; } = string.Empty;
    public string IconGlyph { get; set; } = string.Empty;
    public SolidColorBrush CardBackgroundBrush { get; set; } = new(Color.FromArgb(255, 68, 157, 209));
    public string BackgroundColorHex { get; set; } = "#449DD1";
    public List<SyllabusLesson> Lessons { get; set; } = new();
    public int SortOrder { get; set; }

    public int TotalLessons => Lessons.Count;
    public int CompletedLessons
    {
        get => completedLessons;
        // Clamped to 0..TotalLessons at the moment it is set, so Lessons must be filled first.
        // Setting 5 while Lessons is empty stores 0, and changing Lessons later does not re-clamp.
        set => completedLessons = Math.Clamp(value, 0, TotalLessons);
    }
    public double ProgressPercentage => TotalLessons == 0 ? 0 : (CompletedLessons / (double)TotalLessons) * 100;
    public double ProgressPercentageDecimal => TotalLessons == 0 ? 0 : CompletedLessons / (double)TotalLessons;
    /// <summary>
    /// An empty track is never completed or in progress, and its percentages are 0 rather than a
    /// division by zero.
    /// </summary>
    public bool IsCompleted => CompletedLessons == TotalLessons && TotalLessons > 0;
    public bool IsInProgress => CompletedLessons > 0 && !IsCompleted;
    public string LessonCountText => $"{TotalLessons} Total Lessons";
    public string ProgressText => $"{CompletedLessons}/{TotalLessons} Completed";
    /// <summary>
    /// Math.Round rounds halves to even, so 1 of 8 is 12.5 and shows 12%, while 2 of 3 shows 67%.
    /// </summary>
    public string ProgressPercentageText => $"{(int)Math.Round(ProgressPercentage)}% Complete";
    public string ProgressLabelText => IsCompleted ? "Completed" : "In Progress";
    public Visibility ProgressBadgeVisibility => IsInProgress || IsCompleted ? Visibility.Visible : Visibility.Collapsed;
    public Color ProgressBadgeColor => IsCompleted
        ? Color.FromArgb(255, 200, 255, 166)
        : Color.FromArgb(255, 242, 242, 242);

    /// <summary>
    /// The tile takes the brush's current color, so BackgroundColorHex has no effect on it.
    /// </summary>
    public SyllabusCellOption ToCellOption() => new(
        Title,
        CardBackgroundBrush.Color,
        IconPath,
        TotalLessons,
        CompletedLessons);
}
