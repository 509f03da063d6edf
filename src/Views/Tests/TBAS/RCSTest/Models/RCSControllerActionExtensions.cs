/*
 * Describes the RC controller actions through lookups: a readable name, whether the action is an
 * axis, and which other actions clash with it. The conflict table pairs each axis action with its
 * two direction-button actions, so an input can be held on an axis or on its buttons but not on
 * both. AllAxisActions and AllButtonActions list the assignable actions of each kind. The helpers
 * fall back to "Unassigned" for unknown names and to an empty set for unknown conflicts.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

public static class RCSControllerActionExtensions
{
    /// <summary>
    /// Unassigned plus the nine actions listed below. Any action missing here also reads
    /// "Unassigned" through GetDisplayName.
    /// </summary>
    private static readonly Dictionary<RCSControllerAction, string> DisplayNames = new()
    {
        [RCSControllerAction.Unassigned] = "Unassigned",
        [RCSControllerAction.MainPointerHorizontal] = "Main Pointer Horizontal (X)",
        [RCSControllerAction.MainPointerVertical] = "Main Pointer Vertical (Y)",
        [RCSControllerAction.MainPointerLeft] = "Main Pointer Left (-X)",
        [RCSControllerAction.MainPointerRight] = "Main Pointer Right (+X)",
        [RCSControllerAction.MainPointerUp] = "Main Pointer Up (+Y)",
        [RCSControllerAction.MainPointerDown] = "Main Pointer Down (-Y)",
        [RCSControllerAction.HorizontalPointerAxis] = "Horizontal Pointer (X)",
        [RCSControllerAction.HorizontalPointerLeft] = "Horizontal Pointer Left (-X)",
        [RCSControllerAction.HorizontalPointerRight] = "Horizontal Pointer Right (+X)"
    };

    /// <summary>
    /// The links run both ways: an axis lists both of its direction buttons, and each button lists
    /// its axis. Opposite buttons such as MainPointerLeft and MainPointerRight do not clash, so
    /// both can be mapped together. Example: MainPointerUp clashes only with MainPointerVertical.
    /// </summary>
    private static readonly Dictionary<RCSControllerAction, HashSet<RCSControllerAction>> Conflicts = new()
    {
        [RCSControllerAction.MainPointerHorizontal] =
        [
            RCSControllerAction.MainPointerLeft,
            RCSControllerAction.MainPointerRight
        ],
        [RCSControllerAction.MainPointerVertical] =
        [
            RCSControllerAction.MainPointerUp,
            RCSControllerAction.MainPointerDown
        ],
        [RCSControllerAction.HorizontalPointerAxis] =
        [
            RCSControllerAction.HorizontalPointerLeft,
            RCSControllerAction.HorizontalPointerRight
        ],
        [RCSControllerAction.MainPointerLeft] = [RCSControllerAction.MainPointerHorizontal],
        [RCSControllerAction.MainPointerRight] = [RCSControllerAction.MainPointerHorizontal],
        [RCSControllerAction.MainPointerUp] = [RCSControllerAction.MainPointerVertical],
        [RCSControllerAction.MainPointerDown] = [RCSControllerAction.MainPointerVertical],
        [RCSControllerAction.HorizontalPointerLeft] = [RCSControllerAction.HorizontalPointerAxis],
        [RCSControllerAction.HorizontalPointerRight] = [RCSControllerAction.HorizontalPointerAxis]
    };

    /// <summary>
    /// Holds the same three actions that IsAxisAction accepts.
    /// </summary>
    public static IReadOnlyList<RCSControllerAction> AllAxisActions { get; } =
    [
        RCSControllerAction.MainPointerHorizontal,
        RCSControllerAction.MainPointerVertical,
        RCSControllerAction.HorizontalPointerAxis
    ];

    /// <summary>
    /// The six direction buttons, with the horizontal pointer's pair listed first.
    /// </summary>
    public static IReadOnlyList<RCSControllerAction> AllButtonActions { get; } =
    [
        RCSControllerAction.HorizontalPointerLeft,
        RCSControllerAction.HorizontalPointerRight,
        RCSControllerAction.MainPointerLeft,
        RCSControllerAction.MainPointerRight,
        RCSControllerAction.MainPointerUp,
        RCSControllerAction.MainPointerDown
    ];

    public static string GetDisplayName(this RCSControllerAction action)
        => DisplayNames.TryGetValue(action, out string? name) ? name : "Unassigned";

    public static bool IsAxisAction(this RCSControllerAction action)
        => action is RCSControllerAction.MainPointerHorizontal
            or RCSControllerAction.MainPointerVertical
            or RCSControllerAction.HorizontalPointerAxis;

    /// <summary>
    /// Callers receive the table's own set, not a copy, so changes to it alter later lookups.
    /// Unassigned and other unlisted actions get a new empty set on each call.
    /// </summary>
    public static HashSet<RCSControllerAction> GetConflicts(this RCSControllerAction action)
        => Conflicts.TryGetValue(action, out HashSet<RCSControllerAction>? set) ? set : [];
}
