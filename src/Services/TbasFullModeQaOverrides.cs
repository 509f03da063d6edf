using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The fixed full-mode lengths of the TBAS simulators, read through one place so that QA can shorten
/// them. No override is set in this build: every value passes through unchanged.
/// </summary>
public static class TbasFullModeQaOverrides
{
    /// <summary>Each RCS full section (HTT, ATT, Combo) lasts 90 seconds, as the run plan locks it.</summary>
    public const int RcsFullSectionSeconds = 90;
    public const int RcsFullSectionCount = 3;

    public static int RcsStandaloneFullSectionSeconds => RcsFullSectionSeconds;

    public static int RcsCompositeFullSectionSeconds => RcsFullSectionSeconds;

    /// <summary>The MTS full run's ladder as the run plays it.</summary>
    public static MTSFullLadder AdjustFullLadder(MTSFullLadder ladder) => ladder;

    /// <summary>The ladder the menu shows; always the one AdjustFullLadder gives the run.</summary>
    public static MTSFullLadder AdjustFullLadderForMenu(MTSFullLadder ladder) => AdjustFullLadder(ladder);

    /// <summary>An RCS section's playing time.</summary>
    public static int ClampRcsSectionDuration(int seconds) => seconds;

    /// <summary>The menu timer in full mode: all three sections together, as mm:ss.</summary>
    public static string FormatRcsFullTotalTimerLabel(bool compositeRun)
    {
        int total = RcsFullSectionCount * SectionSeconds(compositeRun);
        return $"{total / 60:00}:{total % 60:00}";
    }

    /// <summary>The caption over the full-mode timer: the number of sections and each one's length.</summary>
    public static string FormatRcsFullChainCaption(bool compositeRun)
    {
        int seconds = SectionSeconds(compositeRun);
        return $"3 sections × {seconds / 60:00}:{seconds % 60:00}";
    }

    private static int SectionSeconds(bool compositeRun) =>
        compositeRun ? RcsCompositeFullSectionSeconds : RcsStandaloneFullSectionSeconds;
}
