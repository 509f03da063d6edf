/*
 * Holds the shell's static navigation and section data. NavigationOptions lists the menu entries
 * with their indexes, and GetSection turns an index into a ShellSectionModel. Index 1 is rebuilt
 * on each call so its flashcard tiles pick up the current lock state from EntitlementService. The
 * other sections come from a dictionary built once when the type initializes. The Tests section
 * reuses the single TestOptions list, and flashcard and test tiles share one four-color palette in
 * the same subject order.
 */
using System.Collections.Generic;
using System.Linq;
using Windows.UI;

namespace AFOQTTBASPrep.Models;

public static class SharedModels
{
    /// <summary>
    /// The indexes used are 0, 1, 2, 3, 5 and 6, and none is 4. Any index here needs a case in
    /// GetSection, or selecting it falls back to Syllabus.
    /// </summary>
    public static IReadOnlyList<NavigationOption> NavigationOptions { get; } = new List<NavigationOption>
    {
        new("Syllabus", 0, "\uE82D"),
        new("Flashcards", 1, "\uE8F1"),
        new("Tests", 2, "\uE9D9"),
        new("User Progress", 3, "\uE9D2"),
        new("Account", 5, "\uE77B"),
        new("Help & Support", 6, "\uE897")
    };

    /// <summary>
    /// Index 1 is checked first because SectionByIndex has no key 1. Any other missing index, such
    /// as 4 or -1, returns the Syllabus section at key 0 instead of throwing.
    /// </summary>
    public static ShellSectionModel GetSection(int navigationIndex) =>
        navigationIndex == 1
            ? BuildFlashcardSection()
            : SectionByIndex.TryGetValue(navigationIndex, out var section)
                ? section
                : SectionByIndex[0];

    /// <summary>
    /// Expression-bodied, so each read builds a new list and calls IsFlashcardLocked once per tile.
    /// The lock flags therefore reflect entitlement when the property is read, not when the app
    /// started.
    /// </summary>
    public static IReadOnlyList<FlashcardCellOption> FlashcardOptions =>
        new List<FlashcardCellOption>
        {
            new(0, "Math", Color.FromArgb(255, 68, 157, 209), "ms-appx:///Assets/Flashcards/math_icon.png", Services.EntitlementService.Instance.IsFlashcardLocked()),
            new(1, "Reading", Color.FromArgb(255, 25, 43, 194), "ms-appx:///Assets/Flashcards/reading_icon.png", Services.EntitlementService.Instance.IsFlashcardLocked()),
            new(2, "Physical Science", Color.FromArgb(255, 21, 5, 120), "ms-appx:///Assets/Flashcards/science_icon.png", Services.EntitlementService.Instance.IsFlashcardLocked()),
            new(3, "Aviation", Color.FromArgb(255, 14, 14, 82), "ms-appx:///Assets/Flashcards/aviation_icon.png", Services.EntitlementService.Instance.IsFlashcardLocked())
        };

    /// <summary>
    /// Runs on every GetSection(1), so the section's FlashcardOptions are read fresh each time. The
    /// highlight cards reuse the flashcard palette with glyph icons in place of images.
    /// </summary>
    private static ShellSectionModel BuildFlashcardSection() => new(
        "Flashcards",
        "Fast recall with subject-based decks",
        "Shared models already carry category and palette data so future flashcard views can reuse the same contracts.",
        new List<SharedFeatureModel>
        {
            new("Math", "Formula recall and speed drills.", "\uE8EF", Color.FromArgb(255, 68, 157, 209)),
            new("Reading", "Vocabulary and comprehension refreshers.", "\uE8D2", Color.FromArgb(255, 25, 43, 194)),
            new("Physical Science", "Concept anchors before timed tests.", "\uE9CA", Color.FromArgb(255, 21, 5, 120)),
            new("Aviation", "Aviation and TBAS terminology.", "\uE709", Color.FromArgb(255, 14, 14, 82))
        },
        FlashcardOptions);

