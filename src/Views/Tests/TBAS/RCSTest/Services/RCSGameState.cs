/*
 * An init-only record holding an RCS game state: training mode, seconds left, main and rudder
 * target and pointer positions, whether each pointer is on its target, lock-on, and time-on-target
 * percentage.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Windows.Foundation;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

public sealed record RCSGameState
{
    public RCTrainingMode TrainingMode { get; init; }
    public int RemainingSeconds { get; init; }
    public Point MainTarget { get; init; }
    public Point MainPointer { get; init; }
    public double RudderTargetX { get; init; }
    public double RudderPointerX { get; init; }
    public bool OnMainTarget { get; init; }
    public bool OnRudderTarget { get; init; }
    public bool LockedOn { get; init; }
    public int TimeOnTargetPercentage { get; init; }
}
