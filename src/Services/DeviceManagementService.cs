/*
 * Registers, deactivates and lists this install's device for the signed-in user through the
 * functions gateway, turning its JSON payloads into DeviceOperationResult and RegisteredDevice
 * objects. A registration that the server reports as active starts a polling timer, first after 2
 * seconds and then every 60 seconds, that lists devices and watches the currentDeviceActive flag.
 * When that flag changes to false, the handler stops polling, signs out, sets the authentication
 * gate reason and raises DeviceDeactivated. The timer, watched uid and last seen flag are changed
 * under _stateLock, and an Interlocked flag keeps the deactivation handler from running twice at
 * once.
 */
using System.Text.Json;

namespace AFOQTTBASPrep.Services;

public sealed class DeviceManagementService
{
    /// <summary>
    /// Outcome of a register or deactivate call; Fail leaves CurrentDeviceActive false, and Success
    /// leaves the error and cooldown fields null or zero.
    /// </summary>
    public sealed class DeviceOperationResult
    {
        public bool IsSuccess { get; init; }
        public string Status { get; init; } = "";
        public bool CurrentDeviceActive { get; init; }
        public int ActiveDeviceCount { get; init; }
        public int MaxDevices { get; init; }
        public string? ErrorCode { get; init; }
        public string? UserMessage { get; init; }
        /// <summary>
        /// Passed through exactly as the server sent it; it is not parsed into a DateTime here.
        /// </summary>
        public string? CooldownExpiresAtIso { get; init; }
        public int CooldownMinutesRemaining { get; init; }

        public static DeviceOperationResult Success(
            string status,
            bool active,
            int count,
            int max)
            => new()
            {
                IsSuccess = true,
                Status = status,
                CurrentDeviceActive = active,
                ActiveDeviceCount = count,
                MaxDevices = max
            };

        public static DeviceOperationResult Fail(
            string status,
            string code,
            string userMessage,
            int count = 0,
            int max = 0,
            string? cooldownExpiresAtIso = null,
            int cooldownMinutesRemaining = 0)
            => new()
            {
                IsSuccess = false,
                Status = status,
                ErrorCode = code,
                UserMessage = userMessage,
                ActiveDeviceCount = count,
                MaxDevices = max,
                CooldownExpiresAtIso = cooldownExpiresAtIso,
                CooldownMinutesRemaining = cooldownMinutesRemaining
            };
    }

    /// <summary>
    /// One entry from the listDevices payload, built by GetRegisteredDevicesAsync.
    /// </summary>
    public sealed class RegisteredDevice
    {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "Unknown Device";
        public string Platform { get; init; } = "Unknown";
        public string? DeviceModel { get; init; }
        public string? OsVersion { get; init; }
        public string? AppVersion { get; init; }
        public DateTime? LastActiveUtc { get; init; }
        public DateTime? RegisteredAtUtc { get; init; }
        public bool IsActive { get; init; }
        public bool IsCurrentDevice { get; init; }
    }

    public static DeviceManagementService Instance => Singleton.Value;

    /// <summary>
    /// Read again on each access and compared ordinally, so case differences count as a different
    /// device.
    /// </summary>
    public string CurrentDeviceId => UserDocumentService.Instance.GetOrCreateInstallDeviceId();

    public event Action? DeviceDeactivated;

    private static readonly Lazy<DeviceManagementService> Singleton = new(() => new DeviceManagementService());
    private readonly object _stateLock = new();
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Null means no usable reading since polling started, so a first reading of false still counts
    /// as a change and triggers deactivation handling.
    /// </summary>
    private bool? _previousCurrentDeviceActive;
    private string? _watchingUid;
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange in
    /// HandleCurrentDeviceDeactivatedAsync.
    /// </summary>
    private int _isHandlingCurrentDeviceDeactivation;

    private DeviceManagementService()
    {
    }