    /// <summary>
    /// Built once when the type initializes. These tiles pass no lock arguments, so each one has
    /// IsLocked and RequiresFullAccess set to false.
    /// </summary>
    public static IReadOnlyList<TestCellOption> TestOptions { get; } = new List<TestCellOption>
    {
        new("Math", Color.FromArgb(255, 68, 157, 209), "ms-appx:///Assets/SyllabusIcons/math_icon_white.png"),
        new("Reading", Color.FromArgb(255, 25, 43, 194), "ms-appx:///Assets/SyllabusIcons/reading_icon_white.png"),
        new("Physical Science", Color.FromArgb(255, 21, 5, 120), "ms-appx:///Assets/SyllabusIcons/science_icon_white.png"),
        new("Aviation", Color.FromArgb(255, 14, 14, 82), "ms-appx:///Assets/SyllabusIcons/aviation_icon_white.png"),
        new("Block Counting", Color.FromArgb(255, 68, 157, 209), "ms-appx:///Assets/SyllabusIcons/block_counting_icon_white.png"),
        new("TBAS", Color.FromArgb(255, 25, 43, 194), "ms-appx:///Assets/SyllabusIcons/tbas_icon_white.png")
    };

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below TestOptions. If it
    /// moved above, the Tests entry would receive null and ShellSectionModel would silently swap in
    /// an empty tile list. It has keys 0, 2, 3, 5 and 6, and index 1 is served by
    /// BuildFlashcardSection.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ShellSectionModel> SectionByIndex = new Dictionary<int, ShellSectionModel>
    {
        [0] = new ShellSectionModel(
            "Syllabus",
            "Comprehensive AFOQT study path",
            "Mirrors the ASTB desktop flow while keeping AFOQT/TBAS subjects, naming, and progression structure from Android.",
            new List<SharedFeatureModel>
            {
                new("Math", "Math and arithmetic lesson tracks.", "\uE8EF", Color.FromArgb(255, 68, 157, 209)),
                new("Reading", "Word knowledge, analogies, and comprehension.", "\uE8D2", Color.FromArgb(255, 25, 43, 194)),
                new("Physical Science", "Core science concepts for AFOQT prep.", "\uE9CA", Color.FromArgb(255, 21, 5, 120)),
                new("TBAS - Test of Basic Aviation Skills", "Simulator prep and cockpit-focused content.", "\uE709", Color.FromArgb(255, 14, 14, 82))
            }),
        [2] = new ShellSectionModel(
            "Tests",
            "AFOQT and TBAS test tracks",
            "The shared test model keeps top-level categories aligned with Android labels and the ASTB Windows navigation rhythm.",
            new List<SharedFeatureModel>
            {
                new("Math", "Math Knowledge and Arithmetic Reasoning.", "\uE8EF", Color.FromArgb(255, 68, 157, 209)),
                new("Reading", "Word Knowledge, Verbal Analogies, and RCT.", "\uE8D2", Color.FromArgb(255, 25, 43, 194)),
                new("Aviation", "Aviation Information and Instrument Comprehension.", "\uE709", Color.FromArgb(255, 21, 5, 120)),
                new("TBAS", "MTS, UAV, and RCS simulators.", "\uE9D9", Color.FromArgb(255, 14, 14, 82))
            },
            null,
            TestOptions),
        [3] = new ShellSectionModel(
            "User Progress",
            "Track readiness across every module",
            "Progress aggregation is prepared as shared shell data so each feature can plug in without changing navigation contracts.",
            new List<SharedFeatureModel>
            {
                new("Lesson Completion", "Subject-by-subject completion insights.", "\uE73E", Color.FromArgb(255, 68, 157, 209)),
                new("Test History", "Score trends for AFOQT sections.", "\uE9D2", Color.FromArgb(255, 25, 43, 194)),
                new("TBAS Sessions", "Simulator performance and repeat attempts.", "\uE81E", Color.FromArgb(255, 21, 5, 120)),
                new("Readiness Snapshot", "Single view of weak/strong topics.", "\uE9A1", Color.FromArgb(255, 14, 14, 82))
            }),
        [5] = new ShellSectionModel(
            "Account",
            "Profile, access, and device sync",
            "Account terminology and structure follow the AFOQT Android experience while preserving ASTB desktop shell placement.",
            new List<SharedFeatureModel>
            {
                new("Profile", "Email identity and account status.", "\uE77B", Color.FromArgb(255, 43, 66, 166)),
                new("Purchases", "Full Access purchase and restore hooks.", "\uE719", Color.FromArgb(255, 43, 66, 166)),
                new("Devices", "Device management and sync controls.", "\uE7F4", Color.FromArgb(255, 43, 66, 166))
            }),
        [6] = new ShellSectionModel(
            "Help & Support",
            "Centralized support channels",
            "Matches the reference shell behavior with AFOQT support text, report pathways, and update guidance.",
            new List<SharedFeatureModel>
            {
                new("Report a Test Question", "Send issue context from tests and review routes.", "\uE783", Color.FromArgb(255, 255, 102, 0)),
                new("Report a Lesson Question", "Flag syllabus content directly from review screens.", "\uE8FD", Color.FromArgb(255, 255, 102, 0)),
                new("Contact Developer", "Direct channel for account or technical issues.", "\uE715", Color.FromArgb(255, 255, 102, 0))
            })
    };
}
