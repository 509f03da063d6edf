namespace AFOQTTBASPrep.Models;

/// <summary>
/// The underlying values follow declaration order from 0.
/// </summary>
public enum UserProgressCategory
{
    Syllabus,
    PartialTestScores,
    SimulatorTestScores,
    FullTests,
    // The Syllabus tab (Tag 0) is the view's "no test category" state, under both spellings.
    None = Syllabus,
    NONE = Syllabus
}
