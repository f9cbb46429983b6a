using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// Messages sent by Native App to Client (Steam Deck).
/// </summary>
public class ManagementWelcomeMessage : Message
{
    public override string Type => "welcome";
    
    /// <summary>
    /// Defaults to the same text as ProtocolConstants.ManagementEndpoint; change both together.
    /// </summary>
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; } = "management";
    
    /// <summary>
    /// Peers check this string with ProtocolConstants.IsCompatible, so it should keep the
    /// major.minor.patch form.
    /// </summary>
    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; set; } = ProtocolConstants.Version;
    
    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = string.Empty;
    
    [JsonPropertyName("serviceVersion")]
    public string ServiceVersion { get; set; } = string.Empty;

    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("sessionToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionToken { get; set; }
    
    [JsonPropertyName("authRequired")]
    public bool AuthRequired { get; set; }

    /// <summary>
    /// Each instance gets its own copy of the shared list, so changing one message never touches
    /// ProtocolConstants.
    /// </summary>
    [JsonPropertyName("authSchemes")]
    public List<string> AuthSchemes { get; set; } = new(ProtocolConstants.SupportedAuthSchemes);

    /// <summary>
    /// Copied from ManagementFeatures for each message, so one welcome can add or drop features
    /// without changing the constant.
    /// </summary>
    [JsonPropertyName("features")]
    public List<string> Features { get; set; } = new(ProtocolConstants.ManagementFeatures);

    /// <summary>
    /// Zero unless the sender sets it.
    /// </summary>
    [JsonPropertyName("keepaliveIntervalMs")]
    public int KeepaliveIntervalMs { get; set; }

    /// <summary>
    /// Stable per-install service identifier (GUID), distinct from the
    /// user-editable <see cref="ServiceName"/>. Lets the Steam Deck client
    /// tell servers apart even when two installs share a display name.
    /// Empty when the native app hasn't reported one yet.
    /// </summary>
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = string.Empty;

    /// <summary>
    /// User-visible label for this native app, as configured in the
    /// native app's settings. Falls back to the machine name when the
    /// user hasn't set one.
    /// </summary>
    [JsonPropertyName("serviceName")]
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Named bridge profiles the native app's local handbook catalog
    /// currently exposes, so the Steam Deck client can offer a picker
    /// and the native app's "browse" window stays in sync.
    /// </summary>
    [JsonPropertyName("supportedBridgeProfiles")]
    public List<string> SupportedBridgeProfiles { get; set; } = new();
}

/// <summary>
/// Represents a COM port available on the system.
/// </summary>
public class PortInfo
{
    /// <summary>
    /// Plain data with empty-string defaults, so a missing name or description arrives as "" rather
    /// than null.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
    
    [JsonPropertyName("inUse")]
    public bool InUse { get; set; }
}

/// <summary>
/// Overall service status including updates and configuration.
/// </summary>
public class ServiceStatus
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
    
    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }
    
    [JsonPropertyName("latestVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LatestVersion { get; set; }
    
    /// <summary>
    /// System.Text.Json writes a TimeSpan as a "d.hh:mm:ss" style string, not as a number.
    /// </summary>
    [JsonPropertyName("uptime")]
    public TimeSpan Uptime { get; set; }
    
    [JsonPropertyName("managementPort")]
    public int ManagementPort { get; set; }

    [JsonPropertyName("localAddress")]
    public string LocalAddress { get; set; } = string.Empty;

    [JsonPropertyName("localIpv4Addresses")]
    public List<string> LocalIpv4Addresses { get; set; } = new();
    
    [JsonPropertyName("handbooksPath")]
    public string HandbooksPath { get; set; } = string.Empty;
    
    [JsonPropertyName("configurationFile")]
    public string ConfigurationFile { get; set; } = string.Empty;
    
    /// <summary>
    /// Left out of the JSON when null, unlike the string paths above, which default to "".
    /// </summary>
    [JsonPropertyName("logPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LogPath { get; set; }
    
    [JsonPropertyName("managementClients")]
    public int ManagementClients { get; set; }
    
    [JsonPropertyName("managementClientList")]
    public List<ClientInfo> ManagementClientList { get; set; } = new();
    
    [JsonPropertyName("groups")]
    public List<GroupInfo> Groups { get; set; } = new();

    [JsonPropertyName("supportedBridgeProfiles")]
    public List<string> SupportedBridgeProfiles { get; set; } = new();
}

/// <summary>
/// Service status update message sent to subscribers.
/// </summary>
public class ServiceStatusMessage : Message
{
    /// <summary>
    /// The base class writes this as "type"; readers use it to pick the message class.
    /// </summary>
    public override string Type => "status";
    
    [JsonPropertyName("status")]
    public ServiceStatus Status { get; set; } = new();
    
    /// <summary>
    /// Lets a reader tell a periodic keepalive from a status change.
    /// </summary>
    [JsonPropertyName("isKeepAlive")]
    public bool IsKeepAlive { get; set; }

    /// <summary>
    /// Set to UTC when the object is created, not when it is sent; assign it again if the object is
    /// reused.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
