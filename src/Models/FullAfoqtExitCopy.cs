using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

/// <summary>Wording when the user stops a multi-part Full AFOQT run before the last section.</summary>
public static class FullAfoqtExitCopy
{
    public const string ProgressTabName = "Full Tests";

    public const string LeaveRunTitle = "Leave this run?";

    public const string SaveFailedTitle = "Could not save";

    public const string SaveFailedBody =
        "This section could not be saved. Sections finished before it are still saved on this device.";

    /// <summary>
    /// First part of confirmation text: sections already on disk, before the current section is
    /// abandoned. Empty when nothing has been saved yet.
    /// </summary>
    public static string SavedSummary(IReadOnlyList<string> savedComponentTitles)
    {
        // Null and empty both give "", so the result can be placed in front of other text without
        // a separate check.
        if (savedComponentTitles is null || savedComponentTitles.Count == 0)
        {
            return string.Empty;
        }

        string names = string.Join(", ", savedComponentTitles);
        // With one title the verb is "is", for example "Word Knowledge is saved on this device."
        // With two or more titles, joined by ", ", the verb is "are".
        string verb = savedComponentTitles.Count == 1 ? "is" : "are";
        return $"{names} {verb} saved on this device.";
    }

    public static string InProgressLeaveMessage(
        IReadOnlyList<string> savedComponentTitles,
        string currentComponentTitle)
    {
        // This check runs first, so a blank current title wins even when saved titles are passed.
        if (string.IsNullOrWhiteSpace(currentComponentTitle))
        {
            return
                "Nothing is saved yet. Leaving ends this test before the first component starts. You can start again from Tests.";
        }

        if (savedComponentTitles is null || savedComponentTitles.Count == 0)
        {
            return
                $"Leaving ends this run before {currentComponentTitle} is finished. " +
                "Nothing is saved yet for this test. You can start again from Tests.";
        }

        // SavedSummary cannot be empty here, because the empty case returned above.
        return
            $"{SavedSummary(savedComponentTitles)} " +
            $"Leaving ends this run before {currentComponentTitle} is finished. " +
            $"It starts again when you continue from {ProgressTabName} in User Progress, or when you start again from Tests.";
    }
}
