using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Configuration;

/// <summary>
/// Global hub server settings.
/// </summary>
public class HubSettings
{
    /// <summary>
    /// Lowest allowed ownership cooldown in milliseconds.
    /// </summary>
    public const int MinOwnershipCooldownMs = 2000;

    /// <summary>
    /// The TCP port for the management API.
    /// </summary>
    [JsonPropertyName("managementPort")]
    public int ManagementPort { get; set; } = 17300;

    /// <summary>
    /// The IP address to bind the management server to (default: localhost only).
    /// </summary>
    [JsonPropertyName("bindAddress")]
    public string BindAddress { get; set; } = "127.0.0.1";

    /// <summary>
    /// Whether to start the web page monitor automatically when the app launches.
    /// </summary>
    [JsonPropertyName("autoStartWebPageMonitor")]
    public bool AutoStartWebPageMonitor { get; set; } = true;

    /// <summary>
    /// Whether to start minimized to the system tray.
    /// </summary>
    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; } = true;

    /// <summary>
    /// Management API password (optional; set from the web GUI).
    /// </summary>
    [JsonPropertyName("managementPassword")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManagementPassword { get; set; }

    /// <summary>
    /// Log level for hub operations.
    /// </summary>
    [JsonPropertyName("logLevel")]
    public string LogLevel { get; set; } = "info";

    /// <summary>
    /// Interval in milliseconds between radio state polls.
    /// </summary>
    [JsonPropertyName("stateUpdateInterval")]
    public int StateUpdateInterval { get; set; } = 250;

    /// <summary>
    /// Delay in seconds between asking radios to power on and trying to connect.
    /// </summary>
    [JsonPropertyName("powerOnDelaySeconds")]
    public int PowerOnDelaySeconds { get; set; } = 6;

    /// <summary>
    /// Minimum milliseconds between successive target activations.
    /// Prevents accidental double ownership churn from multiple clients.
    /// </summary>
    [JsonPropertyName("ownershipCooldownMs")]
    public int OwnershipCooldownMs { get; set; } = 5000;

    /// <summary>
    /// When true, look across native USB ports for a WSJT-X radio audio pair if
    /// the configured audio device disappeared. This is active recovery, so it is
    /// off by default and should stay explicit-operator policy.
    /// </summary>
    [JsonPropertyName("audioRecoveryAcrossUsbPorts")]
    public bool AudioRecoveryAcrossUsbPorts { get; set; }

    /// <summary>
    /// Whether discovery responses are enabled.
    /// When false, hub-discover UDP requests are not answered.
    /// </summary>
    [JsonPropertyName("discoveryEnabled")]
    public bool DiscoveryEnabled { get; set; } = true;

    /// <summary>
    /// When true, bridges reduce network bandwidth.
    /// </summary>
    [JsonPropertyName("reduceBandwidth")]
    public bool ReduceBandwidth { get; set; }
}
