using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
namespace AFOQTTBASPrep.Services;

/// <summary>
/// Tracks an in-progress FullTBASTest run so each leg's finish flow can match the
/// result to its run. When inactive (a standalone leg run), nothing changes.
///
/// <para>Park/resume: a run is driven in up to 3 launches. The run's <see cref="RunId"/>
/// is stamped on every leg's study-log entry and attempt marker, so resume
/// (<see cref="TBASRunLedger"/>) can rediscover which legs already finished. The UAV
/// per-question attempt id is persisted on the run and re-seeded through
/// <see cref="SetLeg"/> so it is stable across a close/reopen mid-UAV.</para>
///
/// <para>The static model is a UI-thread, single-active-run SNAPSHOT.
/// <see cref="IsActive"/>/<see cref="CurrentLeg"/>/<see cref="RunId"/> are written once
/// at each launch and read by the leg pages and MainWindow. In particular
/// <see cref="SuppressMenuPersistence"/>, <see cref="UsesCompositeUavProfile"/>,
/// <see cref="UsesCompositeMtsProfile"/> and <see cref="LockMenuModeToggle"/> are read
/// at leg start and frozen for the leg's duration — the full-test FLOW is intentionally
/// locked (no mode switching, no carried defaults) and a mid-leg profile change would be
/// confusing while a future change to the relevant defaults is not a concern.</para></summary>
public static class FullTbasRunContext
{
    /// <summary>
    /// Read through on every access, so this always reflects the current override value rather than
    /// one captured when the run began.
    /// </summary>
    public static int CompositeRcsSectionSeconds => TbasFullModeQaOverrides.RcsCompositeFullSectionSeconds;

    public static bool IsActive { get; private set; }
    public static FullTbasLeg CurrentLeg { get; private set; } = FullTbasLeg.None;

    /// <summary>Fresh per :Begin per launch. The exact leg save stamps this value.</summary>
    public static Guid? AttemptId { get; private set; }
    public static TbasLegContext? LegContext { get; private set; }
    /// <summary>
    /// Incremented by both Begin and End. A caller holding an earlier value can tell the run
    /// changed, even if a run with the same RunId was begun again.
    /// </summary>
    public static long Generation { get; private set; }
    /// <summary>The run's id (shared by all three legs). Empty for a standalone leg run.</summary>
    public static string RunId { get; private set; } = string.Empty;
    /// <summary>
    /// SetLeg rejects any context whose owner differs from this value, compared ordinally.
    /// </summary>
    public static string OwnerUid { get; private set; } = string.Empty;

    /// <summary>True only for the composite run's UAV leg (legacy 7-module pacing +
    /// the 25-drone Unified b_ag_001 question pool). False for standalone UAV / XUAV /
    /// Gemini runs.</summary>
    public static bool UsesCompositeUavProfile => IsActive && CurrentLeg == FullTbasLeg.Uav;
    /// <summary>
    /// True for the composite run's complexity-ladder MTS leg — fixed cycle 2/3/4/5/5,
    /// vocab ladder unchanged from the legacy profile. False for every standalone MTS run.
    /// </summary>
    public static bool UsesCompositeMtsProfile => IsActive && CurrentLeg == FullTbasLeg.Mts;

    /// <summary>
    /// True for the composite-full run's RCS leg — launches the Axis/Stabilator
    /// onboarding lesson before the test and applies the terser full-mode tutorial
    /// wording. Pacing taper (15 QSTR / 30 SA / 45 GB) already rides on
    /// <see cref="IsActive"/> through <c>TbasFullModeQaOverrides.RcsFullSectionSecondsFor</c>.
    /// </summary>
    public static bool UsesCompositeRcsProfile => IsActive && CurrentLeg == FullTbasLeg.Rcs;

    /// <summary>Gate-only projection of "Back from TBAS session in :ResultsFailed state".
    /// Exposed as a static method so the GWT tests can pin the decision without
    /// standing up a ContentPage. Caller decides BUILD-from-LastPassCounts (case (a))
    /// vs POP-then-build-fresh (case (b)) vs INLINE (case (c)).</summary>
    public static FullTbasFinishRoute RouteFullFinish(bool insideRun, bool fullResultBuilt)
        => !fullResultBuilt
            ? (insideRun
                ? FullTbasFinishRoute.CouldNotSave
                : FullTbasFinishRoute.SaveSingleSection)
            : FullTbasFinishRoute.SaveFullResult;

    /// <summary>
    /// True for ANY composite-full leg (UAV/MTS/RCS). The pickers'
    /// <c>CurrentMode</c>/<c>DefaultMode</c> persistence under the composite flow
    /// must NOT rewrite the carried-default keys — the composite is a fixed
    /// <c>m_full</c> walk. Frozen at leg start.
    /// </summary>
    public static bool SuppressMenuPersistence => IsActive;

