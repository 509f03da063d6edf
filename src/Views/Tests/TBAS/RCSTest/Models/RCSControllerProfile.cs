/*
 * A named set of per-controller settings with a new Guid id on creation and a list of Guid strings
 * linked to the profile.
 */
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public sealed class RCSControllerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public List<RCSControllerInputSettings> ControllerSettings { get; set; } = [];
    public List<string> AssociatedGuids { get; set; } = [];
}
