/*
 * Maps a finished run snapshot into Run Card cell data and a stored run record into a paused-run
 * card. Completed cards split legs into subtest and special-test cells, leave value text and
 * special borders to FullAfoqtRunPassEvaluator, and collect the attempt id of each leg that has an
 * attempt. Paused cards rebuild the plan from the preset and read progress from the saved attempt
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>Pure mappers from a Full AFOQT result snapshot to Run Card chip data.</summary>
public static class FullAfoqtRunCardBuilder
{
  /// <summary>Completed Run Card: subtest board cells + special-test cells.</summary>
  public static FullAfoqtRunCardData BuildCompleted(FullAfoqtResultSnapshot snapshot, DateTime fallbackCompletedAt)
  {
    var preset = snapshot.PresetKey;

    var subtestCells = new List<FullAfoqtComponentCellData>();
    var specialCells = new List<FullAfoqtComponentCellData>();

    foreach (var leg in snapshot.Legs)
    {
      var code = FullAfoqtRunPlan.ShortCode(leg.Subject);
      if (FullAfoqtRunPlan.IsSpecialTest(leg.Subject))
      {
        specialCells.Add(new FullAfoqtComponentCellData
        {
          ShortCode = code,
          IsSpecialTest = true,
          ValueText = FullAfoqtRunPassEvaluator.SpecialRatioText(leg.Attempt),
          BorderKind = FullAfoqtRunPassEvaluator.BorderForSpecial(leg.Subject, leg.Attempt),
        });
      }
      else
      {
        subtestCells.Add(new FullAfoqtComponentCellData
        {
          ShortCode = code,
          IsSpecialTest = false,
          ValueText = FullAfoqtRunPassEvaluator.AcademicValueText(leg.Attempt),
          BorderKind = leg.Attempt == null || leg.Attempt.QuestionsAnswered <= 0
            ? FullAfoqtCellBorderKind.Unscored
            : default,
        });
      }
    }

    // ToDictionary throws on a duplicate ComponentIndex, so the legs must have unique indices, as
    // FullAfoqtResultLoader.Load produces.
    var attemptIds = snapshot.Legs
      .Where(leg => leg.Attempt != null)
      .ToDictionary(
        leg => leg.ComponentIndex,
        leg => leg.Attempt!.TestUUID);

    return new FullAfoqtRunCardData
    {
      RunSessionId = snapshot.RunSessionId,
      PresetKey = preset,
      CompletedAt = FullAfoqtRunPassEvaluator.ResolveCompletedAt(snapshot, fallbackCompletedAt),
      SubtestCells = subtestCells,
      SpecialTestCells = specialCells,
      AttemptIdsByIndex = attemptIds,
    };
  }

  public static FullAfoqtPausedRunCardData BuildPaused(FullAfoqtRunRecordData record)
  {
    var plan = FullAfoqtRunPlan.ComponentsForPreset(record.PresetKey);
    var attempts = FullAfoqtRunAttemptMap.Deserialize(record.SavedAttemptsJson);
    // Progress counts saved attempt ids rather than finished rows, sorted ascending; the count is
    // clamped to the plan size.
    var completed = attempts.Keys.OrderBy(k => k).ToList();
    var completedCount = System.Math.Clamp(completed.Count, 0, plan.Count);
    // Clamping keeps the index in [0, plan.Count]; an index equal to plan.Count means no component
    // is left, so the next title reads "Results". Example: a 5-component plan with
    // NextComponentIndex 7 becomes 5 and shows "Results".
    var nextIndex = System.Math.Clamp(record.NextComponentIndex, 0, plan.Count);
    var nextTitle = nextIndex < plan.Count
      ? FullAfoqtRunPlan.ComponentTitle(plan[nextIndex])
      : "Results";

    return new FullAfoqtPausedRunCardData
    {
      RunId = record.RunSessionId,
      PresetKey = record.PresetKey,
      StartedAt = record.StartedAt,
      CompletedComponentCount = completedCount,
      NextComponentIndex = nextIndex,
      TotalComponents = plan.Count,
      NextComponentTitle = nextTitle,
      SavedComponentIndices = completed,
      PlanCodes = FullAfoqtRunPlan.PlanCodesForPreset(record.PresetKey),
    };
  }
}
