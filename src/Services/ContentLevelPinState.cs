namespace AFOQTTBASPrep.Services;

/// <summary>
/// What the pin store found on disk: no pin, a readable pin, or a pin it cannot read.
/// </summary>
public enum ContentLevelPinState
{
    None,
    Present,
    Damaged
}
