/*
 * Runs one timed tracking session in which the user steers a main pointer in 2D and a rudder
 * pointer along a horizontal rail to follow two moving targets. Each rendered frame reads input
 * (SDL or Windows controllers, then mouse or keys), advances both target movement systems, scores
 * whether the pointers are close enough, and publishes a fresh State. A one-second countdown timer
 * ends the session and raises SessionCompleted with the overall and per-target percentages. Call
 * ConfigureBounds and then Start. Pause and Resume detach and reattach the same handlers and
 * timers that Stop and Start manage, and Dispose detaches the timer ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Gaming.Input;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

public sealed class RCSGameEngine : IDisposable
{
    /// <summary>
    /// Sizes are in playfield units; the target size sets the upper clamp limit for both the main
    /// target and main pointer, so neither can leave the playfield.
    /// </summary>
    private const double TargetSize = 65;
    private const double RudderTargetSize = 61;
    private const double RudderPointerSize = 76;
    /// <summary>
    /// A side counts as on target when the stored positions differ by less than this on every
    /// compared axis.
    /// </summary>
    private const double LockThreshold = 40;
    private const double PointerSpeedRatio = 0.36;
    /// <summary>
    /// Speed ratios scale by playfield or rail width, so the pointer crosses a fixed share of the
    /// width per second: 0.36 × 1440 gives 518.4 units per second.
    /// </summary>
    private const double KeyboardMainPointerSpeedRatio = 0.36;
    private const double RudderPointerSpeedRatio = 0.50;
    private const double MouseVelocityRatio = 0.36;
    private const double GamepadDeadzone = 0.12;
    /// <summary>
    /// About 0.0222 seconds; per-frame input movement never uses a longer step than this, even when
    /// the frame delta is larger.
    /// </summary>
    private const double InputDeltaClampSeconds = 0.05 * 4.0 / 9.0;
    private const double GamepadMainSpeedMultiplier = 0.65;
    private const double GamepadRudderSpeedMultiplier = 0.85;
    private readonly RCSGameSettings settings;
    /// <summary>
    /// The countdown ticks once per second, and the pump timer refreshes SDL input state at about
    /// 60 Hz.
    /// </summary>
    private readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer sdlPumpTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly AdaptiveTargetSystem mainAdaptiveSystem = new();
    private readonly AdaptiveTargetSystem rudderAdaptiveSystem = new();
    private readonly ReversalCoordinationManager reversalCoordinator = new(0.5, 2.8);
    private readonly RCSSoundPlayer soundPlayer = new();
    private UnifiedTargetMovementSystem? mainTargetMovementSystem;
    private UnifiedTargetMovementSystem? rudderTargetMovementSystem;
    private double playfieldWidth = 1440;
    private double playfieldHeight = 700;
    private double rudderRailWidth = 1440;
    /// <summary>
    /// GUIDs from the active controller profile, captured at Start; when empty, any connected SDL
    /// controller satisfies presence checks.
    /// </summary>
    private readonly List<string> requiredControllerGuids = new();
    private Point mainTarget;
    private Point mainPointer;
    private double rudderTargetX;
    private double rudderPointerX;
    private double totalGameTime;
    private double totalTimeOnTarget;
    /// <summary>
    /// Seconds spent on each target separately; they feed the Combo bias split and are reset only
    /// by Start.
    /// </summary>
    private double mainTargetingCounter;
    private double rudderTargetingCounter;
    private bool completed;
    private bool paused;
    /// <summary>
    /// Ensures ControllerDisconnectionDetected is raised at most once per Start.
    /// </summary>
    private bool disconnectNotified;
    private bool upPressed;
    private bool downPressed;
    private bool leftPressed;
    private bool rightPressed;
    private bool rudderLeftPressed;
    private bool rudderRightPressed;
    private Point mouseVelocity;
    /// <summary>
    /// MinValue marks that the next frame only records a timestamp instead of computing a delta.
    /// </summary>
    private DateTime lastRenderTime = DateTime.MinValue;

    public RCSGameEngine(RCSGameSettings settings)
    {
        this.settings = settings;
        // RemainingSeconds comes from the configured duration after the section clamp; Start
        // repeats this so a restarted session counts down from the full value.
        State = new RCSGameState
        {
            RemainingSeconds = AFOQTTBASPrep.Services.TbasFullModeQaOverrides.ClampRcsSectionDuration(settings.DurationSeconds),
            TrainingMode = settings.TrainingMode
        };
        countdownTimer.Tick += OnCountdownTick;
        sdlPumpTimer.Tick += OnSdlPumpTick;
    }

    public RCSGameState State { get; private set; }
    public event EventHandler? StateChanged;
    public event EventHandler<RCSGameData>? SessionCompleted;
    public event EventHandler? ControllerDisconnectionDetected;

    /// <summary>
    /// Each dimension is floored at 200 so every clamp upper bound (for example 200 − 76 = 124)
    /// stays above zero; Math.Clamp throws when max is below min.
    /// </summary>
    public void ConfigureBounds(double width, double height, double railWidth)
    {
        playfieldWidth = Math.Max(200, width);
        playfieldHeight = Math.Max(200, height);
        rudderRailWidth = Math.Max(200, railWidth);
        // Movement systems exist only after Start, so before then only the stored positions are
        // clamped.
        mainTargetMovementSystem?.UpdateBounds(new MovementBounds(0, playfieldWidth - TargetSize, 0, playfieldHeight - TargetSize));
        rudderTargetMovementSystem?.UpdateBounds(new MovementBounds(0, rudderRailWidth - RudderTargetSize, 0, 0));
        mainTarget = ClampPoint(mainTarget);
        mainPointer = ClampPoint(mainPointer);
        rudderTargetX = Math.Clamp(rudderTargetX, 0, rudderRailWidth - RudderTargetSize);
        rudderPointerX = Math.Clamp(rudderPointerX, 0, rudderRailWidth - RudderPointerSize);
        PublishState();
    }

    /// <summary>
    /// Resets all counters, flags and adaptive systems, centres both targets with the pointers
    /// placed on them, builds fresh movement systems, then subscribes to input and disconnect
    /// sources and starts the timers.
    /// </summary>
    public void Start()
    {
        completed = false;
        paused = false;
        disconnectNotified = false;
        lastRenderTime = DateTime.MinValue;
        totalGameTime = 0;
        totalTimeOnTarget = 0;
        mainTargetingCounter = 0;
        rudderTargetingCounter = 0;
        mainAdaptiveSystem.Reset();
        rudderAdaptiveSystem.Reset();
        // Centring uses the top-left origin: with a 1440 × 700 field the target starts at (687.5,
        // 317.5).
        mainTarget = new Point((playfieldWidth - TargetSize) / 2, (playfieldHeight - TargetSize) / 2);
        mainPointer = mainTarget;
        rudderTargetX = (rudderRailWidth - RudderTargetSize) / 2;
        rudderPointerX = rudderTargetX;
        mainTargetMovementSystem = new UnifiedTargetMovementSystem(new MovementBounds(0, playfieldWidth - TargetSize, 0, playfieldHeight - TargetSize), mainTarget, MovementAxisMode.Full2D);
        rudderTargetMovementSystem = new UnifiedTargetMovementSystem(new MovementBounds(0, rudderRailWidth - RudderTargetSize, 0, 0), new Point(rudderTargetX, 0), MovementAxisMode.HorizontalOnly);
        State = State with { RemainingSeconds = AFOQTTBASPrep.Services.TbasFullModeQaOverrides.ClampRcsSectionDuration(settings.DurationSeconds) };
        PublishState();

        requiredControllerGuids.Clear();
        var profile = RCSControllerManager.Instance.ActiveProfile;
        if (profile != null)
            requiredControllerGuids.AddRange(profile.AssociatedGuids);
        Gamepad.GamepadRemoved += OnGamepadRemoved;
        FlightStick.FlightStickRemoved += OnFlightStickRemoved;
        RCSControllerManager.Instance.ControllersChanged += OnSDLControllersChanged;
        CompositionTarget.Rendering += OnRendering;
        countdownTimer.Start();
        // The SDL pump runs only for physical controllers; mouse and unknown types never read SDL.
        if (settings.ControllerType != RCSControllerType.Unknown && settings.ControllerType != RCSControllerType.Mouse)
            sdlPumpTimer.Start();
    }

    public void Stop()
    {
        Gamepad.GamepadRemoved -= OnGamepadRemoved;
        FlightStick.FlightStickRemoved -= OnFlightStickRemoved;
        RCSControllerManager.Instance.ControllersChanged -= OnSDLControllersChanged;
        CompositionTarget.Rendering -= OnRendering;
        countdownTimer.Stop();
        sdlPumpTimer.Stop();
    }

    /// <summary>
    /// Pausing twice is a no-op. Stop leaves completed unchanged, so Resume can still reattach.
    /// </summary>
    public void Pause()
    {
        if (paused)
            return;
        paused = true;
        Stop();
    }

    private bool RequiredControllersPresent()
    {
        // Mouse / Keyboard don't come through SDL — controller-disconnection checks
        // only apply to physical SDL devices (Gamepad / Flight Stick).
        if (settings.ControllerType == RCSControllerType.Unknown ||
            settings.ControllerType == RCSControllerType.Mouse)
            return true;

        // Hotplug polling failures are ignored, so presence is judged from the current controller
        // list.
        try { RCSControllerManager.Instance.PollHotplugEvents(); } catch { }
        var connected = RCSControllerManager.Instance.Controllers;
        if (requiredControllerGuids.Count == 0)
            return connected.Count > 0;
        var connectedGuids = new HashSet<string>(connected.Select(c => c.HardwareGuid));
        return requiredControllerGuids.All(connectedGuids.Contains);
    }

    /// <summary>
    /// Returns false without changing anything when not paused, already completed, or when a
    /// required controller is missing; in the last case it also raises the disconnect event, once
    /// per Start.
    /// </summary>
    public bool Resume()
    {
        if (!paused || completed)
            return false;
        if (!RequiredControllersPresent())
        {
            NotifyControllerDisconnected();
            return false;
        }
        paused = false;
        // Dropping the timestamp makes the first resumed frame skip movement, so the paused
        // interval is never counted as game time.
        lastRenderTime = DateTime.MinValue;
        Gamepad.GamepadRemoved += OnGamepadRemoved;
        FlightStick.FlightStickRemoved += OnFlightStickRemoved;
        RCSControllerManager.Instance.ControllersChanged += OnSDLControllersChanged;
        CompositionTarget.Rendering += OnRendering;
        countdownTimer.Start();
        if (settings.ControllerType != RCSControllerType.Unknown && settings.ControllerType != RCSControllerType.Mouse)
            sdlPumpTimer.Start();
        return true;
    }

    public void Dispose()
    {
        Stop();
        countdownTimer.Tick -= OnCountdownTick;
        sdlPumpTimer.Tick -= OnSdlPumpTick;
    }

    /// <summary>
    /// Key names other than these six are ignored; A and D drive the rudder, and the arrows drive
    /// the main pointer.
    /// </summary>
    public void SetKeyState(string key, bool pressed)
    {
        switch (key)
        {
            case "Up": upPressed = pressed; break;
            case "Down": downPressed = pressed; break;
            case "Left": leftPressed = pressed; break;
            case "Right": rightPressed = pressed; break;
            case "A": rudderLeftPressed = pressed; break;
            case "D": rudderRightPressed = pressed; break;
        }
    }

    /// <summary>
    /// Velocity is in units per second and is integrated each frame; calls are ignored unless the
    /// session uses the mouse.
    /// </summary>
    public void SetMouseVelocity(Point velocity)
    {
        if (settings.ControllerType != RCSControllerType.Mouse)
            return;
        mouseVelocity = velocity;
    }

    public void ResetMouseVelocity()
    {
        mouseVelocity = default;
    }

    private void OnGamepadRemoved(object? sender, Gamepad e) => NotifyControllerDisconnected();

    private void OnFlightStickRemoved(object? sender, FlightStick e) => NotifyControllerDisconnected();

    /// <summary>
    /// Suppressed after the first notification, after completion, and for mouse or unknown
    /// controller types.
    /// </summary>
    private void NotifyControllerDisconnected()
    {
        if (disconnectNotified || completed)
            return;
        if (settings.ControllerType == RCSControllerType.Unknown ||
            settings.ControllerType == RCSControllerType.Mouse)
            return;
        disconnectNotified = true;
        ControllerDisconnectionDetected?.Invoke(this, EventArgs.Empty);
    }

    private void OnSDLControllersChanged(object? sender, EventArgs e)
    {
        var connected = RCSControllerManager.Instance.Controllers;
        // With no profile GUIDs, only losing every controller counts as a disconnect; otherwise
        // losing any listed GUID does.
        if (requiredControllerGuids.Count == 0)
        {
            if (connected.Count == 0)
                NotifyControllerDisconnected();
            return;
        }
        var connectedGuids = new HashSet<string>(connected.Select(c => c.HardwareGuid));
        if (requiredControllerGuids.Any(guid => !connectedGuids.Contains(guid)))
            NotifyControllerDisconnected();
    }

    private void OnSdlPumpTick(object? sender, object e)
    {
        var manager = RCSControllerManager.Instance;
        manager.UpdateInputState();
        try { manager.PollHotplugEvents(); } catch { }
    }

    /// <summary>
    /// Runs per composited frame: input, then targets, then scoring, then publish. The target step
    /// reads the percentage computed on the previous frame.
    /// </summary>
    private void OnRendering(object? sender, object e)
    {
        if (completed || paused)
            return;
        var now = DateTime.UtcNow;
        if (lastRenderTime == DateTime.MinValue)
        {
            lastRenderTime = now;
            return;
        }
        // Delta is clamped between 1 ms and 100 ms so a stalled frame cannot add more than 0.1 s
        // of game or on-target time.
        var delta = Math.Clamp((now - lastRenderTime).TotalSeconds, 0.001, 0.1);
        lastRenderTime = now;
        UpdatePointerFromKeys(delta);
        UpdateTargets(delta);
        UpdateLockState(delta);
        PublishState();
    }

    private void OnCountdownTick(object? sender, object e)
    {
        if (completed || paused)
            return;
        // The session ends on the tick that reaches zero; Max keeps the value from going negative.
        var nextRemaining = Math.Max(0, State.RemainingSeconds - 1);
        State = State with { RemainingSeconds = nextRemaining };
        PublishState();
        if (nextRemaining == 0)
            CompleteSession();
    }

    /// <summary>
    /// A controller that moved this frame replaces both mouse or keyboard and rudder-key input for
    /// that frame; otherwise the main pointer comes from the mouse or the arrows, and the rudder
    /// from A/D.
    /// </summary>
    private void UpdatePointerFromKeys(double deltaSeconds)
    {
        // Example: a 0.1 s frame moves the keyboard pointer only 518.4 × 0.0222 ≈ 11.5 units.
        var clampedDelta = Math.Min(deltaSeconds, InputDeltaClampSeconds);
        var gamepadApplied = false;
        if (settings.ControllerType != RCSControllerType.Unknown && settings.ControllerType != RCSControllerType.Mouse)
            gamepadApplied = TryUpdatePointerFromGamepad(clampedDelta);
        if (gamepadApplied)
            return;
        if (settings.ControllerType == RCSControllerType.Mouse)
        {
            mainPointer = ClampPoint(new Point(
                mainPointer.X + mouseVelocity.X * clampedDelta,
                mainPointer.Y + mouseVelocity.Y * clampedDelta));
        }
        else
        {
            var keyboardSpeed = KeyboardMainPointerSpeedRatio * playfieldWidth;
            // Opposite keys cancel: left and right together give 1 − 1 = 0.
            var horizontal = ((rightPressed ? 1 : 0) - (leftPressed ? 1 : 0)) * keyboardSpeed * clampedDelta;
            var vertical = ((downPressed ? 1 : 0) - (upPressed ? 1 : 0)) * keyboardSpeed * clampedDelta;
            mainPointer = ClampPoint(new Point(mainPointer.X + horizontal, mainPointer.Y + vertical));
        }
        // Rudder stays keyboard A/D even for mouse, since the mouse velocity only feeds the main pointer.
        var rudderSpeed = RudderPointerSpeedRatio * rudderRailWidth;
        var rudderDelta = ((rudderRightPressed ? 1 : 0) - (rudderLeftPressed ? 1 : 0)) * rudderSpeed * clampedDelta;
        rudderPointerX = Math.Clamp(rudderPointerX + rudderDelta, 0, rudderRailWidth - RudderPointerSize);
    }

    /// <summary>
    /// Tries SDL first when a profile is active and a controller is connected. Only when that
    /// branch is skipped does it fall back to the first Windows gamepad, then the first flight
    /// stick. Returns true only when some axis moved the pointers.
    /// </summary>
    private bool TryUpdatePointerFromGamepad(double deltaSeconds)
    {
        var mainSpeed = PointerSpeedRatio * playfieldWidth;
        var rudderSpeed = RudderPointerSpeedRatio * rudderRailWidth;
        var manager = RCSControllerManager.Instance;
        if (manager.ActiveProfile != null && manager.Controllers.Count > 0)
        {
            var (mainAxisX, mainAxisY, rudderAxis) = manager.GetCurrentInput();
            // Near-zero input returns false, so keys or the mouse still steer while the SDL stick
            // rests.
            if (Math.Abs(mainAxisX) > 0.001 || Math.Abs(mainAxisY) > 0.001 || Math.Abs(rudderAxis) > 0.001)
            {
                mainPointer = ClampPoint(new Point(
                    mainPointer.X + mainAxisX * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds,
                    mainPointer.Y - mainAxisY * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
                rudderPointerX = Math.Clamp(
                    rudderPointerX + rudderAxis * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds,
                    0,
                    rudderRailWidth - RudderPointerSize);
                return true;
            }
            // Returning here means an idle SDL controller also prevents the Windows gamepad and
            // flight stick paths from being checked.
            return false;
        }
        // Windows.Gaming.Input exists only on Windows; elsewhere its device lists throw, and SDL
        // above is the only controller path.
        if (!OperatingSystem.IsWindows())
            return false;
        var gamepad = Gamepad.Gamepads.Count > 0 ? Gamepad.Gamepads[0] : null;
        if (gamepad != null)
        {
            var reading = gamepad.GetCurrentReading();
            // Left stick drives the main pointer and the right stick's X drives the rudder.
            var leftX = ApplyDeadzone(reading.LeftThumbstickX);
            var leftY = ApplyDeadzone(reading.LeftThumbstickY);
            var rightX = ApplyDeadzone(reading.RightThumbstickX);
            if (Math.Abs(leftX) > 0.001 || Math.Abs(leftY) > 0.001 || Math.Abs(rightX) > 0.001)
            {
                mainPointer = ClampPoint(new Point(
                    mainPointer.X + leftX * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds,
                    mainPointer.Y - leftY * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
                rudderPointerX = Math.Clamp(
                    rudderPointerX + rightX * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds,
                    0,
                    rudderRailWidth - RudderPointerSize);
                return true;
            }
            return false;
        }
        var stick = FlightStick.FlightSticks.Count > 0 ? FlightStick.FlightSticks[0] : null;
        if (stick == null)
            return false;
        var stickReading = stick.GetCurrentReading();
        // Roll and pitch steer the main pointer and yaw steers the rudder, with the same speeds
        // and sign rules as the gamepad.
        var roll = ApplyDeadzone(stickReading.Roll);
        var pitch = ApplyDeadzone(stickReading.Pitch);
        var yaw = ApplyDeadzone(stickReading.Yaw);
        if (Math.Abs(roll) < 0.001 && Math.Abs(pitch) < 0.001 && Math.Abs(yaw) < 0.001)
            return false;
        mainPointer = ClampPoint(new Point(
            mainPointer.X + roll * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds,
            mainPointer.Y - pitch * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
        rudderPointerX = Math.Clamp(
            rudderPointerX + yaw * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds,
            0,
            rudderRailWidth - RudderPointerSize);
        return true;
    }

    /// <summary>
    /// Values inside ±0.12 become zero; values outside pass through unscaled, so 0.12 yields 0.12
    /// rather than 0.
    /// </summary>
    private static double ApplyDeadzone(double value) =>
        Math.Abs(value) < GamepadDeadzone ? 0 : value;

    /// <summary>
    /// Feeds each movement system its adaptive difficulty multiplier and the running on-target
    /// ratio. In Combo mode it can force both targets to reverse on the same frame before they
    /// advance, then copies their positions back.
    /// </summary>
    private void UpdateTargets(double deltaSeconds)
    {
        // Both systems are null until Start has run.
        if (mainTargetMovementSystem == null || rudderTargetMovementSystem == null)
            return;

        var timeOnTargetRatio = State.TimeOnTargetPercentage / 100.0;
        mainTargetMovementSystem.DifficultyScale = mainAdaptiveSystem.GetCurrentDifficultyMultiplier();
        rudderTargetMovementSystem.DifficultyScale = rudderAdaptiveSystem.GetCurrentDifficultyMultiplier();

        reversalCoordinator.Update(deltaSeconds);

        // Coordinated reversals apply only in Combo; the coordinator still advances its timing
        // every frame in other modes.
        if (settings.TrainingMode == RCTrainingMode.Combo && reversalCoordinator.ShouldCoordinateNow())
        {
            mainTargetMovementSystem.ForceReverse();
            rudderTargetMovementSystem.ForceReverse();
        }

        mainTargetMovementSystem.Update(deltaSeconds, timeOnTargetRatio);
        rudderTargetMovementSystem.Update(deltaSeconds, timeOnTargetRatio);

        mainTarget = mainTargetMovementSystem.CurrentPosition;
        rudderTargetX = rudderTargetMovementSystem.CurrentPosition.X;
    }

    /// <summary>
    /// HTT treats the main side as always on target and ATT treats the rudder side as always on
    /// target, so only the other side decides lock in those modes; Combo needs both.
    /// </summary>
    private void UpdateLockState(double deltaSeconds)
    {
        // Both axes must be within 40 units: a 30-unit X gap with a 45-unit Y gap is not on
        // target.
        var mainWithin = Math.Abs(mainTarget.X - mainPointer.X) < LockThreshold && Math.Abs(mainTarget.Y - mainPointer.Y) < LockThreshold;
        var rudderDistance = Math.Abs(rudderTargetX - rudderPointerX);
        var onMain = settings.TrainingMode != RCTrainingMode.HTT && mainWithin || settings.TrainingMode == RCTrainingMode.HTT;
        var onRudder = settings.TrainingMode != RCTrainingMode.ATT && rudderDistance < LockThreshold || settings.TrainingMode == RCTrainingMode.ATT;
        var lockedOn = onMain && onRudder;

        // Overall score time only accumulates while both sides are locked; the per-side counters
        // below accumulate independently.
        totalGameTime += deltaSeconds;
        if (lockedOn)
            totalTimeOnTarget += deltaSeconds;
        mainAdaptiveSystem.UpdateTracking(onMain, deltaSeconds);
        rudderAdaptiveSystem.UpdateTracking(onRudder, deltaSeconds);

        if (onMain)
            mainTargetingCounter += deltaSeconds;
        if (onRudder)
            rudderTargetingCounter += deltaSeconds;

        // Position fields are left to PublishState, which the frame loop calls next.
        State = State with
        {
            OnMainTarget = onMain,
            OnRudderTarget = onRudder,
            LockedOn = lockedOn,
            TimeOnTargetPercentage = RCSScoreManager.CalculatePercentage(totalTimeOnTarget, totalGameTime)
        };
    }

    /// <summary>
    /// Marks completion first so frame and countdown handlers stop acting, detaches everything, and
    /// reports results. Bias fields are filled only in Combo and stay null in other modes.
    /// </summary>
    private void CompleteSession()
    {
        completed = true;
        Stop();
        var percentage = RCSScoreManager.CalculatePercentage(totalTimeOnTarget, totalGameTime);
        int? mainTargetPercentage = null;
        int? rudderTargetPercentage = null;
        int? targetBiasDifference = null;
        if (settings.TrainingMode == RCTrainingMode.Combo)
        {
            // With no time on either target the split is reported as 0/0/0 instead of dividing by
            // zero.
            var totalCounter = mainTargetingCounter + rudderTargetingCounter;
            if (totalCounter > 0)
            {
                // Round-to-nearest and snap to a sum of 100 so the two shares always total 100%.
                var rawMain = mainTargetingCounter / totalCounter * 100.0;
                var rawRudder = rudderTargetingCounter / totalCounter * 100.0;
                var roundedMain = (int)Math.Round(rawMain, MidpointRounding.AwayFromZero);
                var roundedRudder = (int)Math.Round(rawRudder, MidpointRounding.AwayFromZero);
                // Example: raw shares of 50.5 and 49.5 round away from zero to 51 and 50; diff −1
                // goes to the larger share, giving 50 and 50 with a difference of 0.
                if (roundedMain + roundedRudder != 100)
                {
                    var diff = 100 - (roundedMain + roundedRudder);
                    if (roundedMain >= roundedRudder)
                        roundedMain += diff;
                    else
                        roundedRudder += diff;
                }
                mainTargetPercentage = roundedMain;
                rudderTargetPercentage = roundedRudder;
                targetBiasDifference = Math.Abs(roundedMain - roundedRudder);
            }
            else
            {
                mainTargetPercentage = 0;
                rudderTargetPercentage = 0;
                targetBiasDifference = 0;
            }
        }
        var data = new RCSGameData
        {
            TrainingMode = settings.TrainingMode,
            ControllerType = settings.ControllerType,
            TimeOnTGTPercentageInteger = percentage,
            TimeUsed = AFOQTTBASPrep.Services.TbasFullModeQaOverrides.ClampRcsSectionDuration(settings.DurationSeconds),
            TargetBiasMain = mainTargetPercentage,
            TargetBiasRudder = rudderTargetPercentage,
            TargetBiasDifference = targetBiasDifference
        };
        SessionCompleted?.Invoke(this, data);
    }

    /// <summary>
    /// Copies the current positions into the immutable State record, then notifies listeners;
    /// callers update other State fields before calling this.
    /// </summary>
    private void PublishState()
    {
        State = State with
        {
            MainTarget = mainTarget,
            MainPointer = mainPointer,
            RudderTargetX = rudderTargetX,
            RudderPointerX = rudderPointerX
        };
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps a point inside the playfield inset by the target size; it is used for both the main
    /// pointer and the main target.
    /// </summary>
    private Point ClampPoint(Point point) =>
        new(Math.Clamp(point.X, 0, playfieldWidth - TargetSize), Math.Clamp(point.Y, 0, playfieldHeight - TargetSize));
}
