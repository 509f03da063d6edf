/*
 * Builds a Finish-screen snapshot by walking the preset's component plan in order and attaching
 * the persisted row stored under each plan index. The plan index is the join key, so rows keyed
 * outside the plan are ignored and a missing row leaves that leg's Attempt null.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>Pure mapper from persisted component rows to a Finish-screen snapshot.</summary>
public static class FullAfoqtResultLoader
{
  public static FullAfoqtResultSnapshot Load(
    string presetKey,
    IReadOnlyDictionary<int, CompletedTestData> rowsByIndex,
    string runSessionId)
  {
    var plan = FullAfoqtRunPlan.ComponentsForPreset(presetKey);
    var legs = new List<FullAfoqtResultLeg>(plan.Count);
    for (int i = 0; i < plan.Count; i++)
    {
      rowsByIndex.TryGetValue(i, out var attempt);
      legs.Add(new FullAfoqtResultLeg
      {
        ComponentIndex = i,
        Subject = plan[i],
        Attempt = attempt,
      });
    }

    return new FullAfoqtResultSnapshot
    {
      PresetKey = presetKey,
      RunSessionId = runSessionId ?? string.Empty,
      Legs = legs,
    };
  }
}
