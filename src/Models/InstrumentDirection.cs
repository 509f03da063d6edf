namespace AFOQTTBASPrep.Models;

/// <summary>
/// Compass heading of an Instrument Comprehension question, in 45-degree steps from north.
/// </summary>
public enum InstrumentDirection
{
    N,
    NE,
    E,
    SE,
    S,
    SW,
    W,
    NW
}
