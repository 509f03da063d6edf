/*
 * Turns a controller's reported name plus an axis or button index into a readable label. A known
 * name selects fixed label arrays in which position i is the label for index i. An unknown name,
 * an index outside the array or an empty entry falls back to a generic label such as "Axis 3" or
 * "Button 4". Lookups use the dictionary's default comparer, so names must match exactly,
 * including case. HasMapping reports whether a name is known at all.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Pairs one axis label array with one button label array; the entry at position i labels device
/// index i.
/// </summary>
internal sealed class RCSJoystickMapping
{
    public string[] Axes { get; }
    public string[] Buttons { get; }

    public RCSJoystickMapping(string[] axes, string[] buttons)
    {
        // Null arrays become empty ones, so lookups need only a length check, and every index then
        // falls back to a generic label.
        Axes = axes ?? System.Array.Empty<string>();
        Buttons = buttons ?? System.Array.Empty<string>();
    }
}

/// <summary>
/// Stock axis / button names for known controllers.
/// </summary>
internal static class RCSJoystickMap
{
    /// <summary>
    /// Gamepad layout with 6 axes and 17 buttons. The order must follow the device's reported
    /// indices, because index 0 reads the first entry.
    /// </summary>
    private static readonly RCSJoystickMapping DualSenseMap =
        new(
            new[]
            {
                "Left Stick - X Axis",
                "Left Stick - Y Axis",
                "Right Stick - X Axis",
                "Right Stick - Y Axis",
                "L2 Trigger",
                "R2 Trigger"
            },
            new[]
            {
                "Cross (✕)",
                "Circle (○)",
                "Square (□)",
                "Triangle (△)",
                "Create Button",
                "PS Button",
                "Options Button",
                "Left Stick",
                "Right Stick",
                "L1 - Left Shoulder",
                "R1 - Right Shoulder",
                "D-Pad Up",
                "D-Pad Down",
                "D-Pad Left",
                "D-Pad Right",
                "Microphone Button",
                "Touchpad Button"
            });

    /// <summary>
    /// Second gamepad layout, also with 6 axes and 17 buttons. Its four stick axes read the same as
    /// the previous map; only the trigger and button labels differ.
    /// </summary>
    private static readonly RCSJoystickMapping XboxSeriesXMap =
        new(
            new[]
            {
                "Left Stick - X Axis",
                "Left Stick - Y Axis",
                "Right Stick - X Axis",
                "Right Stick - Y Axis",
                "Left Trigger (LT)",
                "Right Trigger (RT)"
            },
            new[]
            {
                "A Button",
                "B Button",
                "X Button",
                "Y Button",
                "View Button",
                "XBOX Button",
                "Menu Button",
                "Left Stick",
                "Right Stick",
                "Left Shoulder Button",
                "Right Shoulder Button",
                "D-Pad Up",
                "D-Pad Down",
                "D-Pad Left",
                "D-Pad Right",
                "Xbox Button",
                "Share Button"
            });

    /// <summary>
    /// Stick-and-throttle layout with 7 axes and 34 buttons. Two controller names in Maps point to
    /// this one instance.
    /// </summary>
    private static readonly RCSJoystickMapping X52StandardMap =
        new(
            new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis",
                "I-Knob",
                "E-Knob",
                "Z-Axis - Joystick",
                "Throttle Slider"
            },
            new[]
            {
                "Trigger Soft",
                "Throttle Fire",
                "A Button Joystick",
                "B Button Joystick",
                "C Button Joystick",
                "Lower Trigger",
                "D Button Throttle",
                "E Button Throttle",
                "T1 - Up",
                "T2 - Down",
                "T3 - Up",
                "T4 - Down",
                "T5 - Up",
                "T6 - Down",
                "Trigger Hard",
                "Upper Hat Switch - Joystick - Up",
                "Upper Hat Switch - Joystick - Right",
                "Upper Hat Switch - Joystick - Down",
                "Upper Hat Switch - Joystick - Left",
                "Cursor Up - Throttle",
                "Cursor Right - Throttle",
                "Cursor Down - Throttle",
                "Cursor Left - Throttle",
                "Mode 1 Throttle",
                "Mode 2 Throttle",
                "Mode 3 Throttle",
                "MFD - Function Button",
                "MFD - Start/Stop Button",
                "MFD - Reset Button",
                "I Button Throttle",
                "Mouse Button - Throttle",
                "Throttle Wheel Push",
                "Throttle Wheel Down",
                "Throttle Wheel Up"
            });

    /// <summary>
    /// Same seven axis labels as the previous map, but 39 buttons. From index 15 on, the button
    /// order differs: here the mouse and wheel buttons follow the hard trigger. Swapping the two
    /// maps would therefore mislabel most buttons past that point. Two controller names share this
    /// instance too.
    /// </summary>
    private static readonly RCSJoystickMapping X52ProfessionalMap =
        new(
            new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis",
                "I-Knob",
                "E-Knob",
                "Z-Axis - Joystick",
                "Throttle Slider"
            },
            new[]
            {
                "Trigger Soft",
                "Throttle Fire",
                "A Button Joystick",
                "B Button Joystick",
                "C Button Joystick",
                "Lower Trigger",
                "D Button Throttle",
                "E Button Throttle",
                "T1 Up",
                "T2 Down",
                "T3 Up",
                "T4 Down",
                "T5 Up",
                "T6 Down",
                "Trigger Hard",
                "Mouse Button - Throttle",
                "Throttle Wheel Down",
                "Throttle Wheel Up",
                "Throttle Wheel Push",
                "Upper Hat Switch - Joystick - Up",
                "Upper Hat Switch - Joystick - Right",
                "Upper Hat Switch - Joystick - Down",
                "Upper Hat Switch - Joystick - Left",
                "Cursor Up - Throttle",
                "Cursor Right - Throttle",
                "Cursor Down - Throttle",
                "Cursor Left - Throttle",
                "Mode 1 Throttle",
                "Mode 2 Throttle",
                "Mode 3 Throttle",
                "I-Button Throttle",
                "MFD Function - Scroll Push",
                "MFD Start/Stop",
                "MFD Reset",
                "MFD Function - Scroll Up",
                "MFD Function - Scroll Down",
                "MFD Select - Scroll Up",
                "MFD Select - Scroll Down",
                "MFD Select - Scroll Push"
            });

    /// <summary>
    /// Eight axes and 15 buttons. The generic axis entries match what the fallback would give
    /// anyway: index 3 reads "Axis 3" either way.
    /// </summary>
    private static readonly RCSJoystickMapping TFlightMap =
        new(
            new[]
            {
                "X Axis - Joystick",
                "Y Axis - Joystick",
                "Throttle Axis",
                "Axis 3",
                "Axis 4",
                "Z Axis - Joystick",
                "Axis 6",
                "Forward Horizontal Axis"
            },
            new[]
            {
                "Main Trigger (1)",
                "Upper Center Thumb BTN (2)",
                "Index Finger Trigger (3)",
                "Upper Right Thumb BTN (4)",
                "THRTLE Thumb Top BTN (5)-X",
                "THRTLE Thumb MIDDLE BTN (6)-A",
                "THRTLE Thumb Bottom BTN (7)-B",
                "THRTLE Thumb Lowest BTN (8)-Y",
                "Front of THRTLE Upper-(B3)-(9)",
                "Front of THRTLE Lower-(B4)-(10)",
                "Lower Left Joystick Base BTN",
                "Lower Right Joystick Base BTN",
                "THRTLE Base Left (Prev BTN)-(13)",
                "THRTLE Base Right (Next BTN)-(14)",
                "THRTLE Base MID (B5 BTN)-(15)"
            });

    /// <summary>
    /// Pedals with three axes and no buttons, so any button index falls back to a generic label.
    /// </summary>
    private static readonly RCSJoystickMapping SaitekRudderMap =
        new(
            new[] { "Left Brake", "Right Brake", "Rudder Pedal Axis" },
            System.Array.Empty<string>());

    /// <summary>
    /// Same three labels as the previous pedal map, but with the brakes in the opposite index
    /// order: index 0 is the right brake here and the left brake there.
    /// </summary>
    private static readonly RCSJoystickMapping TRudderMap =
        new(
            new[] { "Right Brake", "Left Brake", "Rudder Pedal Axis" },
            System.Array.Empty<string>());

    /// <summary>
    /// Keys are the exact names the devices report. Two pairs of names share a map instance.
    /// </summary>
    private static readonly Dictionary<string, RCSJoystickMapping> Maps =
        new()
        {
            ["DualSense Wireless Controller"] = DualSenseMap,
            ["Xbox Series X Controller"] = XboxSeriesXMap,
            ["Logitech X52 H.O.T.A.S."] = X52StandardMap,
            ["Saitek X52 Flight Control System"] = X52StandardMap,
            ["Logitech X52 Professional H.O.T.A.S."] = X52ProfessionalMap,
            ["Saitek X52 Professional Flight Control System"] = X52ProfessionalMap,
            ["Thrustmaster T.Flight Hotas One"] = TFlightMap,
            ["Saitek Pro Flight Rudder Pedals"] = SaitekRudderMap,
            ["Thrustmaster T-Rudder"] = TRudderMap
        };

    public static string GetAxisName(string controllerName, int index)
    {
        // All four checks must hold: non-empty name, known name, index within the axis array, and
        // a non-empty label at that index.
        if (!string.IsNullOrEmpty(controllerName) && Maps.TryGetValue(controllerName, out var m) &&
            index >= 0 && index < m.Axes.Length && !string.IsNullOrEmpty(m.Axes[index]))
        {
            return m.Axes[index];
        }

        // Axis fallbacks count from zero. Example: index 9 on a 6-axis map gives "Axis 9".
        return $"Axis {index}";
    }

    public static string GetButtonName(string controllerName, int index)
    {
        if (!string.IsNullOrEmpty(controllerName) && Maps.TryGetValue(controllerName, out var m) &&
            index >= 0 && index < m.Buttons.Length && !string.IsNullOrEmpty(m.Buttons[index]))
        {
            return m.Buttons[index];
        }

        // Button fallbacks count from one, unlike axes. Index 0 with no mapping reads "Button 1",
        // and index 20 on a 17-button map reads "Button 21".
        return $"Button {index + 1}";
    }

    /// <summary>
    /// Checks the name only; a known name can still fall back for an index past the end of its
    /// arrays.
    /// </summary>
    public static bool HasMapping(string controllerName)
        => !string.IsNullOrEmpty(controllerName) && Maps.ContainsKey(controllerName);
}
