/*
 * Holds the result of one RC training run and, for a full run, its three section results.
 * FromGameData grades a section against its mode's threshold through RCSScoreManager and keeps
 * target bias only for Combo. Create adds up the section times and passes the run only when all
 * three sections passed. RCSGameData then answers pass, bias and time-format questions, deferring
 * to the full-run data when it is present. RCSGameSettings carries a run's duration, mode,
 * controller type and fixed-full flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public sealed class RCSFullModeSectionResult
{
    public int TimeOnTGTPercentageInteger { get; set; }
    public int TimeUsed { get; set; }
    public bool Passed { get; set; }
    public int? TargetBiasRudder { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    /// <summary>The pass mark the section was graded with; null on rows saved before it was stamped.</summary>
    public int? PassThreshold { get; set; }

    /// <summary>
    /// HTT and ATT sections store null bias rather than zero, so they read as having no bias at
    /// all. PassThreshold is left unset here.
    /// </summary>
    public static RCSFullModeSectionResult FromGameData(RCTrainingMode sectionMode, RCSGameData gameData)
    {
        return new RCSFullModeSectionResult
        {
            TimeOnTGTPercentageInteger = gameData.TimeOnTGTPercentageInteger,
            TimeUsed = gameData.TimeUsed,
            Passed = Services.RCSScoreManager.DidPass(sectionMode, gameData.TimeOnTGTPercentageInteger),
            TargetBiasRudder = sectionMode == RCTrainingMode.Combo ? gameData.TargetBiasRudder : null,
            TargetBiasMain = sectionMode == RCTrainingMode.Combo ? gameData.TargetBiasMain : null,
            TargetBiasDifference = sectionMode == RCTrainingMode.Combo ? gameData.TargetBiasDifference : null
        };
    }
}

public sealed class RCSFullModeData
{
    /// <summary>2 for a fixed full run (three sections of a fixed length); null on older rows.</summary>
    public int? SchemaVersion { get; set; }
    public int? SectionCount { get; set; }
    public int? SectionSeconds { get; set; }

    /// <summary>The progress card's title: a fixed full run (schema 2 or later) reads FULL.</summary>
    public static string ProgressTitleFor(int? schemaVersion) =>
        (schemaVersion ?? 0) >= 2 ? "Cockpit Simulator Test - FULL" : "Cockpit Simulator Test - 3 SECTIONS";

    public RCSFullModeSectionResult HttSection { get; set; } = new();
    public RCSFullModeSectionResult AttSection { get; set; } = new();
    public RCSFullModeSectionResult ComboSection { get; set; } = new();
    public List<double> BreakDurations { get; set; } = [];
    public int TotalTimeUsed { get; set; }
    public bool OverallPassed { get; set; }

    public static RCSFullModeData Create(
        RCSFullModeSectionResult httSection,
        RCSFullModeSectionResult attSection,
        RCSFullModeSectionResult comboSection,
        IReadOnlyList<double> breakDurations)
    {
        // Example: sections of 120, 130 and 150 seconds give 400. ToList copies the break list, so
        // later changes to the caller's list do not show here.
        int totalTimeUsed = httSection.TimeUsed + attSection.TimeUsed + comboSection.TimeUsed;
        return new RCSFullModeData
        {
            HttSection = httSection,
            AttSection = attSection,
            ComboSection = comboSection,
            TotalTimeUsed = totalTimeUsed,
            BreakDurations = breakDurations.ToList(),
            OverallPassed = httSection.Passed && attSection.Passed && comboSection.Passed
        };
    }
}

public class RCSGameData
{
    public Guid TestUuid { get; set; } = Guid.NewGuid();
    public RCTrainingMode TrainingMode { get; set; }
    public RCSControllerType ControllerType { get; set; }
    public int TimeOnTGTPercentageInteger { get; set; }
    public int TimeUsed { get; set; }
    public bool FlightDirectorUsed { get; set; }
    public int? TargetBiasRudder { get; set; }
    public int? TargetBiasMain { get; set; }
    public int? TargetBiasDifference { get; set; }
    public DateTime DateTaken { get; set; } = DateTime.UtcNow;
    public RCSFullModeData? FullModeData { get; set; }

    /// <summary>
    /// A Full-mode run without section data still counts as full here.
    /// </summary>
    public bool IsFullModeRun => TrainingMode == RCTrainingMode.Full || FullModeData is not null;

    public int GetMinimumPassingScore()
    {
        // Only a full run that has section data uses the Combo minimum. Other runs, including Full
        // mode without FullModeData, take the settings' threshold for their mode.
        if (IsFullModeRun && FullModeData is not null)
        {
            return RCSSettings.Instance.MinPassingScoreCombo;
        }

        return RCSSettings.Instance.GetPassingThreshold(TrainingMode);
    }

    public bool IsPassing()
    {
        // With section data present, the stored OverallPassed decides the result and the top-level
        // percentage is not checked.
        if (IsFullModeRun && FullModeData is not null)
        {
            return FullModeData.OverallPassed;
        }

        return TimeOnTGTPercentageInteger >= GetMinimumPassingScore();
    }

    public bool IsTargetBiasAcceptable()
    {
        // Non-Combo runs, and Combo runs with no recorded difference, count as acceptable.
        if (TrainingMode != RCTrainingMode.Combo || TargetBiasDifference is null)
        {
            return true;
        }

        // A difference above the limit fails; a difference equal to the limit goes on to the next
        // check.
        if (TargetBiasDifference.Value > RCSSettings.Instance.TargetBiasRatioLimit)
        {
            return false;
        }

        // Within the limit, at least one bias must be non-zero. Both null or both zero fails.
        return TargetBiasMain.GetValueOrDefault() != 0 || TargetBiasRudder.GetValueOrDefault() != 0;
    }

    public string GetFormattedTimeUsed()
    {
        // Negative times clamp to zero. Example: 125 seconds gives 02:05, and 3725 gives 62:05
        // because minutes are not split into hours.
        int totalSeconds = Math.Max(0, TimeUsed);
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }
}

public sealed class RCSGameSettings
{
    /// <summary>
    /// 300 seconds when no duration is given at init.
    /// </summary>
    public int DurationSeconds { get; init; } = 300;
    public RCTrainingMode TrainingMode { get; init; }
    public RCSControllerType ControllerType { get; init; }
    /// <summary>A full run with the fixed section length, not the menu's duration.</summary>
    public bool IsFixedFull { get; init; }
}

/// <summary>
/// Adds no members; it carries the same data as RCSGameData under its own type.
/// </summary>
public sealed class RCSSessionResult : RCSGameData
{
}
