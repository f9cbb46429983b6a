using System.Text.Json.Serialization;

namespace LORVOLIA.Contracts.Protocol.Discovery;

/// <summary>
/// The JSON datagram a service multicasts (and sends in answer to a probe) to announce itself.
/// </summary>
public class DiscoveryBeacon
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = DiscoveryConstants.BeaconType;

    [JsonPropertyName("version")]
    public int Version { get; set; } = DiscoveryConstants.BeaconFormatVersion;

    [JsonPropertyName("serviceName")]
    public string ServiceName { get; set; } = string.Empty;

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;

    [JsonPropertyName("managementPort")]
    public int ManagementPort { get; set; }

    [JsonPropertyName("passwordRequired")]
    public bool PasswordRequired { get; set; }

    [JsonPropertyName("groups")]
    public List<DiscoveredGroup> Groups { get; set; } = [];

    /// <summary>True when groups were dropped to keep the datagram under the size limit.</summary>
    [JsonPropertyName("groupsTruncated")]
    public bool GroupsTruncated { get; set; }
}

/// <summary>
/// One group announced in a <see cref="DiscoveryBeacon"/>.
/// </summary>
public class DiscoveredGroup
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("running")]
    public bool Running { get; set; }

    [JsonPropertyName("passwordRequired")]
    public bool PasswordRequired { get; set; }
}
