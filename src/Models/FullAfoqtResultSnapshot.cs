/*
 * Groups the completed legs of one Full AFOQT run under its session id and preset key.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

public sealed class FullAfoqtResultSnapshot
{
    public string RunSessionId { get; init; } = string.Empty;

    public string PresetKey { get; init; } = "all";

    public IReadOnlyList<FullAfoqtResultLeg> Legs { get; init; } = System.Array.Empty<FullAfoqtResultLeg>();
}