    /// <summary>
    /// True while ANY composite-full leg is active — UAV, MTS, or RCS. The
    /// pickers' mode toggle is disabled through all three
    /// Full-Test legs; the UAV leg has no mode toggle on its menu so the gating
    /// reads this property harmlessly there too. Frozen at leg start.
    /// </summary>
    public static bool LockMenuModeToggle => IsActive;

    /// <summary>True while ANY composite-full leg is active. The MTS menu reads this
    /// to skip its live-Gemini profile refresh — the frozen snapshot stays authoritative
    /// for the composite walk. Frozen at leg start.</summary>
    public static bool SkipsLiveMtsProfileRefresh => IsActive;

    /// <summary>The per-round MTS profile both predecessors passed in. Mid-run Gemini
    /// live-profile swaps are disabled; the research's top-level Refresh button remains
    /// the explicit path for fetching/saving live models. Outside a full run, the live
    /// Gemini refresh is authoritative.</summary>
    public static MTSEffectiveProfile MtsProfileForRound(
        bool inRun,
        MTSEffectiveProfile runProfile,
        Func<MTSEffectiveProfile> beginLiveRound)
        => inRun ? runProfile : beginLiveRound();

    /// <summary>A menu's per-round surface profile: a live-Gemini snapshot standalone,
    /// else exactly the profile the rounds run on (the snapshot is never taken in a run).</summary>
    public static MTSEffectiveProfile MtsProfileForMenu(
        bool inRun,
        MTSEffectiveProfile runProfile,
        Func<MTSEffectiveProfile> liveSnapshot)
        => inRun ? (runProfile ?? MTSEffectiveProfile.BuiltIn) : liveSnapshot();

    /// <summary>Begins a composite run. <paramref name="runId"/> is the run's stable id.</summary>
    public static void Begin(string runId, string ownerUid)
    {
        // Begin resets all per-leg state, so the previous run's leg and attempt never carry into
        // this one. CurrentLeg stays None until SetLeg accepts a context.
        IsActive = true; CurrentLeg = FullTbasLeg.None;
        RunId = runId; OwnerUid = ownerUid;
        // LegContext starts null, so save notifications are ignored until a leg is set with a
        // parseable attempt id.
        AttemptId = null; LegContext = null; Generation++;
    }

    /// <summary>Sets the leg about to START. The attempt id is persisted on the run
    /// BEFORE this is called so a close/reopen mid-UAV re-seeds the same id.</summary>
    public static void SetLeg(FullTbasLeg leg, string attemptId)
        => SetLeg(leg, new TbasLegContext(OwnerUid, RunId, KindOf(leg), attemptId.ToUpperInvariant()));

    /// <summary>
    /// Silently ignored when no run is active, or when the context belongs to another run or owner,
    /// or has a kind other than KindOf(leg). In those cases nothing changes, including CurrentLeg.
    /// </summary>
    public static void SetLeg(FullTbasLeg leg, TbasLegContext context)
    {
        if (!IsActive || !string.Equals(context.RunId, RunId, StringComparison.Ordinal) ||
            !string.Equals(context.OwnerUid, OwnerUid, StringComparison.Ordinal) ||
            context.Kind != KindOf(leg)) return;
        CurrentLeg = leg;
        // An attempt id that is not a Guid still moves CurrentLeg but leaves AttemptId null.
        AttemptId = Guid.TryParse(context.AttemptId, out Guid id) ? id : null;
        // A context is only held alongside a valid attempt id. Without one, IsCurrent is false and
        // this leg's save and save-failure notifications are dropped.
        LegContext = AttemptId is null ? null : context;
    }

    /// <summary>
    /// A null on either side is never current. Comparison is by the context type's == operator.
    /// </summary>
    public static bool IsCurrent(TbasLegContext? context)
        => IsActive && context is not null && LegContext is not null &&
           context == LegContext;

    /// <summary>The current exosuit per-question attempt id while that exact leg runs, else the fallback.</summary>
    public static Guid AttemptOr(FullTbasLeg leg, Guid fallback)
        => IsActive && CurrentLeg == leg && AttemptId is { } id ? id : fallback;

    /// <summary>The leg at index 0/1/2, or null out of range.</summary>
    public static FullTbasLeg? LegFromIndex(int index) => index switch { 0 => FullTbasLeg.Uav, 1 => FullTbasLeg.Mts, 2 => FullTbasLeg.Rcs, _ => null };

