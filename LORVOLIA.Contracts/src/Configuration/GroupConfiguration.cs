using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// How the hub shuts down a running group bridge.
/// </summary>
public enum GroupShutdownPolicy
{
    /// <summary>Default — stop serving group clients, then clean up bridge state.</summary>
    CleanupThenClose,

    /// <summary>Power down managed radios, stop serving group clients, then clean up bridge state.</summary>
    PowerDownRadiosThenCleanup,

    /// <summary>Power down managed radios and stop the bridge, leaving group clients connected.</summary>
    PowerDownRadiosKeepClients,

    /// <summary>Stop the bridge with Remove ownership; radios and clients keep their current state.</summary>
    KeepServingClients,

    /// <summary>Cancel pending bridge and radio work and force-close after a short grace period.</summary>
    ImmediateCancel,
}

/// <summary>
/// A group of radios served by one bridge.
/// </summary>
public class GroupConfiguration
{
    /// <summary>
    /// Default TCP port shared by this bridge hub.
    /// </summary>
    public const int DefaultTcpPort = 4532;

    /// <summary>
    /// A unique identifier for this group.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// A friendly display name for this group.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Legacy command port field retained for compatibility.
    /// </summary>
    [JsonPropertyName("controlPort")]
    public int ControlPort { get; set; } = 17301;

    /// <summary>
    /// Shared TCP port for CAT clients.
    /// </summary>
    [JsonPropertyName("tcpPort")]
    public int TcpPort { get; set; } = DefaultTcpPort;

    /// <summary>
    /// Whether the bridge should start automatically.
    /// </summary>
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; } = true;

    /// <summary>
    /// Manual/quick-use only. When true, powering off the bridge sends app-level power-off/shutdown to managed radios. It does not handle physical USB unplug events.
    /// </summary>
    [JsonPropertyName("autoRadioPower")]
    public bool AutoRadioPower { get; set; } = false;

    /// <summary>
    /// Automatically reconnect when the radio connection drops.
    /// </summary>
    [JsonPropertyName("autoReconnect")]
    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Reconnect polling interval in seconds.
    /// </summary>
    [JsonPropertyName("reconnectIntervalSeconds")]
    public int ReconnectIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// When true, shared-audio radio slots must either name an explicit CAT sender or be the selected TX slot before keying can bind radio audio. Non-TX bridge slots stay muted.
    /// </summary>
    [JsonPropertyName("txInterlock")]
    public bool TxInterlock { get; set; } = true;

    /// <summary>
    /// Selects how the hub shuts down a running bridge.
    /// </summary>
    [JsonPropertyName("shutdownPolicy")]
    public GroupShutdownPolicy ShutdownPolicy { get; set; } = GroupShutdownPolicy.CleanupThenClose;

    /// <summary>
    /// Per-group client authentication. Null means no authentication is
    /// required — client connections and grants succeed without proof, as in
    /// older versions.
    /// </summary>
    [JsonPropertyName("authentication")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AuthenticationSettings? Authentication { get; set; }

    /// <summary>
    /// Optional virtual integration profile such as com, dxlab_commander, omnirig, or log4om.
    /// </summary>
    [JsonPropertyName("bridgeProfile")]
    public string BridgeProfile { get; set; } = "none";

    /// <summary>
    /// Radios included in this group.
    /// </summary>
    [JsonPropertyName("radios")]
    public List<RadioConfiguration> Radios { get; set; } = [];
}