    /// <summary>
    /// Register (or activate) this device.
    /// The server reports when the device limit is reached or a removal cooldown is active.
    /// </summary>
    public async Task<DeviceOperationResult> RegisterDeviceAsync()
    {
        var auth = AuthService.Instance;

        // Anonymous or blank-uid sessions fail at once without any network call.
        if (auth.IsAnonymous || string.IsNullOrWhiteSpace(auth.CurrentUid))
        {
            return DeviceOperationResult.Fail(
                "not_signed_in",
                "not_signed_in",
                "Please sign in to register this device.");
        }

        var request = new Dictionary<string, object?>
        {
            ["deviceId"] = CurrentDeviceId,
            ["deviceName"] = ResolveDeviceFriendlyName(),
            ["platform"] = "Windows",
            ["deviceModel"] = ResolveDeviceModel(),
            ["osVersion"] = Environment.OSVersion.VersionString,
            ["appVersion"] = ResolveAppVersion()
        };

        var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
            "registerDevice",
            request,
            includeAuthToken: true).ConfigureAwait(false);

        // A transport failure or missing payload uses the gateway's own code and message when
        // present, otherwise the defaults shown.
        if (!response.IsSuccess || !response.Payload.HasValue)
        {
            return DeviceOperationResult.Fail(
                "error",
                response.ErrorCode ?? "register_failed",
                response.ErrorMessage ?? "Unable to register this device.");
        }

        var payload = response.Payload.Value;
        var status = TryGetString(payload, "status") ?? "";
        // Missing or wrongly typed fields fall back to these defaults: active true, count 0, limit
        // 3.
        var active = TryGetBool(payload, "currentDeviceActive", true);
        var activeCount = TryGetInt(payload, "activeDeviceCount", 0);
        var maxDevices = TryGetInt(payload, "maxDevices", 3);

        // Status is checked before the active flag, so limit_reached and cooldown_active fail even
        // when currentDeviceActive is true or absent.
        if (status == "limit_reached")
        {
            return DeviceOperationResult.Fail(
                "limit_reached",
                "device_limit_reached",
                $"You have reached your {maxDevices}-device limit. Deactivate a device to continue.",
                activeCount,
                maxDevices);
        }

        if (status == "cooldown_active")
        {
            var cooldownExpires = TryGetString(payload, "cooldownExpiresAt");
            var minutesRemaining = TryGetInt(payload, "cooldownMinutesRemaining", 0);
            return DeviceOperationResult.Fail(
                "cooldown_active",
                "device_cooldown_active",
                "This device was recently removed from your account. Wait for cooldown to finish before signing in again.",
                activeCount,
                maxDevices,
                cooldownExpires,
                minutesRemaining);
        }

        // Only an active registration starts polling; any other status reaches the
        // register_unknown failure below.
        if (active)
        {
            await StartDeactivationListenerAsync().ConfigureAwait(false);
            return DeviceOperationResult.Success(status, true, activeCount, maxDevices);
        }

