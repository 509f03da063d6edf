/*
 * Holds the process-wide state of one Full AFOQT run in static members: the preset's component
 * plan, the current leg, attempt ids and finished rows by component index, and rows whose save is
 * still pending. Begin or Resume starts a run and End clears it; each bumps Generation so async
 * work begun under an older run can detect that with IsGenerationCurrent. SetComponent picks a
 * leg, and NotifyComponentSaved records its row, clears the leg and raises CheckpointReached. Only
 * the entry flag uses atomic operations; the other state has no locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

public enum FullAfoqtCheckpointKind
{
  NextSubject,
  Results,
  RunComplete,
}

public sealed class FullAfoqtCheckpointState
{
  public FullAfoqtCheckpointKind Kind { get; init; }
  public int CompletedCount { get; init; }
  public TestSubject FinishedSubject { get; init; }
  public TestSubject? NextSubject { get; init; }
  public int ComponentIndexFinished { get; init; }
  public int TotalComponents { get; init; }
}

public static class FullAfoqtRunContext
{
  /// <summary>Sentinel for a Generation value that belongs to no run.</summary>
  public const int NoRunGeneration = -1;

  /// <summary>
  /// Entry guard: 0 when free, 1 while an entry is in flight, changed only through Interlocked and
  /// Volatile.
  /// </summary>
  private static int entryInFlight;

  public static string PresetKey { get; private set; } = "all";
  public static IReadOnlyList<TestSubject> Plan { get; private set; } = FullAfoqtRunPlan.ComponentsForPreset("all");
  /// <summary>
  /// -1 means no leg is current; SetComponent sets it, and NotifyComponentSaved, Begin and End
  /// reset it.
  /// </summary>
  public static int CurrentIndex { get; private set; } = -1;
  public static TestSubject? CurrentSubject { get; private set; }
  public static bool IsActive { get; private set; }
  public static string RunSessionId { get; private set; } = string.Empty;
  public static string OwnerUid { get; private set; } = string.Empty;
  public static bool HasOwner => !string.IsNullOrWhiteSpace(OwnerUid);
  public static string CurrentAttemptId { get; private set; } = string.Empty;
  public static bool CurrentLegPlayStarted { get; private set; }
  /// <summary>
  /// All three maps are keyed by plan component index.
  /// </summary>
  private static readonly Dictionary<int, Guid> AttemptIds = new();
  private static readonly Dictionary<int, CompletedTestData> FinishedRows = new();
  /// <summary>
  /// Rows held here are not counted as finished until ReleasePendingRow moves them into
  /// FinishedRows.
  /// </summary>
  private static readonly Dictionary<int, FullAfoqtPendingRow> Pending = new();

  /// <summary>Increments on every Begin/Resume/End so stale async work can recognise an old run.</summary>
  public static int Generation { get; private set; }

  /// <summary>
  /// A generation only matches while a run is active, so after End even the latest value is stale.
  /// Example: work captured Generation 4, a new Begin makes it 5, and IsGenerationCurrent(4)
  /// returns false.
  /// </summary>
  public static bool IsGenerationCurrent(int generation) => IsActive && generation == Generation;

  /// <summary>True while a full-AFOQT entry is in flight.</summary>
  public static bool IsEntryInFlight => Volatile.Read(ref entryInFlight) != 0;

  public static bool TryBeginEntry() =>
    Interlocked.CompareExchange(ref entryInFlight, 1, 0) == 0;

  public static void EndEntry() => Volatile.Write(ref entryInFlight, 0);

  public static event Action<FullAfoqtCheckpointState>? CheckpointReached;

  public static int TotalComponents => Plan.Count;

  /// <summary>
  /// Counts finished rows only, not pending rows or ids set by SetComponent.
  /// </summary>
  public static int CompletedComponentCount => FinishedRows.Count;

  public static void Begin(string presetKey, string runId, string? ownerUid = null)
  {
    // Blank presets fall back to "all"; the maps are cleared below so an earlier run's rows never
    // carry into this one.
    PresetKey = string.IsNullOrWhiteSpace(presetKey) ? "all" : presetKey;
    Plan = FullAfoqtRunPlan.ComponentsForPreset(PresetKey);
    IsActive = true;
    CurrentSubject = null;
    CurrentIndex = -1;
    CurrentAttemptId = string.Empty;
    CurrentLegPlayStarted = false;
    RunSessionId = runId ?? string.Empty;
    OwnerUid = ownerUid ?? string.Empty;
    // Bumping here makes generations captured by the previous run stale even if End was never
    // called.
    Generation++;
    AttemptIds.Clear();
    FinishedRows.Clear();
    Pending.Clear();
  }

  public static void Resume(
    string runId,
    string presetKey,
    IReadOnlyDictionary<int, Guid> attemptIds,
    IReadOnlyDictionary<int, CompletedTestData> finishedRows,
    string? ownerUid = null)
  {
    // Begin runs first to reset state and bump Generation; the maps are then restored, and a
    // finished row's non-empty TestUUID overrides any attempt id passed for the same index.
    Begin(presetKey, runId, ownerUid);
    foreach (var pair in attemptIds)
    {
      AttemptIds[pair.Key] = pair.Value;
    }
    foreach (var pair in finishedRows)
    {
      FinishedRows[pair.Key] = pair.Value;
      if (pair.Value.TestUUID != Guid.Empty)
      {
        AttemptIds[pair.Key] = pair.Value.TestUUID;
      }
    }
  }

  public static void SetComponent(int index, Guid attemptId, bool keepPlayStarted = false)
  {
    // Calls outside an active run, with an index outside the plan or with an empty Guid, are
    // ignored without error.
    if (!IsActive || index < 0 || index >= Plan.Count || attemptId == Guid.Empty) return;

    var playAlreadyStarted = CurrentLegPlayStarted;
    CurrentIndex = index;
    CurrentSubject = Plan[index];
    // The current id is kept in hyphenated "D" form, upper-cased.
    CurrentAttemptId = attemptId.ToString("D").ToUpperInvariant();
    // The play-started flag survives only when the caller asks to keep it and it was already set;
    // otherwise moving to a leg clears it.
    CurrentLegPlayStarted = keepPlayStarted && playAlreadyStarted;
    AttemptIds[index] = attemptId;
  }

  public static void MarkCurrentLegPlayStarted()
  {
    if (!IsActive || CurrentIndex < 0) return;
    CurrentLegPlayStarted = true;
  }

  public static int NextComponentIndex()
  {
    // Returns the lowest index without a finished row, so gaps are filled first; Plan.Count means
    // every component is finished. Example: finished {0, 1, 3} of 5 gives 2.
    for (int i = 0; i < Plan.Count; i++)
    {
      if (!FinishedRows.ContainsKey(i)) return i;
    }
    return Plan.Count;
  }

  public static TestSubject? SubjectAt(int index) =>
    index >= 0 && index < Plan.Count ? Plan[index] : null;

  public static Guid AttemptIdFor(int index) =>
    AttemptIds.GetValueOrDefault(index);

  public static CompletedTestData FinishedRowAt(int index) =>
    FinishedRows.GetValueOrDefault(index);

  public static IReadOnlyDictionary<int, FullAfoqtPendingRow> GetPendingRows() => Pending;

  public static void HoldPendingRow(int index, Guid attemptId, CompletedTestData row)
  {
    // Unlike SetComponent, the index is not checked against the plan size.
    if (!IsActive || attemptId == Guid.Empty || index < 0) return;
    Pending[index] = new FullAfoqtPendingRow(index, attemptId, row);
  }

  /// <summary>Drops the held pending row for a component.</summary>
  public static void DropPendingRow(int index)
  {
    if (index < 0) return;
    Pending.Remove(index);
  }

  public static void ReleasePendingRow(int index, Guid attemptId)
  {
    if (!Pending.TryGetValue(index, out var pending)) return;
    Pending.Remove(index);
    // The row moves to the finished set under the attempt id passed in here, not the one held; if
    // the run is inactive RecordSavedAttempt ignores it, yet it has already left Pending.
    RecordSavedAttempt(index, attemptId, pending.Row);
  }

  public static IReadOnlyList<int> RetryPendingRows(Func<FullAfoqtPendingRow, bool> save)
  {
    var succeeded = new List<int>();
    // Iterates a sorted copy because ReleasePendingRow removes entries from Pending inside the
    // loop, and changing a dictionary while enumerating it throws.
    foreach (var pending in Pending.Values.OrderBy(p => p.Index).ToList())
    {
      // Rows whose save returns false stay held for a later retry; the result lists only indices
      // that succeeded.
      if (save(pending))
      {
        ReleasePendingRow(pending.Index, pending.AttemptId);
        succeeded.Add(pending.Index);
      }
    }
    return succeeded;
  }

  /// <summary>
  /// These return the live dictionaries, so callers see later changes.
  /// </summary>
  public static IReadOnlyDictionary<int, Guid> GetSavedAttemptIds() => AttemptIds;

  public static IReadOnlyDictionary<int, CompletedTestData> GetFinishedRows() => FinishedRows;

  public static void RecordSavedAttempt(int index, Guid attemptId, CompletedTestData row)
  {
    if (!IsActive || attemptId == Guid.Empty || index < 0) return;
    AttemptIds[index] = attemptId;
    FinishedRows[index] = row;
  }

  public static IReadOnlyList<string> SavedComponentTitles()
  {
    // Indices outside the plan are skipped, and titles come in ascending index order.
    if (!IsActive || FinishedRows.Count == 0) return Array.Empty<string>();
    var names = new List<string>();
    foreach (var index in FinishedRows.Keys.OrderBy(k => k))
    {
      if (index < 0 || index >= Plan.Count) continue;
      names.Add(FullAfoqtRunPlan.ComponentTitle(Plan[index]));
    }
    return names;
  }

  public static string CurrentComponentTitle() =>
    CurrentSubject is { } subject ? FullAfoqtRunPlan.ComponentTitle(subject) : string.Empty;

  public static void NotifyComponentSaved(TestSubject finishedSubject, Guid attemptId, CompletedTestData row)
  {
    // Ignored unless a leg is current and its subject equals finishedSubject, so a save for a leg
    // that is no longer current raises no checkpoint.
    if (!IsActive || CurrentSubject != finishedSubject || CurrentIndex < 0) return;

    RecordSavedAttempt(CurrentIndex, attemptId, row);

    var finishedIndex = CurrentIndex;
    // Example: with 5 components, finishing index 4 gives Kind Results with no NextSubject;
    // finishing index 2 gives NextSubject Plan[3].
    var isLast = finishedIndex >= Plan.Count - 1;
    TestSubject? next = isLast ? null : Plan[finishedIndex + 1];

    var state = new FullAfoqtCheckpointState
    {
      Kind = isLast ? FullAfoqtCheckpointKind.Results : FullAfoqtCheckpointKind.NextSubject,
      CompletedCount = FinishedRows.Count,
      FinishedSubject = finishedSubject,
      NextSubject = next,
      ComponentIndexFinished = finishedIndex,
      TotalComponents = Plan.Count,
    };

    // The leg is cleared before the event fires, so handlers see no current leg and can call
    // SetComponent for the next one.
    CurrentSubject = null;
    CurrentIndex = -1;
    CurrentAttemptId = string.Empty;
    CurrentLegPlayStarted = false;
    CheckpointReached?.Invoke(state);
  }

  public static void End()
  {
    // End resets to the "all" plan rather than an empty one, so TotalComponents reports that
    // plan's size while no run is active.
    IsActive = false;
    Generation++;
    PresetKey = "all";
    Plan = FullAfoqtRunPlan.ComponentsForPreset(PresetKey);
    CurrentSubject = null;
    CurrentIndex = -1;
    CurrentAttemptId = string.Empty;
    CurrentLegPlayStarted = false;
    RunSessionId = string.Empty;
    OwnerUid = string.Empty;
    AttemptIds.Clear();
    FinishedRows.Clear();
    Pending.Clear();
  }
}

/// <summary>
/// A row waiting for its save, with the component index and attempt id it belongs to.
/// </summary>
public sealed record FullAfoqtPendingRow(int Index, Guid AttemptId, CompletedTestData Row);
