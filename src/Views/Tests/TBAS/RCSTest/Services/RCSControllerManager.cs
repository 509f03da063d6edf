/*
 * Singleton that finds SDL joysticks, reads their axes and buttons on a 16 ms dispatcher timer,
 * and turns mapped inputs into preview pointer motion or normalized input values. It also keeps
 * controller mapping profiles, the active and last-used profile ids, and per-controller expanded
 * flags in one JSON file under local app data. The constructor loads profiles, then the active
 * profile id, then the expanded flags. Activate starts input flow and Deactivate stops the timer.
 * Each device refresh rebuilds the live controllers, picks a profile whose GUIDs are all
 * connected, and copies that profile's saved settings onto them.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Text.Json;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

public sealed class RCSControllerManager
{
    /// <summary>
    /// Lazy uses its default thread-safe mode, so only one manager is built. Building it reads the
    /// data file.
    /// </summary>
    private static readonly Lazy<RCSControllerManager> LazyInstance = new(() => new RCSControllerManager());
    public static RCSControllerManager Instance => LazyInstance.Value;

    private const string AppFolderName = "AFOQTTBASPrep";
    private const string DataFileName = "rcs_controller_data.json";
    /// <summary>
    /// Preview speed in pointer units per second at full deflection and sensitivity 1. For example,
    /// an axis at 0.5 moves the pointer 25 units per second, about 0.42 per 1/60 s tick.
    /// </summary>
    private const double MaxVelocity = 50.0;
    /// <summary>
    /// Fixed preview speed for a pressed direction button. It matches an axis held at half
    /// deflection with sensitivity 1.
    /// </summary>
    private const double ButtonVelocity = 25.0;
    /// <summary>
    /// Axis magnitudes below this become zero. Values above it are not rescaled, so 0.12 with
    /// sensitivity 1 jumps straight to 6 units per second in the preview.
    /// </summary>
    private const double DeadZone = 0.12;

    private readonly List<RCSLiveController> _controllers = new();
    public IReadOnlyList<RCSLiveController> Controllers => _controllers;

    private DispatcherQueue? _dispatcherQueue;
    private DispatcherTimer? _inputTimer;
    private bool _sdlReady;
    /// <summary>
    /// Set only when the file failed to load and also could not be copied to a backup. While it is
    /// set, the three save methods return early and leave that file as it is.
    /// </summary>
    private bool _storageUnreadable;

    public List<RCSControllerProfile> Profiles { get; private set; } = new();
    public RCSControllerProfile? ActiveProfile { get; set; }
    public bool HasUnsavedChanges { get; set; }

    private static string DataFilePath
    {
        get
        {
            // Each access also creates the folder if it is missing, so later reads and writes
            // never fail because the directory is absent.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, DataFileName);
        }
    }

    public RCSPreviewState PreviewState { get; } = new();

    public event EventHandler? ControllersChanged;
    public event EventHandler? InputUpdated;

    /// <summary>
    /// Keyed by hardware GUID string. A key that is missing reads as expanded.
    /// </summary>
    private readonly Dictionary<string, bool> _expandedStates = new();

    private RCSControllerManager()
    {
        // LoadActiveProfile looks up the stored id in Profiles, so the profiles must be loaded
        // first.
        LoadProfiles();
        LoadActiveProfile();
        LoadExpandedStates();
    }

    // ==================== Activation / Deactivation ====================

    public void Activate(DispatcherQueue dispatcherQueue)
    {
        _dispatcherQueue = dispatcherQueue;
        // When initialization fails, RefreshControllers leaves the list empty and hotplug polling
        // is skipped. The timer still ticks, and the preview receives no input.
        _sdlReady = SDL3Wrapper.Initialize();
        RefreshControllers();
        // A second Activate does not stack timers, because StartInputTimer returns when a timer
        // already exists.
        StartInputTimer();
    }

    public void Deactivate()
    {
        // Only the timer stops. Joystick handles stay open and the live controllers keep their
        // last state.
        StopInputTimer();
    }

    // ==================== Controller Discovery ====================

    public void RefreshControllers()
    {
        // Handles must be closed before the list is cleared, or they become unreachable. The
        // rebuild also discards mapping edits that were not saved: the active profile's stored
        // values are applied again, and anything it doesn't cover falls back to defaults.
        CloseAllHandles();
        _controllers.Clear();

        // Returning here also skips profile selection and the ControllersChanged event.
        if (!_sdlReady) return;

        // Pumping lets SDL update its device list before the ids are queried.
        SDL3Native.SDL_PumpEvents();

        var ids = SDL3Wrapper.GetJoystickIDs();
        foreach (var id in ids)
        {
            var handle = SDL3Wrapper.OpenJoystick(id);
            // A joystick that fails to open is left out entirely.
            if (handle == IntPtr.Zero) continue;

            var rawName = SDL3Wrapper.GetJoystickName(handle);
            var friendlyName = string.IsNullOrWhiteSpace(rawName) ? "Generic Controller" : rawName;
            // This key drives profile matching, saved settings lookup and the expanded flag for
            // the controller.
            var guid = BuildGuid(handle);

            var liveController = new RCSLiveController
            {
                HardwareGuid = guid,
                Name = friendlyName,
                JoystickHandle = handle,
                IsExpanded = GetControllerExpanded(guid)
            };

            int axisCount = SDL3Wrapper.GetNumAxes(handle);
            for (int a = 0; a < axisCount; a++)
            {
                liveController.Axes.Add(new RCSLiveAxis
                {
                    Index = a,
                    Name = RCSJoystickMap.GetAxisName(friendlyName, a)
                });
            }

            // Detect Xbox / PlayStation controllers to mark their trigger axes
            var lowerName = friendlyName.ToLowerInvariant();
            if (lowerName.Contains("xbox") || lowerName.Contains("xinput")
                || lowerName.Contains("dualsense") || lowerName.Contains("playstation") || lowerName.Contains("dualshock"))
            {
                // Axes 4 and 5 are flagged only if the device reports that many axes.
                if (liveController.Axes.Count > 4) liveController.Axes[4].IsTrigger = true;
                if (liveController.Axes.Count > 5) liveController.Axes[5].IsTrigger = true;
            }

            int buttonCount = SDL3Wrapper.GetNumButtons(handle);
            for (int b = 0; b < buttonCount; b++)
            {
                liveController.Buttons.Add(new RCSLiveButton
                {
                    Index = b,
                    Name = RCSJoystickMap.GetButtonName(friendlyName, b)
                });
            }

            _controllers.Add(liveController);
        }

        // Auto-select profile based on available controllers
        AutoSelectProfile();

        // Apply active profile settings to controllers
        if (ActiveProfile != null)
        {
            ApplyProfileToControllers(ActiveProfile);
        }

        // Raised after profile settings are applied, so listeners see final mappings.
        ControllersChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CloseAllHandles()
    {
        foreach (var c in _controllers)
        {
            if (c.JoystickHandle != IntPtr.Zero)
            {
                SDL3Wrapper.CloseJoystick(c.JoystickHandle);
                c.JoystickHandle = IntPtr.Zero;
            }
        }
    }

    public void PollHotplugEvents()
    {
        if (!_sdlReady) return;
        ProcessSDLHotplugEvents();
    }

    private void ProcessSDLHotplugEvents()
    {
        bool needsRefresh = false;
        // Drains the whole SDL queue and discards events that are not device events. Any number of
        // add or remove events leads to a single refresh.
        while (SDL3Wrapper.PollEvent(out var evt))
        {
            if (evt.type == SDL_EventType.SDL_EVENT_JOYSTICK_ADDED ||
                evt.type == SDL_EventType.SDL_EVENT_JOYSTICK_REMOVED ||
                evt.type == SDL_EventType.SDL_EVENT_GAMEPAD_ADDED ||
                evt.type == SDL_EventType.SDL_EVENT_GAMEPAD_REMOVED)
            {
                needsRefresh = true;
            }
        }
        if (needsRefresh) RefreshControllers();
    }

    // ==================== Auto-select Profile ====================

    private void AutoSelectProfile()
    {
        // A profile matches when each of its GUIDs is connected. For example, with A and B
        // connected, profiles {A} and {A,B} match, but {A,C} does not. A profile with no GUIDs
        // never matches.
        var currentGuids = new HashSet<string>(_controllers.Select(c => c.HardwareGuid));
        var activeGuids = new HashSet<string>(ActiveProfile?.AssociatedGuids ?? new List<string>());

        // If the active profile is fully compatible with the current hardware, keep it.
        if (activeGuids.Count > 0 && activeGuids.IsSubsetOf(currentGuids))
            return;

        // Find profiles that require ALL controllers currently connected
        var matching = Profiles
            .Where(p => p.AssociatedGuids.Count > 0 &&
                        p.AssociatedGuids.All(g => currentGuids.Contains(g)))
            .ToList();

        // With no match the active profile is cleared. With one match it is always made active and
        // saved. With several matches the current profile is kept if it is among them; otherwise
        // the last-used one is chosen, or else the first.
        switch (matching.Count)
        {
            case 0:
                // No profile matches all devices — clear active profile.
                // Do NOT auto-assign device GUIDs; the user must explicitly create/assign a profile.
                if (ActiveProfile != null)
                {
                    ActiveProfile = null;
                    SaveActiveProfile(); // persist the null so restart doesn't recover it
                }
                break;
            case 1:
                ActiveProfile = matching[0];
                SaveActiveProfile();
                break;
            default:
                if (ActiveProfile == null || !matching.Any(p => p.Id == ActiveProfile.Id))
                {
                    // Prefer last-used profile if it matches; otherwise first match
                    var storageData = ReadStorageData();
                    RCSControllerProfile? preferred = null;
                    // LastUsedProfileId survives a cleared active profile, because
                    // SaveActiveProfile only overwrites it with a non-null profile.
                    if (Guid.TryParse(storageData.LastUsedProfileId, out var lastId))
                        preferred = matching.FirstOrDefault(p => p.Id == lastId);
                    ActiveProfile = preferred ?? matching[0];
                    SaveActiveProfile();
                }
                break;
        }
    }

    // ==================== Input Timer ====================

    private void StartInputTimer()
    {
        if (_inputTimer != null) return;
        // A MinValue timestamp makes the first tick use a nominal 1/60 s step.
        _lastTickTime = DateTime.MinValue;
        _inputTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _inputTimer.Tick += OnInputTimerTick;
        _inputTimer.Start();
    }

    private void StopInputTimer()
    {
        _inputTimer?.Stop();
        _inputTimer = null;
        _lastTickTime = DateTime.MinValue;
    }

    private DateTime _lastTickTime = DateTime.MinValue;

    private void OnInputTimerTick(object? sender, object e)
    {
        var now = DateTime.UtcNow;
        double deltaSeconds = _lastTickTime == DateTime.MinValue
            ? 1.0 / 60.0
            : Math.Clamp((now - _lastTickTime).TotalSeconds, 0.001, 0.1);
        _lastTickTime = now;

        // Hotplug handling runs before input reads so that removed devices are not read this tick.
        // Without SDL there is nothing to poll.
        PollHotplugEvents();
        foreach (var c in _controllers)
            c.ReadInputs();

        // Uses the values read just above, so the preview reflects the current tick.
        UpdatePreviewState(deltaSeconds);
        InputUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void UpdatePreviewState(double deltaSeconds)
    {
        var state = PreviewState;
        // A pointer axis counts as mapped if an axis carries the action, or if both of its
        // opposing direction buttons are mapped. One button alone is not enough.
        state.IsMainXAxisMapped = IsActionMapped(RCSControllerAction.MainPointerHorizontal) ||
                                  (IsButtonMapped(RCSControllerAction.MainPointerLeft) &&
                                   IsButtonMapped(RCSControllerAction.MainPointerRight));
        state.IsMainYAxisMapped = IsActionMapped(RCSControllerAction.MainPointerVertical) ||
                                  (IsButtonMapped(RCSControllerAction.MainPointerUp) &&
                                   IsButtonMapped(RCSControllerAction.MainPointerDown));
        state.IsHorizontalAxisMapped = IsActionMapped(RCSControllerAction.HorizontalPointerAxis) ||
                                       (IsButtonMapped(RCSControllerAction.HorizontalPointerLeft) &&
                                        IsButtonMapped(RCSControllerAction.HorizontalPointerRight));

        double mainVelX = 0, mainVelY = 0, horizontalVel = 0;

        // Each matching input overwrites the velocity rather than adding to it. Later controllers
        // override earlier ones, and within a controller a pressed button overrides an axis
        // because buttons are read after axes. If both opposing buttons are pressed, the later one
        // in the list wins.
        foreach (var c in _controllers)
        {
            foreach (var a in c.Axes)
            {
                double val = a.IsInverted ? -a.Value : a.Value;
                // Inversion is applied before the dead-zone test, which uses the absolute value
                // and so treats both directions alike.
                if (Math.Abs(val) < DeadZone) val = 0;
                double velocity = val * a.Sensitivity * MaxVelocity;

                switch (a.MappedAction)
                {
                    case RCSControllerAction.MainPointerHorizontal: mainVelX = velocity; break;
                    case RCSControllerAction.MainPointerVertical: mainVelY = velocity; break;
                    case RCSControllerAction.HorizontalPointerAxis: horizontalVel = velocity; break;
                }
            }
            foreach (var b in c.Buttons)
            {
                if (!b.Pressed) continue;
                switch (b.MappedAction)
                {
                    case RCSControllerAction.MainPointerLeft: mainVelX = -ButtonVelocity; break;
                    case RCSControllerAction.MainPointerRight: mainVelX = ButtonVelocity; break;
                    case RCSControllerAction.MainPointerUp: mainVelY = -ButtonVelocity; break;
                    case RCSControllerAction.MainPointerDown: mainVelY = ButtonVelocity; break;
                    case RCSControllerAction.HorizontalPointerLeft: horizontalVel = -ButtonVelocity; break;
                    case RCSControllerAction.HorizontalPointerRight: horizontalVel = ButtonVelocity; break;
                }
            }
        }

        // The position builds up across ticks in PreviewState and is kept within these bounds.
        // Positive Y velocity, such as from the down button, increases Y.
        state.MainPointerX = Math.Clamp(state.MainPointerX + mainVelX * deltaSeconds, 5, 95);
        state.MainPointerY = Math.Clamp(state.MainPointerY + mainVelY * deltaSeconds, 8, 92);
        state.HorizontalPointer = Math.Clamp(state.HorizontalPointer + horizontalVel * deltaSeconds, 4, 96);
    }

    /// <summary>
    /// Reads the devices without the timer. It handles no hotplug events, does not update the
    /// preview and raises no event.
    /// </summary>
    public void UpdateInputState()
    {
        if (!_sdlReady || _controllers.Count == 0) return;
        SDL3Native.SDL_PumpEvents();
        foreach (var c in _controllers)
            c.ReadInputs();
    }

    /// <summary>
    /// Uses the values from the last ReadInputs call and does not read devices itself. With no
    /// active profile it returns zeros, even when mappings exist.
    /// </summary>
    public (double mainX, double mainY, double horizontal) GetCurrentInput()
    {
        if (ActiveProfile == null || _controllers.Count == 0) return (0, 0, 0);
        double x = 0, y = 0, h = 0;
        foreach (var c in _controllers)
        {
            foreach (var a in c.Axes)
            {
                double val = a.IsInverted ? -a.Value : a.Value;
                if (Math.Abs(val) < DeadZone) val = 0;
                // Scaled only by sensitivity, not by MaxVelocity. For example, a vertical axis at
                // 0.6 with sensitivity 1.5 yields y = -0.9, because vertical axes are negated so
                // that up is positive. Buttons give exactly ±1.
                double result = val * a.Sensitivity;
                switch (a.MappedAction)
                {
                    case RCSControllerAction.MainPointerHorizontal: x = result; break;
                    case RCSControllerAction.MainPointerVertical: y = -result; break;
                    case RCSControllerAction.HorizontalPointerAxis: h = result; break;
                }
            }
            foreach (var b in c.Buttons)
            {
                if (!b.Pressed) continue;
                switch (b.MappedAction)
                {
                    case RCSControllerAction.MainPointerLeft: x = -1; break;
                    case RCSControllerAction.MainPointerRight: x = 1; break;
                    case RCSControllerAction.MainPointerUp: y = 1; break;
                    case RCSControllerAction.MainPointerDown: y = -1; break;
                    case RCSControllerAction.HorizontalPointerLeft: h = -1; break;
                    case RCSControllerAction.HorizontalPointerRight: h = 1; break;
                }
            }
        }
        return (x, y, h);
    }

    // ==================== Profile Management ====================

    public void LoadProfiles()
    {
        try
        {
            // A missing file leaves Profiles unchanged: the empty list at construction, or the
            // current list on a later call.
            if (File.Exists(DataFilePath))
            {
                var json = File.ReadAllText(DataFilePath);
                var data = JsonSerializer.Deserialize<RCSStorageData>(json);
                Profiles = data?.Profiles ?? new List<RCSControllerProfile>();
            }
            // A successful load clears the flag, so saving is possible again.
            _storageUnreadable = false;
        }
        catch
        {
            Profiles = new List<RCSControllerProfile>();
            // An unreadable file is copied to a .bak file, replacing any earlier backup. Saving is
            // blocked only if this copy also fails.
            try { File.Copy(DataFilePath, DataFilePath + ".bak", true); }
            catch { _storageUnreadable = true; }
        }
    }

    public void SaveProfiles()
    {
        if (_storageUnreadable) return;
        try
        {
            // Reads the file first so that the active id, last-used id and expanded flags are
            // kept, and replaces only the profile list. Write errors are swallowed without
            // feedback.
            var data = ReadStorageData();
            data.Profiles = Profiles;
            var json = JsonSerializer.Serialize(data);
            File.WriteAllText(DataFilePath, json);
        }
        catch { }
    }

    public void CreateProfile(string name)
    {
        // Captures the current live mappings and the GUIDs of every connected controller. The
        // profile becomes active without being reapplied, since it already matches the live state.
        var profile = new RCSControllerProfile
        {
            Name = name,
            ControllerSettings = _controllers.Select(SnapshotController).ToList(),
            AssociatedGuids = _controllers.Select(c => c.HardwareGuid).ToList()
        };
        Profiles.Add(profile);
        SaveProfiles();
        ActiveProfile = profile;
        SaveActiveProfile();
    }

    public void LoadProfile(RCSControllerProfile profile)
    {
        ActiveProfile = profile;
        // Controllers or input indexes that have no saved entry keep their current mappings.
        ApplyProfileToControllers(profile);
        HasUnsavedChanges = false;
        SaveActiveProfile();
    }

    public void SaveProfileChanges()
    {
        if (ActiveProfile is null) return;
        // Only an active profile that is also in Profiles, found by Id, can be saved this way.
        int idx = Profiles.FindIndex(p => p.Id == ActiveProfile.Id);
        if (idx < 0) return;

        // Both lists are replaced with the controllers connected right now. A profile saved while
        // one of its devices is unplugged loses that device's GUID and settings.
        ActiveProfile.ControllerSettings = _controllers.Select(SnapshotController).ToList();
        ActiveProfile.AssociatedGuids = _controllers.Select(c => c.HardwareGuid).ToList();
        Profiles[idx] = ActiveProfile;
        SaveProfiles();
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Same steps as CreateProfile, but the new profile is returned to the caller.
    /// </summary>
    public RCSControllerProfile SaveAsNewProfile(string name)
    {
        var profile = new RCSControllerProfile
        {
            Name = name,
            ControllerSettings = _controllers.Select(SnapshotController).ToList(),
            AssociatedGuids = _controllers.Select(c => c.HardwareGuid).ToList()
        };
        Profiles.Add(profile);
        SaveProfiles();
        ActiveProfile = profile;
        SaveActiveProfile();
        return profile;
    }

    public void DeleteProfile(RCSControllerProfile profile)
    {
        Profiles.RemoveAll(p => p.Id == profile.Id);
        // The cleared active id is persisted before the profile list is written.
        if (ActiveProfile?.Id == profile.Id)
        {
            ActiveProfile = null;
            SaveActiveProfile();
        }
        SaveProfiles();
    }

    public void RenameProfile(RCSControllerProfile profile, string newName)
    {
        int idx = Profiles.FindIndex(p => p.Id == profile.Id);
        if (idx >= 0)
        {
            Profiles[idx].Name = newName;
            // ActiveProfile is matched by Id, so a separate object with the same Id is renamed
            // too.
            if (ActiveProfile?.Id == profile.Id) ActiveProfile.Name = newName;
            SaveProfiles();
        }
    }

    public bool IsProfileFullyCompatible(RCSControllerProfile profile)
    {
        var connected = new HashSet<string>(_controllers.Select(c => c.HardwareGuid));
        // A profile with no GUIDs is never reported as compatible.
        return profile.AssociatedGuids.All(g => connected.Contains(g)) && profile.AssociatedGuids.Count > 0;
    }

    private void ApplyProfileToControllers(RCSControllerProfile profile)
    {
        foreach (var c in _controllers)
        {
            // Settings are matched first by controller GUID and then by axis or button index.
            var settings = profile.ControllerSettings
                .FirstOrDefault(s => s.HardwareGuid == c.HardwareGuid);
            if (settings is null) continue;

            foreach (var axis in c.Axes)
            {
                var saved = settings.Axes.FirstOrDefault(a => a.Index == axis.Index);
                if (saved is null) continue;
                axis.MappedAction = saved.MappedAction;
                axis.IsInverted = saved.IsInverted;
                axis.Sensitivity = saved.Sensitivity;
            }
            foreach (var btn in c.Buttons)
            {
                var saved = settings.Buttons.FirstOrDefault(b => b.Index == btn.Index);
                if (saved is null) continue;
                btn.MappedAction = saved.MappedAction;
            }
        }
    }

    /// <summary>
    /// Copies each value into new setting objects, so later edits to the live controllers do not
    /// change a stored profile until the next snapshot.
    /// </summary>
    private static RCSControllerInputSettings SnapshotController(RCSLiveController c) =>
        new()
        {
            HardwareGuid = c.HardwareGuid,
            Name = c.Name,
            Axes = c.Axes.Select(a => new RCSAxisSetting
            {
                Index = a.Index,
                Name = a.Name,
                IsInverted = a.IsInverted,
                Sensitivity = a.Sensitivity,
                MappedAction = a.MappedAction
            }).ToList(),
            Buttons = c.Buttons.Select(b => new RCSButtonSetting
            {
                Index = b.Index,
                Name = b.Name,
                MappedAction = b.MappedAction
            }).ToList()
        };

    // ==================== Persistence ====================

    private void SaveActiveProfile()
    {
        if (_storageUnreadable) return;
        try
        {
            var data = ReadStorageData();
            // Written as null when no profile is active, while LastUsedProfileId keeps its earlier
            // value.
            data.ActiveProfileId = ActiveProfile?.Id.ToString();
            if (ActiveProfile != null)
                data.LastUsedProfileId = ActiveProfile.Id.ToString();
            var json = JsonSerializer.Serialize(data);
            File.WriteAllText(DataFilePath, json);
        }
        catch { }
    }

    private void LoadActiveProfile()
    {
        try
        {
            if (!File.Exists(DataFilePath)) return;
            var json = File.ReadAllText(DataFilePath);
            var data = JsonSerializer.Deserialize<RCSStorageData>(json);
            if (Guid.TryParse(data?.ActiveProfileId, out var id))
            {
                // An id that matches no loaded profile leaves ActiveProfile null.
                ActiveProfile = Profiles.FirstOrDefault(p => p.Id == id);
            }
        }
        catch { }
    }

    private void LoadExpandedStates()
    {
        try
        {
            // ReadStorageData returns empty data on any read failure, so this starts with no
            // stored flags in that case.
            var data = ReadStorageData();
            _expandedStates.Clear();
            foreach (var kv in data.ExpandedStates)
            {
                _expandedStates[kv.Key] = kv.Value;
            }
        }
        catch { }
    }

    private void SaveExpandedStates()
    {
        if (_storageUnreadable) return;
        try
        {
            var data = ReadStorageData();
            data.ExpandedStates = new Dictionary<string, bool>(_expandedStates);
            var json = JsonSerializer.Serialize(data);
            File.WriteAllText(DataFilePath, json);
        }
        catch { }
    }

    public bool GetControllerExpanded(string guid)
    {
        return _expandedStates.TryGetValue(guid, out var expanded) ? expanded : true;
    }

    public void SetControllerExpanded(string guid, bool expanded)
    {
        // Every toggle rewrites the whole file after reading it first, which keeps the other
        // sections.
        _expandedStates[guid] = expanded;
        SaveExpandedStates();
    }

    /// <summary>
    /// Never throws. A missing file, unparsable JSON or a literal null all give fresh empty storage
    /// data.
    /// </summary>
    private RCSStorageData ReadStorageData()
    {
        try
        {
            if (File.Exists(DataFilePath))
            {
                var json = File.ReadAllText(DataFilePath);
                return JsonSerializer.Deserialize<RCSStorageData>(json) ?? new RCSStorageData();
            }
        }
        catch { }
        return new RCSStorageData();
    }

    // ==================== Mapping Helpers ====================

    public bool IsActionMapped(RCSControllerAction action)
    {
        // Checks axes only. IsButtonMapped below checks buttons only.
        return _controllers.Any(c => c.Axes.Any(a => a.MappedAction == action));
    }

    public bool IsButtonMapped(RCSControllerAction action)
    {
        return _controllers.Any(c => c.Buttons.Any(b => b.MappedAction == action));
    }

    /// <summary>
    /// Unassigns every axis and button whose action is in the new action's conflict set. Nothing is
    /// saved and HasUnsavedChanges is not set.
    /// </summary>
    public void ClearConflicts(RCSControllerAction newAction)
    {
        var conflicts = newAction.GetConflicts();
        foreach (var c in _controllers)
        {
            foreach (var a in c.Axes.Where(a => conflicts.Contains(a.MappedAction)))
                a.MappedAction = RCSControllerAction.Unassigned;
            foreach (var b in c.Buttons.Where(b => conflicts.Contains(b.MappedAction)))
                b.MappedAction = RCSControllerAction.Unassigned;
        }
    }

    /// <summary>
    /// Intended to run before the action is given to an axis, so at most one axis holds it. The
    /// Unassigned guard keeps unmapped axes as they are.
    /// </summary>
    public void ClearDuplicateAxisAction(RCSControllerAction action)
    {
        if (action == RCSControllerAction.Unassigned) return;

        foreach (var c in _controllers)
        {
            foreach (var a in c.Axes.Where(a => a.MappedAction == action))
                a.MappedAction = RCSControllerAction.Unassigned;
        }
    }

    public void ClearDuplicateButtonAction(RCSControllerAction action)
    {
        if (action == RCSControllerAction.Unassigned) return;

        foreach (var c in _controllers)
        {
            foreach (var b in c.Buttons.Where(b => b.MappedAction == action))
                b.MappedAction = RCSControllerAction.Unassigned;
        }
    }

    public string? GetAxisMappingInfo(RCSControllerAction action)
    {
        foreach (var c in _controllers)
        {
            foreach (var a in c.Axes)
            {
                // The conflict test runs in both directions, and only the first matching axis is
                // reported, as "axis in controller".
                if (a.MappedAction.GetConflicts().Contains(action) || action.GetConflicts().Contains(a.MappedAction))
                    return $"{a.Name} in {c.Name}";
            }
        }
        return null;
    }

    public string? GetButtonMappingInfo(RCSControllerAction action)
    {
        var results = new List<string>();
        foreach (var c in _controllers)
        {
            foreach (var b in c.Buttons)
            {
                // Unlike the axis version, this checks conflicts in one direction only and
                // collects every match, joined with commas.
                if (action.GetConflicts().Contains(b.MappedAction))
                    results.Add($"{b.Name} in {c.Name}");
            }
        }
        return results.Count > 0 ? string.Join(", ", results) : null;
    }

    // ==================== Helpers ====================

    private static string BuildGuid(IntPtr joystickHandle)
    {
        // The SDL GUID describes a device type, so two identical controllers can produce the same
        // string and share profile settings and the expanded flag. The fallback uses the SDL
        // instance id, which SDL assigns per connection, so that key can change after a reconnect.
        string sdlGuid = SDL3Wrapper.GetJoystickGUIDString(joystickHandle);
        if (!string.IsNullOrEmpty(sdlGuid)) return sdlGuid;
        return $"device_{SDL3Native.SDL_GetJoystickID(joystickHandle)}";
    }
}
