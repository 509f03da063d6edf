namespace AFOQTTBASPrep.Models;

/// <summary>One completed component in a Full AFOQT run (not Situational Judgment or Self-Description).</summary>
public sealed class FullAfoqtResultLeg
{
    public int ComponentIndex { get; init; }

    public TestSubject Subject { get; init; }

    /// <summary>
    /// Declared non-null but with no real default. It must be set in the initializer.
    /// </summary>
    public CompletedTestData Attempt { get; init; } = null!;
}
