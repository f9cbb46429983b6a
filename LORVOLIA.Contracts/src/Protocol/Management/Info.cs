/*
 * Plain JSON data objects for management status. GroupInfo and GroupStatus each hold lists of
 * ClientInfo and RadioStatus, and RadioStatus describes one radio. Required strings start as empty
 * strings and lists start empty. Optional details are nullable and mostly left out of the JSON
 * when null.
 */
using System.Text.Json.Serialization;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Contracts.Protocol.Management;

/// <summary>
/// Radio-specific information.
/// </summary>
public class RadioStatus
{
    [JsonPropertyName("radioId")]
    public string RadioId { get; set; } = string.Empty;
    
    [JsonPropertyName("radioName")]
    public string RadioName { get; set; } = string.Empty;
    
    /// <summary>
    /// A new instance reports Disconnected until something sets the state.
    /// </summary>
    [JsonPropertyName("connectionState")]
    public RadioConnectionStatus ConnectionState { get; set; } = RadioConnectionStatus.Disconnected;
    
    /// <summary>
    /// Has no ignore condition, so a radio never seen is written as "lastSeen": null instead of
    /// being left out.
    /// </summary>
    [JsonPropertyName("lastSeen")]
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// This and the following optional fields are left out of the JSON entirely when null, so
    /// readers must treat a missing key as unknown.
    /// </summary>
    [JsonPropertyName("activeVfo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActiveVfo { get; set; }

    [JsonPropertyName("frequency")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Frequency { get; set; }

    [JsonPropertyName("mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mode { get; set; }

    [JsonPropertyName("bridgeControlledBy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BridgeControlledBy { get; set; }

    [JsonPropertyName("follow")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FollowStatus? Follow { get; set; }
}

/// <summary>
/// Group information.
/// </summary>
public class GroupInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("controlPort")]
    public int ControlPort { get; set; }
    
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    /// <summary>
    /// Set independently of Radios; nothing here keeps this count equal to Radios.Count.
    /// </summary>
    [JsonPropertyName("radioCount")]
    public int RadioCount { get; set; }

    /// <summary>
    /// Likewise set independently of the Clients list.
    /// </summary>
    [JsonPropertyName("connectedClients")]
    public int ConnectedClients { get; set; }
    
    [JsonPropertyName("clients")]
    public List<ClientInfo> Clients { get; set; } = new();

    [JsonPropertyName("radios")]
    public List<RadioStatus> Radios { get; set; } = new();
}

/// <summary>
/// Group status.
/// </summary>
public class GroupStatus
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; } = string.Empty;
    
    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = string.Empty;
    
    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }
    
    [JsonPropertyName("port")]
    public int Port { get; set; }
    
    [JsonPropertyName("connectedClients")]
    public int ConnectedClients { get; set; }
    
    /// <summary>
    /// Unlike the optional radio fields, this one is written as null when no master client is set.
    /// </summary>
    [JsonPropertyName("masterClientId")]
    public string? MasterClientId { get; set; }
    
    [JsonPropertyName("clients")]
    public List<ClientInfo> Clients { get; set; } = new();
    
    [JsonPropertyName("radios")]
    public List<RadioStatus> Radios { get; set; } = new();
}
