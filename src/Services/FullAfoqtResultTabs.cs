/*
 * Derives the result view's tabs from FullAfoqtResultChrome.PlanFor. A hidden-chrome preset gets
 * one Synopsis tab covering every leg in run order. The "all" preset always gets Synopsis first,
 * then Academics and Special Tests only when that group has legs.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// WinUI-free tab-strip kernel for a Full AFOQT result view.
/// Full All: Synopsis | Academics | Special Tests tabs. Other presets: a single Synopsis lane.
/// </summary>
public static class FullAfoqtResultTabs
{
  public static bool HidesTabChrome(string presetKey) => FullAfoqtResultChrome.HidesPrimaryChrome(presetKey);

  public static IReadOnlyList<FullAfoqtResultTab> Build(FullAfoqtResultSnapshot snapshot)
  {
    var chrome = FullAfoqtResultChrome.PlanFor(snapshot);
    if (chrome.HidesPrimaryChrome)
    {
      return new[]
      {
        new FullAfoqtResultTab
        {
          Label = "Synopsis",
          Kind = FullAfoqtResultTabKind.Synopsis,
          Legs = chrome.LegsInRunOrder,
        },
      };
    }

    var tabs = new List<FullAfoqtResultTab>
    {
      new()
      {
        Label = "Synopsis",
        Kind = FullAfoqtResultTabKind.Synopsis,
        Legs = chrome.LegsInRunOrder,
      },
    };

    // Example: an "all" snapshot with only special legs yields two tabs, Synopsis and Special
    // Tests, even though the plan's ShowSynopsisPrimary is false.
    if (chrome.ShowAcademicsPrimary)
    {
      tabs.Add(new FullAfoqtResultTab
      {
        Label = "Academics",
        Kind = FullAfoqtResultTabKind.AcademicSubject,
        Legs = chrome.AcademicLegs,
      });
    }

    if (chrome.ShowSpecialTestsPrimary)
    {
      tabs.Add(new FullAfoqtResultTab
      {
        Label = "Special Tests",
        Kind = FullAfoqtResultTabKind.SpecialTests,
        Legs = chrome.SpecialLegs,
      });
    }

    return tabs;
  }
}
