/*
 * Turns a result snapshot into a display plan: the preset key decides whether the primary tab
 * strip shows, and legs are split into academic and special groups with
 * FullAfoqtRunPlan.IsSpecialTest. Only the "all" preset gets the strip; every other preset yields
 * a flat plan with the chrome hidden. SubjectTabLabel trims a trailing " Test" from component
 * titles for use as tab text.
 */
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

public sealed class FullAfoqtResultChromePlan
{
  public bool HidesPrimaryChrome { get; init; }
  public bool ShowSynopsisPrimary { get; init; }
  public bool ShowAcademicsPrimary { get; init; }
  public bool ShowSpecialTestsPrimary { get; init; }

  public IReadOnlyList<FullAfoqtResultLeg> LegsInRunOrder { get; init; } = System.Array.Empty<FullAfoqtResultLeg>();
  public IReadOnlyList<FullAfoqtResultLeg> AcademicLegs { get; init; } = System.Array.Empty<FullAfoqtResultLeg>();
  public IReadOnlyList<FullAfoqtResultLeg> SpecialLegs { get; init; } = System.Array.Empty<FullAfoqtResultLeg>();
}

/// <summary>
/// WinUI-free primary-chrome kernel for a Full AFOQT result view.
/// Full All shows a tab strip; other presets are flat single-lane — no
/// Synopsis or subject-group nav is offered for those slices.
/// </summary>
public static class FullAfoqtResultChrome
{
  /// <summary>
  /// The comparison ignores case, so "ALL" also shows the strip, while a null key returns false and
  /// so hides it.
  /// </summary>
  public static bool ShowsPrimaryTabStrip(string presetKey)
  {
    return string.Equals(presetKey, "all", System.StringComparison.OrdinalIgnoreCase);
  }

  public static bool HidesPrimaryChrome(string presetKey) => !ShowsPrimaryTabStrip(presetKey);

  public static FullAfoqtResultChromePlan PlanFor(FullAfoqtResultSnapshot snapshot)
  {
    var legs = snapshot.Legs ?? System.Array.Empty<FullAfoqtResultLeg>();
    var academic = legs.Where(l => !FullAfoqtRunPlan.IsSpecialTest(l.Subject)).ToList();
    var special = legs.Where(l => FullAfoqtRunPlan.IsSpecialTest(l.Subject)).ToList();
    // A null preset is treated as "all" here, so it gets the full tab layout rather than the flat
    // one.
    var preset = snapshot.PresetKey ?? "all";

    if (HidesPrimaryChrome(preset))
    {
      // In a flat plan only "acad" keeps the academic legs; any other non-all preset keeps only
      // special legs, and the other group is an empty list.
      var single = string.Equals(preset, "acad", System.StringComparison.OrdinalIgnoreCase);
      return new FullAfoqtResultChromePlan
      {
        HidesPrimaryChrome = true,
        LegsInRunOrder = legs,
        AcademicLegs = single ? academic : new List<FullAfoqtResultLeg>(),
        SpecialLegs = single ? new List<FullAfoqtResultLeg>() : special,
      };
    }

    // Synopsis and Academics share one flag, so both are off when the run has no academic legs.
    var showAcademics = academic.Count > 0;
    var showSpecial = special.Count > 0;
    return new FullAfoqtResultChromePlan
    {
      HidesPrimaryChrome = false,
      ShowSynopsisPrimary = showAcademics,
      ShowAcademicsPrimary = showAcademics,
      ShowSpecialTestsPrimary = showSpecial,
      LegsInRunOrder = legs,
      AcademicLegs = academic,
      SpecialLegs = special,
    };
  }

  public static string SubjectTabLabel(TestSubject subject)
  {
    var title = FullAfoqtRunPlan.ComponentTitle(subject);
    // A title ending in " Test", matched case-insensitively, loses those five characters, so
    // "Reading Test" becomes "Reading"; other titles pass through unchanged.
    return title.EndsWith(" Test", System.StringComparison.OrdinalIgnoreCase)
      ? title[..^" Test".Length]
      : title;
  }
}
