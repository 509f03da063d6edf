/*
 * Display data for one finished Full AFOQT run card, split into subtest and special-test cells,
 * with attempt ids keyed by component index.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class FullAfoqtComponentCellData
{
    public string ShortCode { get; init; } = string.Empty;

    /// <summary>
    /// A cell shows "-" with a Pending border until a value and border kind are supplied.
    /// </summary>
    public string ValueText { get; init; } = "-";

    public FullAfoqtCellBorderKind BorderKind { get; init; } = FullAfoqtCellBorderKind.Pending;

    public bool IsSpecialTest { get; init; }
}

public sealed class FullAfoqtRunCardData
{
    public DateTime CompletedAt { get; init; }

    public string RunSessionId { get; init; } = string.Empty;

    public string PresetKey { get; init; } = "all";

    public IReadOnlyList<FullAfoqtComponentCellData> SubtestCells { get; init; } = Array.Empty<FullAfoqtComponentCellData>();

    public IReadOnlyList<FullAfoqtComponentCellData> SpecialTestCells { get; init; } = Array.Empty<FullAfoqtComponentCellData>();

    public IReadOnlyDictionary<int, System.Guid> AttemptIdsByIndex { get; init; } = new Dictionary<int, System.Guid>();
}
