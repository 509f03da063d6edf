/*
 * Read-only snapshot of a Full AFOQT run stopped before its last component, filled once through
 * init properties.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class FullAfoqtPausedRunCardData
{
    public string RunId { get; init; } = string.Empty;

    public string PresetKey { get; init; } = "all";

    public DateTime StartedAt { get; init; }

    public int CompletedComponentCount { get; init; }

    public string NextComponentTitle { get; init; } = string.Empty;

    public int NextComponentIndex { get; init; }

    public int TotalComponents { get; init; }

    /// <summary>
    /// Defaults to an empty array, so the list is null only if a caller sets it to null.
    /// </summary>
    public IReadOnlyList<int> SavedComponentIndices { get; init; } = Array.Empty<int>();

    public IReadOnlyList<string> PlanCodes { get; init; } = Array.Empty<string>();
}
