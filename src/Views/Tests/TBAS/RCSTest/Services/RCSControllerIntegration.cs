/*
 * Lists the joysticks currently held by RCSControllerManager and classifies each one by keywords
 * in its device name. The manager's list is read again on every call, so each result reflects the
 * controllers connected at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Reports the connected joysticks and the controller type each one resolves to.
/// </summary>
public sealed class RCSControllerIntegration
{
    /// <summary>
    /// Builds a new list with one entry per controller, in the manager's order. If no controllers
    /// are connected, the list is empty.
    /// </summary>
    public IReadOnlyList<(string Name, RCSControllerType ControllerType)> GetConnectedControllers()
    {
        List<(string Name, RCSControllerType ControllerType)> results = [];
        foreach (RCSLiveController live in RCSControllerManager.Instance.Controllers)
            results.Add((live.Name, ResolveControllerType(live.Name)));
        return results;
    }

    public bool HasControllerConnected() => RCSControllerManager.Instance.Controllers.Count > 0;

    /// <summary>
    /// Matching ignores case and tests the keyword groups in order, so a name containing both
    /// "saitek" and "thrustmaster" resolves to X52. A name that matches no keyword falls back to
    /// Xbox.
    /// </summary>
    private static RCSControllerType ResolveControllerType(string controllerName)
    {
        string n = controllerName.ToLowerInvariant();
        if (n.Contains("x52") || n.Contains("saitek")) return RCSControllerType.X52;
        if (n.Contains("thrustmaster") || n.Contains("t.flight") || n.Contains("tflight")) return RCSControllerType.Thrustmaster;
        if (n.Contains("dualsense") || n.Contains("playstation") || n.Contains("ps5")) return RCSControllerType.PS5;
        return RCSControllerType.Xbox;
    }
}
