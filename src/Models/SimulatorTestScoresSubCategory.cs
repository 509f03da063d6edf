namespace AFOQTTBASPrep.Models;

/// <summary>
/// The underlying values follow declaration order from 0.
/// </summary>
public enum SimulatorTestScoresSubCategory
{
    MTSScores,
    UAVScores,
    CockpitScores,
    // No simulator picked yet; outside the three sub-tabs.
    NONE
}
