/*
 * Copies each lesson's saved completion, completion date and last-viewed date from
 * UserProgressDataService onto in-memory syllabus tracks. Each track's completed-lesson count is
 * then recomputed from those flags, and tracks are refreshed one at a time.
 */
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

public sealed class DynamicSyllabusProgressService
{
    public static DynamicSyllabusProgressService Instance => Singleton.Value;

    private static readonly Lazy<DynamicSyllabusProgressService> Singleton = new(() => new DynamicSyllabusProgressService());
    private readonly UserProgressDataService userProgressDataService = UserProgressDataService.Instance;
    private DynamicSyllabusProgressService()
    {
    }

    public async Task RefreshProgressForTrackAsync(SyllabusTrack track)
    {
        // The count is rebuilt from scratch, so it overwrites any earlier value instead of adding
        // to it.
        var completedCount = 0;
        foreach (var lesson in track.Lessons)
        {
            // Lessons are looked up one at a time by track id and lesson id, with each lookup
            // awaited before the next.
            var lessonProgress = await userProgressDataService.GetLessonProgressAsync(track.TrackId, lesson.LessonId);
            lesson.IsCompleted = lessonProgress.IsCompleted;
            lesson.CompletedDate = lessonProgress.CompletedDate;
            lesson.LastViewedDate = lessonProgress.LastViewedDate;
            if (lesson.IsCompleted)
            {
                completedCount++;
            }
        }

        track.CompletedLessons = completedCount;
    }

    public async Task RefreshProgressForAllTracksAsync(IEnumerable<SyllabusTrack> tracks)
    {
        foreach (var track in tracks)
        {
            await RefreshProgressForTrackAsync(track);
        }
    }
}
