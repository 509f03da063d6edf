/*
 * Keeps one shared snapshot of the machine's network state and raises `PropertyChanged` when any
 * part of it changes. Each refresh first asks Windows connectivity whether internet access exists.
 * If it does, the code scans the adapters that are up and not loopback, and takes the fastest one
 * as the connection type. A quality grade is then derived from that type and its speed. Refreshes
 * run once at construction and again whenever the system reports an availability or address
 * change. Because of this, change notifications can come from whichever thread raised those system
 * events.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Centralized network condition monitor that estimates connection quality
/// based on available network interfaces and their speeds.
/// </summary>
public sealed class NetworkConditionMonitor : INotifyPropertyChanged
{
    /// <summary>
    /// `Lazy&lt;T&gt;` in its default mode builds the instance once, even when several threads ask
    /// for it at the same time. That means the system events are subscribed only once.
    /// </summary>
    private static readonly Lazy<NetworkConditionMonitor> Singleton = new(() => new NetworkConditionMonitor());

    public static NetworkConditionMonitor Instance => Singleton.Value;

    private bool _isNetworkAvailable;
    private NetworkConnectionType _connectionType;
    private NetworkQuality _networkQuality;
    private bool _isMeteredConnection;

    public event PropertyChangedEventHandler? PropertyChanged;

    private NetworkConditionMonitor()
    {
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        RefreshNetworkStatus();
    }

    public bool IsNetworkAvailable
    {
        get => _isNetworkAvailable;
        private set => SetProperty(ref _isNetworkAvailable, value);
    }

    public NetworkConnectionType ConnectionType
    {
        get => _connectionType;
        private set => SetProperty(ref _connectionType, value);
    }

    public NetworkQuality NetworkQuality
    {
        get => _networkQuality;
        private set => SetProperty(ref _networkQuality, value);
    }

    public bool IsMeteredConnection
    {
        get => _isMeteredConnection;
        private set => SetProperty(ref _isMeteredConnection, value);
    }

    /// <summary>
    /// This property is computed rather than stored, so every path in `RefreshNetworkStatus` raises
    /// its change by hand.
    /// </summary>
    public string NetworkStatusMessage
    {
        get
        {
            if (!IsNetworkAvailable)
                return "No network connection";

            return NetworkQuality switch
            {
                NetworkQuality.Excellent => $"Connected via {ConnectionType} (Excellent)",
                NetworkQuality.Good => $"Connected via {ConnectionType} (Good)",
                NetworkQuality.Fair => $"Connected via {ConnectionType} (Fair)",
                NetworkQuality.Poor => $"Connected via {ConnectionType} (Poor)",
                _ => $"Connected via {ConnectionType}"
            };
        }
    }

    public void RefreshNetworkStatus()
    {
        try
        {
            // When there is no internet, the adapter scan is skipped and every value is reset to
            // None.
            IsNetworkAvailable = DetectInternetAvailability();

            if (!IsNetworkAvailable)
            {
                ConnectionType = NetworkConnectionType.None;
                NetworkQuality = NetworkQuality.None;
                IsMeteredConnection = false;
                OnPropertyChanged(nameof(NetworkStatusMessage));
                return;
            }

            DetectConnectionTypeAndQuality();
            OnPropertyChanged(nameof(NetworkStatusMessage));
        }
        catch (Exception)
        {
            // A failure anywhere reports the network as unavailable with Unknown details. The
            // status message then reads "No network connection".
            IsNetworkAvailable = false;
            ConnectionType = NetworkConnectionType.Unknown;
            NetworkQuality = NetworkQuality.Unknown;
            IsMeteredConnection = false;
            OnPropertyChanged(nameof(NetworkStatusMessage));
        }
    }

    private static bool DetectInternetAvailability()
    {
        try
        {
            var profile = global::Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            // Only full internet access counts as available; local-only or constrained
            // connectivity is treated as unavailable.
            return profile is not null &&
                   profile.GetNetworkConnectivityLevel() == global::Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            // If the Windows connectivity call throws, this fallback is used instead. It only
            // reports whether any adapter is usable, not whether the internet can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }

    private void DetectConnectionTypeAndQuality()
    {
        try
        {
            var activeType = NetworkConnectionType.Unknown;
            // Speed starts at 0 and the comparison below is strict, so an adapter reporting 0 or a
            // negative speed is never chosen. If no adapter reports a positive speed, the type
            // stays Unknown and so does the quality.
            long highestSpeed = 0;
            bool foundMetered = false;

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var interfaceType = DetermineInterfaceType(nic);

                // Ties keep the first adapter found. For example, Ethernet at 1,000,000,000 bits/s
                // together with Wi-Fi at 300,000,000 gives Ethernet.
                if (nic.Speed > highestSpeed)
                {
                    highestSpeed = nic.Speed;
                    activeType = interfaceType;
                }

                // Metered is set if any active adapter looks mobile, even when a faster adapter is
                // the one chosen.
                if (interfaceType == NetworkConnectionType.Mobile)
                    foundMetered = true;
            }

            // Each assignment goes through `SetProperty`, so only values that actually change
            // raise events.
            ConnectionType = activeType;
            IsMeteredConnection = foundMetered;
            NetworkQuality = EstimateNetworkQuality(activeType, highestSpeed);
        }
        catch (Exception)
        {
            ConnectionType = NetworkConnectionType.Unknown;
            NetworkQuality = NetworkQuality.Unknown;
            IsMeteredConnection = false;
        }
    }

    /// <summary>
    /// Order matters: type-based Ethernet comes first, so a wired adapter whose description
    /// mentions "wireless" is still Ethernet. Wi-Fi is checked before Mobile. Name and description
    /// matches are lowercase substring matches.
    /// </summary>
    private static NetworkConnectionType DetermineInterfaceType(NetworkInterface networkInterface)
    {
        var type = networkInterface.NetworkInterfaceType;
        var name = networkInterface.Name.ToLowerInvariant();
        var description = networkInterface.Description.ToLowerInvariant();

        if (type is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet)
        {
            return NetworkConnectionType.Ethernet;
        }

        if (type == NetworkInterfaceType.Wireless80211
            || name.Contains("wi-fi")
            || name.Contains("wifi")
            || name.Contains("wireless")
            || description.Contains("wi-fi")
            || description.Contains("wireless")
            || description.Contains("802.11"))
        {
            return NetworkConnectionType.WiFi;
        }

        if (type is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2
            || name.Contains("cellular")
            || name.Contains("mobile")
            || name.Contains("lte")
            || name.Contains("4g")
            || name.Contains("5g")
            || description.Contains("cellular")
            || description.Contains("mobile"))
        {
            return NetworkConnectionType.Mobile;
        }

        return NetworkConnectionType.Other;
    }

    /// <summary>
    /// Speeds are in bits per second, as reported by `NetworkInterface.Speed`. Wi-Fi at 54,000,000
    /// is Good, and mobile at 4,000,000 is Poor. Ethernet never drops below Fair, and mobile never
    /// reaches Excellent. Other and Unknown types both grade as Unknown.
    /// </summary>
    private static NetworkQuality EstimateNetworkQuality(NetworkConnectionType type, long speed)
    {
        if (type == NetworkConnectionType.None)
            return NetworkQuality.None;

        return type switch
        {
            NetworkConnectionType.Ethernet => speed switch
            {
                >= 100_000_000 => NetworkQuality.Excellent,
                >= 25_000_000 => NetworkQuality.Good,
                _ => NetworkQuality.Fair
            },
            NetworkConnectionType.WiFi => speed switch
            {
                >= 100_000_000 => NetworkQuality.Excellent,
                >= 25_000_000 => NetworkQuality.Good,
                >= 5_000_000 => NetworkQuality.Fair,
                _ => NetworkQuality.Poor
            },
            NetworkConnectionType.Mobile => speed switch
            {
                >= 25_000_000 => NetworkQuality.Good,
                >= 5_000_000 => NetworkQuality.Fair,
                _ => NetworkQuality.Poor
            },
            _ => NetworkQuality.Unknown
        };
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        RefreshNetworkStatus();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs? e)
    {
        RefreshNetworkStatus();
    }

    /// <summary>
    /// Skipping equal values avoids duplicate events on repeated refreshes. The caller name fills
    /// in the property that changed when this is called from a setter.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return;

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
