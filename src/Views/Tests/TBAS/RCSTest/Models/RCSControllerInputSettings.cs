/*
 * Plain settings objects for one controller's axes and buttons, each with the action it is mapped
 * to. Axes also carry a sensitivity, which starts at 1.0, and an inversion flag.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public sealed class RCSAxisSetting
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public RCSControllerAction MappedAction { get; set; }
    /// <summary>
    /// Defaults to 1.0 when not set.
    /// </summary>
    public double Sensitivity { get; set; } = 1.0;
    public bool IsInverted { get; set; }
}

public sealed class RCSButtonSetting
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public RCSControllerAction MappedAction { get; set; }
}

public sealed class RCSControllerInputSettings
{
    public string Name { get; set; } = string.Empty;
    public string? HardwareGuid { get; set; }
    public List<RCSAxisSetting> Axes { get; set; } = [];
    public List<RCSButtonSetting> Buttons { get; set; } = [];
}
