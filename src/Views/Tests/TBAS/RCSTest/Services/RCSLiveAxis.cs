using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Represents an individual axis on a physical controller.
/// </summary>
public sealed class RCSLiveAxis
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    
    /// <summary>
    /// Current axis value
    /// </summary>
    public double Value { get; set; }
    
    /// <summary>
    /// Sensitivity multiplier
    /// </summary>
    public double Sensitivity { get; set; } = 1.0;
    
    /// <summary>
    /// Is this axis inverted?
    /// </summary>
    public bool IsInverted { get; set; }
    
    /// <summary>
    /// The RCS action this axis is mapped to (e.g. MainXAxis).
    /// </summary>
    public RCSControllerAction MappedAction { get; set; }
    
    /// <summary>
    /// Is this axis a trigger?
    /// </summary>
    public bool IsTrigger { get; set; }
}
