/*
 * Combines constant labels with formatters that pull a component's title, short code and
 * instructions from FullAfoqtRunPlan and TestConfiguration.
 */
namespace AFOQTTBASPrep.Models;

/// <summary>Wording for between-component checkpoints during Full AFOQT (multi-part runs).</summary>
public static class FullAfoqtCheckpointCopy
{
    public const string ComponentCompletedTitle = "Component Completed";
    public const string RunCompleteTitle = "Full AFOQT complete";

    public const string SavedOnDeviceLine =
        "Saved on this device.";

    public const string NextComponentLabel = "Next Component:";
    public const string ContinueToNextComponentButton = "Continue to Next Component";
    public const string SeeResultsButton = "See your results";

    /// <summary>
    /// There is no range check. ProgressLine(3, 10) gives "Component 3 of 10 Completed", and a
    /// count above the total is printed as given.
    /// </summary>
    public static string ProgressLine(int completedCount, int totalComponents) =>
        $"Component {completedCount} of {totalComponents} Completed";

    /// <summary>
    /// Same text as ProgressLine with both numbers equal; for example, 10 gives "Component 10 of 10
    /// Completed".
    /// </summary>
    public static string RunCompleteProgressLine(int totalComponents) =>
        $"Component {totalComponents} of {totalComponents} Completed";

    /// <summary>
    /// Produces "title (code)" for the upcoming subject, using FullAfoqtRunPlan for both parts.
    /// </summary>
    public static string NextComponentHeadline(TestSubject next) =>
        $"{FullAfoqtRunPlan.ComponentTitle(next)} ({FullAfoqtRunPlan.ShortCode(next)})";

    public static string NextComponentInstructions(TestSubject next) =>
        TestConfiguration.Get(next).Instructions;
}
