/*
 * Passes lesson progress reads and writes through to UserProgressService, initializing its
 * database before each single-lesson read. The track-level helpers walk the lesson IDs one at a
 * time, skip blank IDs, and either collect each result or count the completed ones. Saving turns a
 * progress record into one of two calls: a completion or a last-viewed update.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Compatibility facade for screens that already used UserProgressDataService.
/// UserProgressService owns the SQLite implementation.
/// </summary>
public sealed class UserProgressDataService
{
    public static UserProgressDataService Instance => Singleton.Value;

    private readonly UserProgressService _progressService = UserProgressService.Instance;

    private UserProgressDataService()
    {
    }

    public async Task<Dictionary<string, LessonProgressData>> GetProgressForTrackAsync(
        string trackId,
        IEnumerable<string> lessonIds)
    {
        // IDs that differ only by case share one key here, so the last one read for that key wins.
        var progressByLesson = new Dictionary<string, LessonProgressData>(StringComparer.OrdinalIgnoreCase);

        foreach (var lessonId in lessonIds)
        {
            if (string.IsNullOrWhiteSpace(lessonId))
                continue;

            var progress = await GetLessonProgressAsync(trackId, lessonId);
            progressByLesson[lessonId] = progress;
        }

        return progressByLesson;
    }

    public async Task<LessonProgressData> GetLessonProgressAsync(string trackId, string lessonId)
    {
        await _progressService.InitializeAsync();
        return await _progressService.GetLessonProgressAsync(trackId, lessonId);
    }

    public async Task<int> GetCompletedLessonsCountAsync(string trackId, IEnumerable<string> lessonIds)
    {
        int completedCount = 0;

        foreach (var lessonId in lessonIds)
        {
            if (string.IsNullOrWhiteSpace(lessonId))
                continue;

            var progress = await GetLessonProgressAsync(trackId, lessonId);
            if (progress.IsCompleted)
                completedCount++;
        }

        return completedCount;
    }

    public async Task SaveLessonProgressAsync(string trackId, string lessonId, LessonProgressData progress)
    {
        // Only IsCompleted is read from the record, and its dates are ignored because both target
        // methods stamp the current UTC time. A false value only records a view and never clears
        // an existing completion.
        if (progress.IsCompleted)
        {
            await _progressService.MarkLessonCompleteAsync(trackId, lessonId);
            return;
        }

        await _progressService.UpdateLastViewedAsync(trackId, lessonId);
    }

    private static readonly Lazy<UserProgressDataService> Singleton = new(() => new UserProgressDataService());
}
