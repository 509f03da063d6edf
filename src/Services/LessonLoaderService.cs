/*
 * Builds the lesson list of one syllabus track from content already held by
 * CloudLessonLoaderService. The track id is mapped to a cloud subject, admitted lessons of that
 * subject are picked, and they are sorted by the subject's ordering document. Each lesson is then
 * turned into a SyllabusLesson, with the Windows content variant applied to its text. Any
 * exception anywhere in that chain gives an empty list instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Serves the lessons of one syllabus track from the downloaded content, in the order its ordering
/// document gives.
/// </summary>
public sealed class LessonLoaderService
{
    /// <summary>
    /// The platform key of the content variants this app shows.
    /// </summary>
    private const string PlatformVariantKey = "windows";

    /// <summary>
    /// Created on first use through the Lazy at the bottom of the class, so every caller shares one
    /// instance.
    /// </summary>
    public static LessonLoaderService Instance => Singleton.Value;

    private readonly CloudLessonLoaderService cloudLessonLoader = CloudLessonLoaderService.Instance;

    private LessonLoaderService()
    {
    }

    /// <summary>
    /// Never throws: with no downloaded content, or content that cannot be read, the track has no
    /// lessons.
    /// </summary>
    public async Task<IEnumerable<SyllabusLesson>> LoadLessonsForTrackAsync(string trackId)
    {
        try
        {
            // The mapped subject is used both to fetch the ordering and to filter lessons.
            var subject = ProgressSyncModelHelpers.ToCloudSyllabusSubject(trackId);
            var admitted = await cloudLessonLoader.GetAdmittedLessonsAsync().ConfigureAwait(false);
            var ordering = await cloudLessonLoader.GetOrderingAsync(subject).ConfigureAwait(false);

            // A lesson matches if its subject equals either the mapped cloud subject or the raw
            // track id, ignoring case, so content tagged with either form is kept.
            var trackLessons = admitted.Lessons
                .Where(lesson => string.Equals(lesson.Content.Subject, subject, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(lesson.Content.Subject, trackId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The index after ordering becomes SortOrder, so sort orders are always 0, 1, 2… in
            // display order; a null ordering leaves lessons in collection order.
            return OrderLessons(trackLessons, ordering?.LessonIds)
                .Select((lesson, index) => ToSyllabusLesson(lesson, index))
                .ToList();
        }
        catch (Exception)
        {
            // This also catches failures inside OrderLessons and ToSyllabusLesson, because ToList
            // runs them inside the try.
            return Array.Empty<SyllabusLesson>();
        }
    }

    /// <summary>
    /// Lessons named by the ordering come first, in its order; the others follow in collection
    /// order, so a lesson missing from the ordering is still shown.
    /// </summary>
    private static IEnumerable<CloudLessonDocument> OrderLessons(List<CloudLessonDocument> lessons, List<string>? orderedIds)
    {
        // Ids map to their first position, ignoring case; blank ids are skipped and take no
        // position, and a repeated id keeps its first position because TryAdd does not overwrite.
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var lessonId in orderedIds ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(lessonId))
                positions.TryAdd(lessonId, positions.Count);
        }

        // Example: ordering ["b","a"], lessons in collection order a, c, b gives positions b=0 and
        // a=1. Unlisted c gets 2 + 1 = 3, so the result is b, a, c. Because an unlisted lesson's
        // key is at least positions.Count, it always sorts after every listed one, and OrderBy is
        // stable.
        return lessons
            .Select((lesson, collectionIndex) => (lesson, collectionIndex))
            .OrderBy(item => positions.TryGetValue(item.lesson.LessonId, out var position) ? position : positions.Count + item.collectionIndex)
            .Select(item => item.lesson);
    }

    private static SyllabusLesson ToSyllabusLesson(CloudLessonDocument lesson, int sortOrder)
    {
        var content = lesson.Content;
        var lessonText = content.LessonText;
        // Only the "windows" variant is read; a missing or null variant leaves the base lesson
        // text unchanged.
        if (content.ContentVariants is not null
            && content.ContentVariants.TryGetValue(PlatformVariantKey, out var variant)
            && variant is not null)
        {
            // A non-blank override replaces the whole text first, so the image replacements below
            // apply to the override, not to the base text.
            if (!string.IsNullOrWhiteSpace(variant.LessonTextOverride))
                lessonText = variant.LessonTextOverride;

            // Each key is replaced by plain, case-sensitive text substitution in dictionary order;
            // empty keys are skipped, and a null value removes the key text.
            foreach (var replacement in variant.ImageReplacements ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrEmpty(replacement.Key))
                    lessonText = lessonText.Replace(replacement.Key, replacement.Value ?? string.Empty, StringComparison.Ordinal);
            }
        }

        return new SyllabusLesson
        {
            LessonId = lesson.LessonId,
            Title = content.LessonTitle,
            ShortTitle = !string.IsNullOrWhiteSpace(content.AbbreviatedLessonTitle)
                ? content.AbbreviatedLessonTitle
                : content.AbreviatedLessonTitle,
            SortOrder = sortOrder,
            EstimatedMinutes = content.EstimatedDuration ?? 0,
            LessonText = lessonText,
            ReviewQuestions = lesson.ReviewQuestions
                .Select(review => new ReviewQuestion
                {
                    QuestionId = review.QuestionId,
                    RawSourceIndex = review.RawSourceIndex,
                    QuestionText = review.QuestionText,
                    Answers = review.Answers,
                    CorrectAnswer = review.CorrectAnswer,
                    Explanation = CloudLessonLoaderService.ReadExplanationText(review.Explanation)
                })
                .ToList()
        };
    }

    private static readonly Lazy<LessonLoaderService> Singleton = new(() => new LessonLoaderService());
}
