/*
 * Builds the second-level selection cells for a chosen top-level test cell, keyed by that cell's
 * position. GetOptionsForPrimaryIndex reads the entitlement state once per call. It then builds
 * the TBAS simulator cells inline, or sends each academic subject through AcademicPlateCell.
 * AcademicPlateCell takes the icon and plate color from TestConfiguration and unpacks the packed
 * ARGB value with ArgbToColor. A new array is built on every call, so the lock state reflects
 * entitlement at the time of the call.
 */
using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using UIColor = Windows.UI.Color;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// Provides selectable options for the three secondary selection cells (area, subject, test type).
/// Options change based on the previous selection.
/// </summary>
public sealed class SecondaryTestSelectionViewModel
{
    /// <summary>
    /// Returns the list of selectable options for the second cell based on the index of the first.
    /// </summary>
    /// <param name="primaryIndex">Index of the focused/selected first cell (0=Math, 1=Reading, 3=Aviation, 5=TBAS).</param>
    public IReadOnlyList<SecondaryTestSelectionCellOption> GetOptionsForPrimaryIndex(int primaryIndex)
    {
        // Locks show only once entitlement is resolved and full access is absent, so while
        // entitlement is still unresolved every cell is built unlocked. For example, resolved=true
        // with full=false gives true, and resolved=false gives false whatever the access.
        var showIndividualLocks = EntitlementService.Instance.IsEntitlementResolved && !EntitlementService.Instance.HasFullAccess;

        // The keys match positions in TestSelectionViewModel.TestCellOptions (0 Math, 1 Reading, 3
        // Aviation, 5 TBAS). Positions 2, 4 and 6, and any other value, fall to the empty array,
        // so those cells have no second-level choices.
        return primaryIndex switch
        {
            0 => new[]
            {
                AcademicPlateCell("Math Knowledge", TestSubject.MathKnowledge, showIndividualLocks),
                AcademicPlateCell("Arithmetic Reasoning", TestSubject.ArithmeticReasoning, showIndividualLocks),
            },
            1 => new[]
            {
                AcademicPlateCell("Word Knowledge", TestSubject.WordKnowledge, showIndividualLocks),
                AcademicPlateCell("Verbal Analogies", TestSubject.VerbalAnalogies, showIndividualLocks),
                AcademicPlateCell("Table Reading", TestSubject.TableReading, showIndividualLocks),
                AcademicPlateCell("Reading Comprehension", TestSubject.ReadingComprehension, showIndividualLocks),
            },
            3 => new[]
            {
                AcademicPlateCell("Aviation Information", TestSubject.AviationInformation, showIndividualLocks),
                AcademicPlateCell("Instrument Comprehension", TestSubject.InstrumentComprehension, showIndividualLocks),
            },
            5 => new[]
            {
                new SecondaryTestSelectionCellOption(
                    "Multitasking Simulator",
                    UIColor.FromArgb(255, 0, 0, 0),
                    UIColor.FromArgb(0, 0, 0, 0),
                    "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/mts_cell_logo_background_image.png",
                    false,
                    TestSubject.MTS,
                    showIndividualLocks,
                    true),
                new SecondaryTestSelectionCellOption(
                    "UAV Simulator",
                    UIColor.FromArgb(255, 0, 217, 0),
                    UIColor.FromArgb(0, 0, 0, 0),
                    "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/UAVCellBackgroundImage.png",
                    false,
                    TestSubject.UAV,
                    showIndividualLocks,
                    true),
                new SecondaryTestSelectionCellOption(
                    "Cockpit Simulator",
                    UIColor.FromArgb(255, 255, 255, 255),
                    UIColor.FromArgb(0, 0, 0, 0),
                    "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/Cockpit and Sky Background.png",
                    false,
                    TestSubject.RCS,
                    showIndividualLocks,
                    true),
                new SecondaryTestSelectionCellOption(
                    string.Empty,
                    UIColor.FromArgb(255, 255, 255, 255),
                    UIColor.FromArgb(0, 0, 0, 0),
                    "ms-appx:///Assets/Base Academic Assets/Syllabus/TBAS/full_tbas_test_selection_cell_image.png",
                    false,
                    TestSubject.FullTBASTest,
                    showIndividualLocks,
                    true),
            },
            _ => Array.Empty<SecondaryTestSelectionCellOption>(),
        };
    }

    /// <summary>
    /// Every academic cell gets opaque white as its first color and the passed lock flag; only the
    /// title, subject, icon and plate color vary.
    /// </summary>
    private static SecondaryTestSelectionCellOption AcademicPlateCell(
        string title,
        TestSubject subject,
        bool isLocked)
    {
        // The plate color comes from this icon visual when it sets one, and otherwise from
        // SelectionPlateArgb for the same subject.
        var iconVisual = TestConfiguration.GetSelectionCellIconVisual(subject);

        return new SecondaryTestSelectionCellOption(
            title,
            UIColor.FromArgb(255, 255, 255, 255),
            ArgbToColor(iconVisual.PlateColorArgb ?? TestConfiguration.SelectionPlateArgb(subject)),
            iconVisual.ImageUri,
            false,
            subject,
            isLocked,
            true);
    }

    /// <summary>
    /// Unpacks a 0xAARRGGBB value by shifting each byte down and keeping the low 8 bits with the
    /// byte cast; for 0xFF449DD1 this gives A=255, R=68, G=157, B=209.
    /// </summary>
    private static UIColor ArgbToColor(uint argb) =>
        UIColor.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
}