        return DeviceOperationResult.Fail(
            status,
            "register_unknown",
            "Device registration did not succeed.",
            activeCount,
            maxDevices);
    }

    /// <summary>
    /// Deactivate a device (local sign-out or remote kick).
    /// </summary>
    public async Task<DeviceOperationResult> DeactivateDeviceAsync(string deviceId)
    {
        var auth = AuthService.Instance;
        if (auth.IsAnonymous || string.IsNullOrWhiteSpace(auth.CurrentUid))
        {
            return DeviceOperationResult.Fail("not_signed_in", "not_signed_in", "Please sign in first.");
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return DeviceOperationResult.Fail("invalid_device", "invalid_device", "Missing device id.");
        }

        // The reason sent depends only on whether the target id matches this install's id,
        // compared case-sensitively.
        var reason = string.Equals(deviceId, CurrentDeviceId, StringComparison.Ordinal)
            ? "local_sign_out"
            : "remote_kick";

        var request = new Dictionary<string, object?>
        {
            ["deviceId"] = deviceId,
            ["deactivationReason"] = reason
        };

        var response = await WindowsFunctionsGatewayService.Instance.PostAsync(
            "deactivateDevice",
            request,
            includeAuthToken: true).ConfigureAwait(false);

        if (!response.IsSuccess || !response.Payload.HasValue)
        {
            return DeviceOperationResult.Fail(
                "error",
                response.ErrorCode ?? "deactivate_failed",
                response.ErrorMessage ?? "Unable to deactivate device.");
        }

        var payload = response.Payload.Value;
        var activeCount = TryGetInt(payload, "activeDeviceCount", 0);
        var maxDevices = TryGetInt(payload, "maxDevices", 3);

        // CurrentDeviceActive is reported false here whichever device was deactivated, local or
        // remote.
        return DeviceOperationResult.Success("deactivated", false, activeCount, maxDevices);
    }

    /// <summary>
    /// Get all registered devices for the signed-in user.
    /// </summary>
    public async Task<IReadOnlyList<RegisteredDevice>> GetRegisteredDevicesAsync(string? uid = null)
    {
        // Any failure returns an empty list, which callers cannot tell apart from an account with
        // no devices.
        var response = await WindowsFunctionsGatewayService.Instance.ListDevicesAsync(CurrentDeviceId).ConfigureAwait(false);
        if (!response.IsSuccess || !response.Payload.HasValue)
        {
            return Array.Empty<RegisteredDevice>();
        }

        var devices = new List<RegisteredDevice>();
        var payload = response.Payload.Value;
        if (payload.TryGetProperty("devices", out var devicesElement) && devicesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in devicesElement.EnumerateArray())
            {
                var deviceId = TryGetString(item, "deviceId") ?? string.Empty;
                // Entries without a usable deviceId are dropped instead of being shown with a
                // blank id.
                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    continue;
                }

                devices.Add(new RegisteredDevice
                {
                    DeviceId = deviceId,
                    DeviceName = TryGetString(item, "deviceName") ?? "Unknown Device",
                    Platform = TryGetString(item, "platform") ?? "Unknown",
                    DeviceModel = TryGetString(item, "deviceModel"),
                    OsVersion = TryGetString(item, "osVersion"),
                    AppVersion = TryGetString(item, "appVersion"),
                    LastActiveUtc = TryGetIsoUtc(item, "lastActive"),
                    RegisteredAtUtc = TryGetIsoUtc(item, "registeredAt"),
                    IsActive = TryGetBool(item, "isActive", true),
                    IsCurrentDevice = string.Equals(deviceId, CurrentDeviceId, StringComparison.Ordinal)
                });
            }
        }

        return devices;
    }

    public Task StartDeactivationListenerAsync()
    {
        lock (_stateLock)
        {
            var auth = AuthService.Instance;
            if (auth.IsAnonymous || string.IsNullOrWhiteSpace(auth.CurrentUid))
            {
                StopDeactivationListenerInternal();
                return Task.CompletedTask;
            }

            // Polling for the same uid is left running; a different uid restarts the timer with
            // fresh state.
            if (_pollTimer != null &&
                string.Equals(_watchingUid, auth.CurrentUid, StringComparison.Ordinal))
            {
                return Task.CompletedTask;
            }

            StopDeactivationListenerInternal();
            _watchingUid = auth.CurrentUid;
            _previousCurrentDeviceActive = null;
            // The callback discards the returned task, so ticks do not wait for each other to
            // finish.
            _pollTimer = new System.Threading.Timer(_ => _ = PollOnceAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60));
        }

        return Task.CompletedTask;
    }

    public void StopDeactivationListener()
    {
        lock (_stateLock)
        {
            StopDeactivationListenerInternal();
        }
    }

    /// <summary>
    /// Callers hold _stateLock; both public entry points take it before calling. Errors from
    /// stopping or disposing the timer are ignored, and the fields are cleared either way.
    /// </summary>
    private void StopDeactivationListenerInternal()
    {
        try
        {
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _pollTimer?.Dispose();
        }
        catch
        {
        }

        _pollTimer = null;
        _watchingUid = null;
        _previousCurrentDeviceActive = null;
    }

    private async Task PollOnceAsync()
    {
        try
        {
            var auth = AuthService.Instance;
            if (auth.IsAnonymous || string.IsNullOrWhiteSpace(auth.CurrentUid))
            {
                // Signing out while polling stops the timer on the next tick.
                StopDeactivationListener();
                return;
            }

            var response = await WindowsFunctionsGatewayService.Instance.ListDevicesAsync(CurrentDeviceId).ConfigureAwait(false);
            if (!response.IsSuccess || !response.Payload.HasValue)
            {
                // A failed listing skips this tick and leaves the previous reading as it was.
                return;
            }

            var payload = response.Payload.Value;
            bool? currentDeviceActive = null;
            // Anything other than a JSON true or false leaves null, which also resets the stored
            // reading to null.
            if (payload.TryGetProperty("currentDeviceActive", out var activeElement))
            {
                if (activeElement.ValueKind == JsonValueKind.True)
                {
                    currentDeviceActive = true;
                }
                else if (activeElement.ValueKind == JsonValueKind.False)
                {
                    currentDeviceActive = false;
                }
            }

            var previous = _previousCurrentDeviceActive;
            _previousCurrentDeviceActive = currentDeviceActive;
            // Handling fires only on a change to false. Readings true then false fire; false then
            // false does not; false, null, false fires a second time.
            if (currentDeviceActive == false && previous != false)
            {
                // Started without awaiting, so this tick ends right away.
                _ = HandleCurrentDeviceDeactivatedAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task HandleCurrentDeviceDeactivatedAsync()
    {
        // Exchange returns the old value; 1 means another call is already handling deactivation.
        if (Interlocked.Exchange(ref _isHandlingCurrentDeviceDeactivation, 1) == 1)
        {
            return;
        }

        try
        {
            // Stopping first keeps later ticks from detecting the same deactivation while sign-out
            // runs.
            StopDeactivationListener();

            try
            {
                // The sign-out result is discarded and its exceptions swallowed, so the gate
                // reason and the event still run.
                _ = (await AuthService.Instance.SignOutAsync().ConfigureAwait(false)).IsSuccess;
            }
            catch (Exception)
            {
            }

            try
            {
                AuthService.Instance.SetAuthenticationGateReason("deviceDeactivated");
            }
            catch
            {
            }

            try
            {
                // Subscriber exceptions are caught so the flag below is still reset.
                DeviceDeactivated?.Invoke();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Resetting the flag lets a later deactivation be handled again.
            Interlocked.Exchange(ref _isHandlingCurrentDeviceDeactivation, 0);
        }
    }

    private static string? TryGetString(JsonElement element, string key)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var item))
        {
            return null;
        }

        // Non-string values come back as raw JSON text, so a number 5 becomes "5".
        return item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
    }

    private static bool TryGetBool(JsonElement element, string key, bool defaultValue)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var item))
        {
            return defaultValue;
        }

        if (item.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (item.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        return defaultValue;
    }

    private static int TryGetInt(JsonElement element, string key, int defaultValue = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out var item))
        {
            return defaultValue;
        }

        // Fractional or out-of-range numbers fail TryGetInt32 and fall to the default; numeric
        // strings such as "3" are parsed.
        if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var n))
        {
            return n;
        }

        if (item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), out var parsed))
        {
            return parsed;
        }

        return defaultValue;
    }

    private static DateTime? TryGetIsoUtc(JsonElement element, string key)
    {
        var value = TryGetString(element, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A timestamp without an offset is taken as UTC; one with an offset such as +02:00 is
        // shifted back two hours to UTC.
        if (!DateTime.TryParse(
            value,
            null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed))
        {
            return null;
        }

        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Uses the machine name, or "Windows PC" when it is blank or cannot be read.
    /// </summary>
    private static string ResolveDeviceFriendlyName()
    {
        try
        {
            var machine = Environment.MachineName;
            return string.IsNullOrWhiteSpace(machine)
                ? "Windows PC"
                : machine;
        }
        catch
        {
            return "Windows PC";
        }
    }

    /// <summary>
    /// The model field also reports the machine name, with "Windows" only when reading it throws.
    /// </summary>
    private static string ResolveDeviceModel()
    {
        try
        {
            return Environment.MachineName;
        }
        catch
        {
            return "Windows";
        }
    }

    private static string ResolveAppVersion()
    {
        try
        {
            // Uses the executing assembly's version, or "0.0.0" when it has none or reflection
            // throws.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }
}
