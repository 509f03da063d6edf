/*
 * Holds one lesson's completion flag and its optional completed and last-viewed times.
 */
using System;

namespace AFOQTTBASPrep.Models;

public sealed class LessonProgressData
{
    public bool IsCompleted { get; set; }
    public DateTime? CompletedDate { get; set; }
    public DateTime? LastViewedDate { get; set; }
}
