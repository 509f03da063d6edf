using System;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

/// <summary>
/// Helper class for generating random game events
/// </summary>
public static class UAVGameHelper
{
    /// <summary>
    /// One shared generator serves every call, so values drawn in quick succession come from a
    /// single sequence.
    /// </summary>
    private static readonly Random random = new();
    
    /// <summary>
    /// Easy mode returns only the eight headings that are multiples of 45°. Hard mode can return
    /// any of the sixteen 22.5° headings.
    /// </summary>
    public static AircraftDirection GetRandomDirection(bool isHardMode)
    {
        // Check for debug override
        var settings = UAVSettings.Instance;
        // While debug mode is on, the configured direction is returned in both modes, so easy mode
        // can yield a 22.5° heading.
        if (settings.EnableDebugMode)
        {
            return settings.DebugAircraftDirection;
        }
        
        // The upper bound of Next is exclusive, so 0–15 is drawn. The cast relies on
        // AircraftDirection having members at those sixteen values.
        if (isHardMode)
        {
            // All 16 directions for hard mode
            return (AircraftDirection)random.Next(0, 16);
        }
        else
        {
            // Only cardinal and intercardinal (8 directions) for easy mode
            // Easy mode: N, E, S, W, NE, SE, SW, NW
            var easyDirections = new[]
            {
                AircraftDirection.N,   // 0°
                AircraftDirection.NE,  // 45°
                AircraftDirection.E,   // 90°
                AircraftDirection.SE,  // 135°
                AircraftDirection.S,   // 180°
                AircraftDirection.SW,  // 225°
                AircraftDirection.W,   // 270°
                AircraftDirection.NW   // 315°
            };
            
            // Each of the eight entries has an equal 1-in-8 chance. Listing a direction twice
            // would double its weight.
            return easyDirections[random.Next(0, easyDirections.Length)];
        }
    }
    
    public static RequestedTarget GetRandomTarget()
    {
        // Check for debug override
        var settings = UAVSettings.Instance;
        // The debug target wins over the random pick, just as the debug direction does in
        // GetRandomDirection.
        if (settings.EnableDebugMode)
        {
            return settings.DebugRequestedTarget;
        }
        
        // The cast relies on RequestedTarget having members at 0–3. Adding a member there leaves
        // it out of the random draw unless this bound changes.
        return (RequestedTarget)random.Next(0, 4); // Left, Right, Up, Down
    }
    
    // Gets the angle in degrees that a compass direction strictly points to
    public static double DirectionToDegrees(AircraftDirection direction)
    {
        // Each step is 22.5° clockwise from north. For example, SSW is 9 × 22.5 = 202.5. Any value
        // outside the sixteen listed maps to 0, the same as N.
        return direction switch
        {
            AircraftDirection.N => 0 * 22.5,    // 0
            AircraftDirection.NNE => 1 * 22.5,  // 22.5
            AircraftDirection.NE => 2 * 22.5,   // 45
            AircraftDirection.NEE => 3 * 22.5,  // 67.5
            AircraftDirection.E => 4 * 22.5,    // 90
            AircraftDirection.EES => 5 * 22.5,  // 112.5
            AircraftDirection.SE => 6 * 22.5,   // 135
            AircraftDirection.SSE => 7 * 22.5,  // 157.5
            AircraftDirection.S => 8 * 22.5,    // 180
            AircraftDirection.SSW => 9 * 22.5,  // 202.5
            AircraftDirection.SW => 10 * 22.5,  // 225
            AircraftDirection.WWS => 11 * 22.5, // 247.5
            AircraftDirection.W => 12 * 22.5,   // 270
            AircraftDirection.WWN => 13 * 22.5, // 292.5
            AircraftDirection.NW => 14 * 22.5,  // 315
            AircraftDirection.NNW => 15 * 22.5, // 337.5
            _ => 0                              // Default to 0
        };
    }
}
