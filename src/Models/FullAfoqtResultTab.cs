/*
 * Describes one results tab: its kind and label, an optional subject, and the legs it shows.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class FullAfoqtResultTab
{
    public FullAfoqtResultTabKind Kind { get; init; }

    public string Label { get; init; } = string.Empty;

    public TestSubject? Subject { get; init; }

    public IReadOnlyList<FullAfoqtResultLeg> Legs { get; init; } = System.Array.Empty<FullAfoqtResultLeg>();
}
