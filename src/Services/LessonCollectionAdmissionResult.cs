using SourceLessonCount = int;
using RejectedLessonCount = int;
using RejectedReviewCount = int;
using System.Collections.Generic;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The three counts are int aliases; the alias names only label what each field counts.
/// </summary>
internal sealed record LessonCollectionAdmissionResult(
    List<CloudLessonDocument> Lessons,
    SourceLessonCount SourceLessonCount,
    RejectedLessonCount RejectedLessonCount,
    RejectedReviewCount RejectedReviewCount
);
