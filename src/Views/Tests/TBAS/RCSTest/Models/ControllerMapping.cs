using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public enum RCSControllerAction
{
    /// <summary>
    /// Unassigned is 0, so a default mapping entry binds nothing.
    /// </summary>
    Unassigned,
    

    /// <summary>
    /// Axis actions take an analog value, while the Left, Right, Up and Down members are digital.
    /// </summary>
    MainPointerHorizontal,   // Left X-axis (roll)
    MainPointerVertical,     // Left Y-axis (pitch)
    MainPointerLeft,
    MainPointerRight,
    MainPointerUp,
    MainPointerDown,
    

    /// <summary>
    /// Only the horizontal-only sim uses these.
    /// </summary>
    HorizontalPointerAxis,   // Right X-axis (horizontal-only sim)
    HorizontalPointerLeft,
    HorizontalPointerRight
}

/// <summary>
/// Axis movement mode for RCS simulator
/// </summary>
public enum MovementAxisMode
{
    /// <summary>
    /// Full2D is 0, so it is the default mode.
    /// </summary>
    Full2D,           // Both horizontal and vertical pointers active
    VerticalOnly,     // Only vertical pointer (Vertical Disorientation Scenario)
    HorizontalOnly    // Only horizontal pointer (Horizontal Disorientation Scenario)
}
