using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// Ordered subtests for each full-AFOQT mode.
/// <para>
/// **All 10:** VA → AR → WK → MK → RC → PS, then TR, IC, BC, AI.
/// **Academics only:** VA → AR → WK → MK → RC → PS → AI.
/// **Special tests only:** TR → IC → BC.
/// </para>
/// </summary>
public static class FullAfoqtRunPlan
{
    /// <summary>
    /// Academic subtests run first in a fixed order, then TR, IC and BC, with AI last.
    /// AcademicsOrder and SpecialOnlyOrder keep this same relative order.
    /// </summary>
    static readonly TestSubject[] AllTenOrder =
    [
        TestSubject.VerbalAnalogies,
        TestSubject.ArithmeticReasoning,
        TestSubject.WordKnowledge,
        TestSubject.MathKnowledge,
        TestSubject.ReadingComprehension,
        TestSubject.PhysicalScience,
        TestSubject.TableReading,
        TestSubject.InstrumentComprehension,
        TestSubject.BlockCounting,
        TestSubject.AviationInformation
    ];

	/// <summary>
	/// Academic subtests in the all-10 order, then AI.
	/// </summary>
	static readonly TestSubject[] AcademicsOrder =
	[
		TestSubject.VerbalAnalogies,
		TestSubject.ArithmeticReasoning,
		TestSubject.WordKnowledge,
		TestSubject.MathKnowledge,
		TestSubject.ReadingComprehension,
		TestSubject.PhysicalScience,
		TestSubject.AviationInformation
	];

    /// <summary>
    /// Holds the same three subjects that IsSpecialTest accepts and that have hard-coded counts in
    /// ProductionQuestionCountInRun.
    /// </summary>
    static readonly TestSubject[] SpecialOnlyOrder =
    [
        TestSubject.TableReading,
        TestSubject.InstrumentComprehension,
        TestSubject.BlockCounting
    ];

    /// <summary>
    /// Keys are matched exactly and case-sensitively. Anything other than "acad" or "special",
    /// including null, "all" or "ACAD", gets all ten subtests.
    /// </summary>
    public static IReadOnlyList<TestSubject> ComponentsForPreset(string presetKey)
    {
        return presetKey switch
        {
            "acad" => AcademicsOrder,
            "special" => SpecialOnlyOrder,
            _ => AllTenOrder
        };
    }

    /// <summary>
    /// Uses the same key rules as ComponentsForPreset, so an unknown key is named "All 10
    /// Subtests".
    /// </summary>
    public static string PresetDisplayName(string presetKey)
    {
        return presetKey switch
        {
            "acad" => "Academics Only",
            "special" => "Special Tests Only",
            _ => "All 10 Subtests"
        };
    }

    /// <summary>
    /// Main card title with mode appended.
    /// </summary>
    public static string UserProgressCardTitle(string presetKey)
    {
        var name = PresetDisplayName(presetKey);
        return string.IsNullOrWhiteSpace(name)
            ? "Full AFOQT Test"
            : "Full AFOQT Test - " + name;
    }

    /// <summary>
    /// Per-subtest full-AFOQT question count before the QA override — TR / IC / BC use **40** / **25** / **30**;
    /// all other subtests come from <see cref="TestConfiguration.Get"/>.
    /// </summary>
    public static int ProductionQuestionCountInRun(TestSubject subject)
    {
        return subject switch
        {
            TestSubject.BlockCounting => 30,
            TestSubject.InstrumentComprehension => 25,
            TestSubject.TableReading => 40,
            _ => TestConfiguration.Get(subject).QuestionCount
        };
    }

    /// <summary>
    /// Every in-run count passes through the QA override, so a run can ask a different number of
    /// questions than ProductionQuestionCountInRun returns.
    /// </summary>
    public static int QuestionCountInRun(TestSubject subject)
        => FullAfoqtModeQaOverrides.QuestionCountInRun(ProductionQuestionCountInRun(subject));

    /// <summary>
    /// Sums the counts after the override. For example, if the override leaves counts unchanged,
    /// "special" totals 40 + 25 + 30 = 95.
    /// </summary>
    public static int QuestionTotalForPreset(string presetKey)
        => ComponentsForPreset(presetKey).Sum(QuestionCountInRun);

    /// <summary>Short codes of the mode's subtests joined with arrows.</summary>
    public static string ComponentsArrowSequence(string presetKey)
    {
        // Differs from ComponentsSummaryLine only in the separator, e.g. "TR → IC → BC".
        var codes = ComponentsForPreset(presetKey).Select(ShortCode).ToArray();
        return string.Join(" → ", codes);
    }

    /// <summary>Short codes joined with the standard separator for plan summaries and toasts.</summary>
    public static string ComponentsSummaryLine(string presetKey)
    {
        var codes = ComponentsForPreset(presetKey).Select(ShortCode).ToArray();
        return string.Join(" · ", codes);
    }

    /// <summary>
    /// Same <see cref="TestSelectionCellIconVisual"/> as the test selection grid.
    /// </summary>
    public static TestSelectionCellIconVisual SelectionCellIconVisual(TestSubject subject)
        => TestConfiguration.GetSelectionCellIconVisual(subject);

    /// <summary>
    /// A subject with no mapping falls back to its enum name, so codes are not always two letters.
    /// </summary>
    public static string ShortCode(TestSubject subject)
    {
        return subject switch
        {
            TestSubject.VerbalAnalogies => "VA",
            TestSubject.ArithmeticReasoning => "AR",
            TestSubject.WordKnowledge => "WK",
            TestSubject.MathKnowledge => "MK",
            TestSubject.ReadingComprehension => "RC",
            TestSubject.PhysicalScience => "PS",
            TestSubject.AviationInformation => "AI",
            TestSubject.TableReading => "TR",
            TestSubject.InstrumentComprehension => "IC",
            TestSubject.BlockCounting => "BC",
            _ => subject.ToString()
        };
    }

