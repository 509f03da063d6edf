/*
 * Picks the overview text for a Full AFOQT run from its preset key and supplies a fixed note
 * naming the subtests left out.
 */
namespace AFOQTTBASPrep.Models;

public static class FullAfoqtPretestOverviewCopy
{
    /// <summary>
    /// Has the same value as FullAfoqtExitCopy.ProgressTabName. The two are separate constants, so
    /// renaming the tab means changing both.
    /// </summary>
    private const string ProgressTabName = "Full Tests";

    /// <summary>
    /// Only "special" and "acad" select a shorter text. "all", any other key and null all reach the
    /// discard arm and get the full ten-component overview. Matching is case-sensitive, so "ACAD"
    /// also gets the full text.
    /// </summary>
    public static string OverviewDescription(string presetKey) => presetKey switch
    {
        "special" => SpecialTestsOnlyOverview(),
        "acad" => AcademicsOnlyOverview(),
        _ => AllTenOverview()
    };

    public static string ExcludedSubtestsNote =>
        "Not included: Situational Judgment and Self-Description Inventory.";

    private static string AllTenOverview() =>
        "Verbal Analogies, Arithmetic Reasoning, Word Knowledge, Math Knowledge, Reading Comprehension, and Physical Science run first, then Table Reading, Instrument Comprehension, and Block Counting with the most realistic settings for the actual test, then Aviation Information.\n\n" +
        $"You can stop between components. Finished components are saved on this device. If you leave during a component, that component starts again. Continue your test under {ProgressTabName} in User Progress.";

    private static string AcademicsOnlyOverview() =>
        "Verbal Analogies, Arithmetic Reasoning, Word Knowledge, Math Knowledge, Reading Comprehension, Physical Science, and Aviation Information run back to back.\n\n" +
        $"You can stop between components. Finished components are saved on this device. If you leave during a component, that component starts again. Continue your test under {ProgressTabName} in User Progress.";

    /// <summary>
    /// Unlike the other two texts, this one puts the sentence about saving finished components in
    /// its first paragraph.
    /// </summary>
    private static string SpecialTestsOnlyOverview() =>
        "Runs Table Reading, Instrument Comprehension, and Block Counting back-to-back with the most realistic settings for the actual test. Finished components are saved on this device.\n\n" +
        $"You can stop between components. If you leave during a component, that component starts again. Continue your test under {ProgressTabName} in User Progress.";
}
