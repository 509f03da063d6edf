namespace AFOQTTBASPrep.Models
{
    /// <summary>
    /// The underlying values run from 0 to 6 with Zero at 3, so left banks are below 3 and right
    /// banks above it.
    /// </summary>
    public enum InstrumentAngleOfBank
    {
        SixtyLeft,          // -60 degrees (Bank Left)
        FortyFiveLeft,      // -45 degrees (Bank Left)
        ThirtyLeft,         // -30 degrees (Bank Left)
        Zero,               // 0 degrees (Straight and Level)
        ThirtyRight,        // 30 degrees (Bank Right)
        FortyFiveRight,     // 45 degrees (Bank Right)
        SixtyRight         // 60 degrees (Bank Right)
    }
}