    /// <summary>The index (0..2) of a leg within a full run, or -1.</summary>
    public static int IndexOf(FullTbasLeg leg) => leg switch { FullTbasLeg.Uav => 0, FullTbasLeg.Mts => 1, FullTbasLeg.Rcs => 2, _ => -1 };

    /// <summary>The TBASLeg a full-run leg maps to (for <see cref="TBASRunLedger"/>).</summary>
    public static TbasRunLegKind KindOf(FullTbasLeg leg) => leg switch
    { FullTbasLeg.Mts => TbasRunLegKind.Mts, FullTbasLeg.Rcs => TbasRunLegKind.Rc,
      _ => TbasRunLegKind.Uav };

    /// <summary>Nested component telemetry for a composite-full leg kind, or null when
    /// no run is active. Keys: source=full_test, exam_kind=tbas,
    /// component_index 0-based, component_total 3.</summary>
    public static IReadOnlyDictionary<string, object>? TelemetryFor(FullTbasLeg leg)
    {
        int idx = IndexOf(leg);
        // IndexOf runs first so that None maps to -1. None therefore yields null even while a run
        // is active.
        if (!IsActive || idx < 0) return null;
        // For example, the MTS leg gives component_index 1 and component_total 3.
        return new Dictionary<string, object>
        {
            ["source"] = "full_test",
            ["exam_kind"] = "tbas",
            ["component_index"] = idx,
            ["component_total"] = TotalLegs,
        };
    }

    /// <summary>
    /// Must match the three legs mapped by LegFromIndex and IndexOf.
    /// </summary>
    public const int TotalLegs = 3;

    /// <summary>Leg-save checkpoint event. Subscribers must return
    /// promptly — leg dialogs are suppressed for fail checkpoints, so a blocking
    /// handler produces no visible site. The caller's leg prompt is
    /// <c>TbasSectionOutcomePrompt.ShowAfterCheckpointSaveAsync</c>, shown only
    /// AFTER the telemetry event is emitted.</summary>
    public static event Action<FullTbasCheckpointState>? CheckpointReached;
    /// <summary>
    /// Raised only for the current leg with the current context, under the same gate as the
    /// checkpoint.
    /// </summary>
    public static event Action<FullTbasLeg>? LegSaveFailed;

    /// <summary>Raises the leg-save checkpoint after a leg's result is saved. Called from
    /// each leg's save path while the run is active; ignored unless the finished leg is
    /// the current one and its context is the current context.</summary>
    public static void NotifyLegSaved(FullTbasLeg finishedLeg)
        => NotifyLegSaved(finishedLeg, LegContext);

    public static void NotifyLegSaved(FullTbasLeg finishedLeg, TbasLegContext? context)
    {
        // A save from an earlier leg, an earlier run, or an ended run is dropped here, so a
        // checkpoint is raised at most for the leg now running.
        if (!IsActive || finishedLeg != CurrentLeg || !IsCurrent(context)) return;
        // The order is UAV, then MTS, then RCS. RCS has no successor, so its checkpoint is
        // TerminalPending rather than Resumable.
        FullTbasLeg? next = finishedLeg switch
        { FullTbasLeg.Uav => FullTbasLeg.Mts,
          FullTbasLeg.Mts => FullTbasLeg.Rcs, _ => null };
        // CompletedCount is index + 1: UAV gives 1, MTS 2, RCS 3. The null-forgiving context is
        // sound because IsCurrent has already required it to be non-null. Handlers run
        // synchronously on the caller's thread, before it continues.
        CheckpointReached?.Invoke(new FullTbasCheckpointState {
            Kind = next is null ? FullTbasCheckpointKind.TerminalPending
                : FullTbasCheckpointKind.Resumable,
            CompletedCount = IndexOf(finishedLeg) + 1, FinishedLeg = finishedLeg,
            Leg = context!, NextLeg = next });
    }

    /// <summary>A leg's fail checkpoint could not be saved. Quiet event — the
    /// requirement is only that the truthful save-failure alert still appears (test 91),
    /// so no analytics are required here.</summary>
    public static void NotifyLegSaveFailed(FullTbasLeg leg)
        => NotifyLegSaveFailed(leg, LegContext);

    public static void NotifyLegSaveFailed(FullTbasLeg leg, TbasLegContext? context)
    {
        if (!IsActive || leg != CurrentLeg || !IsCurrent(context)) return;
        LegSaveFailed?.Invoke(leg);
    }

    /// <summary>
    /// Clears every field and bumps Generation. Subscribers to the two events stay attached across
    /// runs.
    /// </summary>
    public static void End()
    { IsActive = false; CurrentLeg = FullTbasLeg.None; RunId = string.Empty;
      OwnerUid = string.Empty; AttemptId = null; LegContext = null; Generation++; }
}
