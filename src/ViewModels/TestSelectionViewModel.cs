/*
 * Builds the seven top-level test selection cells and their lock flags from the cached entitlement
 * state. The constructor calls RefreshLockState, which rebuilds the whole list. Plate-style cells
 * go through PlateOption to take their icon and color from TestConfiguration, and every cell ends
 * in CreateOption. The class raises no change notification, so callers must read TestCellOptions
 * again after a refresh.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Models;
using UIColor = Windows.UI.Color;

namespace AFOQTTBASPrep.ViewModels;

/// <summary>
/// Provides selectable test options for the selection page.
/// </summary>
public sealed class TestSelectionViewModel
{
    /// <summary>
    /// Gets the configured test cell options.
    /// </summary>
    public IReadOnlyList<TestCellOption> TestCellOptions { get; private set; } = System.Array.Empty<TestCellOption>();

    /// <summary>
    /// Initializes a new instance of the <see cref="TestSelectionViewModel"/> class.
    /// </summary>
    public TestSelectionViewModel()
    {
        RefreshLockState();
    }

    /// <summary>
    /// Rebuilds lock state from the current cached entitlement.
    /// </summary>
    public void RefreshLockState()
    {
        // This is the same rule as for the secondary cells: unresolved entitlement leaves
        // everything unlocked.
        var shouldLock = AFOQTTBASPrep.Services.EntitlementService.Instance.IsEntitlementResolved
                         && !AFOQTTBASPrep.Services.EntitlementService.Instance.HasFullAccess;

        // The Full AFOQT cell has its own icon visual; if that visual sets no plate color, the
        // Reading Comprehension plate color is used instead.
        var fullAfoqt = TestConfiguration.GetFullAfoqtSelectionCellIconVisual();

        // Only the three requiresFullAccess cells can be locked, while Math, Reading, Aviation and
        // TBAS are always unlocked; this order also sets the indices used by the secondary
        // selection.
        TestCellOptions =
        [
            CreateOption("Math", UIColor.FromArgb(255, 68, 157, 209), "ms-appx:///Assets/SyllabusIcons/math_icon_white.png", false, false),
            CreateOption("Reading", UIColor.FromArgb(255, 25, 43, 194), "ms-appx:///Assets/SyllabusIcons/reading_icon_white.png", false, false),
            PlateOption("Physical Science", TestSubject.PhysicalScience, requiresFullAccess: true, isLocked: shouldLock),
            CreateOption("Aviation", UIColor.FromArgb(255, 14, 14, 82), "ms-appx:///Assets/SyllabusIcons/aviation_icon_white.png", false, false),
            PlateOption("Block Counting", TestSubject.BlockCounting, requiresFullAccess: true, isLocked: shouldLock),
            CreateOption("TBAS", UIColor.FromArgb(255, 25, 43, 194), "ms-appx:///Assets/SyllabusIcons/tbas_icon_white.png", false, false),
            CreateOption("Full AFOQT Test",
                ArgbToColor(fullAfoqt.PlateColorArgb ?? TestConfiguration.SelectionPlateArgb(TestSubject.ReadingComprehension)),
                fullAfoqt.ImageUri,
                requiresFullAccess: true,
                isLocked: shouldLock)
        ];
    }

    /// <summary>
    /// The defaults leave a plate cell unlocked and open to all users.
    /// </summary>
    private static TestCellOption PlateOption(
        string title,
        TestSubject subject,
        bool requiresFullAccess = false,
        bool isLocked = false)
    {
        var icon = TestConfiguration.GetSelectionCellIconVisual(subject);

        return CreateOption(
            title,
            ArgbToColor(icon.PlateColorArgb ?? TestConfiguration.SelectionPlateArgb(subject)),
            icon.ImageUri,
            requiresFullAccess,
            isLocked);
    }

    private static UIColor ArgbToColor(uint argb) =>
        UIColor.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);

    /// <summary>
    /// The TestCellOption constructor takes isLocked before requiresFullAccess, the reverse of this
    /// method's parameter order.
    /// </summary>
    private static TestCellOption CreateOption(
        string title,
        UIColor backgroundColor,
        string iconImagePath,
        bool requiresFullAccess = false,
        bool isLocked = false) =>
        new(title, backgroundColor, iconImagePath, isLocked, requiresFullAccess);
}
