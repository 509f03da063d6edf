using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Description of the checkpoint between an in-run TBAS leg and whatever the run does next,
/// so the next step can be decided without standing up the UI.
/// </summary>
public sealed class FullTbasCheckpointState
{
    /// <summary>The child-leg context this run is walking through.</summary>
    public TbasLegContext Leg { get; init; }

    /// <summary>
    /// This holds init-only data with no UI types, so the next step can be computed from it alone.
    /// </summary>
    public FullTbasCheckpointKind Kind { get; init; }

    /// <summary>How many TBAS legs have been finished so far.</summary>
    public int CompletedCount { get; init; }

    /// <summary>Which TBAS leg just finished.</summary>
    public FullTbasLeg FinishedLeg { get; init; }

    /// <summary>The leg that comes next, if any.</summary>
    public FullTbasLeg? NextLeg { get; init; }
}
