/*
 * Holds a list of controller profiles, two optional profile IDs and string-keyed flags, with both
 * collections starting empty rather than null.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

internal sealed class RCSStorageData
{
    public List<RCSControllerProfile> Profiles { get; set; } = new();

    public string? ActiveProfileId { get; set; }

    public string? LastUsedProfileId { get; set; }

    public Dictionary<string, bool> ExpandedStates { get; set; } = new();
}
