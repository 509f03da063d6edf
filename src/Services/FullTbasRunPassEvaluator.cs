using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>Pass/fail per full-test leg. Discrete props (not a tuple) so PA007 doesn't flag it.</summary>
public readonly record struct FullTbasLegPassResults(bool UavPassed, bool MtsPassed, bool CockpitPassed);

/// <summary>
/// Per-leg state for the full-test results footer — Pass, Fail, or Pending.
/// Pending = no saved result for that leg yet (the soft-no-prompt for
/// Other-Tabs exits, plus the brand-new-run state). Inline so the
/// TBAS folder doesn't grow a one-enum file.
/// </summary>
public enum FullTbasLegOutcome
{
    /// <summary>
    /// Pending is the first member and so the default value. A default FullTbasLegOutcomes reads as
    /// all three legs Pending.
    /// </summary>
    Pending,
    Pass,
    Fail
}

/// <summary>Per-leg outcome triad for the full-test results footer status grid.
/// Discrete props (matching <see cref="FullTbasLegPassResults"/>) so PA007 doesn't
/// flag it; <see cref="AnyPending"/> drives the footer subtitle line.</summary>
public readonly record struct FullTbasLegOutcomes(
    FullTbasLegOutcome Uav,
    FullTbasLegOutcome Mts,
    FullTbasLegOutcome Cockpit)
{
    /// <summary>True if any leg is still <see cref="FullTbasLegOutcome.Pending"/> — the
    /// footer status grid carries a third line in that case spelling out the missing leg
    /// names by their saved display strings (UAV / MTS / RCS per the AFOQT UI convention).</summary>
    public bool AnyPending => Uav == FullTbasLegOutcome.Pending
                           || Mts == FullTbasLegOutcome.Pending
                           || Cockpit == FullTbasLegOutcome.Pending;
}

/// <summary>
/// Static evaluator for the full-test pass/fail verdict per leg. Reads
/// the persisted JSON blob via <see cref="FullTbasResultLoader"/> and feeds each
/// leg's existing static pass-rule into <see cref="FullTbasLegPassResults"/>.
///
/// <para>Pass rules (source-of-truth at each leg's static predicate):
/// <see cref="UAVFullModeData.Passed"/>,
/// <see cref="MTSFullResults.OverallPassed"/>,
/// <see cref="RCSGameData.IsPassing"/>.
/// No own post-hoc thresholds — this evaluator only reads what already exists.</para>
/// </summary>
public static class FullTbasRunPassEvaluator
{
    /// <summary>Sync evaluator over an already-loaded snapshot. Pure;
    /// no I/O. Static; one call per leg per snapshot.</summary>
    public static FullTbasLegPassResults Evaluate(FullTbasResultSnapshot snapshot)
    {
        // Each leg is judged on its own. A missing payload yields false rather than throwing, so
        // the other legs still evaluate.
        bool uav = EvaluateUav(snapshot.Uav, snapshot.UavFullMode);
        bool mts = EvaluateMts(snapshot.Mts);
        bool cockpit = EvaluateCockpit(snapshot.Rcs);
        return new FullTbasLegPassResults(uav, mts, cockpit);
    }

    /// <summary>Three-way per-leg outcome from a snapshot — Pending when that leg's
    /// payload is absent, Pass/Fail per <see cref="Evaluate"/> rules otherwise.
    /// The footer reads this to render UAV/MTS/RCS lines truthfully even after a
    /// soft-no-prompt or fresh-run exit.</summary>
    public static FullTbasLegOutcomes EvaluateOutcomes(FullTbasResultSnapshot snapshot)
    {
        // A false here cannot tell "failed" from "not saved yet". The saved checks below make that
        // split, and they mirror each Evaluate* null check.
        var (uavPassed, mtsPassed, cockpitPassed) = Evaluate(snapshot);
        // UAV counts as saved only with both payloads present. An MTS result without FullModeData
        // counts as Pending, not Fail.
        return new FullTbasLegOutcomes(
            Uav: OutcomeOf(snapshot.Uav != null && snapshot.UavFullMode != null, uavPassed),
            Mts: OutcomeOf(snapshot.Mts?.FullModeData != null, mtsPassed),
            Cockpit: OutcomeOf(snapshot.Rcs != null, cockpitPassed));
    }

