using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Represents an individual button on a physical controller.
/// </summary>
public sealed class RCSLiveButton
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    
    /// <summary>
    /// Current pressed state
    /// </summary>
    public bool Pressed { get; set; }
    
    /// <summary>
    /// The RCS action this button is mapped to.
    /// </summary>
    public RCSControllerAction MappedAction { get; set; }
}
