/*
 * Describes one syllabus tile with a title, background brush, icon name and lesson counts, and
 * derives its in-progress and completed states from those counts.
 */
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Models;

public sealed class SyllabusCellOption
{
    public string Title { get; set; }
    public SolidColorBrush BackgroundColor { get; set; }
    public string IconImageName { get; set; }
    public int NumberOfTotalLessons { get; set; }
    public int NumberOfLessonsComplete { get; set; }

    public SyllabusCellOption(string title, Windows.UI.Color backgroundColor, string iconImageName, int numberOfTotalLessons, int numberOfLessonsComplete = 0)
    {
        Title = title;
        BackgroundColor = new SolidColorBrush(backgroundColor);
        IconImageName = iconImageName;
        NumberOfTotalLessons = numberOfTotalLessons;
        NumberOfLessonsComplete = numberOfLessonsComplete;
    }

    /// <summary>
    /// True only strictly between none and all: 3 of 10 is in progress, while 0 of 10 and 10 of 10
    /// are not.
    /// </summary>
    public bool IsInProgress => NumberOfLessonsComplete > 0 && NumberOfLessonsComplete < NumberOfTotalLessons;

    /// <summary>
    /// Uses exact equality with no clamping here, so 0 of 0 counts as completed and 11 of 10 does
    /// not.
    /// </summary>
    public bool IsCompleted => NumberOfLessonsComplete == NumberOfTotalLessons;
}
