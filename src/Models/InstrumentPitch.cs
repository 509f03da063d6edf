namespace AFOQTTBASPrep.Models;

/// <summary>
/// The underlying values run from 0 to 6 with Zero at 3, so nose-down values are below 3.
/// </summary>
public enum InstrumentPitch
{
    NegativeThirty,      // -30 degrees
    NegativeTwenty,      // -20 degrees
    NegativeTen,         // -10 degrees
    Zero,               // 0 degrees (level flight)
    Ten,                // 10 degrees
    Twenty,             // 20 degrees
    Thirty             // 30 degrees
}
