/*
 * Holds one group's settings as observable, editable properties for the UI, together with runtime
 * counters that are not saved. It is built either empty, using the field defaults, or from a
 * GroupConfiguration, whose missing or non-positive values are normalized along the way. Computed
 * properties such as AuthenticationSummary and StatusDisplay are re-notified when the properties
 * they read change.
 */
using LORVOLIA.Contracts.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class GroupViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string Id { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int ControlPort { get; set; }

    [ObservableProperty]
    public partial bool AutoStart { get; set; }

    [ObservableProperty]
    public partial GroupShutdownPolicy ShutdownPolicy { get; set; }

    [ObservableProperty]
    public partial string BridgeProfile { get; set; } = BridgeProfiles.None;

    /// <summary>Whether the saved profile asks for the bridge.</summary>
    public bool ExposesBridge => BridgeProfiles.RequestsBridge(BridgeProfile);

    [ObservableProperty]
    public partial int TcpPort { get; set; } = 4532;
    [ObservableProperty]
    public partial bool AutoRadioPower { get; set; }
    [ObservableProperty]
    public partial bool AutoReconnect { get; set; } = true;
    [ObservableProperty]
    public partial int ReconnectIntervalSeconds { get; set; } = 5;
    [ObservableProperty]
    public partial bool TxInterlock { get; set; } = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AuthenticationSummary))]
    public partial bool AuthenticationEnabled { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AuthenticationSummary))]
    public partial string? AuthenticationPassword { get; set; }

    /// <summary>Runtime status; not persisted.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusDisplay))]
    public partial string Status { get; set; } = "Idle";

    /// <summary>
    /// "Stopped" is shown as "Idle", so a stopped group and a never-started one look the same; any
    /// other status passes through unchanged.
    /// </summary>
    public string StatusDisplay => Status == "Stopped" ? "Idle" : Status;

    [ObservableProperty]
    public partial int ConnectedClients { get; set; }

    /// <summary>
    /// Radios is a plain property, so changes to it raise no notification for this count.
    /// </summary>
    public int RadioCount => Radios.Count;

    public string AuthenticationSummary => AuthenticationEnabled ? "Configured" : "Open";

    /// <summary>Runtime count; not persisted.</summary>
    [ObservableProperty]
    public partial int ConnectedRadios { get; set; }

    public List<RadioConfiguration> Radios { get; set; } = [];

    public GroupViewModel() { }

    public GroupViewModel(GroupConfiguration g)
    {
        Id = g.Id;
        Name = g.Name;
        ControlPort = g.ControlPort;
        AutoStart = g.AutoStart;
        ShutdownPolicy = g.ShutdownPolicy;
        // A null or whitespace profile becomes None before the port fallback below reads it.
        BridgeProfile = string.IsNullOrWhiteSpace(g.BridgeProfile) ? BridgeProfiles.None : g.BridgeProfile;
        // A saved port of 0 or less falls back to the default port for the profile just set, so
        // this must follow the BridgeProfile assignment.
        TcpPort = g.TcpPort > 0 ? g.TcpPort : BridgeProfiles.DefaultPortFor(BridgeProfile);
        AutoRadioPower = g.AutoRadioPower;
        AutoReconnect = g.AutoReconnect;
        // A saved interval of 0 or less becomes 5, the same as the field default.
        ReconnectIntervalSeconds = g.ReconnectIntervalSeconds > 0 ? g.ReconnectIntervalSeconds : 5;
        TxInterlock = g.TxInterlock;
        // An enabled flag with a blank password reads as disabled, so the summary shows "Open".
        AuthenticationEnabled = g.Authentication?.Enabled == true
            && !string.IsNullOrWhiteSpace(g.Authentication.Password);
        // The null-forgiving operator holds because the flag above is true only when
        // Authentication is non-null.
        AuthenticationPassword = AuthenticationEnabled ? g.Authentication!.Password : null;
        // The configuration's list instance is shared rather than copied, so edits through either
        // object affect both.
        Radios = g.Radios;
    }
}
