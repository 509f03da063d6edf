namespace AFOQTTBASPrep.Services;

/// <summary>The leg a full TBAS run is on; None between runs.</summary>
public enum FullTbasLeg
{
    None,
    Uav,
    Mts,
    Rcs,
}

/// <summary>Resumable: another leg follows. TerminalPending: the last leg is saved and the run still closes.
/// RunComplete: every leg is recorded.</summary>
public enum FullTbasCheckpointKind
{
    Resumable,
    TerminalPending,
    RunComplete,
}

/// <summary>How a finished RCS full session is saved (<see cref="FullTbasRunContext.RouteFullFinish"/>).</summary>
public enum FullTbasFinishRoute
{
    SaveFullResult,
    SaveSingleSection,
    CouldNotSave,
}