    /// <summary>Short codes of the mode's subtests, in run order.</summary>
    public static IReadOnlyList<string> PlanCodesForPreset(string presetKey)
    {
            // Builds a new array on every call, so callers may hold or change the result without
            // affecting the plan.
            return ComponentsForPreset(presetKey).Select(ShortCode).ToArray();
    }

    /// <summary>
    /// Keep this set in step with SpecialOnlyOrder and the hard-coded counts above.
    /// </summary>
    public static bool IsSpecialTest(TestSubject subject)
        => subject == TestSubject.BlockCounting
           || subject == TestSubject.InstrumentComprehension
           || subject == TestSubject.TableReading;

    public static string ComponentTitle(TestSubject subject)
        => TestConfiguration.Get(subject).Title;
}

/// <summary>Which cards the learner sees for each full-AFOQT mode (<see cref="FullAfoqtRunPlan.ComponentsForPreset"/>).</summary>
public static class FullAfoqtUserProgressCardLayout
{
	/// <summary>Academic subtests section — hidden for <c>special</c>.</summary>
	public static bool ShowsSubtestsSection(string presetKey)
		=> !string.Equals(presetKey, "special", StringComparison.OrdinalIgnoreCase);

	/// <summary>TR / IC / BC — <c>all</c> or <c>special</c>; empty keys also show the section.</summary>
	public static bool ShowsSpecialTestsSection(string presetKey)
		=> string.Equals(presetKey, "special", StringComparison.OrdinalIgnoreCase)
		|| string.Equals(presetKey, "all", StringComparison.OrdinalIgnoreCase)
		|| string.IsNullOrWhiteSpace(presetKey);
}

/// <summary>
/// One row in the learner full-tests grid — exactly one branch populates its typed payload;
/// others stay <see langword="null"/>.
/// </summary>
public sealed class FullTestsGridItem
{
    /// <summary>
    /// Kind tells which one of the four payload properties is non-null. The From* factories set
    /// both together, so build rows through them.
    /// </summary>
    public FullTestsGridItemKind Kind { get; init; }

    /// <summary>
    /// Sort key: paused rows use run start, completed rows use completion time.
    /// </summary>
    public DateTime SortTimestamp { get; init; }

    public FullAfoqtPausedRunCardData? PausedAfoqt { get; init; }
    public FullTbasPausedRunCardData? PausedTbas { get; init; }
    public FullAfoqtRunCardData? CompletedAfoqt { get; init; }
    public FullTbasRunCardData? CompletedTbas { get; init; }

    /// <summary>
    /// Paused rows sort by start time and completed rows by completion time, so mixed rows compare
    /// one run's start with another's finish.
    /// </summary>
    public static FullTestsGridItem FromPausedAfoqt(FullAfoqtPausedRunCardData data)
        => new()
        {
            Kind = FullTestsGridItemKind.PausedAfoqt,
            SortTimestamp = data.StartedAt,
            PausedAfoqt = data
        };

    public static FullTestsGridItem FromPausedTbas(FullTbasPausedRunCardData data)
        => new()
        {
            Kind = FullTestsGridItemKind.PausedTbas,
            SortTimestamp = data.StartedAt,
            PausedTbas = data
        };

    public static FullTestsGridItem FromCompletedAfoqt(FullAfoqtRunCardData data)
        => new()
        {
            Kind = FullTestsGridItemKind.CompletedAfoqt,
            SortTimestamp = data.CompletedAt,
            CompletedAfoqt = data
        };

    public static FullTestsGridItem FromCompletedTbas(FullTbasRunCardData data)
        => new()
        {
            Kind = FullTestsGridItemKind.CompletedTbas,
            SortTimestamp = data.CompletedAt,
            CompletedTbas = data
        };
}

/// <summary>
/// TBAS paused checkpoint card data — 3 legs (UAV Surveillance, Multi-Tasking, RC Scout).
/// </summary>
public sealed class FullTbasPausedRunCardData
{
    /// <summary>Fixed leg count.</summary>
    public const int TotalLegs = 3;

    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string RunId { get; set; } = string.Empty;

    /// <summary>Run start.</summary>
    public DateTime StartedAt { get; set; }

    /// <summary>Zero-based leg index that will launch next.</summary>
    public int NextLegIndex { get; set; }

    /// <summary>Display string for the upcoming leg (“UAV Surveillance” / “Multi-Tasking” / “RC Scout”).</summary>
    public string NextLegTitle { get; set; } = "Multi-Tasking";

    public int CompletedLegCount { get; set; }

    public bool IsUavLegSaved { get; set; }

    public bool IsMtsLegSaved { get; set; }

    public bool IsRcsLegSaved { get; set; }
}

/// <summary>
/// TBAS finished run card — pass flags and outcomes for the three legs.
/// </summary>
public sealed class FullTbasRunCardData
{
    public string RunSessionId { get; set; } = string.Empty;

    public DateTime CompletedAt { get; set; }

    public AFOQTTBASPrep.Services.FullTbasResultLegIds? LegIds { get; set; }

    public bool UavPassed { get; set; }

    public bool MtsPassed { get; set; }

    public bool CockpitPassed { get; set; }

    /// <summary>
    /// Per-leg outcomes, separate from the pass flags.
    /// </summary>
    public AFOQTTBASPrep.Services.FullTbasLegOutcomes? Outcomes { get; set; }
}
