/*
 * Pairs a lesson list with counts of source lessons, rejected lessons and rejected reviews.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

internal sealed record LessonCollectionAdmissionResult(
    List<CloudLessonDocument> Lessons,
    int SourceLessonCount,
    int RejectedLessonCount,
    int RejectedReviewCount);
