/*
 * Immutable record pairing the admitted lessons with a source count and two rejection tallies.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

internal sealed record LessonCollectionAdmissionResult(
    List<CloudLessonDocument> Lessons,
    int SourceLessonCount,
    int RejectedLessonCount,
    int RejectedReviewCount
);
