/*
 * Holds the per-surface presentation defaults for the report sheet. These are the title, surface,
 * feedback type, context label and icon, and flags for which zones and pause notes appear and
 * whether details are required by default. It also holds the chip list, which pairs each visible
 * label with an issue category.
 */
using System.Collections.Generic;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Resolved sheet presentation defaults for each report entry point.
/// </summary>
public sealed class ReportSheetScenarioConfig
{
    public string SheetTitle { get; init; } = string.Empty;
    public ReportSheetSurface Surface { get; init; }
    public string ContextSectionLabel { get; init; } = string.Empty;
    public string ContextIconAsset { get; init; } = string.Empty;
    public FeedbackManager.FeedbackType FeedbackType { get; init; }
    public bool ShowContextIcon { get; init; }
    public bool ShowsCategoryZone { get; init; }
    public bool DetailsRequiredByDefault { get; init; }
    public bool ContextExpandable { get; init; }
    public bool ShowsPreSubmitPauseDisclosure { get; init; }
    public bool ShowsPostSubmitPauseNote { get; init; }
    /// <summary>
    /// Starts as an empty list, so code that reads a scenario with no chips set can enumerate it
    /// without a null check.
    /// </summary>
    public IReadOnlyList<ReportSheetChipOption> Chips { get; init; } = new List<ReportSheetChipOption>();
}

public sealed class ReportSheetChipOption
{
    public string Label { get; init; } = string.Empty;
    public FeedbackManager.IssueCategory Category { get; init; }
}
