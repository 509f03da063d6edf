/*
 * Holds init-only counts reported for a content level, each kept as a long.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Content counts reported for a content level.
/// </summary>
public sealed class ContentLevelStatistics
{
    public long LessonsCount { get; init; }

    public long QuestionsCount { get; init; }

    public long TestProfilesCount { get; init; }

    public long ImagesCount { get; init; }

    public long ClientQuestionsCount { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so readers get no null when an initializer omits it.
    /// </summary>
    public IReadOnlyDictionary<string, long> QuestionsBySubject { get; init; } = new Dictionary<string, long>();
}
