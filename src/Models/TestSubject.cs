namespace AFOQTTBASPrep.Models;

/// <summary>
/// Values follow declaration order, so inserting a member renumbers every later section.
/// </summary>
public enum TestSubject
{
    // AFOQT Sections
    MathKnowledge,
    ArithmeticReasoning,
    WordKnowledge,
    VerbalAnalogies,
    ReadingComprehension,
    PhysicalScience,
    AviationInformation,
    BlockCounting,
    // TBAS Sections
    TBAS,
    InstrumentComprehension,
    MTS,
    UAV,          // Drone Pilot
    RCS,           // Remote Control Simulator
    // Common Skills
    TableReading,
    // Full-length TBAS run (picker cell and report subject)
    FullTBASTest,
    // Subjects the card's single-difficulty rule names; no test in this app produces them
    MSC,
    GMC,
    READ,
    RBLC,
}
