/*
 * Runs a timed tracking session in which the player holds a main pointer on a target moving across
 * a 2D playfield and a rudder pointer on a target sliding along a horizontal rail. Start resets
 * every counter, builds both movement systems, hooks the per-frame rendering callback and a
 * one-second countdown, and starts a 16 ms input-pump timer for controller sessions. Each rendered
 * frame moves the pointers from keys, mouse velocity or a controller, then advances the targets,
 * judges whether the pointers are on target and pushes a fresh State through StateChanged. When
 * the countdown reaches zero, CompleteSession stops all callbacks and raises SessionCompleted with
 * the final percentages, and losing a controller is reported once through
 * ControllerDisconnectionDetected.
 */
using Microsoft.UI.Xaml;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using Windows.Foundation;
using Windows.Gaming.Input;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services
{
    public sealed class RCSGameEngine : IDisposable
    {
        /// <summary>
        /// Main positions are clamped to the playfield size minus this value, so a 65-unit element
        /// drawn at the point stays inside; ClampPoint applies the same limit to the main pointer.
        /// </summary>
        private const double TargetSize = 65.0;
        /// <summary>
        /// The rudder target and pointer have different sizes, so their X ranges differ: the target
        /// runs 0..rail-61 and the pointer 0..rail-76, while the lock test compares their raw X
        /// values.
        /// </summary>
        private const double RudderTargetSize = 61.0;
        private const double RudderPointerSize = 76.0;
        /// <summary>
        /// Checked per axis with a strict less-than, so the lock zone on the main playfield is a
        /// square of half-width 40 rather than a circle.
        /// </summary>
        private const double LockThreshold = 40.0;
        /// <summary>
        /// Speed ratios are fractions of the relevant width per second: 0.360 × 1440 = 518.4 units
        /// per second on the default playfield.
        /// </summary>
        private const double PointerSpeedRatio = 0.360;
        private const double KeyboardMainPointerSpeedRatio = 0.360;
        private const double RudderPointerSpeedRatio = 0.50;
        private const double MouseVelocityRatio = 0.360;
        /// <summary>
        /// Axis readings below 0.12 in magnitude become zero; larger readings pass through
        /// unscaled, so the smallest nonzero output is 0.12.
        /// </summary>
        private const double GamepadDeadzone = 0.12;
        /// <summary>
        /// About 0.0222 s. A 60 fps frame (0.0167 s) is unaffected, but a 0.05 s frame moves the
        /// pointers as if only 1/45 s had passed.
        /// </summary>
        private const double InputDeltaClampSeconds = 1.0 / 45.0;
        /// <summary>
        /// These two multipliers are applied only on the controller paths, never to keys or mouse.
        /// </summary>
        private const double GamepadMainSpeedMultiplier = 0.65;
        private const double GamepadRudderSpeedMultiplier = 0.85;

        private readonly RCSGameSettings settings;
        /// <summary>
        /// Drives RemainingSeconds down by one per tick until CompleteSession.
        /// </summary>
        private readonly DispatcherTimer countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Polls the controller manager so GetCurrentInput has fresh readings each frame; it is
        /// started only for controller sessions.
        /// </summary>
        private readonly DispatcherTimer sdlPumpTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        private readonly AdaptiveTargetSystem mainAdaptiveSystem = new();
        private readonly AdaptiveTargetSystem rudderAdaptiveSystem = new();
        /// <summary>
        /// Used only in Combo mode, where its signal makes both targets reverse in the same frame.
        /// </summary>
        private readonly ReversalCoordinationManager reversalCoordinator = new(0.5, 2.8);
        private readonly RCSSoundPlayer soundPlayer = new();
        /// <summary>
        /// Defaults hold until ConfigureBounds supplies the real layout sizes.
        /// </summary>
        private double playfieldWidth = 1440;
        private double playfieldHeight = 700;
        private double rudderRailWidth = 1440;
        private UnifiedTargetMovementSystem? mainTargetMovementSystem;
        private UnifiedTargetMovementSystem? rudderTargetMovementSystem;
        private Point mainTarget;
        private Point mainPointer;
        private double rudderTargetX;
        private double rudderPointerX;
        /// <summary>
        /// Both totals come from the clamped frame delta; their ratio is the time-on-target
        /// percentage.
        /// </summary>
        private double totalGameTime;
        private double totalTimeOnTarget;
        /// <summary>
        /// Each counter grows whenever its own channel is satisfied, even if the other is not;
        /// CompleteSession splits them into the Combo bias percentages.
        /// </summary>
        private double mainTargetingCounter;
        private double rudderTargetingCounter;
        private bool completed;
        private bool paused;
        private bool disconnectNotified;
        /// <summary>
        /// Hardware GUIDs of the active profile captured at Start; the session counts as
        /// disconnected as soon as any of them disappears.
        /// </summary>
        private readonly List<string> requiredControllerGuids = new();
        /// <summary>
        /// MinValue marks "no frame yet", so the first frame after Start only records the time.
        /// </summary>
        private DateTime lastRenderTime = DateTime.MinValue;
        private bool upPressed, downPressed, leftPressed, rightPressed, rudderLeftPressed, rudderRightPressed;
        /// <summary>
        /// Units per second, multiplied by the frame time; it persists until ResetMouseVelocity, so
        /// the pointer keeps drifting at the last reported velocity.
        /// </summary>
        private Point mouseVelocity;

        /// <summary>
        /// The duration is clamped to 90..600 s, e.g. 60 becomes 90 and 900 becomes 600. Timer
        /// handlers are attached once here and removed only in Dispose.
        /// </summary>
        public RCSGameEngine(RCSGameSettings settings)
        {
            this.settings = settings;
            State = new RCSGameState
            {
                RemainingSeconds = Math.Clamp(settings.DurationSeconds, 90, 600),
                TrainingMode = settings.TrainingMode
            };
            countdownTimer.Tick += OnCountdownTick;
            sdlPumpTimer.Tick += OnSdlPumpTick;
        }

        public event EventHandler? StateChanged;
        public event EventHandler<RCSGameData>? SessionCompleted;
        public event EventHandler? ControllerDisconnectionDetected;
        public RCSGameState State { get; private set; }

        /// <summary>
        /// Each size is floored at 200, so every upper clamp bound stays positive (at worst 200 -
        /// 76 = 124). Movement systems exist only after Start; before that only the stored sizes
        /// change and Start picks them up.
        /// </summary>
        public void ConfigureBounds(double width, double height, double railWidth)
        {
            playfieldWidth = Math.Max(200, width);
            playfieldHeight = Math.Max(200, height);
            rudderRailWidth = Math.Max(200, railWidth);
            mainTargetMovementSystem?.UpdateBounds(new MovementBounds(0, playfieldWidth - TargetSize, 0, playfieldHeight - TargetSize));
            rudderTargetMovementSystem?.UpdateBounds(new MovementBounds(0, rudderRailWidth - RudderTargetSize, 0, 0));
            mainTarget = ClampPoint(mainTarget);
            mainPointer = ClampPoint(mainPointer);
            rudderTargetX = Math.Clamp(rudderTargetX, 0, rudderRailWidth - RudderTargetSize);
            rudderPointerX = Math.Clamp(rudderPointerX, 0, rudderRailWidth - RudderPointerSize);
            PublishState();
        }

        /// <summary>
        /// Calling Start again, including after Pause, begins a fresh session rather than resuming:
        /// timers, totals, positions and remaining time are all reset.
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
            // Centers the target, e.g. (1440 - 65) / 2 = 687.5; the pointer starts on the target,
            // so the opening frames count as locked.
            mainTarget = new Point((playfieldWidth - TargetSize) / 2, (playfieldHeight - TargetSize) / 2);
            mainPointer = mainTarget;
            rudderTargetX = (rudderRailWidth - RudderTargetSize) / 2;
            rudderPointerX = rudderTargetX;
            mainTargetMovementSystem = new UnifiedTargetMovementSystem(
                new MovementBounds(0, playfieldWidth - TargetSize, 0, playfieldHeight - TargetSize),
                mainTarget,
                MovementAxisMode.Full2D);
            rudderTargetMovementSystem = new UnifiedTargetMovementSystem(
                new MovementBounds(0, rudderRailWidth - RudderTargetSize, 0, 0),
                new Point(rudderTargetX, 0),
                MovementAxisMode.HorizontalOnly);
            // Restores the full clamped duration, since a previous session may have counted it
            // down.
            State = State with { RemainingSeconds = Math.Clamp(settings.DurationSeconds, 90, 600) };
            PublishState();
            requiredControllerGuids.Clear();
            // The required devices are fixed at this moment; a profile change later does not alter
            // what counts as a disconnection.
            var sdlProfile = RCSControllerManager.Instance.ActiveProfile;
            if (sdlProfile != null)
                requiredControllerGuids.AddRange(sdlProfile.AssociatedGuids);
            Gamepad.GamepadRemoved += OnGamepadRemoved;
            FlightStick.FlightStickRemoved += OnFlightStickRemoved;
            RCSControllerManager.Instance.ControllersChanged += OnSDLControllersChanged;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;
            countdownTimer.Start();
            if (settings.ControllerType != RCSControllerType.None
                && settings.ControllerType != RCSControllerType.Mouse)
            {
                sdlPumpTimer.Start();
            }
        }

        /// <summary>
        /// Detaches every session callback and halts both timers but leaves positions, totals and
        /// State as they are.
        /// </summary>
        public void Stop()
        {
            Gamepad.GamepadRemoved -= OnGamepadRemoved;
            FlightStick.FlightStickRemoved -= OnFlightStickRemoved;
            RCSControllerManager.Instance.ControllersChanged -= OnSDLControllersChanged;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
            countdownTimer.Stop();
            sdlPumpTimer.Stop();
        }

        /// <summary>
        /// The guard makes repeat calls no-ops; paused also makes any rendering or countdown
        /// callback that still arrives return at once. Only Start clears it.
        /// </summary>
        public void Pause()
        {
            if (paused)
                return;

            paused = true;
            Stop();
        }

        /// <summary>
        /// Besides Stop, removes the timer handlers the constructor attached.
        /// </summary>
        public void Dispose()
        {
            Stop();
            countdownTimer.Tick -= OnCountdownTick;
            sdlPumpTimer.Tick -= OnSdlPumpTick;
        }

        /// <summary>
        /// "Up", "Down", "Left" and "Right" steer the main pointer and "A" and "D" the rudder;
        /// other names are ignored. Holding both opposite keys cancels to zero motion.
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
        /// Ignored unless the session uses the Mouse controller type.
        /// </summary>
        public void SetMouseVelocity(Point velocity)
        {
            if (settings.ControllerType != RCSControllerType.Mouse)
                return;
            mouseVelocity = velocity;
        }

        public void ResetMouseVelocity() => mouseVelocity = new Point(0, 0);

        private void OnGamepadRemoved(object? sender, Gamepad e) => NotifyControllerDisconnected();

        private void OnFlightStickRemoved(object? sender, FlightStick e) => NotifyControllerDisconnected();

        /// <summary>
        /// Fires at most once per Start, never after completion, and never for keyboard or mouse
        /// sessions.
        /// </summary>
        private void NotifyControllerDisconnected()
        {
            if (disconnectNotified
                || completed
                || settings.ControllerType == RCSControllerType.None
                || settings.ControllerType == RCSControllerType.Mouse)
            {
                return;
            }

            disconnectNotified = true;
            ControllerDisconnectionDetected?.Invoke(this, EventArgs.Empty);
        }

        private void OnSDLControllersChanged(object? sender, EventArgs e)
        {
            var connected = RCSControllerManager.Instance.Controllers;
            // With no profile GUIDs there is nothing specific to check, so only losing every
            // controller counts.
            if (requiredControllerGuids.Count == 0)
            {
                if (connected.Count == 0)
                    NotifyControllerDisconnected();
                return;
            }

            // A device disconnected (or got swapped) for THIS profile: any of the
            // exact devices chosen for the session is no longer connected.
            var connectedGuids = new HashSet<string>(connected.Select(c => c.HardwareGuid));
            if (requiredControllerGuids.Any(guid => !connectedGuids.Contains(guid)))
                NotifyControllerDisconnected();
        }

        private void OnSdlPumpTick(object? sender, object e)
        {
            var mgr = RCSControllerManager.Instance;
            // Exceptions from the hotplug poll are swallowed so the timer keeps ticking;
            // UpdateInputState is not wrapped.
            mgr.UpdateInputState();
            try { mgr.PollHotplugEvents(); } catch { }
        }

        /// <summary>
        /// Order matters: pointers move first, targets advance next, and the lock test then
        /// compares the positions from this same frame before State is published.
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
            // A stall is capped, e.g. a 250 ms gap counts as 0.1 s of game time; the pointer
            // update clamps further still.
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
            // Floors at zero; zero is published before CompleteSession runs.
            var remaining = Math.Max(0, State.RemainingSeconds - 1);
            State = State with { RemainingSeconds = remaining };
            PublishState();
            if (remaining == 0)
                CompleteSession();
        }

        private void UpdatePointerFromKeys(double deltaSeconds)
        {
            // Clamp delta so a long frame (slow render or a paused/resumed tick) can't
            // launch the pointer off-screen in one huge jump — keeps control natural.
            var dt = Math.Min(deltaSeconds, InputDeltaClampSeconds);
            // The controller path runs first; when it reports no movement or no device, the key or
            // mouse path below runs instead, so keys still work while the stick rests.
            bool usedSdl = false;

            if (settings.ControllerType != RCSControllerType.None
                && settings.ControllerType != RCSControllerType.Mouse)
            {
                usedSdl = TryUpdatePointerFromGamepad(dt);
            }

            if (!usedSdl)
            {
                if (settings.ControllerType == RCSControllerType.Mouse)
                {
                    // Mouse movement uses the reported velocity directly, with no speed ratio.
                    mainPointer = ClampPoint(new Point(mainPointer.X + mouseVelocity.X * dt, mainPointer.Y + mouseVelocity.Y * dt));
                }
                else
                {
                    // Holding Right for a 0.0167 s frame on a 1440-wide field moves 518.4 × 0.0167
                    // ≈ 8.6 units; the rudder moves 720 units per second on a 1440 rail.
                    var mainSpeed = KeyboardMainPointerSpeedRatio * playfieldWidth;
                    var dx = ((rightPressed ? 1.0 : 0.0) - (leftPressed ? 1.0 : 0.0)) * mainSpeed * dt;
                    var dy = ((downPressed ? 1.0 : 0.0) - (upPressed ? 1.0 : 0.0)) * mainSpeed * dt;
                    mainPointer = ClampPoint(new Point(mainPointer.X + dx, mainPointer.Y + dy));
                }
                var rudderSpeed = RudderPointerSpeedRatio * rudderRailWidth;
                var rudderDx = ((rudderRightPressed ? 1.0 : 0.0) - (rudderLeftPressed ? 1.0 : 0.0)) * rudderSpeed * dt;
                rudderPointerX = Math.Clamp(rudderPointerX + rudderDx, 0, rudderRailWidth - RudderPointerSize);
            }
        }

        /// <summary>
        /// Tries three sources in order: the controller manager when a profile and controllers
        /// exist, then the first Windows gamepad, then the first flight stick. Only the first
        /// available source is read; if its input is idle the method returns false without trying
        /// the others. Pitch or thumbstick Y is subtracted because screen Y grows downward. Full
        /// roll on a 1440 field gives 518.4 × 0.65 ≈ 337 units per second.
        /// </summary>
        private bool TryUpdatePointerFromGamepad(double deltaSeconds)
        {
            var mainSpeed = PointerSpeedRatio * playfieldWidth;
            var rudderSpeed = RudderPointerSpeedRatio * rudderRailWidth;

            // Prefer SDL if initialized and active
            var mgr = RCSControllerManager.Instance;
            if (mgr.ActiveProfile != null && mgr.Controllers.Count > 0)
            {
                var (roll, pitch, yaw) = mgr.GetCurrentInput();
                // Manager input gets no deadzone here; any axis beyond 0.001 counts as movement.
                if (Math.Abs(roll) > 0.001 || Math.Abs(pitch) > 0.001 || Math.Abs(yaw) > 0.001)
                {
                    mainPointer = ClampPoint(new Point(
                        mainPointer.X + roll * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds,
                        mainPointer.Y - pitch * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
                    rudderPointerX = Math.Clamp(rudderPointerX + yaw * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds, 0, rudderRailWidth - RudderPointerSize);
                    return true;
                }
                return false;
            }

            // Fall back to the legacy Windows Gaming.Input path
            var gamepad = Gamepad.Gamepads.Count > 0 ? Gamepad.Gamepads[0] : null;
            if (gamepad is not null)
            {
                var reading = gamepad.GetCurrentReading();
                // The deadzone is applied to each axis separately, so a diagonal push can zero one
                // axis and keep the other.
                var x = ApplyDeadzone(reading.LeftThumbstickX);
                var y = ApplyDeadzone(reading.LeftThumbstickY);
                var yaw = ApplyDeadzone(reading.RightThumbstickX);
                if (Math.Abs(x) > 0.001 || Math.Abs(y) > 0.001 || Math.Abs(yaw) > 0.001)
                {
                    mainPointer = ClampPoint(new Point(mainPointer.X + x * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds, mainPointer.Y - y * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
                    rudderPointerX = Math.Clamp(rudderPointerX + yaw * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds, 0, rudderRailWidth - RudderPointerSize);
                    return true;
                }
                return false;
            }

            var stick = FlightStick.FlightSticks.Count > 0 ? FlightStick.FlightSticks[0] : null;
            if (stick is null)
                return false;

            var stickReading = stick.GetCurrentReading();
            var stickRoll = ApplyDeadzone(stickReading.Roll);
            var stickPitch = ApplyDeadzone(stickReading.Pitch);
            var twist = ApplyDeadzone(stickReading.Yaw);
            // Because the deadzone zeroes small values, this is true only when every axis sits
            // inside it.
            if (Math.Abs(stickRoll) < 0.001 && Math.Abs(stickPitch) < 0.001 && Math.Abs(twist) < 0.001)
                return false;

            mainPointer = ClampPoint(new Point(mainPointer.X + stickRoll * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds, mainPointer.Y - stickPitch * mainSpeed * GamepadMainSpeedMultiplier * deltaSeconds));
            rudderPointerX = Math.Clamp(rudderPointerX + twist * rudderSpeed * GamepadRudderSpeedMultiplier * deltaSeconds, 0, rudderRailWidth - RudderPointerSize);
            return true;
        }

        /// <summary>
        /// E.g. 0.1 becomes 0.0 and -0.2 stays -0.2.
        /// </summary>
        private static double ApplyDeadzone(double value) => Math.Abs(value) < GamepadDeadzone ? 0.0 : value;

        /// <summary>
        /// Does nothing until Start has built the movement systems. The percentage passed in is the
        /// previous frame's State value scaled to 0..1, e.g. 62 becomes 0.62.
        /// </summary>
        private void UpdateTargets(double deltaSeconds)
        {
            if (mainTargetMovementSystem is null || rudderTargetMovementSystem is null)
                return;
            var currentPercentage = State.TimeOnTargetPercentage / 100.0;
            mainTargetMovementSystem.DifficultyScale = mainAdaptiveSystem.GetCurrentDifficultyMultiplier();
            rudderTargetMovementSystem.DifficultyScale = rudderAdaptiveSystem.GetCurrentDifficultyMultiplier();

            // The coordinator advances every frame in every mode, but forced reversals apply only
            // in Combo, and both are forced before Update so they take effect in the same step.
            reversalCoordinator.Update(deltaSeconds);
            if (settings.TrainingMode == RCTrainingMode.Combo && reversalCoordinator.ShouldCoordinateNow())
            {
                mainTargetMovementSystem.ForceReverse();
                rudderTargetMovementSystem.ForceReverse();
            }

            mainTargetMovementSystem.Update(deltaSeconds, currentPercentage);
            rudderTargetMovementSystem.Update(deltaSeconds, currentPercentage);

            mainTarget = mainTargetMovementSystem.CurrentPosition;
            rudderTargetX = rudderTargetMovementSystem.CurrentPosition.X;
        }

        /// <summary>
        /// HTT treats the main channel as always satisfied and ATT the rudder channel, so only
        /// Combo needs both pointers on target. E.g. a main offset of 30 by 45 fails because Y is
        /// not under 40.
        /// </summary>
        private void UpdateLockState(double deltaSeconds)
        {
            var onMain = Math.Abs(mainTarget.X - mainPointer.X) < LockThreshold
                         && Math.Abs(mainTarget.Y - mainPointer.Y) < LockThreshold;
            var onRudder = Math.Abs(rudderTargetX - rudderPointerX) < LockThreshold;
            var mainSatisfied = settings.TrainingMode != RCTrainingMode.HTT && onMain ||
                                settings.TrainingMode == RCTrainingMode.HTT;
            var rudderSatisfied = settings.TrainingMode != RCTrainingMode.ATT && onRudder ||
                                  settings.TrainingMode == RCTrainingMode.ATT;
            var locked = mainSatisfied && rudderSatisfied;
            totalGameTime += deltaSeconds;
            if (locked)
                totalTimeOnTarget += deltaSeconds;
            // The adaptive systems see the satisfied flags, so a channel exempted by the mode
            // always reports success to its difficulty tracker.
            mainAdaptiveSystem.UpdateTracking(mainSatisfied, deltaSeconds);
            rudderAdaptiveSystem.UpdateTracking(rudderSatisfied, deltaSeconds);
            if (mainSatisfied)
                mainTargetingCounter += deltaSeconds;
            if (rudderSatisfied)
                rudderTargetingCounter += deltaSeconds;
            if (locked)
            {
                var currentLockPercent = totalTimeOnTarget / Math.Max(0.1, totalGameTime);
                var level = currentLockPercent >= 0.70 ? RCSLockToneLevel.High
                    : currentLockPercent >= 0.45 ? RCSLockToneLevel.Medium
                    : RCSLockToneLevel.Low;
            }
            State = State with
            {
                OnMainTarget = mainSatisfied,
                OnRudderTarget = rudderSatisfied,
                LockedOn = locked,
                TimeOnTargetPercentage = RCSScoreManager.CalculatePercentage(totalTimeOnTarget, totalGameTime)
            };
        }

        /// <summary>
        /// completed is set first so later frames, ticks and disconnect notices are ignored.
        /// </summary>
        private void CompleteSession()
        {
            completed = true;
            Stop();
            var timeOnTarget = RCSScoreManager.CalculatePercentage(totalTimeOnTarget, totalGameTime);
            int? mainTargetBiasPercentage = null;
            int? rudderTargetBiasPercentage = null;
            int? targetBiasDifference = null;

            // Bias values are produced only in Combo and stay null otherwise.
            if (settings.TrainingMode == RCTrainingMode.Combo)
            {
                var totalTargetingCounter = mainTargetingCounter + rudderTargetingCounter;
                if (totalTargetingCounter > 0)
                {
                    var mainExact = (mainTargetingCounter / totalTargetingCounter) * 100.0;
                    var rudderExact = (rudderTargetingCounter / totalTargetingCounter) * 100.0;
                    var mainPct = (int)Math.Round(mainExact, MidpointRounding.AwayFromZero);
                    var rudderPct = (int)Math.Round(rudderExact, MidpointRounding.AwayFromZero);
                    // Rounding can break the 100 total: exact 50.5 and 49.5 round away from zero
                    // to 51 and 50, so the -1 goes to the larger share, giving 50 and 50 and a
                    // difference of 0.
                    if (mainPct + rudderPct != 100)
                    {
                        var delta = 100 - (mainPct + rudderPct);
                        if (mainPct >= rudderPct)
                            mainPct += delta;
                        else
                            rudderPct += delta;
                    }
                    mainTargetBiasPercentage = mainPct;
                    rudderTargetBiasPercentage = rudderPct;
                    targetBiasDifference = Math.Abs(mainPct - rudderPct);
                }
                else
                {
                    // With no satisfied time on either channel every bias value is reported as 0.
                    mainTargetBiasPercentage = 0;
                    rudderTargetBiasPercentage = 0;
                    targetBiasDifference = 0;
                }
            }

            var data = new RCSGameData
            {
                TrainingMode = settings.TrainingMode,
                ControllerType = settings.ControllerType,
                TimeOnTGTPercentageInteger = timeOnTarget,
                TimeUsed = Math.Clamp(settings.DurationSeconds, 90, 600),
                TargetBiasMain = mainTargetBiasPercentage,
                TargetBiasRudder = rudderTargetBiasPercentage,
                TargetBiasDifference = targetBiasDifference
            };
            SessionCompleted?.Invoke(this, data);
        }

        /// <summary>
        /// Copies the current positions into State, then notifies listeners; it runs from
        /// ConfigureBounds, Start, every frame and every countdown tick.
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
        /// Uses the main target's limits, so the main pointer is confined to the same range as the
        /// target it chases.
        /// </summary>
        private Point ClampPoint(Point point) => new(
            Math.Clamp(point.X, 0, playfieldWidth - TargetSize),
            Math.Clamp(point.Y, 0, playfieldHeight - TargetSize));
    }
}
