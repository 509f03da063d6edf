/*
 * Holds a connected joystick's name, GUID, axes and buttons, and refreshes their values from SDL
 * through ReadInputs once a native handle is set.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Represents a physically connected SDL joystick and its live state.
/// </summary>
public sealed class RCSLiveController
{
    public string Name { get; init; } = string.Empty;
    public string HardwareGuid { get; init; } = string.Empty;
    
    public List<RCSLiveAxis> Axes { get; } = [];
    public List<RCSLiveButton> Buttons { get; } = [];
    
    public bool IsExpanded { get; set; } = true;

    internal nint JoystickHandle { get; set; }
    
    /// <summary>
    /// Each list position is used as the SDL axis or button index. Without a handle nothing is
    /// read. An exception ends the pass quietly, and the remaining entries keep their earlier
    /// values.
    /// </summary>
    internal void ReadInputs()
    {
        if (JoystickHandle == IntPtr.Zero) return;

        try
        {
            for (int i = 0; i < Axes.Count; i++)
            {
                Axes[i].Value = SDL3Wrapper.GetAxis(JoystickHandle, i);
            }
            for (int i = 0; i < Buttons.Count; i++)
            {
                Buttons[i].Pressed = SDL3Wrapper.GetButton(JoystickHandle, i);
            }
        }
        catch (Exception) { }
    }
}
