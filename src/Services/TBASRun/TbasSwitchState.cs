namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>The decision behind TBASView's source switch, as a value.
/// Cold start, no reply yet: the start entry is visible.</summary>
public sealed record TbasSwitchState(bool HasReply, bool Paused, bool EntryHidden)
{
    public static TbasSwitchState Cold { get; } = new(false, false, false);

    /// <summary>
    /// Before any reply, EntryHidden is ignored; Paused never affects visibility.
    /// </summary>
    public bool StartVisible => !HasReply || !EntryHidden;
}