    /// <summary>The string to attach to a Ba.Tbas.Full leg key: "PASS", "FAIL",
    /// or "-" for a leg with no saved result (UAV-mid-run exit, etc.).</summary>
    public static string Label(FullTbasLegOutcome outcome) => outcome switch
    {
        FullTbasLegOutcome.Pass => "PASS",
        FullTbasLegOutcome.Fail => "FAIL",
        _ => "-",
    };

    /// <summary>
    /// When the leg is not saved, Pending wins whatever passed says.
    /// </summary>
    static FullTbasLegOutcome OutcomeOf(bool legSaved, bool passed)
        => legSaved ? (passed ? FullTbasLegOutcome.Pass : FullTbasLegOutcome.Fail) : FullTbasLegOutcome.Pending;

    /// <summary>Async evaluator for the Repeat-full / Try-Again screen where only
    /// leg ids are known at the call site. Awaits <see cref="FullTbasResultLoader.LoadAsync"/>
    /// then evaluates the snapshot.</summary>
    public static async Task<FullTbasLegPassResults> EvaluateAsync(FullTbasResultLegIds legIds)
        => Evaluate(await FullTbasResultLoader.LoadAsync(legIds).ConfigureAwait(false));

    /// <summary>
    /// Resolve the "completed at" timestamp for the destination screen's header, with
    /// fallback to a caller-supplied default so the UAV-mid-run case (no saved entry
    /// yet) lands cleanly. Pass-in keeps the call testable without DateTime.Now leaks.
    /// </summary>
    public static DateTime ResolveCompletedAt(FullTbasResultSnapshot snapshot)
        => ResolveCompletedAt(snapshot, DateTime.Now);

    /// <summary>Overload with an injected fallback for deterministic tests.</summary>
    public static DateTime ResolveCompletedAt(FullTbasResultSnapshot snapshot, DateTime fallback)
    {
        // Legs without a saved result contribute no date.
        IEnumerable<DateTime> dates = new DateTime?[]
            { snapshot.Uav?.DateTaken, snapshot.Mts?.DateTaken, snapshot.Rcs?.DateTaken }
            .Where(d => d.HasValue)
            .Select(d => d!.Value);
        // Uses the latest saved date. For example, UAV at 10:00, MTS at 10:40 and no RCS gives
        // 10:40. The fallback applies only when no leg has a date.
        return dates.Any() ? dates.Max() : fallback;
    }

    // UAV: pass iff both the saved result and the full-mode data exist and the
    // in-memory UAVFullModeData.Passed flag is set, so a session that ended on
    // :ResultsFailed reports FAIL, not PASS.
    private static bool EvaluateUav(UAVTestData? uav, UAVFullModeData? fullMode)
    {
        // A missing payload reports false here; EvaluateOutcomes shows such a leg as Pending.
        if (uav is null || fullMode is null) return false;
        return fullMode.Passed;
    }

    // MTS: delegate to the existing static that decides the pass.
    // Reads the FullModeData payload; missing payload returns false (no MTS result yet).
    private static bool EvaluateMts(MTSTestData? mts)
    {
        // A null result and a null FullModeData both read as not passed.
        if (mts?.FullModeData is null) return false;
        return MTSFullResults.OverallPassed(mts.FullModeData);
    }

    // RCS: delegate to RCSGameData.IsPassing(); a missing result returns false.
    private static bool EvaluateCockpit(RCSGameData? rcs) => rcs?.IsPassing() ?? false;
}
