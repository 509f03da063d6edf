using System.Collections.Generic;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Stored controller profile data and UI expansion states for the RCS test.
/// </summary>
internal sealed class RCSStorageData
{
    public string? ActiveProfileId { get; set; }

    public string? LastUsedProfileId { get; set; }

    /// <summary>
    /// Starts empty rather than null, so callers can add profiles without a null check.
    /// </summary>
    public List<RCSControllerProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Expansion flags keyed by string; a missing key simply has no stored state.
    /// </summary>
    public Dictionary<string, bool> ExpandedStates { get; set; } = new();
}
